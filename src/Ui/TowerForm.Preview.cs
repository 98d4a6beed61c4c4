/*
 * Builds the preview side of the tower form and keeps it in step with the parameters. It sets up a
 * tab control with a 3D view, a bill-and-nodes table and a groups page, plus rotation and
 * base-support combos whose changes restart a debounce timer. UpdatePreviewPane drives each
 * refresh. In Derived mode it applies angle rotation, appends the resulting issues to the current
 * validation, then rebuilds the 3D model, the group grid, the nodes grid and the bill. Section
 * outlines come through ShapeOf, which memoises per section in shapeCache until the next update
 * clears it. The confirm flow builds a PreviewConfirmData, shows the dialog or ConfirmHook, then
 * copies the edited group sections back into groupSections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        #region Preview pane

        /// <summary>
        /// Assigns the view3d, chkFaceEdges and gridBill fields, which UpdatePreviewPane and
        /// OnMemberPicked use later, so those methods null-check them in case the pane is not built
        /// yet.
        /// </summary>
        private Control BuildPreviewPane()
        {
            var previewTabs = new TabControl { Dock = DockStyle.Fill };

            // ---- 3D view + view bar ----
            var pageView = new TabPage(Strings.Get("Tab_Preview3D"));
            view3d = new TowerView3D { Dock = DockStyle.Fill, EmptyText = Strings.Get("View_Empty") };
            view3d.MemberPicked += OnMemberPicked;
            var viewBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Padding = new Padding(2),
                WrapContents = false
            };
            var btnFit = new Button { Text = Strings.Get("Btn_FitView"), AutoSize = true, UseVisualStyleBackColor = true };
            btnFit.Click += (s, e) => view3d.ResetView();
            viewBar.Controls.Add(btnFit);
            viewBar.Controls.Add(new Label { Text = Strings.Get("Lbl_ColourBy"), AutoSize = true, Margin = new Padding(8, 7, 0, 0) });
            viewBar.Controls.Add(MakeColourCombo());
            // faceEdgesState is read from settings only while it is still null, defaulting to
            // false without settings. A rebuilt pane then reuses the in-memory choice instead of
            // rereading settings.
            if (faceEdgesState == null)
            {
                faceEdgesState = settings != null ? settings.Get<bool>(SettingFaceEdges, false) : false;
            }
            chkFaceEdges = new CheckBox
            {
                Text = Strings.Get("View_FaceEdges"),
                AutoSize = true,
                Checked = faceEdgesState.Value,
                Margin = new Padding(10, 6, 3, 0)
            };
            // Set once from the checkbox before the handler is attached, so the view starts in the
            // same state without a CheckedChanged event.
            view3d.ShowFaceEdges = chkFaceEdges.Checked;
            chkFaceEdges.CheckedChanged += (s, e) =>
            {
                // Stored back into faceEdgesState so a later rebuild of the pane restores the
                // user's choice through the null check above.
                faceEdgesState = chkFaceEdges.Checked;
                view3d.ShowFaceEdges = chkFaceEdges.Checked;
            };
            tips.SetToolTip(chkFaceEdges, Strings.Get("Tip_FaceEdges"));
            viewBar.Controls.Add(chkFaceEdges);
            viewBar.Controls.Add(new Label
            {
                Text = Strings.Get("View_Hint"),
                AutoSize = true,
                Margin = new Padding(6, 7, 3, 0)
            });
            // WinForms docks from the back of the z-order forward, so the bar added second docks
            // to the bottom first and the fill view takes what remains.
            pageView.Controls.Add(view3d);
            pageView.Controls.Add(viewBar);

            // the members-with-their-true-sections table + node coordinate grid
            var pageTable = new TabPage(Strings.Get("Tab_PreviewTable"));
            gridBill = MakeReadOnlyGrid();
            // The last argument becomes a FillWeight, so widths are relative: 160, 70, 70 and 100
            // give Role 160/400, about 40% of the grid width.
            AddReadOnlyColumn(gridBill, "Role", "Col_Role", 160);
            AddReadOnlyColumn(gridBill, "Count", "Col_Count", 70);
            AddReadOnlyColumn(gridBill, "Section", "Col_Section", 70);
            AddReadOnlyColumn(gridBill, "Length", "Col_TotalLength", 100);
            pageTable.Controls.Add(BuildNodesGrid());
            pageTable.Controls.Add(gridBill);
            // Moves the fill-docked bill grid to the front of the z-order so it is laid out last
            // and fills the space left after the nodes grid docks.
            gridBill.BringToFront();

            previewTabs.TabPages.Add(pageView);
            previewTabs.TabPages.Add(pageTable);
            previewTabs.TabPages.Add(BuildGroupsPage());

            return previewTabs;
        }

        private static DataGridView MakeReadOnlyGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        /// <summary>
        /// Width is used as the column's FillWeight, not pixels, with a 50-pixel floor; sorting is
        /// off. Every column except Role is right-aligned, Section included.
        /// </summary>
        private static void AddReadOnlyColumn(DataGridView g, string name, string key, int width)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = Strings.Get(key),
                MinimumWidth = 50,
                FillWeight = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (name != "Role")
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            g.Columns.Add(c);
        }

        /// <summary>
        /// Places two label/combo pairs in column 0 and 1 of the given table at rows row and row +
        /// 1.
        /// </summary>
        private void AddOptionRows(TableLayoutPanel table, int row)
        {
            cmbRotation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            // Item order matters: SelectedRotation treats index 1 as Legacy and everything else as
            // Derived.
            cmbRotation.Items.AddRange(new object[] { Strings.Get("Rot_Derived"), Strings.Get("Rot_Legacy") });
            cmbRotation.SelectedIndex = 0;
            // Changes made while suppressEvents is set do not schedule a refresh.
            cmbRotation.SelectedIndexChanged += (s, e) => { if (!suppressEvents) SchedulePreviewSafe(); };
            tips.SetToolTip(cmbRotation, Strings.Get("Tip_Rotation"));
            table.Controls.Add(new Label { Text = Strings.Get("Lbl_Rotation"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            table.Controls.Add(cmbRotation, 1, row);

            cmbSupport = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            // SelectedSupport casts the index straight to BaseSupport, so these items must stay in
            // the enum's numeric order. Index 1 is the starting choice.
            cmbSupport.Items.AddRange(new object[] { Strings.Get("Sup_None"), Strings.Get("Sup_Pinned"), Strings.Get("Sup_Fixed") });
            cmbSupport.SelectedIndex = 1;
            cmbSupport.SelectedIndexChanged += (s, e) => { if (!suppressEvents) SchedulePreviewSafe(); };
            tips.SetToolTip(cmbSupport, Strings.Get("Tip_Support"));
            table.Controls.Add(new Label { Text = Strings.Get("Lbl_Support"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, row + 1);
            table.Controls.Add(cmbSupport, 1, row + 1);
        }

        #endregion

        #region Preview wiring

        /// <summary>
        /// Restarting the timer debounces: a burst of option changes yields a single tick, one
        /// interval after the last change.
        /// </summary>
        private void SchedulePreviewSafe()
        {
            previewTimer.Stop();
            previewTimer.Start();
        }

        private RotationMode SelectedRotation
        {
            // A missing combo, index 0 or no selection (-1) all give Derived.
            get { return cmbRotation != null && cmbRotation.SelectedIndex == 1 ? RotationMode.Legacy : RotationMode.Derived; }
        }

        private BaseSupport SelectedSupport
        {
            // No selection (-1) is clamped to 0, the first enum value. A missing combo falls back
            // to Pinned.
            get { return cmbSupport != null ? (BaseSupport)Math.Max(0, cmbSupport.SelectedIndex) : BaseSupport.Pinned; }
        }

        /// <summary>Push rotation-option values into the controls.</summary>
        private void WriteOptions(TowerParameters p)
        {
            if (cmbRotation != null)
            {
                cmbRotation.SelectedIndex = p.RotationMode == RotationMode.Legacy ? 1 : 0;
            }
            if (cmbSupport != null)
            {
                // Out-of-range support values are clamped into the three items, e.g. 5 selects
                // index 2 and -1 selects index 0.
                cmbSupport.SelectedIndex = Math.Max(0, Math.Min(2, (int)p.Support));
            }
        }

        /// <summary>Read the rotation options into the parameters.</summary>
        private void ReadOptions(TowerParameters p)
        {
            p.RotationMode = SelectedRotation;
            p.Support = SelectedSupport;
        }

        #endregion

        #region 3D preview helpers

        /// <summary>
        /// Returns the section's outline for the 3D view and angle rotation, or null. A cached
        /// entry wins, including a cached null, because TryGetValue succeeds on null values.
        /// sectionApiAvailable is tri-state: null means untried, and only false blocks the query.
        /// </summary>
        private SectionShape ShapeOf(int section)
        {
            SectionShape s;
            if (shapeCache.TryGetValue(section, out s)) return s;
            s = null;
            // Planned sections are materialised only once the model is actually written,
            // so a bare Id lookup here would always fail for them.
            if (IsPendingId(section))
                s = PendingShape(section);
            else
            {
                var sapi = api as IAMSSectionApi;
                if (sapi != null && sectionApiAvailable != false)
                {
                    try
                    {
                        SectionProfileInfo info;
                        // A profile needs at least three outer points to form a polygon; otherwise
                        // s stays null and that null is cached.
                        if (sapi.TryGetSectionProfile(section, out info) && info != null && info.OuterPolygon.Count >= 3)
                        {
                            s = new SectionShape
                            {
                                // profile point X=horizontal (local Y of the mini-model), Z=vertical (local Z)
                                Profile = info.OuterPolygon.Select(q => new Vec2(q.Y, q.Z)).ToList(),
                                Designation = string.IsNullOrEmpty(info.Designation) ? info.TypeName : info.Designation,
                                Name = info.Name ?? "",
                                FromModel = true,
                                Depth = info.Depth,
                                Width = info.Width,
                                Thickness = Math.Max(info.Tf, info.Tw)
                            };
                        }
                        // Marks the API as usable whenever the call returns without throwing, even
                        // if it found no profile.
                        sectionApiAvailable = true;
                    }
                    catch (Exception)
                    {
                        // Any exception turns the section API off for every later lookup, since
                        // nothing in this form sets the flag back to null or true.
                        sectionApiAvailable = false;
                        s = null;
                    }
                }
            }
            shapeCache[section] = s;   // cache a null too (no empty-profile rebuild per member)
            return s;
        }

        /// <summary>Apply the to-scale angle rotation, feed its swap/mirror/unachievable
        /// data into the validation list, and refresh the 3D model.</summary>
        private void UpdatePreviewPane(TowerGeometry geometry, TowerParameters p)
        {
            // Outlines are memoised only for the span of one update, so section changes between
            // updates are picked up.
            shapeCache.Clear();
            currentAngles = null;
            // Angles are computed only for Derived rotation on a non-monopole tower. Otherwise
            // currentAngles stays null and geometry.Angles is not assigned here.
            if (geometry != null && p != null && p.RotationMode == RotationMode.Derived && !geometry.IsMonopole)
            {
                // ShapeOf is passed only when the API exposes section profiles; otherwise the
                // rotation gets no outline callback.
                currentAngles = TowerAngles.Apply(
                    geometry,
                    api is IAMSSectionApi ? (Func<int, SectionShape>)ShapeOf : null,
                    new RotationOptions
                    {
                        TrueMirrorAvailable = true,
                        SectionEditAvailable = true
                    });
                geometry.Angles = currentAngles;
                if (currentValidation != null)
                {
                    // Swaps and mirrors are reported together in one Info issue, e.g. 3 swaps and
                    // 2 mirrors give a single issue with argument 5.
                    int swaps = currentAngles.SwapCount + currentAngles.MirrorCount;
                    if (swaps > 0)
                    {
                        var fix = new ValidationIssue
                        {
                            Severity = IssueSeverity.Info,
                            Key = "AngleSectionFix",
                            Args = new object[] { swaps },
                            Area = IssueArea.General
                        };
                        currentValidation.Issues.Add(fix);
                        if (lstIssues != null)
                        {
                            // A lone untagged item in the issue list is cleared before the first
                            // real issue is added, so it does not sit beside it.
                            if (lstIssues.Items.Count == 1 && lstIssues.Items[0].Tag == null)
                                lstIssues.Items.Clear();
                            AddIssueItem(fix.Severity, fix.Format(Strings.LookupValidation), fix);
                        }
                    }
                    // Members whose mirror cannot be achieved are counted into one Warning issue.
                    if (currentAngles.MirrorUnachievable.Count > 0)
                    {
                        var unachievable = new ValidationIssue
                        {
                            Severity = IssueSeverity.Warning,
                            Key = "AngleMirror",
                            Args = new object[] { currentAngles.MirrorUnachievable.Count },
                            Area = IssueArea.General
                        };
                        currentValidation.Issues.Add(unachievable);
                        if (lstIssues != null)
                        {
                            // Same lone-untagged-item clearing as above, for when no Info issue
                            // was added first.
                            if (lstIssues.Items.Count == 1 && lstIssues.Items[0].Tag == null)
                                lstIssues.Items.Clear();
                            AddIssueItem(unachievable.Severity, unachievable.Format(Strings.LookupValidation), unachievable);
                        }
                    }
                }
            }
            if (view3d != null)
            {
                // An empty view before SetGeometry means this is the first model shown, so the
                // camera is framed only then and later refreshes keep the user's view.
                bool firstFill = view3d.FaceCount == 0;   // first geometry → frame the tower
                ApplyColouring(view3d, geometry, SelectedColour, SectionLabel);
                view3d.InfoText = "";                     // picks do not survive a model rebuild
                // Clears the selection as well, because member indices can point at different
                // members after regeneration.
                view3d.SelectMember(-1);
                view3d.SetGeometry(geometry, ShapeOf, firstFill);
            }
            if (gridGroups != null)
            {
                // The scroll row is captured before refilling and restored only if still in range.
                // Any exception from setting it is ignored.
                int scroll = gridGroups.FirstDisplayedScrollingRowIndex;
                FillGroupGrid(gridGroups, geometry == null ? null : geometry.Groups,
                    SectionLabel, p == null ? null : p.GroupPrefix);
                if (scroll >= 0 && scroll < gridGroups.Rows.Count)
                {
                    try { gridGroups.FirstDisplayedScrollingRowIndex = scroll; } catch (Exception) { }
                }
            }
            FillNodesGrid(geometry);

            if (gridBill != null)
            {
                // The bill is rebuilt from scratch on every update; with no geometry it stays
                // empty with no total row.
                gridBill.Rows.Clear();
                if (geometry != null)
                {
                    int total = 0;
                    double totalLen = 0;
                    foreach (var row in TowerBill.Build(geometry))
                    {
                        gridBill.Rows.Add(
                            Strings.Get("Kind_" + row.Kind),
                            row.Count.ToString(CultureInfo.CurrentCulture),
                            row.Section > 0 ? SectionDisplayName(row.Section) : row.Section.ToString(CultureInfo.CurrentCulture),
                            row.TotalLength.ToString("N2", CultureInfo.CurrentCulture));
                        total += row.Count;
                        totalLen += row.TotalLength;
                    }
                    // Appends a bold total row summing counts and lengths. Its section cell is
                    // blank, since a total spans sections.
                    int ti = gridBill.Rows.Add(Strings.Get("Total"), total.ToString(CultureInfo.CurrentCulture), "", totalLen.ToString("N2", CultureInfo.CurrentCulture));
                    gridBill.Rows[ti].DefaultCellStyle.Font = BoldFont(gridBill);
                }
            }
        }

        /// <summary>
        /// A negative index, no current geometry or an index past the member list clears the info
        /// text instead of describing a member.
        /// </summary>
        private void OnMemberPicked(int index)
        {
            if (index < 0 || currentGeometry == null || index >= currentGeometry.Members.Count)
            {
                view3d.InfoText = "";
                view3d.Invalidate();
                return;
            }
            view3d.InfoText = DescribeMember(currentGeometry, currentAngles, index, SafeSectionName);
            view3d.Invalidate();
        }

        /// <summary>Status text for a picked member: kind, index, section, length, theta,
        /// the corner/face it was rotated for and any section action.</summary>
        internal static string DescribeMember(TowerGeometry g, AngleReport angles, int index, Func<int, string> sectionName = null)
        {
            // The caller must pass a valid index; only the angle arrays are bounds-checked here.
            TowerMember m = g.Members[index];
            string faceText = "";
            // A corner assignment takes precedence over a face, and both are shown 1-based, e.g.
            // corner 0 reads as corner 1. Face is read under the bound checked on Corner.
            if (angles != null && index < angles.Corner.Length)
            {
                if (angles.Corner[index] >= 0)
                    faceText = Strings.Format("Pick_Corner", angles.Corner[index] + 1);
                else if (angles.Face[index] >= 0)
                    faceText = Strings.Format("Pick_Face", angles.Face[index] + 1);
            }
            string actionText = "";
            if (angles != null && angles.SectionActions != null && index < angles.SectionActions.Length)
            {
                RotSectionAction a = angles.SectionActions[index];
                // A swap or true mirror adds a suffix, followed by an arrow and the proposed
                // section name only when one exists.
                if (a == RotSectionAction.SwapBH)
                    actionText = " | " + Strings.Get("Action_Swap") +
                        (string.IsNullOrEmpty(angles.ProposedSectionNames[index]) ? "" : " → " + angles.ProposedSectionNames[index]);
                else if (a == RotSectionAction.TrueMirror)
                    actionText = " | " + Strings.Get("Action_Mirror") +
                        (string.IsNullOrEmpty(angles.ProposedSectionNames[index]) ? "" : " → " + angles.ProposedSectionNames[index]);
            }
            // Length is shown with up to three decimals and the rotate angle with up to two, e.g.
            // 45.5 prints as "45.5". Without a sectionName callback the raw section id is used.
            return Strings.Format("Pick_Info",
                Strings.Get("Kind_" + m.Kind),
                index + 1,
                sectionName != null ? sectionName(m.Section) : m.Section.ToString(CultureInfo.CurrentCulture),
                g.LengthOf(m).ToString("0.###", CultureInfo.CurrentCulture),
                m.RotateAngle.ToString("0.##", CultureInfo.CurrentCulture),
                faceText) + actionText;
        }

        /// <summary>Frames already in the model, as (SectionIndex, Length) for TowerBill.Diff.</summary>
        private List<KeyValuePair<int, double>> ExistingFrames()
        {
            // Returns an empty list when the model has no frames or when reading fails; a failure
            // is logged as a warning rather than thrown.
            var f = new List<KeyValuePair<int, double>>();
            try
            {
                if (api.FrameCount <= 0)
                    return f;
                foreach (FrameData x in api.GetFrameList())
                    f.Add(new KeyValuePair<int, double>(x.Section, x.Length));
            }
            catch (Exception ex)
            {
                api.Log("Tower: frame list unavailable: " + ex.Message, LogLevel.Warning);
            }
            return f;
        }

        /// <summary>
        /// Runs the confirm flow and discards whether the group sections changed.
        /// </summary>
        private bool ConfirmPreview(TowerGeometry geometry, bool clear)
        {
            bool sectionsChanged;
            return ConfirmPreviewWithEdits(geometry, clear, out sectionsChanged);
        }

        /// <summary>Builds the confirm-dialog data (bill, existing-model diff, group-section
        /// list). Also used to refresh the confirm dialog after a section change.</summary>
        private PreviewConfirmData BuildConfirmData(TowerGeometry geometry, bool clear, List<KeyValuePair<int, double>> existing)
        {
            // Group prefix and the write-groups flag come from the current controls, read loosely,
            // not from the geometry.
            TowerParameters cur = ReadParametersLoose();
            var data = new PreviewConfirmData
            {
                Bill = TowerBill.Build(geometry),
                Joints = geometry.EstimateJointCount(),
                Members = geometry.EffectiveMemberCount,
                ExistingJoints = SafeCount(() => api.JointCount),
                ExistingFrames = SafeCount(() => api.FrameCount),
                Clear = clear,
                Support = SelectedSupport,
                Groups = geometry.Groups,
                GroupPrefix = cur.GroupPrefix,
                WriteGroups = cur.WriteGroups,
                GroupsAvailable = AmsTowerWriter.CanWriteGroups(api),
                SectionLabel = SectionLabel
            };
            // Copies the form's group sections into the dialog data, so dialog edits change only
            // this copy until they are written back.
            foreach (var kv in groupSections)
                data.GroupSections[kv.Key] = kv.Value;
            // The existing-model diff is built only when the model already has frames, and each
            // row's name is filled through SectionLabel.
            if (data.ExistingFrames > 0)
            {
                data.Diff = TowerBill.Diff(existing, geometry, clear);
                foreach (SectionDiffRow d in data.Diff)
                    d.Name = SectionLabel(d.Section);
            }
            return data;
        }

        private bool ConfirmPreviewWithEdits(TowerGeometry geometry, bool clear, out bool sectionsChanged)
        {
            sectionsChanged = false;
            // Existing frames are read once here and reused by every Recompute call, so
            // recomputing does not query the model again.
            var existing = SafeCount(() => api.FrameCount) > 0
                ? ExistingFrames() : new List<KeyValuePair<int, double>>();
            PreviewConfirmData data = BuildConfirmData(geometry, clear, existing);
            // Recompute regenerates with the edited sections, keeping only positive ones, using
            // Legacy rotation to get joint and member counts. The result then carries the full
            // edited map, non-positive entries included.
            data.Recompute = (edited) =>
            {
                // fresh loose parameters from the (restored) controls, with the edited
                // group sections, then a throwaway generate for the joint/member counts
                TowerParameters p = ReadParametersLoose();
                p.GroupSections = edited.Where(kv => kv.Value > 0)
                    .Select(kv => new GroupSection { Key = kv.Key, Section = kv.Value }).ToList();
                p.RotationMode = RotationMode.Legacy;   // cheap counting model, no angle rotation
                TowerGeometry g2 = TowerEngine.Generate(p);
                var d2 = BuildConfirmData(g2, clear, existing);
                d2.GroupSections.Clear();
                foreach (var kv in edited) d2.GroupSections[kv.Key] = kv.Value;
                return d2;
            };
            bool go;
            // When ConfirmHook is set it decides instead of the modal dialog.
            if (ConfirmHook != null)
            {
                go = ConfirmHook(data);
            }
            else
            {
                using (var form = new PreviewConfirmForm(data))
                {
                    go = form.ShowDialog(this) == DialogResult.OK;
                }
            }
            // the dialog works on its own copy — report edits back to the form
            var edited = data.GroupSections.Where(kv => kv.Value > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Both maps keep only positive sections and compare keys case-insensitively: before
            // {A:5} against edited {a:5} is unchanged, while edited {A:6} or an extra key counts
            // as a change. This runs whether the dialog was accepted or cancelled.
            var before = groupSections.Where(kv => kv.Value > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            sectionsChanged = edited.Count != before.Count
                || edited.Any(kv => { int v; return !before.TryGetValue(kv.Key, out v) || v != kv.Value; });
            if (sectionsChanged)
            {
                // The whole map is replaced, so entries with non-positive sections are dropped
                // from groupSections.
                groupSections.Clear();
                foreach (var kv in edited) groupSections[kv.Key] = kv.Value;
            }
            return go;
        }

        /// <summary>
        /// Any exception from the count reads as 0, so a failing model query shows no existing
        /// joints or frames and the diff is skipped.
        /// </summary>
        private static int SafeCount(Func<int> f)
        {
            try { return f(); } catch (Exception) { return 0; }
        }

        #endregion
    }
}
