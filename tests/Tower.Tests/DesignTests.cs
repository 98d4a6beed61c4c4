/*
 * Drives the tower add-in's steel design dialog against a TestHost and checks the design rules
 * behind it. Most tests write the Standard tower with prefix T1, extra angles and top loads, then
 * set the static TowerForm.DesignDialogHook so that OnDesign shows a real TowerDesignForm
 * non-modally and passes it to the test's action, which presses buttons by localised caption and
 * reads controls by name. Afterwards the tests check what reached the host: sections, connection
 * tags and undo step names. The rest call TowerDesign and TowerDesignParams directly, and two
 * older host classes forward to a TestHost without some interfaces to show the fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>The steel design dialog's jobs (Generate, Loads, then Design!), and the design rules behind it.</summary>
    public class DesignTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a host of its
        /// own; the tests read its Model, tags and UndoSteps directly to see what the dialog wrote.
        /// </summary>
        private readonly TestHost api = new TestHost();
        /// <summary>
        /// Set by GenerateAndLoad, or by a test that opens the form with its own settings or host;
        /// Dispose releases it.
        /// </summary>
        private TowerForm form;

        public void Dispose()
        {
            // The hook is static, so a hook left set would have its closure called by the next
            // test's OnDesign; the assembly turns off parallel runs, so only one test sets it at a
            // time.
            TowerForm.DesignDialogHook = null;
            if (form != null) form.Dispose();
        }

        /// <summary>Candidate angles beyond the four the host starts with, imported before the analysis.</summary>
        private static readonly string[] MoreAngles = { "L51X51X6.4", "L64X64X4.8", "L89X89X6.4", "L102X102X6.4", "L127X127X9.5" };

        /// <summary>The top equipment and wind loads written like the loads job writes them; the analysis is left to the design.</summary>
        internal static TowerLoadsResult WriteLoads(IAMSApi api, TowerGeometry g, string towerId, string prefix, bool tensionOnly = false)
        {
            // Both loads go on the highest node level, so one equipment load (Fz 20) and one wind
            // load (Fx 30) act at the top only.
            double top = g.Nodes.Max(n => n.Z);
            var input = new TowerLoadInput();
            input.Equipment.Add(new TowerLevelLoad { Z = top, Fz = 20 });
            input.Wind.Add(new TowerLevelLoad { Z = top, Fx = 30 });
            // With tensionOnly set, the written result reports TcSet; the stale-results test uses
            // this to get TcSet above zero.
            return TowerLoadsWriter.Write(api, g, towerId, TowerLoads.Build(g, input, prefix), tensionOnly);
        }

        /// <summary>
        /// The Standard preset written as Generate writes it, with prefix T1. The writer is told not to yield, so it ends at once
        /// (a yield would wait for a message loop that may run on another test's thread).
        /// </summary>
        internal static TowerGeometry WriteTower(IAMSApi api)
        {
            TowerGeometry g = WriterTests.Geometry("Standard");
            // Tags and T1-prefixed groups are written because later steps find the tower by them:
            // FindPrevious and the AMS.Role tags in the connection test, and the T1-LEG, T1-DIAG
            // and T1-HORIZ groups the optimiser rows carry.
            var options = new TowerWriteOptions
            {
                TransactionName = "Tower", Support = BaseSupport.Pinned, Groups = g.Groups, GroupPrefix = "T1", WriteTags = true, YieldBetweenChunks = false,
            };
            // Result blocks until the task ends; with YieldBetweenChunks off the task is expected
            // to finish without a message loop, and any writer error fails here rather than in a
            // later check.
            Assert.Empty(AmsTowerWriter.WriteAsync(api, g, options, CancellationToken.None, null).Result.Errors);
            return g;
        }

        /// <summary>The tower, more angles and the loads, then the Tower form on the tower's prefix: what the user has done before pressing Design!.</summary>
        private void GenerateAndLoad(bool loads = true)
        {
            TowerGeometry g = WriteTower(api);
            // Imported before the loads so the optimiser has lighter and heavier candidates; the
            // optimiser tests expect changes both ways.
            foreach (string s in MoreAngles) api.ImportSectionFromLibrary("AISC14M", s);
            // The connection test passes loads false, since it writes connection tags without any
            // analysis.
            if (loads) Assert.Null(WriteLoads(api, g, "T1", "TW_").Error);
            // A test that opened the form with its own settings keeps that form; otherwise one is
            // opened on the host.
            form = form ?? Open(api);
            // The prefix box names the tower the session works on; the first test expects
            // session.TowerId to be T1.
            Get<TextBox>(form, "txtGroupPrefix").Text = "T1";
        }

        /// <summary>Design! with the real dialog shown non-modally; the action works it and the dialog is closed after.</summary>
        private TowerDesignSession Design(Action<TowerDesignForm> act)
        {
            TowerDesignSession session = null;
            // The hook receives the session OnDesign built; storing it here lets Design return it,
            // and it stays null when OnDesign opens no dialog.
            TowerForm.DesignDialogHook = s =>
            {
                session = s;
                using (var dlg = new TowerDesignForm(s))
                {
                    // Show, not ShowDialog, so the action runs on this thread while the dialog is
                    // open; DoEvents lets the load and layout messages run before the action reads
                    // controls.
                    dlg.Show();
                    Application.DoEvents();
                    act(dlg);
                    // Closing inside the using ends the dialog before Dispose; the first test
                    // relies on the close to save the edited parameters.
                    dlg.Close();
                }
            };
            form.OnDesign();
            return session;
        }

        private static T F<T>(TowerDesignForm dlg, string name) => Get<T>(dlg, name);

        /// <summary>Clicks the button of that caption on the tab of that title.</summary>
        private static void Click(TowerDesignForm dlg, string tab, string button)
        {
            // Tabs and buttons are found by their localised text from Strings, so the lookup
            // follows the current language; First throws when nothing matches, which fails the
            // test.
            var page = All(dlg).OfType<TabPage>().First(p => p.Text == Strings.Get(tab));
            ((TabControl)page.Parent).SelectedTab = page;
            // Button.PerformClick does nothing for a button that can't be selected, and buttons on
            // an unselected tab page are not visible, so the tab is selected and its messages run
            // before the click.
            Application.DoEvents();
            All(page).OfType<Button>().First(b => b.Text == Strings.Get(button)).PerformClick();
            // Lets whatever the click posted run before the results are read.
            Application.DoEvents();
        }

        /// <summary>Clicks, answering Yes to the message box the click opens.</summary>
        private static void ClickYes(TowerDesignForm dlg, string tab, string button)
        {
            // A WinForms timer ticks on this thread; the message box's own loop keeps pumping
            // while Click waits, so the ticks still come.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Answered on every tick until the click returns: an answer given while the box is still opening is lost.
            timer.Tick += delegate
            {
                // The box is any open modal form other than the dialog; setting its DialogResult
                // closes it with Yes.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != dlg && f.Modal);
                if (box != null) box.DialogResult = DialogResult.Yes;
            };
            timer.Start();
            // The timer is disposed even when the click throws, so it can't answer a box of a
            // later step.
            try { Click(dlg, tab, button); } finally { timer.Dispose(); }
        }

        private static List<DataGridViewRow> Rows(TowerDesignForm dlg, string grid) => F<DataGridView>(dlg, grid).Rows.Cast<DataGridViewRow>().ToList();

        /// <summary>
        /// Section numbers start at 1 and the model's list at 0, so section 3 is Sections[2].
        /// </summary>
        private static double Area(TestHost h, int section) => AMSAPI.Properties(h.Model.Sections[section - 1]).Area;

        [Fact]
        public void Open_WithTheSavedParams_SavesThemOnClose_UnavailableWithoutTheDesignApi()
        {
            // A new folder under the temp path with a GUID name, so parameters saved by other runs
            // can't leak in.
            var settings = new AddInSettings("Tower", System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            settings.Set("designParams", TowerForm.DesignJson(new TowerDesignParams { TargetRatio = 0.8 }));
            form = Open(api, settings);
            GenerateAndLoad();
            var session = Design(dlg =>
            {
                // The dialog starts from the saved target, 0.8, not the default.
                Assert.Equal(0.8m, F<NumericUpDown>(dlg, "numTarget").Value);
                F<NumericUpDown>(dlg, "numTarget").Value = 0.9m;
            });
            Assert.Equal("T1", session.TowerId);
            Assert.True(session.DesignAvailable && session.FilterAvailable && session.AnalysisAvailable && session.ExtrasAvailable && session.TagsAvailable);
            // Closing the dialog is expected to save 0.9 back under designParams.
            Assert.Equal(0.9, TowerForm.ParseDesign(settings.Get<string>("designParams", null)).TargetRatio);

            var old = new OldHost();
            using (var plain = Open(old))
            {
                // OldHost has no design API, so a dialog opening here would throw and fail the
                // test.
                TowerForm.DesignDialogHook = _ => throw new InvalidOperationException("no dialog without the design API");
                plain.OnDesign();
            }
            // The only message shown is Des_Unavailable.
            Assert.Equal(new[] { Strings.Get("Des_Unavailable") }, old.H.Messages);
        }

        [Fact]
        public void Run_FillsTheGroupAndMemberGrids_SummaryStatusAndCsv()
        {
            GenerateAndLoad();
            var session = Design(dlg =>
            {
                Click(dlg, "Des_TabDesign", "Des_Run");
                TowerDesignReport r = Get<TowerDesignSession>(dlg, "session").LastReport;
                // Every frame is checked, and the Standard tower under these loads is expected to
                // have both failed and slender members, so both row colours can be checked.
                Assert.True(r.Ran && r.AnalysisRan && r.Extras && r.Checked == api.FrameCount && r.Failed > 0 && r.Slender > 0);
                // The summary is the start of the text box, with more after it.
                Assert.StartsWith(TowerForm.DesignSummary(r), F<TextBox>(dlg, "txtDesign").Text);
                var groups = Rows(dlg, "gGroups");
                Assert.Equal(r.Groups.Select(g => g.Group), groups.Select(x => (string)x.Cells[0].Value));
                // Row colour rule: MistyRose when the group has a failed member, else LightYellow
                // when it has a slender one, else none; failure wins when both occur.
                for (int i = 0; i < groups.Count; i++)
                    Assert.Equal(r.Groups[i].Failed > 0 ? System.Drawing.Color.MistyRose : r.Groups[i].Slender > 0 ? System.Drawing.Color.LightYellow : System.Drawing.Color.Empty,
                        groups[i].DefaultCellStyle.BackColor);
                Assert.Contains(groups, x => x.DefaultCellStyle.BackColor == System.Drawing.Color.LightYellow);
                // Column 3 holds the ratio as text; rows are sorted worst first and the first
                // matches MaxRatio to three decimals.
                var ratios = Rows(dlg, "gMembers").Select(x => double.Parse((string)x.Cells[3].Value)).ToList();
                Assert.Equal(ratios.OrderByDescending(x => x), ratios);
                Assert.Equal(r.MaxRatio, ratios[0], 3);
                Assert.True(F<Button>(dlg, "btnCsv").Enabled);
                string[] csv = TowerDesign.ToCsv(r).Trim().Split('\n');
                // One header line plus one line per report row.
                Assert.Equal(r.Rows.Count + 1, csv.Length);
                // Report row i is CSV line i+1, after the header; a failed row shows no in the
                // passed column and Failed as its status.
                Assert.Contains(",no,Failed,", csv[1 + r.Rows.FindIndex(x => !x.Passed)]);
            });
            // The form's status label shows only the summary's first line.
            Assert.Equal(TowerForm.DesignSummary(session.LastReport).Split('\n')[0], Get<Label>(form, "lblStatus").Text);
        }

        [Fact]
        public void Run_Checks_NoTower_StaleTensionOnlyResults_NotRun()
        {
            // No tower is written, so the run stops with Loads_NoTower as its first line and
            // nothing to export.
            form = Open(api);
            Design(dlg =>
            {
                Click(dlg, "Des_TabDesign", "Des_Run");
                Assert.Equal(Strings.Get("Loads_NoTower"), F<TextBox>(dlg, "txtDesign").Text.Split('\n')[0].TrimEnd());
                Assert.False(F<Button>(dlg, "btnCsv").Enabled);
            });
            GenerateAndLoad();
            // With analysis off and none run since the loads were written, the design is expected
            // not to run, and tension-only results aren't stale because none are set yet.
            TowerDesignReport r = TowerDesign.Run(api, "T1", false);
            Assert.False(r.Ran || r.TcStale);
            Assert.Equal(Strings.Format("Des_NotRun", r.Message), TowerForm.DesignSummary(r));
            // Rewriting the loads as tension-only sets frames to tension-only, which makes the
            // tension-only results stale.
            Assert.True(WriteLoads(api, WriterTests.Geometry("Standard"), "T1", "TW_", tensionOnly: true).TcSet > 0);
            Design(dlg =>
            {
                // With the analysis left off, the run is expected to stop on the stale
                // tension-only results and fill no member rows.
                F<CheckBox>(dlg, "chkAnalyse").Checked = false;
                Click(dlg, "Des_TabDesign", "Des_Run");
                Assert.StartsWith(Strings.Get("Forces_TcStale"), F<TextBox>(dlg, "txtDesign").Text);
                Assert.Empty(Rows(dlg, "gMembers"));
            });
        }

        [Fact]
        public void Connections_PreviewAndWriteAsTags_BadNumberStops()
        {
            GenerateAndLoad(loads: false);
            Design(dlg =>
            {
                Click(dlg, "Des_TabConn", "Loads_Preview");
                // The preview text is compared only up to its colon, since the rest holds values
                // this Format call fills with blanks; FrameCount is its first argument.
                Assert.StartsWith(Strings.Format("Des_ConnPreview", api.FrameCount, "", "", "").Split(':')[0], F<TextBox>(dlg, "txtConn").Text);
                Assert.True(F<Button>(dlg, "btnConnWrite").Enabled);
                Click(dlg, "Des_TabConn", "Des_ConnWrite");
                // After writing, the text carries the undo hint and Write is disabled until a new
                // preview.
                Assert.Contains(Strings.Get("Des_Undo"), F<TextBox>(dlg, "txtConn").Text);
                Assert.False(F<Button>(dlg, "btnConnWrite").Enabled);

                // Column 5 holds a number; a bad one in the first row stops the preview with
                // Loads_BadNumber naming row 1, counted from 1.
                F<DataGridView>(dlg, "gConn").Rows[0].Cells[5].Value = "abc";
                Click(dlg, "Des_TabConn", "Loads_Preview");
                Assert.Equal(Strings.Format("Loads_BadNumber", 1), F<TextBox>(dlg, "txtConn").Text);
            });
            // Legs are frames tagged AMS.Role column, braces those tagged brace.
            int leg = TowerAms215.FindPrevious(api, "T1").First(f => api.GetTag(TaggedElementKind.Frame, f, "AMS.Role") == "column");
            int brace = TowerAms215.FindPrevious(api, "T1").First(f => api.GetTag(TaggedElementKind.Frame, f, "AMS.Role") == "brace");
            // The leg holds the connection the default parameters give legs: Bolted, 2 holes of
            // 0.022 and length 0.07; the brace gets no length tag.
            Assert.Equal(("Bolted", "2", "0.022", "0.07"), (api.GetTag(TaggedElementKind.Frame, leg, TowerDesignRules.KConnType),
                api.GetTag(TaggedElementKind.Frame, leg, TowerDesignRules.KConnHoles), api.GetTag(TaggedElementKind.Frame, leg, TowerDesignRules.KConnHoleDia),
                api.GetTag(TaggedElementKind.Frame, leg, TowerDesignRules.KConnLength)));
            Assert.Null(api.GetTag(TaggedElementKind.Frame, brace, TowerDesignRules.KConnLength));
            // The whole write is one undo step named TowerDesign.ConnTransactionName.
            Assert.Equal(TowerDesign.ConnTransactionName, api.UndoSteps.Last());
        }

        [Fact]
        public void Optimise_NeedsACurrentDesign_PreviewThenApplyLighterSectionsWhereTheRatioAllows()
        {
            GenerateAndLoad();
            Design(dlg =>
            {
                Click(dlg, "Des_TabOpt", "Loads_Preview");
                // Without a current design the preview stops with Des_RunFirst.
                Assert.Equal(Strings.Get("Des_RunFirst"), F<TextBox>(dlg, "txtOpt").Text);
                Click(dlg, "Des_TabDesign", "Des_Run");
                Click(dlg, "Des_TabOpt", "Loads_Preview");
                TowerOptimizeOutcome o = Get<TowerDesignSession>(dlg, "session").LastPreview;
                // The TestHost offers the frame-list overload of the optimiser, so Filtered is
                // expected true here; the older-host test expects it false.
                Assert.True(o.Filtered && o.ChangeCount > 0 && F<Button>(dlg, "btnApply").Enabled);
                Assert.Equal(o.ChangeCount, Rows(dlg, "gOpt").Count);
                var changes = o.Rows.Where(x => x.WillChange).ToList();
                // A group takes a heavier section only when one of its members is over the target.
                foreach (var g in changes.GroupBy(x => x.Group))
                    Assert.True(g.All(x => x.NewRatio <= 0.95)
                        && (g.All(x => Area(api, x.NewSection) < Area(api, x.OldSection)) || o.Rows.Where(x => x.Group == g.Key).Max(x => x.OldRatio) > 0.95), g.Key);
                // This tower and these loads are expected to give changes in both directions.
                Assert.Contains(changes, x => Area(api, x.NewSection) < Area(api, x.OldSection));
                Assert.Contains(changes, x => Area(api, x.NewSection) > Area(api, x.OldSection));
                // A changed option makes the preview stale until a new one is made.
                CheckBox web = F<CheckBox>(dlg, "chkWeb");
                // Any change of an option disables Apply; after restoring it the test previews
                // again so Apply works on a fresh preview.
                web.Checked = !web.Checked;
                Assert.False(F<Button>(dlg, "btnApply").Enabled);
                web.Checked = !web.Checked;
                Click(dlg, "Des_TabOpt", "Loads_Preview");

                // Apply asks for confirmation, answered Yes.
                ClickYes(dlg, "Des_TabOpt", "Des_Apply");
                // Each planned change reached the model; frame numbers start at 1 and the list at
                // 0.
                Assert.All(changes, x => Assert.Equal(x.NewSection, api.Model.Frames[x.Frame - 1].Section));
                Assert.Equal("Optimise sections", api.UndoSteps.Last());
                Assert.Contains(Strings.Get("Des_Undo"), F<TextBox>(dlg, "txtOpt").Text);
                // The result ends with a hint to rerun the design, and Apply stays off until a new
                // preview.
                Assert.EndsWith(Strings.Get("Des_RerunAfter"), F<TextBox>(dlg, "txtOpt").Text);
                Assert.False(F<Button>(dlg, "btnApply").Enabled);
            });
        }

        [Fact]
        public void Loop_DesignsAndAppliesUntilNothingChanges()
        {
            GenerateAndLoad();
            Design(dlg =>
            {
                // The loop asks for confirmation, answered Yes.
                ClickYes(dlg, "Des_TabOpt", "Des_LoopRun");
                string[] lines = F<TextBox>(dlg, "txtOpt").Text.Split('\n');
                Assert.Equal(Strings.Get("Des_LoopConverged"), lines.Last());
                // Three lines of output, the last saying the loop converged.
                Assert.Equal(3, lines.Length);
                Assert.NotEmpty(Rows(dlg, "gMembers"));
                // After the loop no member fails.
                Assert.DoesNotContain(Rows(dlg, "gMembers"), x => x.DefaultCellStyle.BackColor == System.Drawing.Color.MistyRose);
            });
            // The whole loop is expected to leave a single Optimise sections undo step after the
            // tower and the loads.
            Assert.Equal(new[] { "Tower", "Tower loads", "Optimise sections" }, api.UndoSteps);
        }

        [Fact]
        public void Optimise_OlderHostWholeModel_MarksFramesOutsideTheTowerAndBlocksTheApply()
        {
            // OldDesignHost has the whole-model optimiser only, without the frame-list overload.
            var old = new OldDesignHost();
            TowerGeometry g = WriteTower(old.H);
            // A fixed-fixed frame from x 20 to 21, away from the tower and added last, so its
            // number is FrameCount and it isn't part of tower T1.
            int a = old.AddJoint(20, 0, 0, 0.001, false), b = old.AddJoint(21, 0, 0, 0.001, false);
            old.SetSupport(a, SupportType.Fixed);
            old.SetSupport(b, SupportType.Fixed);
            old.AddFrames(new[] { new FrameRequest { JointI = a, JointJ = b, Section = 1 } }, CancellationToken.None, null);
            WriteLoads(old.H, g, "T1", "TW_");
            Assert.True(TowerDesign.Run(old, "T1", true).Ran);
            // The session is built by hand and the dialog opened directly, so neither hook nor
            // Tower form is needed; Normalize fills the default rules.
            var session = new TowerDesignSession { Api = old, TowerId = "T1", Params = new TowerDesignParams().Normalize(), DesignAvailable = true, TagsAvailable = true };
            using (var dlg = new TowerDesignForm(session))
            {
                dlg.Show();
                Click(dlg, "Des_TabOpt", "Loads_Preview");
                // Column 6 is the note; frames outside the tower start it with "[!] " and are
                // coloured MistyRose.
                var marked = Rows(dlg, "gOpt").Where(x => ((string)x.Cells[6].Value).StartsWith("[!] ")).ToList();
                Assert.Equal(new[] { old.FrameCount.ToString() }, marked.Select(x => (string)x.Cells[0].Value));
                Assert.Equal(System.Drawing.Color.MistyRose, marked[0].DefaultCellStyle.BackColor);
                // One frame outside the tower blocks the apply, and the message names that count.
                Assert.Contains(Strings.Format("Des_OptBlocked", 1), F<TextBox>(dlg, "txtOpt").Text);
                Assert.False(F<Button>(dlg, "btnApply").Enabled);
            }
            // Even with apply true the blocked optimise changes nothing and adds no undo step
            // beyond the tower and loads.
            TowerOptimizeOutcome o = TowerDesign.Optimize(old, "T1", session.Params, true);
            Assert.True(o.Blocked && !o.Applied && !o.Filtered);
            Assert.Equal(new[] { "Tower", "Tower loads" }, old.H.UndoSteps);
        }

        [Fact]
        public void Summarize_CountsGroupsAndTheWorstMember_CsvQuotesAndLeavesUnknownsBlank()
        {
            var rep = new TowerDesignReport();
            rep.Rows.Add(new TowerDesignRow { Frame = 1, Group = "Leg", Section = "L1", Ratio = 0.5, Passed = true, Status = "Passed", Check = "Compression", Combo = "C1", GovCombo = "G1" });
            rep.Rows.Add(new TowerDesignRow { Frame = 2, Group = "Leg", Section = "l1", Ratio = 1.2, Status = "Failed", Check = "CompressionSlenderness", Combo = "C2" });
            rep.Rows.Add(new TowerDesignRow { Frame = 3, Group = "LEG", Status = "NotDesigned", Check = "slenderness" });
            rep.Rows.Add(new TowerDesignRow { Frame = 4, Name = "a,\"b\"", Status = "Passed", Passed = true });
            // Frames 1 and 2 are checked (ratios 0.5 and 1.2); frame 3 is NotDesigned and frame 4,
            // with no ratio set, counts as not designed too, giving 2; only frame 2's
            // CompressionSlenderness counts as slender, not frame 3's slenderness.
            TowerDesign.Summarize(rep);

            Assert.Equal((2, 1, 1, 2, 1, 1.2), (rep.Checked, rep.Passed, rep.Failed, rep.NotDesigned, rep.Slender, rep.MaxRatio));
            // Group names are kept as written, so Leg and LEG stay apart, and the unnamed group
            // comes first.
            Assert.Equal(new[] { "", "Leg", "LEG" }, rep.Groups.Select(x => x.Group));
            TowerDesignGroupRow leg = rep.Groups[1];
            // In Leg, the section names L1 and l1 are reported once as L1, and the worst frame is
            // 2 at 1.2 with its check and its Combo C2.
            Assert.Equal((2, "L1", 1, 1, 2, "CompressionSlenderness", "C2"), (leg.Count, leg.Sections, leg.Failed, leg.Slender, leg.WorstFrame, leg.WorstCheck, leg.WorstCombo));
            // The unnamed group has no designed member, so its MaxRatio is NaN.
            Assert.True(double.IsNaN(rep.Groups[0].MaxRatio) && rep.Groups[0].NotDesigned == 1);

            string[] csv = TowerDesign.ToCsv(rep).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Frame 1: ratio to three decimals, yes for passed, and the governing combo G1 rather
            // than its Combo C1.
            Assert.Equal("1,,Leg,Legs,,L1,0.500,yes,Passed,Compression,G1,,,,", csv[1]);
            // A name holding a comma and quotes is wrapped in quotes with each quote doubled;
            // frame 4's section, ratio and passed columns are blank.
            Assert.Equal("4,\"a,\"\"b\"\"\",,Legs,,,,,Passed,,,,,,", csv[4]);
        }

        [Fact]
        public void GroupRules_EachTrimmedGroupTakesTheRuleOfItsMajorityCategory_TiesGoToTheLowerOne()
        {
            for (int i = 0; i < 7; i++) api.AddJoint(i, 0, 0, 0.001, false);
            // Seven joints along x and six frames chained 1-2 up to 6-7.
            api.AddFrames(Enumerable.Range(1, 6).Select(i => new FrameRequest { JointI = i, JointJ = i + 1, Section = 1 }).ToList(), CancellationToken.None, null);
            string[][] tags = { new[] { " G1", "AMS.Role", "column" }, new[] { "g1", "AMS.Role", "column" }, new[] { "G1 ", "AMS.Role", "brace" },
                new[] { "G2", "AMS.TowerRole", "Bracing" }, new[] { "G2", "AMS.Role", "column" }, new[] { " ", "AMS.Role", "brace" } };
            for (int f = 1; f <= 6; f++)
            {
                api.SetTag(TaggedElementKind.Frame, f, "AMS.Group", tags[f - 1][0]);
                api.SetTag(TaggedElementKind.Frame, f, tags[f - 1][1], tags[f - 1][2]);
            }
            var p = new TowerDesignParams();
            p.Section(TowerDesignCategory.Legs).Families = "PIPE";
            // After trimming and ignoring case, frames 1 to 3 form G1 with two columns against one
            // brace, so Legs; G2 has one Bracing (from AMS.TowerRole) and one column, a tie that
            // goes to Legs, the lower category; frame 6's blank group is left out.
            var rules = TowerDesign.GroupRules(api, Enumerable.Range(1, 6).ToList(), p);
            Assert.Equal(new[] { ("G1", TowerDesignCategory.Legs), ("G2", TowerDesignCategory.Legs) }, rules.Select(r => (r.Key, r.Value.Category)));
            // The key is the trimmed G1, and the rule carries the Legs families set on the params.
            Assert.Equal("PIPE", rules[0].Value.Families);
        }

        [Fact]
        public void Normalize_OneRuleAndConnectionPerCategoryInOrder_LimitsBackInRange()
        {
            var p = new TowerDesignParams
            {
                TargetRatio = 3, MaxLoops = 15, SlenderCompression = double.NaN, SlenderTension = -1, SteelDensityFallback = 0, Connections = null,
                Sections = new List<TowerSectionRule> { null, new TowerSectionRule { Category = TowerDesignCategory.Other, Families = "X" }, new TowerSectionRule { Category = TowerDesignCategory.Other, Families = "Y" } },
            }.Normalize();
            // Null and duplicate rules give way to one per category in Categories order; of the
            // two Other rules the later one, Y, stands, and the null connection list is rebuilt
            // the same way.
            Assert.True(p.Sections.Select(x => x.Category).SequenceEqual(TowerDesignParams.Categories));
            Assert.True(p.Connections.Select(x => x.Category).SequenceEqual(TowerDesignParams.Categories));
            Assert.Equal("Y", p.Section(TowerDesignCategory.Other).Families);
            // Out-of-range limits come back as: target 3 to 0.95, 15 loops to 10, NaN compression
            // slenderness to 200, -1 tension slenderness to 300, zero density to the default.
            Assert.Equal((0.95, 10, 200.0, 300.0, TowerDesignParams.DefaultSteelDensity), (p.TargetRatio, p.MaxLoops, p.SlenderCompression, p.SlenderTension, p.SteelDensityFallback));
            // Zero loops becomes one.
            Assert.Equal(1, new TowerDesignParams { MaxLoops = 0 }.Normalize().MaxLoops);

            // Saved to XML and read back, the user's rule and connection stand, not the defaults.
            p.PipeLegs(true);
            p.Connection(TowerDesignCategory.Legs).Holes = 4;
            var xml = new System.Xml.Serialization.XmlSerializer(typeof(TowerDesignParams));
            var text = new System.IO.StringWriter();
            xml.Serialize(text, p);
            // Normalize after XmlSerializer is expected to keep the saved PIPE families and 4
            // holes for Legs.
            var back = ((TowerDesignParams)xml.Deserialize(new System.IO.StringReader(text.ToString()))).Normalize();
            Assert.Equal(("PIPE", 4), (back.Section(TowerDesignCategory.Legs).Families, back.Connection(TowerDesignCategory.Legs).Holes));
        }

        [Fact]
        public void Optimize_FrozenGroupsLeftOut_ThicknessLimitAndPinnedLibraryListHonoured()
        {
            TowerGeometry g = WriteTower(api);
            foreach (string s in MoreAngles) api.ImportSectionFromLibrary("AISC14M", s);
            WriteLoads(api, g, "T1", "TW_");
            Assert.True(TowerDesign.Run(api, "T1", true).Ran);
            var p = new TowerDesignParams().Normalize();
            // Bracing is frozen, legs need at least 9 mm thickness, and group T1-HORIZ-S2 is
            // pinned to library list 2.
            p.Section(TowerDesignCategory.Bracing).Optimize = false;
            p.Section(TowerDesignCategory.Legs).MinThicknessMm = 9;
            p.LibraryLists = new Dictionary<string, string> { { "T1-HORIZ-S2", "2" } };

            TowerOptimizeOutcome o = TowerDesign.Optimize(api, "T1", p, false);
            // Frozen bracing leaves out the T1-DIAG groups.
            Assert.DoesNotContain(o.Rows, r => r.Group.StartsWith("T1-DIAG"));
            // The 9 mm limit is checked as a flange thickness of at least 0.009 m.
            Assert.All(o.Rows.Where(r => r.Group.StartsWith("T1-LEG")), r => Assert.True(api.Model.Sections[r.NewSection - 1].Tf >= 0.009));
            // The pinned group is expected to end on section 2.
            Assert.All(o.Rows.Where(r => r.Group == "T1-HORIZ-S2"), r => Assert.Equal(2, r.NewSection));

            foreach (TowerSectionRule rule in p.Sections) rule.Optimize = false;
            // With every category frozen, no frames are left to optimise.
            Assert.Equal("No frames match the filter.", TowerDesign.Optimize(api, "T1", p, false).Message);
        }
    }

    /// <summary>A host of an older version: the base API and the tags only, answered by a stand-in.</summary>
    internal class OldHost : IAMSApi, IAMSTagsApi
    {
        /// <summary>
        /// The wrapped TestHost; tests reach it as H to read its messages and undo steps.
        /// </summary>
        internal readonly TestHost H = new TestHost();
        /// <summary>
        /// Implements only IAMSApi and IAMSTagsApi, so any check for the design, analysis or other
        /// surfaces on this object fails, while each call is passed on to H.
        /// </summary>
        public Version ApiVersionInfo => H.ApiVersionInfo;
        public AmsLanguage CurrentLanguage => H.CurrentLanguage;
        /// <summary>
        /// Handlers are added to and removed from H's event, so language changes raised by H reach
        /// them.
        /// </summary>
        public event EventHandler<LanguageChangedEventArgs> LanguageChanged { add { H.LanguageChanged += value; } remove { H.LanguageChanged -= value; } }
        public void Log(string message, LogLevel level) => H.Log(message, level);
        public void ShowMessage(string message, string title, MessageBoxIcon icon) => H.ShowMessage(message, title, icon);
        public bool ShowConfirm(string message, string title) => H.ShowConfirm(message, title);
        public IProgressScope BeginProgressScope(string title, bool cancellable) => H.BeginProgressScope(title, cancellable);
        public void RefreshView() => H.RefreshView();
        public int JointCount => H.JointCount;
        public int FrameCount => H.FrameCount;
        public int AddJoint(double x, double y, double z, double tolerance, bool merge) => H.AddJoint(x, y, z, tolerance, merge);
        public int FindJoint(double x, double y, double z, double tolerance) => H.FindJoint(x, y, z, tolerance);
        public bool TryGetJointData(int joint, out JointData data) => H.TryGetJointData(joint, out data);
        public bool TryGetFrameData(int frame, out FrameData data) => H.TryGetFrameData(frame, out data);
        public IReadOnlyList<JointData> GetJointList() => H.GetJointList();
        public IReadOnlyList<FrameData> GetFrameList() => H.GetFrameList();
        public BatchResult AddFrames(IList<FrameRequest> requests, CancellationToken token, IProgress<int> progress) => H.AddFrames(requests, token, progress);
        public void SetFrameSection(int frame, int section) => H.SetFrameSection(frame, section);
        public void SetSupport(int joint, SupportType type) => H.SetSupport(joint, type);
        public IReadOnlyList<SectionInfo> GetSectionList() => H.GetSectionList();
        public bool SectionExists(int number) => H.SectionExists(number);
        public void CleanModel() => H.CleanModel();
        public IAMSTransaction BeginTransaction(string name) => H.BeginTransaction(name);
        public string GetTag(TaggedElementKind kind, int index, string key) => H.GetTag(kind, index, key);
        public void SetTag(TaggedElementKind kind, int index, string key, string value) => H.SetTag(kind, index, key, value);
        public void RemoveTag(TaggedElementKind kind, int index, string key) => H.RemoveTag(kind, index, key);
        public IReadOnlyList<int> FindByTag(TaggedElementKind kind, string key, string value) => H.FindByTag(kind, key, value);
    }

    /// <summary>An older host with the first steel design surface (whole-model optimisation) and the analysis.</summary>
    internal sealed class OldDesignHost : OldHost, IAMSSteelDesignApi, IAMSAnalysisApi
    {
        /// <summary>
        /// Adds IAMSSteelDesignApi and IAMSAnalysisApi but not IAMSSteelDesignApi2, so only the
        /// whole-model OptimizeSections exists; the older-host test expects Filtered false for this
        /// reason.
        /// </summary>
        public bool IsDesignCurrent => H.IsDesignCurrent;
        public SteelDesignRunInfo RunSteelDesign() => H.RunSteelDesign();
        public bool GetMemberDesignResult(int frame, ref SteelMemberDesignInfo info) => H.GetMemberDesignResult(frame, ref info);
        public SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply) => H.OptimizeSections(options, apply);
        public bool IsAnalysisCurrent => H.IsAnalysisCurrent;
        public AnalysisRunResult RunAnalysis(object options, CancellationToken token) => H.RunAnalysis(options, token);
    }
}
