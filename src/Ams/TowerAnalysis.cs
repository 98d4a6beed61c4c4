using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DRADEREX.AddIns.Tower.Draderex;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Solve, then read the tower's frame forces into the sizing report
    /// (per subgroup × role: max tension, max compression, the governing
    /// case and frame — what you read off to size the K-braces).
    /// Tower frames and tower outputs only, axial only, in kN.
    /// </summary>
    public static class TowerAnalysis
    {
        /// <param name="towerId">the tagged tower's id</param>
        /// <param name="prefix">the tower's combo prefix</param>
        /// <param name="analyse">false = no solve: status reported, forces read only when results are current</param>
        public static TowerForcesReport Run(IAMSApi api, string towerId, string prefix, bool analyse)
        {
            var rep = new TowerForcesReport();
            // The tags cast in RunCore relies on the Loads probe, so both probes are required.
            if (api == null || !TowerAms219Probe.Analysis(api) || !TowerAms219Probe.Loads(api))
            { rep.Status = "Unavailable"; return rep; }
            try { RunCore(api, towerId, prefix, analyse, rep); }
            catch (Exception ex) { rep.Errors.Add((ex.InnerException ?? ex).Message); }
            return rep;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunCore(IAMSApi api, string towerId, string prefix, bool analyse, TowerForcesReport rep)
        {
            var an = (IAMSAnalysisApi)api;
            if (analyse)
            {
                var rr = an.RunAnalysis(null, default(CancellationToken));
                if (rr != null) { rep.Status = rr.Status.ToString(); rep.Message = rr.Message; rep.Seconds = rr.ElapsedSeconds; rep.Current = rr.ResultsCurrent; }
            }
            else { rep.Current = an.IsAnalysisCurrent; rep.Status = rep.Current ? "AlreadyCurrent" : "NotCurrent"; }
            // Forces are never read from results that are not current.
            if (!rep.Current) return;

            var own = TowerAms215.FindPrevious(api, towerId);
            var tags = (IAMSTagsApi)api;
            // The tower's outputs: names with its prefix; names containing '~' are skipped.
            prefix = prefix ?? "";
            foreach (var o in ((IAMSResultsApi2)api).GetOutputItems() ?? new List<OutputItemInfo>())
            {
                if (o == null || string.IsNullOrEmpty(o.Name) || o.Name.IndexOf('~') >= 0) continue;
                if (o.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rep.Outputs.Add(o.Name);
            }

            // Tension-only frames present: axial forces come from the T/C results per case.
            var axial = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // Only T/C-tagged frames that belong to this tower are considered.
            var tcFrames = tags.FindByTag(TaggedElementKind.Frame, "AMS.TowerTC", null)
                .Where(new HashSet<int>(own).Contains).ToList();
            if (tcFrames.Count > 0 && TowerAms219Probe.TensionOnly(api))
            { rep.TcUsed = true; if (ReadTc(api, rep, tcFrames, axial)) return; }   // stale → stop

            // Otherwise the per-output frame force ranges.
            var env = new Dictionary<int, TowerMemberEnvelope>();
            var results = (IAMSResultsApi2)api;
            foreach (var fi in own)
            {
                var e = new TowerMemberEnvelope();
                foreach (var output in rep.Outputs)
                {
                    double[] a;
                    // T/C per-case axials are indexed by frame index and replace the range read
                    // for that output. Frames beyond the array fall back to ranges.
                    if (axial.TryGetValue(output, out a) && a != null && fi < a.Length) { e.Add(a[fi] * TowerForces.ForceToKN, output); continue; }
                    IReadOnlyList<FrameForceRange> ranges = null;
                    if (!results.TryGetFrameForces(fi, output, ref ranges) || ranges == null) continue;
                    foreach (var rg in ranges)
                    {
                        if (rg == null) continue;
                        // Both ends of each range go into the envelope, so tension and compression
                        // peaks are both seen.
                        if (rg.Max != null) e.Add(rg.Max.AxialP * TowerForces.ForceToKN, output);
                        if (rg.Min != null) e.Add(rg.Min.AxialP * TowerForces.ForceToKN, output);
                    }
                }
                // Frames with no values still get an entry. Group skips them.
                env[fi] = e;
            }

            rep.Rows.AddRange(TowerForces.Group(env,
                f => tags.GetTag(TaggedElementKind.Frame, f, "AMS.Group"),
                f => tags.GetTag(TaggedElementKind.Frame, f, "AMS.Role")));
        }

        /// <summary>Returns true when the run was stale (caller stops; rep holds the warnings).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadTc(IAMSApi api, TowerForcesReport rep, List<int> tcFrames, Dictionary<string, double[]> axial)
        {
            var nl = (IAMSFrameNonlinearApi)api;
            if (nl.AreTcResultsStale()) { rep.TcStale = true; rep.TcWarnings.AddRange(nl.GetTcWarnings() ?? new List<string>()); return true; }
            rep.TcWarnings.AddRange(nl.GetTcWarnings() ?? new List<string>());
            var slack = new HashSet<int>();
            // Plain cases come first, then envelopes. Only plain cases supply per-output axials.
            foreach (var isEnv in new[] { false, true })
                foreach (var nm in nl.GetTcResultCaseNames(isEnv) ?? new List<string>())
                {
                    if (!rep.Outputs.Contains(nm, StringComparer.OrdinalIgnoreCase)) continue;   // tower outputs only
                    var res = nl.GetTcCaseResult(nm, isEnv);
                    if (res == null) continue;
                    if (res.Axial != null && !res.IsEnvelope) axial[nm] = res.Axial;
                    // sl counts slack frames in this case. The slack set counts distinct frames
                    // across all cases, so SlackFrames never exceeds tcFrames.Count.
                    var sl = res.Active == null ? 0 : tcFrames.Count(f => f < res.Active.Length && !res.Active[f]);
                    foreach (var f in tcFrames) if (res.Active != null && f < res.Active.Length && !res.Active[f]) slack.Add(f);
                    // Only envelope results are listed as T/C combos.
                    if (isEnv) rep.TcCombos.Add(new TowerTcCombo { Name = nm, Converged = res.Converged, Iterations = res.Iterations, Slack = sl });
                }
            rep.SlackFrames = slack.Count;
            return false;
        }
    }
}
