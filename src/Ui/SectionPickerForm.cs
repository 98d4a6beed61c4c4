/*
 * Lets the user pick a section number from a catalog list. The filter text narrows rows by name,
 * shape, dimensions, number or localized source name. Grid selection and the number field mirror
 * each other, and the filling flag stops either side from echoing programmatic changes back. A
 * double-click returns the clicked row's number at once; OK returns the highlighted row or,
 * failing that, the field's value; the default button returns 0. With a host window, import,
 * create and delete buttons call into the host and reload the catalog, and the constructor sizes
 * the window from its toolbar, buttons and column headers, limited to the screen's working area.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>Selektor numeru przekroju: filtrowanie po nazwie, profilu, wymiarach, numerze lub
    /// źródle; dwuklik wybiera wiersz, a pole numeru pozwala wpisać numer ręcznie.</summary>
    internal sealed class SectionPickerForm : Form
    {
        /// <summary>
        /// Each row's Tag holds its section number, which stays correct after filtering or sorting.
        /// </summary>
        private readonly DataGridView grid;
        private readonly TextBox filter;
        private readonly NumericUpDown number;
        /// <summary>
        /// Replaced by Reload after an import, create or delete.
        /// </summary>
        private List<SectionEntry> all;
        private readonly TowerForm host;
        /// <summary>
        /// Stays null when there is no host, and every delete-related step checks for that.
        /// </summary>
        private Button delButton;

        /// <summary>Wybrany / wpisany przekrój.</summary>
        public int SelectedSection { get; private set; }

        /// <summary>Najmniejsza szerokość okna selektora.</summary>
        internal const int DefaultPickerWidth = 900;

        /// <summary>
        /// At least DefaultPickerWidth, unless the screen's working area is narrower.
        /// </summary>
        internal int RequiredWidth { get; private set; }

        /// <summary><c>filling</c> tłumi słuchaczy podczas programowego wypełniania siatki i pola
        /// numeru. <c>chosenByClick</c> oznacza wybór dwuklikiem, którego zamknięcie okna nie
        /// nadpisuje (<c>SelectedSection</c>).</summary>
        private bool filling;
        /// <summary>
        /// When set, FormClosing keeps the number already stored by the double-click.
        /// </summary>
        private bool chosenByClick;

        /// <summary>
        /// With no host there are no import, create or delete buttons, and the default button stays
        /// disabled.
        /// </summary>
        public SectionPickerForm(List<SectionEntry> catalog, int current)
            : this(null, catalog, current, false) { }

        /// <summary>Z <paramref name="host"/> (okno główne): przyciski „Importuj profil" /
        /// „Kreuj przekrój" / „Usuń" w górnym pasku selektora.</summary>
        public SectionPickerForm(TowerForm host, List<SectionEntry> catalog, int current)
            : this(host, catalog, current, false) { }

        /// <summary><paramref name="allowClear"/>: udostępnia przycisk wyboru domyślnego
        /// (przekrój 0).</summary>
        public SectionPickerForm(TowerForm host, List<SectionEntry> catalog, int current, bool allowClear)
        {
            // Keeps the catalog list by reference; FillRows reads it again on every refill.
            this.host = host;
            all = catalog;
            Text = Strings.Get("Picker_Title");
            Font = new System.Drawing.Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(720, 560);
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new System.Windows.Forms.Padding(10) };

            var topRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            topRow.Controls.Add(new Label { Text = Strings.Get("Picker_Filter"), AutoSize = true, Margin = new System.Windows.Forms.Padding(3, 7, 3, 3) });
            filter = new TextBox { Width = 180 };
            topRow.Controls.Add(filter);
            topRow.Controls.Add(new Label { Text = Strings.Get("Picker_Number"), AutoSize = true, Margin = new System.Windows.Forms.Padding(12, 7, 3, 3) });
            // The starting value is clamped to the range 1 to MaxSectionNumber, so a current value
            // of 0 starts at 1.
            number = new NumericUpDown { Minimum = 1, Maximum = TowerValidator.MaxSectionNumber, Width = 80, Value = System.Math.Max(1, System.Math.Min(TowerValidator.MaxSectionNumber, current)) };
            topRow.Controls.Add(number);
            if (host != null)
            {
                var imp = new Button { Text = Strings.Get("Btn_ImportSection"), AutoSize = true,
                                       Margin = new System.Windows.Forms.Padding(12, 3, 3, 3) };
                var cre = new Button { Text = Strings.Get("Btn_CreateSection"), AutoSize = true,
                                       Margin = new System.Windows.Forms.Padding(6, 3, 3, 3) };
                // The host both returns an id and receives AfterEdit as a callback. AfterEdit
                // ignores ids of 0 or below, so a cancelled action leaves the grid as it is.
                imp.Click += (s, e) => AfterEdit(host.ImportSectionInteractive(AfterEdit));
                cre.Click += (s, e) => AfterEdit(host.CreateSectionInteractive(AfterEdit));
                topRow.Controls.Add(imp);
                topRow.Controls.Add(cre);
                delButton = new Button { Name = "btnDeleteSection", Text = Strings.Get("Btn_DeleteSection"),
                                         AutoSize = true, Margin = new System.Windows.Forms.Padding(6, 3, 3, 3),
                                         Enabled = false };
                delButton.Click += (s, e) => {
                    // numer z Tag bieżącego wiersza
                    var id = grid.CurrentRow != null && grid.CurrentRow.Tag is int
                        ? (int)grid.CurrentRow.Tag : 0;
                    if (!host.DeletePendingSectionInteractive(this, id)) return;
                    // Passing -1 matches no row, so Reload selects the first row after a deletion.
                    Reload(host.SectionCatalog(true), -1);
                };
                topRow.Controls.Add(delButton);
            }
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(topRow);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = System.Drawing.SystemColors.Window, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            // The FillWeight values set relative column widths. Sorting is on; it reorders rows,
            // but the Tag values keep each row's number.
            foreach (var col in new[] { new {K="Col_Index", W=40}, new {K="Col_Name", W=140},
                                        new {K="Col_Shape", W=50}, new {K="Col_Dimensions", W=120},
                                        new {K="Col_Area", W=70}, new {K="Col_Source", W=90} })
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Strings.Get(col.K), FillWeight = col.W,
                                                               SortMode = DataGridViewColumnSortMode.Automatic });
            // An empty or null catalog leaves the grid disabled.
            grid.Enabled = catalog != null && catalog.Count > 0;
            // Only user-driven selection changes update the number field.
            grid.SelectionChanged += (s, e) => { if (!filling) SyncNumberFromGrid(); };
            grid.CellDoubleClick += (s, e) =>
            {
                // Ignores header clicks and rows without an int Tag.
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count || !(grid.Rows[e.RowIndex].Tag is int)) return;
                SelectedSection = (int)grid.Rows[e.RowIndex].Tag;
                chosenByClick = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.Controls.Add(grid);

            // A refill keeps the number field's value as the row to highlight, so the choice
            // survives filtering when that row still matches.
            filter.TextChanged += (s, e) => { Fill((int)number.Value); };
            // Filled once the grid has its handle: Mono's grid selects its first row when the handle is created.
            Load += (s, e) => Fill(current);
            // Fill suppresses it, so the initial fill does not trigger a row search.
            number.ValueChanged += (s, e) =>
            {
                if (filling) return;
                // Typing or spinning a number highlights the matching row, or clears the selection
                // when no row matches.
                SelectRowFor((int)number.Value);
            };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = Strings.Get("Btn_Cancel"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            var ok = new Button { Text = Strings.Get("Btn_Select"), DialogResult = DialogResult.OK, Width = 110, Height = 30 };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);

            // Przycisk domyślny zwraca przekrój 0; aktywny tylko przy allowClear.
            bool cleared = false;
            if (delButton != null)
            {
                // Registered only when the delete button exists; the enabled state is kept in step
                // with the current row.
                grid.SelectionChanged += (s, e) => UpdateDeleteEnabled();
                UpdateDeleteEnabled();
            }
            var defBtn = new Button { Name = "btnSecDefault", Text = Strings.Get("Btn_SecDefault"),
                                      AutoSize = true, MinimumSize = new System.Drawing.Size(130, 30),
                                      Height = 30, Margin = new System.Windows.Forms.Padding(12, 3, 3, 3),
                                      Enabled = allowClear };
            // Returns section 0. The allowClear check repeats the button's Enabled state.
            defBtn.Click += (s, e) => {
                if (!allowClear) return;
                cleared = true; SelectedSection = 0; DialogResult = DialogResult.OK; Close();
            };
            buttons.Controls.Add(defBtn);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(buttons);

            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(layout);
            // The window is widened so that the toolbar, the buttons and all column headers fit.
            // The chrome term is the frame width: for example, a 720-pixel window with a 704-pixel
            // client area gives 16. If the headers need 820 client pixels including padding, the
            // width is max(900, 820 + 16 + 16) = 900.
            var toolbarWidth = topRow.GetPreferredSize(System.Drawing.Size.Empty).Width + topRow.Margin.Horizontal;
            var buttonsWidth = buttons.GetPreferredSize(System.Drawing.Size.Empty).Width + buttons.Margin.Horizontal;
            var requiredContentWidth = System.Math.Max(toolbarWidth, buttonsWidth);
            var scrollWidth = SystemInformation.VerticalScrollBarWidth + 4;
            foreach (DataGridViewColumn column in grid.Columns)
                scrollWidth += System.Math.Max(column.MinimumWidth,
                    TextRenderer.MeasureText(column.HeaderText,
                        grid.ColumnHeadersDefaultCellStyle.Font ?? Font).Width + 28);
            requiredContentWidth = System.Math.Max(requiredContentWidth, scrollWidth);
            var chrome = Width - ClientSize.Width;
            var requiredClientWidth = requiredContentWidth + layout.Padding.Horizontal;
            RequiredWidth = System.Math.Max(DefaultPickerWidth, requiredClientWidth + chrome + 16);
            // Uses the working area of the screen under the mouse cursor.
            var workingWidth = Screen.FromPoint(Cursor.Position).WorkingArea.Width;
            if (RequiredWidth > workingWidth)
                RequiredWidth = workingWidth;
            // Minimum: wymagana szerokość treści, ograniczona do obszaru roboczego ekranu.
            MinimumSize = new System.Drawing.Size(System.Math.Min(RequiredWidth, requiredClientWidth + chrome + 16), 400);
            // Applied after MinimumSize, so it never falls below that minimum.
            Width = RequiredWidth;
            FormClosing += (s, e) => {
                // Cancel leaves SelectedSection as it was.
                if (DialogResult != DialogResult.OK) return;
                if (cleared) { SelectedSection = 0; return; }
                // A double-click has already stored its row; otherwise the row or field choice is
                // read here, for example when OK or Enter is used.
                if (!chosenByClick) SelectedSection = CurrentChoice();
            };
        }

        /// <summary>
        /// Enabled only when the current row's number is known to the host's FindPending.
        /// </summary>
        private void UpdateDeleteEnabled() {
            // usunąć można tylko oczekujący przekrój
            if (delButton == null || host == null) return;
            delButton.Enabled = grid.CurrentRow != null && grid.CurrentRow.Tag is int
                                && host.FindPending((int)grid.CurrentRow.Tag) != null;
        }
        /// <summary>
        /// Reloads the catalog and highlights the section the host returned.
        /// </summary>
        private void AfterEdit(int sectionId) {
            if (sectionId <= 0 || host == null) return;
            // odśwież katalog i podświetl nowy przekrój
            Reload(host.SectionCatalog(true), sectionId);
        }

        /// <summary>Przeładuj katalog; gdy wskazanego przekroju nie ma wśród wierszy,
        /// podświetl pierwszy wiersz.</summary>
        internal void Reload(List<SectionEntry> catalog, int sectionId)
        {
            // Replaces the list and enables the grid only when it has entries.
            all = catalog;
            grid.Enabled = all != null && all.Count > 0;
            Fill(sectionId);
            // When the requested id is not among the rows after the refill, the first row is
            // selected so something stays highlighted. An id of 0 skips this fallback.
            if (sectionId != 0 && HighlightedId() != sectionId && grid.Rows.Count > 0)
            {
                grid.CurrentCell = grid.Rows[0].Cells[0];
                grid.Rows[0].Selected = true;
            }
            // Copies the final highlight into the number field.
            SyncNumberFromGrid();
        }

        /// <summary>Choice highlighted by the user: selected row, then the current row if it is
        /// selected. Nic nie jest zaznaczone → brak wyboru.</summary>
        internal int? HighlightedId() {
            // Returns null before the grid has been assigned.
            if (grid == null) return null;
            if (grid.SelectedRows.Count > 0 && grid.SelectedRows[0].Tag is int)
                return (int)grid.SelectedRows[0].Tag;
            // bieżący wiersz liczy się tylko wtedy, gdy jest zaznaczony
            if (grid.CurrentRow != null && grid.CurrentRow.Selected
                && grid.CurrentRow.Tag is int)
                return (int)grid.CurrentRow.Tag;
            return null;
        }

        /// <summary>Wybór po „Zatwierdź": podświetlony wiersz, a gdy go brak — wartość pola numeru.</summary>
        internal int CurrentChoice() {
            // When no row is highlighted, for example because the filter hid it, the field's typed
            // number is returned.
            var high = HighlightedId();
            return high.HasValue ? high.Value : (int)number.Value;
        }

        /// <summary>
        /// Copies the highlighted number into the field, clamped to 1 to MaxSectionNumber. The
        /// filling flag stops ValueChanged from calling SelectRowFor in return.
        /// </summary>
        private void SyncNumberFromGrid() {
            var hi = HighlightedId();
            if (!hi.HasValue) return;
            int id = System.Math.Max(1, System.Math.Min(TowerValidator.MaxSectionNumber, hi.Value));
            if ((int)number.Value != id)
            {
                filling = true;
                try { number.Value = id; } finally { filling = false; }
            }
        }

        /// <summary>
        /// The selection is cleared before searching. When no row has the number, nothing stays
        /// selected and CurrentChoice falls back to the field.
        /// </summary>
        private void SelectRowFor(int id)
        {
            filling = true;
            try
            {
                grid.ClearSelection();
                foreach (DataGridViewRow r in grid.Rows)
                    if (r.Tag is int && (int)r.Tag == id)
                    {
                        grid.CurrentCell = r.Cells[0]; r.Selected = true; break;
                    }
            }
            finally { filling = false; }
        }

        /// <summary>
        /// Any value other than library or created is shown as the Ams source text.
        /// </summary>
        internal static string SourceText(int source)
        {
            switch (source)
            {
                case SectionEntry.SourceLibrary: return Strings.Get("Src_Library");
                case SectionEntry.SourceCreated: return Strings.Get("Src_Created");
                default: return Strings.Get("Src_Ams");
            }
        }

        /// <summary>
        /// The filling flag covers the row rebuild, so selection events raised while rows are added
        /// neither update the number field nor trigger a row search.
        /// </summary>
        private void Fill(int current)
        {
            filling = true;
            try { FillRows(current); }
            finally { filling = false; }
            // przewiń do podświetlonego wiersza, gdy jest poza widokiem
            if (current > 0 && HighlightedId() == current)
                try
                {
                    // Scrolls only when the highlighted row lies outside the visible rows. Any
                    // exception from this adjustment is ignored, because the rows are already
                    // filled.
                    int row = grid.CurrentRow.Index;
                    if (row >= 0 && (row < grid.FirstDisplayedScrollingRowIndex ||
                                      row >= grid.FirstDisplayedScrollingRowIndex + System.Math.Max(1, grid.DisplayedRowCount(false))))
                        grid.FirstDisplayedScrollingRowIndex = row;
                }
                catch { }
            // Runs outside the flag so the field reflects the row that ended up highlighted.
            SyncNumberFromGrid();
        }

        /// <summary>
        /// Rebuilds the rows from the catalog, applying the filter and highlighting the row for
        /// current.
        /// </summary>
        private void FillRows(int current)
        {
            grid.Rows.Clear();
            if (all == null) return;
            bool found = false;
            // The mask is trimmed; an empty mask shows every entry.
            var mask = filter.Text.Trim();
            foreach (var e in all)
            {
                var source = SourceText(e.Source);
                // Matching is case-insensitive in the current culture, against the joined name,
                // shape, dimensions and number or against the localized source text. For example,
                // "200" keeps entry 200 and any name containing 200.
                if (mask.Length > 0 &&
                    (e.Name + " " + e.Shape + " " + e.Dimensions + " " + e.Index.ToString()).IndexOf(mask,
                        System.StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    source.IndexOf(mask, System.StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                int ri = grid.Rows.Add(e.Index, e.Name, e.Shape, e.Dimensions,
                    e.Area > 0 ? e.Area.ToString("0.#####", System.Globalization.CultureInfo.CurrentCulture) : "",
                    source);
                // Entries that do not come from Ams are coloured blue.
                if (e.Source != SectionEntry.SourceAms)
                    grid.Rows[ri].DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(0, 90, 160);
                // numer w Tag: po filtrowaniu indeks wiersza się zmienia, numer nie
                grid.Rows[ri].Tag = e.Index;
                // The selection is cleared before each match, so if several rows share the number,
                // only the last one stays selected.
                if (e.Index == current)
                {
                    grid.CurrentCell = grid.Rows[ri].Cells[0];
                    grid.ClearSelection();
                    grid.Rows[ri].Selected = true;
                    found = true;
                }
            }
            // bez trafienia nic nie zostaje zaznaczone
            if (!found) grid.ClearSelection();
        }
    }
}
