/*
 * Moves tower parameters between the form's grids and numeric controls and a TowerParameters
 * object, and drives the live preview. ReadParameters builds a new TowerParameters from every grid
 * row, collecting parse messages and a map from the order of additional levels back to their grid
 * rows. WriteParameters does the reverse with suppressEvents raised for the whole rewrite. The row
 * add and remove helpers keep the triangle grid at one row per main level and the segment grid at
 * one row per gap between levels. RefreshPreview reads, validates through TowerValidator, lists
 * the issues and marks the offending cells using that row map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>
        /// Holds the output of one read pass: the parameters, messages for cells that failed to
        /// parse, and the row map that MarkIssue needs to place additional-level issues.
        /// </summary>
        private sealed class ReadResult
        {
            /// <summary>
            /// AdditionalLevels starts empty because ReadParameters adds exactly one inner list per
            /// main level, so its index always matches the main level index.
            /// </summary>
            public readonly TowerParameters Parameters = new TowerParameters { AdditionalLevels = new List<List<AdditionalLevel>>() };
            public readonly List<string> ParseErrors = new List<string>();
            /// <summary>
            /// Entry k is the gridAdditional row of the k-th additional level when they are taken
            /// level by level, in the order the regrouping loop appends them.
            /// </summary>
            public readonly List<int> AdditionalRowMap = new List<int>();
        }

        private ReadResult ReadParameters()
        {
            // Old cell errors are wiped first, because MarkIssue appends to any existing ErrorText
            // and would otherwise pile up messages from earlier passes; the optional grids may be
            // null and are skipped then.
            ClearCellErrors(gridMain);
            ClearCellErrors(gridSegments);
            ClearCellErrors(gridTriangles);
            ClearCellErrors(gridAdditional);
            if (gridArms != null) { ClearCellErrors(gridArms); }
            if (gridMonoSeg != null) { ClearCellErrors(gridMonoSeg); ClearCellErrors(gridPlat); }
            if (gridGuy != null) { ClearCellErrors(gridGuy); }
            ReadResult read = new ReadResult();
            TowerParameters p = read.Parameters;

            // Each main grid row becomes one MainLevel, and an empty additional-level list is
            // added beside it so both lists keep the same length.
            for (int r = 0; r < gridMain.Rows.Count; r++)
            {
                MainLevel lv = new MainLevel
                {
                    Height = ReadDouble(read, gridMain, r, "Height", 0, false),
                    Width = ReadDouble(read, gridMain, r, "Width", 0, false),
                    AddRingBeam = CellBool(gridMain.Rows[r].Cells["Ring"]),
                    AddCrossBracing = CellBool(gridMain.Rows[r].Cells["Cross"]),
                    AddDiamondBracing = CellBool(gridMain.Rows[r].Cells["Diamond"]),
                    AddPlusBracing = CellBool(gridMain.Rows[r].Cells["Plus"]),
                    AddTriangleStiffening = CellBool(gridMain.Rows[r].Cells["Triangle"]),
                    ConnectionHeight = ReadDouble(read, gridMain, r, "ConnHeight", 0, true),
                    SectionMainChordOverride = ReadSectionCell(gridMain, r, "SecChord"),
                    SectionBracingOverride = ReadSectionCell(gridMain, r, "SecBracing"),
                    SectionRingBeamOverride = ReadSectionCell(gridMain, r, "SecRing"),
                    SectionCrossBracingOverride = ReadSectionCell(gridMain, r, "SecCross"),
                    SectionDiamondBracingOverride = ReadSectionCell(gridMain, r, "SecDiamond"),
                    SectionPlusBracingOverride = ReadSectionCell(gridMain, r, "SecPlus"),
                    SectionTriangleStiffeningOverride = ReadSectionCell(gridMain, r, "SecTriangle"),
                    AddHipBracing = CellBool(gridMain.Rows[r].Cells["Hip"]),
                };
                p.MainLevels.Add(lv);
                p.AdditionalLevels.Add(new List<AdditionalLevel>());
            }

            // Triangle heights are stored on the level they apply to.
            for (int r = 0; r < gridTriangles.Rows.Count && r < p.MainLevels.Count; r++)
            {
                DataGridViewCell cell = gridTriangles.Rows[r].Cells["Heights"];
                string text = CellText(cell);
                List<double> values = new List<double>();
                List<double?> connections = new List<double?>();
                bool anyConnection = false;
                // Each pair holds a height in [0], which is always read with .Value, and an
                // optional connection height in [1].
                foreach (double?[] pair in ParseTriangles(text, r, cell, read))
                {
                    values.Add(pair[0].Value);
                    connections.Add(pair[1]);
                    anyConnection = anyConnection || pair[1].HasValue;
                }
                p.MainLevels[r].TriangleStiffeningHeights = values;
                // Connection heights are kept only if at least one entry has one. For example,
                // three heights with no connection heights give three values and an empty
                // connection list, not three nulls.
                p.MainLevels[r].TriangleConnectionHeights = anyConnection ? connections : new List<double?>();
            }

            DataGridViewComboBoxColumn bracingColumn = (DataGridViewComboBoxColumn)gridSegments.Columns["Bracing"];
            for (int r = 0; r < gridSegments.Rows.Count; r++)
            {
                p.SubDivisionsPerSection.Add(ReadInt(read, gridSegments, r, "Subdivisions", 1, false));
                // The bracing type is the position of the cell text among the combo items, cast to
                // BracingType. Text not in the list falls back to 0. WriteParameters inverts this
                // with Items[(int)bracing].
                int idx = bracingColumn.Items.IndexOf(CellText(gridSegments.Rows[r].Cells["Bracing"]));
                p.BracingTypesPerSection.Add((BracingType)(idx >= 0 ? idx : 0));
                p.RedundantLevelsPerSection.Add(ReadInt(read, gridSegments, r, "Redundant", 0, true));
                p.RedundantDiagonalsPerSection.Add(CellBool(gridSegments.Rows[r].Cells["RedDiag"]));
            }
            // When no segment has redundant levels or diagonals, both lists are emptied, so the
            // parameters carry empty lists rather than all-zero ones.
            if (p.RedundantLevelsPerSection.All(v => v == 0) && !p.RedundantDiagonalsPerSection.Any(v => v))
            {
                p.RedundantLevelsPerSection.Clear();
                p.RedundantDiagonalsPerSection.Clear();
            }

            List<KeyValuePair<int, AdditionalLevel>> addRows = new List<KeyValuePair<int, AdditionalLevel>>();
            List<int> addRowIndices = new List<int>();
            for (int r = 0; r < gridAdditional.Rows.Count; r++)
            {
                // LevelIndex is 1-based. An out-of-range row gets an error on its cell and is
                // skipped, so it never enters AdditionalRowMap. For example, LevelIndex 5 with 4
                // main levels is rejected.
                int level = ReadInt(read, gridAdditional, r, "LevelIndex", 1, false);
                if (level < 1 || level > p.MainLevels.Count)
                {
                    string message = Strings.Format("Msg_AddLevelIndex", r + 1, level, p.MainLevels.Count);
                    gridAdditional.Rows[r].Cells["LevelIndex"].ErrorText = message;
                    read.ParseErrors.Add(message);
                    continue;
                }
                AdditionalLevel a = new AdditionalLevel
                {
                    RelativeHeight = ReadDouble(read, gridAdditional, r, "RelativeHeight", 0, false),
                    AddRingBeam = CellBool(gridAdditional.Rows[r].Cells["Ring"]),
                    AddCrossBracing = CellBool(gridAdditional.Rows[r].Cells["Cross"]),
                    AddDiamondBracing = CellBool(gridAdditional.Rows[r].Cells["Diamond"]),
                    AddPlusBracing = CellBool(gridAdditional.Rows[r].Cells["Plus"]),
                    SectionRingBeamOverride = ReadSectionCell(gridAdditional, r, "SecRing"),
                    SectionCrossBracingOverride = ReadSectionCell(gridAdditional, r, "SecCross"),
                    SectionDiamondBracingOverride = ReadSectionCell(gridAdditional, r, "SecDiamond"),
                    SectionPlusBracingOverride = ReadSectionCell(gridAdditional, r, "SecPlus"),
                };
                // The key is stored 0-based to index AdditionalLevels directly.
                addRows.Add(new KeyValuePair<int, AdditionalLevel>(level - 1, a));
                addRowIndices.Add(r);
            }
            // Regroups the rows by level while keeping grid order within a level, and fills the
            // row map in the same order. For example, grid rows 0, 1 and 2 on levels 2, 1 and 2
            // give level 1 {row 1}, level 2 {rows 0, 2} and a map of [1, 0, 2].
            for (int lv = 0; lv < p.MainLevels.Count; lv++)
            {
                for (int i = 0; i < addRows.Count; i++)
                {
                    if (addRows[i].Key != lv) { continue; }
                    p.AdditionalLevels[lv].Add(addRows[i].Value);
                    read.AdditionalRowMap.Add(addRowIndices[i]);
                }
            }

            // The default section numbers come from the up-down controls, truncated to int.
            p.SectionMainChord = (int)nudChord.Value;
            p.SectionBracing = (int)nudBracing.Value;
            p.SectionHorizontal = (int)nudHorizontal.Value;
            p.SectionAdditional = (int)nudAdditional.Value;

            ReadOptions(p);
            ReadLayout(p, read);
            ReadArms(p, read);
            ReadMonopole(p, read);
            ReadGuyed(p, read);
            ReadGroupOptions(p);
            return read;
        }

        /// <summary>
        /// Discards ParseErrors and returns whatever values the read produced, even when some cells
        /// failed.
        /// </summary>
        private TowerParameters ReadParametersLoose() { return ReadParameters().Parameters; }

        /// <summary>
        /// The "R" format with the invariant culture writes a double that reparses to the same
        /// value and always uses '.' as the separator, whatever the UI culture.
        /// </summary>
        private static string Fmt(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns true when the subdivision or bracing list length differs from levels minus one.
        /// Missing segments then get defaults and extra entries are dropped. For example, 5 levels
        /// with 3 subdivisions give 4 segment rows, the fourth set to 1. A short redundant list
        /// does not set the flag, since ReadParameters empties those lists when they hold only
        /// zeros.
        /// </summary>
        private bool WriteParameters(TowerParameters p)
        {
            bool setSizeReset = false;
            suppressEvents = true;
            // The finally block clears suppressEvents even if a write throws; it sets the flag to
            // false rather than restoring an earlier value.
            try
            {
                // No cell stays current, its edit dropped as the grids are rewritten: Mono's Rows.Clear can
                // otherwise run a cell-leave on a row it has removed.
                foreach (DataGridView g in new[] { gridMain, gridSegments, gridTriangles, gridAdditional, gridArms, gridMonoSeg, gridPlat, gridGuy })
                    if (g != null) { g.CancelEdit(); g.CurrentCell = null; }
                gridMain.Rows.Clear();
                gridSegments.Rows.Clear();
                gridTriangles.Rows.Clear();
                gridAdditional.Rows.Clear();

                for (int i = 0; i < p.MainLevels.Count; i++)
                {
                    MainLevel lv = p.MainLevels[i];
                    // Values follow column order: the row number, then level data. The empty
                    // strings stand in the section cells that SetSectionCell fills just below.
                    int row = gridMain.Rows.Add(i + 1, Fmt(lv.Height), Fmt(lv.Width),
                        lv.AddRingBeam, lv.AddCrossBracing, lv.AddDiamondBracing, lv.AddPlusBracing, lv.AddTriangleStiffening,
                        Fmt(lv.ConnectionHeight), "", "", "", "", "", "", "", lv.AddHipBracing);
                    DataGridViewRow r = gridMain.Rows[row];
                    SetSectionCell(r.Cells["SecChord"], lv.SectionMainChordOverride, false);
                    SetSectionCell(r.Cells["SecBracing"], lv.SectionBracingOverride, false);
                    SetSectionCell(r.Cells["SecRing"], lv.SectionRingBeamOverride, false);
                    SetSectionCell(r.Cells["SecCross"], lv.SectionCrossBracingOverride, false);
                    SetSectionCell(r.Cells["SecDiamond"], lv.SectionDiamondBracingOverride, false);
                    SetSectionCell(r.Cells["SecPlus"], lv.SectionPlusBracingOverride, false);
                    SetSectionCell(r.Cells["SecTriangle"], lv.SectionTriangleStiffeningOverride, false);

                    // The triangle row's label is left empty here; RelabelDependentGrids fills it
                    // once all heights are written.
                    string triangles = FormatTriangles(lv);
                    gridTriangles.Rows.Add(string.Empty, triangles);
                }

                // n levels give n-1 segments; Max keeps zero levels from producing -1.
                int segmentCount = Math.Max(0, p.MainLevels.Count - 1);
                DataGridViewComboBoxColumn bracingColumn = (DataGridViewComboBoxColumn)gridSegments.Columns["Bracing"];
                if ((p.SubDivisionsPerSection ?? new List<int>()).Count != segmentCount ||
                    (p.BracingTypesPerSection ?? new List<BracingType>()).Count != segmentCount)
                {
                    setSizeReset = true;
                }
                for (int i = 0; i < segmentCount; i++)
                {
                    // Each segment field falls back to its own default (1, first bracing type, 0,
                    // false) when its list is null or too short.
                    int sub = p.SubDivisionsPerSection != null && i < p.SubDivisionsPerSection.Count ? p.SubDivisionsPerSection[i] : 1;
                    BracingType bracing = p.BracingTypesPerSection != null && i < p.BracingTypesPerSection.Count ? p.BracingTypesPerSection[i] : default(BracingType);
                    int redundant = p.RedundantLevelsPerSection != null && i < p.RedundantLevelsPerSection.Count ? p.RedundantLevelsPerSection[i] : 0;
                    bool redundantDiag = p.RedundantDiagonalsPerSection != null && i < p.RedundantDiagonalsPerSection.Count && p.RedundantDiagonalsPerSection[i];
                    gridSegments.Rows.Add(string.Empty, sub, bracingColumn.Items[(int)bracing], redundant, redundantDiag);
                }

                // Additional rows are written grouped by level, so after a write the grid order
                // follows level order. LevelIndex is written 1-based, and null inner lists are
                // skipped.
                if (p.AdditionalLevels != null)
                {
                    for (int lv = 0; lv < p.AdditionalLevels.Count; lv++)
                    {
                        List<AdditionalLevel> list = p.AdditionalLevels[lv];
                        if (list == null) { continue; }
                        foreach (AdditionalLevel a in list)
                        {
                            int row = AddFilledRow(gridAdditional, lv + 1, Fmt(a.RelativeHeight), a.AddRingBeam, a.AddCrossBracing, a.AddDiamondBracing, a.AddPlusBracing, "", "", "", "");
                            DataGridViewRow r = gridAdditional.Rows[row];
                            SetSectionCell(r.Cells["SecRing"], a.SectionRingBeamOverride, false);
                            SetSectionCell(r.Cells["SecCross"], a.SectionCrossBracingOverride, false);
                            SetSectionCell(r.Cells["SecDiamond"], a.SectionDiamondBracingOverride, false);
                            SetSectionCell(r.Cells["SecPlus"], a.SectionPlusBracingOverride, false);
                        }
                    }
                }

                // Values are kept within 1..MaxSectionNumber before being assigned (0 becomes 1,
                // for example), since NumericUpDown.Value throws when given a value outside its
                // Minimum and Maximum.
                nudChord.Value = Clamp(p.SectionMainChord);
                nudBracing.Value = Clamp(p.SectionBracing);
                nudHorizontal.Value = Clamp(p.SectionHorizontal);
                nudAdditional.Value = Clamp(p.SectionAdditional);
                RefreshDefaultSectionNames();

                WriteOptions(p);
                WriteLayout(p);
                WriteArms(p);
                WriteMonopole(p);
                WriteGuyed(p);
                WriteGroupOptions(p);
                // Runs last, after every main level height is in the grid, because the labels
                // quote those heights.
                RelabelDependentGrids();
            }
            finally { suppressEvents = false; }
            return setSizeReset;
        }

        /// <summary>
        /// Returns decimal to suit NumericUpDown.Value.
        /// </summary>
        private static decimal Clamp(int v) { return Math.Max(1, Math.Min(TowerValidator.MaxSectionNumber, v)); }

        /// <summary>Adds a main level at the top, placed 6 above the current
        /// top level with a moderate taper of its width.</summary>
        private void AddMainLevelRow()
        {
            // These defaults apply to an empty grid. Height and width are parsed separately, so a
            // bad text in one cell keeps only that default.
            double lastHeight = 0;
            double lastWidth = 2.0;
            if (gridMain.Rows.Count > 0)
            {
                DataGridViewRow last = gridMain.Rows[gridMain.Rows.Count - 1];
                double h;
                if (TryParseDouble(CellText(last.Cells["Height"]), out h)) { lastHeight = h + 6.0; }
                double w;
                // Example: a top width of 3 gives round(2.55, 2) = 2.55. A top width of 0.5 gives
                // 0.425, rounded to 0.43, then raised to the 0.5 floor.
                if (TryParseDouble(CellText(last.Cells["Width"]), out w)) { lastWidth = Math.Max(0.5, Math.Round(w * 0.85, 2)); }
            }
            suppressEvents = true;
            try
            {
                // The new level has a ring beam, no other bracing, connection height "0", no hip
                // bracing and section overrides 0.
                int row = gridMain.Rows.Add(gridMain.Rows.Count + 1, Fmt(lastHeight), Fmt(lastWidth),
                    true, false, false, false, false, "0", "", "", "", "", "", "", "", false);
                foreach (string col in new[] { "SecChord", "SecBracing", "SecRing", "SecCross", "SecDiamond", "SecPlus", "SecTriangle" })
                {
                    SetSectionCell(gridMain.Rows[row].Cells[col], 0, false);
                }
                // Adds the matching triangle and segment rows and renumbers the Index column while
                // events are still suppressed.
                SyncDependentGrids();
            }
            finally { suppressEvents = false; }
            // The preview is scheduled only after suppressEvents is cleared.
            SchedulePreview();
        }

        private void AddAdditionalRow(int level, double relative)
        {
            // The level is written as the 1-based LevelIndex value given. The new row has a ring
            // beam only, and its section cells are set to 0.
            int row = AddFilledRow(gridAdditional, level, Fmt(relative), true, false, false, false, "", "", "", "");
            foreach (string col in new[] { "SecRing", "SecCross", "SecDiamond", "SecPlus" })
            {
                SetSectionCell(gridAdditional.Rows[row].Cells[col], 0, false);
            }
            SchedulePreview();
        }

        private void RemoveSelectedRows(DataGridView grid, int minRows)
        {
            // Only the first selected row is removed, and nothing happens once the grid is down to
            // minRows rows.
            if (grid.SelectedRows.Count == 0 || grid.Rows.Count <= minRows) { return; }
            int idx = grid.SelectedRows[0].Index;
            suppressEvents = true;
            try
            {
                grid.Rows.RemoveAt(idx);
                // After removing a main level, the additional rows' LevelIndex values are shifted.
                // For example, with 4 levels and level 2 removed, rows on level 4 become 3 and
                // rows on level 2 keep 2. With the top level 4 removed, its rows become min(4, 3)
                // = 3. Unparsable indices are left as they are.
                if (ReferenceEquals(grid, gridMain))
                {
                    SyncDependentGrids();
                    foreach (DataGridViewRow row in gridAdditional.Rows)
                    {
                        int lvl;
                        if (!TryParseInt(CellText(row.Cells["LevelIndex"]), out lvl)) { continue; }
                        if (lvl - 1 == idx) { row.Cells["LevelIndex"].Value = Math.Max(1, Math.Min(lvl, gridMain.Rows.Count)); }
                        else if (lvl - 1 > idx) { row.Cells["LevelIndex"].Value = lvl - 1; }
                    }
                }
            }
            finally { suppressEvents = false; }
            SchedulePreview();
        }

        /// <summary>Keeps the triangle and segment grids aligned with the
        /// main level rows (preserving existing triangle texts).</summary>
        private void SyncDependentGrids()
        {
            int n = gridMain.Rows.Count;
            // Triangle rows are padded or trimmed only at the end, so existing texts stay at their
            // row index.
            while (gridTriangles.Rows.Count < n) { gridTriangles.Rows.Add(string.Empty, string.Empty); }
            while (gridTriangles.Rows.Count > n) { gridTriangles.Rows.RemoveAt(gridTriangles.Rows.Count - 1); }

            int segs = Math.Max(0, n - 1);
            DataGridViewComboBoxColumn bracing = (DataGridViewComboBoxColumn)gridSegments.Columns["Bracing"];
            // New segment rows get the same defaults WriteParameters uses: 1 subdivision, first
            // bracing item, 0 redundant levels, no diagonal.
            while (gridSegments.Rows.Count < segs) { gridSegments.Rows.Add(string.Empty, 1, bracing.Items[0], 0, false); }
            while (gridSegments.Rows.Count > segs) { gridSegments.Rows.RemoveAt(gridSegments.Rows.Count - 1); }

            for (int i = 0; i < gridMain.Rows.Count; i++)
            {
                gridMain.Rows[i].Cells["Index"].Value = i + 1;
            }
            RelabelDependentGrids();
        }

        private void RelabelDependentGrids()
        {
            // The previous flag value is saved and restored, so calls from WriteParameters or
            // SyncDependentGrids leave their suppression in place.
            bool old = suppressEvents;
            suppressEvents = true;
            try
            {
                for (int i = 0; i < gridTriangles.Rows.Count && i < gridMain.Rows.Count; i++)
                {
                    gridTriangles.Rows[i].Cells["Level"].Value = Strings.Format("Lbl_LevelRow", i + 1, CellText(gridMain.Rows[i].Cells["Height"]));
                }
                for (int i = 0; i < gridSegments.Rows.Count && i + 1 < gridMain.Rows.Count; i++)
                {
                    // Segment i is labelled with the heights of levels i and i+1; for example,
                    // segment 1 spans the first two level heights.
                    gridSegments.Rows[i].Cells["Segment"].Value = Strings.Format("Lbl_SegmentRow", i + 1, CellText(gridMain.Rows[i].Cells["Height"]), CellText(gridMain.Rows[i + 1].Cells["Height"]));
                }
            }
            finally { suppressEvents = old; }
        }

        private bool SectionExistsSafe(int number)
        {
            // Pending section ids are looked up locally instead of through the API.
            if (IsPendingId(number))
            {
                return FindPending(number) != null;
            }
            try { return api.SectionExists(number); }
            catch (Exception) { return true; }
        }

        private void RefreshPreview()
        {
            // Stopping previewTimer first cancels any pending tick before this refresh runs.
            previewTimer.Stop();
            ReadResult read = ReadParameters();
            errorProvider.Clear();
            lstIssues.Items.Clear();
            currentGeometry = null;
            currentValidation = null;

            // Parse errors end the refresh early: the validator is not run, Generate is disabled
            // and the preview pane is cleared.
            if (read.ParseErrors.Count > 0)
            {
                foreach (string message in read.ParseErrors)
                {
                    AddIssueItem(IssueSeverity.Error, message, null);
                }
                lblSummary.Text = Strings.Get("Summary_Invalid");
                btnGenerate.Enabled = false;
                UpdatePreviewPane(null, null);
                return;
            }

            TowerGeometry geometry;
            // SectionExistsSafe is passed as the existence check, and geometry comes back as an
            // out value that may be null.
            ValidationResult result = TowerValidator.Validate(read.Parameters, SectionExistsSafe, out geometry);
            currentValidation = result;
            foreach (ValidationIssue issue in result.Issues)
            {
                AddIssueItem(issue.Severity, issue.Format(Strings.LookupValidation), issue);
                MarkIssue(issue, read);
            }
            if (result.Issues.Count == 0)
            {
                // With no issues, a single "no problems" row is added; its severity is ignored
                // because the text is null.
                AddIssueItem(IssueSeverity.Warning, null, null);
            }
            if (geometry != null)
            {
                currentGeometry = geometry;
                // SummaryText reads b[5] - b[2] as the height and b[3] - b[0] as the width.
                double[] b = geometry.GetBounds();
                lblSummary.Text = SummaryText(geometry, read.Parameters, b);
                tips.SetToolTip(lblSummary, BuildKindBreakdown(geometry));
            }
            else
            {
                lblSummary.Text = Strings.Get("Summary_Invalid");
            }
            UpdatePreviewPane(geometry, read.Parameters);
            // Generate depends only on the busy flag and whether geometry was built, not on how
            // many issues were listed.
            btnGenerate.Enabled = !busy && geometry != null;
        }

        private static string BuildKindBreakdown(TowerGeometry g)
        {
            List<string> lines = new List<string>();
            // Kinds with a count of zero or less are left out; each label uses the resource key
            // "Kind_" plus the enum name.
            foreach (KeyValuePair<MemberKind, int> kv in g.CountByKind())
            {
                if (kv.Value <= 0) { continue; }
                lines.Add(Strings.Get("Kind_" + kv.Key.ToString()) + ": " + kv.Value.ToString());
            }
            return string.Join(Environment.NewLine, lines);
        }

        private void AddIssueItem(IssueSeverity severity, string text, ValidationIssue issue)
        {
            // A null text marks the "no problems" row, which gets no image and no Tag.
            if (text == null)
            {
                ListViewItem info = new ListViewItem(Strings.Get("Msg_NoProblems"));
                lstIssues.Items.Add(info);
                return;
            }
            ListViewItem item = new ListViewItem(text);
            item.ImageKey = severity == IssueSeverity.Error ? "Error" : "Warning";
            item.Tag = issue;
            lstIssues.Items.Add(item);
        }

        internal static string SummaryText(TowerGeometry geometry, TowerParameters p, double[] b)
        {
            // Numbers here use the current culture for display, unlike Fmt, which writes grid
            // values in invariant form.
            string h = (b[5] - b[2]).ToString("0.###", CultureInfo.CurrentCulture);
            if (p != null && p.TowerType == TowerType.Monopole && p.Monopole != null)
            {
                return Strings.Format("Summary_Monopole", geometry.EstimateJointCount(), geometry.EffectiveMemberCount, h, p.Monopole.BaseDiameter.ToString("0.###", CultureInfo.CurrentCulture));
            }
            if (p != null && p.TowerType == TowerType.Guyed && p.Guyed != null)
            {
                // The guyed summary shows the largest anchor radius among non-null guy levels, or
                // 0 when there are none; for example, radii of 20 and 35 show 35.
                double maxAnchor = (p.Guyed.Levels ?? new List<GuyLevel>()).Where(l => l != null).Select(l => l.AnchorRadius).DefaultIfEmpty(0.0).Max();
                return Strings.Format("Summary_Guyed", geometry.EstimateJointCount(), geometry.EffectiveMemberCount, h, p.Guyed.Width.ToString("0.###", CultureInfo.CurrentCulture), maxAnchor.ToString("0.###", CultureInfo.CurrentCulture));
            }
            string w = (b[3] - b[0]).ToString("0.###", CultureInfo.CurrentCulture);
            return Strings.Format("Summary", geometry.EstimateJointCount(), geometry.EffectiveMemberCount, h, w);
        }

        /// <summary>
        /// Routes an issue to a grid cell when it can, otherwise to a general control, appending to
        /// any existing error text so several issues on one cell all show.
        /// </summary>
        private void MarkIssue(ValidationIssue issue, ReadResult read)
        {
            string text = issue.Format(Strings.LookupValidation);
            DataGridView grid = null;
            int row = issue.Row;
            switch (issue.Area)
            {
                case IssueArea.MainLevels: grid = gridMain; break;
                case IssueArea.Segments: grid = gridSegments; break;
                case IssueArea.Triangles: grid = gridTriangles; break;
                case IssueArea.Guyed: grid = gridGuy; break;
                case IssueArea.Monopole:
                    // Monopole fields whose names start with "Plat" belong to the platform grid;
                    // all others go to the monopole segment grid.
                    grid = (issue.Field != null && issue.Field.StartsWith("Plat", StringComparison.Ordinal)) ? gridPlat : gridMonoSeg;
                    break;
                case IssueArea.AdditionalLevels:
                    grid = gridAdditional;
                    // The validator counts additional levels in level-grouped order, so its row is
                    // translated through AdditionalRowMap, giving -1 when it falls outside the
                    // map.
                    row = (row >= 0 && row < read.AdditionalRowMap.Count) ? read.AdditionalRowMap[row] : -1;
                    break;
            }
            if (grid != null && row >= 0 && row < grid.Rows.Count)
            {
                // Uses the issue's field as the column when the grid has it, else column 1, or
                // column 0 for a single-column grid.
                string column = issue.Field != null && grid.Columns.Contains(issue.Field) ? issue.Field : grid.Columns[grid.Columns.Count > 1 ? 1 : 0].Name;
                DataGridViewCell cell = grid.Rows[row].Cells[column];
                cell.ErrorText = string.IsNullOrEmpty(cell.ErrorText) ? text : cell.ErrorText + Environment.NewLine + text;
                return;
            }
            // Reached only when no grid cell was marked. The section name textbox is preferred
            // over the up-down when that textbox exists.
            if (issue.Area == IssueArea.General && issue.Field != null)
            {
                Control target = null;
                switch (issue.Field)
                {
                    case "SectionMainChord": target = txtChordName ?? (Control)nudChord; break;
                    case "SectionBracing": target = txtBracingName ?? (Control)nudBracing; break;
                    case "SectionHorizontal": target = txtHorizontalName ?? (Control)nudHorizontal; break;
                    case "SectionAdditional": target = txtAdditionalName ?? (Control)nudAdditional; break;
                }
                if (target != null) { errorProvider.SetError(target, text); }
            }
        }
    }
}
