/*
 * Drives the tower form through reflection and scripted modal answers to check how section ids
 * travel between grid cells, name boxes, the section picker, the library importer, the create
 * dialog and the written model. Catalogue sections keep their model ids. Pending sections take ids
 * from PendingIdBase up and live in the form and its settings until Generate writes them and swaps
 * in the real ids. Each test opens its own form on a fresh TestHost. Tests that set static hooks
 * or temp settings folders undo them in finally blocks. The last two tests check the shipped
 * library table and the outline builder without any form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Shared.Sections;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;
using Picker = DRADEREX.AddIns.Tower.Ui.SectionPickerForm;
using LibraryPicker = DRADEREX.AddIns.Shared.Sections.SectionPickerForm;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Sections on the Tower form: names in cells and boxes, the section picker, library imports,
    /// created and deleted pending sections, group overrides; and the rules of the section library.</summary>
    public class SectionTests
    {
        /// <summary>A click on a control, or Enter typed into a text box, raised through the control's own protected handler.</summary>
        private static void Click(Control c) => c.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>
        /// OnKeyDown is protected on Control, so it is raised through reflection. Return is the key
        /// that makes the form look up the typed name.
        /// </summary>
        private static void Enter(TextBox box, string text)
        {
            box.Text = text;
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
        }

        /// <summary>
        /// Matches either the caption or the control name, so callers can pass a localized caption
        /// from Strings or a design name such as "btnSecDefault". First throws if nothing matches.
        /// </summary>
        private static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text || b.Name == text);

        /// <summary>A key on a section cell of a grid (F4 opens the picker, F2 edits).</summary>
        private static void Key(TowerForm form, DataGridView grid, DataGridViewCell cell, Keys key)
        {
            // The key event carries no cell, so the current cell is set first for the handler to
            // act on.
            grid.CurrentCell = cell;
            FormDriver.Call(form, "OnSectionCellKeyDown", grid, new KeyEventArgs(key));
        }

        private static void TypeInCell(TowerForm form, DataGridView grid, DataGridViewCell cell, string text)
        {
            // F2 puts the cell into edit mode, creating the EditingControl that receives the text.
            // EndEdit then commits it, which is when the form resolves the name.
            Key(form, grid, cell, Keys.F2);
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        /// <summary>
        /// Pairs the section id held in the cell's Tag with the text the cell shows.
        /// </summary>
        private static (int, string) Shown(DataGridViewCell cell) => ((int)cell.Tag, (string)cell.Value);

        private static string TempFolder() => Path.Combine(Path.GetTempPath(), "tower-sec-" + Guid.NewGuid().ToString("N"));

        private static PendingSection Pipe(string name) => new PendingSection { Name = name, Source = PendingSection.SourceCreated, Shape = "Pipe", Depth = 0.1, Wall = 0.005 };

        [Fact]
        public void Names_ShowInBoxesAndCells_AnUnknownNameKeepsTheOldSection()
        {
            // Typed names are matched regardless of case and shown in catalogue spelling:
            // "l64x64x6.4" selects id 2. An unknown name raises one message box and keeps the
            // previous section.
            var texts = new List<string>();
            using var form = FormDriver.Open(new TestHost());
            var box = Get<TextBox>(form, "txtChordName");
            // Catalogue id 1 is shown by name, with a tooltip giving its shape and its dimensions
            // in metres.
            Assert.Equal("L102X102X9.5", box.Text);
            Assert.StartsWith("L102X102X9.5 (L, 0.1016 × 0.1016 × 0.0095", Get<ToolTip>(form, "tips").GetToolTip(box));
            Modal.Answer(() => { Enter(box, "l64x64x6.4"); Enter(box, "NOPE"); }, Modal.Box(texts));
            Assert.Equal((2, "L64X64X6.4"), ((int)Get<NumericUpDown>(form, "nudChord").Value, box.Text));

            var grid = Get<DataGridView>(form, "gridMain");
            var cell = grid.Rows[0].Cells["SecChord"];
            // Id 0 shows the localized default text rather than a section name.
            Assert.Equal((0, Strings.Get("Sec_Default")), Shown(cell));
            Modal.Answer(() => { TypeInCell(form, grid, cell, "L51X51X4.8"); TypeInCell(form, grid, cell, "NOPE2"); }, Modal.Box(texts));
            // Exactly one message per unknown name, in the order typed, whether it came from the
            // box or the cell.
            Assert.Equal(new[] { Strings.Format("Msg_SecNameUnknown", "NOPE"), Strings.Format("Msg_SecNameUnknown", "NOPE2") }, texts);
            // The cell keeps id 3 from the accepted name after "NOPE2" is refused.
            Assert.Equal((3, "L51X51X4.8"), Shown(cell));
            Assert.StartsWith("L51X51X4.8 (L, ", cell.ToolTipText);
        }

        [Fact]
        public void Picker_PicksAFilteredRow_ATypedNumber_OrTheDefault()
        {
            using var form = FormDriver.Open(new TestHost());
            var grid = Get<DataGridView>(form, "gridMain");
            var cell = grid.Rows[0].Cells["SecBracing"];
            // F4 opens the picker. Typing "l76" in the filter leaves one row, which Accept applies
            // as id 4.
            Modal.Answer(() => Key(form, grid, cell, Keys.F4), Modal.On<Picker>(p =>
            {
                Get<TextBox>(p, "filter").Text = "l76";
                var rows = Get<DataGridView>(p, "grid");
                Assert.Equal(1, rows.Rows.Count);
                rows.CurrentCell = rows.Rows[0].Cells[0];
                Click((Button)p.AcceptButton);
            }));
            Assert.Equal((4, "L76X76X6.4"), Shown(cell));
            // Opened again, the picker shows the catalogue on the current section; Select keeps it.
            Modal.Answer(() => Key(form, grid, cell, Keys.F4), Modal.On<Picker>(p =>
            {
                var rows = Get<DataGridView>(p, "grid");
                Assert.Equal((4, 4, 4m), (rows.Rows.Count, (int)rows.SelectedRows[0].Tag, Get<NumericUpDown>(p, "number").Value));
                Click((Button)p.AcceptButton);
            }));
            Assert.Equal((4, "L76X76X6.4"), Shown(cell));
            // A number typed into the number box wins over the grid selection, even one the
            // catalogue lacks: 777 is shown as the text "777".
            Modal.Answer(() => Key(form, grid, cell, Keys.F4), Modal.On<Picker>(p => { Get<NumericUpDown>(p, "number").Value = 777; Click((Button)p.AcceptButton); }));
            Assert.Equal((777, "777"), Shown(cell));
            // The default button resets the cell to id 0.
            Modal.Answer(() => Key(form, grid, cell, Keys.F4), Modal.On<Picker>(p => Click(Button(p, "btnSecDefault"))));
            Assert.Equal((0, Strings.Get("Sec_Default")), Shown(cell));
        }

        [Fact]
        public void Import_LibraryProfileIsPending_KeptInSettings_AndWrittenByGenerate()
        {
            // The confirm hooks are static, so they auto-answer here and are cleared in finally to
            // keep other tests from seeing them.
            string folder = TempFolder();
            var api = new TestHost();
            var texts = new List<string>();
            TowerForm.ConfirmHook = d => true;
            TowerForm.TagConfirmHook = d => true;
            try
            {
                using var form = FormDriver.Open(api, new AddInSettings("Tower", folder));
                var box = Get<TextBox>(form, "txtBracingName");
                // The answers are taken in order. In the picker opened from a name box, Default is
                // disabled and Import opens the library picker. There, the first OK adds the
                // profile as pending. A second OK on the same name raises a message box saying it
                // exists, and the status then reports that nothing was added. Closing the library
                // picker returns to the section picker, whose Accept applies the new pending id.
                Modal.Answer(() => Click(Button(box.Parent, "...")),
                    Modal.On<Picker>(p =>
                    {
                        Assert.False(Button(p, "btnSecDefault").Enabled);
                        Click(Button(p, Strings.Get("Btn_ImportSection")));
                    }),
                    Modal.On<LibraryPicker>(p =>
                    {
                        Get<TextBox>(p, "txtSearch").Text = "L89X89X9.5";
                        Click(Get<Button>(p, "btnOk"));
                        texts.Add(p.StatusText);
                        Click(Get<Button>(p, "btnOk"));
                    }),
                    Modal.Box(texts),
                    Modal.On<LibraryPicker>(p => { texts.Add(p.StatusText); p.Close(); }),
                    Modal.On<Picker>(p => Click((Button)p.AcceptButton)));
                Assert.Equal(new[] { "Msg_SecAddedPending", "Msg_SecNameExists", "Msg_SecNotAdded" }.Select(k => Strings.Format(k, "L89X89X9.5")), texts);
                // The import takes the first pending id, PendingIdBase, and the box shows it by
                // name.
                Assert.Equal((TowerForm.PendingIdBase, "L89X89X9.5"), ((int)Get<NumericUpDown>(form, "nudBracing").Value, box.Text));
                PendingSection p1 = form.FindPending(TowerForm.PendingIdBase);
                // The import records source 1, the library name and shape L. Sizes are stored in
                // metres although the table is in millimetres: 0.0889 m is 88.9 mm.
                Assert.Equal((1, "AISC14M", "L"), (p1.Source, p1.Library, p1.Shape));
                Assert.Equal(new[] { 0.0889, 0.0889, 0.00952, 0.0016 }, new[] { p1.Depth, p1.Width, p1.Tf, p1.Area }.Select(v => Math.Round(v, 8)));
                // A second form on the same settings folder knows the pending section by name, so
                // pending sections persist in settings and not only in the form.
                using (var again = new TowerForm(api, new AddInSettings("Tower", folder)))
                    Assert.Equal("L89X89X9.5", again.SectionDisplayName(TowerForm.PendingIdBase));

                // Generate writes the pending section as model section 5 (index 4), re-points
                // frames and the spinner from the pending id to 5, and empties the pending list.
                FormDriver.Run(form, "GenerateAsync");
                Assert.Equal("L89X89X9.5", api.Model.Sections[4].Name);
                Assert.Contains(api.Model.Frames, f => f.Section == 5);
                Assert.Empty(form.PendingSections);
                Assert.Equal(5, Get<NumericUpDown>(form, "nudBracing").Value);
            }
            finally
            {
                TowerForm.ConfirmHook = null;
                TowerForm.TagConfirmHook = null;
                // TempFolder is unique per run, and it is removed here even when an assertion
                // fails.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Create_EveryShapeWithItsOutline_BecomesPendingAndIsWrittenAsCreated()
        {
            var api = new TestHost();
            var texts = new List<string>();
            using var form = FormDriver.Open(api);
            // The create dialog is shown non-modally so its controls can be driven directly.
            using var dlg = new SectionCreateForm(form, api, null);
            dlg.Show();
            var name = Get<TextBox>(dlg, "txtName");
            var add = Button(dlg, Strings.Get("Btn_AddSection"));
            var names = new List<string>();
            // Each shape in turn: only Angle and UnequalAngle get a width set, and UnequalAngle is
            // also mirrored. The preview must draw at least four points, and each add must report
            // the section as pending.
            foreach (string s in new[] { "Angle", "UnequalAngle", "I", "Channel", "Pipe", "Tube", "Rect", "Circle" })
            {
                Get<ComboBox>(dlg, "cmbShape").SelectedItem = s;
                if (s == "Angle") Get<NumericUpDown>(dlg, "nudWidth").Value = 0.1M;
                if (s == "UnequalAngle") { Get<NumericUpDown>(dlg, "nudWidth").Value = 0.063M; Get<CheckBox>(dlg, "chkMirror").Checked = true; }
                Assert.True(Get<SectionProfilePanel>(dlg, "preview").Profile.Count >= 4, s);
                names.Add(name.Text);
                Click(add);
                Assert.Equal(Strings.Format("Msg_SecAddedPending", name.Text), Get<Label>(dlg, "lblStatus").Text);
            }
            // Names are built from the shape and the sizes in millimetres. The mirrored unequal
            // angle gets "_M", and shapes without a width or a thickness leave them out (pipe
            // "P100x5", circle "O100").
            Assert.Equal(new[] { "L100x100x8", "L100x63x8_M", "I100x63x8x8", "C100x63x8", "P100x5", "T100x63x5", "R100x63", "O100" }, names);
            // The eight adds take consecutive pending ids, and ResultSection holds the last one,
            // PendingIdBase + 7.
            Assert.Equal(TowerForm.PendingIdBase + 7, dlg.ResultSection);
            PendingSection pipe = form.FindPending(TowerForm.PendingIdBase + 4);
            // The pipe, the fifth add, keeps only its depth and wall; width, flange and web
            // thickness are zero.
            Assert.Equal(new[] { 0.1, 0, 0, 0, 0.005 }, new[] { pipe.Depth, pipe.Width, pipe.Tf, pipe.Tw, pipe.Wall });

            // Adding "O100" again is refused as a duplicate, and a blank name is refused too; each
            // raises one message box.
            Modal.Answer(() => { Click(add); name.Focus(); name.Text = ""; Click(add); }, Modal.Box(texts), Modal.Box(texts));
            Assert.Equal(new[] { Strings.Format("Msg_SecNameExists", "O100"), Strings.Get("Msg_SecCreateNeedName") }, texts);

            // Resolving writes all eight after the model's four existing sections, as ids 5 to 12
            // in add order, and the unequal angle keeps its mirror flag.
            Assert.Equal(Enumerable.Range(5, 8), form.ResolvePendingSections(api, null).Values.OrderBy(v => v));
            var made = api.Model.Sections.Skip(4).ToList();
            Assert.Equal("Angle UnequalAngle I Channel Pipe Tube Rect Circle", string.Join(" ", made.Select(m => m.Shape)));
            Assert.Equal(FrameSectionMirror.ReflectAbout2, made[1].Mirror);
        }

        [Fact]
        public void DeletePending_ConfirmCountsItsReferences_ThenTheyFallBackToDefault()
        {
            var texts = new List<string>();
            using var form = FormDriver.Open(new TestHost());
            // One pending pipe is referenced twice, from a grid cell and from a group override, so
            // the confirmation counts 2.
            int id = form.AddPendingSection(Pipe("P1"));
            var grid = Get<DataGridView>(form, "gridMain");
            form.SetSectionCell(grid.Rows[0].Cells["SecChord"], id);
            form.SetGroupSection((string)Get<DataGridView>(form, "gridGroups").Rows[0].Tag, id);
            // The first picker row is not the pending section and cannot be deleted; Delete
            // enables only on the pending row.
            Action<Picker> delete = p =>
            {
                var rows = Get<DataGridView>(p, "grid");
                rows.CurrentCell = rows.Rows[0].Cells[0];
                Assert.False(Button(p, "btnDeleteSection").Enabled);
                rows.CurrentCell = rows.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Tag == id).Cells[0];
                Click(Button(p, "btnDeleteSection"));
            };
            // F4 on another row's cell opens the picker. The first delete is answered No and
            // changes nothing. The second is answered Yes and removes the section, and the picker,
            // shown again, no longer lists the id.
            Modal.Answer(() => Key(form, grid, grid.Rows[1].Cells["SecChord"], Keys.F4),
                Modal.On(delete), Modal.Box(texts, DialogResult.No),
                Modal.On(delete), Modal.Box(texts, DialogResult.Yes),
                Modal.On<Picker>(p =>
                {
                    Assert.DoesNotContain(Get<DataGridView>(p, "grid").Rows.Cast<DataGridViewRow>(), r => (int)r.Tag == id);
                    p.Close();
                }));
            Assert.Equal(Enumerable.Repeat(Strings.Format("Msg_SecDeleteConfirm", "P1", 2), 2), texts);
            Assert.Empty(form.PendingSections);
            // References fall back to the default: the cell goes to id 0, and the group override
            // is removed entirely.
            Assert.Equal((0, Strings.Get("Sec_Default")), Shown(grid.Rows[0].Cells["SecChord"]));
            Assert.Empty(((TowerParameters)FormDriver.Call(form, "ReadParametersLoose")).GroupSections);

            // Deleting a catalogue id such as 1 is refused with a message and returns false.
            Modal.Answer(() => Assert.False(form.DeletePendingSectionInteractive(form, 1)), Modal.Box(texts));
            Assert.Equal(Strings.Get("Msg_SecDeleteNotPending"), texts.Last());
        }

        [Fact]
        public void GroupOverride_TypedOrPicked_GivesTheGroupItsSection()
        {
            using var form = FormDriver.Open(new TestHost());
            var grid = Get<DataGridView>(form, "gridGroups");
            string key = (string)grid.Rows[0].Tag;
            // Reads EffectiveSection from the form's live geometry, so each check sees what the
            // form has recomputed.
            Func<int> section = () => Get<TowerGeometry>(form, "currentGeometry").Groups.Single(x => x.Key == key).EffectiveSection;
            grid.CurrentCell = grid.Rows[0].Cells["Section"];
            grid.BeginEdit(true);
            grid.EditingControl.Text = "3";
            grid.EndEdit();
            // Pumps messages so any work the edit queued has run before the check.
            Application.DoEvents();
            Assert.Equal((3, "L51X51X4.8"), (section(), grid.Rows[0].Cells["Section"].Value));

            // PickHook stands in for the picker dialog and turns current section 3 into 4. It is
            // static, so it is cleared in finally.
            TowerForm.PickHook = (current, catalog, error) => current == 3 ? 4 : 0;
            try { FormDriver.Call(form, "OnGroupCellClick", grid, new DataGridViewCellEventArgs(grid.Columns["Pick"].Index, 0)); }
            finally { TowerForm.PickHook = null; }
            Application.DoEvents();
            Assert.Equal((4, "L76X76X6.4"), (section(), grid.Rows[0].Cells["Section"].Value));
            var g = Get<TowerGeometry>(form, "currentGeometry");
            // The override reaches every member of the group, and it is read back into
            // GroupSections, so it is saved with the parameters.
            Assert.All(g.Groups.Single(x => x.Key == key).Members, m => Assert.Equal(4, g.Members[m].Section));
            Assert.Equal(4, ((TowerParameters)FormDriver.Call(form, "ReadParametersLoose")).GroupSections.Single(x => x.Key == key).Section);
        }

        [Fact]
        public void Pending_NameThatTurnsUpInTheModel_IsMappedToItAtOpen()
        {
            string folder = TempFolder();
            var api = new TestHost();
            try
            {
                var form = FormDriver.Open(api, new AddInSettings("Tower", folder));
                // Closing the form saves a pending "P1" in settings; a real section named "P1" is
                // then created in the model.
                form.SetSectionCell(Get<DataGridView>(form, "gridMain").Rows[0].Cells["SecChord"], form.AddPendingSection(Pipe("P1")));
                form.Close();
                int real = api.EnsureFrameSection("P1", FrameSectionShape.Pipe, FrameSectionDimensions.Pipe(0.1, 0.005), 1);

                // On reopening, the pending entry whose name now exists in the model is dropped
                // and its references are re-pointed to the real id. The settings are then
                // rewritten with an empty list.
                using (form = FormDriver.Open(api, new AddInSettings("Tower", folder)))
                {
                    Assert.Empty(form.PendingSections);
                    Assert.Equal((real, "P1"), Shown(Get<DataGridView>(form, "gridMain").Rows[0].Cells["SecChord"]));
                    Assert.Single(form.SectionCatalog(true), e => e.Name == "P1");
                }
                Assert.Equal("[]", new AddInSettings("Tower", folder).Get<string>("pendingSections", null));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void Pending_IdsNamesAreasAndPreflight()
        {
            using var form = FormDriver.Open(new TestHost());
            Func<string, string, double, double, double, int> add = (name, shape, d, b, t) => form.AddPendingSection(new PendingSection
                { Name = name, Source = PendingSection.SourceCreated, Shape = shape, Depth = d, Width = b, Tf = t, Tw = t / 2, Wall = t });
            // A name already in the catalogue, matched after trimming and regardless of case, is
            // refused with 0, and so is a blank name.
            Assert.Equal(0, add(" l64x64x6.4 ", "Angle", 0.05, 0.05, 0.005));
            Assert.Equal(0, add(" ", "Angle", 0.05, 0.05, 0.005));
            // Names are trimmed, and the first accepted section takes PendingIdBase.
            Assert.Equal(TowerForm.PendingIdBase, add(" A ", "Angle", 0.05, 0.05, 0.005));
            Assert.Equal(TowerForm.PendingIdBase + 1, add("B", "I", 0.2, 0.1, 0.01));
            // Pending names clash regardless of case too: "b" against "B".
            Assert.Equal(0, add("b", "Pipe", 0.1, 0, 0.005));
            Assert.Equal("A", form.FindPending(TowerForm.PendingIdBase).Name);
            Assert.Equal(0.000475, form.FindPending(TowerForm.PendingIdBase).Area, 9);
            Assert.Equal(2 * 0.1 * 0.01 + 0.18 * 0.005, form.FindPending(TowerForm.PendingIdBase + 1).Area, 9);
            form.DeletePending(TowerForm.PendingIdBase, null);
            // Ids are not reused: after PendingIdBase is deleted, the next add takes PendingIdBase
            // + 2.
            Assert.Equal(TowerForm.PendingIdBase + 2, add("P", "Pipe", 0.1, 0, 0.06));

            // Preflight reports a problem as text naming the section and shape; a 0.06 wall on a
            // 0.1 diameter is rejected.
            Assert.Equal("'P' (Pipe): wall too thick for the diameter", TowerForm.PendingPreflight(form.PendingSections));
            // Null means no problem, and an entry with source 1 and no sizes passes.
            Assert.Null(TowerForm.PendingPreflight(form.PendingSections.Take(1).Concat(new[] { new PendingSection { Name = "W", Source = 1 } })));
        }

        [Fact]
        public void Library_LoadsTheShippedTable_ListsCategories_Filters_InThreeLanguages()
        {
            // The shipped table has 72 rows in millimetres and six categories in a fixed order.
            string folder = SectionLibrary.LibraryFolder();
            Assert.Contains("AISC14M", SectionLibrary.ListLibraries(folder));
            Assert.Empty(SectionLibrary.ListLibraries(Path.Combine(folder, "none")));
            // A missing folder lists nothing, but loading a missing library throws.
            Assert.Throws<FileNotFoundException>(() => SectionLibrary.Load(folder, "none"));
            List<LibrarySection> all = SectionLibrary.Load(folder, "AISC14M");
            Assert.Equal(72, all.Count);
            Assert.All(all, s => Assert.Equal(("AISC14M", "mm"), (s.Library, s.Units)));
            Assert.Equal(new[] { "STEEL_ANGLE", "STEEL_UNEQUAL_ANGLE", "STEEL_CHANNEL", "STEEL_I_SECTION", "STEEL_PIPE", "STEEL_BOX" }, SectionLibrary.Categories(all));
            // The category match ignores case, and a blank search matches everything: 11 pipes.
            Assert.Equal(11, SectionLibrary.Filter(all, "steel_pipe", " ").Count);
            // Search ignores case on the label and keeps table order.
            Assert.Equal(new[] { "L102X102X6.4", "L102X102X9.5", "L102X102X12.7" }, SectionLibrary.Filter(all, null, "l102x102").Select(s => s.Label));
            Assert.Empty(SectionLibrary.Filter(all, "STEEL_ANGLE", "W100"));
            LibrarySection w = SectionLibrary.Filter(all, null, "W100X19.3").Single(), pipe = SectionLibrary.Filter(all, null, "Pipe32STD").Single();
            // Filtered rows keep the table's millimetres, and the pipe holds its wall in both Tf
            // and Tw.
            Assert.Equal(new[] { 105.7, 103.1, 8.76, 7.11, 2470 }, new[] { w.Depth, w.Width, w.Tf, w.Tw, w.Area });
            Assert.Equal(new[] { 42.2, 42.2, 3.3, 3.3 }, new[] { pipe.Depth, pipe.Width, pipe.Tf, pipe.Tw });

            // The picker's own texts: every key and category differs in English, Arabic and Russian.
            var langs = new[] { AmsLanguage.EnUs, AmsLanguage.ArSa, AmsLanguage.RuRu };
            foreach (string k in new[] { "Title", "Library", "Category", "Search", "Cancel", "Ok", "NoLib", "All", "Count", "Add", "Close" })
                Assert.Equal(3, langs.Select(l => SectionPickerText.Get(l, k)).Distinct().Count());
            // Every category must be translated in all three languages, none left as its raw key.
            foreach (string c in SectionLibrary.Categories(all))
                Assert.Equal(3, langs.Select(l => SectionPickerText.CategoryName(l, c)).Where(t => t != c).Distinct().Count());
            // The Russian count format takes the shown count first, then the total.
            Assert.Equal("3 из 72", string.Format(SectionPickerText.Get(AmsLanguage.RuRu, "Count"), 3, 72));
            // A category without a translation falls back to its raw key.
            Assert.Equal("STEEL_TEE", SectionPickerText.CategoryName(AmsLanguage.ArSa, "STEEL_TEE"));
        }

        [Fact]
        public void Shapes_EveryCategoryHasAClosedOutline_HollowOnesAHole()
        {
            List<LibrarySection> all = SectionLibrary.Load(SectionLibrary.LibraryFolder(), "AISC14M");
            // Shoelace formula: the absolute signed area of a closed polygon, wrapping the last
            // point to the first.
            Func<PointF[], double> area = l => Math.Abs(Enumerable.Range(0, l.Length).Sum(i => (double)l[i].X * l[(i + 1) % l.Length].Y - (double)l[(i + 1) % l.Length].X * l[i].Y) / 2);
            foreach (LibrarySection s in all)
            {
                List<PointF[]> loops = SectionShapes.Outline(s);
                // Pipes and boxes carry an inner loop as their second outline; every other
                // category has a single loop.
                bool hollow = s.Category == "STEEL_PIPE" || s.Category == "STEEL_BOX";
                Assert.Equal(hollow ? 2 : 1, loops.Count);
                Assert.All(loops, l => Assert.True(l.Length >= 4 && area(l) > 0, s.Label));
                // The hole must lie strictly inside the outer loop across X and be smaller. Solid
                // outlines must match the table area within 15%.
                if (hollow)
                    Assert.True(loops[1].All(p => p.X > loops[0].Min(q => q.X) && p.X < loops[0].Max(q => q.X)) && area(loops[1]) < area(loops[0]), s.Label);
                else if (s.Area > 0)
                    Assert.InRange(area(loops[0]) / s.Area, 0.85, 1.15);
            }
            // A category with no outline, or an angle with no dimension values, gives no loops
            // rather than throwing.
            var odd = new LibrarySection { Category = "STEEL_TEE" };
            odd.Values["D"] = 100; odd.Values["B"] = 100;
            Assert.Empty(SectionShapes.Outline(odd));
            Assert.Empty(SectionShapes.Outline(new LibrarySection { Category = "STEEL_ANGLE" }));
        }
    }
}
