/*
 * Gates tower steel-design features on the AMS interfaces the API reports, and defines the plain
 * data carriers for design reports, group summaries, optimization outcomes, connection previews
 * and results, and design-loop passes. Each probe asks TowerAms215Probe.Implements by interface
 * name. Filter builds on Design, and Extras requires Design and then caches a reflection check of
 * SteelMemberDesignInfo in a static field. The carriers hold no logic beyond Slenderness; NaN
 * marks ratios and forces that are not yet known.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AMSPRO;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ams
{
    public static class TowerDesignProbe
    {
        /// <summary>
        /// Null means not yet checked. Once set, the value is never reset, so later api objects
        /// reuse the first answer, while Design is still checked on every call.
        /// </summary>
        static bool? extras;

        static bool Has(IAMSApi api, string name)
        {
            // A null api makes every probe false without calling Implements.
            return api != null && TowerAms215Probe.Implements(api, name);
        }

        public static bool Design(IAMSApi api) { return Has(api, "IAMSSteelDesignApi") && Has(api, "IAMSTagsApi"); }
        /// <summary>
        /// Filter needs three interfaces: steel design, tags, and steel design 2.
        /// </summary>
        public static bool Filter(IAMSApi api) { return Design(api) && Has(api, "IAMSSteelDesignApi2"); }
        public static bool Analysis(IAMSApi api) { return Has(api, "IAMSAnalysisApi"); }
        public static bool TensionOnly(IAMSApi api) { return Has(api, "IAMSFrameNonlinearApi"); }

        /// <summary>SteelMemberDesignInfo extras; cached per AMS process.</summary>
        public static bool Extras(IAMSApi api)
        {
            if (!Design(api))
            {
                return false;
            }

            if (extras == null)
            {
                // Any exception from ExtrasCore, such as the type failing to load, caches false
                // instead of propagating.
                try
                {
                    extras = ExtrasCore();
                }
                catch
                {
                    extras = false;
                }
            }

            return extras.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool ExtrasCore()
        {
            Type t = typeof(SteelMemberDesignInfo);
            // All four properties must exist; only their names are checked, not their types.
            return t.GetProperty("GoverningCheck") != null &&
                t.GetProperty("GoverningCombo") != null &&
                t.GetProperty("Notes") != null &&
                t.GetProperty("RuptureChecked") != null;
        }
    }

    /// <summary>
    /// One frame's design result. Ratio and AxialKN start as NaN, so a missing value is
    /// distinguishable from zero. Check defaults to empty, so Slenderness is false until a check
    /// name is set.
    /// </summary>
    public sealed class TowerDesignRow
    {
        public int Frame;
        public string Name;
        public string Section;
        public string Role;
        public string Group;
        public string TowerRole;
        public string Check = "";
        public string Status;
        public string Clause;
        public string Combo;
        public string GovCombo = "";
        public string Notes = "";
        public TowerDesignCategory Category;
        public double Ratio = double.NaN;
        public double AxialKN = double.NaN;
        public bool Passed;
        public bool RuptureChecked;

        /// <summary>
        /// True for exactly two check names; any other value, including empty, is false.
        /// </summary>
        public bool Slenderness { get { return Check == "CompressionSlenderness" || Check == "TensionSlenderness"; } }
    }

    /// <summary>
    /// Per-group summary of counts and the worst frame. MaxRatio stays NaN until a ratio is
    /// recorded.
    /// </summary>
    public sealed class TowerDesignGroupRow
    {
        public string Group;
        public string Role;
        public string Sections;
        public TowerDesignCategory Category;
        public int Count;
        public int Failed;
        public int NotDesigned;
        public int Slender;
        public int WorstFrame;
        public string WorstCheck = "";
        public string WorstCombo = "";
        public double MaxRatio = double.NaN;
    }

    /// <summary>
    /// Whole-model design report. The list fields are readonly references that are filled in place,
    /// so a report always has non-null lists, even when Unavailable or NoTower is set.
    /// </summary>
    public sealed class TowerDesignReport
    {
        public bool Unavailable;
        public bool NoTower;
        public bool AnalysisRan;
        public bool AnalysisCurrent;
        public string AnalysisStatus = "";
        public bool TcStale;
        public bool Ran;
        public bool Current;
        public bool Extras;
        public string CodeId = "";
        public string Message = "";
        public int Frames;
        public int Checked;
        public int Passed;
        public int Failed;
        public int NotDesigned;
        public int Slender;
        public double MaxRatio = double.NaN;
        public readonly List<TowerDesignRow> Rows = new List<TowerDesignRow>();
        public readonly List<TowerDesignGroupRow> Groups = new List<TowerDesignGroupRow>();
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> TcWarnings = new List<string>();
    }

    /// <summary>
    /// Proposed section change for one frame, holding old and new section numbers alongside their
    /// names and ratios.
    /// </summary>
    public sealed class TowerOptimizeRow
    {
        public int Frame;
        public string Name;
        public string Role;
        public string Group;
        public int OldSection;
        public int NewSection;
        public string OldName;
        public string NewName;
        public double OldRatio;
        public double NewRatio;
        public bool WillChange;
        public string Note;
        public bool Outside;
    }

    /// <summary>
    /// Result of an optimization run, with per-frame rows in Rows and change totals in ChangeCount
    /// and OutsideChanges.
    /// </summary>
    public sealed class TowerOptimizeOutcome
    {
        public bool Unavailable;
        public bool NoTower;
        public bool Filtered;
        public bool Applied;
        public bool UndoRecorded;
        public bool Blocked;
        public bool NotCurrent;
        public int ChangeCount;
        public int OutsideChanges;
        public int Rules;
        public string Message = "";
        public string Error;
        public readonly List<TowerOptimizeRow> Rows = new List<TowerOptimizeRow>();
    }

    /// <summary>
    /// Preview of connection settings: counts of set, removed and unchanged entries, plus a
    /// per-category tally.
    /// </summary>
    public sealed class TowerConnPreview
    {
        public bool Unavailable;
        public bool NoTower;
        public int Frames;
        public int Set;
        public int Removed;
        public int Unchanged;
        public readonly Dictionary<TowerDesignCategory, int> PerCategory = new Dictionary<TowerDesignCategory, int>();
        /// <summary>
        /// Maps an int key to a dictionary of string pairs; it is created empty and filled by the
        /// caller.
        /// </summary>
        public readonly Dictionary<int, Dictionary<string, string>> Target = new Dictionary<int, Dictionary<string, string>>();
    }

    public sealed class TowerConnResult
    {
        public bool Unavailable;
        public bool NoTower;
        public bool RollbackAvailable;
        public bool RolledBack;
        public bool UndoSnapshotCreated;
        public int Frames;
        public int Set;
        public int Removed;
        public string Error;
        public string RollbackError;
    }

    /// <summary>
    /// Record of one design-loop pass. MaxRatio is NaN until the pass produces a ratio.
    /// </summary>
    public sealed class TowerLoopStep
    {
        public int Pass;
        public bool AnalysisCurrent;
        public bool DesignRan;
        public int Changes;
        public int Failed;
        public double MaxRatio = double.NaN;
        public bool Applied;
        public bool UndoRecorded;
        public bool TcStale;
        public string Message = "";
    }

    /// <summary>
    /// Last holds the most recent report, and Steps gains one entry per pass. End and Reason
    /// default to empty strings.
    /// </summary>
    public sealed class TowerLoopResult
    {
        public TowerDesignReport Last;
        public readonly List<TowerLoopStep> Steps = new List<TowerLoopStep>();
        public string End = "";
        public string Reason = "";
    }
}
