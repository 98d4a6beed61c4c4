/*
 * Shows a read-only dialog of the tower force envelope taken from a TowerForcesReport. It has a
 * summary line from TowerForm.ForcesSummary, a grid with one row per group and role, an optional
 * log of the TC combinations, and a button row. The grid and CSV export are used only when the
 * report is not stale. A re-analyse button appears when the report is stale or not current, and it
 * closes the dialog with DialogResult.Retry so the caller can tell it apart from Close, which
 * returns Cancel.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// Read-only table of the tower envelope: group x role,
    /// max and min with governing case and frame.
    /// </summary>
    public sealed class TowerForcesForm : Form
    {
        public TowerForcesForm(TowerForcesReport r)
        {
            Text = Strings.Get("Forces_Title");
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(960, 620);
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Captured once and used for both the counts and the force values, so every number in
            // the grid follows the same culture.
            var culture = System.Globalization.CultureInfo.CurrentCulture;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = TowerForm.ForcesSummary(r), AutoSize = true,
                MaximumSize = new Size(920, 0) });

            // Empty while stale.
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true,
                AllowUserToAddRows = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            string[] cols = { "Col_Group", "Tags_ColRole", "Col_Count", "Forces_ColNmax",
                              "Forces_ColCaseMax", "Forces_ColNmin", "Forces_ColCaseMin" };
            foreach (var c in cols) grid.Columns.Add(c, Strings.Get(c));
            // Each governing case is shown with its frame in one cell, formatted as "case
            // (frame)".
            if (!r.TcStale)
                foreach (var row in r.Rows)
                    grid.Rows.Add(row.Group, row.Role, row.Count.ToString(culture),
                        row.Nmax.ToString("0.##", culture), row.CaseMax + " (" + row.FrameMax + ")",
                        row.Nmin.ToString("0.##", culture), row.CaseMin + " (" + row.FrameMin + ")");
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(grid);

            // The log box is added only when TC was used and produced at least one line; it gets a
            // fixed height of 110 pixels and scrolls vertically.
            if (r.TcUsed)
            {
                var sb = new StringBuilder();
                foreach (var c in r.TcCombos)
                    sb.AppendLine(Strings.Format("Forces_TcCombo", c.Name,
                        Strings.Get(c.Converged ? "Forces_Converged" : "Forces_NotConverged"),
                        c.Iterations, c.Slack));
                // Warnings follow the per-combination lines and are marked with a leading "! ".
                foreach (var w in r.TcWarnings) sb.AppendLine("! " + w);
                if (sb.Length > 0)
                {
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
                    root.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true,
                        ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = sb.ToString() });
                }
            }

            var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = Strings.Get("Btn_Close"), DialogResult = DialogResult.Cancel,
                Width = 110, Height = 30 };
            // Enabled under the same condition that fills the grid with rows, so an export never
            // happens for a stale or empty report.
            var export = new Button { Text = Strings.Get("Forces_ExportCsv"), Width = 140, Height = 30,
                Enabled = !r.TcStale && r.Rows.Count > 0 };
            export.Click += (s, e) =>
            {
                // The export button has no DialogResult, so saving leaves the dialog open; passing
                // true to UTF8Encoding writes a byte order mark ahead of the CSV text.
                using (var sd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv",
                           FileName = "tower_forces.csv" })
                    if (sd.ShowDialog(this) == DialogResult.OK)
                        System.IO.File.WriteAllText(sd.FileName, TowerForces.ToCsv(r),
                            new UTF8Encoding(true));
            };
            // In right-to-left flow, Close sits rightmost, then Export, then Re-analyse when it is
            // present.
            btns.Controls.Add(close);
            btns.Controls.Add(export);
            if (r.TcStale || !r.Current)
                btns.Controls.Add(new Button { Text = Strings.Get("Forces_Reanalyse"),
                    DialogResult = DialogResult.Retry, Width = 160, Height = 30 });
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(btns);
            // Escape maps to Close; no AcceptButton is set, so Enter only activates the focused
            // control.
            CancelButton = close;
            Controls.Add(root);
        }
    }
}
