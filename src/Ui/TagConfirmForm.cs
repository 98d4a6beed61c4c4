/*
 * Shows a confirmation dialog for writing detected groups and roles as Name Tags, and hands the
 * user's choices back through the same TagConfirmData object. The caller fills the input fields of
 * TagConfirmData and passes it to the constructor. The constructor builds a single-column layout:
 * a header with the total count, a read-only grid of rows, the two option checkboxes, a replace
 * caption, and the buttons. When the dialog closes with OK, the FormClosing handler copies the
 * checkbox states into WriteTags and Replace, and the caller reads them after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// Input and output carrier for the dialog; the form keeps a reference to it and writes its
    /// outputs back in place.
    /// </summary>
    internal sealed class TagConfirmData
    {
        public string TowerId;
        public List<LcrGroupRow> Rows = new List<LcrGroupRow>();
        public bool ReplaceAvailable;
        /// <summary>
        /// Its count sets both whether the replace checkbox is enabled and which caption variant is
        /// shown.
        /// </summary>
        public List<int> PreviousFrames = new List<int>();
        public Dictionary<string, int> PreviousByRole = new Dictionary<string, int>();

        // Outputs, set when the dialog closes with DialogResult.OK.
        public bool WriteTags = true;
        /// <summary>
        /// These defaults also set the starting state of the checkboxes, so leaving them unchanged
        /// means both options start checked.
        /// </summary>
        public bool Replace = true;
    }

    /// <summary>
    /// Confirmation before writing detected groups/roles as Name Tags. Lists the
    /// computed group, role, count and LCR ranges and the replace option.
    /// </summary>
    internal sealed class TagConfirmForm : Form
    {
        private readonly TagConfirmData data;
        private readonly CheckBox chkTags, chkReplace;

        public TagConfirmForm(TagConfirmData d)
        {
            data = d;
            Text = Strings.Get("Tags_Title");
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 600); MinimizeBox = false; MaximizeBox = true; ShowInTaskbar = false;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The total is the sum of Count over all rows, so an empty Rows list shows 0.
            root.Controls.Add(new Label
            {
                Text = Strings.Format("Tags_Header", d.TowerId, d.Rows.Sum(r => r.Count)),
                AutoSize = true, MaximumSize = new Size(820, 0), Margin = new Padding(3, 3, 3, 8)
            });

            // Grid: group, role, count, LCR ranges
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // Each key serves both as the grid column name and as the string key for the localized
            // header.
            string[] cols = { "Col_Group", "Tags_ColRole", "Col_Count", "Tags_ColLength", "Tags_ColLcrY", "Tags_ColLcrZ" };
            foreach (var c in cols) grid.Columns.Add(c, Strings.Get(c));
            // Length and both LCR columns go through Range, so a group whose min and max match
            // shows a single number.
            foreach (var r in d.Rows)
                grid.Rows.Add(r.Group, r.Role, r.Count.ToString(CultureInfo.CurrentCulture),
                    Range(r.LMin, r.LMax), Range(r.LcrYMin, r.LcrYMax), Range(r.LcrZMin, r.LcrZMax));
            // TableLayoutPanel places controls into rows in the order they are added, so each
            // RowStyle must be added just before its control; this Percent row lets the grid take
            // all leftover height.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(grid);

            chkTags = new CheckBox { Text = Strings.Get("Tags_Write"), Checked = d.WriteTags, AutoSize = true,
                                     Margin = new Padding(3, 8, 3, 3) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(chkTags);

            string replaceCaption;
            // Three cases: replace is unavailable, replace is available but there are no previous
            // frames, or there are previous frames, which are summarised per role.
            if (!d.ReplaceAvailable)
                replaceCaption = Strings.Get("Tags_ReplaceOff");
            else if (d.PreviousFrames.Count == 0)
                replaceCaption = Strings.Format("Tags_ReplaceNone", d.TowerId);
            else
            {
                // Ordinal key order keeps the caption stable; for example {"B":2,"A":3} becomes "A
                // × 3, B × 2".
                var parts = d.PreviousByRole.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                             .Select(kv => kv.Key + " × " + kv.Value);
                replaceCaption = Strings.Format("Tags_ReplaceFound", d.PreviousFrames.Count, d.TowerId, string.Join(", ", parts));
            }
            // When disabled, the box still carries d.Replace as Checked, so the Replace output
            // keeps its incoming value.
            chkReplace = new CheckBox { Text = Strings.Get("Tags_Replace"), Checked = d.Replace,
                                        Enabled = d.PreviousFrames.Count > 0, AutoSize = true };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(chkReplace);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = replaceCaption, AutoSize = true,
                                          MaximumSize = new Size(820, 0), Margin = new Padding(20, 0, 3, 6) });

            // With right-to-left flow, the first button added (Cancel) sits at the far right and
            // OK sits to its left.
            var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = Strings.Get("Btn_Cancel"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            var ok = new Button { Text = Strings.Get("Btn_Confirm"), DialogResult = DialogResult.OK, Width = 160, Height = 30,
                                  Font = new Font(Font, FontStyle.Bold) };
            btns.Controls.Add(cancel); btns.Controls.Add(ok);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(btns);

            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(root);

            // Outputs change only on OK; Cancel, Escape or the window close box leave the data
            // object exactly as it was passed in.
            FormClosing += (s, e) =>
            {
                if (DialogResult == DialogResult.OK)
                {
                    data.WriteTags = chkTags.Checked;
                    data.Replace = chkReplace.Checked;
                }
            };
        }

        // "1.05 – 1.32"; a single value stays "0.86"
        internal static string Range(double a, double b)
        {
            string f(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);
            // Values less than 0.0005 apart count as equal; Range(0.86, 0.8603) gives "0.86",
            // while Range(0.86, 0.861) gives "0.86 – 0.861".
            return Math.Abs(a - b) < 0.0005 ? f(a) : f(a) + " – " + f(b);
        }
    }
}
