/*
 * Drives TowerForm as a user would, through its private handlers on a TestHost model. The tests
 * check the grids, issue list, summary, preview, files, settings and the generate job. The
 * constructor sets both static confirm hooks to answer yes so no prompt blocks a test, and Dispose
 * clears them, disposes the form and deletes the temporary folder. Edit and Refresh mimic typing
 * into a cell and the preview refresh that follows. AnswerDialog answers a modal dialog from a
 * timer, because the handler that opens the dialog does not return until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>The main form's jobs, driven through its handlers on the host stand-in.</summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// This field is not readonly because the failed-write test swaps in a FailingGroupsHost
        /// before opening the form.
        /// </summary>
        private TestHost api = new TestHost();
        /// <summary>
        /// Each test instance gets a unique folder for saved files and settings, and Dispose
        /// removes it with its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "towerform-" + Guid.NewGuid().ToString("N"));
        private TowerForm form;
        /// <summary>
        /// Holds the captions of the last dialog AnswerDialog answered, filled in on the timer
        /// tick.
        /// </summary>
        private List<string> dialogTexts;

        public FormTests()
        {
            // The hooks are static, so a test that replaces them affects every form until Dispose
            // clears them.
            TowerForm.ConfirmHook = d => true;
            TowerForm.TagConfirmHook = d => true;
        }

        public void Dispose()
        {
            TowerForm.ConfirmHook = null;
            TowerForm.TagConfirmHook = null;
            if (form != null) form.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private T F<T>(string name) => Get<T>(form, name);
        private DataGridView Grid(string name) => F<DataGridView>(name);
        private string Status => F<Label>("lblStatus").Text;
        private string Summary => F<Label>("lblSummary").Text;
        private List<string> Issues => F<ListView>("lstIssues").Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
        /// <summary>
        /// Lists the issue keys of the form's current validation, or an empty list when there is
        /// none.
        /// </summary>
        private List<string> Keys => F<ValidationResult>("currentValidation")?.Issues.Select(i => i.Key).ToList() ?? new List<string>();
        private TowerGeometry Geometry => F<TowerGeometry>("currentGeometry");
        private bool CanGenerate => F<Button>("btnGenerate").Enabled;
        private string Header(string grid, string column) => Grid(grid).Columns[column].HeaderText;
        /// <summary>
        /// Grid cells hold text, so numbers are parsed with the invariant culture.
        /// </summary>
        private double Number(string grid, int row, string column) =>
            double.Parse((string)Grid(grid).Rows[row].Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Types into a grid cell as the user would; the preview then refreshes.</summary>
        private void Edit(string grid, int row, string column, object value)
        {
            Grid(grid).Rows[row].Cells[column].Value = value;
            // The refresh is called right after the value is set, so the checks that follow see
            // the preview and validation for the new value.
            Refresh();
        }

        private void Refresh() => Call(form, "RefreshPreview");

        private void Generate() => Run(form, "GenerateAsync");

        private void LoadPreset(string id)
        {
            // The combo index comes from the preset's place in TowerPresets.Ids, and OnLoadPreset
            // is then called to apply it.
            F<ComboBox>("cmbPreset").SelectedIndex = Array.IndexOf(TowerPresets.Ids, id);
            Call(form, "OnLoadPreset", null, EventArgs.Empty);
        }

        /// <summary>
        /// Yields the control's text, any grid column headers and any combo item texts, then
        /// recurses into every child control.
        /// </summary>
        private static IEnumerable<string> Captions(Control c)
        {
            yield return c.Text;
            if (c is DataGridView g) foreach (DataGridViewColumn col in g.Columns) yield return col.HeaderText;
            if (c is ComboBox b) foreach (object item in b.Items) yield return b.GetItemText(item);
            foreach (Control child in c.Controls) foreach (string s in Captions(child)) yield return s;
        }

        /// <summary>Answers the next modal dialog as a user would: types a file name if given, then presses Enter.</summary>
        private void AnswerDialog(string fileName = null)
        {
            // A 100 ms timer polls from the message loop while the modal dialog blocks its caller.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The newest open form other than the main one that has an AcceptButton is taken
                // as the dialog. Ticks that find none simply wait for the next one.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.AcceptButton != null);
                if (dialog == null) return;
                timer.Dispose();
                dialogTexts = Captions(dialog).ToList();
                // The file name goes into the dialog's editable combo box, the one whose style is
                // DropDown.
                if (fileName != null) dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void Open_StandardPresetWithPreviewAndSummary()
        {
            form = Open(api);
            Assert.Equal(0, F<ComboBox>("cmbPreset").SelectedIndex);
            Assert.Equal(TowerPresets.Standard().MainLevels.Count, Grid("gridMain").Rows.Count);
            Assert.True(F<TowerView3D>("view3d").FaceCount > 0);
            // The standard preset shows 30 and 4 in the summary, next to the geometry's joint
            // estimate and effective member count.
            Assert.Equal(Strings.Format("Summary", Geometry.EstimateJointCount(), Geometry.EffectiveMemberCount, 30, 4), Summary);
            Assert.Equal(new[] { Strings.Get("Msg_NoProblems") }, Issues);
            Assert.True(CanGenerate);
            // No caption may still look like a raw string key such as Tab_Sections, which would
            // mean a missing translation.
            Assert.DoesNotContain(Captions(form), s => Regex.IsMatch(s ?? "", @"^[A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+$"));
        }

        [Fact]
        public void MainLevelsAndSegments_BadCellsShowTheirMessageAndBlockGenerate()
        {
            form = Open(api);
            DataGridView main = Grid("gridMain"), segments = Grid("gridSegments");
            object h1 = main.Rows[1].Cells["Height"].Value;

            Edit("gridMain", 1, "Height", "abc");
            // A bad cell is reported with its 1-based row (index 1 shows as 2), its header and the
            // text. It also marks the cell, turns the summary to invalid and disables Generate,
            // which then only sets the fix-errors status.
            Assert.Contains(Strings.Format("Msg_ParseError", 2, Header("gridMain", "Height"), "abc"), Issues);
            Assert.NotEmpty(main.Rows[1].Cells["Height"].ErrorText);
            Assert.Equal(Strings.Get("Summary_Invalid"), Summary);
            Assert.False(CanGenerate);
            Generate();
            Assert.Equal(Strings.Get("Msg_FixErrors"), Status);

            // A height equal to the row below passes parsing but fails validation, and it still
            // blocks Generate.
            Edit("gridMain", 1, "Height", main.Rows[0].Cells["Height"].Value);
            Assert.Contains("HeightNotIncreasing", Keys);
            Assert.False(CanGenerate);

            Edit("gridMain", 1, "Height", h1);
            Edit("gridSegments", 0, "Subdivisions", "two");
            Assert.Contains(Strings.Format("Msg_ParseError", 1, Header("gridSegments", "Subdivisions"), "two"), Issues);
            Edit("gridSegments", 0, "Subdivisions", "1");
            // With no bracing, BracingNone is the only issue left, and it does not block Generate.
            Edit("gridSegments", 0, "Bracing", Strings.Get("Bracing_None"));
            Assert.Equal(new[] { "BracingNone" }, Keys);
            Assert.True(CanGenerate);

            int levels = main.Rows.Count;
            double top = Number("gridMain", levels - 1, "Height");
            // A new main level goes 6 above the current top. Segments stay one fewer than main
            // levels, since adding a level adds a segment and removing the selected level removes
            // one.
            Call(form, "AddMainLevelRow");
            Assert.Equal(top + 6, Number("gridMain", levels, "Height"));
            Assert.Equal(levels, segments.Rows.Count);
            main.Rows[1].Selected = true;
            Call(form, "RemoveSelectedRows", main, 2);
            Assert.Equal(levels - 1, segments.Rows.Count);
        }

        [Fact]
        public void TrianglesAndAdditionalLevels_AddMembersAndReportBadInput()
        {
            form = Open(api);
            string heights = Header("gridTriangles", "Heights");

            // A group of three heights is reported with Msg_TriGroup and the non-number with
            // Msg_ParseError, both on row 1.
            Edit("gridTriangles", 0, "Heights", "1, 2, 3; x");
            Assert.Contains(Strings.Format("Msg_TriGroup", 1, heights, "1, 2, 3"), Issues);
            Assert.Contains(Strings.Format("Msg_ParseError", 1, heights, "x"), Issues);
            Assert.False(CanGenerate);
            // Ticking Triangle on level 0 with no heights gives TriangleEmpty, and a single height
            // of 0.3 then adds members.
            Grid("gridMain").Rows[0].Cells["Triangle"].Value = true;
            Edit("gridTriangles", 0, "Heights", "");
            Assert.Contains("TriangleEmpty", Keys);
            int without = Geometry.Members.Count;
            Edit("gridTriangles", 0, "Heights", "0.3");
            Assert.True(Geometry.Members.Count > without);

            int before = Geometry.Members.Count;
            // The added row at index 1 is moved to level index 2 and adds members. A relative
            // height of 1.5 raises AdditionalRelRange and marks the cell, and index 99 is reported
            // against the main row count.
            Call(form, "AddAdditionalRow", 1, 0.5);
            Edit("gridAdditional", 1, "LevelIndex", "2");
            Assert.True(Geometry.Members.Count > before);
            Edit("gridAdditional", 1, "RelativeHeight", "1.5");
            Assert.Contains("AdditionalRelRange", Keys);
            Assert.NotEmpty(Grid("gridAdditional").Rows[1].Cells["RelativeHeight"].ErrorText);
            Edit("gridAdditional", 1, "LevelIndex", "99");
            Assert.Contains(Strings.Format("Msg_AddLevelIndex", 2, 99, Grid("gridMain").Rows.Count), Issues);
        }

        [Fact]
        public void Sections_MissingOrUnknownSectionAndBadPrefix()
        {
            form = Open(api);
            // Section 77 does not exist in the host model, so SectionMissing is raised, the name
            // box shows an error and Generate is blocked.
            F<NumericUpDown>("nudChord").Value = 77;
            Refresh();
            Assert.Contains("SectionMissing", Keys);
            Assert.NotEmpty(F<ErrorProvider>("errorProvider").GetError(F<TextBox>("txtChordName")));
            Assert.False(CanGenerate);
            F<NumericUpDown>("nudChord").Value = 1;
            // Committing the unknown name "L999" opens a dialog whose first caption is the
            // Sections tab. Once accepted, the box falls back to the name of the current section
            // 1.
            AnswerDialog();
            F<TextBox>("txtChordName").Text = "L999";
            Call(form, "CommitSectionNameBox", F<TextBox>("txtChordName"), F<NumericUpDown>("nudChord"), false, false);
            Assert.Equal(Strings.Get("Tab_Sections"), dialogTexts[0]);
            Assert.Equal("L102X102X9.5", F<TextBox>("txtChordName").Text);
            // A '|' in the group prefix is then the only issue.
            F<TextBox>("txtGroupPrefix").Text = "a|b";
            Refresh();
            Assert.Equal(new[] { "GroupPrefixInvalid" }, Keys);
        }

        [Fact]
        public void LayoutAndArms_AttachmentsLegsAndAnArmBelowTheTop()
        {
            form = Open(api);
            // The attachment text is split on ';'. "x" fails to parse, and 500 raises
            // AttachmentOutside.
            F<TextBox>("txtAttach").Text = "5; x";
            Refresh();
            Assert.Contains(Strings.Format("Msg_AttachParse", "x"), Issues);
            F<TextBox>("txtAttach").Text = "500";
            Refresh();
            Assert.Contains("AttachmentOutside", Keys);
            F<TextBox>("txtAttach").Text = "";
            // Legs index 1 gives three legs: the fourth leg extension is disabled and the geometry
            // has three base nodes.
            F<ComboBox>("cmbLegs").SelectedIndex = 1;
            Refresh();
            Assert.False(F<NumericUpDown[]>("nudExt")[3].Enabled);
            Assert.Equal(3, TowerBill.BaseNodes(Geometry).Count);

            int members = Geometry.Members.Count;
            // On its shown tab the empty grid opens the new row's editor; leaving the cell keeps the height.
            F<TabControl>("tabs").SelectedTab = (TabPage)Grid("gridArms").Parent.Parent;
            Call(form, "AddArmRow");
            Application.DoEvents();
            Grid("gridArms").CurrentCell = Grid("gridArms").Rows[0].Cells["Length"];
            Refresh();
            // The new arm is placed 3 below the top main level and adds members. A zero length
            // then raises ArmLength.
            Assert.Equal(Number("gridMain", Grid("gridMain").Rows.Count - 1, "Height") - 3, Number("gridArms", 0, "AttachHeight"));
            Assert.True(Geometry.Members.Count > members);
            Edit("gridArms", 0, "Length", "0");
            Assert.Contains("ArmLength", Keys);
        }

        [Fact]
        public void MonopoleAndGuyed_TypeSetsSupportTitleAndTheirOwnChecks()
        {
            form = Open(api);
            // Choosing a monopole sets the support to fixed, changes the title and summary, and
            // enables the pole height. Five segments then give five segment rows.
            F<ComboBox>("cmbTowerType").SelectedIndex = (int)TowerType.Monopole;
            Refresh();
            Assert.Equal((int)BaseSupport.Fixed, F<ComboBox>("cmbSupport").SelectedIndex);
            Assert.Equal(Strings.Get("Title_Monopole"), form.Text);
            Assert.True(F<NumericUpDown>("nudMonoH").Enabled);
            Assert.StartsWith(Strings.Get("Summary_Monopole").Split(':')[0], Summary);
            F<NumericUpDown>("nudMonoSeg").Value = 5;
            Assert.Equal(5, Grid("gridMonoSeg").Rows.Count);
            Call(form, "AddPlatformRow");
            Edit("gridPlat", 0, "PlatHeight", "x");
            Assert.Contains(Strings.Format("Msg_ParseError", 1, Header("gridPlat", "PlatHeight"), "x"), Issues);

            // Choosing Guyed in the guy type box also switches the tower type and sets a pinned
            // support. GuyNone is raised until a guy level row is added, after which Generate is
            // allowed.
            F<ComboBox>("cmbGuyType").SelectedIndex = (int)TowerType.Guyed;
            Refresh();
            Assert.Equal((int)TowerType.Guyed, F<ComboBox>("cmbTowerType").SelectedIndex);
            Assert.Equal((int)BaseSupport.Pinned, F<ComboBox>("cmbSupport").SelectedIndex);
            Assert.False(F<NumericUpDown>("nudMonoH").Enabled);
            Assert.Contains("GuyNone", Keys);
            Call(form, "AddGuyLevelRow");
            Refresh();
            Assert.StartsWith(Strings.Get("Summary_Guyed").Split(':')[0], Summary);
            Assert.True(CanGenerate);
            Edit("gridGuy", 0, "GuyRadius", "0");
            Assert.Contains("GuyRadius", Keys);
        }

        [Fact]
        public void IssueDoubleClick_JumpsToTheTabAndRow()
        {
            form = Open(api);
            // Two issues are set up on different tabs. Double-clicking each must select its tab, 5
            // for attachments and 0 for main levels, and the last one must also put the current
            // cell on row 2.
            Grid("gridMain").Rows[2].Cells["Height"].Value = Grid("gridMain").Rows[1].Cells["Height"].Value;
            F<TextBox>("txtAttach").Text = "500";
            Refresh();
            ListView list = F<ListView>("lstIssues");
            foreach (var (key, tab) in new[] { ("AttachmentOutside", 5), ("HeightNotIncreasing", 0) })
            {
                list.SelectedItems.Clear();
                list.Items.Cast<ListViewItem>().First(i => ((ValidationIssue)i.Tag).Key == key).Selected = true;
                Call(form, "OnIssueDoubleClick", list, EventArgs.Empty);
                Assert.Equal(tab, F<TabControl>("tabs").SelectedIndex);
            }
            Assert.Equal(2, Grid("gridMain").CurrentCell.RowIndex);
        }

        [Fact]
        public void Preview_FitColourAndPickAMember()
        {
            form = Open(api);
            TowerView3D view = F<TowerView3D>("view3d");
            // The fit button is the only button in the view's sibling flow panel. After rotating
            // and zooming, a second fit must restore the first zoom and the iso yaw.
            Button fit = view.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single();
            fit.PerformClick();
            float fitted = view.ZoomForTest;
            view.ApplyDragRotate(40, 20);
            view.ZoomAt(new System.Drawing.Point(10, 10), 3f);
            fit.PerformClick();
            Assert.Equal(fitted, view.ZoomForTest, 3);
            Assert.Equal(TowerView3D.DraderexIsoYaw, view.YawForTest);
            // Each member's solid is closed with every face turned outward, so its area vectors
            // cancel; an angle's inner leg faces turned inward would not.
            foreach (var solid in Get<List<Shared.MeshFace>>(view, "faces").GroupBy(f => f.Owner))
            {
                // The cross products of consecutive vertices sum to twice each face's area vector.
                // Over one closed, outward-facing solid these sums must cancel.
                Shared.Vec3 sum = solid.SelectMany(f => f.V.Select((v, k) => Shared.Vec3.Cross(v, f.V[(k + 1) % f.V.Count])))
                    .Aggregate(new Shared.Vec3(0, 0, 0), (x, y) => x + y);
                Assert.True(sum.Length() < 1e-9, "member " + solid.Key + ": " + sum.Length());
            }

            // Colouring by group gives one legend entry per group, up to 24. Colouring by section
            // starts with section 1.
            F<ComboBox>("cmbColour").SelectedIndex = 1;
            TowerGeometry g = Geometry;
            Assert.Equal(Math.Min(g.Groups.Count, 24), view.Legend.Count);
            F<ComboBox>("cmbColour").SelectedIndex = 2;
            Assert.StartsWith(Strings.Format("Legend_Section", 1), view.Legend[0].Key);

            TowerMember leg = g.Members.First(m => m.Kind == MemberKind.MainChord);
            TowerNode a = g.Nodes[leg.NodeI], b = g.Nodes[leg.NodeJ];
            // The midpoint of the first main chord is projected to the screen and clicked. The
            // click must select a member and show its 1-based number.
            var at = System.Drawing.Point.Round(view.ProjectForTest((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2, view.ClientSize.Width, view.ClientSize.Height));
            Call(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Call(view, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Assert.True(view.Selected >= 0);
            Assert.Contains("#" + (view.Selected + 1), view.InfoText);
        }

        [Fact]
        public void Rotation_DerivedTurnsAnglesAndNotesUnequalAngleFixes()
        {
            // An unequal angle is imported and bracing is set to 5. The derived rotation then
            // notes an AngleSectionFix as information, and another rotation mode drops the note
            // and changes member angles.
            api.ImportSectionFromLibrary("AISC14M", "L102X76X6.4");
            form = Open(api);
            F<NumericUpDown>("nudBracing").Value = 5;
            Refresh();
            Assert.Contains(F<ValidationResult>("currentValidation").Issues, v => v.Key == "AngleSectionFix" && v.Severity == IssueSeverity.Info);
            double[] derived = Geometry.Members.Select(m => m.RotateAngle).ToArray();

            F<ComboBox>("cmbRotation").SelectedIndex = 1;
            Refresh();
            Assert.DoesNotContain("AngleSectionFix", Keys);
            Assert.NotEqual(derived, Geometry.Members.Select(m => m.RotateAngle).ToArray());
        }

        [Fact]
        public void Table_BillTotalsEveryMemberAndListsNamedNodes()
        {
            form = Open(api);
            LoadPreset("Electrical132kV");
            TowerGeometry g = Geometry;
            // The last bill row is the total, and its count must equal the bill's summed count.
            // The node grid lists the named nodes in the geometry's order.
            DataGridViewRow total = Grid("gridBill").Rows.Cast<DataGridViewRow>().Last();
            Assert.Equal(Strings.Get("Total"), total.Cells["Role"].Value);
            Assert.Equal(TowerBill.Build(g).Sum(r => r.Count).ToString(), total.Cells["Count"].Value);
            Assert.Contains(Grid("gridBill").Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["Section"].Value == "L102X102X9.5");
            Assert.Equal(g.NamedNodes.Select(kv => kv.Key), Grid("gridNodes").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Name"].Value));
        }

        [Fact]
        public void PresetAndFile_LoadedSavedAndOpenedBack_BadCellIsNotSaved()
        {
            form = Open(api);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "mine.tower.json");
            // With a bad Width cell, saving is refused: the host gets that parse message as its
            // only message.
            Edit("gridMain", 1, "Width", "?");
            Call(form, "OnSaveFile", null, EventArgs.Empty);
            Assert.Equal(Strings.Format("Msg_ParseError", 2, Header("gridMain", "Width"), "?"), api.Messages.Single());
            LoadPreset("Example45m4Leg");
            Assert.Equal(Strings.Format("Msg_PresetLoaded", Strings.Get("Preset_Example45m4Leg")), Status);
            Assert.Equal(TowerPresets.Create("Example45m4Leg").MainLevels.Count, Grid("gridMain").Rows.Count);
            AnswerDialog(path);
            Call(form, "OnSaveFile", null, EventArgs.Empty);
            Assert.Equal(Strings.Format("Msg_Saved", path), Status);

            // Standard is loaded first, so reopening the file must by itself bring back the
            // Example45m4Leg preset selection.
            LoadPreset("Standard");
            AnswerDialog(path);
            Call(form, "OnOpenFile", null, EventArgs.Empty);
            Assert.Equal(Strings.Format("Msg_Loaded", "mine.tower.json"), Status);
            Assert.Equal(Array.IndexOf(TowerPresets.Ids, "Example45m4Leg"), F<ComboBox>("cmbPreset").SelectedIndex);

            // A broken file is reported to the host with Msg_LoadFailed.
            File.WriteAllText(path, "{ broken");
            AnswerDialog(path);
            Call(form, "OnOpenFile", null, EventArgs.Empty);
            Assert.StartsWith(Strings.Format("Msg_LoadFailed", "").Trim(), api.Messages.Last());
        }

        [Fact]
        public void Settings_KeptBetweenTwoOpenings()
        {
            // Settings are kept in folder, so the second form reads what closing the first one
            // wrote. The edited grid keeps its value and leaves no preset selected.
            form = Open(api, new AddInSettings("Tower", folder));
            F<CheckBox>("chkClearModel").Checked = false;
            F<CheckBox>("chkFaceEdges").Checked = true;
            Grid("gridMain").Rows[0].Cells["Width"].Value = "3.25";
            form.Close();

            form = Open(api, new AddInSettings("Tower", folder));
            Assert.False(F<CheckBox>("chkClearModel").Checked);
            Assert.True(F<CheckBox>("chkFaceEdges").Checked);
            Assert.Equal("3.25", Grid("gridMain").Rows[0].Cells["Width"].Value);
            Assert.Equal(-1, F<ComboBox>("cmbPreset").SelectedIndex);
        }

        [Fact]
        public void Generate_ThroughBothConfirmations_WritesTheTowerAndReportsIt()
        {
            form = Open(api);
            // A refused confirmation leaves the status at ready and writes no frame.
            TowerForm.ConfirmHook = d => false;
            Generate();
            Assert.Equal(Strings.Get("Lbl_Ready"), Status);
            Assert.Equal(0, api.FrameCount);

            string edited = null;
            TagConfirmData tags = null;
            // The second run edits the first face-diagonal group to section 2 inside the preview
            // dialog and keeps the tag data. Every frame in that group must then use section 2,
            // and the tag rows must count every frame.
            TowerForm.ConfirmHook = d =>
            {
                edited = d.Groups.First(x => x.Role == GroupRole.FaceDiagonals).Key;
                using (var dialog = new PreviewConfirmForm(d)) dialog.ApplyEdit(edited, 2);
                return true;
            };
            TowerForm.TagConfirmHook = d => { tags = d; return true; };
            Generate();
            string summary = api.Messages.Last();
            Assert.StartsWith(Strings.Format("Msg_Done", api.JointCount, api.FrameCount), summary);
            Assert.Contains(Strings.Format("Msg_SupportsSet", 4, Strings.Get("Sup_Pinned")), summary);
            Assert.Contains(Strings.Format("Msg_TagsWritten", api.FrameCount), summary);
            Assert.Equal(api.FrameCount, tags.Rows.Sum(r => r.Count));
            Assert.Equal(new[] { 2 }, api.Model.Frames.Where(f => f.Groups.Contains("Tower-" + edited)).Select(f => f.Section).Distinct());
            Assert.Equal(summary.Replace(Environment.NewLine, "  "), Status);

            int frames = api.FrameCount;
            // Without clearing the model, a third run replaces the earlier tower. The tag data
            // reports Replace with all previous frames, and the frame count stays the same.
            F<CheckBox>("chkClearModel").Checked = false;
            Generate();
            Assert.True(tags.Replace && tags.PreviousFrames.Count == frames);
            Assert.Contains(Strings.Format("Msg_TowerReplaced", frames), api.Messages.Last());
            Assert.Equal(frames, api.FrameCount);
        }

        [Fact]
        public void Generate_CancelStopsAfterAChunk_CloseIsRefusedMeanwhile()
        {
            form = Open(api);
            LoadPreset("Example60m4Leg");
            // While the task runs, Close only sets the busy status. After OnGenerate and OnCancel,
            // messages are pumped until the task ends with 250 frames written and Generate enabled
            // again.
            var task = (Task)Call(form, "GenerateAsync");
            form.Close();
            Assert.Equal(Strings.Get("Msg_BusyClose"), Status);
            Call(form, "OnGenerate", null, EventArgs.Empty);
            Call(form, "OnCancel", null, EventArgs.Empty);
            while (!task.IsCompleted) Application.DoEvents();

            Assert.Equal(250, api.FrameCount);
            Assert.Equal(Strings.Format("Msg_DoneCancelled", 250), api.Messages.Last());
            Assert.True(CanGenerate);
        }

        [Fact]
        public void Generate_CancelFromTheMessageLoopDuringATallWrite_StopsIt()
        {
            form = Open(api);
            LoadPreset("Example60m4Leg");
            // Twenty subdivisions per segment make the write long enough to cancel part way, so
            // the frame count must land strictly between 0 and the member count.
            foreach (DataGridViewRow row in Grid("gridSegments").Rows) row.Cells["Subdivisions"].Value = "20";
            Refresh();
            int members = Geometry.Members.Count;
            Task task = null;
            using (var timer = new Timer { Interval = 20 })
            {
                // The form's own message loop runs the write; its timer presses Cancel once the bar has moved, as a user would.
                timer.Tick += delegate
                {
                    // The first tick starts the job, and later ticks press Cancel while the
                    // progress bar shows progress. Once the task has finished, a tick closes the
                    // form, which ends Application.Run.
                    if (task == null) task = (Task)Call(form, "GenerateAsync");
                    else if (F<ProgressBar>("progressBar").Value > 0) F<Button>("btnCancel").PerformClick();
                    else if (task.IsCompleted) form.Close();
                };
                timer.Start();
                Application.Run(form);
            }

            Assert.InRange(api.FrameCount, 1, members - 1);
            Assert.Equal(Strings.Format("Msg_DoneCancelled", api.FrameCount), api.Messages.Last());
        }

        [Fact]
        public void Generate_GuyedMastWritesTensionOnlyGuys()
        {
            form = Open(api);
            LoadPreset("GuyedMast60m");
            Generate();
            // Every tension-only frame counts as a guy, and the summary must report that count in
            // both guy messages.
            int guys = api.Model.Frames.Count(f => f.TensionOnly);
            Assert.True(guys > 0);
            Assert.Contains(Strings.Format("Msg_GuyRel_Applied", guys), api.Messages.Last());
            Assert.Contains(Strings.Format("Msg_Guy_TensionOnly", guys, 3), api.Messages.Last());
        }

        [Fact]
        public void Generate_ClearsTheModelFixesTheBaseAndNestsBracingEnds()
        {
            // A stray joint and a cable are placed first. Generate must report the clear-cables
            // message and remove both, fix the four base joints and give some frames nonzero
            // offsets, which drop to zero once nesting is turned off.
            api.AddJoint(50, 50, 0, 0.001, false);
            api.Model.Cables.Add(new ModelCable());
            form = Open(api);
            F<ComboBox>("cmbSupport").SelectedIndex = (int)BaseSupport.Fixed;
            Generate();
            Assert.Contains(Strings.Format("Msg_ConfirmClearCablesLinks", 1, 0), api.Messages);
            Assert.Equal(0, api.FindJoint(50, 50, 0, 0.001));
            Assert.Equal(0, api.CableCount);
            Assert.Equal(4, api.Model.Joints.Count(j => j.Support == SupportType.Fixed));
            Assert.Contains(api.Model.Frames, f => f.Offsets.Any(o => o != 0));

            F<CheckBox>("chkNestOffsets").Checked = false;
            Generate();
            Assert.All(api.Model.Frames, f => Assert.All(f.Offsets, o => Assert.Equal(0, o)));
        }

        [Fact]
        public void Generate_WritesAPendingLibrarySectionAndRemapsItsId()
        {
            form = Open(api);
            // The pending library section gets an id that the name box resolves to
            // case-insensitively. Generate writes it as the model's fifth section, remaps bracing
            // to 5 and empties the pending list.
            int id = form.AddPendingSection(new PendingSection { Name = "L89X89X6.4", Source = PendingSection.SourceLibrary, Library = "AISC14M", Shape = "L", Depth = 0.0889, Width = 0.0889, Tf = 0.00635 });
            TextBox box = F<TextBox>("txtBracingName");
            box.Text = "l89x89x6.4";
            Call(form, "CommitSectionNameBox", box, F<NumericUpDown>("nudBracing"), false, false);
            Assert.Equal(id, (int)F<NumericUpDown>("nudBracing").Value);

            Generate();
            Assert.Equal(5, (int)F<NumericUpDown>("nudBracing").Value);
            Assert.Equal("L89X89X6.4", api.Model.Sections[4].Name);
            Assert.Empty(form.PendingSections);
            Assert.Contains(api.Model.Frames, f => f.Section == 5);
            Assert.DoesNotContain("SectionMissing", Keys);
        }

        /// <summary>
        /// EnsureGroup throws, so the write fails at the group step.
        /// </summary>
        private sealed class FailingGroupsHost : TestHost, IAMSModelingApi
        {
            int IAMSModelingApi.EnsureGroup(string name) => throw new System.IO.IOException("group store failed");
            int IAMSModelingApi.AddToGroup(int group, IList<int> frames, IList<int> joints) => 0;
        }

        [Fact]
        public void Generate_FailedWriteIsRolledBackAndReported()
        {
            api = new FailingGroupsHost();
            form = Open(api);
            Generate();
            // The failure text and the rollback note are reported together, no frame remains and
            // Generate is enabled again.
            Assert.Equal(Strings.Format("Msg_GenerateFailed", "group store failed") + Environment.NewLine + Strings.Get("Msg_TowerRolledBack"), api.Messages.Last());
            Assert.Equal(0, api.FrameCount);
            Assert.True(CanGenerate);
        }
    }
}
