// Stand-in for the host program's API (namespace AMSPRO): the cables of the stand-in host, their
// definitions (breaking strength, safety factor), pretension, case results and the cable check.
// It is not the host program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AMSPRO
{
    /// <summary>
    /// Cables and cable definitions are numbered from 1; a cable's definition is the one of its section
    /// name (made on first use), so cables of one section share breaking strength and safety factor.
    /// Tensions and strengths are in N; a cable end is 0 = I or 1 = J. The pretension is given as a
    /// tension (input mode 'T'); the analysis (AMSAPI.Analysis.cs) takes it as the cable's initial tension.
    /// CableCount is in AMSAPI.cs.
    /// </summary>
    public partial class AMSAPI : IAMSCableApi, IAMSCableBatchApi, IAMSCableCheckApi
    {
        private ModelCable Cable(int cable)
        {
            if (cable < 1 || cable > model.Cables.Count) throw new ArgumentOutOfRangeException(nameof(cable), "Cable " + cable + " does not exist.");
            return model.Cables[cable - 1];
        }

        private ModelCableDefinition Definition(int definition)
        {
            if (definition < 1 || definition > model.CableDefinitions.Count)
                throw new ArgumentOutOfRangeException(nameof(definition), "Cable definition " + definition + " does not exist.");
            return model.CableDefinitions[definition - 1];
        }

        // ----- IAMSCableApi -----

        /// <summary>A cable between two joints with the definition of the section name (made when missing); its number.</summary>
        public int AddCable(int jointI, int jointJ, string section)
        {
            Joint(jointI);
            Joint(jointJ);
            if (jointI == jointJ) throw new ArgumentException("A cable needs two different joints.");
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("A cable needs a section name.", nameof(section));
            string name = section.Trim();
            int def = model.CableDefinitions.FindIndex(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) + 1;
            if (def == 0)
            {
                model.CableDefinitions.Add(new ModelCableDefinition { Name = name });
                def = model.CableDefinitions.Count;
            }
            model.Cables.Add(new ModelCable { I = jointI, J = jointJ, Definition = def });
            Changed();
            return model.Cables.Count;
        }

        public int GetCableJointI(int cable) => Cable(cable).I;

        public int GetCableJointJ(int cable) => Cable(cable).J;

        public void SetCablePretension(int cable, double tension, int end) => SetCablePretension(new[] { cable }, tension, end);

        /// <summary>Cable tensions of a pattern or combination from the current analysis; null when there are none.</summary>
        public CableCaseResult GetCableCaseResult(string caseName, bool combination) => CableResult(caseName, combination);

        // ----- IAMSCableBatchApi -----

        public int GetCableDefinitionIndex(int cable) => Cable(cable).Definition;

        public char GetCableInputMode(int cable) => Cable(cable).InputMode;

        /// <summary>The pretension given (N); NaN when the cable has none.</summary>
        public double GetCablePretensionInput(int cable)
        {
            var c = Cable(cable);
            return c.Pretension > 0 ? c.Pretension : double.NaN;
        }

        /// <summary>The same pretension (N, 0 or more) given at end I (0) or J (1) of every cable; nothing changes when one is wrong.</summary>
        public void SetCablePretension(int[] cables, double tension, int end)
        {
            if (!(tension >= 0) || double.IsInfinity(tension)) throw new ArgumentOutOfRangeException(nameof(tension), "The pretension must be 0 or more.");
            if (end != 0 && end != 1) throw new ArgumentOutOfRangeException(nameof(end), "The cable end must be 0 (I) or 1 (J).");
            var list = (cables ?? new int[0]).Select(Cable).ToList();
            foreach (var c in list)
            {
                c.Pretension = tension;
                c.PretensionEnd = end;
                c.InputMode = 'T';
            }
            if (list.Count > 0) Changed();
        }

        /// <summary>Breaking strength and safety factor are check data only: the analysis results stay current.</summary>
        public void SetCableDefinitionDesign(int definition, double breakingStrength, double safetyFactor)
        {
            var d = Definition(definition);
            if (!(breakingStrength > 0) || double.IsInfinity(breakingStrength)) throw new ArgumentOutOfRangeException(nameof(breakingStrength), "The breaking strength must be greater than 0.");
            if (!(safetyFactor > 0) || double.IsInfinity(safetyFactor)) throw new ArgumentOutOfRangeException(nameof(safetyFactor), "The safety factor must be greater than 0.");
            d.BreakingStrength = breakingStrength;
            d.SafetyFactor = safetyFactor;
        }

        // ----- IAMSCableCheckApi -----

        /// <summary>
        /// Compares each cable's largest end tension over the cases (the patterns when IncludePatterns, and
        /// the listed combinations, all of them when the list is null) with breaking strength / safety
        /// factor. A case without current results is not checked. A cable slack in every checked case is
        /// Slack (with a ratio only when RatioForSlackCables); one whose definition has no breaking
        /// strength is NotChecked.
        /// </summary>
        public CableCheckResultInfo CheckCables(CableCheckOptions options)
        {
            options = options ?? new CableCheckOptions();
            var r = new CableCheckResultInfo();
            var asked = (options.IncludePatterns ? model.Patterns.Select(p => Tuple.Create(p.Name, false)) : Enumerable.Empty<Tuple<string, bool>>())
                .Concat((options.Combinations ?? model.Combinations.Select(c => c.Name).ToList()).Select(n => Tuple.Create(n, true)));
            var cases = new List<CaseResult>();
            foreach (var a in asked)
            {
                var c = AnalysisCase(a.Item1, a.Item2);
                bool known = !a.Item2 || model.Combinations.Any(x => string.Equals(x.Name, a.Item1, StringComparison.OrdinalIgnoreCase));
                r.Cases.Add(new CableCheckCaseInfo
                {
                    Name = a.Item1, IsCombination = a.Item2, Checked = c != null,
                    Reason = c != null ? "" : known ? "no current analysis results" : "no such load combination",
                });
                if (c != null) cases.Add(c);
            }
            r.HasResults = cases.Count > 0;
            for (int k = 1; k <= model.Cables.Count; k++)
            {
                var cable = model.Cables[k - 1];
                var def = cable.Definition >= 1 && cable.Definition <= model.CableDefinitions.Count ? model.CableDefinitions[cable.Definition - 1] : null;
                var row = new CableCheckRowInfo
                {
                    Cable = k, DefinitionIndex = cable.Definition, GoverningEnd = -1, Allowable = double.NaN, Ratio = double.NaN,
                    BreakingStrength = def?.BreakingStrength ?? 0, SafetyFactor = def?.SafetyFactor ?? 0,
                };
                foreach (var c in cases)
                {
                    if (!c.Converged) row.Warnings.Add(c.Name + ": the cable solution did not converge.");
                    if (!c.CableTaut[k]) { row.SlackCases.Add(c.Name); continue; }
                    double t = Math.Max(c.CableI[k], c.CableJ[k]);
                    if (row.GoverningCase != null && !(t > row.Tmax)) continue;
                    row.Tmax = t;
                    row.GoverningCase = c.Name;
                    row.GoverningIsCombination = c.IsCombination;
                    row.GoverningEnd = c.CableJ[k] > c.CableI[k] ? 1 : 0;
                }
                if (!(row.BreakingStrength > 0 && row.SafetyFactor > 0))
                    row.Warnings.Add("Cable definition " + cable.Definition + " (" + (def?.Name ?? "") + ") has no breaking strength and safety factor.");
                else if (cases.Count > 0)
                {
                    row.Allowable = row.BreakingStrength / row.SafetyFactor;
                    bool slack = row.SlackCases.Count == cases.Count;
                    if (!slack || options.RatioForSlackCables) row.Ratio = row.Tmax / row.Allowable;
                    row.Status = slack ? CableCheckStatus.Slack : row.Ratio <= 1 ? CableCheckStatus.Ok : CableCheckStatus.Overstressed;
                }
                r.Rows.Add(row);
            }
            return r;
        }
    }
}
