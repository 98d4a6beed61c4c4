using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// Loads dialog: equipment and manual wind per level, line loads per group, combinations,
    /// the wind and ice panel and the options. Preview builds the plan from the screen; OK is
    /// offered only after a preview without errors, and any later edit takes it back.
    /// </summary>
    public sealed class TowerLoadsForm : Form
    {
        private readonly TowerLoadsDialogData data;
        private readonly DataGridView gEquip, gWind, gMember;
        private readonly TextBox txtCombos, txtPreview;
        private readonly WindIcePanel windIce;
        private readonly CheckBox chkSelf, chkRun, chkTc;
        private readonly Button btnOk;
        private readonly TabControl tabs;
        private readonly TabPage tabEquip, tabWind, tabMember, tabWindIce;
        // The plan the preview text shows; its panel rows are what the CSV button saves.
        private TowerLoadPlan shown;

        public TowerLoadsForm(TowerLoadsDialogData data)
        {
            this.data = data;
            var input = data.Input;
            Text = Strings.Get("Loads_Title");
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 780);
            MinimizeBox = false;
            ShowInTaskbar = false;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            tabs = new TabControl { Dock = DockStyle.Fill };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(tabs);

            // Equipment: forces per level, shared by TowerLoads.Build over the leg joints at Z.
            gEquip = Grid("Col_Z", "Loads_ColFx", "Loads_ColFy", "Loads_ColFz");
            foreach (var lv in input.Equipment) gEquip.Rows.Add(N(lv.Z), N(lv.Fx), N(lv.Fy), N(lv.Fz));
            tabEquip = Page("Loads_TabEquip", null, gEquip);

            // Manual wind: Build reads only Fx of these rows, as the level force F applied in the
            // three cases at 0, 45 and 90 degrees.
            gWind = Grid("Col_Z", "Loads_ColF");
            foreach (var lv in input.Wind) gWind.Rows.Add(N(lv.Z), N(lv.Fx));
            tabWind = Page("Loads_TabWind", Note(Strings.Get("Loads_WindHelp")), gWind);

            // Member loads: one line load per group, picked from the tower's groups.
            gMember = Grid();
            var groups = new DataGridViewComboBoxColumn { Name = "group", HeaderText = Strings.Get("Col_Group"),
                FlatStyle = FlatStyle.Flat };
            groups.Items.AddRange(data.Groups.Cast<object>().ToArray());
            gMember.Columns.Add(groups);
            gMember.Columns.Add("Loads_ColW", Strings.Get("Loads_ColW"));
            foreach (var ml in input.MemberLoads)
            {
                // A saved group missing from the list is added to it, so the combo cell can hold
                // it and the preview reports it with NoGroup instead of dropping the row.
                string g = data.Groups.FirstOrDefault(x => string.Equals(x, ml.Group ?? "", StringComparison.OrdinalIgnoreCase)) ?? ml.Group ?? "";
                if (g.Length > 0 && !groups.Items.Contains(g)) groups.Items.Add(g);
                gMember.Rows.Add(g.Length > 0 ? g : null, N(ml.W));
            }
            gMember.Enabled = data.MemberLoadsAvailable;
            tabMember = Page("Loads_TabMember", null, gMember);

            txtCombos = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true,
                ScrollBars = ScrollBars.Both, WordWrap = false, Text = input.CombosText ?? "",
                RightToLeft = RightToLeft.No };
            var tabCombos = Page("Loads_TabCombos",
                Note(Strings.Format("Loads_CombosHelp", string.Join(", ", TowerLoads.Keys))), txtCombos);

            windIce = new WindIcePanel(input.WindIce);
            tabWindIce = new TabPage(Strings.Get("Loads_TabWindIce"));
            tabWindIce.Controls.Add(windIce);
            tabs.TabPages.AddRange(new[] { tabEquip, tabWind, tabMember, tabCombos, tabWindIce });

            // Options. Run analysis and tension-only X are offered only where the host and the
            // bracing allow them.
            chkSelf = new CheckBox { Text = Strings.Get("Loads_SelfWeight"), Checked = input.SelfWeight, AutoSize = true };
            chkRun = new CheckBox { Text = Strings.Get("Loads_RunAnalysis"), Checked = input.RunAnalysis && data.AnalysisAvailable,
                Enabled = data.AnalysisAvailable, AutoSize = true };
            chkTc = new CheckBox { Text = Strings.Get("Loads_TensionOnlyX"), Checked = input.TensionOnlyX,
                Enabled = data.TcAvailable && data.TcEligible, AutoSize = true };
            var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            options.Controls.AddRange(new Control[] { chkSelf, chkRun, chkTc });
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(options);

            txtPreview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Both, WordWrap = false, Text = Strings.Get("Loads_PreviewHint") };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 170f));
            root.Controls.Add(txtPreview);

            var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = Strings.Get("Btn_Cancel"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            btnOk = new Button { Text = Strings.Get("Btn_Confirm"), Width = 110, Height = 30, Enabled = false,
                Font = new Font(Font, FontStyle.Bold) };
            var preview = new Button { Text = Strings.Get("Loads_Preview"), Width = 130, Height = 30 };
            // With right-to-left flow the first button added sits at the far end: Cancel, OK,
            // then Preview.
            btns.Controls.AddRange(new Control[] { cancel, btnOk, preview });
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(btns);
            CancelButton = cancel;
            Controls.Add(root);

            preview.Click += delegate { DoPreview(); };
            btnOk.Click += delegate
            {
                // The input is read once more; the plan OnLoads rebuilds from it is the previewed
                // one because any edit since the preview would have disabled this button.
                if (data.Previewed == null || !ReadInput()) return;
                DialogResult = DialogResult.OK;
            };
            windIce.BtnCsv.Click += delegate
            {
                if (shown == null || shown.WindIceRows.Count == 0) return;
                using (var sd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "tower_windice.csv" })
                    if (sd.ShowDialog(this) == DialogResult.OK)
                        System.IO.File.WriteAllText(sd.FileName, TowerWindIce.Csv(shown.WindIceRows),
                            new UTF8Encoding(true));
            };

            // Every edit makes the preview stale. The handlers are attached after the controls
            // were filled, so filling them raises nothing.
            foreach (var g in new[] { gEquip, gWind, gMember })
            {
                g.CellValueChanged += delegate { Stale(); };
                g.RowsRemoved += delegate { Stale(); };
            }
            txtCombos.TextChanged += delegate { Stale(); };
            foreach (var c in new[] { chkSelf, chkRun, chkTc }) c.CheckedChanged += delegate { Stale(); };
            windIce.Changed += delegate { Stale(); };

            // The wind and ice values go back into the input on any close, so OnLoads saves the
            // edits to the settings store even when the dialog is cancelled. A bad entry keeps
            // its previous value.
            FormClosing += delegate { if (DialogResult != DialogResult.OK) windIce.Read(input.WindIce); };
        }

        private void Stale()
        {
            // Disposing the closed dialog clears its grids, which raises RowsRemoved under Mono; that takes
            // nothing back from an OK.
            if (DialogResult == DialogResult.OK) return;
            data.Previewed = null;
            shown = null;
            btnOk.Enabled = false;
            windIce.BtnCsv.Enabled = false;
        }

        private void DoPreview()
        {
            Stale();
            if (!ReadInput()) return;
            var plan = TowerLoads.Build(data.Geometry, data.Input, data.GroupPrefix, data.Width);
            txtPreview.Text = TowerForm.LoadsPreviewText(plan, data.Input.TensionOnlyX && data.TcEligible);
            shown = plan;
            // A plan with errors is shown but not recorded, so OnLoads writes nothing from it.
            data.Previewed = plan.HasErrors ? null : plan;
            btnOk.Enabled = data.Previewed != null;
            windIce.BtnCsv.Enabled = plan.WindIceRows.Count > 0;
        }

        /// <summary>
        /// Copies the screen into data.Input. A cell that is not a number stops the read with a
        /// message in the preview box and leaves the tables of the input as they were; a bad
        /// wind and ice entry does the same, though the panel has already written the entries
        /// before it.
        /// </summary>
        private bool ReadInput()
        {
            var equip = new List<TowerLevelLoad>();
            var wind = new List<TowerLevelLoad>();
            var members = new List<TowerMemberLoad>();
            if (!ReadLevels(gEquip, tabEquip, equip) || !ReadLevels(gWind, tabWind, wind)) return false;
            for (int i = 0; i < gMember.Rows.Count; i++)
            {
                var row = gMember.Rows[i];
                if (row.IsNewRow || Blank(row)) continue;
                double w;
                if (!Dbl(row.Cells[1].Value, out w)) return Bad(tabMember, i);
                members.Add(new TowerMemberLoad { Group = Convert.ToString(row.Cells[0].Value) ?? "", W = w });
            }
            string bad = windIce.Read(data.Input.WindIce);
            if (bad != null)
            {
                tabs.SelectedTab = tabWindIce;
                txtPreview.Text = Strings.Format("Wi_WarnBad", bad);
                return false;
            }
            var input = data.Input;
            input.Equipment = equip;
            input.Wind = wind;
            input.MemberLoads = members;
            input.CombosText = txtCombos.Text;
            input.SelfWeight = chkSelf.Checked;
            input.RunAnalysis = chkRun.Checked;
            input.TensionOnlyX = chkTc.Checked;
            return true;
        }

        /// <summary>
        /// One level per filled row: Z and the forces in column order (the wind table has only F,
        /// read into Fx). Blank cells count as 0.
        /// </summary>
        private bool ReadLevels(DataGridView g, TabPage page, List<TowerLevelLoad> into)
        {
            for (int i = 0; i < g.Rows.Count; i++)
            {
                var row = g.Rows[i];
                if (row.IsNewRow || Blank(row)) continue;
                var v = new double[4];
                for (int c = 0; c < g.Columns.Count; c++)
                    if (!Dbl(row.Cells[c].Value, out v[c])) return Bad(page, i);
                into.Add(new TowerLevelLoad { Z = v[0], Fx = v[1], Fy = v[2], Fz = v[3] });
            }
            return true;
        }

        private bool Bad(TabPage page, int row)
        {
            tabs.SelectedTab = page;
            // Row numbers in the message are 1-based.
            txtPreview.Text = Strings.Format("Loads_BadNumber", row + 1);
            return false;
        }

        private static bool Blank(DataGridViewRow row)
        {
            return row.Cells.Cast<DataGridViewCell>().All(c => (Convert.ToString(c.Value) ?? "").Trim().Length == 0);
        }

        /// <summary>
        /// Blank is 0. Current culture first, then invariant, so "2.5" is read where the decimal
        /// mark is a comma. Any finite value is accepted: loads may act in either direction.
        /// </summary>
        private static bool Dbl(object v, out double d)
        {
            string t = (Convert.ToString(v, CultureInfo.CurrentCulture) ?? "").Trim();
            if (t.Length == 0) { d = 0; return true; }
            return (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out d)
                    || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                   && !double.IsNaN(d) && !double.IsInfinity(d);
        }

        private static string N(double v) { return v.ToString("0.###", CultureInfo.CurrentCulture); }

        private static DataGridView Grid(params string[] keys)
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersVisible = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            foreach (var k in keys) g.Columns.Add(k, Strings.Get(k));
            return g;
        }

        private static Label Note(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(940, 0), Padding = new Padding(0, 4, 0, 6) };
        }

        private static TabPage Page(string titleKey, Control top, Control fill)
        {
            var page = new TabPage(Strings.Get(titleKey));
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            if (top != null)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                grid.Controls.Add(top);
            }
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(fill);
            page.Controls.Add(grid);
            return page;
        }
    }
}
