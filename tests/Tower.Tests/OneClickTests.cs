/*
 * Drives One Click end to end on an in-memory host, through the Tower form and the design dialog,
 * and checks the rules the run rests on by calling them directly. The rules are planning, library
 * windows, weight, flips, choice of the best pass and classification. The form's dialogs and
 * confirmations are static hooks on TowerForm. So every hook a test sets must be cleared in
 * Dispose, or a lambda holding one test's fields would answer in the next test. The helpers only
 * install hooks; a test calls them before it presses One Click, Loads or Design. Report files go
 * to a folder unique to the test, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>One Click from the Tower form and the design dialog's One Click tab, the calculation report, and the rules the run rests on.</summary>
    public class OneClickTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own host and
        /// model.
        /// </summary>
        private readonly TestHost api = new TestHost();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so runs never share a report folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "oneclick-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Stays null until a test opens the form; OneClick reuses it, so repeated presses act on
        /// the same form and model.
        /// </summary>
        private TowerForm form;
        /// <summary>
        /// Set only when the loads dialog hook is reached, so a null here proves the chain stopped
        /// before loads.
        /// </summary>
        private TowerLoadsDialogData loads;

        public OneClickTests()
        {
            // Both confirmations answer yes, so generating and tagging go ahead without a modal
            // box; ForcesHook answers false.
            TowerForm.ConfirmHook = d => true;
            TowerForm.TagConfirmHook = d => true;
            TowerForm.ForcesHook = r => false;
            // Created up front, because a report's save dialog is given a path inside this folder.
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Every static hook is reset, including those the helpers set, so nothing captured by
            // this test outlives it.
            TowerForm.ConfirmHook = null; TowerForm.TagConfirmHook = null; TowerForm.ForcesHook = null;
            TowerForm.LoadsDialogHook = null; TowerForm.DesignDialogHook = null; TowerForm.OneClickConfirmHook = null;
            // The form is disposed before the folder is deleted.
            if (form != null) form.Dispose();
            // The recursive delete also removes the report files the tests wrote.
            Directory.Delete(folder, true);
        }

        /// <summary>The loads dialog: previews what it was opened with and says OK (or Cancel).</summary>
        private void LoadsDialog(bool ok = true) => TowerForm.LoadsDialogHook = d =>
        {
            // Keeps the dialog data so a test can assert on what the form passed in, such as the
            // wind and ice code.
            loads = d;
            // Builds Previewed from the dialog's own geometry, input, group prefix and width, so
            // an OK hands a built load set back to the form.
            d.Previewed = TowerLoads.Build(d.Geometry, d.Input, d.GroupPrefix, d.Width);
            // With false the dialog is cancelled, and One Click then stops with One_StopLoads.
            return ok;
        };

        /// <summary>The design dialog, shown non-modally for the action to work it, then closed.</summary>
        private void DesignDialog(Action<TowerDesignForm> act) => TowerForm.DesignDialogHook = s =>
        {
            // The using disposes the dialog even when an assertion inside the action throws.
            using (var dlg = new TowerDesignForm(s))
            {
                // Show rather than ShowDialog, so the hook keeps control and the action can work
                // the dialog's controls.
                dlg.Show();
                // Pumps pending messages so the dialog's load and show handlers have run before
                // the action touches controls.
                Application.DoEvents();
                act(dlg);
                dlg.Close();
            }
        };

        /// <summary>The One Click button on the Tower form, confirmed with the answer given.</summary>
        private void OneClick(bool yes = true)
        {
            // The form opens only on the first press; later presses keep the model the earlier
            // ones built.
            form = form ?? Open(api);
            // The confirmation answer is set again on every press, so each call decides for
            // itself.
            TowerForm.OneClickConfirmHook = () => yes;
            Run(form, "OnOneClick");
        }

        /// <summary>
        /// The form writes One Click's stop message or the summary of its final design to this
        /// label.
        /// </summary>
        private string Status => Get<Label>(form, "lblStatus").Text;

        /// <summary>
        /// The One Click tab's text box holds the plan after Preview and the result after Run.
        /// </summary>
        private static string One(TowerDesignForm dlg) => Get<TextBox>(dlg, "txtOne").Text;

        /// <summary>The One Click tab's Preview (its plan text to the check), then Run answered Yes; returns the confirmation's text.</summary>
        private static string PreviewAndRun(TowerDesignForm dlg, Action<string> plan = null)
        {
            Get<TabControl>(dlg, "tabsRef").SelectedTab = Get<TabPage>(dlg, "tabOne");
            // The Preview button is looked up by its localised caption inside this tab, because
            // other tabs also carry a Preview button.
            All(Get<TabPage>(dlg, "tabOne")).OfType<Button>().First(b => b.Text == Strings.Get("Loads_Preview")).PerformClick();
            // Run is enabled only when the plan allows a run; if not, the assertion message is the
            // tab's text, which says why.
            Assert.True(Get<Button>(dlg, "btnOneRun").Enabled, One(dlg));
            // The plan is checked here, before Run replaces the tab's text with the result.
            plan?.Invoke(One(dlg));
            var texts = new List<string>();
            // Clicks Run and answers the message box it opens with Yes, collecting the box's text;
            // Single then requires exactly one box.
            Modal.Answer(() => Get<Button>(dlg, "btnOneRun").PerformClick(), Modal.Box(texts, DialogResult.Yes));
            return texts.Single();
        }

        /// <summary>A report button, its save dialog answered by typing the path; returns the file's text.</summary>
        private string Report(TowerDesignForm dlg, string button, string file)
        {
            string path = Path.Combine(folder, file);
            // Answers the first modal form that is not a message box, which is the save dialog.
            // Its editable drop-down is the file-name box, and accepting saves to the typed full
            // path.
            Modal.Answer(() => Get<Button>(dlg, button).PerformClick(), (f => f.GetType().Name != "MessageBoxForm", f =>
            {
                f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                f.AcceptButton.PerformClick();
            }));
            // Reads back the file the report button wrote.
            return File.ReadAllText(path);
        }

        [Fact]
        public void OneClick_AsksFirst_GeneratesAndLoadsWithSp20WindAndIce_StopsWithTheStepsMessage()
        {
            // Stays false unless the design dialog hook fires, which the declined-generation case
            // must not allow.
            bool designed = false;
            TowerForm.DesignDialogHook = s => designed = true;
            LoadsDialog(ok: false);
            // When One Click itself is declined, nothing is generated and the loads dialog never
            // opens.
            OneClick(yes: false);
            Assert.True(api.FrameCount == 0 && loads == null);

            // Confirmed, the run generates the tower and opens loads with SP20 wind and ice on;
            // the cancelled loads dialog then stops it with One_StopLoads.
            OneClick();
            Assert.True(api.FrameCount > 0);
            Assert.Equal((true, "SP20"), (loads.Input.WindIce.Enabled, loads.Input.WindIce.Code));
            Assert.Equal(Strings.Get("One_StopLoads"), Status);

            // The preview of the tower to write is declined: nothing is generated, so the chain stops there.
            loads = null;
            // Declines the preview of the tower to write, so generation is the first step that
            // fails.
            TowerForm.ConfirmHook = d => false;
            OneClick();
            Assert.Equal(Strings.Get("One_StopGenerate"), Status);
            // Neither the loads dialog nor the design dialog was reached.
            Assert.True(loads == null && !designed);
        }

        [Fact]
        public void OneClick_DesignDialogOnItsOneClickTab_CodeAndLibrary_PreviewThenRunPassByPass()
        {
            // This time the loads dialog answers OK, so the chain goes on to the design dialog.
            LoadsDialog();
            TowerDesignSession session = null;
            DesignDialog(dlg =>
            {
                // The session is read from the dialog's field so its results can be checked after
                // the dialog closes.
                session = Get<TowerDesignSession>(dlg, "session");
                // A dialog opened by One Click starts on its One Click tab.
                Assert.Same(Get<TabPage>(dlg, "tabOne"), Get<TabControl>(dlg, "tabsRef").SelectedTab);
                Get<ComboBox>(dlg, "cmbCode").SelectedItem = TowerDesignCode.Aisc;
                Get<ComboBox>(dlg, "cmbLib").SelectedItem = "AISC14M";
                Get<ComboBox>(dlg, "cmbLibType").SelectedItem = "Angle";
                // Six library sections per group; the assertions below expect exactly six chosen
                // for every group.
                Get<NumericUpDown>(dlg, "numLibMax").Value = 6;
                // The confirmation box and the plan header carry the same count, 3.
                Assert.Equal(Strings.Format("One_Confirm", 3), PreviewAndRun(dlg, plan =>
                {
                    Assert.Contains(Strings.Format("One_PlanHeader", api.FrameCount, 3), plan);
                    // The plan announces a switch from SP16 to AISC and lists the codes the host
                    // offers.
                    Assert.Contains(Strings.Format("One_CodeChange", TowerDesignCode.Aisc, TowerDesignCode.Sp16, TowerDesignCode.Aisc, "SP16.13330, AISC360-16"), plan);
                    Assert.Contains(Strings.Format("One_LibToImport", session.LastOnePlan.Library.ToImport), plan);
                }));
                // After Run the tab shows the same text the form builds from the session's last
                // result.
                Assert.Equal(TowerForm.OneClickText(session.LastOneClick), One(dlg));
                // A finished run disables Run and enables both report buttons.
                Assert.True(!Get<Button>(dlg, "btnOneRun").Enabled && Get<Button>(dlg, "btnRepAr").Enabled && Get<Button>(dlg, "btnRepRu").Enabled);
            });
            // The press generates the tower, builds loads through the hook, then opens the design
            // dialog, whose action runs the One Click tab.
            OneClick();

            TowerOneClickResult r = session.LastOneClick;
            // Every group chose among the six library angles around its largest area, imported in one step, then the passes.
            TowerLibraryPlan lib = r.Library;
            // ToImport equal to ImportCalls means each planned section was imported once; six
            // chosen and six indices match the limit of six per group.
            Assert.True(lib.Imported && lib.ToImport == lib.ImportCalls && lib.Groups.All(g => g.Chosen.Count == 6 && g.Indices.Count == 6));
            // Each stage is one undo step: the tower, the loads, the library import as one
            // transaction, then one optimise step.
            Assert.Equal(new[] { Strings.Get("Undo_Name"), "Tower loads", TowerSectionLibrary.TransactionName, "Optimise sections" }, api.UndoSteps);
            var sets = lib.Groups.ToDictionary(g => g.Group, g => g.Indices);
            // Frames are 1-based, hence f - 1; each tower frame's section must be in the list of
            // the group named by its AMS.Group tag.
            Assert.All(TowerAms215.FindPrevious(api, "Tower"), f => Assert.Contains(api.Model.Frames[f - 1].Section, sets[api.GetTag(TaggedElementKind.Frame, f, "AMS.Group")]));
            // The loop converged in two steps, yet the run ends as StableFailed, which the result
            // text reports.
            Assert.Equal(("StableFailed", "Converged", 2), (r.End, r.Loop.End, r.Loop.Steps.Count));
            // The design ran with AISC, and the host's code is back at SP16 afterwards.
            Assert.Equal((TowerDesignCode.Aisc, TowerDesignCode.Sp16), (r.CodeUsed, api.DesignCodeId));
            // The weight is Σ A·L·ρ over the tower's members as they stand, with L between the ends' offsets.
            Func<int, int, double> at = (joint, k) => new[] { api.Model.Joints[joint - 1].X, api.Model.Joints[joint - 1].Y, api.Model.Joints[joint - 1].Z }[k];
            double kg = api.Model.Frames.Sum(f => AMSAPI.Properties(api.Model.Sections[f.Section - 1]).Area * 7850
                * Math.Sqrt(Enumerable.Range(0, 3).Sum(k => Math.Pow(at(f.J, k) + f.Offsets[k + 3] - at(f.I, k) - f.Offsets[k], 2))));
            // The run's total must match this independent sum to six decimals.
            Assert.Equal(kg, r.Weight.TotalKg, 6);
            // Splitting on NewLine lets whole lines be compared rather than substrings.
            string[] text = TowerForm.OneClickText(r).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // One_Weight shows kilograms to one decimal and tonnes to three: 1234.56 kg becomes
            // "1234.6" and "1.235".
            Assert.Contains(Strings.Format("One_Weight", kg.ToString("0.0"), (kg / 1000).ToString("0.000"), api.FrameCount), text);
            Assert.Contains(Strings.Get("One_EndStableFailed"), text);
            // The last line of the text reports the restored code.
            Assert.Equal(Strings.Format("One_CodeRestored", TowerDesignCode.Sp16), text.Last());
            // The status label shows only the first line of the last design's summary.
            Assert.Equal(TowerForm.DesignSummary(r.Loop.Last).Split('\n')[0], Status);
        }

        [Fact]
        public void Reports_ArabicAndRussian_AfterOneClick_LoadsForcesClausesUnverifiedAndCables()
        {
            form = Open(api);
            // The preset is selected by its index in TowerPresets.Ids, not by caption.
            Get<ComboBox>(form, "cmbPreset").SelectedIndex = Array.IndexOf(TowerPresets.Ids, "Example30m3Leg");
            Call(form, "OnLoadPreset", null, EventArgs.Empty);
            Run(form, "GenerateAsync");
            // Three guys at the top, as the mast dialog writes them, with their breaking strength and safety factor.
            Assert.True(TowerMast.Write(api, TowerMast.Plan(api, "Tower", new TowerMastParams { Heights = new[] { 30.0 }, Radius = 20, PretensionKN = 10, Section = "Rope" })).Written);
            // Records the cable design values so the cable check below has rows and statuses to
            // report.
            TowerMastCables.SetDesign(api, "Tower", 60, 2.5);
            // This hook adds an equipment load at the top and turns on SP20 wind and ice before
            // building the preview.
            TowerForm.LoadsDialogHook = d =>
            {
                d.Input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 2 });
                d.Input.WindIce.Enabled = true; d.Input.WindIce.Code = "SP20";
                d.Previewed = TowerLoads.Build(d.Geometry, d.Input, d.GroupPrefix, d.Width);
                return true;
            };
            // Loads are run straight from the form here, not through One Click.
            form.OnLoads();
            // The expected cable summary is built from this check, including its When time to the
            // minute.
            TowerCableCheckResult cables = TowerMastCables.Check(api, "Tower", new TowerCableCheckInput());
            var html = new Dictionary<AmsLanguage, string>();
            TowerDesignSession session = null;
            DesignDialog(dlg =>
            {
                session = Get<TowerDesignSession>(dlg, "session");
                // Runs One Click from the tab first, so both reports describe the optimised
                // design.
                PreviewAndRun(dlg);
                html[AmsLanguage.Arabic] = Report(dlg, "btnRepAr", "tower_report_ar.html");
                html[AmsLanguage.Russian] = Report(dlg, "btnRepRu", "tower_report_ru.html");
            });
            // Opens the design dialog directly, whose action runs One Click and saves both
            // reports.
            form.OnDesign();

            // The report rows come from the final step of the design loop.
            TowerDesignReport rep = session.LastOneClick.Loop.Last;
            TowerLoadPlan plan = session.LoadPlan;
            // The English resource keys are collected to prove that no raw key reaches either
            // report.
            var keys = Strings.GetAll(AmsLanguage.EnUs).Keys;
            foreach (var kv in html)
            {
                // Gives the HTML-encoded translation of a key in the language of the report being
                // checked.
                Func<string, string> t = k => WebUtility.HtmlEncode(Strings.GetFor(kv.Key, k));
                string h = kv.Value;
                // Arabic is marked right-to-left and Russian left-to-right; the document starts
                // with the doctype and a bare newline.
                Assert.StartsWith("<!DOCTYPE html>\n<html lang=\"" + TowerReport.LangCode(kv.Key) + "\" dir=\"" + (kv.Key == AmsLanguage.Arabic ? "rtl" : "ltr"), h);
                Assert.Contains("<h2>1. " + t("Rep_Loads") + "</h2>", h);
                // Every load case and combination appears under the plan's prefix.
                Assert.All(plan.Cases, c => Assert.Contains("<td>" + plan.Prefix + c.Key + "</td>", h));
                Assert.All(plan.Combos, c => Assert.Contains("<td>" + plan.Prefix + c.Name + "</td>", h));
                // The SP20 unverified note is a list item with class uv.
                Assert.Contains("<li class=\"uv\">" + t("Wi_Sp20Unverified") + "</li>", h);
                // Axial forces use the invariant culture with up to two decimals, so the Russian
                // report shows 12.3456 as "12.35" with a point, and 5 as "5".
                Assert.All(rep.Rows, r => Assert.Contains("<td class=\"num\">" + r.AxialKN.ToString("0.##", CultureInfo.InvariantCulture) + "</td>", h));
                Assert.All(rep.Rows.Select(r => r.Clause).Distinct(), c => Assert.Contains("<td class=\"num\">" + c + "</td>", h));
                Assert.Contains("<th>" + t("Rep_ColClauseSp") + "</th>", h);
                Assert.Contains("<li>" + t("Rep_UvWindIce") + "</li>", h);
                // The cable summary uses the report language's template, filled with
                // invariant-culture numbers.
                Assert.Contains("<p>" + WebUtility.HtmlEncode(string.Format(CultureInfo.InvariantCulture, Strings.GetFor(kv.Key, "Rep_CablesSummary"), cables.Rows.Count, cables.Count("Ok"),
                    cables.Count("Overstressed"), cables.Count("Slack"), cables.Count("NotChecked"), cables.MaxRatio.ToString("0.000", CultureInfo.InvariantCulture), cables.When.ToString("yyyy-MM-dd HH:mm"))) + "</p>", h);
                // Every cable row's status appears translated.
                Assert.All(cables.Rows, c => Assert.Contains("<td>" + t(TowerMastCables.StatusKey(c.Status)) + "</td>", h));
                // Replaces tags with spaces and decodes entities, leaving only the visible words.
                string words = WebUtility.HtmlDecode(Regex.Replace(h, "<[^>]*>", " "));
                // A key counts only as a whole word: the lookarounds reject a neighbouring letter,
                // digit, underscore or dot, so keys inside dotted tag names do not count.
                Assert.DoesNotContain(keys, k => Regex.IsMatch(words, @"(?<![\w.])" + k + @"(?![\w.])"));
                // The unverified note's key fragment must not leak into the text on its own
                // either.
                Assert.DoesNotContain("Sp20Unverified", words);
            }
            // The Russian file starts with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(folder, "tower_report_ru.html")).Take(3));
        }

        // ----- rules -----

        /// <summary>A host with the steel design but no analysis.</summary>
        private sealed class NoAnalysisHost : OldHost, IAMSSteelDesignApi
        {
            /// <summary>
            /// Every steel design member forwards to H, so designs run on H's model; OldHost
            /// supplies the rest of the host.
            /// </summary>
            public bool IsDesignCurrent => H.IsDesignCurrent;
            public SteelDesignRunInfo RunSteelDesign() => H.RunSteelDesign();
            public bool GetMemberDesignResult(int frame, ref SteelMemberDesignInfo info) => H.GetMemberDesignResult(frame, ref info);
            public SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply) => H.OptimizeSections(options, apply);
        }

        [Fact]
        public void Plan_UnavailableNoAnalysisNoTower_LeaveRunOff_LibraryProblemsAreReported()
        {
            // A host without the design interface is unavailable both to the plan and to the run.
            var old = new OldHost();
            Assert.True(TowerOneClick.Plan(old, "T1", null, TowerDesignCode.Sp16).Unavailable);
            Assert.Equal("Unavailable", TowerOneClick.Run(old, "T1", null, TowerDesignCode.Sp16).End);
            var bare = new NoAnalysisHost();
            // The tower is written into the inner host H, so only the missing analysis can stop
            // the plan.
            DesignTests.WriteTower(bare.H);
            // api has no tower yet, so its tab reports One_EndNoTower; bare has a tower but no
            // analysis, so it reports One_EndNoAnalysis.
            foreach (var (host, key) in new (IAMSApi, string)[] { (api, "One_EndNoTower"), (bare, "One_EndNoAnalysis") })
            {
                // StartOneClick opens the dialog ready for One Click without the Tower form.
                var session = new TowerDesignSession { Api = host, TowerId = "T1", Params = new TowerDesignParams().Normalize(), DesignAvailable = true, StartOneClick = true };
                using (var dlg = new TowerDesignForm(session))
                {
                    dlg.Show();
                    All(Get<TabPage>(dlg, "tabOne")).OfType<Button>().First(b => b.Text == Strings.Get("Loads_Preview")).PerformClick();
                    Assert.Equal(Strings.Get(key), One(dlg));
                    // Either problem leaves Run disabled after Preview.
                    Assert.False(Get<Button>(dlg, "btnOneRun").Enabled);
                }
            }
            // Run itself also ends with NoAnalysis on this host.
            Assert.Equal("NoAnalysis", TowerOneClick.Run(bare, "T1", null, TowerDesignCode.Sp16).End);

            // The tower is written into api only now, after the no-tower case above.
            DesignTests.WriteTower(api);
            var p = new TowerDesignParams { LibraryName = "NOPE" }.Normalize();
            // An unknown library name gives One_LibNotFound with the name as typed.
            Assert.Equal(Strings.Format("One_LibNotFound", "NOPE"), TowerForm.LibraryText(TowerSectionLibrary.Plan(api, "T1", p), false));
            // The bare host has no library interface, which gives a different message from an
            // unknown name.
            Assert.Equal(Strings.Get("One_LibApiMissing"), TowerForm.LibraryText(TowerSectionLibrary.Plan(bare, "T1", p), false));
            // Bracing no thinner than 30 mm: the library has no such angle.
            p.LibraryName = "AISC14M";
            p.Section(TowerDesignCategory.Bracing).MinThicknessMm = 30;
            TowerLibraryPlan lp = TowerSectionLibrary.Plan(api, "T1", p);
            TowerLibGroupPlan diag = lp.Groups.First(g => g.Group == "T1-DIAG-S1");
            // No section meets the thickness, so nothing is eligible and the group carries the
            // empty-group problem.
            Assert.Equal(("One_LibGroupEmpty", 0), (diag.Problem, diag.Eligible));
            // The message names the group, the One_LibAll wording and how many sections were
            // listed.
            Assert.Contains(Strings.Format("One_LibGroupEmpty", "T1-DIAG-S1", Strings.Get("One_LibAll"), diag.Listed), TowerForm.LibraryText(lp, false));
            // The host refuses the material of a group's sections: the import is rolled back and no group gets a list.
            int sections = api.Model.Sections.Count;
            // Gives the first usable group a material index that the host refuses.
            lp.Groups.First(g => g.Usable).MaterialIndex = 9;
            // Apply reports failure.
            Assert.False(TowerSectionLibrary.Apply(api, lp));
            // The section count is unchanged and no group list exists, so the partial import was
            // undone.
            Assert.True(api.Model.Sections.Count == sections && TowerSectionLibrary.Lists(lp).Count == 0);
            // The last line of the text begins with the material message, which carries the plan's
            // ImportError.
            Assert.StartsWith(Strings.Format("One_LibMaterialNotFound", lp.ImportError), TowerForm.LibraryText(lp, true).Split('\n').Last());
        }

        [Fact]
        public void LibraryPlan_TheTypesWindowAroundEachGroupsLargestArea_RulesLeaveGroupsOut()
        {
            DesignTests.WriteTower(api);
            // Parameters that were never normalised and name no library give no plan at all.
            Assert.Null(TowerSectionLibrary.Plan(api, "T1", new TowerDesignParams()));
            // The name is given in lower case and still finds the library, since groups are
            // planned below.
            var p = new TowerDesignParams { LibraryName = "aisc14m", LibraryType = "Angle", LibraryMaxPerGroup = 4 }.Normalize();
            p.Section(TowerDesignCategory.Bracing).Optimize = false;
            // "-" as a category's library type leaves that category out of the plan.
            p.Section(TowerDesignCategory.Horizontals).LibraryType = "-";
            TowerLibraryPlan lp = TowerSectionLibrary.Plan(api, "T1", p);
            // Bracing is not optimised, horizontals and plan bracing have no library type: only the legs are planned.
            Assert.Equal(Enumerable.Range(1, 5).Select(n => "T1-LEG-S" + n), lp.Groups.Select(g => g.Group));
            // The legs are L102X102X9.5 (18.44 cm²); of the 21 angles by area, 11 are smaller, so the window of 4 starts two below it.
            string[] window = { "L89X89X9.5", "L76X76X12.7", "L102X102X9.5", "L127X127X9.5" };
            // Every leg group gets the same four-section window, in order of area.
            Assert.All(lp.Groups, g => Assert.Equal(window, g.Chosen.Select(c => c.Name)));
            // The group's current area is that of section 1, the legs' section.
            Assert.Equal(AMSAPI.Properties(api.Model.Sections[0]).Area, lp.Groups[0].CurrentArea);
            // Four sections to import, with material 1, Steel S355, for the first group.
            Assert.Equal((4, 1, "Steel S355"), (lp.ToImport, lp.Groups[0].MaterialIndex, lp.Groups[0].MaterialName));

            Assert.True(TowerSectionLibrary.Apply(api, lp));
            Assert.Equal((4, 1), (lp.ImportCalls, lp.Existing));
            Assert.Equal(TowerSectionLibrary.TransactionName, api.UndoSteps.Last());
            // The expected list is the window's 1-based section indices, comma-joined in window
            // order.
            string list = string.Join(",", window.Select(n => api.Model.Sections.FindIndex(x => x.Name == n) + 1));
            // Exactly the planned groups map to that list; no other group gets it.
            Assert.Equal(lp.Groups.Select(g => g.Group), TowerSectionLibrary.Lists(lp).Where(kv => kv.Value == list).Select(kv => kv.Key));
        }

        [Fact]
        public void Weight_IsTheSumOfAreaTimesLengthTimesDensity_FallbackDensity_MissingSectionWithholdsTheTotal()
        {
            // a to b runs 3 by 4 in plan, a 5 m member; b to c rises 3 m.
            int a = api.AddJoint(0, 0, 0, 0.001, false), b = api.AddJoint(3, 4, 0, 0.001, false), c = api.AddJoint(3, 4, 3, 0.001, false);
            // Frame 1 uses section 1 and frame 2 section 3, the two angles below.
            api.AddFrames(new[] { new FrameRequest { JointI = a, JointJ = b, Section = 1 }, new FrameRequest { JointI = b, JointJ = c, Section = 3 } }, System.Threading.CancellationToken.None, null);
            // L102X102X9.5: 9.52 × (2 × 101.6 − 9.52) = 1843.8336 mm² over 5 m; L51X51X4.8: 4.76 × (2 × 50.8 − 4.76) = 460.9584 mm² over 3 m.
            double volume = 1843.8336e-6 * 5 + 460.9584e-6 * 3;
            // The map is frame to section; the fallback density 1000 goes unused because the
            // material has its own density, so FallbackDensity is 0.
            TowerWeightResult w = TowerWeight.Of(api, new Dictionary<int, int> { { 1, 1 }, { 2, 3 } }, 1000);
            Assert.Equal((true, 2, 0, Math.Round(volume * 7850, 6)), (w.Complete, w.Members, w.FallbackDensity, Math.Round(w.TotalKg, 6)));
            // Tonnes come out as the volume times 7.85, the same figure divided by 1000.
            Assert.Equal(Strings.Format("One_Weight", (volume * 7850).ToString("0.0"), (volume * 7.85).ToString("0.000"), 2), TowerForm.WeightText(w));

            // Zeroing the material's density makes both members fall back to the density passed
            // in.
            api.Model.Materials[0].Density = 0;
            w = TowerWeight.Of(api, new Dictionary<int, int> { { 1, 1 }, { 2, 3 } }, 8000);
            Assert.Equal(volume * 8000, w.TotalKg, 9);
            // FallbackDensity counts the members that used it: both of them.
            Assert.Equal(2, w.FallbackDensity);
            Assert.EndsWith(Strings.Format("One_WeightFallback", 2), TowerForm.WeightText(w));

            // Section 99 does not exist, so one member has no area and the total is withheld as
            // NaN rather than undercounted.
            w = TowerWeight.Of(api, new Dictionary<int, int> { { 1, 1 }, { 2, 99 } }, 7850);
            Assert.True(double.IsNaN(w.TotalKg) && w.MissingArea == 1);
            // The text reports 1 member without an area out of 2.
            Assert.Equal(Strings.Format("One_WeightIncomplete", 1, 2), TowerForm.WeightText(w));
            // A host without the weight interface gives its own message instead of a number.
            Assert.Equal(Strings.Get("One_WeightNoApi"), TowerForm.WeightText(TowerWeight.Of(new OldHost(), new Dictionary<int, int> { { 1, 1 } }, 7850)));
        }

        /// <summary>A pass: its failures, ratio, weight and the sections of frames 1, 2, ...</summary>
        private static TowerPassSnapshot Pass(int n, int failed, double ratio, double kg, params int[] sections)
        {
            var s = new TowerPassSnapshot { Pass = n, Failed = failed, MaxRatio = ratio, WeightKg = kg };
            // Sections are keyed by 1-based frame number, so sections[0] belongs to frame 1.
            for (int f = 0; f < sections.Length; f++) s.Sections[f + 1] = sections[f];
            return s;
        }

        [Fact]
        public void Flips_PlannedSectionsAnEarlierPassHad_Best_LightestFeasibleElseLowestRatio()
        {
            // Passes 1 and 3 have no failures; pass 2 is lighter but fails once.
            var history = new List<TowerPassSnapshot> { Pass(1, 0, 0.9, 100, 12, 5, 7, 4), Pass(2, 1, 1.1, 90, 15, 5, 7, 4), Pass(3, 0, 0.95, 95, 12, 6, 8, 3) };
            var pre = new TowerOptimizeOutcome();
            // OldSection is the current pass's section (pass 3), or 0 when that pass has no
            // section for the frame.
            foreach (var (frame, to, change, outside) in new[] { (1, 15, true, false), (2, 5, true, false), (3, 9, true, false), (4, 4, true, true), (5, 1, false, false) })
                pre.Rows.Add(new TowerOptimizeRow { Frame = frame, OldSection = history[2].Sections.TryGetValue(frame, out int old) ? old : 0, NewSection = to, WillChange = change, Outside = outside });
            // Frame 1 goes back to pass 2's section, frame 2 to the section passes 1 and 2 had (the earlier counts);
            // frame 3's is new, frame 4 is outside the tower and frame 5 does not change.
            Assert.Equal(new[] { (1, 12, 15, 2), (2, 6, 5, 1) }, TowerOneClick.Flips(history, pre).Select(f => (f.Frame, f.From, f.To, f.SeenPass)));
            // Only the current pass had the section: no flip.
            Assert.Empty(TowerOneClick.Flips(history.Take(1).ToList(), pre));

            // Feasible before lighter; weights within 1e-9 tie and go to the higher ratio; infeasible passes by the lower ratio
            // (none counts as the highest); a missing weight goes to the ratio; ties keep the earlier pass.
            Assert.Equal(3, TowerOneClick.Best(history).Pass);
            // The three weights count as tied here; passes 2 and 3 share the higher ratio 0.95,
            // and the earlier, pass 2, is kept.
            Assert.Equal(2, TowerOneClick.Best(new List<TowerPassSnapshot> { Pass(1, 0, 0.9, 100), Pass(2, 0, 0.95, 100 + 1e-8), Pass(3, 0, 0.95, 100) }).Pass);
            // All passes fail; pass 1's NaN ratio counts as highest, and passes 2 and 3 tie at
            // 1.1, so pass 2 wins.
            Assert.Equal(2, TowerOneClick.Best(new List<TowerPassSnapshot> { Pass(1, 2, double.NaN, 80), Pass(2, 1, 1.1, 90), Pass(3, 3, 1.1, 70) }).Pass);
            // Pass 1's missing weight sends the choice to the ratio, and among feasible passes the
            // higher 0.9 beats 0.8.
            Assert.Equal(1, TowerOneClick.Best(new List<TowerPassSnapshot> { Pass(1, 0, 0.9, double.NaN), Pass(2, 0, 0.8, 50) }).Pass);
        }

        /// <summary>A host whose optimiser moves every member to its section's partner (1 and 3, 2 and 4), so the second pass plans the first pass's sections back.</summary>
        private sealed class SwapHost : TestHost, IAMSSteelDesignApi2
        {
            SteelOptimizeInfo IAMSSteelDesignApi2.OptimizeSections(SteelOptimizeOptions options, bool apply, int[] frames)
            {
                // Gets the host's own plan without applying it, then rewrites each row.
                SteelOptimizeInfo info = OptimizeSections(options, false, frames);
                foreach (SteelOptimizeChangeInfo r in info.Rows)
                {
                    // Sections above 2 move down by two and the rest up by two: 1 goes to 3, 3 to
                    // 1, 2 to 4, 4 to 2.
                    r.NewSection = r.OldSection > 2 ? r.OldSection - 2 : r.OldSection + 2;
                    // Section indices are 1-based, hence - 1 when reading the name.
                    r.NewName = Model.Sections[r.NewSection - 1].Name;
                    r.WillChange = true;
                }
                // Every row now changes, so the change count is the row count.
                info.ChangeCount = info.Rows.Count;
                // Applies every row inside one transaction, so the optimisation is a single undo
                // step.
                if (apply)
                    using (IAMSTransaction tx = BeginTransaction("Optimise sections"))
                    {
                        foreach (SteelOptimizeChangeInfo r in info.Rows) SetFrameSection(r.FrameIndex, r.NewSection);
                        tx.Commit();
                        info.Applied = true;
                    }
                return info;
            }
        }

        [Fact]
        public void Oscillation_StopsAtTheRepeatedSet_PutsTheBestPassBackInOneStepAndDesignsIt()
        {
            var host = new SwapHost();
            TowerGeometry g = DesignTests.WriteTower(host);
            // Loads under the TW_ prefix, so the design has combinations to check.
            DesignTests.WriteLoads(host, g, "T1", "TW_");
            // Pass 1's design runs on these sections; the swap in pass 2 plans them back.
            int[] first = host.Model.Frames.Select(f => f.Section).ToArray();

            // Pass 1 swaps every section; pass 2 plans the set pass 1 had, so the loop stops after
            // two steps.
            TowerOneClickResult r = TowerOneClick.Run(host, "T1", new TowerDesignParams().Normalize(), TowerDesignCode.Sp16);
            Assert.Equal(("Oscillation", 2, 1, true), (r.End, r.Loop.Steps.Count, r.BestPass, r.BestRestored));
            // Every frame flips, listed from frame 1 up.
            Assert.Equal(Enumerable.Range(1, first.Length), r.Flipped.Select(f => f.Frame));
            // Each flip goes back to the frame's first section, last seen in pass 1.
            Assert.All(r.Flipped, f => Assert.Equal((first[f.Frame - 1], 1), (f.To, f.SeenPass)));
            // Restoring pass 1 leaves the model with its original sections.
            Assert.Equal(first, host.Model.Frames.Select(f => f.Section));
            // Only one optimisation was applied; the restore is its own single undo step.
            Assert.Equal(new[] { "Tower", "Tower loads", "Optimise sections", TowerOneClick.RestoreTransactionName }, host.UndoSteps);
            // The report the run ends with is the design of the sections put back: pass 1's.
            Assert.True(r.Loop.Last.Ran && host.IsDesignCurrent);
            // The run's max ratio is pass 1's, the design of the sections put back.
            Assert.Equal(r.Loop.Steps[0].MaxRatio, r.MaxRatio);
            string text = TowerForm.OneClickText(r);
            Assert.Contains(Strings.Format("One_FlipHeader", first.Length), text);
            // The text names pass 1 as the pass put back.
            Assert.Contains(Strings.Format("One_BestRestored", 1), text);
        }

        [Fact]
        public void Classify_CountsDesignedMembers_InsufficientByReason_SeesTheSpacingWrittenOnTheConnectionsTab()
        {
            DesignTests.WriteTower(api);
            // TagsAvailable lets the connections tab write tags to the frames.
            var session = new TowerDesignSession { Api = api, TowerId = "T1", Params = new TowerDesignParams().Normalize(), DesignAvailable = true, TagsAvailable = true };
            using (var dlg = new TowerDesignForm(session))
            {
                dlg.Show();
                var conn = Get<DataGridView>(dlg, "gConn");
                ((TabControl)conn.Parent.Parent.Parent).SelectedTab = (TabPage)conn.Parent.Parent;
                // Cell 8 holds the spacing in mm; the tag written below stores it as 0.4, in
                // metres.
                conn.Rows[0].Cells[8].Value = "400";   // legs: connectors every 400 mm
                // Captions repeat across tabs, so only the visible button, on the selected tab, is
                // taken.
                Button Named(string key) => All(dlg).OfType<Button>().First(x => x.Text == Strings.Get(key) && x.Visible);
                Named("Loads_Preview").PerformClick();
                Named("Des_ConnWrite").PerformClick();
            }
            // Takes the first tower frame tagged as a column, and below the first tagged as a
            // brace.
            int leg = TowerAms215.FindPrevious(api, "T1").First(f => api.GetTag(TaggedElementKind.Frame, f, "AMS.Role") == "column");
            int brace = TowerAms215.FindPrevious(api, "T1").First(f => api.GetTag(TaggedElementKind.Frame, f, "AMS.Role") == "brace");
            Assert.Equal("0.4", api.GetTag(TaggedElementKind.Frame, leg, TowerDesignRules.KAngleSpacing));

            var rep = new TowerDesignReport { MaxRatio = 1.2 };
            rep.Rows.Add(new TowerDesignRow { Frame = leg, Section = "2L76X76X6.4", Status = "InsufficientData" });
            // The brace's section and status differ only in case and a leading space, and it is
            // still treated as an insufficient 2L.
            rep.Rows.Add(new TowerDesignRow { Frame = brace, Section = " 2l76x76x6.4", Status = "insufficientdata", Ratio = 0.5 });
            rep.Rows.Add(new TowerDesignRow { Frame = 3, Status = "InsufficientData", Notes = "DRADEREX.Conn.Length is missing; N+M (SP16 9.2.2) not checked." });
            rep.Rows.Add(new TowerDesignRow { Frame = 4, Status = "InsufficientData", Notes = "no DRADEREX.Conn.Holes tag" });
            rep.Rows.Add(new TowerDesignRow { Frame = 5, Status = "Passed", Passed = true, Ratio = 0.7 });
            rep.Rows.Add(new TowerDesignRow { Frame = 6, Status = "Failed", Ratio = 1.2 });
            rep.Rows.Add(new TowerDesignRow { Frame = 7, Status = "NotDesigned", Ratio = 0.1 });
            // Failed and the entry already in Insufficient are replaced by Classify, not added to:
            // four insufficient rows give exactly four reasons.
            var into = new TowerOneClickResult { Failed = 9 };
            into.Insufficient.Add(new TowerInsufficient());
            TowerOneClick.Classify(api, rep, into);
            // The leg's spacing tag answers for its 2L section; the brace has none; the notes name the cause first.
            Assert.Equal(new[] { "Other", "Spacing2L", "NM", "Spacing2L" }, into.Insufficient.Select(i => i.Reason));
            // Only the passed and failed rows count as checked; insufficient and not-designed rows
            // do not, and Failed 9 is overwritten with 1.
            Assert.Equal((2, 1, 1, 1.2), (into.Checked, into.Passed, into.Failed, into.MaxRatio));
            Assert.Contains(Strings.Format("One_InsLine", leg, "", "2L76X76X6.4", Strings.Get("One_ReasonOther")), TowerForm.OneClickText(into));
        }
    }
}
