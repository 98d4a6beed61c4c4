/*
 * Edits a TowerWindIceParams object through a scrollable one-column form of check boxes, combo
 * boxes and three grids. Show copies the object into the controls. Read copies the controls back
 * into the object, parsing every cell, and returns null on success or the localized name of the
 * first entry that fails. The static Fields list drives both directions: each entry carries a
 * getter and a setter, so row i of the scalar grid always maps to Fields[i]. Edits to any check
 * box, combo box or grid raise Changed, but the constructor's first Show runs before those
 * handlers are attached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>Вкладка «Wind &amp; Ice» + SP 20.13330.</summary>
    public sealed class WindIcePanel : TableLayoutPanel
    {
        // ---------------- definition table ----------------
        public static readonly List<WindIceField> Fields = new List<WindIceField>
        {
            Field("V",     "m/s","U", p => p.V,             (p, v) => p.V = v),
            Field("Rho",   "kg/m³","U", p => p.AirDensity,  (p, v) => p.AirDensity = v),
            Field("Q0",    "Pa","U", p => p.Q0,             (p, v) => p.Q0 = v),
            Field("Alpha", "-","U", p => p.Alpha,           (p, v) => p.Alpha = v),
            Field("ZRef",  "m","U", p => p.ZRef,            (p, v) => p.ZRef = v),
            Field("KRef",  "-","U", p => p.KRef,            (p, v) => p.KRef = v),
            Field("ZMin",  "m","U", p => p.ZMin,            (p, v) => p.ZMin = v),
            Field("Gust",  "-","U", p => p.Gust,            (p, v) => p.Gust = v),
            Field("Round", "-","U", p => p.RoundFactor,     (p, v) => p.RoundFactor = v),
            Field("K0",    "-","V", p => p.K0,              (p, v) => p.K0 = v),
            Field("K45",   "-","V", p => p.K45,             (p, v) => p.K45 = v),
            Field("K90",   "-","V", p => p.K90,             (p, v) => p.K90 = v),
            Field("Width", "m","U", p => p.DefaultWidth,    (p, v) => p.DefaultWidth = v),
            Field("T",     "mm","U", p => p.IceThickness * 1000.0, (p, v) => p.IceThickness = v / 1000.0),
            Field("IceRho","kg/m³","V", p => p.IceDensity,  (p, v) => p.IceDensity = v),
            Field("IceExp","-","U", p => p.IceExponent,     (p, v) => p.IceExponent = v),
            Field("WindIce","-","U", p => p.WindIceFactor,  (p, v) => p.WindIceFactor = v),
            Field("F1",    "Hz","User", p => p.F1,          (p, v) => p.F1 = v),
            Field("Delta", "-","V", p => p.Delta,           (p, v) => p.Delta = v),
            Field("Xi",    "-","P", p => p.Xi,              (p, v) => p.Xi = v),
            Field("K1_0",  "-","P", p => p.K1_0,            (p, v) => p.K1_0 = v),
            Field("K1_45", "-","P", p => p.K1_45,           (p, v) => p.K1_45 = v),
            Field("K1_90", "-","P", p => p.K1_90,           (p, v) => p.K1_90 = v),
            Field("CxPipe","-","P", p => p.CxPipe,          (p, v) => p.CxPipe = v),
            Field("IceKh", "1/m","P", p => p.IceKhExp,      (p, v) => p.IceKhExp = v),
            Field("W0Unit","1|1000","P", p => p.W0Unit,     (p, v) => p.W0Unit = v),
            Field("Psi",   "-","V", p => p.PsiWindIce,      (p, v) => p.PsiWindIce = v),
            Field("Mu2",   "-","V", p => p.Mu2,             (p, v) => p.Mu2 = v),
            Field("GW",    "-","V", p => p.GammaWind,       (p, v) => p.GammaWind = v),
            Field("GI",    "-","V", p => p.GammaIce,        (p, v) => p.GammaIce = v),
            Field("GD",    "-","V", p => p.GammaDead,       (p, v) => p.GammaDead = v),
            Field("GE",    "-","U", p => p.GammaEquip,      (p, v) => p.GammaEquip = v),
            Field("GDmin", "-","U", p => p.GammaDeadMin,    (p, v) => p.GammaDeadMin = v),
        };

        /// <summary>
        /// Turns a field's source code into localized text. Any code other than "V", "P" or "User",
        /// including "U", falls back to the "Wi_SrcU" string.
        /// </summary>
        public static string SourceText(string s) =>
            s == "V" ? Strings.Get("Wi_SrcV") :
            s == "P" ? Strings.Get("Wi_SrcP") :
            s == "User" ? Strings.Get("Wi_SrcUser") : Strings.Get("Wi_SrcU");

        /// <summary>
        /// Short factory that keeps each entry of the Fields table on one line. The getter feeds
        /// Show and the setter is used by Read.
        /// </summary>
        private static WindIceField Field(string k, string u, string s,
            Func<TowerWindIceParams, double> g, Action<TowerWindIceParams, double> st) =>
            new WindIceField { Key = k, Unit = u, Source = s, Get = g, Set = st };

        // ---------------- controls ----------------
        public readonly CheckBox ChkEnabled, ChkVelocity, ChkIce, ChkWindIce, ChkPulsation, ChkSp20Combos;
        /// <summary>
        /// Items are fixed when the boxes are built, and Show and Read convert between a selected
        /// index and a string of the matching Sp20 array.
        /// </summary>
        public readonly ComboBox CmbCode, CmbZone, CmbTerrain, CmbIceRegion;
        /// <summary>
        /// Scalars has one row per Fields entry. Cf and Eta hold φ/value pairs that are copied to
        /// and from p.FlatCf and p.Eta.
        /// </summary>
        public readonly DataGridView Scalars, Cf, Eta;
        public readonly Button BtnReset, BtnCsv;

        /// <summary>
        /// Raised through Fire whenever the user changes a control, so a host can react to unsaved
        /// edits.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Each block is added as its own auto-sized row of this one-column layout, so the order of
        /// the Controls.Add calls is the order on screen.
        /// </summary>
        public WindIcePanel(TowerWindIceParams p)
        {
            Dock = DockStyle.Fill;
            ColumnCount = 1;
            AutoScroll = true;

            // ---- note ----
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(new Label
            {
                Text = Strings.Get("Wi_Note"),
                AutoSize = true,
                MaximumSize = new Size(840, 0),
                ForeColor = Color.DarkRed,
            });

            // ---- a) switches ----
            var sw = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            ChkEnabled = new CheckBox { Text = Strings.Get("Wi_Enabled"), AutoSize = true };
            ChkVelocity = new CheckBox { Text = Strings.Get("Wi_UseV"), AutoSize = true };
            ChkIce = new CheckBox { Text = Strings.Get("Wi_Ice"), AutoSize = true };
            ChkWindIce = new CheckBox { Text = Strings.Get("Wi_WindIce"), AutoSize = true };
            BtnReset = new Button { Text = Strings.Get("Wi_Reset"), AutoSize = true };
            // Starts disabled, and no code in this class enables it or handles its Click.
            BtnCsv = new Button { Text = Strings.Get("Wi_Csv"), AutoSize = true, Enabled = false };
            foreach (Control c in new Control[] { ChkEnabled, ChkVelocity, ChkIce, ChkWindIce, BtnReset, BtnCsv })
                sw.Controls.Add(c);
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(sw);

            // ---- b) general: code, zone, terrain ----
            var gen = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // Builds drop-down-only combo boxes, so the user can only choose from the listed items
            // and can never type free text.
            Func<string[], ComboBox> combo = items =>
            {
                var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
                c.Items.AddRange(items);
                return c;
            };
            CmbCode = combo(new[] { Strings.Get("Wi_CodeGeneric"), "SP 20" });
            // The code combo holds a localized generic label and "SP 20", so it gets more width
            // than the default 90.
            CmbCode.Width = 150;
            CmbZone = combo(Sp20.Zones);
            CmbTerrain = combo(Sp20.Terrains);
            CmbIceRegion = combo(Sp20.IceRegions);
            ChkPulsation = new CheckBox { Text = Strings.Get("Wi_Pulsation"), AutoSize = true };
            ChkSp20Combos = new CheckBox { Text = Strings.Get("Wi_Sp20Combos"), AutoSize = true };
            // Each combo box is preceded by its localized label. The 6-pixel top padding pushes
            // the label text down to line up with the combo.
            foreach (var pair in new[] {
                Tuple.Create("Wi_Code", CmbCode), Tuple.Create("Wi_Zone", CmbZone),
                Tuple.Create("Wi_Terrain", CmbTerrain), Tuple.Create("Wi_IceRegion", CmbIceRegion) })
            {
                gen.Controls.Add(new Label { Text = Strings.Get(pair.Item1), AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
                gen.Controls.Add(pair.Item2);
            }
            gen.Controls.Add(ChkPulsation);
            gen.Controls.Add(ChkSp20Combos);
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(gen);

            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(new Label
            {
                Text = Strings.Get("Wi_Sp20Note"),
                AutoSize = true,
                MaximumSize = new Size(840, 0),
                ForeColor = Color.DarkRed,
            });

            // ---- parameters + tables ----
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Height = 330 };
            // The parameter grid gets 56 percent of the width, and the two φ tables get 22 percent
            // each.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));

            // Rows cannot be added, deleted or sorted, which keeps row i tied to Fields[i].
            Scalars = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            Scalars.Columns.Add("p", Strings.Get("Wi_ColParam"));
            Scalars.Columns.Add("v", Strings.Get("Wi_ColValue"));
            Scalars.Columns.Add("u", Strings.Get("Wi_ColUnit"));
            Scalars.Columns.Add("s", Strings.Get("Wi_ColSource"));
            // Only the value column is editable. Name, unit and source come from Fields and are
            // rebuilt on every Show. No column sorts, so row i stays tied to Fields[i].
            Scalars.Columns[0].ReadOnly = Scalars.Columns[2].ReadOnly = Scalars.Columns[3].ReadOnly = true;
            // With sorting off, a header click cannot reorder rows, which would break the index
            // match in Read.
            foreach (DataGridViewColumn c in Scalars.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // Unlike Scalars, these two tables let the user add and delete rows.
            Cf = Table("Wi_ColCf");
            Eta = Table("Wi_ColEta");
            grid.Controls.Add(Scalars, 0, 0);
            grid.Controls.Add(Cf, 1, 0);
            grid.Controls.Add(Eta, 2, 0);
            // Fixed 340-pixel row that holds the three grids side by side.
            RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
            Controls.Add(grid);

            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(new Label
            {
                Text = Strings.Get("Wi_Help"),
                AutoSize = true,
                MaximumSize = new Size(840, 0),
            });

            // Runs before any event handler is attached, so filling the controls here never raises
            // Changed.
            Show(p);

            // Replaces every shown value with those of a new default object. Only the Enabled box
            // keeps its current state. Changed is then raised once more explicitly.
            BtnReset.Click += (s, e) => { Show(new TowerWindIceParams { Enabled = ChkEnabled.Checked }); Fire(); };
            foreach (var c in new[] { ChkEnabled, ChkVelocity, ChkIce, ChkWindIce, ChkPulsation, ChkSp20Combos })
                c.CheckedChanged += (s, e) => Fire();
            foreach (var c in new[] { CmbCode, CmbZone, CmbTerrain, CmbIceRegion })
                c.SelectedIndexChanged += (s, e) => Fire();
            // A value typed into a new row of Cf or Eta arrives through CellValueChanged, and
            // deleting a row arrives through RowsRemoved. Both count as a change.
            foreach (var g in new[] { Scalars, Cf, Eta })
            {
                g.CellValueChanged += (s, e) => Fire();
                g.RowsRemoved += (s, e) => Fire();
            }
        }

        /// <summary>
        /// Skips the call when nothing is subscribed.
        /// </summary>
        private void Fire() { if (Changed != null) Changed(this, EventArgs.Empty); }

        /// <summary>
        /// Two-column φ/value grid with user-editable rows. Read treats each non-placeholder row as
        /// one pair.
        /// </summary>
        private static DataGridView Table(string valueKey)
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Columns = { { "phi", "φ" }, { "v", Strings.Get(valueKey) } },
            };
        }

        /// <summary>
        /// Shows at most four decimals and drops trailing zeros, using the current culture. For
        /// example, 1.23456 becomes "1.2346" and 2.0 becomes "2".
        /// </summary>
        private static string FormatNumber(double v) => v.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Overwrites every control from p. The grids are cleared first, so calling it again never
        /// leaves stale rows behind.
        /// </summary>
        public void Show(TowerWindIceParams p)
        {
            ChkEnabled.Checked = p.Enabled;
            ChkVelocity.Checked = p.UseVelocity;
            ChkIce.Checked = p.Ice;
            ChkWindIce.Checked = p.WindWithIce;
            ChkPulsation.Checked = p.Pulsation;
            ChkSp20Combos.Checked = p.Sp20Combos;
            // Index 0 is the generic entry and index 1 is "SP 20". Read maps them back to
            // "Generic" and "SP20".
            CmbCode.SelectedIndex = p.IsSp20() ? 1 : 0;
            // Finds v in the array, ignoring case and surrounding spaces, with null treated as
            // empty. When nothing matches, FindIndex returns -1, which Max turns into 0, so the
            // first item is selected.
            Func<string[], string, int> idx = (a, v) => Math.Max(0, Array.FindIndex(a, x => string.Equals(x, (v ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));
            CmbZone.SelectedIndex = idx(Sp20.Zones, p.Sp20Zone);
            CmbTerrain.SelectedIndex = idx(Sp20.Terrains, p.Sp20Terrain);
            CmbIceRegion.SelectedIndex = idx(Sp20.IceRegions, p.Sp20IceRegion);

            // Rows are rebuilt in Fields order. This is what lets Read address them by index.
            Scalars.Rows.Clear();
            foreach (var f in Fields)
            {
                // The parameter name is looked up as "Wi_P_" plus the key. For T, the getter
                // multiplies by 1000, so a stored 0.02 shows as "20", and Read divides the typed
                // value back by 1000.
                int i = Scalars.Rows.Add(Strings.Get("Wi_P_" + f.Key), FormatNumber(f.Get(p)), f.Unit, SourceText(f.Source));
                // Fields with source "P" get a tinted background so they stand out from the other
                // rows.
                if (f.Source == "P")   // built-in: highlighted
                    Scalars.Rows[i].DefaultCellStyle.BackColor = Color.MistyRose;
            }

            // Each pair is formatted like the scalars, so the tables round-trip through Num in
            // Read.
            Cf.Rows.Clear();
            foreach (var r in p.FlatCf) Cf.Rows.Add(FormatNumber(r.Phi), FormatNumber(r.Value));
            Eta.Rows.Clear();
            foreach (var r in p.Eta) Eta.Rows.Add(FormatNumber(r.Phi), FormatNumber(r.Value));
        }

        /// <summary>
        /// Parses a cell value that may be null, blank or text. It first tries the current culture
        /// and then the invariant culture, so "1.5" is still read as 1.5 where the comma is the
        /// decimal separator. Blank text returns false, with v set to 0.
        /// </summary>
        private static bool Num(object o, out double v)
        {
            string s = (Convert.ToString(o, System.Globalization.CultureInfo.CurrentCulture) ?? "").Trim();
            v = 0.0;
            return s.Length > 0 &&
                (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out v) ||
                 double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v));
        }

        /// <summary>
        /// Empties the target list and refills it from the grid. On failure the list keeps the
        /// pairs read before the bad row. An empty table also counts as failure.
        /// </summary>
        private static bool ReadTable(DataGridView g, List<WindIceRow> into)
        {
            into.Clear();
            foreach (DataGridViewRow r in g.Rows)
            {
                // Skips the blank placeholder row that DataGridView shows for adding new rows.
                if (r.IsNewRow) continue;
                double phi, v;
                if (!Num(r.Cells[0].Value, out phi) || !Num(r.Cells[1].Value, out v)) return false;
                into.Add(new WindIceRow(phi, v));
            }
            return into.Count > 0;
        }

        /// <summary>
        /// Writes the controls into p in place. It returns null when every entry parses, or
        /// otherwise the localized label of the first entry that does not.
        /// </summary>
        public string Read(TowerWindIceParams p)
        {
            p.Enabled = ChkEnabled.Checked;
            p.UseVelocity = ChkVelocity.Checked;
            p.Ice = ChkIce.Checked;
            p.WindWithIce = ChkWindIce.Checked;
            p.Pulsation = ChkPulsation.Checked;
            p.Sp20Combos = ChkSp20Combos.Checked;
            p.Code = CmbCode.SelectedIndex == 1 ? "SP20" : "Generic";
            // If no item is selected, SelectedIndex is -1, and Max falls back to the first array
            // item rather than indexing out of range.
            p.Sp20Zone = Sp20.Zones[Math.Max(0, CmbZone.SelectedIndex)];
            p.Sp20Terrain = Sp20.Terrains[Math.Max(0, CmbTerrain.SelectedIndex)];
            p.Sp20IceRegion = Sp20.IceRegions[Math.Max(0, CmbIceRegion.SelectedIndex)];

            // Rows are matched to Fields by index, which holds because Show adds one row per field
            // in list order and Scalars allows no added, deleted or sorted rows. Fields before the first
            // bad entry are already written to p when the method returns.
            for (int i = 0; i < Fields.Count; i++)
            {
                double v;
                if (!Num(Scalars.Rows[i].Cells[1].Value, out v))
                    return Strings.Get("Wi_P_" + Fields[i].Key);
                Fields[i].Set(p, v);
            }

            // The scalars are already stored by this point, so a bad Cf or Eta table leaves p
            // partly updated. The returned column title tells the caller which table failed.
            if (!ReadTable(Cf, p.FlatCf)) return Strings.Get("Wi_ColCf");
            if (!ReadTable(Eta, p.Eta)) return Strings.Get("Wi_ColEta");
            return null;
        }
    }
}
