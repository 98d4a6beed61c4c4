/*
 * Checks two things about the Tower form and the dialogs it opens. First, a host language change
 * rebuilds the form in the new language and keeps the user's input, and a change asked for while a
 * write is running waits until the run ends. Second, in English, Arabic and Russian, no window
 * shows a text shaped like a raw resource key. Both tests set static hooks on TowerForm to answer
 * or open the dialogs. Each test resets those hooks and Strings.Language in finally, because the
 * statics outlive the test and would otherwise reach later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;
using Picker = DRADEREX.AddIns.Tower.Ui.SectionPickerForm;
using LibraryPicker = DRADEREX.AddIns.Shared.Sections.SectionPickerForm;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>The host's language switch on the Tower form, and the texts the form and its dialogs show in each language.</summary>
    public class LanguageTests
    {
        /// <summary>Every text a window shows: captions, tab pages, grid headers, cells and combo items, list items and tooltips.</summary>
        private static IEnumerable<string> Texts(Control root)
        {
            // Tooltips are not part of the control tree, so every ToolTip field on the root's
            // runtime type is read by reflection. A tip held anywhere else is not collected.
            var tips = root.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(ToolTip)).Select(f => (ToolTip)f.GetValue(root)).Where(t => t != null).ToList();
            // The root is walked along with its descendants, so a form's own caption is collected
            // too.
            foreach (Control c in new[] { root }.Concat(All(root)))
            {
                yield return c.Text;
                // Every tooltip is asked about every control. A control without a tip gives an
                // empty string, which the key pattern never matches.
                foreach (ToolTip t in tips) yield return t.GetToolTip(c);
                if (c is ComboBox cb) foreach (object i in cb.Items) yield return cb.GetItemText(i);
                if (c is ListBox lb) foreach (object i in lb.Items) yield return lb.GetItemText(i);
                if (c is ListView lv) foreach (ListViewItem i in lv.Items) yield return i.Text;
                // Only grids get past this line. A grid yields its column headers, column tips,
                // combo-column items, and then each cell's string value and tip. A cell value that
                // is not a string becomes null, which the caller skips.
                if (!(c is DataGridView g)) continue;
                foreach (DataGridViewColumn col in g.Columns)
                {
                    yield return col.HeaderText;
                    yield return col.ToolTipText;
                    if (col is DataGridViewComboBoxColumn cc) foreach (object i in cc.Items) yield return i.ToString();
                }
                foreach (DataGridViewRow r in g.Rows)
                    foreach (DataGridViewCell cell in r.Cells) { yield return cell.Value as string; yield return cell.ToolTipText; }
            }
        }

        [Fact]
        public void Switch_RebuildsTheFormKeepingInput_AndWaitsForARunningWrite()
        {
            var api = new TestHost();
            // The expected Generate caption comes from the string table for the given language, so
            // every assertion compares against the localized text rather than a literal.
            string Generate(AmsLanguage lang) => Strings.GetFor(lang, "Btn_Generate");
            // Everything after this point runs inside try, so the static hooks set below are
            // cleared even when an assertion fails.
            try
            {
                using var form = FormDriver.Open(api);
                string Shown() => Get<Button>(form, "btnGenerate").Text;
                // A grid cell and two check boxes are moved away from their defaults first, so a
                // rebuild that lost the input would show up.
                Get<DataGridView>(form, "gridMain").Rows[1].Cells["Height"].Value = "5.5";
                Get<CheckBox>(form, "chkClearModel").Checked = false;
                Get<CheckBox>(form, "chkNestOffsets").Checked = false;
                int preset = Get<ComboBox>(form, "cmbPreset").SelectedIndex;
                // A loose read of all the parameters, serialized to JSON, is the snapshot that
                // each switch must reproduce exactly.
                string entered = TowerFile.ToJson((TowerParameters)FormDriver.Call(form, "ReadParametersLoose"));
                // The second switch goes from one non-English language to a right-to-left one, so
                // mirroring must follow the new language and not carry over from the old one.
                foreach (AmsLanguage lang in new[] { AmsLanguage.RuRu, AmsLanguage.ArSa })
                {
                    api.SetLanguage(lang);
                    Assert.Equal(Generate(lang), Shown());
                    // Mirroring counts only when both RightToLeft and RightToLeftLayout are set,
                    // and the expected result is true for Arabic alone.
                    Assert.Equal(lang == AmsLanguage.ArSa, form.RightToLeft == RightToLeft.Yes && form.RightToLeftLayout);
                    Assert.Equal("5.5", Get<DataGridView>(form, "gridMain").Rows[1].Cells["Height"].Value);
                    Assert.Equal(entered, TowerFile.ToJson((TowerParameters)FormDriver.Call(form, "ReadParametersLoose")));
                    Assert.False(Get<CheckBox>(form, "chkClearModel").Checked || Get<CheckBox>(form, "chkNestOffsets").Checked);
                    Assert.Equal(preset, Get<ComboBox>(form, "cmbPreset").SelectedIndex);
                }

                // Asked for at the tag confirmation, before the write starts, the switch is made at once; asked for while the
                // tower is written (the host view refresh after the write), it waits for the end of the run.
                string during = null;
                // This handler runs at the host's view refresh after the write. The caption read
                // right after asking for Russian is kept in during, and the assertion below
                // requires it to still be English.
                EventHandler refreshed = (s, e) => { api.SetLanguage(AmsLanguage.RuRu); during = Shown(); };
                api.ViewRefreshed += refreshed;
                TowerForm.ConfirmHook = d => true;
                // A switch asked for at the tag confirmation, before anything is written, takes
                // effect at once, so the write itself runs in English.
                TowerForm.TagConfirmHook = d => { api.SetLanguage(AmsLanguage.EnUs); return true; };
                FormDriver.Run(form, "GenerateAsync");
                // The handler is detached before messages are pumped, so it cannot switch the
                // language a second time. DoEvents then runs pending messages before the final
                // caption is read.
                api.ViewRefreshed -= refreshed;
                Application.DoEvents();
                Assert.True(api.FrameCount > 0);
                Assert.Equal((Generate(AmsLanguage.EnUs), Generate(AmsLanguage.RuRu)), (during, Shown()));

                // The same for the loads write and the forces dialog that follows it.
                TowerForm.LoadsDialogHook = d =>
                {
                    // One equipment load at 30 m gives the loads write something to do. The
                    // previewed plan is set the way the dialog sets it after Preview.
                    d.Input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 10 });
                    d.Previewed = TowerLoads.Build(d.Geometry, d.Input, d.GroupPrefix, d.Width);
                    return true;
                };
                // Returning false answers the forces dialog without a re-analysis. The Arabic
                // switch asked for inside the dialog must wait, so during still reads Russian.
                TowerForm.ForcesHook = r => { api.SetLanguage(AmsLanguage.ArSa); during = Shown(); return false; };
                form.OnLoads();
                Application.DoEvents();
                Assert.Equal((Generate(AmsLanguage.RuRu), Generate(AmsLanguage.ArSa)), (during, Shown()));
            }
            finally
            {
                TowerForm.ConfirmHook = null;
                TowerForm.TagConfirmHook = null;
                TowerForm.LoadsDialogHook = null;
                TowerForm.ForcesHook = null;
                // Strings.Language is static, so it is set back to English to keep later tests on
                // the default language.
                Strings.Language = AmsLanguage.EnUs;
            }
        }

        [Theory]
        [InlineData(AmsLanguage.EnUs)]
        [InlineData(AmsLanguage.ArSa)]
        [InlineData(AmsLanguage.RuRu)]
        public void FormAndDialogs_OpenInTheHostLanguage_ShowNoRawKey(AmsLanguage lang)
        {
            var api = new TestHost(lang);
            // A text of the form Word_Rest is taken to be an untranslated key: an uppercase
            // letter, at least one more letter, an underscore, then name characters.
            var key = new Regex("^[A-Z][A-Za-z]+_[A-Za-z0-9_]+$");
            var shown = new List<(string Window, string Text)>();
            // Walk shows the window, pumps messages so it lays itself out, and records each text
            // paired with the window's type name.
            void Walk(Form f) { f.Show(); Application.DoEvents(); shown.AddRange(Texts(f).Select(t => (f.GetType().Name, t))); }
            // Dialog disposes the window after walking it.
            void Dialog(Form f) { using (f) Walk(f); }
            TowerForm.ConfirmHook = d => { Dialog(new PreviewConfirmForm(d)); return true; };
            TowerForm.TagConfirmHook = d => { Dialog(new TagConfirmForm(d)); return true; };
            TowerForm.LoadsDialogHook = d =>
            {
                using var dlg = new TowerLoadsForm(d);
                Walk(dlg);
                // An equipment row is typed and Preview is clicked before OK, because OK stays
                // disabled until a preview exists. The window is then walked again to catch texts
                // that appear only after the preview.
                Get<DataGridView>(dlg, "gEquip").Rows.Add("30", "", "", "10");
                All(dlg).OfType<Button>().Single(b => b.Text == Strings.Get("Loads_Preview")).PerformClick();
                Get<Button>(dlg, "btnOk").PerformClick();
                Walk(dlg);
                return dlg.DialogResult == DialogResult.OK;
            };
            TowerForm.ForcesHook = r => { Dialog(new TowerForcesForm(r)); return false; };
            TowerForm.MastDialogHook = Walk;
            try
            {
                using var form = FormDriver.Open(api);
                Assert.Equal(Strings.GetFor(lang, "Title"), form.Text);
                Assert.Equal(AmsLanguages.IsRightToLeft(lang), form.RightToLeftLayout);
                Walk(form);
                FormDriver.Run(form, "GenerateAsync");
                Walk(form);
                form.OnLoads();
                form.OnMast();
                // Dialogs that the generate and loads flow never reaches are built directly. When
                // PrepareDesign returns null, a minimal session is used so the design form can
                // still open.
                Dialog(new SectionCreateForm(form, api, null));
                Dialog(new Picker(form, form.SectionCatalog(true), 1, true));
                Dialog(new TowerDesignForm(form.PrepareDesign(out _) ?? new TowerDesignSession { Api = api, TowerId = "TW" }));
                // The library picker is modal, so Modal.Answer runs the import and, when the
                // picker appears, walks it and closes it.
                Modal.Answer(() => form.ImportSectionInteractive(), Modal.On<LibraryPicker>(p => { Walk(p); p.Close(); }));
            }
            finally
            {
                TowerForm.ConfirmHook = null;
                TowerForm.TagConfirmHook = null;
                TowerForm.LoadsDialogHook = null;
                TowerForm.ForcesHook = null;
                TowerForm.MastDialogHook = null;
                Strings.Language = AmsLanguage.EnUs;
            }
            // Distinct keeps the order of first appearance, so a skipped or reordered window fails
            // here. Both picker classes are named SectionPickerForm, so they share one entry.
            Assert.Equal(new[] { "TowerForm", "PreviewConfirmForm", "TagConfirmForm", "TowerLoadsForm", "TowerForcesForm", "TowerMastForm",
                "SectionCreateForm", "SectionPickerForm", "TowerDesignForm" }, shown.Select(s => s.Window).Distinct());
            // Distinct collapses repeats, so each offending window and text pair is reported once.
            Assert.Empty(shown.Where(s => s.Text != null && key.IsMatch(s.Text)).Distinct());
        }
    }
}
