/*
 * Shows a Windows Forms dialog for choosing a section from a section library. A filter bar
 * (library, category, search text) feeds a list, and the selected row drives a scaled outline
 * preview and a property summary. Choosing a library runs LoadLibrary, which rebuilds the
 * categories and then calls RefillList. RefillList re-filters the rows and reselects one, and each
 * selection change runs ShowSelected. Accept either closes with OK or, when AddHandler is set,
 * passes the row to the handler and stays open. SectionPreviewPanel fits the outline into its area
 * and labels its overall width and height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;

namespace DRADEREX.AddIns.Shared.Sections
{
    /// <summary>
    /// Picker: left list (filter / search), right = live preview +
    /// properties of the selected section. There is deliberately **no Apply button inside
    /// the dialog**: the caller wires <see cref="AddHandler"/> which applies the row
    /// immediately (and returns a status message, shown in a green line) without closing,
    /// so the engineer can add a whole table of members by clicking rows one after
    /// another. Double-click / OK also accepts and closes. Left panel 1/3, preview 2/3.
    /// </summary>
    public sealed class SectionPickerForm : Form
    {
        /// <summary>
        /// Set only by Accept, so it stays null after Cancel, and SelectedLibrary and SelectedLabel
        /// then return empty strings.
        /// </summary>
        public LibrarySection Selected { get; private set; }
        public string SelectedLibrary => Selected?.Library ?? "";
        public string SelectedLabel => Selected?.Label ?? "";

        private readonly AmsLanguage lang;
        private readonly string folder;
        private readonly ComboBox cbLib, cbCat;
        private readonly TextBox txtSearch;
        private readonly ListBox list;
        private readonly SectionPreviewPanel preview;
        private readonly Label lblProps, lblCount;
        private readonly Button btnOk, btnCancel;
        private readonly Label lblStatus;
        /// <summary>
        /// Backing field for AddHandler; when null, Accept closes the dialog with OK instead of
        /// calling a handler.
        /// </summary>
        private Func<LibrarySection, string> addHandler;
        /// <summary>
        /// Rows of the current library after the category restriction; the list shows a filtered
        /// subset of these.
        /// </summary>
        private List<LibrarySection> all = new List<LibrarySection>();
        /// <summary>
        /// Category keys of all, in the same order as the cbCat items after the leading "All"
        /// entry, so cbCat index i maps to cats[i - 1] and index 0 means no category filter.
        /// </summary>
        private List<string> cats = new List<string>();
        /// <summary>
        /// True while LoadLibrary rebuilds cbCat, so the SelectedIndexChanged raised by that
        /// rebuild does not refill the list halfway through; LoadLibrary refills it once at the
        /// end.
        /// </summary>
        private bool loading;
        private readonly HashSet<string> allowed; // null = all categories allowed
        /// <summary>
        /// Label to select on the next RefillList. RefillList clears it, so the caller's initial
        /// label is restored only on the first fill.
        /// </summary>
        private string pendingLabel;

        public SectionPickerForm(AmsLanguage language, IEnumerable<string> libraries,
            string initialLibrary, string initialLabel, IEnumerable<string> categories = null)
        {
            lang = language;
            folder = SectionLibrary.LibraryFolder();
            // Matching ignores case, so "pipe" and "PIPE" name the same allowed category.
            allowed = categories == null ? null : new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
            bool rtl = AmsLanguages.IsRightToLeft(lang);
            this.Text = SectionPickerText.Get(lang, "Title");
            this.Font = new Font("Segoe UI", 9f);
            this.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
            this.RightToLeftLayout = rtl;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(760, 520);
            this.MinimumSize = new Size(600, 400);
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.KeyPreview = true;

            // ----- filter bar -----
            var top = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 6, Height = 34, Padding = new Padding(6, 6, 6, 0) };
            // Auto-sized label columns alternate with percent-sized input columns; the percentages
            // (38 + 30 + 32 = 100) split the width left over after the labels.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            cbLib = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cbCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            txtSearch = new TextBox { Dock = DockStyle.Fill };
            top.Controls.Add(Lbl("Library"), 0, 0);
            top.Controls.Add(cbLib, 1, 0);
            top.Controls.Add(Lbl("Category"), 2, 0);
            top.Controls.Add(cbCat, 3, 0);
            top.Controls.Add(Lbl("Search"), 4, 0);
            top.Controls.Add(txtSearch, 5, 0);

            // FixedPanel.Panel1 keeps the list width constant when the form is resized; the 260 is
            // replaced by a third of the width once the form is shown.
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 260, FixedPanel = FixedPanel.Panel1 };
            list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            split.Panel1.Controls.Add(list);
            split.Panel1.Padding = new Padding(6);

            preview = new SectionPreviewPanel { Dock = DockStyle.Fill };
            // Monospaced font and forced left-to-right keep the property columns aligned even when
            // the rest of the form is right-to-left.
            lblProps = new Label { Dock = DockStyle.Bottom, Height = 64, Font = new Font("Consolas", 9f), RightToLeft = RightToLeft.No };
            split.Panel2.Controls.Add(preview);
            split.Panel2.Controls.Add(lblProps);
            split.Panel2.Padding = new Padding(6);

            // ----- bottom bar -----
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            // Cancel closes through its DialogResult, while OK has none, so Accept decides whether
            // the dialog closes or stays open in add mode.
            btnCancel = new Button { Text = SectionPickerText.Get(lang, "Cancel"), DialogResult = DialogResult.Cancel, Width = 100, Height = 28 };
            // Starts disabled; ShowSelected enables it only while a row is selected.
            btnOk = new Button { Text = SectionPickerText.Get(lang, "Ok"), Width = 110, Height = 28, Enabled = false };
            lblCount = new Label { AutoSize = true, Padding = new Padding(0, 7, 20, 0) };
            btnOk.Click += (s, e) => Accept();
            // status line next to the buttons: in add mode it shows the result of
            // each add, in green
            lblStatus = new Label { AutoSize = true, Padding = new Padding(0, 7, 12, 0), ForeColor = Color.FromArgb(0, 110, 40), Visible = false };
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(lblCount);
            bottom.Controls.Add(lblStatus);

            // Enter presses OK, so in add mode Enter adds the selected row; Esc presses Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // WinForms docks the last-added control first, so top and bottom claim their edges
            // before split fills the remaining space.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(top);
            Shown += (s, e) =>
            {
                // A third of the client width, but at least 200 px; for example, 744 px gives 248.
                // The catch ignores a distance the SplitContainer rejects when the form is very
                // narrow.
                try { split.SplitterDistance = System.Math.Max(200, ClientSize.Width / 3); } catch { }
                txtSearch.Focus();
            };

            // When no libraries are passed in, every library found in the library folder is
            // offered.
            foreach (string lb in (libraries != null ? libraries.ToList() : SectionLibrary.ListLibraries(folder)))
                cbLib.Items.Add(lb);
            cbLib.SelectedIndexChanged += (s, e) => LoadLibrary();
            // The loading guard keeps cbCat changes made inside LoadLibrary from refilling the
            // list early.
            cbCat.SelectedIndexChanged += (s, e) => { if (!loading) RefillList(); };
            txtSearch.TextChanged += (s, e) => RefillList();
            txtSearch.KeyDown += (s, e) =>
            {
                // Down arrow in the search box moves focus to the list and selects the first row
                // if none is selected, so search, arrow and Enter work without the mouse.
                if (e.KeyCode == Keys.Down && list.Items.Count > 0) { list.Focus(); if (list.SelectedIndex < 0) list.SelectedIndex = 0; e.Handled = true; }
            };
            list.SelectedIndexChanged += (s, e) => ShowSelected();
            list.DoubleClick += (s, e) => { if (list.SelectedItem != null) Accept(); };

            // RefillList consumes this label once it is reached through the SelectedIndex
            // assignment below.
            pendingLabel = initialLabel;
            int li = -1;
            if (!string.IsNullOrWhiteSpace(initialLibrary))
            { // restore the caller's library
                for (int i = 0; i < cbLib.Items.Count; i++)
                    if (string.Equals(cbLib.Items[i].ToString(), initialLibrary.Trim(), StringComparison.OrdinalIgnoreCase)) { li = i; break; }
            }
            // When the caller's library is not found, the AISC14M library is preferred;
            // FirstOrDefault returns 0 when it is missing, so the first library is used instead.
            if (li < 0)
                li = Enumerable.Range(0, cbLib.Items.Count)
                    .FirstOrDefault(i => cbLib.Items[i].ToString().Equals("AISC14M", StringComparison.OrdinalIgnoreCase));
            // Setting SelectedIndex raises SelectedIndexChanged, which runs LoadLibrary and,
            // through it, the first RefillList.
            if (cbLib.Items.Count > 0)
                cbLib.SelectedIndex = Math.Max(0, li);
            else
                lblProps.Text = string.Format(SectionPickerText.Get(lang, "NoLib"), folder);
        }

        private Label Lbl(string key)
            => new Label { Text = SectionPickerText.Get(lang, key), AutoSize = true, Margin = new Padding(3, 6, 3, 0) };

        private void LoadLibrary()
        {
            loading = true;
            try
            {
                Cursor = Cursors.WaitCursor;
                string lib = cbLib.SelectedItem == null ? "" : cbLib.SelectedItem.ToString();
                // A failed load is treated as an empty library, not as an error.
                try { all = SectionLibrary.Load(folder, lib); }
                catch { all = new List<LibrarySection>(); }
                // one or several categories only
                if (allowed != null)
                    all = all.Where(s => allowed.Contains(s.Category)).ToList();
                // Remembers the current category key so the same category can be selected again in
                // the newly loaded library.
                string keep = cbCat.SelectedIndex > 0 && cbCat.SelectedIndex <= cats.Count ? cats[cbCat.SelectedIndex - 1] : null;
                cats = SectionLibrary.Categories(all);
                cbCat.Items.Clear();
                cbCat.Items.Add(SectionPickerText.Get(lang, "All"));
                foreach (string c in cats) cbCat.Items.Add(SectionPickerText.CategoryName(lang, c));
                // FindIndex returns -1 when the key is absent, so ci becomes 0 ("All"); a key
                // found at index 2 gives ci = 3 because of the leading "All" item.
                int ci = keep == null ? 0 : cats.FindIndex(c => c.Equals(keep, StringComparison.OrdinalIgnoreCase)) + 1;
                cbCat.SelectedIndex = Math.Max(0, ci);
            }
            finally
            {
                // Runs even if loading throws, so the guard flag and the wait cursor are always
                // reset.
                loading = false;
                Cursor = Cursors.Default;
            }
            RefillList();
        }

        private void RefillList()
        {
            // Null means "All", so Filter applies only the search text.
            string cat = cbCat.SelectedIndex > 0 && cbCat.SelectedIndex <= cats.Count ? cats[cbCat.SelectedIndex - 1] : null;
            var keep = list.SelectedItem as LibrarySection;
            // A pending initial label takes priority over the row that is currently selected.
            string want = pendingLabel ?? keep?.Label;
            pendingLabel = null;
            var rows = SectionLibrary.Filter(all, cat, txtSearch.Text);
            list.BeginUpdate();
            list.Items.Clear();
            foreach (LibrarySection s in rows) list.Items.Add(s);
            list.EndUpdate();
            // The wanted label is searched ignoring case; for example, want "w310x39" matches a
            // row labelled "W310X39". When it is not found, the first row is selected.
            int idx = want == null ? -1 : rows.FindIndex(s => s.Label.Equals(want, StringComparison.OrdinalIgnoreCase));
            if (idx < 0 && rows.Count > 0) idx = 0;
            // Setting SelectedIndex raises the list's SelectedIndexChanged and, through it,
            // ShowSelected when the index changes.
            list.SelectedIndex = idx;
            // An empty list may leave SelectedIndex unchanged at -1, raising no event, so the
            // preview and OK button are cleared explicitly.
            if (idx < 0) ShowSelected();
            // Shows the visible row count against the library total, for example 12 and 240.
            lblCount.Text = string.Format(SectionPickerText.Get(lang, "Count"), rows.Count, all.Count);
        }

        private void ShowSelected()
        {
            var s = list.SelectedItem as LibrarySection;
            preview.Section = s;
            btnOk.Enabled = s != null;
            lblProps.Text = s == null ? "" : Describe(lang, s);
        }

        /// <summary>Compact property block shown under the preview.</summary>
        public static string Describe(AmsLanguage lang, LibrarySection s)
        {
            // Invariant culture with up to three decimals, so 12.3456 shows as 12.346 regardless
            // of the user's locale.
            Func<double, string> f = v => v.ToString("0.###", CultureInfo.InvariantCulture);
            string u = s.Units;
            var lines = new List<string> { s.Label + "  [" + SectionPickerText.CategoryName(lang, s.Category) + "]" };
            var dims = new List<string>();
            // When an outer diameter exists it replaces h and b.
            if (s.Get("OD") > 0) dims.Add("OD=" + f(s.Get("OD")));
            else
            {
                if (s.Depth > 0) dims.Add("h=" + f(s.Depth));
                if (s.Width > 0) dims.Add("b=" + f(s.Width));
            }
            if (s.Get("TW") > 0) dims.Add("tw=" + f(s.Get("TW")));
            if (s.Get("TF") > 0) dims.Add("tf=" + f(s.Get("TF")));
            // The design thickness is shown only when there is no web thickness.
            if (s.Get("TDES") > 0 && s.Get("TW") <= 0) dims.Add("t=" + f(s.Get("TDES")));
            if (s.Get("DIS") > 0) dims.Add("s=" + f(s.Get("DIS")));
            // The unit is appended once, after the whole dimension line.
            if (dims.Count > 0) lines.Add(string.Join("  ", dims) + " " + u);
            if (s.Area > 0)
                lines.Add("A=" + f(s.Area) + " " + u + "²" + (s.Get("I33") > 0 ? "   I33=" + s.Get("I33").ToString("0.###E+0", CultureInfo.InvariantCulture) : ""));
            return string.Join(Environment.NewLine, lines);
        }

        private void Accept()
        {
            var s = list.SelectedItem as LibrarySection;
            if (s == null) return;
            Selected = s;
            if (addHandler != null)
            { // add-and-stay-open mode: apply, report, keep the dialog alive
                // The handler applies the row; its returned text becomes the green status line.
                string msg = addHandler(s);
                // A null message leaves the previous status in place.
                if (msg != null) lblStatus.Text = msg;
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// When set, every Add click calls the handler with the selected row, shows
        /// its status line below, and keeps the dialog open until Close is pressed.
        /// Without a handler set: classic pick dialog (OK applies and closes).
        /// </summary>
        public Func<LibrarySection, string> AddHandler
        {
            get { return addHandler; }
            set
            {
                addHandler = value;
                bool addMode = value != null;
                // Switching mode relabels the buttons: OK becomes Add and Cancel becomes Close.
                btnOk.Text = SectionPickerText.Get(lang, addMode ? "Add" : "Ok");
                btnCancel.Text = SectionPickerText.Get(lang, addMode ? "Close" : "Cancel");
                lblStatus.Visible = addMode;
            }
        }

        /// <summary>Refresh the status line from outside.</summary>
        public string StatusText { get { return lblStatus.Text; } set { lblStatus.Text = value ?? ""; } }

        /// <summary>Modal convenience wrapper returning the chosen row.</summary>
        public static bool Pick(IWin32Window owner, AmsLanguage lang, IEnumerable<string> libraries,
            ref string library, ref string label, IEnumerable<string> categories = null)
        {
            using (var dlg = new SectionPickerForm(lang, libraries, library, label, categories))
            {
                // Returns false on Cancel or when nothing was selected, leaving library and label
                // unchanged.
                if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Selected == null) return false;
                library = dlg.SelectedLibrary;
                label = dlg.SelectedLabel;
                return true;
            }
        }
    }

    /// <summary>Live preview of a profile's outline, scaled to fit, with dimensions.</summary>
    public sealed class SectionPreviewPanel : Panel
    {
        private LibrarySection section;
        public LibrarySection Section
        {
            get { return section; }
            // Invalidate schedules a repaint with the new section.
            set { section = value; Invalidate(); }
        }

        public SectionPreviewPanel()
        {
            // Double buffering keeps the outline from flickering while it is redrawn.
            DoubleBuffered = true;
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            // ResizeRedraw repaints the whole panel on resize, so the scale is recomputed for the
            // new size.
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Draw(e.Graphics, ClientRectangle, section);
        }

        public static void Draw(Graphics g, Rectangle area, LibrarySection s)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // When there is no outline, nothing is drawn beyond the existing background.
            var loops = SectionShapes.Outline(s);
            if (loops.Count == 0) return;
            float minX = loops.SelectMany(l => l).Min(p => p.X), maxX = loops.SelectMany(l => l).Max(p => p.X);
            float minY = loops.SelectMany(l => l).Min(p => p.Y), maxY = loops.SelectMany(l => l).Max(p => p.Y);
            // The 1e-6 minimum prevents division by zero for a degenerate outline.
            float w = Math.Max(1e-6f, maxX - minX), h = Math.Max(1e-6f, maxY - minY);
            // 68 px per axis (34 px per side) is kept free for the dimension lines. For example,
            // in a 400 x 300 area a 200 x 100 outline gives sc = min(332 / 200, 232 / 100) = 1.66.
            float sc = Math.Min((area.Width - 68) / w, (area.Height - 68) / h);
            // An area smaller than the margin gives a scale of zero or less, and nothing is drawn.
            if (sc <= 0) return;
            float cx = area.Left + area.Width / 2f, cy = area.Top + area.Height / 2f;
            float mx = (minX + maxX) / 2f, my = (minY + maxY) / 2f;
            // Centres the outline in the area and flips Y, because screen Y grows downward while
            // outline Y grows upward.
            Func<PointF, PointF> t = p => new PointF(cx + (p.X - mx) * sc, cy - (p.Y - my) * sc);
            // Alternate fill mode makes an inner loop a hole, for example the inside of a hollow
            // tube.
            using (var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate))
            {
                foreach (PointF[] l in loops) path.AddPolygon(l.Select(t).ToArray());
                using (var fill = new SolidBrush(Color.FromArgb(170, 190, 215)))
                    g.FillPath(fill, path);
                using (var pen = new Pen(Color.FromArgb(30, 60, 110), 1.5f))
                    g.DrawPath(pen, path);
            }
            // dimension arrows along bottom / right
            Func<double, string> f = v => v.ToString("0.##", CultureInfo.InvariantCulture);
            // oxLeft and oxRight are the left and right edges of the drawn outline, both measured
            // from cx; oyTop and oyBot are its top and bottom, measured from cy.
            float oxLeft = cx - w * sc / 2f, oxRight = cx + w * sc / 2f, oyTop = cy - h * sc / 2f, oyBot = cy + h * sc / 2f;
            using (var pen = new Pen(Color.Gray, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (var fnt = new Font("Segoe UI", 8f))
            {
                g.DrawLine(pen, oxLeft, oyBot + 14, oxRight, oyBot + 14);
                string tw = f(w);
                SizeF sw = g.MeasureString(tw, fnt);
                g.DrawString(tw, fnt, Brushes.DimGray, (oxLeft + oxRight - sw.Width) / 2f, oyBot + 16);
                g.DrawLine(pen, oxRight + 14, oyTop, oxRight + 14, oyBot);
                string th = f(h);
                // Subtracting 7 px roughly centres the 8-point text vertically on the line.
                g.DrawString(th, fnt, Brushes.DimGray, oxRight + 16, (oyTop + oyBot) / 2f - 7);
            }
        }

        /// <summary>Render to a bitmap.</summary>
        public static Bitmap Render(LibrarySection s, int width, int height)
        {
            // The caller owns the returned bitmap and must dispose it.
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Draw(g, new Rectangle(0, 0, width, height), s);
            }
            return bmp;
        }
    }
}
