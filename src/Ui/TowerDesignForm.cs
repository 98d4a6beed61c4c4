/*
 * A modal WinForms window that reads and edits a tower's steel-design settings in session.Params
 * and runs the design, connection-tag, optimisation and one-click steps through the engine
 * classes. Each tab copies its controls into session.Params (ReadDesign, ReadSect, ReadConn)
 * before calling the engine, so every run sees the values on screen. Write and apply buttons are
 * enabled only from a stored preview (session.LastConn, LastPreview, LastOnePlan), and any edit
 * that could change that preview clears it and disables the button. Design results go through
 * ShowReport into session.LastReport, which then feeds the CSV export and the HTML reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// Steel design window. Visible, editable, previewed like the loads tab - and
    /// deliberately separated from it: reading loads touches nothing, running the
    /// design only fills a table, and writing code results is a second explicit act.
    /// </summary>
    public sealed class TowerDesignForm : Form
    {
        /// <summary>
        /// Shared with the caller and kept after the form closes: it holds the parameters and every
        /// last result and preview that the buttons depend on.
        /// </summary>
        private readonly TowerDesignSession session;
        private readonly DataGridView gGroups, gMembers, gConn, gSect, gOpt;
        private readonly TextBox txtDesign, txtConn, txtOpt;
        private readonly CheckBox chkAnalyse, chkSame, chkWeb;
        private readonly NumericUpDown numTarget, numLoops, numSlC, numSlT;
        private readonly Button btnConnWrite, btnApply, btnCsv;
        private readonly Button btnOneRun, btnRepAr, btnRepRu;
        private readonly ComboBox cmbCode;
        private readonly TextBox txtOne;
        private readonly NumericUpDown numDensity, numLibMax;
        private readonly ComboBox cmbLib, cmbLibType;
        private readonly TabControl tabsRef;
        private readonly TabPage tabOne;

        /// <summary>
        /// Builds the window as four tabs plus a close row and wires every handler inline; nothing
        /// runs against the model until a button is pressed.
        /// </summary>
        public TowerDesignForm(TowerDesignSession session)
        {
            this.session = session;
            // Controls are initialised from these parameters and written back to the same object
            // by the Read methods.
            var p = session.Params;
            Text = Strings.Get("Des_Title");
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1040, 700);
            MinimizeBox = false;
            ShowInTaskbar = false;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var info = new Label
            {
                Text = Strings.Format("Des_Header", session.TowerId) + Environment.NewLine + Strings.Get("Des_AmsOnly"),
                AutoSize = true,
                MaximumSize = new Size(1000, 0)
            };
            layout.Controls.Add(info);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(tabs);

            // Design
            chkAnalyse = new CheckBox { Text = Strings.Get("Des_AnalyseFirst"), Checked = p.AnalyseFirst && session.AnalysisAvailable, Enabled = session.AnalysisAvailable, AutoSize = true };
            // Num clamps the stored slenderness references into 1..1000 and shows them as whole
            // numbers.
            numSlC = Num(p.SlenderCompression, 1, 1000, 0);
            numSlT = Num(p.SlenderTension, 1, 1000, 0);
            var btnRun = new Button { Text = Strings.Get("Des_Run"), Width = 150, Height = 28 };
            btnCsv = new Button { Text = Strings.Get("Forces_ExportCsv"), Width = 140, Height = 28, Enabled = false };
            var designTop = Flow(chkAnalyse, btnRun, btnCsv,
                new Label { Text = Strings.Get("Des_SlenderRef"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) },
                numSlC, numSlT);
            // The text box under each tab's buttons starts as help text and is later replaced with
            // run summaries.
            txtDesign = Box(Strings.Get("Des_RunHint") + Environment.NewLine + Strings.Get("Des_SlenderHelp"));
            gGroups = Grid(true, "Col_Group", "Des_ColCategory", "Col_Count", "Des_ColSections",
                "Des_ColRatio", "Des_ColFailed", "Des_ColCheck", "Des_ColCombo");
            gMembers = Grid(true, "Des_ColFrame", "Col_Group", "Des_ColSection", "Des_ColRatio", "Des_ColStatus",
                "Des_ColCheck", "Des_ColCombo", "Des_ColNotes");
            var designSplit = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 160
            };
            designSplit.Panel1.Controls.Add(gGroups);
            designSplit.Panel2.Controls.Add(gMembers);
            tabs.TabPages.Add(Page("Des_TabDesign", designTop, txtDesign, designSplit));

            // Run reads only the design controls; the CSV button stays disabled until ShowReport
            // gets a report that ran and has rows.
            btnRun.Click += delegate { Run(); };
            btnCsv.Click += delegate
            {
                // Exports the last report held by the session, not what the grids show.
                if (session.LastReport == null) return;
                // The UTF8Encoding(true) argument writes a byte order mark at the start of the
                // file.
                using (var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "tower_design.csv" })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        System.IO.File.WriteAllText(dlg.FileName, TowerDesign.ToCsv(session.LastReport),
                            new System.Text.UTF8Encoding(true));
            };

            // Connections
            gConn = Grid(false);
            gConn.Columns.Add(new DataGridViewTextBoxColumn { Name = "c", HeaderText = Strings.Get("Des_ColCategory"), ReadOnly = true });
            gConn.Columns.Add(new DataGridViewCheckBoxColumn { Name = "on", HeaderText = Strings.Get("Des_ColWrite") });
            // Type and leg columns offer only the fixed Types and Legs lists.
            gConn.Columns.Add(Combo("type", "Des_ColType", Types));
            gConn.Columns.Add(Combo("leg", "Des_ColConnLeg", Legs));
            foreach (string k in new[] { "Des_ColHoles", "Des_ColHoleDia", "Des_ColLength" })
                gConn.Columns.Add(k, Strings.Get(k));
            gConn.Columns.Add(Combo("aleg", "Des_ColAngleLeg", Legs));
            foreach (string k in new[] { "Des_ColSpacing", "Des_ColGap" })
                gConn.Columns.Add(k, Strings.Get(k));
            // One row per connection rule in list order; ReadConn later relies on this order to
            // map rows back to rules.
            foreach (var r in p.Connections)
            {
                // Pick maps a stored type or leg to the exact item in the list, ignoring case, so
                // the combo cell holds a value it can show.
                gConn.Rows.Add(Strings.Get("Des_Cat" + r.Category), r.Enabled, Pick(Types, r.Type), Pick(Legs, r.Leg),
                    r.Holes.ToString(CultureInfo.CurrentCulture), FormatNumber(r.HoleDiaMm), FormatNumber(r.LengthMm),
                    Pick(Legs, r.AngleLeg), FormatNumber(r.SpacingMm), FormatNumber(r.GapMm));
            }
            // Previewing needs tag support in the session; writing additionally needs a preview
            // with something to do.
            var btnConnPreview = new Button { Text = Strings.Get("Loads_Preview"), Width = 130, Height = 28, Enabled = session.TagsAvailable };
            btnConnWrite = new Button { Text = Strings.Get("Des_ConnWrite"), Width = 170, Height = 28, Enabled = false };
            txtConn = Box(Strings.Get("Des_ConnHelp"));
            tabs.TabPages.Add(Page("Des_TabConn", Flow(btnConnPreview, btnConnWrite), txtConn, gConn));
            // Any edit drops the stored connection preview, so Write can only act on a preview
            // that matches the grid.
            gConn.CellValueChanged += delegate { btnConnWrite.Enabled = false; session.LastConn = null; };
            btnConnPreview.Click += delegate
            {
                // The grid is copied into session.Params before previewing, so the preview reflects the
                // values on screen. A bad number stops here and leaves the last preview in place.
                if (!ReadConn()) return;
                session.LastConn = TowerDesign.PreviewConnections(session.Api, session.TowerId, session.Params);
                txtConn.Text = TowerForm.ConnPreviewText(session.LastConn);
                // Write is enabled only when the preview found the tower and at least one tag to
                // set or remove; for example Set 0 and Removed 0 leaves it disabled.
                btnConnWrite.Enabled = !session.LastConn.Unavailable && !session.LastConn.NoTower
                                    && session.LastConn.Set + session.LastConn.Removed > 0;
            };
            btnConnWrite.Click += delegate
            {
                // Writes the stored preview as it stands; the grid is not re-read here.
                if (session.LastConn == null) return;
                var r = TowerDesign.WriteConnections(session.Api, session.LastConn);
                session.Api.Log("Tower: connection tags set " + r.Set + " removed " + r.Removed
                          + (r.Error == null ? "" : " error " + r.Error), r.Error == null ? LogLevel.Message : LogLevel.Error);
                txtConn.Text = TowerForm.ConnResultText(r) + Environment.NewLine + Strings.Get("Des_RerunAfter");
                // After tags change, both previews are cleared and Apply disabled, so a new
                // optimisation preview is needed before applying.
                btnConnWrite.Enabled = false; session.LastConn = null; session.LastPreview = null; btnApply.Enabled = false;
            };

            // Optimisation
            gSect = Grid(false);
            gSect.Columns.Add(new DataGridViewTextBoxColumn { Name = "c", HeaderText = Strings.Get("Des_ColCategory"), ReadOnly = true });
            gSect.Columns.Add(new DataGridViewCheckBoxColumn { Name = "opt", HeaderText = Strings.Get("Des_ColOptimize") });
            foreach (string k in new[] { "Des_ColFamilies", "Des_ColList", "Des_ColMinT", "Des_ColMaxD", "Des_ColLibType" })
                gSect.Columns.Add(k, Strings.Get(k));
            foreach (var k in p.Sections)
            {
                gSect.Rows.Add(Strings.Get("Des_Cat" + k.Category), k.Optimize, k.Families, k.CustomList,
                    FormatNumber(k.MinThicknessMm), FormatNumber(k.MaxDepthMm), k.LibraryType ?? "");
            }
            // Target ratio is clamped into 0.1..2 with two decimals and steps of 0.05; a stored
            // 2.5 shows as 2.00.
            numTarget = Num(p.TargetRatio, 0.1m, 2, 2);
            // Loop count is clamped into 1..10.
            numLoops = Num(p.MaxLoops, 1, 10, 0);
            chkSame = new CheckBox { Text = Strings.Get("Des_SameGroup"), Checked = p.SameSectionPerGroup, AutoSize = true };
            chkWeb = new CheckBox { Text = Strings.Get("Des_WebChord"), Checked = p.WebNotLargerThanChord, AutoSize = true };
            var btnPreview = new Button { Text = Strings.Get("Loads_Preview"), Width = 130, Height = 28 };
            btnApply = new Button { Text = Strings.Get("Des_Apply"), Width = 150, Height = 28, Enabled = false,
                Font = new Font(Font, FontStyle.Bold) };
            var btnLoop = new Button { Text = Strings.Get("Des_LoopRun"), Width = 190, Height = 28 };
            // Read-only result grid listing frames whose section would change or that fall outside
            // the rules.
            gOpt = Grid(true, "Des_ColFrame", "Col_Group", "Des_ColOld", "Des_ColNew",
                "Des_ColOldRatio", "Des_ColNewRatio", "Des_ColNotes");
            txtOpt = Box(Strings.Get("Des_OptHelp") + Environment.NewLine
                         + Strings.Get(session.FilterAvailable ? "Des_OptFiltered" : "Des_OptWholeModel"));
            var optTop = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
            optTop.Controls.Add(Flow(new Label { Text = Strings.Get("Des_Target"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) },
                numTarget, chkSame, chkWeb,
                new Label { Text = Strings.Get("Des_MaxLoops"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) }, numLoops));
            // Buttons go on a second row beneath the options.
            optTop.Controls.Add(Flow(btnPreview, btnApply, btnLoop));
            var optSplit = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 170
            };
            optSplit.Panel1.Controls.Add(gSect);
            optSplit.Panel2.Controls.Add(gOpt);
            tabs.TabPages.Add(Page("Des_TabOpt", optTop, txtOpt, optSplit));

            // Editing the section rules, the target ratio or the group/web options makes the last
            // optimisation preview stale, so Apply is disabled until a new preview is made.
            EventHandler stale = delegate { btnApply.Enabled = false; session.LastPreview = null; };
            // The grid event has a different signature, so it forwards to the shared handler.
            gSect.CellValueChanged += delegate { stale(this, EventArgs.Empty); };
            numTarget.ValueChanged += stale; chkSame.CheckedChanged += stale; chkWeb.CheckedChanged += stale;
            btnPreview.Click += delegate
            {
                // A bad number in the section grid stops the preview and leaves the previous
                // outcome shown.
                if (!ReadSect()) return;
                // Show stores this outcome as the preview only if it qualifies for applying.
                Show(TowerDesign.Optimize(session.Api, session.TowerId, session.Params, false));
            };
            btnApply.Click += delegate
            {
                // Apply re-reads the grid and runs Optimize again with applying switched on; the
                // stored preview only gates the button and supplies the change count for the
                // confirmation.
                if (session.LastPreview == null || !ReadSect()) return;
                if (MessageBox.Show(this, Strings.Format("Des_ApplyConfirm", session.LastPreview.ChangeCount),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The outcome's Applied, ChangeCount, UndoRecorded and Error are logged, with the
                // log level chosen by whether Error is set.
                var r = TowerDesign.Optimize(session.Api, session.TowerId, session.Params, true);
                session.Api.Log("Tower: optimise applied=" + r.Applied + " changes " + r.ChangeCount
                          + " undo " + r.UndoRecorded + (r.Error == null ? "" : " error " + r.Error),
                    r.Error == null ? LogLevel.Message : LogLevel.Error);
                // Show sees Applied set and therefore leaves Apply disabled; the next lines also
                // clear the preview explicitly.
                Show(r);
                btnApply.Enabled = false; session.LastPreview = null;
                txtOpt.AppendText(Environment.NewLine + Strings.Get("Des_RerunAfter"));
            };
            btnLoop.Click += delegate
            {
                // The loop uses both the section rules and the design settings, so both are copied
                // in first.
                if (!ReadSect() || !ReadDesign()) return;
                if (MessageBox.Show(this, Strings.Format("Des_LoopConfirm", session.Params.MaxLoops),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The cursor is restored in finally even if the loop throws.
                var prev = Cursor; Cursor = Cursors.WaitCursor;
                try
                {
                    var r = TowerDesign.Loop(session.Api, session.TowerId, session.Params);
                    session.Api.Log("Tower: design loop " + r.End + " passes " + r.Steps.Count, LogLevel.Message);
                    // The last pass's design report replaces the design tab's tables and becomes
                    // the session's current report.
                    if (r.Last != null) ShowReport(r.Last);
                    txtOpt.Text = TowerForm.LoopText(r);
                    // The loop changes sections, so any optimisation preview made before it is
                    // dropped.
                    btnApply.Enabled = false; session.LastPreview = null;
                }
                finally { Cursor = prev; }
            };

            tabsRef = tabs;

            // One click
            cmbCode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            // Offers the code choices; if the session's wanted code is not among them the
            // selection falls back to Sp16.
            cmbCode.Items.AddRange(TowerDesignCode.Choices);
            cmbCode.SelectedItem = TowerDesignCode.Choices.Contains(session.WantedCode) ? session.WantedCode : TowerDesignCode.Sp16;
            var btnOnePrev = new Button { Text = Strings.Get("Loads_Preview"), Width = 130, Height = 28 };
            btnOneRun = new Button { Text = Strings.Get("One_Run"), Width = 190, Height = 28, Enabled = false,
                Font = new Font(Font, FontStyle.Bold) };
            // Report buttons start enabled only when the session already holds a design report
            // from an earlier opening.
            btnRepAr = new Button { Text = Strings.Get("One_ReportAr"), Width = 150, Height = 28, Enabled = session.LastReport != null };
            btnRepRu = new Button { Text = Strings.Get("One_ReportRu"), Width = 150, Height = 28, Enabled = session.LastReport != null };
            // Density comes from TowerOneClick.Density and is clamped into 1000..20000.
            numDensity = Num(TowerOneClick.Density(session.Params), 1000, 20000, 0);
            var oneTop = Flow(
                new Label { Text = Strings.Get("One_Code"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) },
                cmbCode, btnOnePrev, btnOneRun, btnRepAr, btnRepRu,
                new Label { Text = Strings.Get("One_Density"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) },
                numDensity);
            cmbLib = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
            cmbLibType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
            // Clamped into 1 and TowerSectionLibrary.MaxMaxPerGroup.
            numLibMax = Num(TowerSectionLibrary.MaxPerGroup(session.Params), 1, TowerSectionLibrary.MaxMaxPerGroup, 0);
            // Item 0 means no library; real libraries start at index 1, which is why several
            // checks below test SelectedIndex > 0.
            cmbLib.Items.Add(Strings.Get("One_LibNone"));
            bool libAvailable = TowerSectionLibrary.Available(session.Api);
            // Library names are listed only when the API reports the library available; otherwise
            // the box keeps the single no-library item.
            if (libAvailable) foreach (var n in TowerSectionLibrary.Names(session.Api)) cmbLib.Items.Add(n);
            // The stored library name is reselected when present; a missing name or a match on
            // item 0 falls back to no library.
            int li = cmbLib.Items.IndexOf(session.Params.LibraryName ?? "");
            cmbLib.SelectedIndex = li > 0 ? li : 0;
            // Disabled when there is nothing to choose besides no library.
            cmbLib.Enabled = libAvailable && cmbLib.Items.Count > 1;
            FillLibTypes();
            // Any library choice invalidates the one-click plan because the plan is built from
            // these settings.
            cmbLib.SelectedIndexChanged += delegate { FillLibTypes(); btnOneRun.Enabled = false; session.LastOnePlan = null; };
            cmbLibType.SelectedIndexChanged += delegate { btnOneRun.Enabled = false; session.LastOnePlan = null; };
            numLibMax.ValueChanged += delegate { btnOneRun.Enabled = false; session.LastOnePlan = null; };
            var libTop = Flow(
                new Label { Text = Strings.Get("One_Lib"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) },
                cmbLib,
                new Label { Text = Strings.Get("One_LibType"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) },
                cmbLibType,
                new Label { Text = Strings.Get("One_LibMax"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) },
                numLibMax,
                new Label { Text = Strings.Get(libAvailable ? "One_LibHint" : "One_LibApiMissing"), AutoSize = true, Margin = new Padding(12, 6, 3, 3) });
            var oneTopPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
            oneTopPanel.Controls.Add(oneTop);
            oneTopPanel.Controls.Add(libTop);
            txtOne = Box(Strings.Get("One_Help"));
            // Taller box because the plan and run texts are longer than the other summaries.
            txtOne.Height = 300;
            tabOne = Page("One_Tab", oneTopPanel,
                new Label { Text = Strings.Get("One_MaxLoopsHint"), AutoSize = true }, txtOne);
            tabs.TabPages.Add(tabOne);
            cmbCode.SelectedIndexChanged += delegate
            {
                // Changing the code drops the plan and records the new choice in the session
                // straight away.
                btnOneRun.Enabled = false; session.LastOnePlan = null;
                session.WantedCode = (string)cmbCode.SelectedItem;
            };
            btnOnePrev.Click += delegate
            {
                if (!ReadSect() || !ReadDesign()) return;
                session.WantedCode = (string)cmbCode.SelectedItem;
                // The plan is built from the parameters just read and the chosen code; Run is
                // enabled only if the plan reports Ready.
                session.LastOnePlan = TowerOneClick.Plan(session.Api, session.TowerId, session.Params, session.WantedCode);
                txtOne.Text = TowerForm.OneClickPlanText(session.LastOnePlan);
                btnOneRun.Enabled = session.LastOnePlan.Ready;
            };
            btnOneRun.Click += delegate
            {
                // Needs a plan from the preview; the run itself calls TowerOneClick.Run with the
                // current parameters and code, and the plan supplies the loop count shown in the
                // confirmation.
                if (session.LastOnePlan == null || !ReadSect() || !ReadDesign()) return;
                if (MessageBox.Show(this, Strings.Format("One_Confirm", session.LastOnePlan.MaxLoops),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var prev = Cursor; Cursor = Cursors.WaitCursor;
                try
                {
                    var r = TowerOneClick.Run(session.Api, session.TowerId, session.Params, session.WantedCode);
                    // Kept in the session so ReportInput can include the one-click result in
                    // reports.
                    session.LastOneClick = r;
                    // Logs the outcome, the code used, any fallback message key, pass count and
                    // insufficient-member count; unstable runs are logged at error level.
                    session.Api.Log("Tower: one click " + r.End + " code " + r.CodeUsed
                              + (r.Code != null && r.Code.Fallback ? " (fallback " + r.Code.MessageKey + ")" : "")
                              + " passes " + (r.Loop == null ? 0 : r.Loop.Steps.Count)
                              + " insufficient " + r.Insufficient.Count,
                        r.Stable ? LogLevel.Message : LogLevel.Error);
                    if (r.Loop != null && r.Loop.Last != null) ShowReport(r.Loop.Last);
                    txtOne.Text = TowerForm.OneClickText(r);
                    // After a run both the one-click plan and the optimisation preview are stale.
                    btnOneRun.Enabled = false; session.LastOnePlan = null;
                    btnApply.Enabled = false; session.LastPreview = null;
                }
                finally { Cursor = prev; }
            };
            btnRepAr.Click += delegate { SaveReport(AmsLanguage.Arabic); };
            btnRepRu.Click += delegate { SaveReport(AmsLanguage.Russian); };
            // Opens straight on the one-click tab when the session asks for it.
            if (session.StartOneClick) tabs.SelectedTab = tabOne;

            // Right-to-left flow places the close button at the right edge.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = Strings.Get("Btn_Close"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            bottom.Controls.Add(btnClose);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(bottom);
            // Escape triggers the close button, which closes with DialogResult.Cancel.
            CancelButton = btnClose;
            Controls.Add(layout);

            // Copies all tabs back into session.Params on close so edits persist even without a
            // run; a bad number stops ReadSect or ReadConn at that row and the return value is not
            // checked here.
            FormClosing += delegate { ReadDesign(); ReadSect(); ReadConn(); };
        }

        /// <summary>
        /// Runs the steel design with the analyse-first box as shown, then logs and displays the
        /// report; the log is at error level when the report lists errors.
        /// </summary>
        private void Run()
        {
            // ReadDesign copies the slenderness references, density and library settings, so later
            // reports and runs see them.
            if (!ReadDesign()) return;
            // Wait cursor for the duration of the run, restored in finally.
            var prev = Cursor; Cursor = Cursors.WaitCursor;
            try
            {
                var r = TowerDesign.Run(session.Api, session.TowerId, chkAnalyse.Checked);
                session.Api.Log("Tower: steel design ran=" + r.Ran + " checked " + r.Checked + " failed " + r.Failed
                          + " " + r.Message, r.Errors.Count == 0 ? LogLevel.Message : LogLevel.Error);
                ShowReport(r);
            }
            finally { Cursor = prev; }
        }

        /// <summary>What the reports read from.</summary>
        public static TowerReportInput ReportInput(TowerDesignSession session)
        {
            // Gathers everything the HTML reports read from the session; a null tower id becomes
            // an empty string both here and for the cable lookup, and When is local time.
            return new TowerReportInput
            {
                Design = session.LastReport,
                Loads = session.LoadPlan,
                OneClick = session.LastOneClick,
                TowerId = session.TowerId ?? "",
                Version = "1.11.0",
                When = DateTime.Now,
                Cables = TowerMastCables.LastFor(session.TowerId ?? ""),
            };
        }

        /// <summary>
        /// Saves an HTML report in the given language; it needs a design report in the session and
        /// does nothing without one.
        /// </summary>
        private void SaveReport(AmsLanguage lang)
        {
            if (session.LastReport == null) return;
            using (var dlg = new SaveFileDialog { Filter = "HTML (*.html)|*.html",
                FileName = "tower_report_" + TowerReport.LangCode(lang) + ".html" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Written with a UTF-8 byte order mark, like the CSV export.
                System.IO.File.WriteAllText(dlg.FileName, TowerReport.Html(ReportInput(session), lang),
                    new System.Text.UTF8Encoding(true));
                session.Api.Log("Tower: report " + TowerReport.LangCode(lang) + " saved to " + dlg.FileName, LogLevel.Message);
            }
        }

        /// <summary>
        /// Makes r the session's current report and refills the design tab's summary and both grids
        /// from it.
        /// </summary>
        private void ShowReport(TowerDesignReport r)
        {
            session.LastReport = r;
            // The null check covers a call made before the one-click tab's buttons have been
            // created.
            if (btnRepAr != null) { btnRepAr.Enabled = true; btnRepRu.Enabled = true; }
            txtDesign.Text = TowerForm.DesignSummary(r) + Environment.NewLine
                             + Strings.Format("Des_SlenderRefNow", FormatNumber(session.Params.SlenderCompression), FormatNumber(session.Params.SlenderTension));
            gGroups.Rows.Clear(); gMembers.Rows.Clear();
            // CSV export is offered only for a report that ran and produced member rows.
            btnCsv.Enabled = r.Ran && r.Rows.Count > 0;
            var ci = CultureInfo.CurrentCulture;
            foreach (var g in r.Groups)
            {
                int i = gGroups.Rows.Add(g.Group, Strings.Get("Des_Cat" + g.Category), g.Count.ToString(ci),
                    g.Sections, FormatRatio(g.MaxRatio), g.Failed.ToString(ci), g.WorstCheck, g.WorstCombo);
                // Red marks a group with failed members; yellow marks one with no failures but
                // slender members.
                if (g.Failed > 0) gGroups.Rows[i].DefaultCellStyle.BackColor = Color.MistyRose;
                else if (g.Slender > 0) gGroups.Rows[i].DefaultCellStyle.BackColor = Color.LightYellow;
            }
            // Members are listed by ratio, highest first, with NaN ranked as -1 so undesigned rows
            // sink to the bottom; ratios 1.2, NaN, 0.8 list as 1.2, 0.8, then NaN.
            foreach (var m in r.Rows.OrderByDescending(y => double.IsNaN(y.Ratio) ? -1 : y.Ratio))
            {
                int i = gMembers.Rows.Add(m.Frame.ToString(ci), m.Group, m.Section, FormatRatio(m.Ratio),
                    m.Status, m.Check, string.IsNullOrEmpty(m.GovCombo) ? m.Combo : m.GovCombo, m.Notes);
                // Red only for members that were designed and did not pass; otherwise slender
                // members are yellow.
                bool over = TowerDesign.IsDesigned(m) && !m.Passed;
                if (over) gMembers.Rows[i].DefaultCellStyle.BackColor = Color.MistyRose;
                else if (m.Slenderness) gMembers.Rows[i].DefaultCellStyle.BackColor = Color.LightYellow;
            }
        }

        /// <summary>
        /// Displays an optimisation outcome and decides whether it can become the preview that
        /// Apply acts on.
        /// </summary>
        private void Show(TowerOptimizeOutcome o)
        {
            txtOpt.Text = TowerForm.OptimizeText(o);
            gOpt.Rows.Clear();
            var ci = CultureInfo.CurrentCulture;
            // Only frames that will change or lie outside the rules are listed; the latter are
            // prefixed with [!] and shaded red.
            foreach (var r in o.Rows.Where(x => x.WillChange || x.Outside))
            {
                int i = gOpt.Rows.Add(r.Frame.ToString(ci), r.Group, r.OldName, r.NewName,
                    FormatRatio(r.OldRatio), FormatRatio(r.NewRatio), (r.Outside ? "[!] " : "") + r.Note);
                if (r.Outside) gOpt.Rows[i].DefaultCellStyle.BackColor = Color.MistyRose;
            }
            // Apply is offered only for an unapplied outcome without an error, block, not-current,
            // unavailable or no-tower flag that has at least one change.
            bool ok = !o.Applied && o.Error == null && !o.Blocked && !o.NotCurrent && !o.Unavailable && !o.NoTower && o.ChangeCount > 0;
            session.LastPreview = ok ? o : null;
            btnApply.Enabled = ok;
        }

        /// <summary>
        /// NaN shows as a dash; other ratios use three decimals in the user's culture, so 0.8567
        /// shows as 0.857.
        /// </summary>
        private static string FormatRatio(double v) { return double.IsNaN(v) ? "-" : v.ToString("0.000", CultureInfo.CurrentCulture); }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 12.5 shows as 12.5 and 12.0 as 12.
        /// </summary>
        private static string FormatNumber(double v) { return v.ToString("0.###", CultureInfo.CurrentCulture); }
        /// <summary>
        /// Returns the entry of a that equals v ignoring case, or an empty string when there is
        /// none; null v is matched as empty.
        /// </summary>
        private static string Pick(string[] a, string v)
        {
            return a.FirstOrDefault(x => string.Equals(x, v ?? "", StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        /// <summary>
        /// The library's types depend on the book, so they fill when the book is
        /// picked. Keeping the previous one across that keeps the choice meaningful
        /// ("rectangular" still exists in another book) and avoids a blank box.
        /// </summary>
        private void FillLibTypes()
        {
            // Index 0 is the all-types item, so a real type is kept from the current selection;
            // otherwise the stored parameter value is used.
            string keep = cmbLibType.SelectedIndex > 0
                ? Convert.ToString(cmbLibType.SelectedItem)
                : (session.Params.LibraryType ?? "");
            cmbLibType.Items.Clear();
            cmbLibType.Items.Add(Strings.Get("One_LibAll"));
            // Types are fetched only for a real library, leaving just the all-types item for no
            // library.
            if (cmbLib.SelectedIndex > 0)
                foreach (var t in TowerSectionLibrary.Types(session.Api, Convert.ToString(cmbLib.SelectedItem)))
                    cmbLibType.Items.Add(t);
            int idx = -1;
            // Scans from index 1 so the all-types item is never matched; with duplicate names the
            // last match wins.
            for (int i = 1; i < cmbLibType.Items.Count; i++)
                if (string.Equals(Convert.ToString(cmbLibType.Items[i]), keep, StringComparison.OrdinalIgnoreCase))
                    idx = i;
            // No match selects all types; for example a kept type absent from the new library
            // resets the box to index 0.
            cmbLibType.SelectedIndex = idx > 0 ? idx : 0;
            cmbLibType.Enabled = cmbLib.SelectedIndex > 0;
        }

        /// <summary>
        /// Copies the design and one-click controls into session.Params; it never reports a
        /// failure, so callers always proceed.
        /// </summary>
        private bool ReadDesign()
        {
            var p = session.Params;
            p.AnalyseFirst = chkAnalyse.Checked;
            p.SlenderCompression = (double)numSlC.Value;
            p.SlenderTension = (double)numSlT.Value;
            // The null checks cover a call made before the one-click controls have been created.
            if (numDensity != null) p.SteelDensityFallback = (double)numDensity.Value;
            if (cmbLib != null)
            {
                // Index 0 on either box is stored as an empty string, meaning no library or all
                // types.
                p.LibraryName = cmbLib.SelectedIndex > 0 ? Convert.ToString(cmbLib.SelectedItem) : "";
                p.LibraryType = cmbLibType.SelectedIndex > 0 ? Convert.ToString(cmbLibType.SelectedItem) : "";
                p.LibraryMaxPerGroup = (int)numLibMax.Value;
            }
            return true;
        }

        /// <summary>
        /// Parses a grid cell as a non-negative number below 1e6; a blank cell counts as valid
        /// zero.
        /// </summary>
        private static bool Dbl(object v, out double d)
        {
            string t = Convert.ToString(v, CultureInfo.CurrentCulture) ?? "";
            if (t.Trim().Length == 0) { d = 0; return true; }
            // The user's culture is tried first, then the invariant culture, so a comma-decimal
            // locale still accepts "1.5" typed with a point; a parsed -2 or 1e6 is rejected.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out d)
                || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d >= 0 && d < 1e6;
            return false;
        }

        private bool ReadConn()
        {
            // Grid rows are matched to session.Params.Connections by position, which holds because the
            // rows were added in that order. Rows beyond either count are ignored.
            for (int i = 0; i < gConn.Rows.Count && i < session.Params.Connections.Count; i++)
            {
                var row = gConn.Rows[i];
                var c = session.Params.Connections[i];
                // All five numeric cells are checked before anything is assigned, so a row with a
                // bad number is left unchanged while earlier rows have already been copied.
                if (!Dbl(row.Cells[4].Value, out double holes) || !Dbl(row.Cells[5].Value, out double dia)
                    || !Dbl(row.Cells[6].Value, out double len) || !Dbl(row.Cells[8].Value, out double sp)
                    || !Dbl(row.Cells[9].Value, out double gap))
                {
                    // The message gives the one-based row number.
                    txtConn.Text = Strings.Format("Loads_BadNumber", i + 1);
                    btnConnWrite.Enabled = false;
                    return false;
                }
                // An empty checkbox cell counts as unchecked.
                c.Enabled = Convert.ToBoolean(row.Cells[1].Value ?? false);
                c.Type = Convert.ToString(row.Cells[2].Value) ?? "";
                c.Leg = Convert.ToString(row.Cells[3].Value) ?? "";
                // Hole count is rounded to the nearest integer with .NET's default to-even
                // rounding: 3.6 gives 4 and 2.5 gives 2.
                c.Holes = (int)Math.Round(holes);
                c.HoleDiaMm = dia; c.LengthMm = len;
                c.AngleLeg = Convert.ToString(row.Cells[7].Value) ?? "";
                c.SpacingMm = sp; c.GapMm = gap;
            }
            return true;
        }

        /// <summary>
        /// Copies the section-rule grid and the optimisation options into session.Params, stopping
        /// at the first row with a bad number.
        /// </summary>
        private bool ReadSect()
        {
            // Rows map to session.Params.Sections by position, as they were added in that order;
            // rows beyond either count are skipped.
            for (int i = 0; i < gSect.Rows.Count && i < session.Params.Sections.Count; i++)
            {
                var row = gSect.Rows[i];
                var r = session.Params.Sections[i];
                // Column 4 is minimum thickness and column 5 is maximum depth, matched to
                // session.Params.Sections by position.
                if (!Dbl(row.Cells[4].Value, out double t) || !Dbl(row.Cells[5].Value, out double d))
                {
                    txtOpt.Text = Strings.Format("Loads_BadNumber", i + 1);
                    btnApply.Enabled = false;
                    return false;
                }
                r.Optimize = Convert.ToBoolean(row.Cells[1].Value ?? false);
                // Text columns are trimmed and a null cell becomes an empty string.
                r.Families = (Convert.ToString(row.Cells[2].Value) ?? "").Trim();
                r.CustomList = (Convert.ToString(row.Cells[3].Value) ?? "").Trim();
                r.MinThicknessMm = t; r.MaxDepthMm = d;
                // The library-type column is read only when the row has it, and is otherwise
                // cleared.
                r.LibraryType = row.Cells.Count > 6 ? (Convert.ToString(row.Cells[6].Value) ?? "").Trim() : "";
            }
            // The options below are copied only once every row has parsed.
            session.Params.TargetRatio = (double)numTarget.Value;
            session.Params.SameSectionPerGroup = chkSame.Checked;
            session.Params.WebNotLargerThanChord = chkWeb.Checked;
            session.Params.MaxLoops = (int)numLoops.Value;
            return true;
        }

        /// <summary>
        /// Builds a spin box with the given range and decimals, clamping v into the range first so
        /// an out-of-range stored value cannot be rejected when Value is assigned.
        /// </summary>
        private static NumericUpDown Num(double v, decimal min, decimal max, int dec)
        {
            decimal value = (decimal)Math.Max((double)min, Math.Min((double)max, v));
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, DecimalPlaces = dec,
                Increment = dec == 0 ? 1 : 0.05m, Value = value, Width = 70
            };
        }

        /// <summary>
        /// Wrapping row of controls in the order given.
        /// </summary>
        private static FlowLayoutPanel Flow(params Control[] cs)
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            p.Controls.AddRange(cs);
            return p;
        }
        /// <summary>
        /// Read-only multi-line text area used for help and result text.
        /// </summary>
        private static TextBox Box(string text)
        {
            return new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Text = text, Height = 90 };
        }
        /// <summary>
        /// keys serve both as column names and as string keys for the headers; the editable grids
        /// pass none and add their own columns.
        /// </summary>
        private static DataGridView Grid(bool readOnly, params string[] keys)
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = readOnly, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            foreach (var k in keys) g.Columns.Add(k, Strings.Get(k));
            return g;
        }
        /// <summary>
        /// Combo column whose items are the given strings, with the header taken from key.
        /// </summary>
        private static DataGridViewComboBoxColumn Combo(string name, string key, string[] items)
        {
            var c = new DataGridViewComboBoxColumn { Name = name, HeaderText = Strings.Get(key), FlatStyle = FlatStyle.Flat };
            c.Items.AddRange(items.Cast<object>().ToArray());
            return c;
        }
        /// <summary>
        /// Every tab shares this layout: an auto-sized control row, a fixed 96-pixel text row, and
        /// a filling row below.
        /// </summary>
        private static TabPage Page(string titleKey, Control top, Control text, Control fill)
        {
            var page = new TabPage(Strings.Get(titleKey));
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(top); grid.Controls.Add(text); grid.Controls.Add(fill);
            page.Controls.Add(grid);
            return page;
        }

        /// <summary>
        /// The empty first entry is the blank choice that Pick returns when a stored value is not
        /// in the list.
        /// </summary>
        private static readonly string[] Types = { "", "Bolted", "Welded" };
        private static readonly string[] Legs  = { "", "Long", "Short" };
    }
}
