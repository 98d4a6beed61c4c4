/*
 * Writes a generated tower geometry into an AMS model as joints and frames, then adds supports,
 * guy settings, groups and tags, all inside one transaction. WriteAsync runs the phases in order:
 * optional frame replace or model clear, section resolution, chunked frame creation with progress
 * and cancellation, and then the follow-up writers. Those writers share the jointIds and frameOf
 * arrays filled during frame creation, plus an unmapped flag that tells them whether frame numbers
 * are known or must be recovered from end joints. Optional host features are detected by probes or
 * reflection; when one is missing, its phase records a note in the result instead of failing. Any
 * exception rolls the transaction back where the host allows it, and otherwise the transaction is
 * committed only if something was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>Guarded tower export with progress and a cancel point between frame chunks.</summary>
    public static class AmsTowerWriter
    {
        /// <summary>Exception.Data key set once the export has been fully rolled back, so a caller that only
        /// catches (without inspecting TowerWriteResult) can tell "already rolled back" from "not attempted".</summary>
        public const string RolledBackKey = "TowerGenerator.RolledBack";

        /// <param name="progress">May be null. Called between chunks.</param>
        public static async Task<TowerWriteResult> WriteAsync(
            IAMSApi api,
            TowerGeometry geometry,
            TowerWriteOptions options,
            CancellationToken token,
            Action<int> progress)
        {
            // A null geometry or api is the only input rejected outright; null options fall back
            // to defaults on the next line.
            if (api == null) throw new ArgumentNullException(nameof(api));
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            options = options ?? new TowerWriteOptions();
            // A chunk size of zero or below becomes 1, so the loop always advances; for example,
            // ChunkSize 0 writes one member per chunk.
            int chunk = Math.Max(1, options.ChunkSize);
            var result = new TowerWriteResult();

            // Optional frame replace: delete the existing frames and rebuild in their place, as one undo group.
            // Without API 2.15 the frames are left untouched.
            bool replaceRequested = !options.ClearModelFirst && options.ReplaceFrames != null && options.ReplaceFrames.Count > 0;
            // Replace is ignored when the whole model is cleared first, because clearing already
            // removes the frames it would delete.
            bool doReplace = false;
            if (replaceRequested)
            {
                // A missing replace capability only records ReplaceError; the export continues and
                // adds the new frames next to the old ones.
                if (!TowerAms215Probe.Replace(api))
                {
                    result.ReplaceError = "IAMSTagsApi / IAMSModelEditApi2 (API 2.15) are not available.";
                }
                else
                {
                    int frameCount = api.FrameCount;
                    // Frame numbers are checked as 1-based. With 40 frames and ReplaceFrames {0,
                    // 12, 41}, bad is {0, 41} and the error reads "frame index out of range: 0, 41
                    // (frames 1..40)"; only the first five bad values are listed.
                    var bad = options.ReplaceFrames.Where(f => f < 1 || f > frameCount).ToList();
                    if (bad.Count > 0)
                    {
                        result.ReplaceError = "frame index out of range: " + string.Join(", ", bad.Take(5))
                            + " (frames 1.." + frameCount + ")";
                        // This return happens before any transaction is opened or any model change
                        // is made, so nothing needs rolling back.
                        return result;
                    }
                    doReplace = true;
                }
            }

            // Prefer to clear the model inside the undo group so the whole operation is undoable. Without
            // API 2.21 the legacy CleanModel is used, outside the undo.
            bool clearInTx = options.ClearModelFirst && TowerAms221.ModelClear(api);
            result.ClearInTransaction = clearInTx;
            // The legacy clear runs before BeginTransaction below, so that clear is not part of
            // the undo group.
            if (options.ClearModelFirst && !clearInTx) api.CleanModel();

            // One undo group per export.
            var jointIds = new int[geometry.Nodes.Count];
            // frameOf holds the AMS frame number per member, and 0 means unknown; every later
            // phase skips or re-resolves zero entries.
            var frameOf = new int[geometry.Members.Count];
            // unmapped becomes true whenever a batch's returned indices cannot be matched to its
            // members, or a deferred duplicate has no known frame. Guy releases and tension-only
            // mode are then skipped, and groups and tags look frames up by joints instead.
            bool unmapped = false;
            // usedJoints collects every joint this export referenced, whether it was found or
            // created, and its count drives both result.Joints and the commit decision.
            var usedJoints = new HashSet<int>();
            var members = geometry.Members;
            int total = members.Count;
            bool sectionsTouched = false;
            IAMSTransaction tx = api.BeginTransaction(options.TransactionName);
            result.RollbackAvailable = TowerAms215Probe.CanRollback(api, tx);
            // When the frame count cannot be read, it is set to int.MaxValue further down, so no
            // frame counts as written by this export and tagging marks nothing.
            int baseFrames = 0; // frame count before this export; tags target indices above it

            try
            {
                if (clearInTx)
                {
                    // Setting sectionsTouched makes the finally block commit the transaction even
                    // if no frame or joint is written afterwards, so the clear is not lost.
                    sectionsTouched = true;
                    result.CablesDeleted = TowerAms221.ClearCables(api);
                    result.LinksDeleted = TowerAms221.ClearLinks(api);
                    // Cables and links are cleared first and CleanModel runs last, all inside the
                    // transaction.
                    api.CleanModel();
                }

                // Replace before resolving sections.
                if (doReplace)
                {
                    sectionsTouched = true;
                    // Deleting before sections are resolved means section lookups below see the
                    // model after the replaced frames are gone.
                    result.Deleted = TowerAms215.DeleteFrames(api, options.ReplaceFrames);
                }

                // Sections a pass created just before this one, replacing the stand-ins their members still use.
                if (options.ResolvePendingSections != null)
                {
                    Dictionary<int, int> map;
                    try { map = options.ResolvePendingSections(); }
                    catch (Exception ex)
                    {
                        // sectionsTouched is set so the finally block still commits whatever
                        // deletion or clearing already happened in this transaction.
                        result.PendingSectionError = (ex.InnerException ?? ex).Message;
                        sectionsTouched = true;
                        return result; // the transaction is closed in finally
                    }
                    result.PendingSectionMap = map;
                    if (map != null && map.Count > 0)
                    {
                        // Each member whose section number is a key in the map is switched to the
                        // mapped number; members not in the map keep theirs.
                        for (int i = 0; i < geometry.Members.Count; i++)
                            if (map.TryGetValue(geometry.Members[i].Section, out var id)) geometry.SetSection(i, id);
                    }
                }

                // A null array means every member keeps its own section number, as the fallback at
                // the frame request shows.
                int[] sectionOf = geometry.IsMonopole ? ResolveMonoSections(api, geometry, result)
                                                      : ResolveLatticeAngleSections(api, geometry, result);
                // Nest offsets are applied only to lattice towers, and only when the option, the
                // global switch and the host capability all allow it.
                bool ready = options.ApplyNestOffsets && FrameEndpointNest.ApplyEnabled
                          && !geometry.IsMonopole && FrameEndpointNest.IsAvailable(api);
                FrameEndpointNest.Cache nestCache = null;
                IAMSSectionApi nestProfiles = api as IAMSSectionApi;
                if (ready)
                {
                    nestCache = FrameEndpointNest.Build(api, geometry, sectionOf);
                }
                else if (!geometry.IsMonopole && !options.ApplyNestOffsets)
                {
                    // The notes are tried in order, so only the first failed condition is
                    // reported; monopoles get no note.
                    result.NestOffsetNote = "Endpoint nest disabled (export option off).";
                }
                else if (!geometry.IsMonopole && !FrameEndpointNest.ApplyEnabled)
                {
                    result.NestOffsetNote = "Endpoint nest disabled (ApplyEnabled=false).";
                }
                else if (!geometry.IsMonopole)
                {
                    result.NestOffsetNote = "Endpoint offsets need API 2.14 (IAMSFrameEditApi); host is older — nest skipped.";
                }

                var batch = new List<FrameRequest>(chunk);
                var batchMembers = new List<int>(chunk);
                // The joint pair is kept beside each request so that, once AddFrames returns frame
                // numbers, the deduplicator can learn which pair each new frame joins.
                var batchPairs = new List<int[]>(chunk); // [jointI, jointJ] of each batched member, for dedup.Added
                var deferred = new List<int>();
                FrameDedup dedup = FrameDedup.Load(api);
                // The frame count is taken after any replace or clear, so frames above it are the
                // ones this export creates.
                try { baseFrames = api.FrameCount; } catch (Exception) { baseFrames = int.MaxValue; }

                int start = 0;
                while (start < total)
                {
                    // Cancellation is checked only between chunks; a chunk already sent to
                    // AddFrames finishes or reports its own cancel.
                    if (token.IsCancellationRequested) { result.Cancelled = true; break; }

                    batch.Clear(); batchMembers.Clear(); batchPairs.Clear();
                    int end = Math.Min(total, start + chunk);
                    for (int i = start; i < end; i++)
                    {
                        TowerMember m = members[i];
                        // Members of length 0.01 or less are counted as skipped before their
                        // joints are resolved, so their end nodes create no joints.
                        if (geometry.LengthOf(m) <= 0.01) { result.Skipped++; continue; }

                        bool swap = geometry.OrderSwapped != null && i < geometry.OrderSwapped.Length && geometry.OrderSwapped[i];
                        int ja = swap ? ResolveJoint(api, geometry, jointIds, m.NodeJ, usedJoints)
                                      : ResolveJoint(api, geometry, jointIds, m.NodeI, usedJoints);
                        int jb = swap ? ResolveJoint(api, geometry, jointIds, m.NodeI, usedJoints)
                                      : ResolveJoint(api, geometry, jointIds, m.NodeJ, usedJoints);

                        int existing;
                        // A frame that already joins these two joints is reused instead of being
                        // created, and its number goes straight into frameOf.
                        if (dedup.TryGetExisting(ja, jb, out existing))
                        {
                            frameOf[i] = existing;
                            result.Duplicates++;
                            continue;
                        }
                        // A pair already requested earlier in this run has no frame number yet, so
                        // the member is deferred and resolved after all chunks are written.
                        if (dedup.IsRequested(ja, jb))
                        {
                            deferred.Add(i);
                            result.Duplicates++;
                            continue;
                        }

                        // A positive resolved section wins, and 0 or no array keeps the member's
                        // generated section.
                        int sect = sectionOf != null && sectionOf[i] > 0 ? sectionOf[i] : m.Section;
                        var req = new FrameRequest(ja, jb, sect, m.RotateAngle);
                        if (nestCache != null) FrameEndpointNest.TryApply(ref req, geometry, i, m, sect, nestCache, nestProfiles);
                        batch.Add(req);
                        batchMembers.Add(i);
                        batchPairs.Add(new[] { ja, jb });
                    }

                    if (batch.Count > 0)
                    {
                        BatchResult added = api.AddFrames(batch, token, null);
                        result.Frames += added.Created;
                        result.Skipped += added.Skipped;
                        foreach (string err in added.Errors) result.Errors.Add(err);

                        // Frame numbers are assigned by position only when the host created
                        // exactly one frame per request; any shortfall leaves the whole batch
                        // unmapped.
                        if (added.FrameIndices.Count == batchMembers.Count && added.Created == batchMembers.Count)
                        {
                            for (int q = 0; q < batchMembers.Count; q++)
                            {
                                frameOf[batchMembers[q]] = added.FrameIndices[q];
                                dedup.Added(batchPairs[q][0], batchPairs[q][1], added.FrameIndices[q]);
                            }
                        }
                        else unmapped = true;

                        // A generic message is added only when frames failed without any reported
                        // error text.
                        if (added.Failed > 0 && added.Errors.Count == 0) result.Errors.Add(added.Failed + " frame(s) were rejected.");
                        if (added.Cancelled) { result.Cancelled = true; break; }
                    }

                    // Progress is the share of members handled so far, such as 250 members with
                    // end 100 giving 40. An empty member list reports 100, although the loop never
                    // runs in that case.
                    if (progress != null) progress(total == 0 ? 100 : (int)(100L * end / total));
                    // A short delay, not Task.Yield: a yield posts the rest back at once, and Mono's
                    // WinForms loop runs posted work before it reads input or paints, so the bar and
                    // Cancel waited for the last chunk. During the delay the loop takes both.
                    if (options.YieldBetweenChunks) await Task.Delay(1);
                    // start advances by the full chunk even after skips, so every member is
                    // visited exactly once.
                    start += chunk;
                }

                // Duplicates of a frame requested in the same run are resolved after the loop.
                foreach (int i in deferred)
                {
                    TowerMember m = members[i];
                    int existing;
                    if (dedup.TryGetExisting(jointIds[m.NodeI], jointIds[m.NodeJ], out existing)) frameOf[i] = existing;
                    else unmapped = true;
                }

                if (nestCache != null) result.NestOffsetsApplied = nestCache.Applied;

                // Named nodes are reported only when they resolved to a joint, and cancellation
                // skips this and every following phase.
                if (!result.Cancelled && geometry.NamedNodes != null)
                    foreach (var kv in geometry.NamedNodes)
                        if (kv.Value >= 0 && kv.Value < jointIds.Length && jointIds[kv.Value] > 0)
                            result.NamedJoints.Add(new KeyValuePair<string, int>(kv.Key, jointIds[kv.Value]));

                // The follow-up phases run in a fixed order: supports, guys, groups and then tags.
                // Each reads the jointIds and frameOf arrays filled above.
                if (!result.Cancelled && options.Support != BaseSupport.None) WriteSupports(api, geometry, jointIds, options.Support, result);
                if (!result.Cancelled && geometry.IsGuyed) WriteGuys(api, geometry, jointIds, frameOf, unmapped, result);
                if (!result.Cancelled && options.Groups != null && options.Groups.Count > 0 && (result.Frames > 0 || result.Duplicates > 0))
                    WriteGroups(api, geometry, jointIds, frameOf, unmapped, options, result);
                // Groups and tags address frame indices, so they are skipped when no frame was written or found.
                if (!result.Cancelled && options.WriteTags && (result.Frames > 0 || result.Duplicates > 0))
                    WriteTags(api, geometry, jointIds, frameOf, unmapped, baseFrames, options, result);
            }
            catch (Exception ex)
            {
                // The result is marked here, before the finally runs, so a caller that only reads the result
                // still sees that the export was rolled back.
                if (result.RollbackAvailable && !result.RolledBack)
                {
                    // Rollback is tried once; a failure is recorded as RollbackError and the
                    // original exception is still rethrown.
                    try { result.RolledBack = TowerAms215.Rollback(tx); }
                    catch (Exception rb) { result.RollbackError = (rb.InnerException ?? rb).Message; }
                }
                if (result.RolledBack)
                {
                    // Writing to Data is wrapped because an exception's Data may refuse the entry,
                    // and the rethrow below must not be replaced.
                    try { ex.Data[RolledBackKey] = true; } catch (Exception) { }
                }
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
            finally
            {
                // Joints counts the distinct joints this export used, including ones that already
                // existed.
                result.Joints = usedJoints.Count;
                // A rolled-back export must not commit.
                if (!result.RolledBack && ((result.Frames > 0 || usedJoints.Count > 0) || sectionsTouched))
                {
                    // A commit failure is added to Errors instead of being thrown, so it cannot
                    // hide an exception that is already propagating; the transaction is disposed
                    // either way.
                    try { tx.Commit(); result.UndoSnapshotCreated = tx.UndoSnapshotCreated; }
                    catch (Exception commitError) { result.Errors.Add("Undo snapshot failed: " + commitError.Message); }
                }
                // When nothing was written and no sections were touched, the transaction is
                // disposed without a commit.
                tx.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Per-end release flags passed to the release check and set calls; each call gets a clone
        /// so the shared static arrays stay unchanged whatever the callee does with them.
        /// </summary>
        internal static readonly bool[] GuyReleaseStart = { false, false, false, false, true, true };
        internal static readonly bool[] GuyReleaseEnd = { false, false, false, true, true, true };

        /// <summary>
        /// Hinges the anchor joints, counts the guy frames, then applies releases and tension-only
        /// mode to the guy frames with known numbers.
        /// </summary>
        private static void WriteGuys(IAMSApi api, TowerGeometry g, int[] jointIds, int[] frameOf, bool unmapped, TowerWriteResult result)
        {
            var anchored = new HashSet<int>();
            foreach (int node in g.AnchorNodes ?? new List<int>())
            {
                int j = node >= 0 && node < jointIds.Length ? jointIds[node] : 0;
                // Anchors with no joint, or sharing a joint with an earlier anchor, are skipped so
                // each joint is set once.
                if (j <= 0 || !anchored.Add(j)) continue;
                try
                {
                    api.SetSupport(j, SupportType.Hinged);
                    result.Anchors++;
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is NotImplementedException || ex is MissingMethodException || ex is EntryPointNotFoundException)
                {
                    result.SupportError = ex.Message;
                    // The first unsupported-call failure stops the anchor loop; anchors set before
                    // it stay set and are still counted.
                    break;
                }
            }

            var guyFrames = new List<int>();
            for (int i = 0; i < g.Members.Count; i++)
                if (g.Members[i].Kind == MemberKind.Guy && frameOf[i] > 0) guyFrames.Add(frameOf[i]);

            // Only guy members with a known frame number are counted.
            result.Guys = guyFrames.Count;
            result.GuyMode = "Frame";
            if (guyFrames.Count > 0) ReleaseGuyEnds(api, g, guyFrames, unmapped, result);

            MethodInfo setTension = null;
            // Tension-only mode is looked up by name on the runtime type, so hosts without the
            // method just keep plain frames.
            try { setTension = api.GetType().GetMethod("SetFrameTensionOnly", new[] { typeof(int), typeof(bool) }); }
            catch (Exception) { setTension = null; }
            // Tension-only is skipped when any frame number is unknown, because guy frames could
            // then be missed.
            if (setTension == null || unmapped || guyFrames.Count == 0) return;

            try
            {
                foreach (int frame in guyFrames) setTension.Invoke(api, new object[] { frame, true });
                // The mode becomes TensionOnly only after every guy frame accepted the call; a
                // failure partway leaves earlier frames changed but reports Frame.
                result.GuyMode = "TensionOnly";
            }
            catch (Exception ex)
            {
                result.GuyMode = "Frame";
                result.Errors.Add("Tension-only guys: " + ((ex as TargetInvocationException)?.InnerException ?? ex).Message);
            }
        }

        /// <summary>Release the guy ends after the stability check confirms the set is sound.</summary>
        private static void ReleaseGuyEnds(IAMSApi api, TowerGeometry g, List<int> guyFrames, bool unmapped, TowerWriteResult result)
        {
            if (!g.ReleaseGuys) { result.GuyReleaseMode = "Off"; return; }

            // The release interface is found by its full name through reflection, so this code
            // runs against hosts whose assemblies lack that interface.
            Type releaseApi = api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == "AMSPRO.IAMSFrameReleaseApi");
            MethodInfo check = releaseApi == null ? null : releaseApi.GetMethod("CheckFrameReleases", new[] { typeof(int), typeof(bool[]), typeof(bool[]) });
            MethodInfo set = releaseApi == null ? null : releaseApi.GetMethod("SetFrameReleases", new[] { typeof(int), typeof(bool[]), typeof(bool[]) });
            if (releaseApi == null || check == null || set == null)
            {
                result.GuyReleaseMode = "NotAvailable";
                result.GuyReleaseNote = "IAMSFrameReleaseApi (API 2.10) is not available.";
                return;
            }
            // Releases need exact frame numbers, so an unmapped run reports NotAvailable instead
            // of guessing.
            if (unmapped)
            {
                result.GuyReleaseMode = "NotAvailable";
                result.GuyReleaseNote = "The AMS frame numbers of the guys are not known.";
                return;
            }

            try
            {
                // Every guy is checked before the first release is applied.
                foreach (int frame in guyFrames)
                {
                    // The first frame whose check result is missing, has no IsStable property or
                    // reports false stops the phase before any release is written.
                    object report = check.Invoke(api, new object[] { frame, (bool[])GuyReleaseStart.Clone(), (bool[])GuyReleaseEnd.Clone() });
                    PropertyInfo stable = report == null ? null : report.GetType().GetProperty("IsStable");
                    if (stable == null || !(bool)stable.GetValue(report, null))
                    {
                        PropertyInfo text = report == null ? null : report.GetType().GetProperty("MessageEn");
                        string reason = text != null ? text.GetValue(report, null) as string : null;
                        result.GuyReleaseMode = "Rejected";
                        // The host's English message is preferred, with a generic note naming the
                        // frame as fallback.
                        result.GuyReleaseNote = string.IsNullOrEmpty(reason) ? "Frame " + frame + ": the releases were reported unstable." : reason;
                        return;
                    }
                }
                foreach (int frame in guyFrames)
                {
                    // Releases are applied one frame at a time, and GuyReleases counts them so a
                    // later failure can say how many were already applied.
                    set.Invoke(api, new object[] { frame, (bool[])GuyReleaseStart.Clone(), (bool[])GuyReleaseEnd.Clone() });
                    result.GuyReleases++;
                }
                result.GuyReleaseMode = "Applied";
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                // A MessageEn property on the host exception is used when present, otherwise the
                // plain exception message.
                PropertyInfo en = inner.GetType().GetProperty("MessageEn");
                string detail = en != null ? en.GetValue(inner, null) as string : null;
                result.GuyReleaseMode = "Rejected";
                result.GuyReleaseNote = (string.IsNullOrEmpty(detail) ? inner.Message : detail)
                    + (result.GuyReleases > 0 ? " (" + result.GuyReleases + " guy(s) were released before the error.)" : "");
            }
        }

        /// <summary>
        /// Sets the chosen support type on each base joint once; Fixed maps to fixed and any other
        /// non-None choice maps to hinged.
        /// </summary>
        private static void WriteSupports(IAMSApi api, TowerGeometry geometry, int[] jointIds, BaseSupport support, TowerWriteResult result)
        {
            SupportType wanted = support == BaseSupport.Fixed ? SupportType.Fixed : SupportType.Hinged;
            var done = new HashSet<int>();
            foreach (int node in TowerBill.BaseNodes(geometry))
            {
                int j = jointIds[node];
                // Base nodes that resolved to no joint, or to a joint already handled, are
                // skipped.
                if (j <= 0 || !done.Add(j)) continue;
                try
                {
                    api.SetSupport(j, wanted);
                    result.Supports++;
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is NotImplementedException || ex is MissingMethodException || ex is EntryPointNotFoundException)
                {
                    result.SupportError = ex.Message;
                    // On an unsupported call the support count is reset to 0, although supports
                    // set before the failure remain in the model.
                    result.Supports = 0;
                    return;
                }
            }
        }

        /// <summary>Per-member section numbers for a lattice tower: angles a pass asked to swap or mirror are
        /// created (cached by name for the batch), everything else keeps the number it was generated with.</summary>
        private static int[] ResolveLatticeAngleSections(IAMSApi api, TowerGeometry geometry, TowerWriteResult result)
        {
            AngleReport angles = geometry.Angles;
            // Without one action per member the report cannot be matched to members, so null is
            // returned and every member keeps its section.
            if (angles == null || angles.SectionActions == null || angles.SectionActions.Length != geometry.Members.Count) return null;

            bool needed = false;
            for (int i = 0; i < angles.SectionActions.Length; i++)
                if (angles.SectionActions[i] != RotSectionAction.None) { needed = true; break; }
            if (!needed) return null;

            if (!AmsSectionBridge.IsEditAvailable(api))
            {
                result.AngleSectionNote = "IAMSSectionEditApi (API 2.9) is not available; Swap/Mirror sections were not created.";
                return null;
            }

            string matError;
            // A material error does not stop section creation; it only adds its message to the
            // notes.
            int steel = AmsSectionBridge.ResolveMaterialId(api, 1, out matError);
            // Sections are cached by name without regard to case, so members with the same
            // proposed name share one section.
            var bySec = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var sectionOf = new int[geometry.Members.Count];
            bool mirror = AmsSectionBridge.IsMirrorAvailable(api);
            var notes = new List<string>();
            if (!string.IsNullOrEmpty(matError)) notes.Add(matError);
            if (!mirror) notes.Add("FrameSectionMirror (API 2.11) not available; TrueMirror actions fall back where possible.");

            for (int i = 0; i < geometry.Members.Count; i++)
            {
                RotSectionAction a = angles.SectionActions[i];
                if (a == RotSectionAction.None) continue;
                // Members with no proposed name keep their generated section; their sectionOf
                // entry stays 0.
                string nm = angles.ProposedSectionNames[i];
                if (string.IsNullOrEmpty(nm)) continue;

                int id;
                if (!bySec.TryGetValue(nm, out id))
                {
                    string err;
                    int? made = null;
                    if (a == RotSectionAction.TrueMirror)
                    {
                        if (mirror)
                            made = AmsSectionBridge.TryEnsureMirroredUnequalAngle(api, nm,
                                angles.EnsureDepth[i], angles.EnsureWidth[i], angles.EnsureThickness[i], steel, out err);
                        else err = "API 2.11 mirror not available";
                        // A failed name is cached as 0, so later members with that name are not
                        // retried and keep their own section.
                        if (!made.HasValue) { notes.Add(nm + ": " + err); bySec[nm] = 0; continue; }
                    }
                    else
                    {
                        made = AmsSectionBridge.TryEnsureUnequalAngle(api, nm,
                            angles.EnsureDepth[i], angles.EnsureWidth[i], angles.EnsureThickness[i], steel, out err);
                        if (!made.HasValue) { notes.Add(nm + ": " + err); bySec[nm] = 0; continue; }
                    }

                    id = made.Value;
                    bySec[nm] = id;
                    // AngleSectionsEnsured counts distinct names made, while AngleSectionFixes
                    // below counts members switched.
                    result.AngleSectionsEnsured++;
                }
                if (id > 0) { sectionOf[i] = id; result.AngleSectionFixes++; }
            }
            // All notes are joined into one string, such as "S1: reason; S2: reason".
            if (notes.Count > 0) result.AngleSectionNote = string.Join("; ", notes);
            return sectionOf;
        }

        /// <summary>
        /// Segment-to-section map for a monopole. The optional section API is asked for a pipe of each segment's
        /// diameter and wall thickness first; otherwise the existing section closest in outside diameter and wall
        /// thickness is picked. When neither gives a number, null is returned and the members keep their sections.
        /// </summary>
        private static int[] ResolveMonoSections(IAMSApi api, TowerGeometry g, TowerWriteResult result)
        {
            // Explicit segment requests are left out; only automatic ones are created or matched.
            var auto = g.MonoSections == null ? new List<MonoSectionRequest>() : g.MonoSections.Where(q => !q.Explicit).ToList();
            // With no automatic requests, Manual mode returns null and members keep their
            // sections.
            if (auto.Count == 0) { result.MonoSectionMode = "Manual"; return null; }

            var bySeg = new Dictionary<int, int>();
            string note = null;
            try { note = TryCreateSections(api, auto, bySeg); }
            catch (Exception ex) when (ex is TypeLoadException || ex is MissingMethodException || ex is NotSupportedException || ex is NotImplementedException)
            { note = ex.Message; bySeg.Clear(); }

            // Created is reported only when there was no note and every automatic request got a
            // number; any partial result is dropped.
            if (note == null && bySeg.Count == auto.Count) result.MonoSectionMode = "Created";
            else
            {
                bySeg.Clear();
                result.MonoSectionNote = note ?? "IAMSSectionEditApi (API 2.9) is not available.";

                // No way to create one: use the existing section closest in outside diameter and wall thickness.
                var roundSections = new List<KeyValuePair<int, SectionProfileInfo>>();
                var profSrc = api as IAMSSectionApi;
                if (profSrc != null)
                {
                    try
                    {
                        foreach (SectionInfo s in api.GetSectionList() ?? new List<SectionInfo>())
                        {
                            if (s == null) continue;
                            SectionProfileInfo prof;
                            // Only sections whose profile reports a positive outside diameter
                            // count as round candidates.
                            if (profSrc.TryGetSectionProfile(s.Index, out prof) && prof != null && prof.OuterDiameter > 0)
                                roundSections.Add(new KeyValuePair<int, SectionProfileInfo>(s.Index, prof));
                        }
                    }
                    catch (Exception) { roundSections.Clear(); }
                }

                if (roundSections.Count > 0)
                {
                    foreach (var q in auto)
                    {
                        // The score is relative diameter error plus relative wall error, or a flat
                        // 1.0 when either wall is unknown; ties go to the lowest section index. A
                        // request of 0.5 by 0.01 against a candidate of 0.508 by 0.0125 scores
                        // 0.016 + 0.25 = 0.266.
                        KeyValuePair<int, SectionProfileInfo> best = roundSections.OrderBy(kv =>
                            Math.Abs(kv.Value.OuterDiameter - q.Diameter) / q.Diameter
                            + (kv.Value.Tw > 0 && q.Thickness > 0 ? Math.Abs(kv.Value.Tw - q.Thickness) / q.Thickness : 1.0))
                            .ThenBy(kv => kv.Key).First();
                        bySeg[q.Segment] = best.Key;
                    }
                    result.MonoSectionMode = "Picked";
                }
                else
                {
                    result.MonoSectionMode = "Fixed";
                    // Fixed mode returns null, so every member keeps its generated section.
                    return null;
                }
            }

            // MonoSections counts distinct section numbers, so segments sharing a picked section
            // count once.
            result.MonoSections = bySeg.Values.Distinct().Count();
            var sectionOf = new int[g.Members.Count];
            // Members beyond the segment list, or with a negative or unmatched segment, keep 0 and
            // therefore their own section.
            for (int i = 0; i < g.Members.Count && i < g.MonoSegments.Count; i++)
            {
                int seg = g.MonoSegments[i];
                int n;
                if (seg >= 0 && bySeg.TryGetValue(seg, out n)) sectionOf[i] = n;
            }
            return sectionOf;
        }

        /// <summary>
        /// Creates one pipe section per automatic request through reflection and fills bySeg; it
        /// returns null on success or a message on failure.
        /// </summary>
        private static string TryCreateSections(IAMSApi api, List<MonoSectionRequest> auto, Dictionary<int, int> bySeg)
        {
            Type iface = api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == "AMSPRO.IAMSSectionEditApi");
            if (iface == null) return "IAMSSectionEditApi (API 2.9) is not available.";
            Type shapeT = iface.Assembly.GetType("AMSPRO.FrameSectionShape");
            Type dimT = iface.Assembly.GetType("AMSPRO.FrameSectionDimensions");
            MethodInfo ensure = null;
            // The first four-parameter EnsureFrameSection overload is taken.
            foreach (var m in iface.GetMethods()) if (m.Name == "EnsureFrameSection" && m.GetParameters().Length == 4) { ensure = m; break; }
            MethodInfo getMats = iface.GetMethod("GetMaterials");
            MethodInfo ensureMat = iface.GetMethod("EnsureMaterial");
            MethodInfo pipe = dimT == null ? null : dimT.GetMethod("Pipe", new[] { typeof(double), typeof(double) });
            if (shapeT == null || ensure == null || getMats == null || ensureMat == null || pipe == null)
                return "IAMSSectionEditApi (API 2.9) is incomplete in this AMS version.";
            try
            {
                int steelId = 0;
                // The first material reporting IsSteel is used; when none does, a steel material
                // is ensured by name with fixed properties.
                foreach (object mat in (System.Collections.IEnumerable)getMats.Invoke(api, null) ?? new object[0])
                    if (mat != null && (bool)mat.GetType().GetProperty("IsSteel").GetValue(mat, null))
                    { steelId = (int)mat.GetType().GetProperty("Index").GetValue(mat, null); break; }
                if (steelId <= 0)
                    steelId = (int)ensureMat.Invoke(api, new object[] { "Steel S355", 2.1e+11, 0.3, 7850.0, 355e6, 470e6 });

                object pipeShape = Enum.Parse(shapeT, "Pipe");
                foreach (var q in auto)
                    bySeg[q.Segment] = (int)ensure.Invoke(api, new object[] { q.Name, pipeShape, pipe.Invoke(null, new object[] { q.Diameter, q.Thickness }), steelId });
                return null;
            }
            catch (TargetInvocationException ex)
            {
                // Clearing bySeg on failure drops sections created before the error, so the caller
                // falls back instead of using a partial map.
                bySeg.Clear();
                var inner = ex.InnerException ?? ex;
                var en = inner.GetType().GetProperty("MessageEn");
                string detail = en != null ? en.GetValue(inner, null) as string : null;
                return string.IsNullOrEmpty(detail) ? inner.Message : detail;
            }
        }

        /// <summary>Lowest API version that provides groups.</summary>
        public static readonly Version GroupApiVersion = new Version(2, 1);

        /// <summary>
        /// Groups need both the modeling interface and a reported API version of at least
        /// GroupApiVersion; failure to read the version counts as no support.
        /// </summary>
        public static bool CanWriteGroups(IAMSApi api)
        {
            if (!(api is IAMSModelingApi)) return false;
            try
            {
                Version v = api.ApiVersionInfo;
                return v != null && v >= GroupApiVersion;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Named groups, one per requested group. Members whose frame number is not known are mapped by
        /// their end joints.
        /// </summary>
        private static void WriteGroups(IAMSApi api, TowerGeometry geometry, int[] jointIds, int[] frameOf, bool unmapped, TowerWriteOptions options, TowerWriteResult result)
        {
            // Without group support the phase only sets GroupsUnavailable; frames are unaffected.
            if (!CanWriteGroups(api)) { result.GroupsUnavailable = true; return; }
            var modeling = (IAMSModelingApi)api;
            try
            {
                if (unmapped)
                {
                    var byJoints = new Dictionary<long, int>();
                    foreach (FrameData f in api.GetFrameList())
                    {
                        // Both joint numbers go into one long key, smaller one first, so direction
                        // does not matter; joints 7 and 3 give 3 * 2^32 + 7.
                        long key = (long)Math.Min(f.StartJoint, f.EndJoint) * 0x100000000L + Math.Max(f.StartJoint, f.EndJoint);
                        // When several frames join the same joints, the first one listed is kept.
                        if (!byJoints.ContainsKey(key)) byJoints[key] = f.Index;
                    }
                    for (int i = 0; i < frameOf.Length; i++)
                    {
                        // Only members with no known frame are looked up, and a resolved number is
                        // written back into the shared frameOf array.
                        if (frameOf[i] > 0) continue;
                        TowerMember mem = geometry.Members[i];
                        int a = jointIds[mem.NodeI], b = jointIds[mem.NodeJ];
                        int found;
                        if (a > 0 && b > 0 && byJoints.TryGetValue((long)Math.Min(a, b) * 0x100000000L + Math.Max(a, b), out found))
                            frameOf[i] = found;
                    }
                }

                foreach (TowerGroup group in options.Groups)
                {
                    var indices = new List<int>();
                    foreach (int local in group.Members)
                        if (local < frameOf.Length && frameOf[local] > 0) indices.Add(frameOf[local]);
                    // A group with no known frames is not created at all, so empty groups never
                    // appear in the model.
                    if (indices.Count == 0) continue;
                    int handle = modeling.EnsureGroup(group.NameWith(options.GroupPrefix));
                    result.Groups++;
                    // GroupMemberships adds whatever count AddToGroup returns for each group.
                    result.GroupMemberships += modeling.AddToGroup(handle, indices, null);
                }
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is NotImplementedException || ex is MissingMethodException || ex is EntryPointNotFoundException || ex is ArgumentException || ex is InvalidOperationException)
            {
                // Only the listed exception kinds are stored as GroupError; others reach
                // WriteAsync's catch and trigger rollback.
                result.GroupError = ex.Message;
            }
        }

        /// <summary>Optional API 2.15 tags. Hosts without it skip the phase.</summary>
        private static void WriteTags(IAMSApi api, TowerGeometry geometry, int[] jointIds, int[] frameOf, bool unmapped, int baseFrames, TowerWriteOptions options, TowerWriteResult result)
        {
            // Without tag support the phase only sets TagsUnavailable.
            if (!TowerAms215Probe.Tags(api)) { result.TagsUnavailable = true; return; }
            try
            {
                if (unmapped)
                {
                    // This joint-pair lookup works the same way as the one in WriteGroups, since
                    // tags also need frame numbers.
                    var byJoints = new Dictionary<long, int>();
                    foreach (FrameData f in api.GetFrameList())
                    {
                        long key = (long)Math.Min(f.StartJoint, f.EndJoint) * 0x100000000L + Math.Max(f.StartJoint, f.EndJoint);
                        if (!byJoints.ContainsKey(key)) byJoints[key] = f.Index;
                    }
                    for (int i = 0; i < frameOf.Length; i++)
                    {
                        if (frameOf[i] > 0) continue;
                        TowerMember mem = geometry.Members[i];
                        int a = jointIds[mem.NodeI], b = jointIds[mem.NodeJ];
                        int found;
                        if (a > 0 && b > 0 && byJoints.TryGetValue((long)Math.Min(a, b) * 0x100000000L + Math.Max(a, b), out found))
                            frameOf[i] = found;
                    }
                }
                // Only what this export wrote: a resolved index can point at a frame that already existed, and
                // tagging that one would change work the export did not make.
                var mine = new bool[frameOf.Length];
                // A frame counts as this export's when its number is above the count taken before
                // frame creation; with 40 earlier frames, frame 41 is marked and frame 12 is not.
                for (int i = 0; i < frameOf.Length; i++) mine[i] = frameOf[i] > baseFrames;
                result.Tagged = TowerAms215.WriteTags(api, frameOf, mine, TowerTagging.Compute(geometry, options.GroupPrefix));
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is NotImplementedException || ex is ArgumentException || ex is InvalidOperationException || ex is IndexOutOfRangeException)
            {
                // Only these exception kinds are stored as TagError; any other exception
                // propagates and rolls the export back.
                result.TagError = ex.Message;
            }
        }

        /// <summary>
        /// Returns the AMS joint for a geometry node, reusing a matching existing joint first and
        /// creating one only when none is found.
        /// </summary>
        private static int ResolveJoint(IAMSApi api, TowerGeometry geometry, int[] cache, int node, HashSet<int> used)
        {
            int cached = cache[node];
            // A cached value of 0 means the node is unresolved; each node is looked up once per
            // export.
            if (cached != 0) return cached;
            TowerNode n = geometry.Nodes[node];
            int index = FrameDedup.Find(api, n.X, n.Y, n.Z);
            if (index <= 0) index = api.AddJoint(n.X, n.Y, n.Z, FrameDedup.JointTolerance, true);
            // Failing to create a joint throws, which WriteAsync turns into a rollback when the
            // host supports it.
            if (index <= 0) throw new InvalidOperationException("AMS did not create a joint at (" + n.X + ", " + n.Y + ", " + n.Z + ").");
            cache[node] = index;
            // Found joints are recorded as well as created ones, so Joints counts every joint the
            // export touched.
            used.Add(index);
            return index;
        }
    }
}
