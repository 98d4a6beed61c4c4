/*
 * Builds the confirmation dialog that shows what a run will write into the model before it is
 * written. It shows a header with counts, the base support and a note about clearing, a bill of
 * materials with a totals row, a grid of groups whose section cells can be edited, and, when Diff
 * is non-null at construction, a per-section comparison grid. The form keeps one
 * PreviewConfirmData instance. Editing a group's section builds a new section map and passes it to
 * the Recompute delegate. The fresh results are copied into that same instance and Fill then
 * rebuilds all rows from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>Płyta sprawdzenia — co zaraz trafi do modelu, zanim trafi.</summary>
    internal sealed class PreviewConfirmData
    {
        /// <summary>
        /// Joints and Members feed the header line. ExistingJoints and ExistingFrames appear only
        /// when Clear is set and at least one of them is above zero.
        /// </summary>
        public int Joints, Members, ExistingJoints, ExistingFrames;
        public bool Clear;
        /// <summary>
        /// BaseSupport.None omits the support line. Any other value is shown through the string key
        /// "Sup_" plus the enum name.
        /// </summary>
        public BaseSupport Support;
        /// <summary>
        /// Fill lists each row and then appends one totals row that sums Count and TotalLength.
        /// </summary>
        public List<BillRow> Bill = new List<BillRow>();
        public List<SectionDiffRow> Diff; // null = brak punktu odniesienia do porównania
        /// <summary>
        /// May be null; Fill then reports zero groups.
        /// </summary>
        public List<TowerGroup> Groups;
        public string GroupPrefix;        // przedrostek z ustawień (do prezentacji)
        public bool WriteGroups;          // przełącznik z ustawień
        public bool GroupsAvailable;      // czy zapis grup jest dostępny

        // Przekroje wybrane dla grup (klucz grupy → numer przekroju); Recompute przelicza
        // podgląd dla nowej mapy, SectionLabel daje etykietę numeru przekroju.
        public Dictionary<string, int> GroupSections = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Receives the edited map. When null, ApplyEdit only stores the map and leaves the
        /// displayed rows unchanged. From the result, only Bill, Diff, Groups, Joints and Members
        /// are copied back.
        /// </summary>
        public System.Func<Dictionary<string, int>, PreviewConfirmData> Recompute;
        /// <summary>
        /// May be null, in which case the bill shows plain section numbers.
        /// </summary>
        public System.Func<int, string> SectionLabel;
    }

    internal sealed class PreviewConfirmForm : Form
    {
        /// <summary>
        /// Assigned once in the constructor; ApplyEdit later overwrites its fields in place.
        /// </summary>
        private PreviewConfirmData data;

        private readonly Label header, groupsNote;
        private readonly DataGridView bill, groups;
        /// <summary>
        /// Created only when the constructor's data has a Diff, so Fill skips the comparison grid
        /// while this is null.
        /// </summary>
        private DataGridView diff;

        public PreviewConfirmForm(PreviewConfirmData d)
        {
            data = d;
            Text = Strings.Get("Confirm_Title");
            Font = new System.Drawing.Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            // The window is made taller to leave room for the comparison grid.
            Size = new System.Drawing.Size(820, d.Diff != null ? 780 : 640);
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;

            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, Padding = new System.Windows.Forms.Padding(10),
            };

            // ── 1. Nagłówek: co zostanie zrobione ─────────────────────────
            header = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(780, 0),
                                 Margin = new System.Windows.Forms.Padding(3, 3, 3, 8) };
            // In this one-column layout, row styles and controls are added in pairs and in the
            // same order, so each style applies to the control added with it.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.Controls.Add(header);

            // ── 2. Bill of materials: rola · ile · przekrój · łączna długość ────
            bill = Grid();
            Col(bill, "Col_Role", 160, false);
            Col(bill, "Col_Count", 70, true);
            Col(bill, "Col_Section", 70, true);
            Col(bill, "Col_TotalLength", 100, true);
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
            rootLayout.Controls.Add(bill);

            // ── 3. Grupy ──────────────────────────────────────────────────
            groupsNote = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(780, 0),
                                     Margin = new System.Windows.Forms.Padding(3, 10, 3, 4) };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.Controls.Add(groupsNote);

            // The grid is editable so that its Section cells accept input; every edit ends in
            // OnGroupEdited.
            groups = TowerForm.MakeGroupGrid(editable: true);
            groups.Columns["Pick"].Visible = false;    // tu pokazujemy grupy — nie do wyboru
            groups.CellEndEdit += OnGroupEdited;       // zmiana przekroju grupy przelicza podgląd
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
            rootLayout.Controls.Add(groups);

            // ── 4. Δ modelu (gdy istnieje punkt odniesienia) ──────────────
            if (d.Diff != null)
            {
                rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                rootLayout.Controls.Add(new Label
                {
                    Text = Strings.Get("Confirm_Diff"), AutoSize = true,
                    Margin = new System.Windows.Forms.Padding(3, 10, 3, 4),
                    Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                });
                diff = Grid();
                Col(diff, "Col_Section", 60, true);
                Col(diff, "Col_SectionName", 140, false);
                Col(diff, "Col_OldCount", 70, true);
                Col(diff, "Col_NewCount", 70, true);
                Col(diff, "Col_DeltaCount", 60, true);
                Col(diff, "Col_OldLength", 90, true);
                Col(diff, "Col_NewLength", 90, true);
                rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
                rootLayout.Controls.Add(diff);
            }

            // ── Przyciski (dole, "Wykonaj" domyślne) ──────────────────────
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                                                FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = Strings.Get("Btn_Cancel"),
                                      DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            var ok = new Button { Text = Strings.Get("Btn_Confirm"), DialogResult = DialogResult.OK,
                                  Width = 160, Height = 30,
                                  Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) };
            // With a right-to-left flow, the first control added sits at the far edge, so Cancel
            // ends up outermost and Confirm sits next to it.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.Controls.Add(buttons);

            // Enter confirms and Esc cancels. Both buttons carry a DialogResult, so clicking
            // either closes the dialog with that result.
            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(rootLayout);
            // Runs only after every grid exists, because Fill writes into all of them.
            Fill(d);
        }

        /// <summary>Pierwsze wypełnienie i przebudowa po zmianie przekroju grupy.</summary>
        private void Fill(PreviewConfirmData d)
        {
            var head = Strings.Format("Confirm_Header", d.Joints, d.Members);
            if (d.Support != BaseSupport.None) head += System.Environment.NewLine +
                                                       Strings.Format("Confirm_Support", Strings.Get("Sup_" + d.Support));
            // The clearing note is skipped when there is nothing in the model to remove.
            if (d.Clear && (d.ExistingJoints > 0 || d.ExistingFrames > 0))
                head += System.Environment.NewLine +
                        Strings.Format("Confirm_Clear", d.ExistingJoints, d.ExistingFrames);
            header.Text = head;

            // Cleared first because Fill runs again after every group edit.
            bill.Rows.Clear();
            int totalCount = 0; double totalLen = 0;
            foreach (var r in d.Bill) {
                var sec = r.Section.ToString(System.Globalization.CultureInfo.CurrentCulture);
                if (d.SectionLabel != null) {
                    // etykieta przekroju bez dopisku w nawiasie; pusta etykieta zostawia numer
                    var lab = d.SectionLabel(r.Section) ?? "";
                    // The label is cut at the first " (", so "IPE 200 (x)" becomes "IPE 200". A
                    // label that starts with " (" gives p = 0 and stays whole, and an empty label
                    // falls back to the number.
                    int p = lab.IndexOf(" (", System.StringComparison.Ordinal);
                    sec = p > 0 ? lab.Substring(0, p) : (lab.Length > 0 ? lab : sec);
                }
                bill.Rows.Add(Strings.Get("Kind_" + r.Kind), r.Count, sec,
                              r.TotalLength.ToString("N2", System.Globalization.CultureInfo.CurrentCulture));
                totalCount += r.Count; totalLen += r.TotalLength;
            }
            // The totals row leaves the section cell empty, since it sums across sections.
            bill.Rows.Add(Strings.Get("Total"), totalCount, "", totalLen.ToString("N2", System.Globalization.CultureInfo.CurrentCulture));

            int n = d.Groups?.Count ?? 0;
            string line = Strings.Format("Confirm_Groups", n);
            if (d.WriteGroups)
                line += " " + (d.GroupsAvailable
                    ? Strings.Format("Confirm_GroupsWritten", TowerGroups.NameOf(d.GroupPrefix, "..."))
                    : Strings.Get("Confirm_GroupsUnavailable"));
            groupsNote.Text = line;
            TowerForm.FillGroupGrid(groups, d.Groups, d.SectionLabel, d.GroupPrefix);

            if (diff != null && d.Diff != null)
            {
                diff.Rows.Clear();
                foreach (var r in d.Diff) {
                    // Positive deltas get an explicit "+", so 3 shows as "+3"; negative values
                    // carry their own sign, and zero shows as "0".
                    int ri = diff.Rows.Add(r.Section, r.Name ?? "", r.OldCount, r.NewCount,
                                            (r.DeltaCount > 0 ? "+" : "") + r.DeltaCount.ToString(),
                                            r.OldLength.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                                            r.NewLength.ToString("N2", System.Globalization.CultureInfo.CurrentCulture));
                    // Increases are shaded green and decreases red; rows with an unchanged count
                    // keep the default colour.
                    if (r.DeltaCount != 0)
                        diff.Rows[ri].DefaultCellStyle.BackColor =
                            r.DeltaCount > 0 ? System.Drawing.Color.FromArgb(225, 245, 225)
                                              : System.Drawing.Color.FromArgb(250, 225, 225);
                }
            }
        }

        /// <summary>Odczyt edycji przekroju grupy i przeliczenie całej płyty.</summary>
        private void OnGroupEdited(object sender, DataGridViewCellEventArgs e) {
            // Ignores the header row (index -1) and any column other than Section.
            if (e.RowIndex < 0 || groups.Columns[e.ColumnIndex].Name != "Section") return;
            var row = groups.Rows[e.RowIndex];
            // The row Tag holds the group key. A null key, or a cell the parser cannot read,
            // leaves the map unchanged.
            var key = row.Tag as string;
            var sec = TowerForm.ParseGroupSectionCell(row.Cells["Section"]);
            if (key == null || sec == null) return;
            ApplyEdit(key, sec.Value);
        }

        /// <summary>Zastosuj edycję: nowa mapa przekrojów → Recompute → przebudowa wierszy.</summary>
        internal void ApplyEdit(string key, int sec) {
            // Edits a copy, so data.GroupSections is untouched if Recompute throws.
            var next = new Dictionary<string, int>(data.GroupSections, System.StringComparer.OrdinalIgnoreCase);
            // przekrój ≤ 0 usuwa wybór dla grupy
            if (sec > 0) next[key] = sec; else next.Remove(key);
            if (data.Recompute == null) { data.GroupSections = next; return; }
            var fresh = data.Recompute(next);
            // Refills the existing dictionary rather than swapping the reference, so anyone
            // holding that instance sees the map the displayed results were computed from.
            data.GroupSections.Clear();
            foreach (var kv in next) data.GroupSections[kv.Key] = kv.Value;   // baza uzgodniona z recompute'm
            data.Bill = fresh.Bill; data.Diff = fresh.Diff; data.Groups = fresh.Groups;
            data.Joints = fresh.Joints; data.Members = fresh.Members;
            // With a handle, the rebuild is queued with BeginInvoke so it runs after the current
            // event, such as CellEndEdit on the groups grid, has returned. Before the handle
            // exists, BeginInvoke is not usable, so Fill runs directly.
            if (IsHandleCreated) BeginInvoke(new System.Action(() => Fill(data)));
            else Fill(data);
        }

        /// <summary>
        /// Exposes the shared instance, including the GroupSections map used by the last recompute.
        /// </summary>
        internal PreviewConfirmData Data { get { return data; } }

        // ─── konstrukcja siatek ───

        private static DataGridView Grid() => new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = System.Drawing.SystemColors.Window, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        };

        /// <summary>
        /// FillWeight makes the column widths proportional to w. Sorting is disabled so the totals
        /// row stays last, and right-aligned columns are meant for numbers.
        /// </summary>
        private static void Col(DataGridView g, string key, int w, bool right)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = Strings.Get(key), FillWeight = w,
                                                    SortMode = DataGridViewColumnSortMode.NotSortable };
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns.Add(c);
        }
    }
}
