/*
 * Tests the guy-cable workflow of the tower add-in from start to finish. Most tests build a
 * three-legged 30 m tower on a TestHost and open the mast dialog through the Tower form. A hook
 * hands the dialog to a lambda, which then fills the fields, previews, writes, adds loads, runs
 * the analysis and checks, in that order. The hooks are static state shared by all tests, so Mast
 * always clears them. The last tests call the static planning and rule methods directly. Two
 * wrapper hosts expose less of the host interface, which exercises the dialog's fallbacks when a
 * capability is missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Guy cables on a generated tower, from the Tower form's Mast button through the mast dialog.</summary>
    public class MastTests
    {
        /// <summary>
        /// Group prefix typed into the form and passed to the static planners; the tests use "T2"
        /// to stand for a prefix with no tower.
        /// </summary>
        private const string Id = "T1";

        /// <summary>The three-legged 30 m tower written as Generate writes it (legs at azimuths 90, 210 and 330).</summary>
        private static async Task<TestHost> Tower3()
        {
            var api = new TestHost();
            // Write is awaited, so the tower's joints and frames exist before any dialog opens.
            await WriterTests.Write(api, WriterTests.Geometry("Example30m3Leg"));
            return api;
        }

        /// <summary>Clicks Mast on the Tower form (group prefix T1) and hands the mast dialog to the action; confirmations say yes.</summary>
        private static void Mast(IAMSApi api, Action<TowerMastForm> act)
        {
            var form = FormDriver.Open(api);
            FormDriver.Get<TextBox>(form, "txtGroupPrefix").Text = Id;
            // Both hooks are static; they are set just before OnMast and reset in the finally
            // block even when an assertion inside act throws, so no later test inherits them.
            TowerForm.MastDialogHook = act;
            TowerMastForm.ConfirmHook = () => true;
            try { form.OnMast(); }
            finally { TowerForm.MastDialogHook = null; TowerMastForm.ConfirmHook = null; form.Dispose(); }
        }

        /// <summary>Fills the guy fields (10 kN pretension, section "Rope", first guy at 90°) and previews.</summary>
        private static void Guys(TowerMastForm d, string heights = "30", string radius = "20", string section = "Rope")
        {
            d.txtHeights.Text = heights;
            d.txtRadius.Text = radius;
            d.txtAzimuth.Text = "90";
            d.txtPre.Text = "10";
            d.txtSection.Text = section;
            // Every field is text and is parsed by the dialog; a single height of "30" gives one
            // guy level at the tower top.
            d.DoPreview();
        }

        /// <summary>Writes the tower's loads as the loads dialog does: 2 kN of equipment and the wind (kN) at 30 m.</summary>
        private static void Loads(IAMSApi api, double windKN)
        {
            var g = WriterTests.Geometry("Example30m3Leg");
            var input = new TowerLoadInput();
            // Both loads sit at Z = 30, the attachment height of the single guy level used by the
            // tests.
            input.Equipment.Add(new TowerLevelLoad { Z = 30, Fz = 2 });
            input.Wind.Add(new TowerLevelLoad { Z = 30, Fx = windKN });
            // The Unavailable assertion fails the test early if the host cannot take loads, before
            // any analysis depends on them.
            Assert.False(TowerLoadsWriter.Write(api, g, Id, TowerLoads.Build(g, input, Id), false).Unavailable);
        }

        [Fact]
        public async Task Mast_OpensOnTheCableSurface_LowerHalfFollowsTheCaps()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                // The full TestHost has every capability, so the cable check, design and
                // breaking-strength field are all enabled and the grid has its 13 columns.
                Assert.True(d.Caps.Full && d.btnCables.Enabled && d.txtB.Enabled);
                Assert.Equal(Strings.Get("Cab_Header"), d.Controls.OfType<Label>().Single().Text);
                Assert.Equal(13, d.gridCab.ColumnCount);
            });
            // The wrapper forwards to the same model, so the tower written above is still there;
            // only the missing interfaces change what the dialog enables.
            Mast(new CableOnlyHost(api), d =>
            {
                Assert.False(d.btnCables.Enabled || d.btnDesign.Enabled || d.txtB.Enabled);
                Assert.True(d.btnPreview.Enabled);
                // The fallback label names exactly the three interfaces that CableOnlyHost lacks.
                Assert.Equal(Strings.Format("Cab_Fallback", "IAMSCableBatchApi, IAMSCableCheckApi, IAMSAnalysisApi"), d.Controls.OfType<Label>().Single().Text);
            });
            bool opened = false;
            // BareHost has no cable surface, so the dialog never opens and the lambda never runs.
            Mast(new BareHost(api), d => opened = true);
            Assert.False(opened);
            // BareHost forwards ShowMessage to the wrapped host, so the refusal shows up in the
            // TestHost's message list.
            Assert.Equal(Strings.Get("Mast_NoApi"), api.Messages.Last());
        }

        [Fact]
        public async Task Mast_PreviewPlansOneGuyPerLeg_AndNamesBadInput()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                Guys(d);
                var p = d.LastPlan;
                Assert.True(p.Ready && d.btnWrite.Enabled);
                // Three legs give one guy per leg; starting at 90° and stepping by 120° gives 90,
                // 210 and 330, the leg azimuths.
                Assert.Equal(new[] { 90.0, 210, 330 }, p.Guys.Select(g => g.Azimuth));
                Assert.Equal(3, p.Guys.Select(g => g.Attach).Distinct().Count());
                // Joints are numbered from 1, hence the index Attach - 1; each attachment joint
                // lies at the 30 m guy height.
                Assert.All(p.Guys, g => Assert.Equal(30, api.Model.Joints[g.Attach - 1].Z, 6));
                Assert.StartsWith(Strings.Format("Mast_PlanHeader", 1, 3, 3, 0), d.txtOut.Text);
                // Editing any field drops the plan and disables Write, so a write can never use
                // inputs that differ from the preview.
                d.txtRadius.Text = "25";
                Assert.False(d.btnWrite.Enabled);
                Assert.Null(d.LastPlan);

                // Each row holds heights, radius and the expected error key: 31 m is above the 30
                // m tower, a 0.5 m radius is refused, and "x" cannot be parsed.
                foreach (var bad in new[] { new[] { "31", "20", "Mast_ErrNoJoint" }, new[] { "30", "0.5", "Mast_ErrRadius" }, new[] { "x", "20", "Mast_ErrHeights" } })
                {
                    Guys(d, bad[0], bad[1]);
                    // A plan with errors is still kept in LastPlan, so its first error key can be
                    // read.
                    Assert.Equal(bad[2], d.LastPlan.Errors[0].Key);
                    Assert.False(d.btnWrite.Enabled);
                    // Each time, the output holds only the formatted message for that key.
                    Assert.Equal(Strings.Format(bad[2], "31"), d.txtOut.Text);
                }
            });
        }

        [Fact]
        public async Task Mast_WriteAddsPinnedAnchorsAndPretensionedCablesInOneStep_RollsBackOnFailure()
        {
            var api = await Tower3();
            int joints = api.JointCount, refreshed = 0;
            api.ViewRefreshed += (s, e) => refreshed++;
            Mast(api, d =>
            {
                Guys(d);
                var plan = d.LastPlan;
                d.DoWrite();
                Assert.True(d.LastWrite.Written);
                Assert.False(d.btnWrite.Enabled);
                Assert.StartsWith(Strings.Format("Mast_Written", 3, 3), d.txtOut.Text);
                // A successful write refreshes the view exactly once.
                Assert.Equal(1, refreshed);
                Assert.Equal(joints + 3, api.JointCount);
                // Cables start at the planned attachment joints, in plan order, and end at new
                // anchor joints numbered above the old joint count.
                Assert.Equal(plan.Guys.Select(g => g.Attach), api.Model.Cables.Select(c => c.I));
                // Pretension is stored in newtons: the 10 kN typed into the dialog becomes 10000.
                Assert.All(api.Model.Cables, c => Assert.True(c.J > joints && c.Pretension == 10000 && c.Definition == 1));
                Assert.All(api.Model.Cables, c => Assert.Equal(SupportType.Pinned, api.Model.Joints[c.J - 1].Support));
                Assert.Equal("Rope", api.Model.CableDefinitions.Single().Name);
                // Anchors, supports, the definition and the cables are all written in one undo
                // step under the mast transaction name.
                Assert.Equal(TowerMast.TransactionName, api.UndoSteps.Last());

                // The model changes under a previewed plan: the first cable finds no tower joint.
                Guys(d);
                // CleanModel empties the model after the preview, so the write finds no tower
                // joint for the first cable.
                api.CleanModel();
                d.DoWrite();
                Assert.True(d.LastWrite.RolledBack && !d.LastWrite.Written);
                Assert.StartsWith(Strings.Format("Mast_FailedRolledBack", d.LastWrite.Error), d.txtOut.Text);
                // The rollback leaves the model empty, and the count of refreshes stays at 1
                // because a failed write does not refresh the view.
                Assert.Equal(0, api.JointCount + api.CableCount);
                Assert.Equal(1, refreshed);
            });
        }

        [Fact]
        public async Task Mast_CheckTensionsOfOneCaseAgainstTheLimit()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                Guys(d);
                d.DoWrite();
                Loads(api, 20);
                // The analysis is run on the host directly, so DoCheck only reads results that
                // already exist.
                api.RunAnalysis(null, CancellationToken.None);
                d.txtMax.Text = "15";
                d.txtCase.Text = "TW_WIND_90";
                d.DoCheck();
                var c = d.LastCheck;
                Assert.True(c.Converged);
                Assert.Equal(new[] { 1, 2, 3 }, c.Rows.Select(r => r.Cable));
                // With 20 kN of wind, the first guy goes slack and the other two carry tension.
                Assert.Equal(new[] { "Slack", "Taut", "Taut" }, c.Rows.Select(r => r.State));
                // A slack guy passes the check, while both taut guys exceed the 15 kN limit.
                Assert.Equal(new[] { true, false, false }, c.Rows.Select(r => r.Ok));
                // The ratio is tension over the limit; for example, 18 kN against 15 gives 1.2.
                Assert.All(c.Rows, r => Assert.Equal(r.TensionKN / 15, r.Ratio, 9));
                Assert.StartsWith(Strings.Format("Mast_CheckHeader", "TW_WIND_90", 3, 2, c.MaxRatio.ToString("0.000")), d.txtOut.Text);

                d.txtCase.Text = "TW_SW90";
                d.DoCheck();
                // TW_SW90 has no results as a load case; once the check is switched to
                // combinations, the same name yields all three rows.
                Assert.Equal(Strings.Format("Mast_NoResults", "TW_SW90"), d.txtOut.Text);
                d.chkCombo.Checked = true;
                d.DoCheck();
                Assert.Equal(3, d.LastCheck.Rows.Count);
                d.txtMax.Text = "";
                d.DoCheck();
                // An empty limit is refused before any results are read.
                Assert.Equal(Strings.Get("Mast_NoLimit"), d.txtOut.Text);
            });
        }

        [Fact]
        public async Task Mast_PretensionIsPreviewedThenApplied()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                Guys(d);
                d.DoWrite();
                d.txtPre.Text = "25";
                d.DoPrePreview();
                var p = d.LastPrePlan;
                Assert.Equal(new[] { 1, 2, 3 }, p.Cables);
                Assert.Equal("TTT", new string(p.Modes.ToArray()));
                // The current pretension of each cable is the 10 kN set by the write.
                Assert.Equal(new[] { 10.0, 10, 10 }, p.CurrentKN);
                Assert.StartsWith(Strings.Format("Cab_PreHeader", 3, "25", "I"), d.txtOut.Text);
                d.txtPre.Text = "26";
                // Changing the value after a preview disables Apply until the value is previewed
                // again.
                Assert.False(d.btnPreApply.Enabled);
                d.txtPre.Text = "25";
                d.DoPrePreview();
                Assert.True(d.btnPreApply.Enabled);
                d.DoPreApply();
                Assert.True(d.LastPreWrite.Written);
                // The applied 25 kN is stored as 25000 N on every guy, in its own undo step.
                Assert.All(api.Model.Cables, c => Assert.Equal(25000, c.Pretension));
                Assert.Equal(TowerMastCables.PretensionTransaction, api.UndoSteps.Last());
            });
        }

        [Fact]
        public async Task Mast_BreakingStrengthAndSafetyFactorGoOnTheGuysDefinition()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                Guys(d);
                d.DoWrite();
                // a cable of the same section away from the tower shares the definition
                api.AddCable(api.AddJoint(50, 50, 0, 0.001, false), api.AddJoint(50, 50, 10, 0.001, false), "rope");
                // Breaking strength is validated before the safety factor: 0 fails on B, and a
                // valid B with an empty factor field then fails on SF.
                d.txtB.Text = "0";
                d.DoDesign();
                Assert.Equal(Strings.Get("Cab_ErrB"), d.txtOut.Text);
                d.txtB.Text = "60";
                d.DoDesign();
                Assert.Equal(Strings.Get("Cab_ErrSF"), d.txtOut.Text);
                d.txtSF.Text = "2.5";
                d.DoDesign();
                var w = d.LastDesign;
                Assert.True(w.Written && w.SharedDefinition);
                // The lowercase "rope" section still resolves to the single definition written for
                // "Rope", so that definition is shared with one cable that is not a guy.
                Assert.Equal(new[] { 1 }, w.Definitions);
                Assert.Equal(1, w.OtherCables);
                var def = api.Model.CableDefinitions.Single();
                Assert.Equal(60000, def.BreakingStrength);
                Assert.Equal(2.5, def.SafetyFactor);
                Assert.EndsWith(Strings.Format("Cab_OtherCables", 1), d.txtOut.Text);
                // The allowable tension is breaking strength over safety factor: 60 kN / 2.5 = 24
                // kN.
                Assert.Contains(Strings.Format("Cab_DesignWritten", "1", "60", "2.5", "24"), d.txtOut.Text);
                Assert.Equal(TowerMastCables.DesignTransaction, api.UndoSteps.Last());
            });
        }

        [Fact]
        public async Task Mast_CheckAllGuys_FillsTheGridByStatus_RunningTheAnalysisWhenAsked()
        {
            var api = await Tower3();
            Mast(api, d =>
            {
                Guys(d);
                d.DoWrite();
                Loads(api, 40);
                // No analysis has run yet, so DoCables runs one; the confirmation hook still
                // answers yes at this point.
                d.DoCables();
                Assert.True(d.LastCables.AnalysisRan && d.LastCables.HasResults);
                // No breaking strength is set yet, so each guy is reported NotChecked with a
                // single warning.
                Assert.All(d.LastCables.Rows, r => Assert.True(r.Status == "NotChecked" && r.Warnings.Count == 1));

                d.txtB.Text = "60";
                d.txtSF.Text = "2.5";
                d.DoDesign();
                // breaking strength is check data: the results stay current and the check asks nothing
                TowerMastForm.ConfirmHook = () => false;
                d.DoCables();
                // Writing the design does not make the results stale, so the check neither asks
                // for nor runs a new analysis.
                Assert.True(!d.LastCables.NotCurrent && !d.LastCables.AnalysisRan && api.IsAnalysisCurrent);
                var r3 = d.LastCables.Rows;
                Assert.Equal(new[] { "Ok", "Overstressed", "Overstressed" }, r3.Select(r => r.Status));
                // Each ratio is the peak tension over the 24 kN allowable from the design.
                Assert.All(r3, r => Assert.Equal(r.TmaxKN / 24, r.Ratio, 9));
                Assert.Equal(3, d.gridCab.Rows.Count);
                // Overstressed rows are coloured MistyRose, while rows that pass keep the empty
                // default colour.
                Assert.Equal(Color.MistyRose, d.gridCab.Rows[1].DefaultCellStyle.BackColor);
                Assert.Equal(Color.Empty, d.gridCab.Rows[0].DefaultCellStyle.BackColor);
                Assert.Equal(Strings.Get("Cab_StOver"), d.gridCab.Rows[1].Cells["Cab_ColStatus"].Value);
                Assert.Contains(Strings.Format("Cab_CheckHeader", 3, 1, 2, 0, 0, d.LastCables.MaxRatio.ToString("0.000")), d.txtOut.Text);

                // only the combination with the wind towards the first guy's anchor: that guy is slack
                d.chkPatterns.Checked = false;
                // Names are separated by semicolons; the unknown NOPE is skipped and reported with
                // its reason, and the valid case is still checked.
                d.txtCombos.Text = "TW_SW90; NOPE";
                d.DoCables();
                var r = d.LastCables;
                Assert.Equal(new[] { "Slack", "Overstressed", "Overstressed" }, r.Rows.Select(x => x.Status));
                Assert.Equal(new[] { "TW_SW90" }, r.Rows[0].SlackCases);
                // A slack guy has no meaningful ratio, so it is NaN, and its row is coloured
                // LightYellow.
                Assert.True(double.IsNaN(r.Rows[0].Ratio));
                Assert.Equal(Color.LightYellow, d.gridCab.Rows[0].DefaultCellStyle.BackColor);
                Assert.Contains(Strings.Format("Cab_CaseSkipped", "NOPE", r.Cases[1].Reason), d.txtOut.Text);
                // The last check result is kept per group prefix and can be read back as the same
                // instance.
                Assert.Same(r, TowerMastCables.LastFor(Id));
            });
        }

        // ----- rules -----

        [Theory]
        [InlineData(CableCheckStatus.Ok, "Cab_StOk")]
        [InlineData(CableCheckStatus.Overstressed, "Cab_StOver")]
        [InlineData(CableCheckStatus.Slack, "Cab_StSlack")]
        [InlineData(CableCheckStatus.NotChecked, "Cab_StNotChecked")]
        public void Cables_StatusNameAndKeyFollowTheHostStatus(CableCheckStatus status, string key)
        {
            // StatusName is private, so reflection is used to check that it round-trips through
            // StatusKey to the expected key.
            var name = (string)typeof(TowerMastCables).GetMethod("StatusName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { status });
            Assert.Equal(key, TowerMastCables.StatusKey(name));
            // Strings.Get returns localized text and not the key itself, so the grid shows
            // translated status names.
            Assert.NotEqual(key, Strings.Get(key));
        }

        [Fact]
        public async Task Cables_PretensionAndDesignRejectBadValuesAndFindTheGuys()
        {
            var api = await Tower3();
            // NaN, zero, negative and infinite values are all refused, and each check is run with
            // its other argument valid.
            foreach (double bad in new[] { double.NaN, 0, -1, double.PositiveInfinity })
            {
                Assert.Equal("Cab_ErrPretension", TowerMastCables.PlanPretension(api, Id, bad).ErrorKey);
                Assert.Equal("Cab_ErrB", TowerMastCables.SetDesign(api, Id, bad, 2).ErrorKey);
                Assert.Equal("Cab_ErrSF", TowerMastCables.SetDesign(api, Id, 100, bad).ErrorKey);
            }
            // An end argument of 2 is refused; with no end given, the plan fails only because no
            // guys have been written yet.
            Assert.Equal("Cab_ErrEnd", TowerMastCables.PlanPretension(api, Id, 5, 2).ErrorKey);
            Assert.Equal("Cab_NoGuys", TowerMastCables.PlanPretension(api, Id, 5).ErrorKey);
            Assert.True(TowerMastCables.PlanPretension(api, "T2", 5).NoTower);
            // CableOnlyHost has the cable surface but still reports NoApi for pretension planning.
            Assert.True(TowerMastCables.PlanPretension(new CableOnlyHost(api), Id, 5).NoApi);

            // two guy levels of two sections: two definitions, none shared
            foreach (var level in new[] { Tuple.Create(30.0, "RopeA"), Tuple.Create(20.0, "RopeB") })
                TowerMast.Write(api, TowerMast.Plan(api, Id, new TowerMastParams { Heights = new[] { level.Item1 }, Radius = 20, Section = level.Item2 }));
            var p = TowerMastCables.PlanPretension(api, Id, 5, 1);
            Assert.True(p.Ready);
            Assert.Equal(6, p.Cables.Count);
            // The parameters set no pretension, so every current value comes back as NaN.
            Assert.All(p.CurrentKN, v => Assert.True(double.IsNaN(v)));
            var w = TowerMastCables.SetDesign(api, Id, 100, 2);
            Assert.Equal(new[] { 1, 2 }, w.Definitions);
            // Two definitions, each used only by guys, means SharedDefinition is false.
            Assert.False(w.SharedDefinition);
        }

        [Fact]
        public async Task Plan_GuysRunFromTheCornerFacingThemToAnchorsSharedByLevels()
        {
            var api = new TestHost();
            await WriterTests.Write(api, WriterTests.Geometry("Standard"));
            // The heights are 20 and 30, with four guys starting at 45°, a 20 m radius and anchors
            // at Z = -1; the two levels share the same four anchors.
            var p = TowerMast.Plan(api, Id, new TowerMastParams { Heights = new[] { 20.0, 30 }, Guys = 4, AzimuthDeg = 45, Radius = 20, AnchorZ = -1, Section = "R" });
            Assert.True(p.Ready);
            Assert.Equal(8, p.Guys.Count);
            Assert.Equal(4, p.Anchors);
            foreach (var g in p.Guys)
            {
                var a = api.Model.Joints[g.Attach - 1];
                double hr = Math.Sqrt((g.X - a.X) * (g.X - a.X) + (g.Y - a.Y) * (g.Y - a.Y)), dz = a.Z + 1;
                // Each offset from the corner to its anchor has the same sign as the corner's own
                // coordinates, so every guy leaves from the corner that faces it.
                Assert.True(a.X * (g.X - a.X) > 0 && a.Y * (g.Y - a.Y) > 0);
                Assert.Equal(20, Math.Sqrt(g.X * g.X + g.Y * g.Y), 9);
                // The length is the hypotenuse of the horizontal run and the drop from the
                // attachment down to Z = -1.
                Assert.Equal(Math.Sqrt(hr * hr + dz * dz), g.Length, 9);
                Assert.Equal(Math.Atan(dz / hr) * 180 / Math.PI, g.SlopeDeg, 9);
            }
            // at 30 m the corner is 0.6 m out on each axis: a run of 20 - 0.6·√2 and a drop of 31
            var top = p.Guys.First(g => g.Height == 30);
            // At 45° the anchor lies on the corner's diagonal, so the run is about 20 - 0.85 =
            // 19.15 and the length is about √(366.8 + 961) ≈ 36.44.
            Assert.Equal(Math.Sqrt(Math.Pow(20 - 0.6 * Math.Sqrt(2), 2) + 31 * 31), top.Length, 6);
            var w = TowerMast.Write(api, p);
            Assert.Equal(4, w.Anchors.Count);
            Assert.Equal(8, w.Cables.Count);

            // An anchor at 20 m, level with the 20 m guy height, is refused.
            Assert.Equal(new[] { "Mast_ErrAnchorZ" }, TowerMast.Plan(api, Id, new TowerMastParams { Heights = new[] { 20.0 }, Radius = 20, AnchorZ = 20, Section = "R" }).Errors.Select(e => e.Key));
            // Five guys are refused, while the four used above are accepted.
            Assert.Equal(new[] { "Mast_ErrGuys" }, TowerMast.Plan(api, Id, new TowerMastParams { Heights = new[] { 20.0 }, Guys = 5, Radius = 20, Section = "R" }).Errors.Select(e => e.Key));
        }

        /// <summary>
        /// Spaces, semicolons and pipes all separate values, and a comma is read as a decimal
        /// point; values are sorted and duplicates dropped, empty text gives an empty array, and
        /// any bad token gives null.
        /// </summary>
        [Theory]
        [InlineData("40 20;40", new[] { 20.0, 40 })]
        [InlineData(" 1,5 | 3 ", new[] { 1.5, 3 })]
        [InlineData("", new double[0])]
        [InlineData("20 x", null)]
        public void Plan_HeightsAreReadSortedOnce(string text, double[] heights)
            => Assert.Equal(heights, TowerMastParams.ParseHeights(text));

        /// <summary>The host object with only its core surface, forwarding to the stand-in.</summary>
        private class BareHost : IAMSApi
        {
            /// <summary>
            /// This is the wrapped host; it is protected so that CableOnlyHost can forward its
            /// cable calls to it.
            /// </summary>
            protected readonly AMSAPI A;
            public BareHost(AMSAPI a) { A = a; }
            public Version ApiVersionInfo => A.ApiVersionInfo;
            public AmsLanguage CurrentLanguage => A.CurrentLanguage;
            public event EventHandler<LanguageChangedEventArgs> LanguageChanged { add { A.LanguageChanged += value; } remove { A.LanguageChanged -= value; } }
            public void Log(string message, LogLevel level) => A.Log(message, level);
            public void ShowMessage(string message, string title, MessageBoxIcon icon) => A.ShowMessage(message, title, icon);
            public bool ShowConfirm(string message, string title) => A.ShowConfirm(message, title);
            public IProgressScope BeginProgressScope(string title, bool cancellable) => A.BeginProgressScope(title, cancellable);
            public void RefreshView() => A.RefreshView();
            public int JointCount => A.JointCount;
            public int FrameCount => A.FrameCount;
            public int AddJoint(double x, double y, double z, double tolerance, bool merge) => A.AddJoint(x, y, z, tolerance, merge);
            public int FindJoint(double x, double y, double z, double tolerance) => A.FindJoint(x, y, z, tolerance);
            public bool TryGetJointData(int joint, out JointData data) => A.TryGetJointData(joint, out data);
            public bool TryGetFrameData(int frame, out FrameData data) => A.TryGetFrameData(frame, out data);
            public IReadOnlyList<JointData> GetJointList() => A.GetJointList();
            public IReadOnlyList<FrameData> GetFrameList() => A.GetFrameList();
            public BatchResult AddFrames(IList<FrameRequest> requests, CancellationToken token, IProgress<int> progress) => A.AddFrames(requests, token, progress);
            public void SetFrameSection(int frame, int section) => A.SetFrameSection(frame, section);
            public void SetSupport(int joint, SupportType type) => A.SetSupport(joint, type);
            public IReadOnlyList<SectionInfo> GetSectionList() => A.GetSectionList();
            public bool SectionExists(int number) => A.SectionExists(number);
            public void CleanModel() => A.CleanModel();
            public IAMSTransaction BeginTransaction(string name) => A.BeginTransaction(name);
        }

        /// <summary>A host with the cable surface but no cable batch, cable check or analysis.</summary>
        private sealed class CableOnlyHost : BareHost, IAMSCableApi
        {
            /// <summary>
            /// This host adds only IAMSCableApi to the core surface, so the dialog sees cables but
            /// no batch, check or analysis.
            /// </summary>
            public CableOnlyHost(AMSAPI a) : base(a) { }
            public int CableCount => A.CableCount;
            public int AddCable(int jointI, int jointJ, string section) => A.AddCable(jointI, jointJ, section);
            public int GetCableJointI(int cable) => A.GetCableJointI(cable);
            public int GetCableJointJ(int cable) => A.GetCableJointJ(cable);
            public void SetCablePretension(int cable, double tension, int end) => A.SetCablePretension(cable, tension, end);
            public CableCaseResult GetCableCaseResult(string caseName, bool combination) => A.GetCableCaseResult(caseName, combination);
        }
    }
}
