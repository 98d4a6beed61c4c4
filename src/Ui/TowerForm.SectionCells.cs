/*
 * Parses, displays and edits section ids held in grid cells and in a hidden NumericUpDown, and
 * colours the 3D tower view by role, group or section. Section-column cells keep the id in
 * cell.Tag and a formatted name in Value. SetSectionCell writes both, and GetSectionCellId reads
 * Tag first. Handlers attached once per grid by EnsureSectionCellHandlers send clicks, F2, F4,
 * Delete and typing through the picker or the text resolver, and the result comes back through
 * SetSectionCell. The shared sectionEditArmed flag lets an in-place edit start only when one of
 * these handlers asked for it, and group overrides kept in groupSections post a preview refresh
 * when they change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>
        /// Turns a grid value into a non-negative section id, where 0 means no override, or returns
        /// null when the text cannot be read. For example, "12" gives 12, blank or the localized
        /// default or auto word gives 0, and "-3" or an unknown name gives null.
        /// </summary>
        internal static int? ParseGroupSection(object value)
        {
            if (value is int)
            {
                // A boxed int is taken directly, and negatives are clamped to 0 rather than
                // rejected, unlike negative text further down.
                return Math.Max(0, (int)value);
            }
            var text = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            var t = text.Trim();
            if (string.Equals(t, Strings.Get("Sec_Default"), StringComparison.CurrentCultureIgnoreCase))
            {
                return 0;
            }
            if (string.Equals(t, Strings.Get("Sec_Auto"), StringComparison.CurrentCultureIgnoreCase))
            {
                return 0;
            }
            int parsed;
            // The current culture is tried before the invariant one so that locally formatted
            // input wins. A negative result fails the `parsed >= 0` test and drops to the next
            // attempt, and finally to null.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed) && parsed >= 0)
            {
                return parsed;
            }
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= 0)
            {
                return parsed;
            }
            return null;
        }

        /// <summary>
        /// Resolves a cell to an id, using cell.Tag as a fallback. When the cell text is a number,
        /// a zero word or blank, the parsed id is stored into Tag and returned. Any other text,
        /// such as a section display name, falls back to an int already in Tag. For example, text
        /// naming a section with Tag 42 returns 42.
        /// </summary>
        internal static int? ParseGroupSectionCell(DataGridViewCell cell)
        {
            if (cell == null)
            {
                return null;
            }
            var parsed = ParseGroupSection(cell.Value);
            if (parsed != null)
            {
                // The text is checked again here because ParseGroupSection alone cannot tell the
                // caller whether its answer came from a recognisable token. Only such tokens are
                // allowed to overwrite Tag.
                var text = (Convert.ToString(cell.Value, CultureInfo.CurrentCulture) ?? "").Trim();
                int wide;
                var numeric = int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out wide)
                    || int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wide);
                if (numeric
                    || string.Equals(text, Strings.Get("Sec_Default"), StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(text, Strings.Get("Sec_Auto"), StringComparison.CurrentCultureIgnoreCase)
                    || string.IsNullOrWhiteSpace(text))
                {
                    cell.Tag = parsed.Value;
                    return parsed;
                }
            }
            if (cell.Tag is int)
            {
                return Math.Max(0, (int)cell.Tag);
            }
            // This is reached with parsed still null when the text is unreadable and Tag holds no
            // int, so the caller sees a parse failure.
            return parsed;
        }

        /// <summary>
        /// Commits an edit made in the groups grid's Section column. The row's Tag must hold the
        /// group key as a string, and rows without one are ignored.
        /// </summary>
        private void OnGroupCellEdited(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridGroups.Columns[e.ColumnIndex].Name != "Section") return;
            var row = gridGroups.Rows[e.RowIndex];
            var key = row.Tag as string;
            if (key == null) return;
            var parsed = ParseGroupSectionCell(row.Cells["Section"]);
            if (parsed == null)
            {
                // On unreadable input the status bar is flagged and groupSections is left
                // unchanged.
                SetStatus(Strings.Get("Msg_GroupSectionParse"), true);
                return;
            }
            SetGroupSection(key, parsed.Value);
        }

        /// <summary>
        /// Handles a click in the groups grid's Pick column by opening the section picker, seeded
        /// with the group's current override.
        /// </summary>
        private void OnGroupCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridGroups.Columns[e.ColumnIndex].Name != "Pick") return;
            var key = gridGroups.Rows[e.RowIndex].Tag as string;
            if (key == null) return;
            int current;
            // When the group has no override, TryGetValue leaves current at 0, so the picker opens
            // with nothing chosen.
            groupSections.TryGetValue(key, out current);
            var picked = PickSectionEx(current, true);
            // A null result means the picker was cancelled, and the stored override stays as it
            // was.
            if (picked == null) return;
            SetGroupSection(key, picked.Value);
        }

        /// <summary>
        /// Stores a group's section override, or removes it for 0 or below so the group goes back
        /// to its default. A preview refresh is then posted.
        /// </summary>
        internal void SetGroupSection(string key, int section)
        {
            if (section > 0) groupSections[key] = section; else groupSections.Remove(key);
            // The refresh is queued through BeginInvokeSafe so that it runs after the current grid
            // event has finished.
            BeginInvokeSafe(() => RefreshPreview());
        }

        /// <summary>
        /// Posts the action to the UI message loop once the window handle exists. Before the handle
        /// exists, BeginInvoke cannot be used, so the action runs synchronously instead.
        /// </summary>
        private void BeginInvokeSafe(Action a)
        {
            if (IsHandleCreated) BeginInvoke(a); else a();
        }

        // -------------------------------------------------------------- colouring --

        private ColourMode SelectedColour { get { return cmbColour != null ? (ColourMode)Math.Max(0, cmbColour.SelectedIndex) : ColourMode.Role; } }

        /// <summary>
        /// Builds the colour-mode drop-down. Its item order Role, Group, Section is cast by index
        /// to ColourMode in SelectedColour, so the list and the enum must stay in the same order.
        /// </summary>
        private ComboBox MakeColourCombo()
        {
            cmbColour = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Margin = new Padding(6, 4, 3, 0) };
            cmbColour.Items.AddRange(new object[] { Strings.Get("Colour_Role"), Strings.Get("Colour_Group"), Strings.Get("Colour_Section") });
            cmbColour.SelectedIndex = 0;
            // Changing the mode recolours the current geometry and pushes it to the view again.
            // The change is ignored until both the view and the geometry exist.
            cmbColour.SelectedIndexChanged += delegate
            {
                if (view3d == null || currentGeometry == null) return;
                ApplyColouring(view3d, currentGeometry, SelectedColour, SectionLabel);
                view3d.SetGeometry(currentGeometry, ShapeOf, false);
            };
            tips.SetToolTip(cmbColour, Strings.Get("Tip_Colour"));
            return cmbColour;
        }

        /// <summary>
        /// Sets the per-member colour function and the legend for the chosen mode. The legend and
        /// MemberColor are cleared first, so a null geometry leaves the view uncoloured with an
        /// empty legend. Group mode is used only when both Groups and GroupOf are present;
        /// otherwise the code falls through to the role branch.
        /// </summary>
        internal static void ApplyColouring(TowerView3D v, TowerGeometry g, ColourMode mode, Func<int, string> sectionLabel)
        {
            v.Legend.Clear();
            v.MemberColor = null;
            if (g == null) return;
            var entries = new List<KeyValuePair<string, Color>>();
            if (mode == ColourMode.Group && g.Groups != null && g.GroupOf != null)
            {
                var of = g.GroupOf;
                // GroupOf maps each member index to a group index. Members beyond its length are
                // drawn gray instead of throwing.
                v.MemberColor = i => i < of.Length ? TowerView3D.Palette(of[i]) : Color.Gray;
                for (int gi = 0; gi < g.Groups.Count; gi++)
                {
                    // Each group's legend entry shows its title, its effective section in brackets
                    // and its member count, coloured with the same palette index as its members.
                    entries.Add(new KeyValuePair<string, Color>(
                        TowerForm.GroupTitle(g.Groups[gi]) + " [" + g.Groups[gi].EffectiveSection + "] (" + g.Groups[gi].Members.Count + ")",
                        TowerView3D.Palette(gi)));
                }
            }
            else if (mode == ColourMode.Section)
            {
                // Distinct section ids are sorted so that palette slots are stable. For example,
                // member sections 7, 3, 7 and 12 give ids [3, 7, 12], which map to palette slots
                // 0, 1 and 2.
                var ids = g.Members.Select(m => m.Section).Distinct().OrderBy(x => x).ToList();
                var idx = new Dictionary<int, int>();
                for (int i = 0; i < ids.Count; i++) idx[ids[i]] = i;
                v.MemberColor = i => TowerView3D.Palette(idx[g.Members[i].Section]);
                foreach (var id in ids)
                {
                    var label = sectionLabel == null ? "" : sectionLabel(id);
                    // The legend count leaves out members of length 0.01 or less, so it can be
                    // lower than the number of members that get coloured.
                    int n = g.Members.Count(m => m.Section == id && g.LengthOf(m) > 0.01);
                    entries.Add(new KeyValuePair<string, Color>(
                        Strings.Format("Legend_Section", id) + (string.IsNullOrEmpty(label) ? "" : " " + label) + " (" + n + ")",
                        TowerView3D.Palette(idx[id])));
                }
            }
            else
            {
                // Role mode lists one entry per member kind. Kinds with a count of zero are
                // skipped, and the localized label key is "Kind_" plus the kind.
                foreach (var kv in g.CountByKind())
                {
                    if (kv.Value <= 0) continue;
                    entries.Add(new KeyValuePair<string, Color>(Strings.Get("Kind_" + kv.Key) + " (" + kv.Value + ")", TowerView3D.KindColor(kv.Key)));
                }
            }
            // Long legends are cut short. For a limit of 10 and 14 entries, the first 9 are kept
            // and a gray tenth entry reports the 5 that were not shown.
            if (entries.Count > MaxLegendEntries)
            {
                int more = entries.Count - (MaxLegendEntries - 1);
                entries = entries.Take(MaxLegendEntries - 1).ToList();
                entries.Add(new KeyValuePair<string, Color>(Strings.Format("Legend_More", more), Color.Gray));
            }
            v.Legend.AddRange(entries);
        }

        // --- section cell formatting + row visuals ---

        internal string FormatSectionCell(int id, bool zeroIsAuto)
        {
            // Ids of 0 or below display as the auto or the default word, depending on what zero
            // means for the column.
            if (id <= 0) return Strings.Get(zeroIsAuto ? "Sec_Auto" : "Sec_Default");
            return SectionDisplayName(id);
        }

        /// <summary>
        /// Writes a section id into a cell. Tag gets the clamped id, which GetSectionCellId reads
        /// back first, and Value gets the display text. Negative ids are stored as 0.
        /// </summary>
        internal void SetSectionCell(DataGridViewCell cell, int id, bool zeroIsAuto = false)
        {
            if (cell == null) return;
            if (id < 0) id = 0;
            cell.Tag = id;
            var text = FormatSectionCell(id, zeroIsAuto);
            // Value is only assigned when the text differs, which avoids a redundant assignment on
            // each refresh.
            if (!Equals(cell.Value, text)) cell.Value = text;
            var label = id > 0 ? SectionLabel(id) : null;
            // An empty or unknown section label is replaced by the column's generic tip. A known
            // label is followed by a hint about the picker.
            if (string.IsNullOrEmpty(label) || label == Strings.Get("Sec_Unknown")) label = Strings.Get(zeroIsAuto ? "Tip_SecAuto" : "Tip_SecOverride");
            else label = label + System.Environment.NewLine + Strings.Get("Tip_PickSectionCell");
            cell.ToolTipText = label;
        }

        /// <summary>
        /// Reads a cell's id, preferring the int in Tag. It then tries the text as an
        /// invariant-culture number, then as a current-culture number, clamped to 0 or more. Any
        /// other text, including a display name, gives 0.
        /// </summary>
        internal static int GetSectionCellId(DataGridViewCell cell)
        {
            if (cell == null) return 0;
            if (cell.Tag is int) return (int)cell.Tag;
            var t = Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
            int n;
            if (int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return Math.Max(0, n);
            if (int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out n)) return Math.Max(0, n);
            return 0;
        }

        /// <summary>
        /// Recognises text that means "no section": blank, "0", the English Default or Auto, or the
        /// default or auto word of any supported language. Text typed in another UI language
        /// therefore still clears the cell.
        /// </summary>
        internal static bool IsSectionZeroToken(string text, bool zeroIsAuto)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            text = text.Trim();
            if (text == "0") return true;
            if (string.Equals(text, "Default", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "Auto", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var lang in Strings.Supported)
            {
                if (string.Equals(text, Strings.GetFor(lang, "Sec_Default"), StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(text, Strings.GetFor(lang, "Sec_Auto"), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns typed text into an id, returning false only when the text is neither a zero token,
        /// a number, nor a name in the section catalog. Negative numbers resolve to 0, and a
        /// positive number is accepted as typed without a catalog check.
        /// </summary>
        internal bool TryResolveSectionCellText(string text, bool zeroIsAuto, out int id)
        {
            id = 0;
            text = (text ?? "").Trim();
            if (IsSectionZeroToken(text, zeroIsAuto)) return true;
            int n;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out n))
            {
                if (n <= 0) { id = 0; return true; }
                id = n; return true;
            }
            // Only text that is not a number reaches the name lookup. For example, "8" resolves to
            // id 8, while a section's name resolves through the catalog to that section's id.
            var mapped = AmsSectionCatalog.FindIdByName(SectionCatalog(true), text);
            if (mapped == null) return false;
            id = mapped.Value;
            return true;
        }

        /// <summary>
        /// Adds an editable section column. Its Tag encodes the kind marker plus "|auto" or
        /// "|default", which IsSectionCellColumn and SectionColumnZeroIsAuto later read. Sorting is
        /// disabled, and the grid's custom handlers are attached if this is the first such column.
        /// </summary>
        private void AddSectionOverrideColumn(DataGridView g, string name, string headerKey, string tipKey, int width = 110, bool zeroIsAuto = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = Strings.Get(headerKey),
                Width = width,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Tag = SectionCellKindTag + (zeroIsAuto ? "|auto" : "|default")
            };
            if (tipKey != null) col.ToolTipText = Strings.Get(tipKey);
            g.Columns.Add(col);
            EnsureSectionCellHandlers(g);
        }

        private static bool IsSectionCellColumn(DataGridViewColumn col)
        {
            return col != null && col.Tag is string && ((string)col.Tag).StartsWith(SectionCellKindTag, StringComparison.Ordinal);
        }

        private static bool SectionColumnZeroIsAuto(DataGridViewColumn col)
        {
            return col != null && col.Tag is string && ((string)col.Tag).IndexOf("|auto", StringComparison.Ordinal) >= 0;
        }

        private static bool IsSectionCellCurrent(DataGridView g, int row, int col)
        {
            return g != null && g.CurrentCell != null && g.CurrentCell.RowIndex == row && g.CurrentCell.ColumnIndex == col;
        }

        /// <summary>
        /// Attaches the section-cell handlers only once per grid, even when several section columns
        /// are added. A sentinel text is appended to the grid's string Tag to record this.
        /// </summary>
        private void EnsureSectionCellHandlers(DataGridView g)
        {
            if (g == null) return;
            const string sentinel = "secCellHandlers";
            var marker = g.Tag as string;
            if (marker != null && marker.IndexOf(sentinel, StringComparison.Ordinal) >= 0) return;
            g.Tag = (marker ?? "") + sentinel;
            g.CellPainting += OnSectionCellPainting;
            g.CellMouseClick += OnSectionCellMouseClick;
            g.CellDoubleClick += OnSectionCellDoubleClick;
            g.CellBeginEdit += OnSectionCellBeginEdit;
            g.CellEndEdit += OnSectionCellEndEdit;
            g.KeyDown += OnSectionCellKeyDown;
            g.KeyPress += OnSectionCellKeyPress;
            // The "..." button is painted only on the current cell, so the whole grid is repainted
            // whenever the current cell moves. Any repaint error is swallowed.
            g.CurrentCellChanged += delegate
            {
                try { g.Invalidate(); } catch { }
            };
        }

        /// <summary>
        /// Places the pick button at the trailing edge of the cell, or at the left edge in
        /// right-to-left layouts. For example, a cell 90 wide gives a width of 30 capped by
        /// SectionPickButtonWidth, and narrow cells get at least 14.
        /// </summary>
        private Rectangle SectionPickButtonRect(Rectangle bounds)
        {
            int w = Math.Min(SectionPickButtonWidth, Math.Max(14, bounds.Width / 3));
            if (Strings.IsRightToLeft) return new Rectangle(bounds.X + 2, bounds.Y + 2, w, Math.Max(14, bounds.Height - 4));
            return new Rectangle(bounds.Right - w - 2, bounds.Y + 2, w, Math.Max(14, bounds.Height - 4));
        }

        /// <summary>
        /// Uses the same width rule as SectionPickButtonRect so the text stops before the button.
        /// Without a button, the text gets the full cell minus a 3-pixel inset on each side.
        /// </summary>
        private Rectangle SectionTextRect(Rectangle bounds, bool showButton)
        {
            if (!showButton) return new Rectangle(bounds.X + 3, bounds.Y + 1, Math.Max(0, bounds.Width - 6), bounds.Height - 2);
            int w = Math.Min(SectionPickButtonWidth, Math.Max(14, bounds.Width / 3));
            if (Strings.IsRightToLeft) return new Rectangle(bounds.X + w + 4, bounds.Y + 1, Math.Max(0, bounds.Width - w - 6), bounds.Height - 2);
            return new Rectangle(bounds.X + 3, bounds.Y + 1, Math.Max(0, bounds.Width - w - 6), bounds.Height - 2);
        }

        /// <summary>
        /// Custom-paints section cells and marks them handled, so the grid's default painting is
        /// skipped. The background is drawn first and the border last. The text is drawn unless the
        /// cell is being edited, where the edit control covers it. The button is drawn only on the
        /// current cell when it is not being edited.
        /// </summary>
        private void OnSectionCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!IsSectionCellColumn(g.Columns[e.ColumnIndex])) return;
            e.Handled = true;
            e.PaintBackground(e.ClipBounds, true);
            var bounds = e.CellBounds;
            // Mono's PaintBackground leaves out the selection colour that the text below is drawn for.
            if ((e.State & DataGridViewElementStates.Selected) != 0)
                using (var back = new SolidBrush(e.CellStyle.SelectionBackColor)) e.Graphics.FillRectangle(back, bounds);
            bool current = IsSectionCellCurrent(g, e.RowIndex, e.ColumnIndex);
            bool editing = current && g.IsCurrentCellInEditMode;
            bool showButton = current && !editing;
            var textRect = SectionTextRect(bounds, showButton);
            var display = Convert.ToString(e.FormattedValue ?? e.Value, CultureInfo.CurrentCulture) ?? "";
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (Strings.IsRightToLeft ? TextFormatFlags.Right : TextFormatFlags.Default);
            var fore = (e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
            if (!editing) TextRenderer.DrawText(e.Graphics, display, e.CellStyle.Font ?? g.Font, textRect, fore, flags);
            if (showButton)
            {
                var btn = SectionPickButtonRect(bounds);
                ButtonRenderer.DrawButton(e.Graphics, btn, "...", e.CellStyle.Font ?? g.Font, false, System.Windows.Forms.VisualStyles.PushButtonState.Normal);
            }
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
        }

        /// <summary>
        /// Opens the picker only when the left button clicks inside the "..." area of the cell that
        /// is already current. A first click on a cell just makes it current.
        /// </summary>
        private void OnSectionCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Left) return;
            if (!IsSectionCellColumn(g.Columns[e.ColumnIndex])) return;
            if (g.IsCurrentCellInEditMode && g.CurrentCell != null && g.CurrentCell.RowIndex == e.RowIndex && g.CurrentCell.ColumnIndex == e.ColumnIndex) return;
            var rect = g.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            var btn = SectionPickButtonRect(rect);
            // The event's X and Y are relative to the cell, so they are shifted by the cell's
            // display origin to match the button rectangle.
            var client = new Point(rect.X + e.X, rect.Y + e.Y);
            if (IsSectionCellCurrent(g, e.RowIndex, e.ColumnIndex) && btn.Contains(client)) OpenSectionCellPicker(g, e.RowIndex, e.ColumnIndex);
        }

        /// <summary>
        /// A double-click arms the edit flag and enters text editing. The flag is cleared again if
        /// BeginEdit throws, so a later edit attempt cannot slip through.
        /// </summary>
        private void OnSectionCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!IsSectionCellColumn(g.Columns[e.ColumnIndex])) return;
            sectionEditArmed = true;
            try { g.BeginEdit(true); } catch { sectionEditArmed = false; }
        }

        /// <summary>
        /// Cancels any edit of a section cell that was not armed by a double-click, F2 or typing.
        /// The flag is consumed here, so each arming allows exactly one edit.
        /// </summary>
        private void OnSectionCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!IsSectionCellColumn(g.Columns[e.ColumnIndex])) return;
            if (!sectionEditArmed)
            {
                e.Cancel = true;
                return;
            }
            sectionEditArmed = false;
        }

        /// <summary>
        /// Resolves the typed text when editing ends. Unknown text shows a warning and restores the
        /// id still held in Tag, because Tag is only rewritten by SetSectionCell.
        /// </summary>
        private void OnSectionCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var col = g.Columns[e.ColumnIndex];
            if (!IsSectionCellColumn(col)) return;
            var cell = g.Rows[e.RowIndex].Cells[e.ColumnIndex];
            bool zeroIsAuto = SectionColumnZeroIsAuto(col);
            int originalId = GetSectionCellId(cell);
            var typed = Convert.ToString(cell.Value, CultureInfo.CurrentCulture) ?? "";
            int parsed;
            if (!TryResolveSectionCellText(typed, zeroIsAuto, out parsed))
            {
                MessageBox.Show(this, Strings.Format("Msg_SecNameUnknown", typed.Trim()), Strings.Get("Tab_Sections"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetSectionCell(cell, originalId, zeroIsAuto);
                try { g.InvalidateCell(cell); } catch { }
                return;
            }
            SetSectionCell(cell, parsed, zeroIsAuto);
            // A preview is scheduled only for real edits, not while suppressEvents is set by other
            // code.
            if (!suppressEvents) SchedulePreviewSafe();
            try { g.InvalidateCell(cell); } catch { }
        }

        /// <summary>
        /// Keyboard shortcuts work only outside edit mode: Delete or Backspace clears the cell to
        /// 0, F4 opens the picker, and F2 starts text editing.
        /// </summary>
        private void OnSectionCellKeyDown(object sender, KeyEventArgs e)
        {
            var g = sender as DataGridView;
            if (g == null || g.CurrentCell == null) return;
            if (!IsSectionCellColumn(g.CurrentCell.OwningColumn)) return;
            if (g.IsCurrentCellInEditMode) return;
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
            {
                bool zeroIsAuto = SectionColumnZeroIsAuto(g.CurrentCell.OwningColumn);
                SetSectionCell(g.CurrentCell, 0, zeroIsAuto);
                if (!suppressEvents) SchedulePreviewSafe();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F4)
            {
                OpenSectionCellPicker(g, g.CurrentCell.RowIndex, g.CurrentCell.ColumnIndex);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F2)
            {
                sectionEditArmed = true;
                try { g.BeginEdit(true); } catch { sectionEditArmed = false; }
                e.Handled = true;
            }
        }

        private void OnSectionCellKeyPress(object sender, KeyPressEventArgs e)
        {
            // Typing starts the in-place text editor (no drop-down, no picker).
            var g = sender as DataGridView;
            if (g == null || g.CurrentCell == null) return;
            if (!IsSectionCellColumn(g.CurrentCell.OwningColumn)) return;
            if (g.IsCurrentCellInEditMode) return;
            if (char.IsControl(e.KeyChar)) return;
            sectionEditArmed = true;
            try
            {
                // The typed character replaces the editor text and the caret goes after it, so the
                // key press starts the new value instead of being lost. If no TextBox editor
                // appears, the flag is reset.
                var tb = g.BeginEdit(true) ? g.EditingControl as TextBox : null;
                if (tb != null)
                {
                    tb.Text = e.KeyChar.ToString();
                    tb.SelectionStart = tb.Text.Length;
                    e.Handled = true;
                }
                else
                {
                    sectionEditArmed = false;
                }
            }
            catch
            {
                sectionEditArmed = false;
            }
        }

        /// <summary>
        /// Opens the picker for a grid cell, seeded from the cell's current id. A cancelled picker
        /// leaves the cell untouched.
        /// </summary>
        private void OpenSectionCellPicker(DataGridView g, int row, int col)
        {
            if (row < 0 || col < 0) return;
            var cell = g.Rows[row].Cells[col];
            bool zeroIsAuto = SectionColumnZeroIsAuto(g.Columns[col]);
            int current = GetSectionCellId(cell);
            var picked = PickSectionEx(current, true);
            if (picked == null) return;
            SetSectionCell(cell, picked.Value, zeroIsAuto);
            if (!suppressEvents) SchedulePreviewSafe();
            try { g.InvalidateCell(cell); } catch { }
        }

        /// <summary>
        /// Shows the section picker and returns the chosen id, or null on cancel. When PickHook is
        /// set, it replaces the dialog, and a hook result of 0 is returned as null.
        /// </summary>
        internal int? PickSectionEx(int current, bool allowClear)
        {
            var catalog = SectionCatalog(true);
            if (PickHook != null) { var hook = PickHook(current, catalog, sectionCatalogError); return hook == 0 ? (int?)null : hook; }
            using (var dlg = new SectionPickerForm(this, catalog, current, allowClear))
            {
                return dlg.ShowDialog(this) == DialogResult.OK ? (int?)dlg.SelectedSection : null;
            }
        }

        /// <summary>Hidden NumericUpDown plus an editable name box and a "..." picker button.</summary>
        private Control WrapSectionNud(NumericUpDown nud, string tipKey, bool zeroIsAuto)
        {
            // A null NumericUpDown is rejected up front, because the refresh, binding and picker
            // below all read and write its Value.
            if (nud == null) throw new ArgumentNullException("nud");
            // The NumericUpDown still carries Minimum/Maximum for range; it is never shown.
            nud.Visible = false;
            nud.Width = 1;
            nud.TabStop = false;

            var nameBox = new TextBox
            {
                ReadOnly = false,
                Width = 200,
                Height = 23,
                Margin = new Padding(3, 3, 3, 3),
                TabStop = true,
                BackColor = SystemColors.Window
            };
            // Syncs the name box and its tooltip from the NumericUpDown's value. Nothing changes
            // while the box has focus, so text the user is typing is not overwritten.
            Action refresh = delegate
            {
                if (nameBox.Focused) return;
                int id = (int)nud.Value;
                var t = FormatSectionCell(id, zeroIsAuto);
                if (nameBox.Text != t) nameBox.Text = t;
                var label = id > 0 ? SectionLabel(id) : Strings.Get(tipKey);
                if (string.IsNullOrEmpty(label) || label == Strings.Get("Sec_Unknown")) label = Strings.Get(tipKey);
                else label = label + System.Environment.NewLine + Strings.Get("Tip_PickSectionCell");
                tips.SetToolTip(nameBox, label);
            };
            nud.ValueChanged += delegate { refresh(); };
            // A typed or pasted id or name is committed into the hidden nud.
            BindEditableSectionNameBox(nameBox, nud, zeroIsAuto, allowZero: true);

            var pick = new Button { Text = "...", Width = 30, Height = 23, Margin = new Padding(4, 3, 3, 3), UseVisualStyleBackColor = true };
            tips.SetToolTip(pick, Strings.Get("Tip_PickSectionCell"));
            pick.Click += delegate
            {
                int? picked = PickSectionEx((int)nud.Value, true);
                if (picked == null) return;
                // The picked id is clamped to the NumericUpDown's Minimum and Maximum before
                // assignment, which keeps Value inside the range it enforces.
                nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, picked.Value));
                refresh();
            };

            var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            pair.Controls.Add(nud);
            pair.Controls.Add(nameBox);
            pair.Controls.Add(pick);
            // The first refresh shows the initial value, because ValueChanged fires only on later
            // changes.
            refresh();
            return pair;
        }

        /// <summary>
        /// Commits a typed/pasted section id or name into a hidden backing NumericUpDown
        /// when the box loses focus or Enter is pressed.
        /// </summary>
        private void BindEditableSectionNameBox(TextBox box, NumericUpDown nud, bool zeroIsAuto, bool allowZero)
        {
            // Commits happen on Leave and on Enter. The actual parsing is done by
            // CommitSectionNameBox.
            if (box == null || nud == null) return;
            EventHandler commit = delegate { CommitSectionNameBox(box, nud, zeroIsAuto, allowZero); };
            box.Leave += commit;
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                CommitSectionNameBox(box, nud, zeroIsAuto, allowZero);
                // SuppressKeyPress stops the Enter key from also arriving at the text box as a key
                // press after the commit.
                e.SuppressKeyPress = true;
                e.Handled = true;
            };
        }
    }
}
