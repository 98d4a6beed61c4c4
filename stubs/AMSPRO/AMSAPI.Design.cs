// Stand-in for the host program's API (namespace AMSPRO): the steel design of the stand-in host
// (an axial check of every frame from the current analysis results) and its section optimiser.
// It is not the host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AMSPRO
{
    /// <summary>
    /// Each frame is checked for the largest tension and compression of the current results, over the
    /// load combinations (over the load patterns when there are none):
    /// tension |N| / (φ·A·fy); compression |N| / (φ·χ·A·fy), with χ = Fcr / fy from the column curve of
    /// AISC 360-16 E3 on the slenderness λ = K·L / r (K = 1, L the frame length, r = √(Imin / A)):
    /// Fe = π²E / λ², Fcr = 0.658^(fy/Fe)·fy when fy/Fe ≤ 2.25, else 0.877·Fe; slenderness λ / 200 for a
    /// frame compressed in any case, else λ / 300. The largest of these ratios governs and the frame
    /// passes when it is at most 1. φ is 1.0 (γc) under SP16.13330 and 0.9 under AISC360-16; the code
    /// changes nothing else but the clause names. Net-section rupture is not checked. A frame whose
    /// section has no area, no steel yield stress or no results is not designed.
    /// </summary>
    public partial class AMSAPI : IAMSSteelDesignApi, IAMSSteelDesignApi2
    {
        internal const string Sp16 = "SP16.13330", Aisc = "AISC360-16";
        internal const double CompressionLimit = 200, TensionLimit = 300;
        /// <summary>The design codes the stand-in implements.</summary>
        internal static readonly string[] SteelDesignCodes = { Sp16, Aisc };
        /// <summary>The design code in force; a design made to another code is not current.</summary>
        internal string SteelDesignCode = Sp16;

        private static readonly SteelGoverningCheck[] Checks =
            { SteelGoverningCheck.Tension, SteelGoverningCheck.Compression, SteelGoverningCheck.CompressionSlenderness, SteelGoverningCheck.TensionSlenderness };
        private static readonly string[] Sp16Clauses = { "SP16 7.1.1", "SP16 7.1.3 (AISC E3 curve)", "SP16 10.4.1", "SP16 10.4.1" };
        private static readonly string[] AiscClauses = { "AISC D2", "AISC E3", "AISC E2", "AISC D1" };

        /// <summary>Largest tension and compression of a frame (N, both ≥ 0) and the cases they come from.</summary>
        private sealed class Envelope
        {
            public double T, C;
            public string TCase = "", CCase = "";
        }

        /// <summary>The last design: the results and code it was made from and the envelope of every frame with results.</summary>
        private sealed class SteelDesign
        {
            public AnalysisResults Results;
            public string Code;
            public readonly Dictionary<int, Envelope> Forces = new Dictionary<int, Envelope>();
        }

        private SteelDesign design;

        public bool IsDesignCurrent => design != null && IsAnalysisCurrent && design.Results == results && design.Code == SteelDesignCode;

        public SteelDesignRunInfo RunSteelDesign()
        {
            if (!IsAnalysisCurrent)
                return new SteelDesignRunInfo { CodeId = SteelDesignCode, Message = "The analysis results are not current: run the analysis first." };
            var d = new SteelDesign { Results = results, Code = SteelDesignCode };
            bool combos = model.Combinations.Count > 0;
            var cases = results.Cases.Where(c => c.IsCombination == combos).ToList();
            for (int k = 1; k <= model.Frames.Count && cases.Count > 0; k++)
            {
                var e = d.Forces[k] = new Envelope();
                foreach (var c in cases)
                    foreach (double n in new[] { c.AxialI[k], c.AxialJ[k] })
                    {
                        if (n > e.T) { e.T = n; e.TCase = c.Name; }
                        if (-n > e.C) { e.C = -n; e.CCase = c.Name; }
                    }
            }
            design = d;
            var checkedFrames = d.Forces.Keys.Select(k => Check(k, model.Frames[k - 1].Section, d.Forces[k])).Where(i => i != null).ToList();
            return new SteelDesignRunInfo
            {
                Ran = true, Current = true, CodeId = d.Code,
                Message = "Designed " + checkedFrames.Count + " of " + model.Frames.Count + " frames to " + d.Code + " over the load "
                    + (combos ? "combinations" : "patterns") + "; " + checkedFrames.Count(i => !i.Passed) + " failed.",
            };
        }

        public bool GetMemberDesignResult(int frame, ref SteelMemberDesignInfo info)
        {
            Envelope e;
            if (!IsDesignCurrent || !design.Forces.TryGetValue(frame, out e)) return false;
            var found = Check(frame, model.Frames[frame - 1].Section, e);
            if (found == null) return false;
            info = found;
            return true;
        }

        /// <summary>The check of a frame with a section for its envelope; null when the section cannot be designed.</summary>
        private SteelMemberDesignInfo Check(int frame, int section, Envelope e)
        {
            if (!SectionExists(section)) return null;
            var s = model.Sections[section - 1];
            var mat = s.Material >= 1 && s.Material <= model.Materials.Count ? model.Materials[s.Material - 1] : null;
            var p = Properties(s);
            if (mat == null || !(mat.Fy > 0) || !(mat.E > 0) || !(p.Area > 0) || !(p.IMin > 0)) return null;
            bool aisc = SteelDesignCode == Aisc;
            double phi = aisc ? 0.9 : 1.0, squash = phi * p.Area * mat.Fy;
            double lambda = FrameLength(model.Frames[frame - 1]) / Math.Sqrt(p.IMin / p.Area);
            double fe = Math.PI * Math.PI * mat.E / (lambda * lambda);
            double chi = mat.Fy / fe <= 2.25 ? Math.Pow(0.658, mat.Fy / fe) : 0.877 * fe / mat.Fy;
            bool compressed = e.C > 1e-6 * squash;
            double[] ratios = { e.T / squash, e.C / (chi * squash), compressed ? lambda / CompressionLimit : 0, compressed ? 0 : lambda / TensionLimit };
            int g = 0;
            for (int i = 1; i < ratios.Length; i++) if (ratios[i] > ratios[g]) g = i;
            bool passed = ratios[g] <= 1;
            string combo = g == 0 || g == 3 ? e.TCase : e.CCase;
            return new SteelMemberDesignInfo
            {
                Name = frame.ToString(CultureInfo.InvariantCulture),
                SectionName = s.Name,
                Role = GetTag(TaggedElementKind.Frame, frame, "AMS.Role") ?? "",
                Group = GroupOf(frame),
                Status = passed ? "Passed" : "Failed",
                Passed = passed,
                Ratio = ratios[g],
                Clause = (aisc ? AiscClauses : Sp16Clauses)[g],
                Combo = combo,
                AxialP = g == 0 || g == 3 ? e.T : -e.C,
                GoverningCheck = Checks[g],
                GoverningCombo = combo,
                Notes = string.Format(CultureInfo.InvariantCulture, "L/r = {0:0.#} (limit {1:0}), χ = {2:0.000}, φ = {3:0.00}; net-section rupture not checked.",
                    lambda, compressed ? CompressionLimit : TensionLimit, chi, phi),
                RuptureChecked = false,
            };
        }

        /// <summary>The frame's AMS.Group tag, else the first group it belongs to, trimmed.</summary>
        private string GroupOf(int frame)
            => (GetTag(TaggedElementKind.Frame, frame, "AMS.Group") ?? model.Frames[frame - 1].Groups.FirstOrDefault() ?? "").Trim();

        // ----- optimising the sections -----

        public SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply) => Optimize(options, apply, null);

        public SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply, int[] frames) => Optimize(options, apply, frames);

        private static string Family(ModelSection s) => s.Shape == FrameSectionShape.UnequalAngle ? "ANGLE" : s.Shape.ToString().ToUpperInvariant();

        private static string[] Tokens(string text)
            => (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().ToUpperInvariant()).ToArray();

        private static bool IsChord(string role) => role == "column" || role == "chord";

        /// <summary>
        /// The sections a rule allows (of its families or its list, within its thickness and depth
        /// limits); without a rule, the sections of the shape families the frames have now.
        /// </summary>
        private List<int> Candidates(SteelOptimizeRuleInfo rule, List<int> frames)
        {
            var all = Enumerable.Range(1, model.Sections.Count);
            if (rule == null)
            {
                var families = new HashSet<string>(frames.Select(f => Family(model.Sections[model.Frames[f - 1].Section - 1])));
                return all.Where(i => families.Contains(Family(model.Sections[i - 1]))).ToList();
            }
            string[] fam = Tokens(rule.Families), list = Tokens(rule.CustomList);
            return all.Where(i =>
            {
                var s = model.Sections[i - 1];
                bool listed = list.Contains(i.ToString(CultureInfo.InvariantCulture)) || list.Contains(s.Name.ToUpperInvariant());
                double t = s.Tw > 0 ? Math.Min(s.Tf, s.Tw) : s.Tf;
                return (listed || fam.Contains(Family(s)) || fam.Contains(Designation(s.Shape)))
                    && !(rule.MinThickness > 0 && t < rule.MinThickness - 1e-9) && !(rule.MaxDepth > 0 && s.Depth > rule.MaxDepth + 1e-9);
            }).ToList();
        }

        /// <summary>
        /// Per frame (or per group, by AMS.Group, when SameSectionPerGroup), the lightest allowed section
        /// whose ratio for the forces of the current design meets the target ratio; when none does, the
        /// one with the lowest ratio. With WebNotLargerThanChord, a brace or web is no deeper than the
        /// (new) sections of the column or chord frames it meets. Frames null means the whole model.
        /// Applying sets the sections in one transaction; the design is then stale until the model is
        /// analysed and designed again.
        /// </summary>
        private SteelOptimizeInfo Optimize(SteelOptimizeOptions options, bool apply, int[] frames)
        {
            var info = new SteelOptimizeInfo();
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (!IsDesignCurrent) { info.Message = "The design is not current: run the analysis and the design first."; return info; }
            var scope = (frames ?? Enumerable.Range(1, model.Frames.Count)).Distinct()
                .Where(f => design.Forces.ContainsKey(f) && Check(f, model.Frames[f - 1].Section, design.Forces[f]) != null).ToList();
            var units = options.SameSectionPerGroup
                ? scope.GroupBy(f => GroupOf(f).Length == 0 ? "#" + f : GroupOf(f), StringComparer.OrdinalIgnoreCase).Select(u => u.ToList()).ToList()
                : scope.Select(f => new List<int> { f }).ToList();
            // Chords first, so a web is held to the section its chord gets.
            Func<int, string> role = f => (GetTag(TaggedElementKind.Frame, f, "AMS.Role") ?? "").Trim().ToLowerInvariant();
            units = units.OrderBy(u => u.Any(f => IsChord(role(f))) ? 0 : 1).ToList();
            var chosen = new Dictionary<int, int>();
            var areas = model.Sections.Select(s => Properties(s).Area).ToArray();
            foreach (var unit in units)
            {
                string group = GroupOf(unit[0]);
                var rule = (options.Rules ?? new List<SteelOptimizeRuleInfo>()).FirstOrDefault(r => r != null && string.Equals((r.Group ?? "").Trim(), group, StringComparison.OrdinalIgnoreCase));
                var candidates = Candidates(rule, unit);
                if (options.WebNotLargerThanChord && unit.Any(f => role(f) == "brace" || role(f) == "web"))
                {
                    var joints = new HashSet<int>(unit.SelectMany(f => new[] { model.Frames[f - 1].I, model.Frames[f - 1].J }));
                    var chords = Enumerable.Range(1, model.Frames.Count).Where(f => IsChord(role(f))
                        && (joints.Contains(model.Frames[f - 1].I) || joints.Contains(model.Frames[f - 1].J))).ToList();
                    if (chords.Count > 0)
                    {
                        double depth = chords.Min(f => model.Sections[(chosen.ContainsKey(f) ? chosen[f] : model.Frames[f - 1].Section) - 1].Depth);
                        candidates = candidates.Where(i => model.Sections[i - 1].Depth <= depth + 1e-9).ToList();
                    }
                }
                string note = rule == null ? "No rule for this group: the shape family it has now is used." : "";
                int pick = 0;
                double best = double.PositiveInfinity;
                foreach (int i in candidates.OrderBy(i => areas[i - 1]).ThenBy(i => i))
                {
                    double ratio = unit.Max(f => Check(f, i, design.Forces[f])?.Ratio ?? double.PositiveInfinity);
                    if (ratio <= options.TargetRatio) { pick = i; best = ratio; break; }
                    if (ratio < best) { pick = i; best = ratio; }
                }
                if (pick == 0) note = (note + " No section of the model fits the rule; the section is kept.").Trim();
                else if (best > options.TargetRatio) note = (note + " No section meets the target ratio; the one with the lowest ratio is proposed.").Trim();
                foreach (int f in unit)
                {
                    int old = model.Frames[f - 1].Section, now = pick == 0 ? old : pick;
                    chosen[f] = now;
                    info.Rows.Add(new SteelOptimizeChangeInfo
                    {
                        FrameIndex = f, Name = f.ToString(CultureInfo.InvariantCulture), Role = GetTag(TaggedElementKind.Frame, f, "AMS.Role") ?? "", Group = group,
                        OldSection = old, NewSection = now, OldName = model.Sections[old - 1].Name, NewName = model.Sections[now - 1].Name,
                        OldRatio = Check(f, old, design.Forces[f]).Ratio, NewRatio = Check(f, now, design.Forces[f]).Ratio,
                        WillChange = now != old, Note = note,
                    });
                }
            }
            info.Rows = info.Rows.OrderBy(r => r.FrameIndex).ToList();
            info.ChangeCount = info.Rows.Count(r => r.WillChange);
            if (apply && info.ChangeCount > 0)
                using (var tx = BeginTransaction("Optimise sections"))
                {
                    foreach (var r in info.Rows.Where(r => r.WillChange)) SetFrameSection(r.FrameIndex, r.NewSection);
                    tx.Commit();
                    info.Applied = true;
                    info.UndoRecorded = tx.UndoSnapshotCreated;
                }
            info.Message = info.Applied
                ? info.ChangeCount + " frame(s) got a new section; the design is not current until the model is analysed and designed again."
                : info.ChangeCount + " of " + info.Rows.Count + " frame(s) would get a new section.";
            return info;
        }
    }
}
