/*
 * Reads and changes the guy cables attached to a tower through the AMS API, and provides geometry
 * helpers for placing tower frames. TowerMastCables first works out the tower's joint set from its
 * frames, then treats any document cable with an end on that set as a guy. Through that set it
 * plans and writes pretension, sets breaking strength on the guys' cable definitions, and runs a
 * cable check whose result is kept per tower id. FrameDedup indexes existing frames by unordered
 * joint pair. FrameEndpointNest computes endpoint offsets that pull bracing ends inward from chord
 * centrelines. SectionEntry is a plain record for a section library row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    public static class TowerMastCables
    {
        /// <summary>
        /// Transaction name passed to BeginTransaction by WritePretension; it is the label the host
        /// uses for that step.
        /// </summary>
        public const string PretensionTransaction = "Tower guy pretension";
        /// <summary>
        /// Transaction name for SetDesign, which writes breaking strength and safety factor to
        /// every guy cable definition in one step.
        /// </summary>
        public const string DesignTransaction = "Tower guy breaking strength";

        /// <summary>
        /// Status strings produced by StatusName from the check enum; StatusKey maps them back to
        /// resource keys, so the two methods must use the same constants.
        /// </summary>
        public const string StOk = "Ok";
        public const string StOver = "Overstressed";
        public const string StSlack = "Slack";
        public const string StNotChecked = "NotChecked";

        /// <summary>
        /// Most recent check result per tower id, compared case-insensitively; Check writes an
        /// entry only when the result reports that it ran, so a failed or skipped check leaves the
        /// previous entry in place.
        /// </summary>
        static readonly Dictionary<string, TowerCableCheckResult> last =
            new Dictionary<string, TowerCableCheckResult>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null id is looked up as the empty string, the same key Check stores for a null tower
        /// id; an unknown id returns null.
        /// </summary>
        public static TowerCableCheckResult LastFor(string towerId)
        {
            TowerCableCheckResult result;
            return last.TryGetValue(towerId ?? "", out result) ? result : null;
        }

        internal static void ClearLast()
        {
            last.Clear();
        }

        /// <summary>
        /// Matches interfaces by full name string on the runtime type, not by type identity, so a
        /// capability counts as present only when the object's own interface list carries that
        /// exact AMSPRO name; a null api reports nothing.
        /// </summary>
        static bool Has(IAMSApi api, string name)
        {
            return api != null && api.GetType().GetInterfaces().Any(i => i.FullName == "AMSPRO." + name);
        }

        /// <summary>
        /// Each flag is probed independently; callers test the flags they need before casting api
        /// to the matching interface.
        /// </summary>
        public static TowerCableCaps Caps(IAMSApi api)
        {
            return new TowerCableCaps
            {
                Cable = Has(api, "IAMSCableApi"),
                Batch = Has(api, "IAMSCableBatchApi"),
                Check = Has(api, "IAMSCableCheckApi"),
                Analysis = Has(api, "IAMSAnalysisApi"),
            };
        }

        // the tower's joint set, from the frames found for the tower.
        internal static HashSet<int> TowerJoints(IAMSApi api, string towerId)
        {
            // Frames whose data can't be read are skipped, and the set collapses joints shared by
            // several frames. An empty set is returned when the Tags probe fails, and callers
            // treat that as no tower.
            var result = new HashSet<int>();
            if (!TowerAms215Probe.Tags(api)) return result;
            FrameData fd = default(FrameData);
            foreach (int f in TowerAms215.FindPrevious(api, towerId))
            {
                if (!api.TryGetFrameData(f, out fd) || fd == null) continue;
                result.Add(fd.StartJoint);
                result.Add(fd.EndJoint);
            }
            return result;
        }

        // document cables attached to the tower's joint set; ends maps each
        // to its joint pair.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static List<int> GuyCables(IAMSApi api, HashSet<int> tower, Dictionary<int, int[]> ends = null)
        {
            // The cast throws when api lacks IAMSCableApi, so callers check Caps first. Cable
            // indices run from 1 to CableCount inclusive.
            var cable = (IAMSCableApi)api;
            var result = new List<int>();
            int count = cable.CableCount;
            for (int k = 1; k <= count; k++)
            {
                int i = cable.GetCableJointI(k), j = cable.GetCableJointJ(k);
                // A cable counts as a guy when either end lies on the tower, so a cable running
                // between two tower joints is included as well.
                if (!tower.Contains(i) && !tower.Contains(j)) continue;
                result.Add(k);
                if (ends != null) ends[k] = new[] { i, j };
            }
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TowerPretensionPlan PlanPretension(IAMSApi api, string towerId, double tensionKN, int end = 0)
        {
            // Checks run in a fixed order and the first failure returns: missing API, bad tension,
            // bad end, no tower, no guys. Only the first problem is reported.
            var p = new TowerPretensionPlan { TensionKN = tensionKN, End = end };
            var caps = Caps(api);
            if (!caps.Cable || !caps.Batch) { p.NoApi = true; return p; }
            // Written as !(t > 0) so that NaN, zero and negatives all fail; infinity is rejected
            // separately.
            if (!(tensionKN > 0) || double.IsInfinity(tensionKN)) { p.ErrorKey = "Cab_ErrPretension"; return p; }
            // end must be 0 or 1 and is passed unchanged to SetCablePretension when the plan is
            // written.
            if (end != 0 && end != 1) { p.ErrorKey = "Cab_ErrEnd"; return p; }
            var joints = TowerJoints(api, towerId);
            if (joints.Count == 0) { p.NoTower = true; return p; }
            var cables = GuyCables(api, joints);
            if (cables.Count == 0) { p.ErrorKey = "Cab_NoGuys"; return p; }
            var batch = (IAMSCableBatchApi)api;
            foreach (int k in cables)
            {
                // Cables, Modes and CurrentKN are filled in step, so index n in each list refers
                // to the same cable.
                char m = batch.GetCableInputMode(k);
                double raw = batch.GetCablePretensionInput(k); // N
                p.Cables.Add(k);
                p.Modes.Add(m);
                // The host reports pretension in newtons and the plan stores kilonewtons; for
                // example, 25000 N becomes 25.0 kN. NaN is kept as NaN, not divided.
                p.CurrentKN.Add(double.IsNaN(raw) ? double.NaN : raw / 1000.0);
            }
            return p;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TowerPretensionWrite WritePretension(IAMSApi api, TowerPretensionPlan plan)
        {
            var w = new TowerPretensionWrite();
            // The plan's Ready flag gates writing; when it fails, nothing is cast or opened.
            if (plan == null || !plan.Ready) { w.Error = "not ready"; return w; }
            var batch = (IAMSCableBatchApi)api;
            using (var txn = api.BeginTransaction(PretensionTransaction))
            {
                try
                {
                    // All planned cables get the same value in a single batch call, converted back
                    // to newtons; for example, 12.5 kN is sent as 12500 N.
                    batch.SetCablePretension(plan.Cables.ToArray(), plan.TensionKN * 1000.0, plan.End);
                    txn.Commit();
                    w.Written = true;
                    // Read after Commit, so it reflects whether the committed transaction produced
                    // an undo snapshot.
                    w.UndoSnapshotCreated = txn.UndoSnapshotCreated;
                    w.Count = plan.Cables.Count;
                }
                catch (Exception ex)
                {
                    // Inner strips a reflection TargetInvocationException wrapper, so the message
                    // shown is the host's own error.
                    w.Error = Inner(ex).Message;
                    // Rollback is attempted only when the transaction object also implements
                    // IAMSTransaction2; otherwise the transaction is just disposed by the using
                    // block.
                    var t2 = txn as IAMSTransaction2;
                    if (t2 != null)
                    {
                        // A rollback failure is recorded separately, so the caller can tell a
                        // clean rollback from a failed one.
                        try { t2.Rollback(); w.RolledBack = true; }
                        catch (Exception rex) { w.RollbackError = rex.Message; }
                    }
                }
            }
            return w;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TowerCableDesignWrite SetDesign(IAMSApi api, string towerId, double breakingKN, double safetyFactor)
        {
            // Inputs are copied into the result before validation, so even a rejected request
            // reports what was asked for.
            var w = new TowerCableDesignWrite { BreakingKN = breakingKN, SafetyFactor = safetyFactor };
            var caps = Caps(api);
            if (!caps.Cable || !caps.Batch) { w.NoApi = true; return w; }
            // As in PlanPretension, !(x > 0) also rejects NaN.
            if (!(breakingKN > 0) || double.IsInfinity(breakingKN)) { w.ErrorKey = "Cab_ErrB"; return w; }
            if (!(safetyFactor > 0) || double.IsInfinity(safetyFactor)) { w.ErrorKey = "Cab_ErrSF"; return w; }
            var joints = TowerJoints(api, towerId);
            if (joints.Count == 0) { w.NoTower = true; return w; }
            var cables = GuyCables(api, joints);
            if (cables.Count == 0) { w.ErrorKey = "Cab_NoGuys"; return w; }
            var batch = (IAMSCableBatchApi)api;
            var cable = (IAMSCableApi)api;
            // Design values live on cable definitions, not on single cables, so the guys are
            // reduced to their distinct definition indices, kept sorted.
            var defs = new SortedSet<int>(cables.Select(c => batch.GetCableDefinitionIndex(c)));
            w.Definitions.AddRange(defs);
            // True when two or more guys all point at one definition; with a single guy it stays
            // false.
            w.SharedDefinition = defs.Count == 1 && cables.Count > 1;
            var guySet = new HashSet<int>(cables);
            int total = cable.CableCount;
            // Counts non-guy cables that use any of the same definitions, because writing a
            // definition changes them too. For example, guys 3 and 4 on definition 2 plus cable 9
            // also on definition 2 gives OtherCables = 1.
            for (int k = 1; k <= total; k++)
                if (!guySet.Contains(k) && defs.Contains(batch.GetCableDefinitionIndex(k))) w.OtherCables++;
            using (var txn = api.BeginTransaction(DesignTransaction))
            {
                try
                {
                    // breakingKN is sent in newtons; the safety factor is passed through
                    // unchanged.
                    foreach (int d in defs) batch.SetCableDefinitionDesign(d, breakingKN * 1000.0, safetyFactor);
                    txn.Commit();
                    w.Written = true;
                }
                catch (Exception ex)
                {
                    w.Error = Inner(ex).Message;
                    var t2 = txn as IAMSTransaction2;
                    if (t2 != null)
                    {
                        // Unlike WritePretension, a rollback failure here is swallowed, and
                        // RolledBack stays false.
                        try { t2.Rollback(); w.RolledBack = true; }
                        catch (Exception) { }
                    }
                }
            }
            return w;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AnalysisCurrent(IAMSApi api)
        {
            // Returns false without error when the analysis interface is missing.
            return Has(api, "IAMSAnalysisApi") && ((IAMSAnalysisApi)api).IsAnalysisCurrent;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TowerCableCheckResult Check(IAMSApi api, string towerId, TowerCableCheckInput input)
        {
            // A null input is replaced with a default instance, so the fields below can be read
            // without null checks.
            input = input ?? new TowerCableCheckInput();
            var r = new TowerCableCheckResult
            {
                TowerId = towerId ?? "",
                IncludePatterns = input.IncludePatterns,
                RatioForSlackCables = input.RatioForSlackCables,
                Combinations = string.Join("; ", input.Combinations),
            };
            // NoApi is set before any tower or analysis work, and those early returns happen
            // outside the try block.
            if (!Caps(api).Full) { r.NoApi = true; return r; }
            var joints = TowerJoints(api, towerId);
            if (joints.Count == 0) { r.NoTower = true; return r; }
            var an = (IAMSAnalysisApi)api;
            try
            {
                if (!an.IsAnalysisCurrent)
                {
                    // A stale analysis is rerun only when the input allows it; otherwise the
                    // result returns with NotCurrent set and no check runs.
                    if (!input.RunAnalysisIfStale) { r.NotCurrent = true; return r; }
                    // Runs with a null argument and a default token, which can never be cancelled,
                    // so this call blocks until the host finishes.
                    var run = an.RunAnalysis(null, default(System.Threading.CancellationToken));
                    r.AnalysisRan = true;
                    if (run != null) { r.AnalysisStatus = run.Status.ToString(); r.AnalysisMessage = run.Message ?? ""; }
                    // Currency is checked again after the run, because a completed run doesn't by
                    // itself guarantee current results.
                    if (!an.IsAnalysisCurrent) { r.NotCurrent = true; return r; }
                }
                var ends = new Dictionary<int, int[]>();
                var guys = GuyCables(api, joints, ends);
                var opts = new CableCheckOptions
                {
                    IncludePatterns = input.IncludePatterns,
                    RatioForSlackCables = input.RatioForSlackCables,
                };
                // Combinations are set only when the caller named some, so an empty list leaves
                // the options object's own default in place.
                if (input.Combinations.Count > 0) opts.Combinations = input.Combinations.ToList();
                // The check covers the whole model; the rows are narrowed to this tower's guys
                // below.
                var check = ((IAMSCableCheckApi)api).CheckCables(opts);
                r.HasResults = check != null && check.HasResults;
                if (check != null && check.Cases != null)
                    foreach (var c in check.Cases)
                        r.Cases.Add(new TowerCableCaseRow
                        {
                            Name = c.Name ?? "",
                            IsCombination = c.IsCombination,
                            Checked = c.Checked,
                            Reason = c.Reason ?? "",
                        });
                var guySet = new HashSet<int>(guys);
                if (check != null && check.Rows != null)
                    foreach (var row in check.Rows.Where(q => q != null && guySet.Contains(q.Cable)).OrderBy(q => q.Cable))
                    {
                        var o = new TowerCableRow
                        {
                            Cable = row.Cable,
                            Definition = row.DefinitionIndex,
                            End = row.GoverningEnd,
                            BreakingKN = row.BreakingStrength / 1000.0,
                            SafetyFactor = row.SafetyFactor,
                            AllowableKN = row.Allowable / 1000.0,
                            TmaxKN = row.Tmax / 1000.0,
                            Ratio = row.Ratio,
                            Governing = row.GoverningCase ?? "",
                            GoverningIsCombination = row.GoverningIsCombination,
                            Status = StatusName(row.Status),
                        };
                        int[] ij;
                        // Joint ends come from the dictionary that GuyCables filled, so every row
                        // that passes the guy filter has an entry.
                        if (ends.TryGetValue(row.Cable, out ij)) { o.JointI = ij[0]; o.JointJ = ij[1]; }
                        if (row.SlackCases != null) o.SlackCases.AddRange(row.SlackCases);
                        if (row.Warnings != null) o.Warnings.AddRange(row.Warnings);
                        r.Rows.Add(o);
                    }
                // Definitions are taken from the rows kept, not from all guys, so a guy missing
                // from the check output adds no definition.
                r.Definitions.AddRange(r.Rows.Select(x => x.Definition).Distinct().OrderBy(x => x));
                r.SharedDefinition = r.Definitions.Count == 1 && r.Rows.Count > 1;
            }
            catch (Exception ex)
            {
                // Any failure after the capability checks becomes an Error message on the result,
                // and rows gathered before the failure stay on it.
                r.Error = Inner(ex).Message;
            }
            // The result reports whether it ran; only such a result replaces the cached entry for
            // the tower id.
            if (r.Ran) last[r.TowerId] = r;
            return r;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string StatusName(CableCheckStatus s)
        {
            // Any enum value other than these three, including ones added later, maps to
            // NotChecked.
            if (s == CableCheckStatus.Ok) return StOk;
            if (s == CableCheckStatus.Overstressed) return StOver;
            if (s == CableCheckStatus.Slack) return StSlack;
            return StNotChecked;
        }

        // resource key for a status.
        public static string StatusKey(string status)
        {
            // Comparison is ordinal and case-sensitive; null or any unknown text falls through to
            // the NotChecked key.
            if (status == StOk) return "Cab_StOk";
            if (status == StOver) return "Cab_StOver";
            if (status == StSlack) return "Cab_StSlack";
            return "Cab_StNotChecked";
        }

        // comma/semicolon/newline-separated name list -> distinct, trimmed.
        public static List<string> ParseNames(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return new List<string>();
            // Pipe and tab also act as separators. Duplicates are found without regard to case and
            // the first spelling is kept; for example, "A, b;a|C" gives A, b, C.
            return s.Split(new[] { ';', ',', '|', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        static Exception Inner(Exception ex)
        {
            // Only one level is unwrapped; an exception without an inner exception is returned
            // unchanged.
            var tie = ex as System.Reflection.TargetInvocationException;
            return tie != null && tie.InnerException != null ? tie.InnerException : ex;
        }
    }
    /// <summary>
    /// Indexes frames by joint pair without regard to direction, and separately tracks which pairs
    /// have been requested during this instance's life.
    /// </summary>
    sealed class FrameDedup
    {
        /// <summary>
        /// Tolerance passed to FindJoint when matching a coordinate to an existing joint, in the
        /// model's length unit.
        /// </summary>
        internal const double JointTolerance = 0.01;

        internal static long Key(int a, int b)
        {
            // Packs the smaller joint into the high 32 bits and the larger into the low bits, so
            // (a, b) and (b, a) give the same key; for example, Key(7, 3) = 3 × 4294967296 + 7 =
            // 12884901895.
            return (long)Math.Min(a, b) * 4294967296L + Math.Max(a, b);
        }

        internal static FrameDedup Load(IAMSApi api)
        {
            var d = new FrameDedup();
            try
            {
                var frames = api.GetFrameList();
                if (frames != null)
                    foreach (var f in frames)
                    {
                        // Frames with a non-positive joint or index are skipped; when two frames
                        // share a pair, the first one listed is kept.
                        if (f.StartJoint <= 0 || f.EndJoint <= 0 || f.Index <= 0) continue;
                        long k = Key(f.StartJoint, f.EndJoint);
                        if (!d.byPair.ContainsKey(k)) d.byPair[k] = f.Index;
                    }
            }
            catch (Exception) { }
            // Any exception while listing frames is swallowed, giving an instance with fewer or no
            // known frames instead of a failure.
            return d;
        }

        internal static int Find(IAMSApi api, double x, double y, double z)
        {
            try
            {
                // A non-positive joint number or an exception both come back as 0, meaning no
                // joint was found.
                int j = api.FindJoint(x, y, z, JointTolerance);
                return j > 0 ? j : 0;
            }
            catch (Exception) { return 0; }
        }

        internal int ExistingCount { get { return byPair.Count; } }

        internal bool TryGetExisting(int a, int b, out int frame)
        {
            return byPair.TryGetValue(Key(a, b), out frame);
        }

        // true when this pair was already requested this session.
        internal bool IsRequested(int a, int b)
        {
            // HashSet.Add returns false for a key already present, so the first call for a pair
            // records it and returns false, and later calls in either order return true.
            return !requested.Add(Key(a, b));
        }

        internal void Added(int a, int b, int frame)
        {
            // Non-positive frame numbers are ignored, and an existing entry for the pair is never
            // overwritten.
            if (frame <= 0) return;
            long k = Key(a, b);
            if (!byPair.ContainsKey(k)) byPair[k] = frame;
        }

        readonly Dictionary<long, int> byPair = new Dictionary<long, int>();
        readonly HashSet<long> requested = new HashSet<long>();
    }
    // Insets face and plan bracing endpoints from the chord centreline by half of
    // the adjacent chord section's half width, so nests at one node share a point.
    internal static class FrameEndpointNest
    {
        /// <summary>
        /// Multiplies the chord half-width to give the inset; a chord 0.20 deep and 0.15 wide has
        /// half-width 0.10 and an inset of 0.05.
        /// </summary>
        public const double NestScaleFactor = 0.5;
        /// <summary>
        /// Checked first in TryApply; false disables all offsets.
        /// </summary>
        public static readonly bool ApplyEnabled = true;
        /// <summary>
        /// IsAvailable requires the host's reported API version to be at least 2.14.
        /// </summary>
        public static readonly Version MinApi = new Version(2, 14);

        public sealed class Cache
        {
            /// <summary>
            /// Indexed by geometry node number; 0 means no chord section was recorded at that node.
            /// </summary>
            public int[] ChordSectionAtNode;
            public int DefaultChordSection;
            /// <summary>
            /// Incremented by each successful TryApply, giving a count of members that received
            /// offsets.
            /// </summary>
            public int Applied;
            /// <summary>
            /// Holds null entries for sections whose profile couldn't be read, so a failed lookup
            /// isn't repeated.
            /// </summary>
            public Dictionary<int, SectionProfileInfo> Profiles = new Dictionary<int, SectionProfileInfo>();
        }

        public static bool IsAvailable(IAMSApi api)
        {
            if (api == null) return false;
            try
            {
                Version v = api.ApiVersionInfo;
                // A null version, a version below MinApi, or an exception while reading it all
                // report the feature as unavailable.
                if (v == null || v < MinApi) return false;
            }
            catch { return false; }
            return true;
        }

        public static Cache Build(IAMSApi api, TowerGeometry geometry, int[] sectionOf)
        {
            var cache = new Cache { ChordSectionAtNode = new int[geometry.Nodes.Count] };
            var profiles = api as IAMSSectionApi;
            var chordKinds = new HashSet<MemberKind>
            {
                MemberKind.MainChord, MemberKind.OpenLeg, MemberKind.LegExtension,
                MemberKind.AdditionalChord, MemberKind.ArmTopChord, MemberKind.ArmBottomChord,
            };
            var members = geometry.Members;
            for (int m = 0; m < members.Count; m++)
            {
                TowerMember member = members[m];
                // Only chord kinds longer than 0.01 contribute, so zero-length chord members don't
                // claim a section for their nodes.
                if (!chordKinds.Contains(member.Kind) || geometry.LengthOf(member) <= 0.01) continue;
                // sectionOf is read in parallel with geometry.Members and wins when positive;
                // otherwise the member's own section is used.
                int section = sectionOf != null && sectionOf[m] > 0 ? sectionOf[m] : member.Section;
                if (section <= 0) continue;
                // The first chord section found becomes the fallback for nodes that no chord
                // reaches.
                if (cache.DefaultChordSection <= 0) cache.DefaultChordSection = section;
                // When several chords meet at a node, the one processed last sets that node's
                // section.
                if (member.NodeI >= 0 && member.NodeI < cache.ChordSectionAtNode.Length) cache.ChordSectionAtNode[member.NodeI] = section;
                if (member.NodeJ >= 0 && member.NodeJ < cache.ChordSectionAtNode.Length) cache.ChordSectionAtNode[member.NodeJ] = section;
                EnsureProfile(profiles, cache, section);
            }
            return cache;
        }

        static void EnsureProfile(IAMSSectionApi profiles, Cache cache, int section)
        {
            if (section <= 0 || cache.Profiles.ContainsKey(section)) return;
            SectionProfileInfo info = null;
            if (profiles != null)
            {
                try { profiles.TryGetSectionProfile(section, out info); }
                catch { info = null; }
            }
            // Stores the lookup outcome even when it is null, for a missing section API or a
            // failed lookup.
            cache.Profiles[section] = info;
        }

        public static bool IsFaceNest(MemberKind k)
        {
            return k == MemberKind.Bracing || k == MemberKind.Redundant || k == MemberKind.ExtensionBracing
                || k == MemberKind.OpenLegBracing || k == MemberKind.ArmBracing || k == MemberKind.TriangleStiffening;
        }

        public static bool IsPlanNest(MemberKind k)
        {
            return k == MemberKind.RingBeam || k == MemberKind.CrossBracing || k == MemberKind.DiamondBracing
                || k == MemberKind.PlusBracing || k == MemberKind.HipBracing || k == MemberKind.ArmDiaphragm
                || k == MemberKind.OpenLegDiaphragm;
        }

        public static bool NeedsNest(MemberKind k)
        {
            return IsFaceNest(k) || IsPlanNest(k);
        }

        public static double ChordHalfWidth(SectionProfileInfo p)
        {
            if (p == null) return 0;
            // Uses half the larger of depth and width, and falls back to half the outer diameter
            // for round sections with no depth or width.
            double extent = Math.Max(p.Depth, p.Width);
            if (extent > 1e-9) return 0.5 * extent;
            if (p.OuterDiameter > 1e-9) return 0.5 * p.OuterDiameter;
            return 0;
        }

        public static double BraceOutstanding(SectionProfileInfo p)
        {
            if (p == null) return 0;
            double depth = p.Depth, width = p.Width;
            // Unlike ChordHalfWidth, the full larger dimension is returned here, with half the
            // outer diameter as the round fallback.
            if (depth > 1e-9 || width > 1e-9) return Math.Max(depth, width);
            if (p.OuterDiameter > 1e-9) return 0.5 * p.OuterDiameter;
            return 0;
        }

        public static bool TryApply(ref FrameRequest req, TowerGeometry geometry, int memberIndex, TowerMember member,
            int braceSection, Cache cache, IAMSSectionApi profiles)
        {
            if (!ApplyEnabled) return false;
            if (cache == null || !NeedsNest(member.Kind)) return false;
            bool plan = IsPlanNest(member.Kind);
            double x1, y1, z1;
            if (!TrySharedOffsetAtNode(geometry, member.NodeI, plan, cache, profiles, out x1, out y1, out z1)) return false;
            double x2, y2, z2;
            if (!TrySharedOffsetAtNode(geometry, member.NodeJ, plan, cache, profiles, out x2, out y2, out z2))
            {
                x2 = x1;
                y2 = y1;
                z2 = z1;
            }
            // All-zero offsets, for example at a face node lying on the tower axis, leave req
            // untouched and are not counted as applied.
            if (Math.Abs(x1) < 1e-12 && Math.Abs(y1) < 1e-12 && Math.Abs(z1) < 1e-12
                && Math.Abs(x2) < 1e-12 && Math.Abs(y2) < 1e-12 && Math.Abs(z2) < 1e-12) return false;
            req.DeltaX1 = x1;
            req.DeltaY1 = y1;
            req.DeltaZ1 = z1;
            req.DeltaX2 = x2;
            req.DeltaY2 = y2;
            req.DeltaZ2 = z2;
            cache.Applied++;
            return true;
        }

        public static bool TrySharedOffsetAtNode(TowerGeometry geometry, int node, bool plan, Cache cache,
            IAMSSectionApi profiles, out double dx, out double dy, out double dz)
        {
            dx = dy = dz = 0;
            if (cache == null || geometry == null) return false;
            if (node < 0 || node >= geometry.Nodes.Count) return false;
            TowerNode n = geometry.Nodes[node];
            int section = 0;
            if (cache.ChordSectionAtNode != null && node < cache.ChordSectionAtNode.Length) section = cache.ChordSectionAtNode[node];
            // A node no chord touches uses the default chord section; EnsureProfile then loads
            // that profile if it isn't cached yet.
            if (section <= 0) section = cache.DefaultChordSection;
            EnsureProfile(profiles, cache, section);
            SectionProfileInfo profile = null;
            if (section > 0) cache.Profiles.TryGetValue(section, out profile);
            double halfWidth = ChordHalfWidth(profile);
            if (halfWidth <= 1e-12) return false;
            double inset = halfWidth * NestScaleFactor;
            if (inset <= 1e-12) return false;
            if (plan)
            {
                // Plan members are lowered by the inset along Z, with no horizontal shift.
                dz = -inset;
                return true;
            }
            double cx, cy;
            // Face members move horizontally toward the tower centre at the node's own height, so
            // every nest at one node gets the same offset.
            TowerCenterXY(geometry, n.Z, out cx, out cy);
            double vx = cx - n.X;
            double vy = cy - n.Y;
            double len = Math.Sqrt(vx * vx + vy * vy);
            // A node on the axis has no defined inward direction; it returns true with zero
            // offsets, which TryApply then rejects if both ends are zero.
            if (len < 1e-6) return true;
            dx = inset * (vx / len);
            dy = inset * (vy / len);
            return true;
        }

        public static void TowerCenterXY(TowerGeometry g, double z, out double cx, out double cy)
        {
            cx = cy = 0;
            int count = 0;
            if (g.LegNodes != null && g.LegNodes.Count > 0)
            {
                foreach (List<int> leg in g.LegNodes)
                {
                    if (leg == null || leg.Count == 0) continue;
                    // The leg node nearest in height is kept as a fallback for heights outside the
                    // leg's span.
                    int nearest = leg[0];
                    double best = Math.Abs(g.Nodes[nearest].Z - z);
                    for (int k = 1; k < leg.Count; k++)
                    {
                        double dist = Math.Abs(g.Nodes[leg[k]].Z - z);
                        if (dist < best)
                        {
                            best = dist;
                            nearest = leg[k];
                        }
                    }
                    for (int k = 0; k < leg.Count - 1; k++)
                    {
                        TowerNode lo = g.Nodes[leg[k]];
                        TowerNode hi = g.Nodes[leg[k + 1]];
                        // A product that is zero or negative means z lies between the two node
                        // heights or equals one of them; horizontal segments are skipped to avoid
                        // dividing by zero.
                        if ((lo.Z - z) * (hi.Z - z) <= 0 && Math.Abs(hi.Z - lo.Z) > 1e-12)
                        {
                            // Interpolates linearly along the segment; nodes at z=0, x=0 and z=10,
                            // x=2 give t=0.5 and x=1 at z=5.
                            double t = (z - lo.Z) / (hi.Z - lo.Z);
                            cx += lo.X + t * (hi.X - lo.X);
                            cy += lo.Y + t * (hi.Y - lo.Y);
                            count++;
                            // Clears the fallback, because this leg has already contributed its
                            // interpolated point.
                            nearest = -1;
                            break;
                        }
                    }
                    if (nearest >= 0)
                    {
                        cx += g.Nodes[nearest].X;
                        cy += g.Nodes[nearest].Y;
                        count++;
                    }
                }
            }
            // The centre is the mean of one point per non-empty leg.
            if (count > 0)
            {
                cx /= count;
                cy /= count;
                return;
            }
            // With no usable legs, the plain average of all node positions is used; with no nodes
            // at all the centre stays at the origin.
            if (g.Nodes.Count == 0) return;
            foreach (TowerNode n in g.Nodes)
            {
                cx += n.X;
                cy += n.Y;
            }
            cx /= g.Nodes.Count;
            cy /= g.Nodes.Count;
        }
    }
}
namespace DRADEREX.AddIns.Tower.Ams
{
    // One row of the wizard's section library: structural index plus enough of
    // the profile to tell them apart.
    public sealed class SectionEntry
    {
        // Provenance, so the Use-same-as dropdown can say where a row came from.
        public const int SourceAms = 0;
        public const int SourceLibrary = 1;
        public const int SourceCreated = 2;

        public int Index;
        public string Name = "";
        public string Shape = "";
        public string Dimensions = "";   // shape-specific extent, from the profile
        public double Area;              // steel area, m², 0 when AMS has none
        public bool HasProfile;          // false when AMS can't define the shape
        /// <summary>
        /// Source is a plain int, so nothing limits it to the three Source constants above.
        /// </summary>
        public int Source;
    }
}
