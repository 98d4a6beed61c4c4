using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>Outcome of a load write, for the ribbon's result panels.</summary>
    public sealed class TowerLoadsResult
    {
        public bool Unavailable, NoTower, RolledBack, RollbackAvailable, UndoSnapshotCreated;
        public int Frames, Patterns, JointsLoaded, JointsCleared, FrameLoads, FrameLoadsCleared, Combos, TcSet, TcCleared;
        public bool MemberLoadsSkipped;        // V3 missing — apply skipped, warn
        public string Error, RollbackError;
        public readonly List<string> ComboFailed = new List<string>();
        public readonly List<int> TcFrames = new List<int>();
    }

    /// <summary>
    /// Writes the load plan into AMS: one load pattern per plan case, joint
    /// loads at the tower's joints (matched by coordinates), frame-member loads on the
    /// tower's OWN frames, and combos.
    /// 
    /// Single transaction, rolled back on failure.
    /// REPLACE before adding: per case, the tower's joints the plan doesn't load are zeroed
    /// and (with V3) the tower's frame loads for the pattern are cleared.
    /// Unavailable → nothing happens on the host, REPLACE included.
    /// </summary>
    public static class TowerLoadsWriter
    {
        public const string KTowerTc = "AMS.TowerTC";
        public const string TransactionName = "Tower loads";

        /// <summary>Write the plan in ONE transaction, rolling back on any failure.</summary>
        public static TowerLoadsResult Write(IAMSApi api, TowerGeometry g, string towerId, TowerLoadPlan plan, bool tensionOnly)
        {
            // Returning here means no transaction is opened and nothing on the host changes.
            if (api == null || !TowerAms219Probe.Loads(api)) return new TowerLoadsResult { Unavailable = true };
            // Tension-only is applied only when it is both requested and supported. api3 decides
            // whether frame loads can be cleared and written.
            return WriteCore(api, g, towerId, plan, tensionOnly && TowerAms219Probe.TensionOnly(api), TowerAms219Probe.ClearFrameLoads(api));
        }

        private static string Key(double x, double y, double z)
        {
            // Joints match when their coordinates agree after rounding to 2 decimals. 1.004 and
            // 0.996 both give 1, but 1.004 and 1.006 give 1 and 1.01 and do not match.
            return Math.Round(x, 2) + "|" + Math.Round(y, 2) + "|" + Math.Round(z, 2);
        }

        /// <summary>
        /// Kept in its own method so the interface casts inside are only JIT-compiled after the
        /// probes in Write have passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TowerLoadsResult WriteCore(IAMSApi api, TowerGeometry g, string towerId,
            TowerLoadPlan plan, bool tc, bool api3)
        {
            var r = new TowerLoadsResult();
            var tags = (IAMSTagsApi)api;
            var own = TowerAms215.FindPrevious(api, towerId);
            r.Frames = own.Count;
            // With no tagged frames nothing is written and no transaction is opened.
            if (own.Count == 0) { r.NoTower = true; return r; }
            var ourSet = new HashSet<int>(own);
            var ourFrames = api.GetFrameList().Where(f => f != null && ourSet.Contains(f.Index)).ToList();
            var ourJoints = new HashSet<int>(ourFrames.SelectMany(f => new[] { f.StartJoint, f.EndJoint }));

            // coordinate key → the first of the tower's joints at that point
            var jointAt = new Dictionary<string, int>();
            foreach (var j in api.GetJointList())
            {
                if (j == null || !ourJoints.Contains(j.Index)) continue;
                var k = Key(j.X, j.Y, j.Z);
                // When several host joints share a point, the first one listed wins.
                if (!jointAt.ContainsKey(k)) jointAt[k] = j.Index;
            }
            // Returns 0 when no tower joint sits at the node's coordinates. Callers treat any
            // value of 0 or below as unmapped and skip it.
            int AmsJoint(int n) { int j; var nd = g.Nodes[n]; return jointAt.TryGetValue(Key(nd.X, nd.Y, nd.Z), out j) ? j : 0; }

            // start/end → current frame index, so a member load can reach "this member's frame".
            var byPair = new Dictionary<string, int>();
            foreach (var f in ourFrames)
            {
                // The key is ordered, so frames 7→3 and 3→7 both give "3-7". The first frame per
                // pair wins.
                var k = Math.Min(f.StartJoint, f.EndJoint) + "-" + Math.Max(f.StartJoint, f.EndJoint);
                if (!byPair.ContainsKey(k)) byPair[k] = f.Index;
            }

            // Defaults: bracing diagonals become tension-only. Computed BEFORE the transaction.
            var tcFramesNow = new List<int>();
            if (tc)
            {
                var bracePairs = new HashSet<string>();
                foreach (var m in g.Members)
                {
                    if (m.Kind != MemberKind.Bracing) continue;
                    int a = AmsJoint(m.NodeI), b = AmsJoint(m.NodeJ);
                    if (a > 0 && b > 0) bracePairs.Add(Math.Min(a, b) + "-" + Math.Max(a, b));
                }
                tcFramesNow = ourFrames.Where(f => bracePairs.Contains(
                    Math.Min(f.StartJoint, f.EndJoint) + "-" + Math.Max(f.StartJoint, f.EndJoint)))
                    .Select(f => f.Index).OrderBy(x => x).ToList();
            }

            var loads = (IAMSLoadsApi)api;
            var l2 = (IAMSLoadsApi2)api;
            // Every host write from here on is inside this transaction.
            var tr = api.BeginTransaction(TransactionName);
            r.RollbackAvailable = TowerAms215Probe.CanRollback(api, tr);
            // Commit happens only if something was written.
            bool any = false;
            try
            {
                foreach (var c in plan.Cases)
                {
                    int pat = loads.EnsureLoadPattern(c.Name, c.Type, c.SelfWeight);
                    r.Patterns++; any = true;
                    // Sum per mapped node — several nodes can share a joint.
                    var perNode = new Dictionary<int, double[]>();
                    foreach (var kv in c.NodeForces)
                    {
                        var j = AmsJoint(kv.Key);
                        if (j <= 0) continue;
                        double[] acc; if (!perNode.TryGetValue(j, out acc)) perNode[j] = acc = new double[3];
                        // Forces add up, so two nodes at one joint with Fz -2 and -3 give -5.
                        acc[0] += kv.Value[0]; acc[1] += kv.Value[1]; acc[2] += kv.Value[2];
                    }
                    // Loaded joints are overwritten, with moments set to zero. Other tower joints
                    // are rewritten only if they carry a nonzero component, so JointsCleared
                    // counts real clears only.
                    foreach (var j in ourJoints.OrderBy(x => x))
                    {
                        double[] f;
                        if (perNode.TryGetValue(j, out f)) { l2.SetJointForces(j, pat, f[0], f[1], f[2], 0, 0, 0); r.JointsLoaded++; continue; }
                        JointForcesInfo jf = null;   // no plan force here: clear a stale one
                        if (l2.TryGetJointForces(j, pat, ref jf) && jf != null
                            && (jf.Fx != 0 || jf.Fy != 0 || jf.Fz != 0 || jf.Mx != 0 || jf.My != 0 || jf.Mz != 0))
                        { l2.SetJointForces(j, pat, 0, 0, 0, 0, 0, 0); r.JointsCleared++; }
                    }
                    // Clearing comes before the adds below, so running the writer again replaces
                    // this pattern's tower frame loads instead of stacking them.
                    if (api3)   // V3: clear this pattern's loads on the tower's frames
                        foreach (var fi in own) r.FrameLoadsCleared += Clear3(api, fi, pat);
                    if (c.FrameMemberLoads.Count > 0)
                    {
                        if (!api3) r.MemberLoadsSkipped = true;
                        else
                        {
                            var done = new HashSet<int>();
                            foreach (var e in c.FrameMemberLoads.OrderBy(x => x.Key))
                            {
                                var m = g.Members[e.Key];
                                int a = AmsJoint(m.NodeI), b = AmsJoint(m.NodeJ);
                                // Members whose ends do not map, or with no tower frame between
                                // those joints, are skipped without a count.
                                if (a <= 0 || b <= 0) continue;
                                int frame; if (!byPair.TryGetValue(Math.Min(a, b) + "-" + Math.Max(a, b), out frame)) continue;
                                // The done set is per case, so each frame is loaded at most once
                                // per pattern from this list.
                                if (!done.Add(frame)) continue;   // several members on one frame: load once
                                loads.AddFrameUniformLoad(frame, pat, e.Value, ShellLoadDirectionKind.Gravity);
                                r.FrameLoads++;
                            }
                        }
                    }
                    // Group loads: every tower frame tagged with the group gets the uniform load, gravity direction.
                    if (c.MemberLoads.Count > 0)
                    {
                        // Matching is case-insensitive. A frame gets one load per matching entry,
                        // on top of any load from FrameMemberLoads above.
                        if (!api3) r.MemberLoadsSkipped = true;
                        else
                            foreach (var ml in c.MemberLoads)
                                foreach (var fi in own)
                                    if (string.Equals(tags.GetTag(TaggedElementKind.Frame, fi, "AMS.Group"), ml.Group, StringComparison.OrdinalIgnoreCase))
                                    { loads.AddFrameUniformLoad(fi, pat, ml.W, ShellLoadDirectionKind.Gravity); r.FrameLoads++; }
                    }

                }
                foreach (var c in plan.Combos)
                {
                    List<KeyValuePair<string, double>> parsed;
                    TowerLoads.TryParseFactors(c.Factors, out parsed);
                    // Factor and combo names carry the plan prefix. TowerAnalysis selects outputs
                    // by that prefix.
                    var factors = parsed.Select(kv => new LoadFactorInfo
                    { Name = plan.Prefix + kv.Key, Scale = kv.Value }).ToList();
                    // A failed combo is recorded and the loop continues, so one failure does not
                    // roll back the rest.
                    if (loads.EnsureLoadCombination(plan.Prefix + c.Name, "Linear", factors) > 0) r.Combos++;
                    else r.ComboFailed.Add(c.Name);
                    any = true;
                }
                // This runs whenever the surface exists. If tension-only was not requested,
                // tcFramesNow is empty and earlier tower T/C frames are set back to Normal.
                if (TowerAms219Probe.TensionOnly(api))
                    ApplyTc(api, own, tcFramesNow, r);
                if (r.TcSet + r.TcCleared > 0) any = true;   // tension-only toggles share the transaction
            }
            catch (Exception ex)
            {
                r.Error = (ex.InnerException ?? ex).Message;
                // Without rollback, the finally block below commits whatever was written before
                // the failure.
                if (r.RollbackAvailable) { try { r.RolledBack = TowerAms215.Rollback(tr); } catch (Exception rx) { r.RollbackError = (rx.InnerException ?? rx).Message; } }
            }
            finally
            {
                // A commit error is reported only if no earlier error is recorded.
                if (!r.RolledBack && any) try { tr.Commit(); r.UndoSnapshotCreated = tr.UndoSnapshotCreated; } catch (Exception ce) { if (r.Error == null) r.Error = ce.Message; }
                tr.Dispose();
            }
            return r;
        }

        /// <summary>
        /// This isolates the IAMSLoadsApi3 cast so it is compiled only when that surface was
        /// probed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Clear3(IAMSApi api, int frame, int pattern)
        { return ((IAMSLoadsApi3)api).ClearFrameLoads(frame, pattern); }

        /// <summary>
        /// Defaults: the bracing diagonals Tension-only, our other tagged frames back to Normal.
        /// Only our frames are touched (AMS.TowerTC tag); the host's other tension-only
        /// frames are left alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyTc(IAMSApi api, List<int> ours, List<int> targets, TowerLoadsResult r)
        {
            var nl = (IAMSFrameNonlinearApi)api;
            var tags = (IAMSTagsApi)api;
            var oursSet = new HashSet<int>(ours);
            var want = new HashSet<int>(targets);
            // existing T/C frames that are ours and no longer bracing → back to Normal
            foreach (var f in tags.FindByTag(TaggedElementKind.Frame, KTowerTc, null).ToList())
                if (oursSet.Contains(f) && !want.Contains(f)) { nl.SetFrameTensionOnly(f, false); tags.RemoveTag(TaggedElementKind.Frame, f, KTowerTc); r.TcCleared++; }
            foreach (var f in targets)
            {
                // Targets that are already tension-only are set again and still counted in TcSet.
                nl.SetFrameTensionOnly(f, true);
                tags.SetTag(TaggedElementKind.Frame, f, KTowerTc, "T");   // any value: presence = ours
                r.TcSet++; r.TcFrames.Add(f);
            }
        }
    }
}
