/*
 * Drives the Tower form's Loads flow and its force results against a TestHost. Most tests generate
 * a tower, play the loads dialog through TowerForm's static hooks, and then inspect what was
 * written into the host model: patterns, joint and frame loads, combinations, tension-only tags,
 * and member-force reports. Loads sets the dialog and forces hooks around one OnLoads call, and
 * Generated sets the confirm hooks around GenerateAsync; both remove their hooks in finally, so no
 * hook outlives its call. The last tests check factor and combination parsing, force grouping, CSV
 * output and plan building directly, without a form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Loads, wind and ice, tension-only X bracing, the analysis and the member forces, from the Tower form's Loads button.</summary>
    public class LoadsTests
    {
        /// <summary>A host that can report its tension-only results as stale while the analysis itself is current.</summary>
        private sealed class TcHost : TestHost, IAMSFrameNonlinearApi
        {
            /// <summary>
            /// When set, the host reports stale tension-only results; when clear, the base host's
            /// own answer is returned.
            /// </summary>
            public bool Stale;
            /// <summary>
            /// Re-implementing the interface member makes callers that go through
            /// IAMSFrameNonlinearApi get this answer instead of the base one.
            /// </summary>
            bool IAMSFrameNonlinearApi.AreTcResultsStale() => Stale || AreTcResultsStale();
        }

        /// <summary>The Tower form on the host with its tower generated, as the Generate button writes it.</summary>
        private static TowerForm Generated(TestHost api, TowerParameters p = null)
        {
            TowerForm form = FormDriver.Open(api);
            // The parameters are written into the form before generating, so the tower is built
            // from p rather than from the form's defaults.
            if (p != null) FormDriver.Call(form, "WriteParameters", p);
            TowerForm.ConfirmHook = d => true;
            TowerForm.TagConfirmHook = d => true;
            try { FormDriver.Run(form, "GenerateAsync"); }
            finally { TowerForm.ConfirmHook = null; TowerForm.TagConfirmHook = null; }
            // The generate run's messages are cleared, so each test sees only the messages from
            // its loads and forces steps.
            api.Messages.Clear();
            return form;
        }

        /// <summary>The Compact tower (or p) with horizontal X bracing in every face.</summary>
        private static TowerParameters XHorizontal(TowerParameters p = null)
        {
            p = p ?? TowerPresets.Compact();
            // Every section's bracing type is replaced, and the number of sections stays the same.
            p.BracingTypesPerSection = p.BracingTypesPerSection.Select(b => BracingType.XHorizontal).ToList();
            return p;
        }

        /// <summary>
        /// The Loads button, with fill playing the dialog (edits the input, then the preview it shows is recorded
        /// as the dialog does) and the forces dialog answered by retry. Returns the preview text and the reports shown.
        /// </summary>
        private static (string Preview, List<TowerForcesReport> Reports) Loads(TowerForm form, Action<TowerLoadsDialogData> fill,
            Func<TowerForcesReport, bool> retry = null)
        {
            string preview = null;
            var reports = new List<TowerForcesReport>();
            TowerForm.LoadsDialogHook = d =>
            {
                fill(d);
                // The hook builds the plan itself, the way the dialog's Preview does. Only an
                // error-free plan is stored as Previewed; a plan with errors leaves Previewed
                // null.
                TowerLoadPlan plan = TowerLoads.Build(d.Geometry, d.Input, d.GroupPrefix, d.Width);
                // The preview text includes tension-only handling only when it is both asked for
                // and the tower is eligible for it.
                preview = TowerForm.LoadsPreviewText(plan, d.Input.TensionOnlyX && d.TcEligible);
                d.Previewed = plan.HasErrors ? null : plan;
                return true;
            };
            // Every forces report is kept. Re-analysis is asked for only when retry is given and
            // returns true, so by default the flow ends after the first report.
            TowerForm.ForcesHook = r => { reports.Add(r); return retry != null && retry(r); };
            try { form.OnLoads(); }
            finally { TowerForm.LoadsDialogHook = null; TowerForm.ForcesHook = null; }
            return (preview, reports);
        }

        /// <summary>
        /// Host frames are numbered from 1, while Model.Frames is indexed from 0, hence f - 1.
        /// </summary>
        private static List<int> FramesOf(TestHost api, string group)
            => Enumerable.Range(1, api.FrameCount).Where(f => api.Model.Frames[f - 1].Groups.Contains(group)).ToList();

        [Fact]
        public void Loads_WritesCasesJointAndMemberLoadsAndCombinations_SummaryCountsThem()
        {
            var api = new TestHost();
            using (TowerForm form = Generated(api))
                Loads(form, d =>
                {
                    // With RunAnalysis off, the test covers only the write, and no forces report
                    // follows.
                    d.Input.RunAnalysis = false;
                    d.Input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 10 });
                    d.Input.Wind.Add(new TowerLevelLoad { Z = 30, Fx = 5 });
                    d.Input.MemberLoads.Add(new TowerMemberLoad { Group = "tower-leg-s1", W = 0.2 });
                });

            // Self weight gives DEAD, the equipment row gives EQUIP, and the single wind row gives
            // three directions. All names carry the TW_ prefix.
            Assert.Equal(new[] { "TW_DEAD", "TW_EQUIP", "TW_WIND_0", "TW_WIND_45", "TW_WIND_90" }, api.Model.Patterns.Select(p => p.Name));
            // Only DEAD carries a self-weight multiplier of 1.
            Assert.Equal(new[] { 1.0, 0, 0, 0, 0 }, api.Model.Patterns.Select(p => p.SelfWeight));
            // The equipment's 10 kN share the four leg joints at 30 m, downward (N); the wind at 45° splits into equal X and Y.
            var equip = api.Model.Joints.Where(j => j.Forces.ContainsKey(2)).ToList();
            Assert.Equal(4, equip.Count);
            // The 10 kN load is 10000 N, split as 2500 N to each of the four leg joints at 30 m,
            // pointing down, with no X part.
            Assert.All(equip, j => Assert.Equal((30.0, 0.0, -2500.0), (j.Z, j.Forces[2][0], j.Forces[2][2])));
            // Pattern 4 is TW_WIND_45. The 5 kN load is 5000 N, a quarter per joint is 1250 N, and
            // its Y part is 1250/√2 ≈ 883.88 N.
            Assert.All(api.Model.Joints.Where(j => j.Forces.ContainsKey(4)), j => Assert.Equal(5000 / 4 / Math.Sqrt(2), j.Forces[4][1], 6));
            // The line load (kN/m) reaches every frame of the group, whatever the case typed, in N/m.
            List<int> legs = FramesOf(api, "Tower-LEG-S1");
            // Although the group was typed as tower-leg-s1, exactly the Tower-LEG-S1 frames carry
            // a uniform load in pattern 2.
            Assert.Equal(legs, Enumerable.Range(1, api.FrameCount).Where(f => api.Model.Frames[f - 1].UniformLoads.ContainsKey(2)));
            // The line load of 0.2 kN/m arrives as 200 N/m.
            Assert.All(legs, f => Assert.Equal(200, api.Model.Frames[f - 1].UniformLoads[2], 9));
            // With the default combination text, there is one S1 combination and one per wind
            // direction. The third, TW_SW45, factors DEAD, EQUIP and WIND_45.
            Assert.Equal(new[] { "TW_S1", "TW_SW0", "TW_SW45", "TW_SW90" }, api.Model.Combinations.Select(c => c.Name));
            Assert.Equal(new[] { "TW_DEAD", "TW_EQUIP", "TW_WIND_45" }, api.Model.Combinations[2].Factors.Select(f => f.Key));
            // The only message is the done summary, with 5 patterns, 16, the number of loaded leg
            // frames, and 4 combinations.
            Assert.Equal(Strings.Format("Loads_Done", 5, 16, legs.Count, 4), api.Messages.Single());
        }

        [Fact]
        public void Loads_Checks_NoGeometry_UnknownLevelOrGroup_BadCombinationLine_WriteNothing()
        {
            var api = new TestHost();
            using (TowerForm form = FormDriver.Open(api))
            {
                // An empty parameter set, refreshed into the preview, leaves no geometry, so Loads
                // stops with one message before any dialog opens.
                FormDriver.Call(form, "WriteParameters", new TowerParameters());
                FormDriver.Call(form, "RefreshPreview");
                form.OnLoads();
                Assert.Equal(Strings.Get("Loads_NoGeometry"), api.Messages.Single());
            }
            using (TowerForm form = Generated(api))
                foreach (var (bad, warning) in new (Action<TowerLoadInput>, string)[]
                {
                    (i => i.Equipment.Add(new TowerLevelLoad { Z = 17, Fz = 5 }), Strings.Format("Loads_WarnNoLevel", "17")),
                    (i => i.MemberLoads.Add(new TowerMemberLoad { Group = "Tower-MAST", W = 1 }), Strings.Format("Loads_WarnNoGroup", "Tower-MAST")),
                    (i => i.CombosText = "S1: DEAD=1\n\n# wind\nSW DEAD=1", Strings.Format("Loads_WarnComboLine", "4")),
                })
                {
                    api.Messages.Clear();
                    // Each bad input is tried alone, on a cleared input. 17 m matches no leg
                    // level, Tower-MAST is not a group of this tower, and the combination text's
                    // fourth line lacks its colon; the blank and comment lines are skipped but
                    // still counted.
                    Loads(form, d => { d.Input.Equipment.Clear(); d.Input.MemberLoads.Clear(); d.Input.CombosText = ""; bad(d.Input); });
                    // The warning carries a "! " mark, and nothing is written.
                    Assert.Contains("! " + warning, api.Messages.Single());
                }
            // None of the three bad inputs wrote a pattern.
            Assert.Empty(api.Model.Patterns);
        }

        [Fact]
        public void WindIce_Sp20_PanelTableInThePreview_WindIceAndWindWithIceCasesAndSp20CombinationsWritten()
        {
            var api = new TestHost();
            string preview;
            using (TowerForm form = Generated(api))
                preview = Loads(form, d => { d.Input.RunAnalysis = false; d.Input.WindIce.Enabled = true; d.Input.WindIce.Code = "SP20"; }).Preview;

            // One table row per panel between leg levels (14 on this tower) and wind case; member widths come from the host's sections.
            Assert.Contains(Strings.Get("Wi_PrevHeader"), preview);
            // 14 panels times 6 wind cases (three plain and three with ice) gives 84 table rows
            // that start with WIND_.
            Assert.Equal(14 * 6, preview.Split('\n').Count(l => l.StartsWith("WIND_", StringComparison.Ordinal)));
            // Formatting the warning with an empty width and trimming leaves its fixed text, so
            // this checks that no member fell back to a default width.
            Assert.DoesNotContain(Strings.Format("Wi_WarnDefaultWidth", "").Trim(), preview);
            // Wind and ice add ICE and three wind-on-ice cases after the plain wind cases. There
            // is no EQUIP, because no equipment was entered.
            Assert.Equal(new[] { "TW_DEAD", "TW_WIND_0", "TW_WIND_45", "TW_WIND_90", "TW_ICE", "TW_WIND_ICE_0", "TW_WIND_ICE_45", "TW_WIND_ICE_90" },
                api.Model.Patterns.Select(p => p.Name));
            // Pattern 5 is TW_ICE, so this requires every frame to carry ice weight.
            Assert.All(api.Model.Frames, f => Assert.True(f.UniformLoads[5] > 0));
            Assert.Contains("TW_SP20_I45", api.Model.Combinations.Select(c => c.Name));
        }

        [Fact]
        public void WindIce_Checks_BadFieldStopsTheWrite_MonopoleHasNoLattice()
        {
            var api = new TestHost();
            using (TowerForm form = Generated(api))
                Loads(form, d => { d.Input.WindIce.Enabled = true; d.Input.WindIce.V = 0; d.Input.WindIce.Code = "SP20"; d.Input.WindIce.Sp20Zone = "IX"; });
            Assert.Contains("! " + Strings.Format("Wi_WarnBad", "q0,zone"), api.Messages.Single());
            Assert.Empty(api.Model.Patterns);

            var mono = new TestHost();
            string preview;
            using (TowerForm form = Generated(mono, TowerPresets.Monopole30mTelecom()))
                preview = Loads(form, d => { d.Input.RunAnalysis = false; d.Input.WindIce.Enabled = true; }).Preview;
            Assert.Contains("! " + Strings.Get("Wi_WarnNoLattice"), preview);
            Assert.Equal(new[] { "TW_DEAD" }, mono.Model.Patterns.Select(p => p.Name));
        }

        [Fact]
        public void TensionOnlyX_AllXHorizontalTower_BracingSetTensionOnlyAndTagged_ClearedWhenTurnedOff()
        {
            var api = new TestHost();
            bool offered = false;
            using (TowerForm form = Generated(api, XHorizontal()))
            {
                // The tension-only offer is recorded as the host's support for it combined with
                // the tower's eligibility.
                Loads(form, d => { offered = d.TcAvailable && d.TcEligible; d.Input.RunAnalysis = false; d.Input.TensionOnlyX = true; });
                // Frames set tension-only are found by the KTowerTc tag.
                IReadOnlyList<int> tc = api.FindByTag(TaggedElementKind.Frame, TowerLoadsWriter.KTowerTc, null);
                Assert.True(offered && tc.Count > 0);
                // The tagged frames are exactly the frames set tension-only in the model.
                Assert.Equal(tc.OrderBy(f => f), Enumerable.Range(1, api.FrameCount).Where(f => api.Model.Frames[f - 1].TensionOnly));
                Assert.All(tc, f => Assert.Equal("Bracing", api.GetTag(TaggedElementKind.Frame, f, "AMS.TowerRole")));
                Assert.EndsWith(Strings.Format("Loads_DoneTc", tc.Count, 0), api.Messages.Last());

                // Turning the option off on a second run swaps the two counts in the message, as
                // every tagged frame is cleared.
                Loads(form, d => d.Input.TensionOnlyX = false);
                Assert.EndsWith(Strings.Format("Loads_DoneTc", 0, tc.Count), api.Messages.Last());
            }
            // These checks run after the form is disposed: no frame is still tension-only and no
            // tag remains.
            Assert.DoesNotContain(api.Model.Frames, f => f.TensionOnly);
            Assert.Empty(api.FindByTag(TaggedElementKind.Frame, TowerLoadsWriter.KTowerTc, null));
        }

        [Fact]
        public void Forces_AfterTheLoadsWrite_EnvelopePerGroupAndRole_HandChecks_Csv()
        {
            var api = new TestHost();
            TowerForcesReport rep;
            using (TowerForm form = Generated(api))
            {
                rep = Loads(form, d =>
                {
                    // Self weight is off, so the hand check below sees the 10 kN alone. The
                    // combination text replaces the defaults with S1 and SW0.
                    d.Input.SelfWeight = false;
                    d.Input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 10 });
                    d.Input.Wind.Add(new TowerLevelLoad { Z = 30, Fx = 5 });
                    d.Input.CombosText = "S1: EQUIP=1\nSW0: EQUIP=1; WIND_0=1";
                }).Reports.Single();
                // The status label shows the same summary that ForcesSummary builds.
                Assert.Equal(TowerForm.ForcesSummary(rep), FormDriver.Get<Label>(form, "lblStatus").Text);
            }
            Assert.True(rep.Current);
            // Outputs list the cases first and then the combinations. DEAD is absent because self
            // weight is off.
            Assert.Equal(new[] { "TW_EQUIP", "TW_WIND_0", "TW_WIND_45", "TW_WIND_90", "TW_S1", "TW_SW0" }, rep.Outputs);

            // Hand check: the 10 kN at the top go down the four top legs in equal parts: 2496.5 N each, times the cosine
            // of the leg slope 0.99938 gives 2494.9 N, four of them 9979.7 N; the top diagonals and frame shear carry the last 0.2 %.
            var equip = api.AnalysisCase("TW_EQUIP", false);
            // The top legs are the section-5 leg frames whose J joint reaches above 29.9 m, that
            // is, the 30 m level.
            List<int> top = FramesOf(api, "Tower-LEG-S5").Where(f => api.Model.Joints[api.Model.Frames[f - 1].J - 1].Z > 29.9).ToList();
            double[] vertical = top.Select(f =>
            {
                ModelJoint a = api.Model.Joints[api.Model.Frames[f - 1].I - 1], b = api.Model.Joints[api.Model.Frames[f - 1].J - 1];
                double l = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
                return equip.AxialI[f] * (b.Z - a.Z) / l;
            }).ToArray();
            Assert.Equal(4, vertical.Length);
            // By symmetry, all four parts must agree to 6 digits.
            Assert.All(vertical, v => Assert.Equal(vertical[0], v, 6));
            Assert.InRange(vertical.Sum(), -10000, -9970);

            // The wind along +X pulls the bottom legs on the windward side (x < 0) and pushes those on the lee side.
            var wind = api.AnalysisCase("TW_WIND_0", false);
            foreach (int f in FramesOf(api, "Tower-LEG-S1"))
                Assert.Equal(-Math.Sign(api.Model.Joints[api.Model.Frames[f - 1].I - 1].X), Math.Sign(wind.AxialI[f]));

            // The rows give per group and role the largest tension and compression in kN with their case and frame.
            TowerForceRow legs = rep.Rows.Single(r => r.Group == "Tower-LEG-S1");
            // The bottom section has 8 leg frames, grouped under the role column.
            Assert.Equal(("column", 8), (legs.Role, legs.Count));
            // Nmax is in kN. Reading the force for the case and frame it names gives the same
            // value in N, divided by 1000.
            Assert.Equal(api.AnalysisCase(legs.CaseMax, false).AxialI[legs.FrameMax] / 1000, legs.Nmax, 9);
            // The CSV has one header line and one line per row.
            Assert.Equal(rep.Rows.Count + 1, TowerForces.ToCsv(rep).Trim().Split('\n').Length);
        }

        [Fact]
        public void Forces_TensionOnly_TcCombinationsWithConvergenceAndSlack_StaleResultsLeaveTheGridEmpty()
        {
            var api = new TcHost();
            var reports = new List<TowerForcesReport>();
            // The Standard tower, with X-horizontal bracing in every face, is run with
            // tension-only on, SP20 wind and ice, and two typed combinations.
            using (TowerForm form = Generated(api, XHorizontal(TowerPresets.Standard())))
            {
                reports.AddRange(Loads(form, d =>
                {
                    d.Input.TensionOnlyX = true;
                    d.Input.WindIce.Enabled = true;
                    d.Input.WindIce.Code = "SP20";
                    d.Input.CombosText = "W45: WIND_45=1\nW0: WIND_0=1";
                }).Reports);
                // With stale results forced, a direct RunForces call produces the second report.
                api.Stale = true;
                TowerForm.ForcesHook = r => { reports.Add(r); return false; };
                try { form.RunForces("Tower", "TW_", false); }
                finally { TowerForm.ForcesHook = null; }
            }
            // Every case and combination settles; in each X the compressed diagonal goes slack and the other pulls.
            TowerForcesReport rep = reports[0], stale = reports[1];
            int tc = api.FindByTag(TaggedElementKind.Frame, TowerLoadsWriter.KTowerTc, null).Count;
            // TcUsed without TcStale means the results were computed with tension-only and are
            // current.
            Assert.True(rep.TcUsed && !rep.TcStale);
            Assert.Empty(rep.TcWarnings);
            // The typed combinations come first in TcCombos, with the TW_ prefix, in the order
            // they were typed.
            Assert.Equal(new[] { "TW_W45", "TW_W0" }, rep.TcCombos.Take(2).Select(c => c.Name));
            Assert.All(rep.TcCombos, c => Assert.True(c.Converged && c.Slack > 0));
            // A diagonal may be compressed by at most 2 % of its peak tension.
            Assert.All(rep.Rows.Where(r => r.Group.Contains("-DIAG-")), r => Assert.True(r.Nmin > -0.02 * r.Nmax));
            // At least one diagonal per X goes slack, that is, half of the tagged frames, and
            // never more than were tagged.
            Assert.True(rep.SlackFrames >= tc / 2 && rep.SlackFrames <= tc);
            // The summary ends with the tension-only line. The count appears twice because every
            // combination converged.
            Assert.EndsWith(Strings.Format("Forces_Tc", rep.TcCombos.Count, rep.TcCombos.Count, rep.SlackFrames), TowerForm.ForcesSummary(rep));
            using (var dlg = new TowerForcesForm(rep))
            {
                dlg.Show();
                // The dialog's single text box lists each combination with its state, its
                // iterations and its slack count.
                Assert.Contains(Strings.Format("Forces_TcCombo", "TW_W45", Strings.Get("Forces_Converged"), rep.TcCombos[0].Iterations, rep.TcCombos[0].Slack),
                    All(dlg).OfType<TextBox>().Single().Text);
            }

            // Stale tension-only results still leave the analysis current, but the summary is the
            // stale message and no rows are shown.
            Assert.True(stale.Current && stale.TcStale);
            Assert.Equal(Strings.Get("Forces_TcStale"), TowerForm.ForcesSummary(stale));
            Assert.Empty(stale.Rows);
        }

        [Fact]
        public void Forces_Checks_NoAnalysis_ResultsNotCurrentOfferReanalyse_AtMostThreeRuns()
        {
            // With no host, the analysis reports itself unavailable.
            Assert.Equal(Strings.Get("Forces_Unavailable"), TowerForm.ForcesSummary(TowerAnalysis.Run(null, "Tower", "TW_", true)));

            // A model without supports cannot be analysed: the results stay out of date and every report offers Re-analyse.
            var api = new TestHost();
            List<TowerForcesReport> reports;
            using (TowerForm form = Generated(api))
            {
                // Every support is removed, and the retry callback always asks for re-analysis.
                for (int j = 1; j <= api.JointCount; j++) api.SetSupport(j, SupportType.None);
                reports = Loads(form, d => { }, r => true).Reports;
            }
            // Re-analysis stops after three reports in all.
            Assert.Equal(3, reports.Count);
            // Each summary starts with the not-current text, whose detail begins with Failed.
            Assert.All(reports, r => Assert.StartsWith(Strings.Format("Forces_NotCurrent", "Failed "), TowerForm.ForcesSummary(r)));
            using (var dlg = new TowerForcesForm(reports[0]))
            {
                dlg.Show();
                // The Re-analyse button closes the dialog with Retry.
                Assert.Contains(All(dlg).OfType<Button>(), b => b.DialogResult == DialogResult.Retry && b.Text == Strings.Get("Forces_Reanalyse"));
            }
        }

        [Fact]
        public void RealDialogs_EquipmentRowPreviewAndOk_ThenTheForcesGrid()
        {
            var api = new TestHost();
            string preview = null;
            bool okBeforePreview = true;
            TowerForcesReport report = null;
            string[] legRow = null;
            string windIce = null, sortedWindIce = null;
            TowerForm.LoadsDialogHook = d =>
            {
                using (var dlg = new TowerLoadsForm(d))
                {
                    dlg.Show();
                    FormDriver.Get<DataGridView>(dlg, "gEquip").Rows.Add("30", "", "", "10");
                    Button ok = FormDriver.Get<Button>(dlg, "btnOk");
                    // Typing a row alone must leave OK disabled; OK is enabled only after a
                    // preview.
                    okBeforePreview = ok.Enabled;
                    Button previewButton = All(dlg).OfType<Button>().Single(b => b.Text == Strings.Get("Loads_Preview"));
                    previewButton.PerformClick();
                    // A click on a wind/ice parameter header sorts no value onto another parameter.
                    windIce = Newtonsoft.Json.JsonConvert.SerializeObject(d.Input.WindIce);
                    // Row index -1 makes this a header click on column 1. WindIce is serialized
                    // before and after, with a Preview in between, so the two can be compared.
                    Call(FormDriver.Get<WindIcePanel>(dlg, "windIce").Scalars, "OnColumnHeaderMouseClick",
                        new DataGridViewCellMouseEventArgs(1, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
                    previewButton.PerformClick();
                    sortedWindIce = Newtonsoft.Json.JsonConvert.SerializeObject(d.Input.WindIce);
                    // The preview text is read here, before OK, while the dialog still exists.
                    preview = FormDriver.Get<TextBox>(dlg, "txtPreview").Text;
                    ok.PerformClick();
                    return dlg.DialogResult == DialogResult.OK;
                }   // disposed before OnLoads reads the preview, as after ShowDialog
            };
            TowerForm.ForcesHook = r =>
            {
                using (var dlg = new TowerForcesForm(r))
                {
                    dlg.Show();
                    report = r;
                    // The forces grid is read as text, one string array per row, keeping only the
                    // row of the top leg group.
                    legRow = All(dlg).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                        .Select(x => x.Cells.Cast<DataGridViewCell>().Select(c => c.Value.ToString()).ToArray()).Single(x => x[0] == "Tower-LEG-S5");
                }
                return false;
            };
            try { using (TowerForm form = Generated(api)) form.OnLoads(); }
            finally { TowerForm.LoadsDialogHook = null; TowerForm.ForcesHook = null; }

            Assert.False(okBeforePreview);
            Assert.Equal(windIce, sortedWindIce);
            // The preview line for TW_EQUIP shows 4 joints and the forces 0, 0 and 10.
            Assert.Contains(Strings.Format("Loads_PrevCase", "TW_EQUIP", 4, "0", "0", "10"), preview);
            // Only DEAD and EQUIP are written, since no wind was entered.
            Assert.Equal(new[] { "TW_DEAD", "TW_EQUIP" }, api.Model.Patterns.Select(p => p.Name));
            TowerForceRow leg = report.Rows.Single(x => x.Group == "Tower-LEG-S5");
            // The columns are group, role, count, Nmax to at most two decimals, its case with the
            // frame in brackets, and then the same two for Nmin.
            Assert.Equal(new[] { leg.Group, "column", "12", leg.Nmax.ToString("0.##"), leg.CaseMax + " (" + leg.FrameMax + ")",
                leg.Nmin.ToString("0.##"), leg.CaseMin + " (" + leg.FrameMin + ")" }, legRow);
        }

        [Fact]
        public void Group_OneRowPerGroupAndRole_TiesKeepTheEarlierCaseAndTheLowestFrame_CsvQuotesAndUsesInvariantNumbers()
        {
            // E builds an envelope by adding each value with its case, in the order given.
            TowerMemberEnvelope E(params (double N, string Case)[] values)
            {
                var e = new TowerMemberEnvelope();
                foreach (var v in values) e.Add(v.N, v.Case);
                return e;
            }
            var env = new Dictionary<int, TowerMemberEnvelope>
            {
                [3] = E((5, "C"), (-7.25, "A")),
                [1] = E((5, "B"), (5, "D"), (-7.25, "B")),
                [2] = new TowerMemberEnvelope(),                 // no results: no row, not counted
                [4] = E((double.NaN, "N"), (1.5, "A")),         // NaN never governs
            };
            // Frame 4 goes to group G as a brace and every other frame to G,1 as a column; the
            // comma in the name exercises CSV quoting.
            List<TowerForceRow> rows = TowerForces.Group(env, f => f == 4 ? "G" : "G,1", f => f == 4 ? "brace" : "column");

            // G,1 counts frames 1 and 3 but not frame 2, which has no results.
            Assert.Equal(new[] { ("G", "brace", 1), ("G,1", "column", 2) }, rows.Select(r => (r.Group, r.Role, r.Count)));
            // Frame 4's NaN is ignored, so 1.5 from case A is both its maximum and its minimum.
            Assert.Equal((1.5, "A", 4, 1.5), (rows[0].Nmax, rows[0].CaseMax, rows[0].FrameMax, rows[0].Nmin));
            // Frames 1 and 3 tie at 5 and at -7.25, and the lower frame 1 wins both. Within frame
            // 1, the tie between B and D keeps the earlier B.
            Assert.Equal((5.0, "B", 1, -7.25, "B", 1), (rows[1].Nmax, rows[1].CaseMax, rows[1].FrameMax, rows[1].Nmin, rows[1].CaseMin, rows[1].FrameMin));

            var report = new TowerForcesReport();
            report.Rows.AddRange(rows);
            // The third CSV line quotes the group name because of its comma, and writes -7.25 with
            // a dot.
            Assert.Equal("\"G,1\",column,2,5,B,1,-7.25,B,1", TowerForces.ToCsv(report).Split('\n')[2].TrimEnd('\r'));
        }

        [Fact]
        public void Combinations_FactorsAndLines_BadLinesReportedByTheirNumber()
        {
            // Names are trimmed and uppercased, and spaces around = are allowed.
            Assert.True(TowerLoads.TryParseFactors(" dead=1.35, wind_45 = -0.5 ", out var f));
            Assert.Equal(new[] { ("DEAD", 1.35), ("WIND_45", -0.5) }, f.Select(x => (x.Key, x.Value)));
            // Rejected inputs: blank, a name without a factor, a factor without a name, the
            // unknown case SNOW, a case given twice regardless of letter case, a comma decimal,
            // NaN, and a non-number.
            foreach (string bad in new[] { " ", "DEAD", "=1", "SNOW=1", "DEAD=1; dead=2", "DEAD=1,5", "DEAD=NaN", "DEAD=x" })
                Assert.False(TowerLoads.TryParseFactors(bad, out f), bad);

            var errors = new List<string>();
            List<TowerCombo> combos = TowerLoads.ParseCombos("S1: DEAD=1\r\n\n# wind\ns1: EQUIP=1\ns 2: DEAD=1\n: DEAD=1\nW-0: wind_0=2;EQUIP=1.5\nX: SNOW=1", errors);
            // W-0's factors come back uppercased and joined by "; ".
            Assert.Equal(new[] { ("S1", "DEAD=1"), ("W-0", "WIND_0=2; EQUIP=1.5") }, combos.Select(c => (c.Name, c.Factors)));
            Assert.Equal(new[] { "4", "5", "6", "8" }, errors);
        }

        [Fact]
        public void Build_Warnings_SkippedCombinationOnlyWarns_LevelReportedOnce_ManualWindGivesWayToWindIce_XHorizontalOnly()
        {
            TowerGeometry g = WriterTests.Geometry("Standard");
            var input = new TowerLoadInput { SelfWeight = false, CombosText = "S1: DEAD=1\nE: EQUIP=1" };
            // The row at 99 m is all zero, so it is skipped and needs no level.
            input.Equipment.Add(new TowerLevelLoad { Z = 99 });                  // all zero: skipped, no level needed
            input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 2 });
            input.Wind.Add(new TowerLevelLoad { Z = 17, Fx = 1 });
            TowerLoadPlan plan = TowerLoads.Build(g, input, "Tower");
            // The wind at 17 m, with no level there, makes the plan fail. S1 is only skipped with
            // a warning, because DEAD is not a case while self weight is off.
            Assert.True(plan.HasErrors);
            Assert.Equal(new[] { "NoLevel:17", "ComboSkipped:S1:DEAD" }, plan.Warnings);
            Assert.Equal(new[] { "E" }, plan.Combos.Select(c => c.Name));

            // With the wind moved onto a level and wind/ice turned on, the manual wind row is
            // ignored. With no width function, every member uses the default width.
            input.Wind[0].Z = 30;
            input.WindIce.Enabled = true;
            plan = TowerLoads.Build(g, input, "Tower");
            Assert.False(plan.HasErrors);
            Assert.Equal(new[] { "WiManualIgnored", "WiDefaultWidth:" + g.Members.Count, "ComboSkipped:S1:DEAD" }, plan.Warnings);
            // The X node forces of WIND_0 sum to the panel table's total for that case.
            Assert.Equal(plan.WindIceRows.Where(r => r.Case == "WIND_0").Sum(r => r.F), plan.Case("WIND_0").NodeForces.Values.Sum(v => v[0]), 6);

            TowerParameters p = XHorizontal();
            // A section with no bracing still passes while other sections are X-horizontal. A
            // plain X section fails, and a tower with no bracing at all fails.
            Assert.True(TowerLoads.AllFaceBracingIsX(p));
            p.BracingTypesPerSection[0] = BracingType.None;
            Assert.True(TowerLoads.AllFaceBracingIsX(p));
            p.BracingTypesPerSection[1] = BracingType.X;
            Assert.False(TowerLoads.AllFaceBracingIsX(p));
            Assert.False(TowerLoads.AllFaceBracingIsX(new TowerParameters { BracingTypesPerSection = { BracingType.None } }));
        }

        [Fact]
        public void WindIce_Generic_PowerLawPressure_IceWeightOnTheMembers_WindOnIceAtItsFactor()
        {
            TowerGeometry g = WriterTests.Geometry("Compact");
            var input = new TowerLoadInput { SelfWeight = false, CombosText = "" };
            TowerWindIceParams p = input.WindIce;
            p.Enabled = true;
            // The width function gives every member a width of 0.05.
            TowerLoadPlan plan = TowerLoads.Build(g, input, "Tower", i => new WindIceWidth(0.05, false, true));

            WindIcePanelRow w = plan.WindIceRows.First(r => r.Case == "WIND_0"), wi = plan.WindIceRows.First(r => r.Case == "WIND_ICE_0");
            // A panel's pressure is the parameter Q at the panel's mid height.
            Assert.Equal(p.Q(w.Zm), w.Q, 9);
            // The panel force is q times gust, K0, (1 + eta), Cf and the summed area.
            Assert.Equal(w.Q * p.Gust * p.K0 * (1 + w.Eta) * w.Cf * w.SumAi, w.F, 6);
            // The wind on ice is scaled by WindIceFactor.
            Assert.Equal(p.WindIceFactor * w.Q, wi.Q, 9);
            Assert.Equal(p.T(w.Zm), wi.T, 12);
            // The ice thickness is T at mid height, and ice enlarges the loaded area.
            Assert.True(wi.SumAi > w.SumAi);
            TowerMember m = g.Members[0];
            double zm = (g.Nodes[m.NodeI].Z + g.Nodes[m.NodeJ].Z) / 2;
            // The first member's ice load is the ice weight of a 0.05 member with thickness T at
            // its mid height.
            Assert.Equal(TowerWindIce.IceWeight(0.05, p.T(zm), p.IceDensity), plan.Case("ICE").FrameMemberLoads[0], 9);
            // Empty combination text gives no combinations, and the plan has no warnings.
            Assert.Empty(plan.Combos);
            Assert.Empty(plan.Warnings);
        }

    }
}
