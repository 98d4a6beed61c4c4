/*
 * Builds a dialog for guying a mast and checking its cables, with two panels of inputs. The upper
 * panel reads mast parameters into TowerMastParams, previews a plan through TowerMast.Plan, and
 * writes that plan only after a confirmation; a separate check runs against a named load case. The
 * lower panel is usable only when the capabilities reported by TowerMastCables are complete; it
 * previews and applies pretension, sets cable design values and checks all cables into a text
 * summary and a grid. Each write button is enabled only by a ready preview, and the cached plan is
 * dropped when key inputs change or after a write. Static formatters turn each result into text
 * using localized strings looked up by key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// "מתח + כבלים".
    /// </summary>
    internal sealed class TowerMastForm : Form
    {
        private readonly IAMSApi api;
        private readonly string towerId;
        internal readonly TextBox txtHeights, txtRadius, txtAzimuth, txtPre, txtSection, txtAnchorZ, txtMax, txtCase, txtOut;
        internal readonly ComboBox cmbGuys, cmbAnchor;
        internal readonly CheckBox chkCombo;
        internal readonly Button btnPreview, btnWrite, btnCheck;
        /// <summary>
        /// Plan from the last preview; parameter edits and a finished write set it to null, and
        /// DoWrite does nothing unless it is present and ready.
        /// </summary>
        internal TowerMastPlan LastPlan;
        internal TowerMastWrite LastWrite;
        internal TowerMastCheck LastCheck;
        /// <summary>
        /// When set, every confirmation calls it instead of showing a message box, and its result
        /// alone decides whether the action goes ahead.
        /// </summary>
        internal static Func<bool> ConfirmHook;

        /// <summary>
        /// Builds both input grids, the button rows, the output box and the cable grid, then wires
        /// the events; Caps is read from the API once here and decides which cable controls are
        /// usable for the form's lifetime.
        /// </summary>
        public TowerMastForm(IAMSApi api, string towerId)
        {
            this.api = api;
            this.towerId = towerId;
            Text = Strings.Get("Mast_Title");
            Width = 900; Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;

            // Two-column grid: labels auto-size in the first column and inputs take the remaining
            // width, so each label and control pair added by Row or RowC fills one row.
            var g = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(6) };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtHeights = Row(g, "Mast_Heights", "");
            cmbGuys = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            // Index 0 means three guys and index 1 means four; ReadParams depends on this order.
            cmbGuys.Items.AddRange(new object[] { "3", "4" }); cmbGuys.SelectedIndex = 0;
            RowC(g, "Mast_Guys", cmbGuys);
            txtRadius = Row(g, "Mast_Radius", "");
            txtAzimuth = Row(g, "Mast_Azimuth", "0");
            txtPre = Row(g, "Mast_Pretension", "");
            txtSection = Row(g, "Mast_Section", "");
            txtAnchorZ = Row(g, "Mast_AnchorZ", "0");
            cmbAnchor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            // Index 0 is pinned and index 1 fixed, matching the mapping in ReadParams and the
            // labels used by PlanText.
            cmbAnchor.Items.AddRange(new object[] { Strings.Get("Mast_Pinned"), Strings.Get("Mast_Fixed") });
            cmbAnchor.SelectedIndex = 0;
            RowC(g, "Mast_Anchor", cmbAnchor);
            txtMax = Row(g, "Mast_MaxTension", "");
            txtCase = Row(g, "Mast_Case", "");
            chkCombo = new CheckBox { Text = Strings.Get("Mast_IsCombo"), AutoSize = true };
            RowC(g, "Mast_CaseKind", chkCombo);

            btnPreview = new Button { Text = Strings.Get("Mast_Preview"), AutoSize = true };
            // Starts disabled; only DoPreview can enable it, and only for a ready plan.
            btnWrite = new Button { Text = Strings.Get("Mast_Write"), AutoSize = true, Enabled = false };
            btnCheck = new Button { Text = Strings.Get("Mast_Check"), AutoSize = true };
            btnPreview.Click += delegate { DoPreview(); };
            btnWrite.Click += delegate { DoWrite(); };
            btnCheck.Click += delegate { DoCheck(); };
            var pnl = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            pnl.Controls.AddRange(new Control[] { btnPreview, btnWrite, btnCheck });

            txtOut = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = Strings.Get("Mast_Help") };

            // When the capabilities are not Full, the cable inputs below are disabled and the
            // header label lists the missing items instead.
            Caps = TowerMastCables.Caps(api);
            var g2 = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(6, 0, 6, 0) };
            g2.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtB = Row(g2, "Cab_B", "");
            txtSF = Row(g2, "Cab_SF", "");
            chkPatterns = new CheckBox { Text = Strings.Get("Cab_Patterns"), AutoSize = true, Checked = true };
            RowC(g2, "Cab_Cases", chkPatterns);
            txtCombos = Row(g2, "Cab_Combos", "");
            chkSlack = new CheckBox { Text = Strings.Get("Cab_Slack"), AutoSize = true };
            RowC(g2, "Cab_SlackKind", chkSlack);

            btnPrePreview = new Button { Text = Strings.Get("Cab_PrePreview"), AutoSize = true };
            btnPreApply = new Button { Text = Strings.Get("Cab_PreApply"), AutoSize = true, Enabled = false };
            btnDesign = new Button { Text = Strings.Get("Cab_Design"), AutoSize = true };
            btnCables = new Button { Text = Strings.Get("Cab_CheckAll"), AutoSize = true };
            btnPrePreview.Click += delegate { DoPrePreview(); };
            btnPreApply.Click += delegate { DoPreApply(); };
            btnDesign.Click += delegate { DoDesign(); };
            btnCables.Click += delegate { DoCables(); };
            var pnl2 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            pnl2.Controls.AddRange(new Control[] { btnPrePreview, btnPreApply, btnDesign, btnCables });

            var lbl = new Label
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 0),
                Text = Caps.Full ? Strings.Get("Cab_Header") : Strings.Format("Cab_Fallback", string.Join(", ", Caps.Missing))
            };
            // btnPreApply is not listed because it starts disabled and only DoPrePreview, which
            // returns early without full capabilities, can enable it.
            foreach (var c in new Control[] { txtB, txtSF, chkPatterns, txtCombos, chkSlack, btnPrePreview, btnDesign, btnCables })
                c.Enabled = Caps.Full;

            gridCab = new DataGridView
            {
                Dock = DockStyle.Bottom, Height = 190, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
            };
            // Each key is both the column name and the source of its header text; FillGrid adds
            // cell values in this same order, so the two must stay aligned.
            foreach (var k in GridKeys) gridCab.Columns.Add(k, Strings.Get(k));

            // A pretension edit drops the pending pretension plan, so Apply cannot write a value
            // other than the one that was previewed.
            txtPre.TextChanged += delegate { LastPrePlan = null; btnPreApply.Enabled = false; };

            // WinForms lays out docked controls from the last added to the first, so g goes at the
            // very top, the other top panels stack beneath it in reverse order of adding, gridCab
            // sits at the bottom and txtOut fills what remains.
            Controls.Add(txtOut);
            Controls.Add(gridCab);
            Controls.Add(pnl2);
            Controls.Add(g2);
            Controls.Add(lbl);
            Controls.Add(pnl);
            Controls.Add(g);

            // כל שינוי פרמטר מבטל preview־של-text
            foreach (var c in new Control[] { txtHeights, txtRadius, txtAzimuth, txtPre, txtSection, txtAnchorZ, cmbGuys, cmbAnchor })
                c.TextChanged += delegate { LastPlan = null; btnWrite.Enabled = false; };
        }

        /// <summary>
        /// Creates a text box holding v and places it beside its localized label through RowC.
        /// </summary>
        private static TextBox Row(TableLayoutPanel g, string key, string v)
        {
            var t = new TextBox { Text = v, Width = 260 };
            RowC(g, key, t);
            return t;
        }
        /// <summary>
        /// Adds the label for key, then the control; in the two-column grid this pair occupies one
        /// row.
        /// </summary>
        private static void RowC(TableLayoutPanel g, string key, Control c)
        {
            g.Controls.Add(new Label { Text = Strings.Get(key), AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            g.Controls.Add(c);
        }
        /// <summary>
        /// Trims the text, turns a comma into a dot and parses with the invariant culture, so "1,5"
        /// gives 1.5; null, blank or unparsable text such as "1,000.5" gives NaN.
        /// </summary>
        private static double Num(string s) { double v; return double.TryParse((s ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN; }
        /// <summary>
        /// Same as Num but maps NaN to 0, so a blank azimuth or anchor elevation counts as zero.
        /// </summary>
        private static double Num0(string s) { var v = Num(s); return double.IsNaN(v) ? 0 : v; }

        /// <summary>
        /// Radius, pretension and maximum tension stay NaN when blank, while azimuth and anchor
        /// elevation fall back to 0; heights become an empty array when ParseHeights returns null.
        /// </summary>
        internal TowerMastParams ReadParams()
        {
            return new TowerMastParams
            {
                Heights = TowerMastParams.ParseHeights(txtHeights.Text) ?? new double[0],
                Guys = cmbGuys.SelectedIndex == 1 ? 4 : 3,
                Radius = Num(txtRadius.Text),
                AzimuthDeg = Num0(txtAzimuth.Text),
                PretensionKN = Num(txtPre.Text),
                Section = txtSection.Text ?? "",
                AnchorZ = Num0(txtAnchorZ.Text),
                Anchor = cmbAnchor.SelectedIndex == 1 ? SupportType.Fixed : SupportType.Pinned,
                MaxTensionKN = Num(txtMax.Text),
            };
        }

        internal void DoPreview()
        {
            // The plan is kept so DoWrite can use exactly what was shown to the user.
            LastPlan = TowerMast.Plan(api, towerId, ReadParams());
            txtOut.Text = PlanText(LastPlan);
            btnWrite.Enabled = LastPlan.Ready;
        }
        internal void DoWrite()
        {
            // Requires a ready plan from DoPreview; the plan's guy and anchor counts are shown in
            // the confirmation.
            if (LastPlan == null || !LastPlan.Ready) return;
            if (!(ConfirmHook != null ? ConfirmHook() :
                  MessageBox.Show(this, Strings.Format("Mast_Confirm", LastPlan.Guys.Count, LastPlan.Anchors),
                      Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)) return;
            LastWrite = TowerMast.Write(api, LastPlan);
            // The view is refreshed only after a successful write.
            if (LastWrite.Written) api.RefreshView();
            // The write result is placed above the previous preview text, keeping both visible.
            txtOut.Text = WriteText(LastWrite) + Environment.NewLine + Environment.NewLine + txtOut.Text;
            // Clearing the plan means a second write needs a new preview.
            LastPlan = null; btnWrite.Enabled = false;
        }
        internal void DoCheck()
        {
            // Reads the parameters afresh rather than using LastPlan, with the trimmed case name
            // and the combination flag.
            LastCheck = TowerMast.Check(api, towerId, ReadParams(), txtCase.Text.Trim(), chkCombo.Checked);
            txtOut.Text = CheckText(LastCheck);
        }

        public static string PlanText(TowerMastPlan p)
        {
            // Checks run in order: missing cable API, missing tower, then plan errors, which
            // replace the whole plan listing.
            if (p == null) return "";
            if (p.NoCableApi) return Strings.Get("Mast_NoApi");
            if (p.NoTower) return Strings.Get("Mast_NoTower");
            var sb = new System.Text.StringBuilder();
            // Each error key is a format string and its value the argument.
            foreach (var e in p.Errors) sb.AppendLine(Strings.Format(e.Key, e.Value));
            if (p.Errors.Count > 0) return sb.ToString().TrimEnd();
            sb.AppendLine(Strings.Format("Mast_PlanHeader", p.Levels.Count, p.Guys.Count, p.Anchors, p.ExistingCables));
            sb.AppendLine(Strings.Format("Mast_PlanParams", FormatNumber(p.Params.Radius), FormatNumber(p.Params.PretensionKN), p.Params.Section,
                Strings.Get(p.Params.Anchor == SupportType.Fixed ? "Mast_Fixed" : "Mast_Pinned")));
            foreach (var g in p.Guys)
                sb.AppendLine(Strings.Format("Mast_PlanGuy", g.Level, FormatNumber(g.Height), g.Number, FormatNumber(g.Azimuth, "0.#"),
                    g.Attach, FormatNumber(g.X, "0.###"), FormatNumber(g.Y, "0.###"), FormatNumber(g.Z, "0.###"), FormatNumber(g.Length, "0.###"), FormatNumber(g.SlopeDeg, "0.#")));
            sb.Append(Strings.Get("Mast_PlanNothing"));
            // The no-limit note appears when the maximum tension is NaN, zero or negative, since
            // the comparison is false for all three.
            if (!(p.Params.MaxTensionKN > 0)) sb.Append(Environment.NewLine + Strings.Get("Mast_NoLimit"));
            return sb.ToString();
        }
        public static string WriteText(TowerMastWrite w)
        {
            if (w == null) return "";
            // On success a note is added when no undo snapshot was made; on failure the key
            // depends on whether rollback happened, and any rollback error follows in parentheses.
            if (w.Written)
                return Strings.Format("Mast_Written", w.Cables.Count, w.Anchors.Count)
                    + (w.UndoSnapshotCreated ? "" : Environment.NewLine + Strings.Get("Mast_NoUndo"));
            return Strings.Format(w.RolledBack ? "Mast_FailedRolledBack" : "Mast_Failed", w.Error ?? "")
                + (w.RollbackError != null ? " (" + w.RollbackError + ")" : "");
        }
        public static string CheckText(TowerMastCheck c)
        {
            // An empty result, missing API, missing limit or missing results each give a single
            // message; otherwise a header, an optional non-convergence line, one line per cable
            // and the warnings follow.
            if (c == null) return "";
            if (c.NoCableApi) return Strings.Get("Mast_NoApi");
            if (c.NoLimit) return Strings.Get("Mast_NoLimit");
            if (c.NoResults) return Strings.Format("Mast_NoResults", c.Case);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Strings.Format("Mast_CheckHeader", c.Case, c.Rows.Count, c.Failed, FormatNumber(c.MaxRatio, "0.000")));
            if (!c.Converged) sb.AppendLine(Strings.Get("Mast_NotConverged"));
            foreach (var r in c.Rows)
                sb.AppendLine(Strings.Format("Mast_CheckRow", r.Cable, r.JointI, r.JointJ, FormatNumber(r.TensionKN), FormatNumber(r.Ratio, "0.000"),
                    r.State, Strings.Get(r.Ok ? "Mast_Ok" : "Mast_NotOk")));
            foreach (var w in c.Warnings) sb.AppendLine("  ! " + w);
            sb.Append(Strings.Get("Mast_LimitU"));
            return sb.ToString();
        }
        private static string FormatNumber(double v, string f = "0.##")
        { return double.IsNaN(v) ? "-" : v.ToString(f, CultureInfo.CurrentCulture); }

        internal readonly Button btnPrePreview, btnPreApply, btnDesign, btnCables;
        internal readonly DataGridView gridCab;
        internal static readonly string[] GridKeys = new[]
        { "Cab_ColCable","Cab_ColJoints","Cab_ColDef","Cab_ColB","Cab_ColSF","Cab_ColAllow","Cab_ColTmax",
          "Cab_ColCase","Cab_ColEnd","Cab_ColRatio","Cab_ColStatus","Cab_ColSlack","Cab_ColWarn" };
        internal readonly TextBox txtB, txtSF;
        internal readonly CheckBox chkPatterns, chkSlack;
        internal readonly TextBox txtCombos;
        /// <summary>
        /// Computed once in the constructor; every cable action returns early when it is not Full.
        /// </summary>
        internal readonly TowerCableCaps Caps;
        /// <summary>
        /// Set by DoPrePreview and cleared by a pretension edit or after a write; DoPreApply needs
        /// it ready.
        /// </summary>
        internal TowerPretensionPlan LastPrePlan;
        internal TowerPretensionWrite LastPreWrite;
        internal TowerCableDesignWrite LastDesign;
        internal TowerCableCheckResult LastCables;

        /// <summary>
        /// Shared confirmation for the cable actions, routed through ConfirmHook when that is set.
        /// </summary>
        private bool Confirm(string msg)
        {
            return ConfirmHook != null ? ConfirmHook() :
                MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        internal void DoPrePreview()
        {
            if (!Caps.Full) return;
            // Uses the same pretension text as the mast parameters; blank text reaches the planner
            // as NaN.
            LastPrePlan = TowerMastCables.PlanPretension(api, towerId, Num(txtPre.Text), 0);
            txtOut.Text = PreText(LastPrePlan);
            btnPreApply.Enabled = LastPrePlan.Ready;
        }
        internal void DoPreApply()
        {
            if (LastPrePlan == null || !LastPrePlan.Ready) return;
            // The confirmation shows how many cables will change and the tension previewed.
            if (!Confirm(Strings.Format("Cab_PreConfirm", LastPrePlan.Cables.Count, FormatNumber(LastPrePlan.TensionKN)))) return;
            // Uses the stored plan rather than the current text, so the written tension is the one
            // in the preview.
            LastPreWrite = TowerMastCables.WritePretension(api, LastPrePlan);
            txtOut.Text = PreWriteText(LastPreWrite) + Environment.NewLine + Environment.NewLine + txtOut.Text;
            LastPrePlan = null; btnPreApply.Enabled = false;
        }
        internal void DoDesign()
        {
            if (!Caps.Full) return;
            double b = Num(txtB.Text), sf = Num(txtSF.Text);
            // The negated comparisons reject NaN, zero and negative values, so blank or unparsable
            // input is stopped before any confirmation.
            if (!(b > 0)) { txtOut.Text = Strings.Get("Cab_ErrB"); return; }
            if (!(sf > 0)) { txtOut.Text = Strings.Get("Cab_ErrSF"); return; }
            // The shared-definition warning is always part of this confirmation.
            if (!Confirm(Strings.Format("Cab_DesignConfirm", FormatNumber(b), FormatNumber(sf)) + Environment.NewLine + Strings.Get("Cab_SharedWarn"))) return;
            LastDesign = TowerMastCables.SetDesign(api, towerId, b, sf);
            txtOut.Text = DesignText(LastDesign);
        }
        internal void DoCables()
        {
            if (!Caps.Full) return;
            var inp = new TowerCableCheckInput { IncludePatterns = chkPatterns.Checked, RatioForSlackCables = chkSlack.Checked };
            // Combination names are parsed from free text and added to the input.
            inp.Combinations.AddRange(TowerMastCables.ParseNames(txtCombos.Text));
            // Short-circuit: when the analysis is already current no dialog is shown; otherwise
            // declining means the check runs without starting an analysis.
            inp.RunAnalysisIfStale = TowerMastCables.AnalysisCurrent(api)        // כבר מחושב
                || Confirm(Strings.Get("Cab_RunConfirm"));                       // אחרת — רק באישור
            Cursor = Cursors.WaitCursor;
            // The finally block restores the cursor even if the check throws.
            try { LastCables = TowerMastCables.Check(api, towerId, inp); }
            finally { Cursor = Cursors.Default; }
            txtOut.Text = CablesText(LastCables);
            FillGrid(LastCables);
        }
        internal void FillGrid(TowerCableCheckResult r)
        {
            // Cleared first, so a null result leaves an empty grid.
            gridCab.Rows.Clear();
            if (r == null) return;
            foreach (var x in r.Rows)
            {
                int i = gridCab.Rows.Add(x.Cable, x.JointI + "-" + x.JointJ, x.Definition,
                    FormatNumber(x.BreakingKN), FormatNumber(x.SafetyFactor), FormatNumber(x.AllowableKN), FormatNumber(x.TmaxKN),
                    CaseName(x), EndName(x.End), FormatNumber(x.Ratio, "0.000"), Strings.Get(TowerMastCables.StatusKey(x.Status)),
                    string.Join("; ", x.SlackCases), string.Join("; ", x.Warnings));
                // Overstressed rows are tinted rose and any status other than "Ok" yellow; Ok rows
                // keep the default colour.
                if (x.Status == "Overstressed") gridCab.Rows[i].DefaultCellStyle.BackColor = Color.MistyRose;
                else if (x.Status != "Ok") gridCab.Rows[i].DefaultCellStyle.BackColor = Color.LightYellow;
            }
        }
        /// <summary>
        /// An empty governing case shows "-"; a governing combination gets the localized
        /// combination mark after its name.
        /// </summary>
        internal static string CaseName(TowerCableRow x)
        { return x.Governing.Length == 0 ? "-" : x.Governing + (x.GoverningIsCombination ? " " + Strings.Get("Cab_ComboMark") : ""); }
        /// <summary>
        /// 1 maps to J and 0 to I; any other value, such as -1, shows "-".
        /// </summary>
        internal static string EndName(int end)
        { return end == 1 ? "J" : end == 0 ? "I" : "-"; }

        public static string PreText(TowerPretensionPlan p)
        {
            if (p == null) return "";
            if (p.NoApi) return Strings.Get("Cab_NoBatch");
            if (p.NoTower) return Strings.Get("Mast_NoTower");
            if (p.ErrorKey != null) return Strings.Get(p.ErrorKey);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Strings.Format("Cab_PreHeader", p.Cables.Count, FormatNumber(p.TensionKN), EndName(p.End)));
            // Cables, Modes and CurrentKN are read by the same index, so the two latter lists must
            // have at least as many entries as Cables.
            for (int i = 0; i < p.Cables.Count; i++)
                sb.AppendLine(Strings.Format("Cab_PreRow", p.Cables[i], p.Modes[i].ToString(), FormatNumber(p.CurrentKN[i])));
            sb.Append(Strings.Get("Mast_PlanNothing"));
            return sb.ToString();
        }
        public static string PreWriteText(TowerPretensionWrite w)
        {
            if (w == null) return "";
            if (w.Written)
                return Strings.Format("Cab_PreWritten", w.Count) + (w.UndoSnapshotCreated ? "" : Environment.NewLine + Strings.Get("Mast_NoUndo"));
            // Same failure format as WriteText, with the rollback error in parentheses when
            // present.
            return Strings.Format(w.RolledBack ? "Mast_FailedRolledBack" : "Mast_Failed", w.Error ?? "")
                + (w.RollbackError != null ? " (" + w.RollbackError + ")" : "");
        }
        public static string DesignText(TowerCableDesignWrite w)
        {
            if (w == null) return "";
            if (w.NoApi) return Strings.Get("Cab_NoBatch");
            if (w.NoTower) return Strings.Get("Mast_NoTower");
            if (w.ErrorKey != null) return Strings.Get(w.ErrorKey);
            // A failed write shows only the error; the rollback error is not included here.
            if (!w.Written)
                return Strings.Format(w.RolledBack ? "Mast_FailedRolledBack" : "Mast_Failed", w.Error ?? "");
            var sb = new System.Text.StringBuilder();
            // The allowable tension is breaking load divided by safety factor, for example 100 /
            // 2.5 gives 40.
            sb.Append(Strings.Format("Cab_DesignWritten", string.Join(", ", w.Definitions), FormatNumber(w.BreakingKN), FormatNumber(w.SafetyFactor),
                FormatNumber(w.BreakingKN / w.SafetyFactor)));
            if (w.SharedDefinition) sb.Append(Environment.NewLine + Strings.Get("Cab_SharedWarn"));
            if (w.OtherCables > 0) sb.Append(Environment.NewLine + Strings.Format("Cab_OtherCables", w.OtherCables));
            return sb.ToString();
        }
        public static string CablesText(TowerCableCheckResult r)
        {
            if (r == null) return "";
            // Missing API, missing tower, a non-current analysis and an error each return one
            // message before any summary is built.
            if (r.NoApi) return Strings.Get("Cab_NoCheck");
            if (r.NoTower) return Strings.Get("Mast_NoTower");
            if (r.NotCurrent) return Strings.Format("Cab_NotCurrent", r.AnalysisStatus, r.AnalysisMessage);
            if (r.Error != null) return Strings.Format("Mast_Failed", r.Error);
            var sb = new System.Text.StringBuilder();
            if (r.AnalysisRan) sb.AppendLine(Strings.Format("Cab_AnalysisRan", r.AnalysisStatus));
            if (!r.HasResults) sb.AppendLine(Strings.Get("Cab_NoResults"));
            // The header counts rows per status, plus the largest ratio shown to three decimals.
            sb.AppendLine(Strings.Format("Cab_CheckHeader", r.Rows.Count, r.Count("Ok"), r.Count("Overstressed"),
                r.Count("Slack"), r.Count("NotChecked"), FormatNumber(r.MaxRatio, "0.000")));
            // Only cases that were not checked are listed, each with its reason.
            foreach (var c in r.Cases)
                if (!c.Checked) sb.AppendLine(Strings.Format("Cab_CaseSkipped", c.Name, c.Reason));
            if (r.SharedDefinition) sb.AppendLine(Strings.Get("Cab_SharedWarn"));
            sb.Append(Strings.Get("Cab_Formula"));
            return sb.ToString();
        }
    }
}
