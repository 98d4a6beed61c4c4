/*
 * Builds the Layout tab and the section-group controls of the tower form, copies their values to
 * and from TowerParameters, and supplies shared helpers for AMS section names and the group grid.
 * WriteLayout and WriteGroupOptions load controls from parameters, and ReadLayout and
 * ReadGroupOptions fill parameters back from them. Dec clamps every incoming value to its box's
 * range. Most value-changing handlers call SchedulePreviewSafe unless suppressEvents is set. The
 * section catalog is read lazily and cached in fields shared by all the label helpers. Per-group
 * section overrides live in the groupSections dictionary, keyed by group key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm
    {
        // =====================================================================
        //  Layout tab
        // =====================================================================

        private TabPage BuildLayoutTab()
        {
            // AutoScroll lets the tab scroll when the auto-sized table grows taller than the
            // window.
            tabLayout = new TabPage(Strings.Get("Tab_Layout")) { AutoScroll = true };
            // Docked to the top with AutoSize, so the table's height follows its row count instead
            // of filling the tab.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(12)
            };
            // The fixed 300-pixel first column keeps every label aligned; the second column sizes
            // to its widest control.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            int row = 0;

            cmbLegs = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // Item order matters: index 0 means four legs and index 1 means three legs in
            // WriteLayout, ReadLayout and UpdateLayoutEnabled.
            cmbLegs.Items.AddRange(new object[] { Strings.Get("Legs_4"), Strings.Get("Legs_3") });
            cmbLegs.SelectedIndex = 0;
            // UpdateLayoutEnabled runs even while events are suppressed, so the fourth extension
            // box stays in step with the leg count during WriteLayout.
            cmbLegs.SelectedIndexChanged += delegate { UpdateLayoutEnabled(); if (!suppressEvents) SchedulePreviewSafe(); };
            AddLayoutRow(table, row++, "Lbl_Legs", "Tip_Legs", cmbLegs);

            // Per-leg extensions (independent on each leg)
            var extPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // Four boxes are always created; for a three-leg tower the fourth is only disabled,
            // and ReadLayout reads just the first LegCount of them.
            nudExt = new NumericUpDown[4];
            for (int k = 0; k < 4; k++)
            {
                // Each extension allows 0 to 200 with two decimals in steps of 0.5.
                nudExt[k] = Nud(0, 200, 2, 0.5m, 70);
                extPanel.Controls.Add(new Label
                {
                    Text = (k + 1).ToString(CultureInfo.CurrentCulture) + ":",
                    AutoSize = true,
                    Margin = new Padding(6, 6, 2, 0)
                });
                extPanel.Controls.Add(nudExt[k]);
            }
            AddLayoutRow(table, row++, "Lbl_Extensions", "Tip_Extensions", extPanel);

            nudMast = Nud(0, 200, 2, 0.5m, 90);
            AddLayoutRow(table, row++, "Lbl_Mast", "Tip_Mast", nudMast);
            // The minimum of 1 means a MastSegments value of 0 from parameters is shown as 1 after
            // clamping in Dec.
            nudMastSeg = Nud(1, TowerValidator.MaxMastSegments, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_MastSegments", "Tip_MastSegments", nudMastSeg);

            // Hip fraction is limited to 0.100–0.450 and starts at 0.300.
            nudHip = Nud(0.100m, 0.450m, 2, 0.05m, 90);
            nudHip.Value = 0.300m;
            AddLayoutRow(table, row++, "Lbl_HipFraction", "Tip_HipFraction", nudHip);

            // Attachment heights are typed as free text; ReadLayout splits and parses them.
            txtAttach = new TextBox { Width = 240 };
            txtAttach.TextChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            AddLayoutRow(table, row++, "Lbl_Attachments", "Tip_Attachments", txtAttach);

            // Default section indexes
            nudSecRed = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            // The box is wrapped by WrapSectionNud, and the row's label and the wrapper both show
            // the Tip_SecAuto tooltip.
            AddLayoutRow(table, row++, "Lbl_SecRedundant", "Tip_SecAuto", WrapSectionNud(nudSecRed, "Tip_SecAuto", true));
            nudSecMast = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_SecMast", "Tip_SecAuto", WrapSectionNud(nudSecMast, "Tip_SecAuto", true));
            nudSecHip = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_SecHip", "Tip_SecAuto", WrapSectionNud(nudSecHip, "Tip_SecAuto", true));

            // Open leg
            chkOpenLeg = new CheckBox { Text = Strings.Get("Chk_OpenLeg"), AutoSize = true };
            chkOpenLeg.CheckedChanged += delegate { UpdateLayoutEnabled(); if (!suppressEvents) SchedulePreviewSafe(); };
            AddLayoutRow(table, row++, "Lbl_OpenLeg", "Tip_OpenLeg", chkOpenLeg);

            nudOpenH = Nud(0, 100000, 2, 0.5m, 90);
            AddLayoutRow(table, row++, "Lbl_OpenLegHeight", "Tip_OpenLegHeight", nudOpenH);

            cmbOpenStiff = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // One item per enum value in Enum.GetValues order; WriteLayout and ReadLayout convert
            // by casting, so item index k stands for the enum value k.
            foreach (OpenLegStiffening option in Enum.GetValues(typeof(OpenLegStiffening)))
                cmbOpenStiff.Items.Add(Strings.Get("OpenLegStiff_" + option));
            // Index 1 is also the fallback ReadLayout uses when nothing is selected.
            cmbOpenStiff.SelectedIndex = 1;
            cmbOpenStiff.SelectedIndexChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            AddLayoutRow(table, row++, "Lbl_OpenLegStiffening", "Tip_OpenLegStiffening", cmbOpenStiff);

            nudSecOpenLeg = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_SecOpenLeg", "Tip_SecAuto", WrapSectionNud(nudSecOpenLeg, "Tip_SecAuto", true));
            nudSecOpenBr = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_SecOpenLegBracing", "Tip_SecAuto", WrapSectionNud(nudSecOpenBr, "Tip_SecAuto", true));
            nudSecOpenDia = Nud(0, TowerValidator.MaxSectionNumber, 0, 1m, 90);
            AddLayoutRow(table, row++, "Lbl_SecOpenLegDiaphragm", "Tip_SecAuto", WrapSectionNud(nudSecOpenDia, "Tip_SecAuto", true));

            // A zero height in MaximumSize caps only the width, so the hint wraps at 640 pixels
            // and grows downward; the column span lets it cross both columns.
            var open = new Label
            {
                Text = Strings.Get("Lbl_OpenLegHint"),
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                Margin = new Padding(3, 6, 3, 3)
            };
            table.Controls.Add(open, 0, row++);
            table.SetColumnSpan(open, 2);

            var hint = new Label
            {
                Text = Strings.Get("Lbl_LayoutHint"),
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                Margin = new Padding(3, 14, 3, 3)
            };
            // The last row uses row without incrementing, since no row follows it.
            table.Controls.Add(hint, 0, row);
            table.SetColumnSpan(hint, 2);

            tabLayout.Controls.Add(table);
            // Applies the initial enabled state: four legs are selected and the open-leg box is
            // unchecked, so the open-leg controls start disabled.
            UpdateLayoutEnabled();
            return tabLayout;
        }

        private NumericUpDown Nud(decimal min, decimal max, int decimals, decimal inc, int width)
        {
            // Every box made here schedules a preview on each value change unless suppressEvents
            // is set, so callers need not wire that handler themselves.
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = inc,
                Width = width
            };
            n.ValueChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            return n;
        }

        private void AddLayoutRow(TableLayoutPanel t, int row, string label, string tip, Control c)
        {
            // The label goes to column 0 and the control to column 1 of the given row, and both
            // get the same tooltip so hovering either shows the help.
            var l = new Label { Text = Strings.Get(label), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
            t.Controls.Add(l, 0, row);
            t.Controls.Add(c, 1, row);
            tips.SetToolTip(l, Strings.Get(tip));
            tips.SetToolTip(c, Strings.Get(tip));
        }

        private void UpdateLayoutEnabled()
        {
            // The null checks let this run before every control exists, for instance if a handler
            // fires while BuildLayoutTab is still creating later controls.
            if (nudExt != null && cmbLegs != null)
                nudExt[3].Enabled = cmbLegs.SelectedIndex == 0;
            if (chkOpenLeg != null && nudOpenH != null)
            {
                // The extension boxes are not in this list, so the open-leg check never touches
                // them.
                var parts = new Control[] { nudOpenH, cmbOpenStiff, nudSecOpenLeg, nudSecOpenBr, nudSecOpenDia };
                foreach (Control c in parts)
                    if (c != null) (c.Parent is FlowLayoutPanel ? c.Parent : c).Enabled = chkOpenLeg.Checked;
            }
        }

        // ---- TowerParameters <-> form -----------------------------------

        private static decimal Dec(double v, NumericUpDown n)
        {
            // NaN and infinities become the box minimum, and other values are clamped to the box
            // range: 250 in a 0–200 box gives 200, and -1 gives 0.
            if (double.IsNaN(v) || double.IsInfinity(v)) return n.Minimum;
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)v));
        }

        private void WriteLayout(TowerParameters p)
        {
            // If the Layout tab was never built, there is nothing to write.
            if (cmbLegs == null) return;
            // Any leg count other than 3 is shown as four legs.
            cmbLegs.SelectedIndex = p.LegCount == 3 ? 1 : 0;
            for (int k = 0; k < 4; k++)
                nudExt[k].Value = Dec(p.LegExtensions != null && k < p.LegExtensions.Count ? p.LegExtensions[k] : 0.0, nudExt[k]);
            nudMast.Value = Dec(p.MastHeight, nudMast);
            nudMastSeg.Value = Dec(p.MastSegments, nudMastSeg);
            nudHip.Value = Dec(p.HipFraction, nudHip);
            // Heights are joined with "; " in the current culture with up to three decimals, so
            // [12, 20.5] gives "12; 20.5". Because comma is not a separator in ReadLayout, "20,5"
            // in comma-decimal cultures survives the round trip.
            txtAttach.Text = string.Join("; ", (p.AttachmentHeights ?? new List<double>())
                .Select(h => h.ToString("0.###", CultureInfo.CurrentCulture)));
            nudSecRed.Value = Dec(p.SectionRedundant, nudSecRed);
            nudSecMast.Value = Dec(p.SectionMast, nudSecMast);
            nudSecHip.Value = Dec(p.SectionHip, nudSecHip);
            chkOpenLeg.Checked = p.OpenLegEnabled;
            nudOpenH.Value = Dec(p.OpenLegHeight, nudOpenH);
            // The stored enum value is clamped into the item range, so an out-of-range value
            // selects the first or last option.
            cmbOpenStiff.SelectedIndex = Math.Max(0, Math.Min(cmbOpenStiff.Items.Count - 1, (int)p.OpenLegStiffening));
            nudSecOpenLeg.Value = Dec(p.SectionOpenLeg, nudSecOpenLeg);
            nudSecOpenBr.Value = Dec(p.SectionOpenLegBracing, nudSecOpenBr);
            nudSecOpenDia.Value = Dec(p.SectionOpenLegDiaphragm, nudSecOpenDia);
            // Change events fire only when a value actually changes, so the enabled state is
            // refreshed explicitly once every control is set.
            UpdateLayoutEnabled();
        }

        private void ReadLayout(TowerParameters p, ReadResult r)
        {
            if (cmbLegs == null) return;
            // Index 1 gives three legs; anything else, including no selection (-1), gives four.
            p.LegCount = cmbLegs.SelectedIndex == 1 ? 3 : 4;
            // Only the first LegCount boxes are read, so the disabled fourth box is ignored for
            // three legs.
            var ext = Enumerable.Range(0, p.LegCount).Select(k => (double)nudExt[k].Value).ToList();
            // All-zero extensions are stored as an empty list: [0, 0, 0, 0] becomes empty, while
            // [0, 1.5, 0] is kept as it is.
            p.LegExtensions = ext.Any(e => e > 0) ? ext : new List<double>();
            p.MastHeight = (double)nudMast.Value;
            // The section and segment boxes have zero decimal places, so these integer casts drop
            // nothing.
            p.MastSegments = (int)nudMastSeg.Value;
            p.HipFraction = (double)nudHip.Value;
            p.SectionRedundant = (int)nudSecRed.Value;
            p.SectionMast = (int)nudSecMast.Value;
            p.SectionHip = (int)nudSecHip.Value;
            p.OpenLegEnabled = chkOpenLeg.Checked;
            p.OpenLegHeight = (double)nudOpenH.Value;
            p.OpenLegStiffening = (OpenLegStiffening)(cmbOpenStiff.SelectedIndex < 0 ? 1 : cmbOpenStiff.SelectedIndex);
            p.SectionOpenLeg = (int)nudSecOpenLeg.Value;
            p.SectionOpenLegBracing = (int)nudSecOpenBr.Value;
            p.SectionOpenLegDiaphragm = (int)nudSecOpenDia.Value;
            // The list is rebuilt on every read, so earlier parsed heights never carry over.
            p.AttachmentHeights = new List<double>();
            // Semicolons, spaces, tabs and the Arabic semicolon separate tokens, with empty tokens
            // dropped, so "12;; 20" gives two tokens and empty text gives an empty list.
            string[] toks = (txtAttach.Text ?? "").Split(new[] { ';', ' ', '\t', '؛' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t in toks)
            {
                double h;
                // A token that is unparsable or not finite is reported through r.ParseErrors when
                // a ReadResult is given, and is otherwise dropped; the valid tokens are still
                // added.
                if (TryParseDouble(t, out h) && !double.IsNaN(h) && !double.IsInfinity(h))
                    p.AttachmentHeights.Add(h);
                else if (r != null)
                    r.ParseErrors.Add(Strings.Format("Msg_AttachParse", t));
            }
        }

        // =====================================================================
        //  Shared AMS-section helpers (typed name box + "..." picker + catalog)
        // =====================================================================

        /// <summary>Merged section list: AMS catalog (refreshed on reload) followed by the pending sections.</summary>
        internal List<SectionEntry> SectionCatalog(bool reload)
        {
            // The merged list is built once and reused until a caller asks for reload. A failed
            // read also counts as loaded, so it is not retried until the next reload.
            if (!sectionCatalogLoaded || reload)
            {
                // A null result means the AMS list could not be read; the error text is logged,
                // and the code continues without it.
                amsSectionCatalog = AmsSectionCatalog.Read(api, out sectionCatalogError);
                sectionCatalogLoaded = true;
                if (amsSectionCatalog == null)
                    api.Log("Tower: section list unavailable: " + sectionCatalogError, AMSPRO.LogLevel.Info);
                // Without an AMS list the catalog holds only the pending entries, or is null when
                // none are pending. Otherwise it is a new list, so the AMS-only amsSectionCatalog
                // is not changed by the AddRange below.
                sectionCatalog = amsSectionCatalog == null
                    ? (PendingSections.Count > 0 ? PendingEntries(null).ToList() : null)
                    : new List<SectionEntry>(amsSectionCatalog);
                if (amsSectionCatalog != null)
                    sectionCatalog.AddRange(PendingEntries(amsSectionCatalog));
            }
            // Can be null; every caller in this file checks for that.
            return sectionCatalog;
        }

        /// <summary>AMS-only catalog; reload reads it again.</summary>
        internal List<SectionEntry> AmsCatalog(bool reload)
        {
            // Called for its loading side effect; the AMS-only list is returned, which may be
            // null.
            SectionCatalog(reload);
            return amsSectionCatalog;
        }

        /// <summary>Short label for an AMS section number: name (shape, dimensions).</summary>
        internal string SectionLabel(int section)
        {
            // With no catalog at all the label is empty. With a catalog that lacks the number, it
            // is the Sec_Unknown text.
            List<SectionEntry> cat = SectionCatalog(false);
            if (cat == null) return "";
            SectionEntry e = cat.FirstOrDefault(x => x.Index == section);
            if (e == null) return Strings.Get("Sec_Unknown");
            // Empty shape or dimension parts are left out: a name "S1" with shape "I" and no
            // dimensions gives "S1 (I)", and with neither part it gives just "S1".
            string details = string.Join(", ", new[] { e.Shape, e.Dimensions }.Where(x => !string.IsNullOrEmpty(x)));
            return details.Length > 0 ? e.Name + " (" + details + ")" : e.Name;
        }

        /// <summary>Only the AMS name (for editable text boxes; the number itself if unresolved).</summary>
        internal string SectionDisplayName(int section)
        {
            List<SectionEntry> cat = SectionCatalog(false);
            if (cat == null) return section.ToString(CultureInfo.CurrentCulture);
            SectionEntry e = cat.FirstOrDefault(x => x.Index == section);
            // Falls back to the number's own text when there is no catalog, no matching entry, or
            // a blank name.
            return e == null || string.IsNullOrWhiteSpace(e.Name) ? section.ToString(CultureInfo.CurrentCulture) : e.Name.Trim();
        }

        private void RefreshSectionNameBox(TextBox box, int section)
        {
            // Disposed boxes are skipped, because the refresh can run after the form has begun
            // closing.
            if (box == null || box.IsDisposed) return;
            if (box.Focused) return;  // do not overwrite what the user is typing
            string txt = SectionDisplayName(section);
            if (box.Text != txt) box.Text = txt;
            // The tooltip adds the pick hint under the full label, or shows only the hint when the
            // section is unresolved or there is no catalog.
            string tip = SectionLabel(section);
            if (string.IsNullOrEmpty(tip) || tip == Strings.Get("Sec_Unknown"))
                tip = Strings.Get("Tip_PickSection");
            else
                tip += Environment.NewLine + Strings.Get("Tip_PickSection");
            tips.SetToolTip(box, tip);
        }

        private void RefreshDefaultSectionNames()
        {
            // Each default section box is refreshed only when its number box exists; a missing
            // text box is handled inside RefreshSectionNameBox.
            if (nudChord != null) RefreshSectionNameBox(txtChordName, (int)nudChord.Value);
            if (nudBracing != null) RefreshSectionNameBox(txtBracingName, (int)nudBracing.Value);
            if (nudHorizontal != null) RefreshSectionNameBox(txtHorizontalName, (int)nudHorizontal.Value);
            if (nudAdditional != null) RefreshSectionNameBox(txtAdditionalName, (int)nudAdditional.Value);
        }

        /// <summary>
        /// Opens the section picker and returns the chosen AMS section number (0 if the user canceled).
        /// </summary>
        internal int PickSection(int current)
        {
            // A canceled picker (null) maps to 0, which MakePickButton treats as "no change".
            return PickSectionEx(current, false) ?? 0;
        }

        /// <summary>
        /// get supplies the current number for the picker, and set is called only for a positive
        /// pick, so canceling leaves the bound value alone.
        /// </summary>
        private Button MakePickButton(Func<int> get, Action<int> set)
        {
            var b = new Button
            {
                Text = "...",
                Width = 30,
                Height = 23,
                Margin = new Padding(4, 3, 3, 3),
                UseVisualStyleBackColor = true
            };
            tips.SetToolTip(b, Strings.Get("Tip_PickSectionCell"));
            b.Click += delegate
            {
                int picked = PickSection(get());
                if (picked > 0) set(picked);
            };
            return b;
        }

        // =====================================================================
        //  Section-group editor
        // =====================================================================

        private void AddGroupOptionRows(TableLayoutPanel table, int row)
        {
            // Item order is cast directly to GroupGranularity in SelectedGranularity and
            // WriteGroupOptions, so it must follow the enum's values 0–2.
            cmbGranularity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            cmbGranularity.Items.AddRange(new object[]
            {
                Strings.Get("Gran_Role"), Strings.Get("Gran_Segment"), Strings.Get("Gran_Panel")
            });
            // Index 1 is selected by default.
            cmbGranularity.SelectedIndex = 1;
            cmbGranularity.SelectedIndexChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            tips.SetToolTip(cmbGranularity, Strings.Get("Tip_Granularity"));
            table.Controls.Add(new Label { Text = Strings.Get("Lbl_Granularity"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            table.Controls.Add(cmbGranularity, 1, row);

            chkWriteGroups = new CheckBox { Text = Strings.Get("Lbl_WriteGroups"), AutoSize = true, Checked = true, Margin = new Padding(3, 6, 3, 3) };
            chkWriteGroups.CheckedChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            tips.SetToolTip(chkWriteGroups, Strings.Get("Tip_WriteGroups"));
            // The checkbox carries its own text, so it sits in column 1 with column 0 left empty.
            table.Controls.Add(chkWriteGroups, 1, row + 1);

            // The prefix starts as TowerGroups.DefaultPrefix and is limited to 60 characters.
            txtGroupPrefix = new TextBox { Width = 200, Text = TowerGroups.DefaultPrefix, MaxLength = 60 };
            txtGroupPrefix.TextChanged += delegate { if (!suppressEvents) SchedulePreviewSafe(); };
            tips.SetToolTip(txtGroupPrefix, Strings.Get("Tip_GroupPrefix"));
            table.Controls.Add(new Label { Text = Strings.Get("Lbl_GroupPrefix"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row + 2);
            table.Controls.Add(txtGroupPrefix, 1, row + 2);

            var hint = new Label
            {
                Text = Strings.Get("Lbl_SectionEditHint"),
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Margin = new Padding(3, 10, 3, 3),
                ForeColor = Color.FromArgb(40, 90, 40)
            };
            // The caller's table must leave rows row to row+3 free for these four rows.
            table.Controls.Add(hint, 0, row + 3);
            table.SetColumnSpan(hint, 2);
        }

        private GroupGranularity SelectedGranularity
        {
            get
            {
                // No selection (-1) maps to the enum's value 0; a missing combo gives RoleSegment.
                return cmbGranularity == null
                    ? GroupGranularity.RoleSegment
                    : (GroupGranularity)Math.Max(0, cmbGranularity.SelectedIndex);
            }
        }

        private void WriteGroupOptions(TowerParameters p)
        {
            // Clamped to 0–2 to match the three items.
            if (cmbGranularity != null)
                cmbGranularity.SelectedIndex = Math.Max(0, Math.Min(2, (int)p.GroupGranularity));
            if (chkWriteGroups != null)
                chkWriteGroups.Checked = p.WriteGroups;
            if (txtGroupPrefix != null)
                txtGroupPrefix.Text = p.GroupPrefix ?? TowerGroups.DefaultPrefix;
            // Overrides are rebuilt from the parameters. Null entries and blank keys are skipped,
            // and for a duplicate key the first entry wins: key "A" with 5 and then 7 keeps 5.
            groupSections.Clear();
            if (p.GroupSections != null)
                foreach (var e in p.GroupSections)
                    if (e != null && !string.IsNullOrWhiteSpace(e.Key) && !groupSections.ContainsKey(e.Key))
                        groupSections[e.Key] = e.Section;
        }

        private void ReadGroupOptions(TowerParameters p)
        {
            p.GroupGranularity = SelectedGranularity;
            // A missing checkbox means groups are written.
            p.WriteGroups = chkWriteGroups == null || chkWriteGroups.Checked;
            // An existing but empty text box gives an empty prefix; only a missing box falls back
            // to the default.
            p.GroupPrefix = txtGroupPrefix == null ? TowerGroups.DefaultPrefix : txtGroupPrefix.Text.Trim();
            // Zero overrides are dropped, and ordinal key order makes the output list the same for
            // the same dictionary contents regardless of insertion order.
            p.GroupSections = groupSections
                .Where(kv => kv.Value != 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new GroupSection { Key = kv.Key, Section = kv.Value })
                .ToList();
        }

        // ---- Groups tab ---------------------------------------------------
        private TabPage BuildGroupsPage()
        {
            var page = new TabPage(Strings.Get("Tab_Groups"));
            // The editable grid gets a Section column the user can type in, plus the picker button
            // column that OnGroupCellClick handles.
            gridGroups = MakeGroupGrid(true);
            gridGroups.CellEndEdit += OnGroupCellEdited;
            gridGroups.CellContentClick += OnGroupCellClick;
            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                Text = Strings.Get("Lbl_GroupsHint"),
                Padding = new Padding(4, 4, 4, 0)
            };
            // Adding the fill-docked grid before the bottom-docked hint lets the hint claim its
            // strip first, so the grid fills only the space above it.
            page.Controls.Add(gridGroups);
            page.Controls.Add(hint);
            return page;
        }

        /// <summary>
        /// Creates the group list grid.  When <paramref name="editable"/> is set the Section column
        /// can be edited and an extra "..." column offers the picker;
        /// derived columns are always read-only.
        /// </summary>
        internal static DataGridView MakeGroupGrid(bool editable)
        {
            // EditOnEnter starts editing as soon as a cell is entered, so the Section cell takes
            // typing without a double click.
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                BackgroundColor = SystemColors.Window,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // Adds a non-sortable text column with its name, localized header, fill weight and
            // read-only flag, and returns it for further styling.
            Func<string, string, int, bool, DataGridViewTextBoxColumn> Col = (name, key, w, ro) =>
            {
                var c = new DataGridViewTextBoxColumn
                {
                    Name = name,
                    HeaderText = Strings.Get(key),
                    FillWeight = w,
                    MinimumWidth = 40,
                    ReadOnly = ro,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                };
                grid.Columns.Add(c);
                return c;
            };
            // These column names are the keys FillGroupGrid uses through row.Cells, so renaming
            // one breaks filling.
            Col("Group", "Col_Group", 150, true);
            Col("Members", "Col_Count", 55, true).DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Col("Length", "Col_TotalLength", 70, true).DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Col("Generated", "Col_GenSection", 60, true).DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Section is the only text column whose read-only flag depends on editable.
            var secCol = Col("Section", "Col_GroupSection", 90, !editable);
            secCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            secCol.ToolTipText = Strings.Get("Tip_GroupSection");
            if (editable)
                secCol.DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 225);  // light editable tint
            if (editable)
            {
                // Picker column.
                grid.Columns.Add(new DataGridViewButtonColumn
                {
                    Name = "Pick",
                    HeaderText = "",
                    Text = "...",
                    UseColumnTextForButtonValue = true,
                    FillWeight = 22,
                    MinimumWidth = 30
                });
            }
            // SectionName is added last, so in the editable grid it follows the picker column.
            Col("SectionName", "Col_SectionName", 140, true);
            return grid;
        }

        /// <summary>Role (+ segment/panel/arm index) as displayed in the Group column of a grid.</summary>
        internal static string GroupTitle(TowerGroup g)
        {
            // Each index of zero or more is shown 1-based, and -1 leaves it out: Segment 0, Panel
            // 2 and Arm -1 give the role, then Grp_Segment with 1 and Grp_Panel with 3.
            string title = Strings.Get("Role_" + g.Role);
            if (g.Segment >= 0) title += " · " + Strings.Format("Grp_Segment", g.Segment + 1);
            if (g.Panel >= 0) title += " · " + Strings.Format("Grp_Panel", g.Panel + 1);
            if (g.Arm >= 0) title += " · " + Strings.Format("Grp_Arm", g.Arm + 1);
            return title;
        }

        // One bold copy of each grid's font, made on first use and kept while the grid lives, so
        // refilling a grid makes no new font.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, Font> boldFonts =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, Font>();

        /// <summary>
        /// The bold font is made from the grid's font at first use; a later font change on the grid
        /// does not update it.
        /// </summary>
        internal static Font BoldFont(DataGridView grid) { return boldFonts.GetValue(grid, g => new Font(g.Font, FontStyle.Bold)); }

        /// <summary>
        /// Fills a group grid from section metadata.  <paramref name="label"/> maps a section number
        /// to its display label.
        /// </summary>
        internal static void FillGroupGrid(DataGridView grid, IList<TowerGroup> groups,
                                           Func<int, string> label, string prefix)
        {
            // Old rows are always cleared first, so null groups leave an empty grid.
            grid.Rows.Clear();
            if (groups == null) return;
            foreach (var g in groups)
            {
                int i = grid.Rows.Add();
                DataGridViewRow row = grid.Rows[i];
                // The row Tag holds the group key and the Section cell's Tag holds the raw section
                // number, apart from the text shown.
                row.Tag = g.Key;
                row.Cells["Group"].Value = GroupTitle(g);
                row.Cells["Group"].ToolTipText = g.NameWith(prefix);
                row.Cells["Members"].Value = g.Members.Count.ToString(CultureInfo.CurrentCulture);
                // Length uses N2, so it shows two decimals with the culture's group separators.
                row.Cells["Length"].Value = g.Length.ToString("N2", CultureInfo.CurrentCulture);
                row.Cells["Generated"].Value = g.GeneratedSection.ToString(CultureInfo.CurrentCulture);
                row.Cells["Section"].Tag = g.Section;
                // A positive section is shown in bold as an override; zero or a negative number
                // shows the Sec_Default text in the normal font.
                if (g.Section > 0)
                {
                    // Section column: resolved name without the details in parentheses
                    // (falls back to the number itself).
                    string shortTxt = g.Section.ToString(CultureInfo.CurrentCulture);
                    if (label != null)
                    {
                        string r = label(g.Section) ?? "";
                        // Cuts the label at the first " (": "S1 (I, 200x100)" gives "S1". An empty
                        // label falls back to the number, and a label with no parenthesis is used
                        // whole.
                        int paren = r.IndexOf(" (", StringComparison.Ordinal);
                        shortTxt = paren > 0 ? r.Substring(0, paren) : (r.Length > 0 ? r : shortTxt);
                    }
                    row.Cells["Section"].Value = shortTxt;
                    row.Cells["Section"].Style.Font = BoldFont(grid);
                }
                else
                {
                    row.Cells["Section"].Value = Strings.Get("Sec_Default");
                    row.Cells["Section"].Style.Font = grid.Font;
                }
                // The name column shows the full label of EffectiveSection, which may differ from
                // the raw override in Section.
                row.Cells["SectionName"].Value = label == null ? "" : label(g.EffectiveSection);
            }
        }
    }
}
