using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// What a member that did not run a full design got. Kept out of the count of proper
    /// failures so everything else is still reported with an honest one.
    /// </summary>
    public sealed class TowerInsufficient
    {
        public int Frame;
        public string Name = "";
        public string Group = "";
        public string Section = "";

        /// <summary>The host's own note from DesignRow -- the reason it was not designed.</summary>
        public string Notes = "";

        /// <summary>
        /// Best classification of the reason, so one line per cause can be reported:
        ///   "NM"         the note refers to the N+M interaction check
        ///   "Spacing2L"  the note refers to connector spacing, or a 2L section has no spacing tag
        ///   "Other"      read Notes
        /// </summary>
        public string Reason = "";
    }

    /// <summary>A member whose chosen section differs from the one it had earlier in the loop.</summary>
    public sealed class TowerFlip
    {
        public int Frame;
        public int From;
        public int To;

        /// <summary>The earlier pass whose choice this one repeats. 1-based.</summary>
        public int SeenPass;

        public string Group = "";
        public string FromName = "";
        public string ToName = "";
    }

    /// <summary>Result of one "run everything" action. Pure data; the handler decides what to show and write to undo.</summary>
    public sealed class TowerOneClickResult
    {
        /// <summary>Ended because nothing was left to change.</summary>
        public bool Stable { get { return End.StartsWith("Stable", StringComparison.Ordinal); } }

        /// <summary>
        /// How it ended:
        ///   "StableOk"         every checked member passes and none is insufficient; nothing changed
        ///   "StableFailed"     nothing left to change but a member still fails
        ///   "StableInsufficient" nothing left to change but a member had no full-design result
        ///   "Limit"            MaxLoops reached while still changing
        ///   "Oscillation"      repeated a section set; stopped rather than burn the loop
        ///   "Stopped"          a pass could not run (see Reason) so changes were not applied
        ///   "Unavailable"      engine unavailable
        ///   "NoTower" / "NoAnalysis"
        /// </summary>
        public string End = "";

        /// <summary>
        /// The reason a pass could not run and stopped the loop, or the section library could
        /// not be imported.
        /// </summary>
        public string Reason = "";

        /// <summary>The code the run actually used, as given by the final design report.</summary>
        public string CodeUsed = "";

        /// <summary>Highest utilisation in the final design report.</summary>
        public double MaxRatio = double.NaN;

        public TowerLoopResult Loop;
        public int Failed;
        public int Passed;
        public int Checked;
        public readonly List<TowerInsufficient> Insufficient = new List<TowerInsufficient>();
        public readonly List<TowerFlip> Flipped = new List<TowerFlip>();

        // Best result seen across the whole run, and whether the design was put back to it.
        public int BestPass;
        public bool BestRestored;
        public string RestoreError;

        public TowerCodeSelect Code;

        /// <summary>Mass of the tower's members as designed, from SectionApi2.TryGetSectionProperties.</summary>
        public TowerWeightResult Weight;

        /// <summary>The section-library plan the run held for its duration; null when there was none.</summary>
        public TowerLibraryPlan Library;
    }

    /// <summary>
    /// Availability of the one-click run, answered before any of its state changes, so callers
    /// read the same plan that Run carries out.
    /// </summary>
    public sealed class TowerOneClickPlan
    {
        public bool Unavailable;
        public bool NoTower;
        public bool NoAnalysis;
        public bool Filtered;
        public bool TcAvailable;

        /// <summary>Live tower members before the run.</summary>
        public int Frames;

        public int MaxLoops;
        public TowerCodeSelect Code;

        public TowerLibraryPlan Library;

        public bool Ready { get { return !Unavailable && !NoTower && !NoAnalysis; } }
    }

    /// <summary>
    /// "Run everything": design check, then repeatedly optimize and re-run until no section
    /// can improve. Restoring the best-seen section set is done with an explicit
    /// SetFrameSection in a transaction.
    /// </summary>
    public static class TowerOneClick
    {
        /// <summary>Host status of a member that had no full design; distinguished here so a missing result is never reported as a failure.</summary>
        public const string StatusInsufficient = "InsufficientData";

        /// <summary>
        /// The weigh-in is summed directly from catalogue values, so repeated sums of several
        /// sections can land on values that differ only in the last few bits without
        /// genuinely being different weights.
        /// </summary>
        public const double WeightTieTol = 1e-9;

        /// <summary>Name on the undo transaction that restores the best-seen section set.</summary>
        public const string RestoreTransactionName = "Tower one click: best section set";

        // ---- assessment ---------------------------------------------------------

        public static TowerOneClickPlan Plan(AMSPRO.IAMSApi api, string towerId, TowerDesignParams p, string wanted)
        {
            // MaxLoops is filled in first so even an Unavailable plan reports it.
            var plan = new TowerOneClickPlan { MaxLoops = Loops(p) };
            // Returns before probing anything else, so Code and Library stay null.
            if (!TowerDesignProbe.Design(api)) { plan.Unavailable = true; return plan; }
            if (!TowerDesignProbe.Analysis(api)) plan.NoAnalysis = true;
            plan.Filtered = TowerDesignProbe.Filter(api);
            plan.TcAvailable = TowerDesignProbe.TensionOnly(api);
            // Zero live members marks NoTower, and the library is then not planned.
            plan.Frames = TowerAms215.FindPrevious(api, towerId).Count;
            if (plan.Frames == 0) plan.NoTower = true;
            plan.Code = TowerDesignCode.Plan(api, wanted);
            // Only for a tower that exists: this decides whether the section library is
            // honoured in the run.
            if (!plan.NoTower)
                plan.Library = TowerSectionLibrary.Plan(api, towerId, p);
            return plan;
        }

        /// <summary>
        /// Clamped to 1..10, with 3 when there are no params. MaxLoops 0 gives 1; 25 gives 10.
        /// </summary>
        public static int Loops(TowerDesignParams p) { return Math.Max(1, Math.Min(10, p == null ? 3 : p.MaxLoops)); }

        public static TowerOneClickResult Run(AMSPRO.IAMSApi api, string towerId, TowerDesignParams p, string wanted)
        {
            var res = new TowerOneClickResult();
            // Defaults stand in so Loops, Density and the library lists always have values.
            if (p == null) p = new TowerDesignParams();

            TowerOneClickPlan plan = Plan(api, towerId, p, wanted);
            // Checked in this order, so a run that is Unavailable is never reported as NoAnalysis.
            // Filtered and TcAvailable do not block a run.
            if (plan.Unavailable) { res.End = "Unavailable"; return res; }
            if (plan.NoAnalysis) { res.End = "NoAnalysis"; return res; }
            if (plan.NoTower) { res.End = "NoTower"; return res; }

            res.Library = plan.Library;
            if (plan.Library != null && plan.Library.Active && !TowerSectionLibrary.Apply(api, plan.Library))
            {
                // Importing the catalogue is a mutation, so it has to happen before the first
                // design check rather than midway through the loop, where a failure would look
                // like a failed optimization.
                res.End = "Stopped";
                res.Reason = plan.Library.ImportError ?? "";
                return res;
            }

            // The lists live on the params only for this run. Clearing them in finally keeps a
            // throw from leaving them behind for a later run.
            p.LibraryLists = TowerSectionLibrary.Lists(plan.Library);
            try { RunLoop(api, towerId, p, wanted, res); }
            finally { p.LibraryLists = null; }
            return res;
        }

        private static void RunLoop(AMSPRO.IAMSApi api, string towerId, TowerDesignParams p,
                                    string wanted, TowerOneClickResult res)
        {
            // Hold exactly the design code this run resolved, for the whole of it, and put the
            // previous code back when the run ends even if the work inside threw.
            res.Code = TowerDesignCode.Use(api, wanted, out IDisposable scope);
            // Every design pass and every section write happens inside the code scope, and
            // EndScope runs even if the loop throws.
            try { res.Loop = Guarded(api, towerId, p, res); }
            finally { TowerDesignCode.EndScope(api, res.Code, scope); }

            // Weigh in the members as the run left them, including any the loop put back to
            // an earlier section, so a held result weighs exactly what was designed.
            res.Weight = CurrentWeight(api, towerId, p);

            // Classify against the report the loop came to rest with.
            TowerDesignReport rep = res.Loop.Last;
            if (rep != null)
            {
                res.CodeUsed = rep.CodeId ?? "";
                Classify(api, rep, res);
            }

            // NoChange and Converged fall through to the Stable outcomes below.
            if (res.Loop.End == "Stopped") { res.End = "Stopped"; res.Reason = res.Loop.Reason ?? ""; return; }
            if (res.Loop.End == "Limit")   { res.End = "Limit"; return; }
            if (res.Loop.End == "Oscillation") { res.End = "Oscillation"; return; }

            // Done. Nothing left to change.
            res.End = res.Failed > 0 ? "StableFailed"
                    : res.Insufficient.Count > 0 ? "StableInsufficient" : "StableOk";
        }

        /// <summary>
        /// The plain loop, but stopping the moment a pass fails to produce a trustworthy
        /// result, and stopping on oscillation with the best-seen section set put back.
        /// </summary>
        public static TowerLoopResult Guarded(AMSPRO.IAMSApi api, string towerId, TowerDesignParams p, TowerOneClickResult res)
        {
            var result = new TowerLoopResult();
            int loops = Loops(p);
            var history = new List<TowerPassSnapshot>();

            for (int n = 1; n <= loops; n++)
            {
                var step = new TowerLoopStep { Pass = n };
                result.Steps.Add(step);
                // The hook gets the 1-based pass number before that pass's design runs.
                if (TowerDesign.ProgressHook != null) TowerDesign.ProgressHook(n);

                // Last is replaced every pass, so a stopped loop keeps the report of the pass that
                // stopped it.
                TowerDesignReport rep = TowerDesign.Run(api, towerId, true);
                result.Last = rep;
                step.AnalysisCurrent = rep.AnalysisCurrent;
                step.DesignRan = rep.Ran;
                step.TcStale = rep.TcStale;
                step.Failed = rep.Failed;
                step.MaxRatio = rep.MaxRatio;
                step.Message = rep.Message;

                // Stopping before Optimize means this pass changes no sections.
                if (rep.Unavailable || rep.NoTower || rep.TcStale || !rep.Ran || rep.Errors.Count > 0)
                {
                    result.End = "Stopped";
                    // The reason is picked in order: a stale tension-only result, then the first
                    // error, then the host message.
                    result.Reason = rep.TcStale ? "TcStale" : (rep.Errors.Count > 0 ? rep.Errors[0] : (rep.Message ?? ""));
                    return result;
                }

                // A dry run (false) lists the planned changes without writing them. It feeds the
                // snapshot, the convergence test and the oscillation test.
                TowerOptimizeOutcome pre = TowerDesign.Optimize(api, towerId, p, false);
                if (pre.Error != null || pre.Blocked || pre.NotCurrent)
                {
                    result.End = "Stopped";
                    result.Reason = pre.Error ?? (pre.Blocked ? "Blocked" : pre.Message);
                    return result;
                }

                // Taken after the dry run because its rows carry OldSection, the set this pass was
                // designed with. The current pass is thereby last in the list before Flips reads
                // it.
                TowerPassSnapshot snap = Snapshot(api, n, rep, pre, Density(p));
                history.Add(snap);

                if (pre.ChangeCount == 0)
                {
                    // NoChange on pass 1 means the starting sections were already final.
                    result.End = n == 1 ? "NoChange" : "Converged";
                    return result;
                }

                List<TowerFlip> flips = Flips(history, pre);
                if (flips.Count > 0)
                {
                    // Acting on it would repeat a section set that has already been tried.
                    res.Flipped.AddRange(flips);
                    result.End = "Oscillation";
                    // Records the planned count; none of these changes is applied.
                    step.Changes = pre.ChangeCount;
                    KeepBest(api, towerId, history, res, result);
                    return result;
                }

                // On the last pass the dry run is not applied, so sections and the last report
                // still match.
                if (n == loops)
                {
                    // Limit reached with changes still outstanding; the last design stays in
                    // place against the last sections, classified by the caller.
                    step.Changes = pre.ChangeCount;
                    result.End = "Limit";
                    return result;
                }

                // Applied false also stops the loop, even when no error was given.
                TowerOptimizeOutcome act = TowerDesign.Optimize(api, towerId, p, true);
                step.Changes = act.ChangeCount;
                step.Applied = act.Applied;
                step.UndoRecorded = act.UndoRecorded;
                if (act.Error != null || act.Blocked || !act.Applied)
                {
                    result.End = "Stopped";
                    result.Reason = act.Error ?? (act.Blocked ? "Blocked" : act.Message);
                    return result;
                }
            }
            result.End = "Limit";
            return result;
        }

        public static double Density(TowerDesignParams p)
        {
            // 7850 is used when no positive density is supplied, so 0 or -1 both give 7850.
            return (p != null && p.SteelDensityFallback > 0) ? p.SteelDensityFallback : TowerDesignParams.DefaultSteelDensity;
        }

        /// <summary>Weigh whatever the tower members are currently designed to. Best-effort: never throws.</summary>
        public static TowerWeightResult CurrentWeight(AMSPRO.IAMSApi api, string towerId, TowerDesignParams p)
        {
            try
            {
                var ids = new HashSet<int>(TowerAms215.FindPrevious(api, towerId));
                // A duplicate frame index throws in ToDictionary. Like any failure here, it yields
                // an empty, unavailable result.
                var sections = api.GetFrameList().Where(f => ids.Contains(f.Index))
                                  .ToDictionary(f => f.Index, f => f.Section);
                return TowerWeight.Of(api, sections, Density(p));
            }
            catch (Exception) { return new TowerWeightResult(); }
        }

        /// <summary>What one pass produced: enough to find the lightest feasible set afterwards. Pure data.</summary>
        private static TowerPassSnapshot Snapshot(AMSPRO.IAMSApi api, int pass, TowerDesignReport rep,
                                                  TowerOptimizeOutcome pre, double density)
        {
            var snap = new TowerPassSnapshot { Pass = pass, MaxRatio = rep.MaxRatio };
            // OldSection is the section each member had when this pass was designed.
            foreach (TowerOptimizeRow r in pre.Rows)
                if (!r.Outside) snap.Sections[r.Frame] = r.OldSection;

            TowerWeightResult w = TowerWeight.Of(api, snap.Sections, density);
            snap.WeightKg = w.TotalKg;
            // A throwaway result, because Classify clears what it fills and the run's own result
            // must not be touched.
            var tmp = new TowerOneClickResult();
            Classify(api, rep, tmp);
            snap.Failed = tmp.Failed;
            snap.Insufficient = tmp.Insufficient.Count;
            return snap;
        }

        /// <summary>
        /// Members the next pass would move to a section the run has already had them on at an
        /// earlier pass, so repeating it would only re-run the same sets in turn. The current
        /// pass, last in the history, is not compared against.
        /// </summary>
        public static List<TowerFlip> Flips(List<TowerPassSnapshot> history, TowerOptimizeOutcome pre)
        {
            var flips = new List<TowerFlip>();
            foreach (TowerOptimizeRow r in pre.Rows)
            {
                if (!r.WillChange || r.Outside) continue;
                // Stops one short so the current pass, added just before this call, is not
                // compared with itself.
                for (int i = 0; i < history.Count - 1; i++)
                {
                    int s;
                    // A flip is a planned new section equal to one this member had at an earlier
                    // pass. On 12 at pass 1 and 15 at pass 2, a planned 12 is a flip with SeenPass
                    // 1.
                    if (!history[i].Sections.TryGetValue(r.Frame, out s) || s != r.NewSection) continue;
                    flips.Add(new TowerFlip { Frame = r.Frame, From = r.OldSection, To = r.NewSection,
                        SeenPass = history[i].Pass, Group = r.Group ?? "", FromName = r.OldName ?? "", ToName = r.NewName ?? "" });
                    // One flip per member, against the earliest pass that had that section.
                    break;
                }
            }
            return flips;
        }

        /// <summary>
        /// Feasible passes first, the lightest among those; otherwise by utilisation -- the
        /// highest among feasible passes, the lowest among infeasible ones. Equal results keep
        /// the earlier pass.
        /// </summary>
        public static TowerPassSnapshot Best(List<TowerPassSnapshot> history)
        {
            TowerPassSnapshot best = null;
            foreach (TowerPassSnapshot s in history)
            {
                if (best == null) { best = s; continue; }
                // A missing utilisation is compared as double.MaxValue.
                double ms = double.IsNaN(s.MaxRatio) ? double.MaxValue : s.MaxRatio;
                double mb = double.IsNaN(best.MaxRatio) ? double.MaxValue : best.MaxRatio;
                // Feasibility decides before weight or utilisation.
                if (s.Feasible != best.Feasible) { if (s.Feasible) best = s; continue; }
                // Weights tie within a relative 1e-9, or an absolute 1e-9 below 1. At 12000 the
                // tolerance is 1.2e-5, so 12000 against 12000.000001 is a tie and falls to
                // utilisation. A NaN weight on either side also falls to utilisation.
                if (s.Feasible && !double.IsNaN(s.WeightKg) && !double.IsNaN(best.WeightKg) &&
                    Math.Abs(s.WeightKg - best.WeightKg) > WeightTieTol * Math.Max(1, Math.Max(Math.Abs(s.WeightKg), Math.Abs(best.WeightKg)))) { if (s.WeightKg < best.WeightKg) best = s; continue; }
                // The 1e-12 margin makes equal ratios keep the earlier pass.
                if (s.Feasible ? ms > mb + 1e-12 : ms < mb - 1e-12) best = s;
            }
            return best;
        }

        private static void KeepBest(AMSPRO.IAMSApi api, string towerId,
                                     List<TowerPassSnapshot> history, TowerOneClickResult res, TowerLoopResult loop)
        {
            TowerPassSnapshot best = Best(history);
            TowerPassSnapshot now = history[history.Count - 1];
            if (best == null) return;
            res.BestPass = best.Pass;

            // Only members whose section actually has to go back.
            List<KeyValuePair<int, int>> moves = best.Sections
                .Where(kv => { int cur; return now.Sections.TryGetValue(kv.Key, out cur) && cur != kv.Value; })
                .ToList();
            // When the best set is already in place, there is no transaction, BestRestored stays
            // false and no re-run happens.
            if (moves.Count == 0) return;

            AMSPRO.IAMSTransaction tx = null;
            try
            {
                // All moves go into one transaction, so putting the best set back is a single undo
                // step.
                tx = api.BeginTransaction(RestoreTransactionName);
                foreach (var kv in moves) api.SetFrameSection(kv.Key, kv.Value);
                // Cleared after commit so finally disposes only a transaction that was never
                // committed.
                tx.Commit(); tx = null;
                res.BestRestored = true;
            }
            catch (Exception ex) { res.RestoreError = ex.Message; }
            finally { if (tx != null) tx.Dispose(); }

            // Redo the design against the sections now written in, so the final report
            // describes the model as it stands.
            if (res.BestRestored)
                loop.Last = TowerDesign.Run(api, towerId, true);
        }

        /// <summary>Count and list failures and non-failures, including the insufficient-data reasons.</summary>
        public static void Classify(AMSPRO.IAMSApi api, TowerDesignReport rep, TowerOneClickResult into)
        {
            // The connector-spacing tag is consulted only as a cross-check, so a member without
            // it is still reported with the reason the host gave rather than a guess here.
            AMSPRO.IAMSTagsApi tags = TowerAms215Probe.Tags(api) ? (AMSPRO.IAMSTagsApi)api : null;

            // Reset first, so each call replaces earlier counts rather than adding to them.
            into.Insufficient.Clear();
            into.Failed = 0;
            into.Passed = 0;
            into.Checked = 0;
            into.MaxRatio = rep.MaxRatio;

            foreach (TowerDesignRow r in rep.Rows)
            {
                // Tested before IsDesigned, so an insufficient member is never counted as checked,
                // passed or failed.
                bool insufficient = IsInsufficient(r);
                if (insufficient)
                {
                    bool spacingTag = tags != null && !string.IsNullOrEmpty(SpacingTag(tags, r.Frame));
                    into.Insufficient.Add(new TowerInsufficient
                    {
                        Frame = r.Frame, Name = r.Name ?? "", Group = r.Group ?? "",
                        Section = r.Section ?? "", Notes = r.Notes ?? "",
                        Reason = ReasonOf(r.Notes, r.Section, spacingTag)
                    });
                    continue;
                }
                // Rows without a design are skipped entirely and count nowhere.
                if (!TowerDesign.IsDesigned(r)) continue;
                into.Checked++;
                if (r.Passed) into.Passed++;
                else into.Failed++;
            }
        }

        /// <summary>The connector-spacing tag on one member; null when absent or unreadable.</summary>
        private static string SpacingTag(AMSPRO.IAMSTagsApi tags, int f)
        {
            // A failed read counts as no tag.
            try { return tags.GetTag(AMSPRO.TaggedElementKind.Frame, f, TowerDesignRules.KAngleSpacing); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A member the host did not run a full design on. Matched on the host's own status
        /// string rather than on utilisation being present.
        /// </summary>
        public static bool IsInsufficient(TowerDesignRow r)
        {
            // A null row is never insufficient. The status must match exactly, ignoring case.
            return r != null && string.Equals(r.Status, StatusInsufficient, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Best-effort name for one insufficient member. The wording of the host's note is not
        /// a stable interface, so this matches the phrases it has been seen to use and falls
        /// back to "Other" rather than inventing a cause.
        /// </summary>
        public static string ReasonOf(string notes, string section, bool hasSpacingTag)
        {
            string n = notes ?? "";
            // N+M is tested first, so a note that names both causes is classed as NM.
            if (n.IndexOf("N+M", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.Contains("9.2.2") || n.Contains("9.2.4") || n.IndexOf("PHI_E", StringComparison.OrdinalIgnoreCase) >= 0) return "NM";
            if (n.IndexOf("DRADEREX.Conn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Spacer", StringComparison.OrdinalIgnoreCase) >= 0 || n.Contains("7.2.4")) return "Spacing2L";
            // Reached only when the note names no cause. A 2L section with no spacing tag, or with
            // the tags interface absent, is classed as Spacing2L.
            if (!hasSpacingTag && (section ?? "").Trim().StartsWith("2L", StringComparison.OrdinalIgnoreCase)) return "Spacing2L";
            return "Other";
        }
    }
}
