/*
 * Builds and keeps in step two tabs of the tower form: one for a monopole (pole geometry,
 * per-segment overrides, platforms) and one for a guyed mast (mast geometry and guy levels). Each
 * Build method lays out a four-column TableLayoutPanel of labelled inputs above one or two grids,
 * stores the controls in form fields, and ends by calling its Write method with default
 * parameters. The Write methods copy a TowerParameters into the controls with suppressEvents
 * raised, so loading does not schedule a preview for each field. The Read methods copy the
 * controls back and report cell problems only for the tab matching the selected tower type. Both
 * tabs share the tower type: cmbGuyType mirrors cmbTowerType, and UpdateMonopoleEnabled calls
 * UpdateGuyedEnabled, so enabling and the window title follow one selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>
        /// Creates the monopole controls and assigns their fields; WriteMonopole and ReadMonopole
        /// do nothing until this has run, because both return while cmbTowerType is null.
        /// </summary>
        private TabPage BuildMonopoleTab()
        {
            var tab = new TabPage(Strings.Get("Tab_Monopole"));
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var lay = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8) };
            // Puts the label in column col and the control in col + 1, so each row of the
            // four-column grid holds two label/control pairs; the same tooltip goes on both.
            Action<int, int, string, string, Control> add = (row, col, label, tip, c) =>
            {
                var lb = new Label { Text = Strings.Get(label), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
                lay.Controls.Add(lb, col, row);
                lay.Controls.Add(c, col + 1, row);
                tips.SetToolTip(lb, Strings.Get(tip));
                tips.SetToolTip(c, Strings.Get(tip));
            };

            cmbTowerType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            // Items are added in enum value order, and the selected index is cast straight to and
            // from TowerType elsewhere, which holds only while the enum values run 0, 1, 2… in
            // order.
            foreach (TowerType t in Enum.GetValues(typeof(TowerType)))
                cmbTowerType.Items.Add(Strings.Get("TowerType_" + t.ToString()));
            cmbTowerType.SelectedIndex = 0;
            // UpdateMonopoleEnabled runs even while events are suppressed, so enabling and the
            // title follow loaded values too. Only a user change resets the base support: Monopole
            // sets Fixed, Guyed sets Pinned, and other types leave it alone. cmbSupport may not
            // exist yet, hence the null check.
            cmbTowerType.SelectedIndexChanged += delegate
            {
                UpdateMonopoleEnabled();
                if (suppressEvents) return;
                if (cmbTowerType.SelectedIndex == (int)TowerType.Monopole && cmbSupport != null) cmbSupport.SelectedIndex = (int)BaseSupport.Fixed;
                if (cmbTowerType.SelectedIndex == (int)TowerType.Guyed && cmbSupport != null) cmbSupport.SelectedIndex = (int)BaseSupport.Pinned;
                SchedulePreviewSafe();
            };
            add(0, 0, "Lbl_TowerType", "Tip_TowerType", cmbTowerType);

            cmbPoleShape = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (PoleShape s in Enum.GetValues(typeof(PoleShape)))
                cmbPoleShape.Items.Add(Strings.Get("PoleShape_" + s.ToString()));
            // Default shape index; WriteMonopole at the end of this method overwrites it from
            // MonopoleParameters.
            cmbPoleShape.SelectedIndex = 2;
            cmbPoleShape.SelectedIndexChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            add(0, 2, "Lbl_PoleShape", "Tip_PoleShape", cmbPoleShape);

            nudMonoH = Nud(0, 200, 2, 1m, 90);
            add(1, 0, "Lbl_MonoHeight", "Tip_MonoHeight", nudMonoH);
            nudMonoSeg = Nud(1, MonopoleBuilder.MaxSegments, 0, 1m, 90);
            add(1, 2, "Lbl_MonoSegments", "Tip_MonoSegments", nudMonoSeg);
            // Resizes the segment grid as soon as the count changes, whether or not events are
            // suppressed; only the preview inside SyncSegmentRows is gated.
            nudMonoSeg.ValueChanged += delegate { SyncSegmentRows(); };

            nudMonoBaseD = Nud(0, 10, 3, 0.05m, 90);
            add(2, 0, "Lbl_MonoBaseD", "Tip_MonoDiameter", nudMonoBaseD);
            nudMonoTopD = Nud(0, 10, 3, 0.05m, 90);
            add(2, 2, "Lbl_MonoTopD", "Tip_MonoDiameter", nudMonoTopD);

            nudMonoThk = Nud(0, 1, 4, 0.001m, 90);
            add(3, 0, "Lbl_MonoThickness", "Tip_MonoThickness", nudMonoThk);
            nudMonoMaxLen = Nud(0, 200, 2, 0.5m, 90);
            add(3, 2, "Lbl_MonoMaxLength", "Tip_MonoMaxLength", nudMonoMaxLen);

            nudMonoSecPole = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            // The section input is added through WrapSectionNud; UpdateMonopoleEnabled toggles a
            // FlowLayoutPanel parent instead of the control itself.
            add(4, 0, "Lbl_MonoSecPole", "Tip_MonoSecPole", WrapSectionNud(nudMonoSecPole, "Tip_MonoSecPole", true));
            chkMonoAuto = new CheckBox { Text = Strings.Get("Chk_MonoAuto"), AutoSize = true, Checked = true };
            chkMonoAuto.CheckedChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            add(4, 2, "Lbl_MonoAuto", "Tip_MonoAuto", chkMonoAuto);

            // Spans all four columns; a MaximumSize height of 0 lets the label grow downward and
            // wrap at 760 pixels.
            var hint = new Label { Text = Strings.Get("Lbl_MonoHint"), AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(3, 8, 3, 3) };
            lay.Controls.Add(hint, 0, 5);
            lay.SetColumnSpan(hint, 4);

            // Rows of this grid are kept equal in number to nudMonoSeg by SyncSegmentRows and
            // WriteMonopole; the first column holds the 1-based segment number.
            gridMonoSeg = NewGrid();
            AddTextColumn(gridMonoSeg, "Segment", "Col_MonoSegment", "Tip_MonoSegment", 70, true);
            AddSectionOverrideColumn(gridMonoSeg, "Section", "Col_MonoSegSection", "Tip_SecAuto", 110, true);
            AddTextColumn(gridMonoSeg, "Thickness", "Col_MonoSegThickness", "Tip_MonoSegThickness", 100, false);
            gridMonoSeg.CellValueChanged += OnGridChanged;
            gridMonoSeg.CurrentCellDirtyStateChanged += OnGridDirty;
            gridMonoSeg.Dock = DockStyle.Left;
            gridMonoSeg.Width = 300;

            gridPlat = NewGrid();
            AddTextColumn(gridPlat, "PlatHeight", "Col_PlatHeight", "Tip_PlatHeight", 70, false);
            // Items are localized names in PlatformKind order; ReadMonopole turns a cell's text
            // back into a kind by its item index, so item order must match the enum values.
            var kind = new DataGridViewComboBoxColumn
            {
                Name = "PlatKind", HeaderText = Strings.Get("Col_PlatKind"), ToolTipText = Strings.Get("Tip_PlatKind"),
                FlatStyle = FlatStyle.Flat, Width = 100, SortMode = DataGridViewColumnSortMode.NotSortable
            };
            foreach (PlatformKind platformKind in Enum.GetValues(typeof(PlatformKind)))
                kind.Items.Add(Strings.Get("PlatKind_" + platformKind.ToString()));
            gridPlat.Columns.Add(kind);
            AddTextColumn(gridPlat, "PlatRadius", "Col_PlatRadius", "Tip_PlatRadius", 70, false);
            AddTextColumn(gridPlat, "PlatMounts", "Col_PlatMounts", "Tip_PlatMounts", 60, false);
            AddTextColumn(gridPlat, "PlatOrientation", "Col_PlatOrientation", "Tip_PlatOrientation", 80, false);
            AddSectionOverrideColumn(gridPlat, "PlatSection", "Col_PlatSection", "Tip_SecAuto", 110, true);
            gridPlat.CellValueChanged += OnGridChanged;
            gridPlat.CurrentCellDirtyStateChanged += OnGridDirty;
            // Swallows combo cell errors so a value not among the items does not throw;
            // ReadMonopole then falls back to kind 1 for that row.
            gridPlat.DataError += (s, e) => e.ThrowException = false;
            gridPlat.Dock = DockStyle.Fill;

            var platBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(2, 4, 2, 2) };
            platBar.Controls.Add(MakeButton("Btn_AddPlatform", 160, delegate { AddPlatformRow(); }));
            platBar.Controls.Add(MakeButton("Btn_RemovePlatform", 160, delegate { RemoveSelectedRows(gridPlat, 0); }));

            var leftWrap = new Panel { Dock = DockStyle.Fill };
            var platWrap = new Panel { Dock = DockStyle.Fill };
            platWrap.Controls.Add(gridPlat);
            platWrap.Controls.Add(platBar);
            // Docking runs from the back of the z-order: the button bar docks first and takes the
            // top strip, then the grid fills what remains.
            platBar.SendToBack(); gridPlat.BringToFront();
            leftWrap.Controls.Add(platWrap);
            // Added last, gridMonoSeg sits behind platWrap, so it docks first to a 300-pixel left
            // strip and the platform area fills the rest.
            leftWrap.Controls.Add(gridMonoSeg);

            var host = new Panel { Dock = DockStyle.Fill };
            host.Controls.Add(leftWrap);
            host.Controls.Add(lay);
            // The parameter table docks first across the top; leftWrap then fills the space below
            // it.
            lay.SendToBack();
            leftWrap.BringToFront();
            tab.Controls.Add(host);

            // Fills the grids with default rows and sets enabling and the title from the default
            // tower type.
            WriteMonopole(new TowerParameters());
            return tab;
        }

        /// <summary>
        /// Enables monopole inputs only when Monopole is selected, then updates the guyed tab and
        /// the window title; Math.Max keeps an index of -1 (no selection) from becoming an invalid
        /// type.
        /// </summary>
        private void UpdateMonopoleEnabled()
        {
            if (cmbTowerType == null) return;
            bool on = cmbTowerType.SelectedIndex == (int)TowerType.Monopole;
            // For a control inside a FlowLayoutPanel, the panel is toggled instead, so anything
            // placed beside it is enabled or disabled with it.
            foreach (Control c in new Control[] { cmbPoleShape, nudMonoH, nudMonoBaseD, nudMonoTopD, nudMonoSeg, nudMonoThk, nudMonoMaxLen, nudMonoSecPole, chkMonoAuto, gridMonoSeg, gridPlat })
            {
                if (c == null) continue;
                (c.Parent is FlowLayoutPanel ? c.Parent : c).Enabled = on;
            }
            UpdateGuyedEnabled();
            Text = Strings.Get(TitleKey((TowerType)Math.Max(0, cmbTowerType.SelectedIndex)));
        }

        /// <summary>
        /// Value 0 or an undefined value gives the generic "Title" key; any other defined type
        /// gives "Title_" plus its name.
        /// </summary>
        internal static string TitleKey(TowerType t) =>
            t != 0 && Enum.IsDefined(typeof(TowerType), t) ? "Title_" + t.ToString() : "Title";

        /// <summary>
        /// Trims rows from the end or appends new ones, so rows that remain keep their entered
        /// section and thickness; going from 3 to 5 keeps rows 1–3 and adds rows 4 and 5 with blank
        /// cells.
        /// </summary>
        private void SyncSegmentRows()
        {
            if (gridMonoSeg == null) return;
            int n = (int)nudMonoSeg.Value;
            while (gridMonoSeg.Rows.Count > n) gridMonoSeg.Rows.RemoveAt(gridMonoSeg.Rows.Count - 1);
            while (gridMonoSeg.Rows.Count < n)
            {
                int i = gridMonoSeg.Rows.Add(gridMonoSeg.Rows.Count + 1, "", "");
                // New rows start at section 0; ReadMonopole drops the whole list when every row
                // has section 0 and thickness 0.
                SetSectionCell(gridMonoSeg.Rows[i].Cells["Section"], 0, true);
            }
            if (!suppressEvents) SchedulePreviewSafe();
        }

        private void AddPlatformRow()
        {
            // Places a new platform one unit below the pole top, clamped to at least 1: height 30
            // gives 29, and height 1.5 gives 0.5, which becomes 1. Radius 1.2, 3 mounts and
            // orientation 0 are the other defaults.
            double top = (double)nudMonoH.Value - 1;
            int i = AddFilledRow(gridPlat, Fmt(Math.Max(1, top)), Strings.Get("PlatKind_Triangle"), Fmt(1.2), 3, 0, "");
            SetSectionCell(gridPlat.Rows[i].Cells["PlatSection"], 0, true);
            SchedulePreview();
        }

        /// <summary>
        /// Saves and restores the previous suppressEvents value rather than clearing it, so a call
        /// made while an outer caller is suppressing leaves that suppression in place.
        /// </summary>
        private void WriteMonopole(TowerParameters p)
        {
            if (cmbTowerType == null) return;
            // A null Monopole is read as default parameters.
            var m = p.Monopole ?? new MonopoleParameters();
            bool wasSuppressed = suppressEvents; suppressEvents = true;
            try
            {
                // This fires the type handler; it updates enabling, but because events are
                // suppressed it keeps the support value that was loaded.
                cmbTowerType.SelectedIndex = (int)p.TowerType;
                cmbPoleShape.SelectedIndex = (int)m.Shape;
                nudMonoH.Value = Dec(m.Height, nudMonoH);
                nudMonoBaseD.Value = Dec(m.BaseDiameter, nudMonoBaseD);
                nudMonoTopD.Value = Dec(m.TopDiameter, nudMonoTopD);
                nudMonoThk.Value = Dec(m.DefaultThickness, nudMonoThk);
                nudMonoMaxLen.Value = Dec(m.MaxMemberLength, nudMonoMaxLen);
                nudMonoSecPole.Value = Dec(m.SectionPole, nudMonoSecPole);
                chkMonoAuto.Checked = m.AutoSections;

                // Setting the count triggers SyncSegmentRows, but the rows are then cleared and
                // rebuilt from SegmentData anyway.
                nudMonoSeg.Value = Dec(m.Segments, nudMonoSeg);
                gridMonoSeg.Rows.Clear();
                for (int i = 0; i < (int)nudMonoSeg.Value; i++)
                {
                    // A null or short SegmentData gives blank rows; a thickness of 0 or less is
                    // shown as an empty cell.
                    var s = m.SegmentData != null && i < m.SegmentData.Count ? m.SegmentData[i] : null;
                    int r = gridMonoSeg.Rows.Add(i + 1, "", (s != null && s.Thickness > 0) ? Fmt(s.Thickness) : "");
                    SetSectionCell(gridMonoSeg.Rows[r].Cells["Section"], s != null ? s.Section : 0, true);
                }

                gridPlat.Rows.Clear();
                // A null platform list or null entries are skipped; the kind cell is matched by
                // its localized name.
                foreach (var pf in m.Platforms ?? new List<MonopolePlatform>())
                {
                    if (pf == null) continue;
                    int r = AddFilledRow(gridPlat, Fmt(pf.Height), Strings.Get("PlatKind_" + pf.Kind.ToString()),
                        Fmt(pf.Radius), pf.Mounts, Fmt(pf.Orientation), "");
                    SetSectionCell(gridPlat.Rows[r].Cells["PlatSection"], pf.Section, true);
                }
            }
            finally { suppressEvents = wasSuppressed; }
            // Runs after suppression is restored, so enabling and the title reflect the final
            // tower type.
            UpdateMonopoleEnabled();
        }

        /// <summary>
        /// Reads the current control values into a new MonopoleParameters and sets the tower type
        /// on p.
        /// </summary>
        private void ReadMonopole(TowerParameters p, ReadResult r)
        {
            if (cmbTowerType == null) return;
            p.TowerType = (TowerType)Math.Max(0, cmbTowerType.SelectedIndex);
            var m = new MonopoleParameters
            {
                Shape = (PoleShape)Math.Max(0, cmbPoleShape.SelectedIndex),
                Height = (double)nudMonoH.Value, BaseDiameter = (double)nudMonoBaseD.Value, TopDiameter = (double)nudMonoTopD.Value,
                Segments = (int)nudMonoSeg.Value, DefaultThickness = (double)nudMonoThk.Value, MaxMemberLength = (double)nudMonoMaxLen.Value,
                SectionPole = (int)nudMonoSecPole.Value, AutoSections = chkMonoAuto.Checked
            };
            // Cell problems go to the caller's ReadResult only when Monopole is active; otherwise
            // they are collected in a throwaway result, so faults on the inactive tab do not reach
            // the caller.
            var rr = p.TowerType == TowerType.Monopole ? r : new ReadResult();

            for (int i = 0; i < gridMonoSeg.Rows.Count; i++)
                m.SegmentData.Add(new MonopoleSegment { Section = ReadSectionCell(gridMonoSeg, i, "Section"), Thickness = ReadDouble(rr, gridMonoSeg, i, "Thickness", 0, true) });
            // A grid left entirely at section 0 and thickness 0 is stored as an empty list; an
            // empty grid passes All and stays empty.
            if (m.SegmentData.All(x => x.Section == 0 && x.Thickness == 0)) m.SegmentData.Clear();

            var kcol = (DataGridViewComboBoxColumn)gridPlat.Columns["PlatKind"];
            for (int i = 0; i < gridPlat.Rows.Count; i++)
            {
                // Text that matches no item gives -1, which maps to kind 1; mounts default to 3.
                int k = kcol.Items.IndexOf(CellText(gridPlat.Rows[i].Cells["PlatKind"]));
                m.Platforms.Add(new MonopolePlatform
                {
                    Height = ReadDouble(rr, gridPlat, i, "PlatHeight", 0, false), Kind = (PlatformKind)(k < 0 ? 1 : k),
                    Radius = ReadDouble(rr, gridPlat, i, "PlatRadius", 0, false), Mounts = ReadInt(rr, gridPlat, i, "PlatMounts", 3, true),
                    Orientation = ReadDouble(rr, gridPlat, i, "PlatOrientation", 0, true), Section = ReadSectionCell(gridPlat, i, "PlatSection")
                });
            }
            p.Monopole = m;
        }

        /// <summary>
        /// Builds the guyed tab with the same layout as the monopole tab. cmbGuyType starts from
        /// cmbTowerType when that already exists.
        /// </summary>
        private TabPage BuildGuyedTab()
        {
            var tab = new TabPage(Strings.Get("Tab_Guyed"));
            var lay = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8) };
            Action<int, int, string, string, Control> add = (row, col, label, tip, c) =>
            {
                var lb = new Label { Text = Strings.Get(label), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
                lay.Controls.Add(lb, col, row);
                lay.Controls.Add(c, col + 1, row);
                tips.SetToolTip(lb, Strings.Get(tip));
                tips.SetToolTip(c, Strings.Get(tip));
            };

            cmbGuyType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (TowerType t in Enum.GetValues(typeof(TowerType))) cmbGuyType.Items.Add(Strings.Get("TowerType_" + t.ToString()));
            cmbGuyType.SelectedIndex = cmbTowerType != null ? Math.Max(0, cmbTowerType.SelectedIndex) : 0;
            cmbGuyType.SelectedIndexChanged += delegate
            {
                // Passes the choice to the main combo, whose handler reaches UpdateGuyedEnabled;
                // the inequality checks on both sides stop the two combos from setting each other
                // in a loop.
                if (cmbTowerType != null && cmbTowerType.SelectedIndex != cmbGuyType.SelectedIndex) cmbTowerType.SelectedIndex = cmbGuyType.SelectedIndex;
            };
            add(0, 0, "Lbl_TowerType", "Tip_TowerType", cmbGuyType);
            cmbGuyLegs = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            // Index 0 means 3 legs and index 1 means 4; WriteGuyed maps Legs == 4 to index 1 and
            // any other value to 0.
            cmbGuyLegs.Items.Add(Strings.Get("GuyLegs_3")); cmbGuyLegs.Items.Add(Strings.Get("GuyLegs_4"));
            cmbGuyLegs.SelectedIndex = 0;
            cmbGuyLegs.SelectedIndexChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            add(0, 2, "Lbl_GuyLegs", "Tip_GuyLegs", cmbGuyLegs);

            nudGuyH = Nud(0, 600, 2, 1m, 90);
            add(1, 0, "Lbl_GuyHeight", "Tip_GuyHeight", nudGuyH);
            nudGuyW = Nud(0, 10, 3, 0.05m, 90);
            add(1, 2, "Lbl_GuyWidth", "Tip_GuyWidth", nudGuyW);

            nudGuyPanel = Nud(0, 600, 2, 0.1m, 90);
            add(2, 0, "Lbl_GuyPanel", "Tip_GuyPanel", nudGuyPanel);
            cmbGuyBracing = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (BracingType b in Enum.GetValues(typeof(BracingType))) cmbGuyBracing.Items.Add(Strings.Get("Bracing_" + b.ToString()));
            cmbGuyBracing.SelectedIndex = 0;
            cmbGuyBracing.SelectedIndexChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            add(2, 2, "Lbl_GuyBracing", "Tip_GuyBracing", cmbGuyBracing);

            chkGuyRelease = new CheckBox { Text = Strings.Get("Chk_GuyRelease"), AutoSize = true, Checked = true };
            chkGuyRelease.CheckedChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            add(3, 0, "Lbl_GuyRelease", "Tip_GuyRelease", chkGuyRelease);

            // Spans all four columns and wraps at 530 pixels.
            var hint = new Label { Text = Strings.Get("Lbl_GuyHint"), AutoSize = true, MaximumSize = new Size(530, 0), Margin = new Padding(3, 8, 3, 3) };
            lay.Controls.Add(hint, 0, 4);
            lay.SetColumnSpan(hint, 4);

            gridGuy = NewGrid();
            AddTextColumn(gridGuy, "GuyLevelHeight", "Col_GuyHeight", "Tip_GuyLevelHeight", 80, false);
            AddTextColumn(gridGuy, "GuyDirections", "Col_GuyDirections", "Tip_GuyDirections", 80, false);
            AddTextColumn(gridGuy, "GuyRadius", "Col_GuyRadius", "Tip_GuyRadius", 100, false);
            AddTextColumn(gridGuy, "GuyOrientation", "Col_GuyOrientation", "Tip_GuyOrientation", 100, false);
            AddSectionOverrideColumn(gridGuy, "GuySection", "Col_GuySection", "Tip_GuySection", 110, true);
            gridGuy.CellValueChanged += OnGridChanged;
            gridGuy.CurrentCellDirtyStateChanged += OnGridDirty;
            gridGuy.Dock = DockStyle.Fill;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(2, 4, 2, 2) };
            bar.Controls.Add(MakeButton("Btn_AddGuyLevel", 160, delegate { AddGuyLevelRow(); }));
            bar.Controls.Add(MakeButton("Btn_RemoveGuyLevel", 160, delegate { RemoveSelectedRows(gridGuy, 0); }));

            // Same z-order docking as the platform area: bar on top, grid filling the rest, table
            // above both in the host.
            var wrap = new Panel { Dock = DockStyle.Fill };
            wrap.Controls.Add(gridGuy);
            wrap.Controls.Add(bar);
            bar.SendToBack(); gridGuy.BringToFront();

            var host = new Panel { Dock = DockStyle.Fill };
            host.Controls.Add(wrap);
            host.Controls.Add(lay);
            lay.SendToBack(); wrap.BringToFront();
            tab.Controls.Add(host);

            // Shows default guyed values and sets enabling from the current tower type.
            WriteGuyed(new TowerParameters());
            return tab;
        }

        /// <summary>
        /// Brings cmbGuyType into line with the main combo, then enables guyed inputs only for
        /// Guyed; cmbGuyType itself stays enabled so the type can be switched from this tab.
        /// </summary>
        private void UpdateGuyedEnabled()
        {
            if (cmbGuyType == null || cmbTowerType == null) return;
            // Setting the index here fires cmbGuyType's handler, which finds both combos equal and
            // does nothing more.
            if (cmbGuyType.SelectedIndex != cmbTowerType.SelectedIndex) cmbGuyType.SelectedIndex = Math.Max(0, cmbTowerType.SelectedIndex);
            bool on = cmbTowerType.SelectedIndex == (int)TowerType.Guyed;
            foreach (Control c in new Control[] { cmbGuyLegs, cmbGuyBracing, nudGuyH, nudGuyW, nudGuyPanel, gridGuy, chkGuyRelease })
                if (c != null) c.Enabled = on;
        }

        private void AddGuyLevelRow()
        {
            double h = (double)nudGuyH.Value;
            // Defaults: level at 90% and anchor radius at 60% of the mast height, each rounded and
            // at least 1, with 3 directions and orientation 90. For height 50 this gives 45 and
            // 30; for height 0 it gives 1 and 1.
            AddFilledRow(gridGuy, Fmt(Math.Max(1, Math.Round(h * 0.9))), 3, Fmt(Math.Max(1, Math.Round(h * 0.6))), 90, "");
            // The new row is taken as the last row, since AddFilledRow's returned index is not
            // kept here.
            SetSectionCell(gridGuy.Rows[gridGuy.Rows.Count - 1].Cells["GuySection"], 0, true);
            SchedulePreview();
        }

        /// <summary>
        /// Loads guyed values without touching the tower type, which WriteMonopole sets. A bracing
        /// value outside the enum becomes index 0.
        /// </summary>
        private void WriteGuyed(TowerParameters p)
        {
            if (cmbGuyType == null) return;
            var g = p.Guyed ?? new GuyedParameters();
            bool wasSuppressed = suppressEvents; suppressEvents = true;
            try
            {
                cmbGuyLegs.SelectedIndex = g.Legs == 4 ? 1 : 0;
                cmbGuyBracing.SelectedIndex = Enum.IsDefined(typeof(BracingType), g.Bracing) ? (int)g.Bracing : 0;
                nudGuyH.Value = Dec(g.Height, nudGuyH);
                nudGuyW.Value = Dec(g.Width, nudGuyW);
                nudGuyPanel.Value = Dec(g.PanelHeight, nudGuyPanel);
                chkGuyRelease.Checked = g.ReleaseGuys;
                gridGuy.Rows.Clear();
                // A null level list or null entries are skipped.
                foreach (var lv in g.Levels ?? new List<GuyLevel>())
                {
                    if (lv == null) continue;
                    int r = AddFilledRow(gridGuy, Fmt(lv.Height), lv.Directions, Fmt(lv.AnchorRadius), Fmt(lv.Orientation), "");
                    SetSectionCell(gridGuy.Rows[r].Cells["GuySection"], lv.Section, true);
                }
            }
            finally { suppressEvents = wasSuppressed; }
            // Runs once suppression is restored, so the guyed controls are enabled to match the
            // current type.
            UpdateGuyedEnabled();
        }

        /// <summary>
        /// Legs are read back as 3 or 4 from the combo index, and a missing bracing selection
        /// becomes 0.
        /// </summary>
        private void ReadGuyed(TowerParameters p, ReadResult r)
        {
            if (cmbGuyType == null) return;
            var g = new GuyedParameters
            {
                Legs = cmbGuyLegs.SelectedIndex == 1 ? 4 : 3, Bracing = (BracingType)Math.Max(0, cmbGuyBracing.SelectedIndex),
                Height = (double)nudGuyH.Value, Width = (double)nudGuyW.Value, PanelHeight = (double)nudGuyPanel.Value, ReleaseGuys = chkGuyRelease.Checked
            };
            // Uses p.TowerType, which ReadMonopole sets from the combo, so it is current only if
            // ReadMonopole runs first. Cell problems reach the caller only when Guyed is active.
            var rr = p.TowerType == TowerType.Guyed ? r : new ReadResult();
            for (int i = 0; i < gridGuy.Rows.Count; i++)
                g.Levels.Add(new GuyLevel
                {
                    Height = ReadDouble(rr, gridGuy, i, "GuyLevelHeight", 0, false), Directions = ReadInt(rr, gridGuy, i, "GuyDirections", 3, true),
                    AnchorRadius = ReadDouble(rr, gridGuy, i, "GuyRadius", 0, false), Orientation = ReadDouble(rr, gridGuy, i, "GuyOrientation", 0, true),
                    Section = ReadSectionCell(gridGuy, i, "GuySection")
                });
            p.Guyed = g;
        }
    }
}
