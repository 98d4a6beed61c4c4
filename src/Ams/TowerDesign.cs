/*
 * Runs the steel design for the frames a tower draw tagged, and turns the per-member results into
 * rows, group summaries and CSV text. Run checks the probe, may run an analysis, stops when
 * tension-only references are stale, runs the design once, and then reads one result per tagged
 * frame. Summarize works out counts and the worst row of each group. Connection tags take two
 * steps: PreviewConnections builds the target tags for each frame, and WriteConnections applies
 * that preview inside one transaction. Optimize builds one section rule per group, and Loop
 * alternates Run and Optimize for up to ten passes, calling the static ProgressHook at the start
 * of each pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// The steel design, for the previous-tower frames.
    /// The frames are found by the tag the draw wrote, RunSteelDesign() is
    /// called once, and a row is read for each of those frames.
    /// Extras (GoverningCombo, GoverningCheck, Notes, RuptureChecked) are read
    /// only when the probe reports them.
    /// Optimize changes section properties only.
    /// </summary>
    public static class TowerDesign
    {
        /// <summary>
        /// Name of the transaction that wraps the connection tag writes.
        /// </summary>
        public const string ConnTransactionName = "Tower connection tags";

        /// <summary>Called with the pass number at the start of each loop pass.</summary>
        public static Func<int, int> ProgressHook;

        /// <summary>
        /// An analysis is run first unless <paramref name="analyse"/> is
        /// off, because the design refuses on stale results. Design is skipped
        /// when nothing is there.
        /// </summary>
        public static TowerDesignReport Run(IAMSApi api, string towerId, bool analyse)
        {
            // The report is created before the probe is checked, so every caller gets a report
            // back; when the probe fails, only Unavailable is set.
            TowerDesignReport rep = new TowerDesignReport();
            if (!TowerDesignProbe.Design(api))
            {
                rep.Unavailable = true;
                return rep;
            }
            try
            {
                RunCore(api, towerId, analyse, rep);
            }
            catch (Exception ex)
            {
                // Any exception from RunCore becomes one message, taken from the inner exception
                // when there is one; fields set before the throw stay in the report.
                rep.Errors.Add((ex.InnerException ?? ex).Message);
            }
            return rep;
        }

        /// <summary>
        /// Kept out of line, like OptimizeFiltered, so the host types used here are only resolved once the
        /// probe in Run has passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunCore(IAMSApi api, string towerId, bool analyse, TowerDesignReport rep)
        {
            // The frames come from the tag the draw wrote.
            List<int> ours = TowerAms215.FindPrevious(api, towerId);
            // The count is stored even when it is zero, so a caller can tell an empty tower apart
            // from a design that never ran.
            rep.Frames = ours.Count;
            // With no tagged frames, no analysis, staleness check or design is attempted.
            if (ours.Count == 0) { rep.NoTower = true; return; }

            // When the analysis probe fails, AnalysisCurrent keeps its default and no analysis is
            // run.
            if (TowerDesignProbe.Analysis(api))
            {
                // With analyse off, the currency of the existing results is only queried and never
                // refreshed.
                if (analyse) Analyse(api, rep);
                else rep.AnalysisCurrent = AnalysisCurrent(api);
            }
            // TC references must be recalculated before a design.
            if (TowerDesignProbe.TensionOnly(api) && TcStale(api, rep))
            {
                // Returning here leaves Ran false and Rows empty, and Loop reports the reason as
                // "TcStale".
                rep.TcStale = true;
                return;
            }

            IAMSSteelDesignApi sd = (IAMSSteelDesignApi)api;
            // The design runs once for the whole model, and the results are then read frame by
            // frame below.
            SteelDesignRunInfo run = sd.RunSteelDesign();
            // A null run info leaves Ran false, so the method returns on the next check without
            // adding any rows.
            if (run != null)
            {
                rep.Ran = run.Ran;
                rep.Current = run.Current;
                rep.Message = run.Message ?? "";
                rep.CodeId = run.CodeId ?? "";
            }
            if (!rep.Ran) return;

            IAMSTagsApi tags = (IAMSTagsApi)api;
            // One info object is passed by ref to every call, so each successful read supplies the
            // fields copied into that frame's row.
            SteelMemberDesignInfo info = null;
            foreach (int frame in ours)
            {
                TowerDesignRow row = new TowerDesignRow { Frame = frame };
                row.TowerRole = tags.GetTag(TaggedElementKind.Element, frame, "AMS.TowerRole");
                // The category is derived from both the tower-role tag and the generic role tag of
                // the frame.
                row.Category = TowerDesignRules.CategoryOf(row.TowerRole,
                    tags.GetTag(TaggedElementKind.Element, frame, "AMS.Role"));

                // The call must return true and leave info non-null; otherwise the frame still
                // gets a row, but as not designed.
                if (sd.GetMemberDesignResult(frame, ref info) && info != null)
                {
                    row.Name = info.Name;
                    row.Section = info.SectionName;
                    row.Role = info.Role;
                    row.Group = info.Group;
                    row.Status = info.Status;
                    row.Passed = info.Passed;
                    row.Ratio = info.Ratio;
                    row.Clause = info.Clause;
                    row.Combo = info.Combo;
                    // The axial force is scaled by TowerForces.ForceToKN, so AxialKN is in
                    // kilonewtons.
                    row.AxialKN = info.AxialP * TowerForces.ForceToKN;
                }
                else
                {
                    // This exact status string is what IsDesigned tests, so such rows count as
                    // NotDesigned and never as passed or failed.
                    row.Status = "NotDesigned";
                    // The group comes from the element tag, so an undesigned frame still falls
                    // under its group in the summary.
                    row.Group = tags.GetTag(TaggedElementKind.Element, frame, "AMS.Group");
                }
                rep.Rows.Add(row);
            }

            // The extras are read in a second pass that calls GetMemberDesignResult again for
            // every row.
            if (TowerDesignProbe.Extras(api))
            {
                rep.Extras = true;
                FillExtras(api, rep.Rows);
            }
            // Summarize runs after the extras are read, so each group's WorstCheck and governing
            // combination can use them.
            Summarize(rep);
        }

        /// <summary>
        /// Runs the analysis with a null first argument and a default token that is never
        /// cancelled, then copies its status into the report.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Analyse(IAMSApi api, TowerDesignReport rep)
        {
            AnalysisRunResult r = ((IAMSAnalysisApi)api).RunAnalysis(null, new System.Threading.CancellationToken());
            // AnalysisRan is set even when the host returns no result object.
            rep.AnalysisRan = true;
            if (r != null)
            {
                rep.AnalysisStatus = r.Status.ToString();
                rep.AnalysisCurrent = r.ResultsCurrent;
                // The host message is recorded as an error only when results are not current, and
                // any error makes Loop stop.
                if (!r.ResultsCurrent && !string.IsNullOrEmpty(r.Message))
                    rep.Errors.Add(r.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool AnalysisCurrent(IAMSApi api)
        {
            return ((IAMSAnalysisApi)api).IsAnalysisCurrent;
        }

        /// <summary>
        /// Returns true and collects the host warnings only when tension-only results are stale; a
        /// null warning list counts as empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TcStale(IAMSApi api, TowerDesignReport rep)
        {
            IAMSFrameNonlinearApi fs = (IAMSFrameNonlinearApi)api;
            if (!fs.AreTcResultsStale()) return false;
            rep.TcWarnings.AddRange(fs.GetTcWarnings() ?? new List<string>());
            return true;
        }

        // ---- extras ----------------------------------------------------

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int FillExtras(IAMSApi api, IList<TowerDesignRow> rows)
        {
            // Returns how many rows received extras; null rows and frames without a readable
            // result are skipped and keep their earlier values.
            IAMSSteelDesignApi sd = (IAMSSteelDesignApi)api;
            int n = 0;
            SteelMemberDesignInfo info = null;
            foreach (TowerDesignRow row in rows)
            {
                if (row == null) continue;
                if (!sd.GetMemberDesignResult(row.Frame, ref info) || info == null) continue;
                // An Unknown governing check becomes an empty string, which leaves the CSV Check
                // column blank.
                row.Check = info.GoverningCheck == SteelGoverningCheck.Unknown ? "" : info.GoverningCheck.ToString();
                row.GovCombo = info.GoverningCombo ?? "";
                row.Notes = info.Notes ?? "";
                row.RuptureChecked = info.RuptureChecked;
                n++;
            }
            return n;
        }

        // ---- summary ---- "Not designed" rows are tallied apart -----------

        /// <summary>A row carries a design only if a result was read for it.</summary>
        public static bool IsDesigned(TowerDesignRow r)
        {
            // For example, a row whose Status is "NotDesigned" counts as undesigned even when its
            // Ratio holds a number, and so does a row with a NaN ratio.
            return r != null && !double.IsNaN(r.Ratio) && r.Status != "NotDesigned";
        }

        /// <summary>
        /// Rebuilds every total and group row from Rows; clearing Groups first means calling it
        /// twice does not duplicate the groups.
        /// </summary>
        public static void Summarize(TowerDesignReport rep)
        {
            rep.Groups.Clear();
            // Checked plus NotDesigned equals the row count, and Passed plus Failed equals
            // Checked.
            rep.Checked = rep.Rows.Count(IsDesigned);
            rep.Passed = rep.Rows.Count(r => IsDesigned(r) && r.Passed);
            rep.Failed = rep.Rows.Count(r => IsDesigned(r) && !r.Passed);
            rep.NotDesigned = rep.Rows.Count(r => !IsDesigned(r));
            // Slender counts every row, designed or not.
            rep.Slender = rep.Rows.Count(r => r.Slenderness);
            List<TowerDesignRow> done = rep.Rows.Where(IsDesigned).ToList();
            // MaxRatio is NaN when no row is designed, rather than zero.
            rep.MaxRatio = done.Count == 0 ? double.NaN : done.Max(r => r.Ratio);

            // A null group is merged with the empty key. The grouping compares keys
            // case-sensitively while the ordering ignores case, so "Leg" and "LEG" form two
            // adjacent groups.
            foreach (IGrouping<string, TowerDesignRow> g in rep.Rows.GroupBy(r => r.Group ?? "")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Role and Category come from the group's first row. Sections lists the distinct
                // non-empty names in first-seen order, ignoring case, for example "L50x5, L60x6".
                TowerDesignGroupRow gr = new TowerDesignGroupRow
                {
                    Group = g.Key,
                    Count = g.Count(),
                    Role = g.First().Role ?? "",
                    Category = g.First().Category,
                    Sections = string.Join(", ", g.Select(r => r.Section ?? "")
                        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
                    Failed = g.Count(r => IsDesigned(r) && !r.Passed),
                    NotDesigned = g.Count(r => !IsDesigned(r)),
                    Slender = g.Count(r => r.Slenderness),
                };
                // The worst member is the designed row with the highest ratio; because
                // OrderByDescending is stable, a tie keeps the earlier row.
                TowerDesignRow worst = g.Where(IsDesigned).OrderByDescending(r => r.Ratio).FirstOrDefault();
                // A group with no designed members keeps the default MaxRatio, WorstFrame,
                // WorstCheck and WorstCombo.
                if (worst != null)
                {
                    gr.MaxRatio = worst.Ratio;
                    gr.WorstFrame = worst.Frame;
                    gr.WorstCheck = worst.Check ?? "";
                    // The governing combination when one was read, else the
                    // plain combination of the worst member.
                    gr.WorstCombo = !string.IsNullOrEmpty(worst.GovCombo) ? worst.GovCombo : (worst.Combo ?? "");
                }
                rep.Groups.Add(gr);
            }
        }

        // ---- CSV ------------------------------------------------------------

        static string Csv(string s)
        {
            // Null becomes empty, and a value is quoted only when it holds a comma, a quote, CR or
            // LF; inner quotes are doubled, so a"b,c becomes "a""b,c".
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        static string Number(double v, string f)
        {
            // NaN becomes an empty cell, and the invariant culture keeps the dot as the decimal
            // separator on any locale.
            return double.IsNaN(v) ? "" : v.ToString(f, CultureInfo.InvariantCulture);
        }

        public static string ToCsv(TowerDesignReport rep)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The header has 15 columns, and the array built for each row must keep this same
            // order.
            sb.AppendLine("Frame,Name,Group,Category,Role,Section,Ratio,Passed,Status,Check,Combo,Clause,AxialKN,RuptureChecked,Notes");
            // Ratio is written with three decimals (0.91234 gives 0.912) and AxialKN with at most
            // three (3.0 gives 3). Passed is blank for undesigned rows, RuptureChecked is blank
            // when extras were not read, and Combo prefers the governing combination.
            foreach (TowerDesignRow r in rep.Rows)
                sb.AppendLine(string.Join(",", new[]
                {
                    r.Frame.ToString(CultureInfo.InvariantCulture), Csv(r.Name), Csv(r.Group),
                    r.Category.ToString(), Csv(r.Role), Csv(r.Section), Number(r.Ratio, "0.000"),
                    IsDesigned(r) ? (r.Passed ? "yes" : "no") : "", Csv(r.Status), Csv(r.Check),
                    Csv(!string.IsNullOrEmpty(r.GovCombo) ? r.GovCombo : r.Combo), Csv(r.Clause),
                    Number(r.AxialKN, "0.###"),
                    rep.Extras ? (r.RuptureChecked ? "yes" : "no") : "", Csv(r.Notes),
                }));
            return sb.ToString();
        }

        // ---- connections ---------------------------------------------------
        //
        // The connection tags are written per member, under the keys the rules
        // define for the member's category.

        public static TowerConnPreview PreviewConnections(IAMSApi api, string towerId, TowerDesignParams p)
        {
            TowerConnPreview pv = new TowerConnPreview();
            // A null api or a failed tag probe marks the preview Unavailable before any frame is
            // read.
            if (api == null || !TowerAms215Probe.Tags(api)) { pv.Unavailable = true; return pv; }
            PreviewCore(api, towerId, p, pv);
            return pv;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PreviewCore(IAMSApi api, string towerId, TowerDesignParams p, TowerConnPreview pv)
        {
            IAMSTagsApi tags = (IAMSTagsApi)api;
            List<int> ours = TowerAms215.FindPrevious(api, towerId);
            pv.Frames = ours.Count;
            // NoTower leaves Target empty, and WriteConnections then refuses this preview.
            if (ours.Count == 0) { pv.NoTower = true; return; }

            foreach (int frame in ours)
            {
                TowerDesignCategory cat = TowerDesignRules.CategoryOf(
                    tags.GetTag(TaggedElementKind.Element, frame, "AMS.TowerRole"),
                    tags.GetTag(TaggedElementKind.Element, frame, "AMS.Role"));
                // The target tags come from the connection parameters of the frame's category; an
                // empty target means none of the connection keys should be on the frame.
                Dictionary<string, string> target = TowerDesignRules.ConnTags(p.Connection(cat));
                // Every frame is stored, even one with an empty target, so that a write also
                // removes its existing connection keys.
                pv.Target[frame] = target;
                // PerCategory counts only frames with a non-empty target; a category not yet in
                // the map starts at 0 through TryGetValue.
                int c; pv.PerCategory.TryGetValue(cat, out c); pv.PerCategory[cat] = c + (target.Count > 0 ? 1 : 0);

                // For each known key, a wanted value that matches counts as Unchanged, a wanted
                // value that differs or is absent counts as Set, and a present but unwanted key
                // counts as Removed.
                foreach (string key in TowerDesignRules.ConnKeys)
                {
                    string cur = tags.GetTag(TaggedElementKind.Element, frame, key);
                    string want;
                    if (target.TryGetValue(key, out want)) { if (cur == want) pv.Unchanged++; else pv.Set++; }
                    else if (cur != null) pv.Removed++;
                }
            }
        }

        public static TowerConnResult WriteConnections(IAMSApi api, TowerConnPreview pv)
        {
            TowerConnResult r = new TowerConnResult();
            if (api == null || pv == null || !TowerAms215Probe.Tags(api)) { r.Unavailable = true; return r; }
            // A preview with no target frames writes nothing and opens no transaction.
            if (pv.Target.Count == 0) { r.NoTower = true; return r; }
            WriteCore(api, pv, r);
            return r;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteCore(IAMSApi api, TowerConnPreview pv, TowerConnResult r)
        {
            IAMSTagsApi tags = (IAMSTagsApi)api;

            // One transaction wraps every tag change on every frame.
            IAMSTransaction tx = api.BeginTransaction(ConnTransactionName);
            // Whether a rollback is possible is probed once, before any tag is written.
            r.RollbackAvailable = TowerAms215Probe.CanRollback(api, tx);

            bool wrote = false;
            try
            {
                // Frames are written in ascending index order, and current tags are read again
                // here, so counts can differ from the preview if tags changed in between.
                foreach (KeyValuePair<int, Dictionary<string, string>> kv in pv.Target.OrderBy(x => x.Key))
                {
                    bool changed = false;
                    foreach (string key in TowerDesignRules.ConnKeys)
                    {
                        string cur = tags.GetTag(TaggedElementKind.Element, kv.Key, key);
                        string want;
                        if (kv.Value.TryGetValue(key, out want))
                        {
                            if (cur != want) { tags.SetTag(TaggedElementKind.Element, kv.Key, key, want); r.Set++; changed = wrote = true; }
                        }
                        else if (cur != null)
                        {
                            tags.RemoveTag(TaggedElementKind.Element, kv.Key, key);
                            r.Removed++; changed = wrote = true;
                        }
                    }
                    // Frames counts only frames that had at least one tag set or removed.
                    if (changed) r.Frames++;
                }
            }
            catch (Exception ex)
            {
                // On failure the first message is kept, a rollback is tried only when one is
                // available, and a failed rollback is recorded separately.
                r.Error = (ex.InnerException ?? ex).Message;
                if (r.RollbackAvailable)
                    try { r.RolledBack = TowerAms215.Rollback(tx); }
                    catch (Exception rbex) { r.RollbackError = (rbex.InnerException ?? rbex).Message; }
            }
            finally
            {
                // Commit happens only when something was written and no rollback succeeded, so
                // writes made before an error are committed when rollback is unavailable. The
                // transaction is disposed in every case, and a commit error is stored only when no
                // earlier error exists.
                if (!r.RolledBack && wrote)
                    try { tx.Commit(); r.UndoSnapshotCreated = tx.UndoSnapshotCreated; }
                    catch (Exception cex) { if (r.Error == null) r.Error = cex.Message; }
                tx.Dispose();
            }
        }

        // ---- optimise -------------------------------------------------------

        public static TowerOptimizeOutcome Optimize(IAMSApi api, string towerId, TowerDesignParams p, bool apply)
        {
            TowerOptimizeOutcome o = new TowerOptimizeOutcome();
            // Optimize uses the same design probe as Run, and catches errors the same way.
            if (!TowerDesignProbe.Design(api)) { o.Unavailable = true; return o; }
            try { OptimizeCore(api, towerId, p, apply, o); }
            catch (Exception ex) { o.Error = (ex.InnerException ?? ex).Message; }
            return o;
        }

        /// <summary>
        /// One rule per group, built by voting: each tagged member votes for its
        /// category, and the group takes the section rule of the category most
        /// of its members have (ties go to the lower category).
        /// </summary>
        public static List<KeyValuePair<string, TowerSectionRule>> GroupRules(IAMSApi api, IList<int> ours, TowerDesignParams p)
        {
            IAMSTagsApi tags = (IAMSTagsApi)api;
            // Votes are keyed by the trimmed group name, ignoring case.
            Dictionary<string, Dictionary<TowerDesignCategory, int>> votes = new Dictionary<string, Dictionary<TowerDesignCategory, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (int frame in ours)
            {
                string group = tags.GetTag(TaggedElementKind.Element, frame, "AMS.Group");
                // Frames without a group tag cast no vote, so no rule is created for them.
                if (string.IsNullOrWhiteSpace(group)) continue;
                TowerDesignCategory cat = TowerDesignRules.CategoryOf(
                    tags.GetTag(TaggedElementKind.Element, frame, "AMS.TowerRole"),
                    tags.GetTag(TaggedElementKind.Element, frame, "AMS.Role"));
                Dictionary<TowerDesignCategory, int> v;
                if (!votes.TryGetValue(group.Trim(), out v)) votes[group.Trim()] = v = new Dictionary<TowerDesignCategory, int>();
                int n; v.TryGetValue(cat, out n); v[cat] = n + 1;
            }

            // The winner has the most votes, and a tie goes to the lower enum value: with counts
            // {A:2, B:2, C:1}, A wins when A is below B. Groups come out ordered by name, ignoring
            // case.
            return votes.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => new KeyValuePair<string, TowerSectionRule>(x.Key,
                    p.Section(x.Value.OrderByDescending(y => y.Value).ThenBy(y => y.Key).First().Key)))
                .ToList();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void OptimizeCore(IAMSApi api, string towerId, TowerDesignParams p, bool apply, TowerOptimizeOutcome o)
        {
            // Scope comes from the tag the draw wrote.
            List<int> ours = TowerAms215.FindPrevious(api, towerId);
            if (ours.Count == 0) { o.NoTower = true; return; }
            IAMSSteelDesignApi sd = (IAMSSteelDesignApi)api;
            // The optimiser refuses unless the design is current, so a successful Run has to come
            // first.
            if (!sd.IsDesignCurrent) { o.NotCurrent = true; o.Message = "Design is not current."; return; }

            IAMSTagsApi tags = (IAMSTagsApi)api;

            SteelOptimizeOptions opts = new SteelOptimizeOptions
            {
                TargetRatio = p.TargetRatio,
                SameSectionPerGroup = p.SameSectionPerGroup,
                WebNotLargerThanChord = p.WebNotLargerThanChord,
            };
            // Ensures a list exists to receive the rules when the options object is created
            // without one.
            if (opts.Rules == null) opts.Rules = new List<SteelOptimizeRuleInfo>();

            HashSet<string> frozen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, TowerSectionRule> g in GroupRules(api, ours, p))
            {
                TowerSectionRule rule = g.Value;
                // A group whose rule has Optimize off gets no rule and is frozen, and its frames
                // are kept out of the run.
                if (!rule.Optimize) { frozen.Add(g.Key); continue; }

                string families = (rule.Families ?? "").Trim();
                string custom = (rule.CustomList ?? "").Trim();
                // A library (subset) beats the family run for a group with one pinned.
                string lib;
                // A library list pinned to the group replaces both the families and the custom
                // list of its rule.
                if (p.LibraryLists != null && p.LibraryLists.TryGetValue(g.Key, out lib) && !string.IsNullOrEmpty(lib))
                { families = ""; custom = lib; }
                // When neither families nor a custom list is set, the group defaults to the ANGLE
                // family.
                if (families.Length == 0 && custom.Length == 0) families = "ANGLE";

                // Millimetres are converted to metres (6 mm gives 0.006), and a value that is zero
                // or below is sent as 0.
                opts.Rules.Add(new SteelOptimizeRuleInfo
                {
                    Group = g.Key,
                    Families = families,
                    CustomList = custom,
                    MinThickness = rule.MinThicknessMm > 0 ? rule.MinThicknessMm / 1000.0 : 0,
                    MaxDepth = rule.MaxDepthMm > 0 ? rule.MaxDepthMm / 1000.0 : 0,
                });
            }
            o.Rules = opts.Rules.Count;

            HashSet<int> ourSet = new HashSet<int>(ours);
            // Frames in frozen groups are dropped; untagged frames trim to "" and stay in, because
            // "" is never frozen.
            int[] frames = ours.Where(f => !frozen.Contains((tags.GetTag(TaggedElementKind.Element, f, "AMS.Group") ?? "").Trim())).ToArray();

            SteelOptimizeInfo r;
            // With the filter available, only the chosen frames are sent and no estimate is run
            // first, so Blocked is never set on this path.
            if (TowerDesignProbe.Filter(api))
            {
                o.Filtered = true;
                if (frames.Length == 0) { o.Message = "No frames match the filter."; return; }
                r = OptimizeFiltered(api, opts, apply, frames);
            }
            else
            {
                // Without the filter the run covers every member, so an applying
                // run is preceded by an estimate and blocked when that estimate
                // would change members outside the tower or in frozen groups.
                if (apply)
                {
                    // The estimate does not apply anything; Fill counts the changes it would make
                    // outside the tower or in frozen groups.
                    Fill(sd.OptimizeSections(opts, false), ourSet, frozen, o);
                    if (o.OutsideChanges > 0) { o.Blocked = true; return; }
                    // The estimate's rows and outside count are discarded, so only the applying
                    // run's results reach the final outcome.
                    o.Rows.Clear();
                    o.OutsideChanges = 0;
                }
                r = sd.OptimizeSections(opts, apply);
            }

            Fill(r, ourSet, frozen, o);
            // On the unfiltered path this reports outside changes from the final run itself, after
            // that run has already returned.
            if (!o.Filtered && o.OutsideChanges > 0) o.Blocked = true;
        }

        // ---------------------------------------------------------------------
        // Kept out of line so the filtered overload is only resolved when it is
        // actually called.
        // ---------------------------------------------------------------------

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static SteelOptimizeInfo OptimizeFiltered(IAMSApi api, SteelOptimizeOptions opts, bool apply, int[] frames)
        {
            // This uses the second design interface's overload, which takes the frame list as a
            // filter.
            return ((IAMSSteelDesignApi2)api).OptimizeSections(opts, apply, frames);
        }

        // One copy of the result into the row model, shared by the estimate and
        // the applying run.
        private static void Fill(SteelOptimizeInfo r, HashSet<int> ourSet, HashSet<string> frozen, TowerOptimizeOutcome o)
        {
            // A null result leaves the outcome unchanged, and a null row list keeps only the
            // summary fields.
            if (r == null) return;
            o.Applied = r.Applied;
            o.UndoRecorded = r.UndoRecorded;
            o.ChangeCount = r.ChangeCount;
            o.Message = r.Message ?? "";
            if (r.Rows == null) return;
            foreach (SteelOptimizeChangeInfo c in r.Rows)
            {
                if (c == null) continue;
                TowerOptimizeRow row = new TowerOptimizeRow
                {
                    Frame = c.FrameIndex,
                    Name = c.Name,
                    Role = c.Role,
                    Group = c.Group,
                    OldSection = c.OldSection,
                    NewSection = c.NewSection,
                    OldName = c.OldName,
                    NewName = c.NewName,
                    OldRatio = c.OldRatio,
                    NewRatio = c.NewRatio,
                    WillChange = c.WillChange,
                    Note = c.Note,
                };
                // A row is Outside when its frame is not among the tower's frames or its trimmed
                // group is frozen, compared ignoring case.
                row.Outside = !ourSet.Contains(c.FrameIndex) || frozen.Contains((c.Group ?? "").Trim());
                // Only outside rows that will actually change count toward OutsideChanges.
                if (row.Outside && row.WillChange) o.OutsideChanges++;
                o.Rows.Add(row);
            }
        }

        // ---- Auto loop -----------------------------------------------------
        //
        // design -> estimate -> apply, pass after pass, stopping when an
        // estimate changes nothing, when a step fails, or at the pass cap.
        // Passes after the first always analyse before the design.

        public static TowerLoopResult Loop(IAMSApi api, string towerId, TowerDesignParams p)
        {
            TowerLoopResult loop = new TowerLoopResult();
            // MaxLoops is clamped to 1..10, so 0 runs one pass and 25 runs ten.
            int max = Math.Max(1, Math.Min(10, p.MaxLoops));
            for (int pass = 1; pass <= max; pass++)
            {
                TowerLoopStep step = new TowerLoopStep { Pass = pass };
                loop.Steps.Add(step);
                // The hook receives the pass number before that pass does any work; its return
                // value is ignored.
                if (ProgressHook != null) ProgressHook(pass);

                // The first pass analyses only when AnalyseFirst is set, and every later pass
                // analyses because the previous pass changed sections.
                TowerDesignReport rep = Run(api, towerId, p.AnalyseFirst || pass > 1);
                loop.Last = rep;
                step.AnalysisCurrent = rep.AnalysisCurrent;
                step.DesignRan = rep.Ran;
                step.TcStale = rep.TcStale;
                step.Failed = rep.Failed;
                step.MaxRatio = rep.MaxRatio;
                step.Message = rep.Message;
                if (rep.Unavailable || rep.NoTower || rep.TcStale || !rep.Ran || rep.Errors.Count > 0)
                {
                    loop.End = "Stopped";
                    // Reason prefers "TcStale", then the first error, then the design message.
                    loop.Reason = rep.TcStale ? "TcStale" : (rep.Errors.Count > 0 ? rep.Errors[0] : (rep.Message ?? ""));
                    return loop;
                }
                // Every pass first estimates the optimisation without applying it, and whether
                // anything changes decides how the pass ends.
                TowerOptimizeOutcome est = Optimize(api, towerId, p, false);
                if (est.Error != null || est.Blocked || est.NotCurrent)
                {
                    loop.End = "Stopped";
                    loop.Reason = est.Error ?? (est.Blocked ? "Blocked" : est.Message);
                    return loop;
                }
                if (est.ChangeCount == 0)
                {
                    // Nothing left to change.
                    loop.End = (pass == 1) ? "NoChange" : "Converged";
                    return loop;
                }
                // On the last pass the estimated changes are recorded but never applied, and the
                // loop ends as "Limit".
                if (pass == max)
                {
                    step.Changes = est.ChangeCount;
                    loop.End = "Limit";
                    return loop;
                }
                TowerOptimizeOutcome app = Optimize(api, towerId, p, true);
                // The applied change count replaces the estimate in the step record.
                step.Changes = app.ChangeCount;
                step.Applied = app.Applied;
                step.UndoRecorded = app.UndoRecorded;
                // An apply that reports not applied also stops the loop, even without an error.
                if (app.Error != null || app.Blocked || !app.Applied)
                {
                    loop.End = "Stopped";
                    loop.Reason = app.Error ?? (app.Blocked ? "Blocked" : app.Message);
                    return loop;
                }
            }
            loop.End = "Limit";
            return loop;
        }
    }
}
