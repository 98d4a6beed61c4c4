/*
 * Data holders for a cable design check: an input with combination names and flags, one row per
 * cable holding its capacity, peak tension, ratio and status, one row per load case saying whether
 * it was checked and why, and a result that gathers these with precondition flags and analysis
 * status. The result's Ran, Count and MaxRatio derive summary values from those fields, and
 * nothing here fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using AMSPRO;
using Newtonsoft.Json;

namespace DRADEREX.AddIns.Tower.Ams
{
    // ---------------------------------------------------------------------
    //  Cable design check: input, per-cable rows, per-case rows and the result.
    // ---------------------------------------------------------------------

    public sealed class TowerCableCheckInput
    {
        public readonly List<string> Combinations = new List<string>();
        public bool IncludePatterns = true, RunAnalysisIfStale = true, RatioForSlackCables;
    }

    public sealed class TowerCableRow
    {
        public int Cable, JointI, JointJ, Definition, End;
        /// <summary>
        /// NaN marks a value that is not yet known, so it can be told apart from a real zero, and
        /// MaxRatio skips it.
        /// </summary>
        public double BreakingKN = double.NaN, SafetyFactor = double.NaN;
        public double AllowableKN = double.NaN, TmaxKN = double.NaN, Ratio = double.NaN;
        public string Governing = "", Status = "";
        public bool GoverningIsCombination;
        public readonly List<string> SlackCases = new List<string>(), Warnings = new List<string>();
    }

    public sealed class TowerCableCaseRow
    {
        public string Name = "", Reason = "";
        public bool IsCombination, Checked;
    }

    public sealed class TowerCableCheckResult
    {
        // ---- availability / precondition ----
        public bool NoApi, NoTower;
        public bool NotCurrent;
        public bool AnalysisRan;
        public bool HasResults;
        public bool SharedDefinition;
        public string Error;

        // ---- the inputs ----
        public string Combinations = "", TowerId = "";
        public bool IncludePatterns, RatioForSlackCables;

        // ---- analysis ----
        public string AnalysisStatus = "", AnalysisMessage = "";
        public DateTime When = DateTime.Now;

        public readonly List<TowerCableRow> Rows = new List<TowerCableRow>();
        public readonly List<TowerCableCaseRow> Cases = new List<TowerCableCaseRow>();
        public readonly List<int> Definitions = new List<int>();

        /// <summary>
        /// Ran is true only when no precondition flag is set and Error is null, and it says nothing
        /// about whether any rows exist.
        /// </summary>
        public bool Ran { get { return !NoApi && !NoTower && !NotCurrent && Error == null; } }
        /// <summary>
        /// Status is compared with ordinal, case-sensitive string equality, so statuses that differ
        /// only in case are counted apart.
        /// </summary>
        public int Count(string status) { return Rows.Count(delegate(TowerCableRow r) { return r.Status == status; }); }
        public double MaxRatio
        {
            get
            {
                // NaN and infinite ratios are dropped before Max, so ratios {0.8, NaN, +∞} give
                // 0.8, and when no finite ratio remains DefaultIfEmpty makes the result NaN
                // instead of letting Max throw on an empty sequence.
                return Rows.Where(delegate(TowerCableRow r) { return !double.IsNaN(r.Ratio) && !double.IsInfinity(r.Ratio); })
                           .Select(delegate(TowerCableRow r) { return r.Ratio; }).DefaultIfEmpty(double.NaN).Max();
            }
        }
    }

}
