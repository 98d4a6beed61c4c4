/*
 * Runs the loads workflow and builds the cross-arm and named-node grids of the tower form.
 * PrepareLoads checks geometry and API support, loads the saved wind/ice settings once per session
 * and packs the dialog data. OnLoads shows the dialog, saves the settings, rebuilds the plan with
 * TowerLoads.Build, writes it through TowerLoadsWriter and may go on to RunForces, which shows
 * force results and can re-analyse. The static text builders format previews, results and status
 * lines without a form instance. The arms grid is filled from TowerParameters by WriteArms and
 * read back by ReadArms, using the column names BuildArmsTab creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>Preview text for the load plan: one row per load case and combination, then warnings. Pure function so
        /// tests do not need a form instance</summary>
        public static string LoadsPreviewText(TowerLoadPlan plan, bool tc)
        {
            StringBuilder sb = new StringBuilder();
            CultureInfo cu = CultureInfo.CurrentCulture;
            foreach (TowerLoadCase c in plan.Cases)
            {
                // A case with positive self-weight is listed by name only; the continue skips its
                // node-force sums and member-load line.
                if (c.SelfWeight > 0)
                {
                    sb.AppendLine(Strings.Format("Loads_PrevSelf", c.Name));
                    continue;
                }
                // Sums use at most two decimals in the current culture, so 3.14159 prints as 3.14
                // and 2.5 as 2.5.
                sb.AppendLine(Strings.Format("Loads_PrevCase", c.Name, c.NodeForces.Count,
                    c.SumFx.ToString("0.##", cu), c.SumFy.ToString("0.##", cu), c.SumFz.ToString("0.##", cu)));
                if (c.MemberLoads.Count > 0) sb.AppendLine(Strings.Format("Loads_PrevMember", c.MemberLoads.Count, c.SumMember.ToString("0.##", cu)));
            }
            // The wind/ice block sits between the cases and the combinations, and adds nothing
            // when the plan has no wind/ice rows.
            sb.Append(WindIcePreviewText(plan));
            foreach (TowerCombo combo in plan.Combos)
                sb.AppendLine(Strings.Format("Loads_PrevCombo", plan.Prefix + combo.Name, combo.Factors));
            // OnLoads passes false here when it shows the plan after a failed build, so the
            // tension-only line appears only in previews that ask for it.
            if (tc) sb.AppendLine(Strings.Get("Loads_PrevTc"));
            // Warnings are keys, turned into text by WarningText and marked with a leading "! ".
            foreach (string w in plan.Warnings) sb.AppendLine("! " + WarningText(w));
            // The empty-plan note comes after the warnings, so any combination and warning lines
            // still print above it.
            if (plan.Cases.Count == 0) sb.AppendLine(Strings.Get("Loads_PrevEmpty"));
            return sb.ToString();
        }

        /// <summary>Final status text after a load write. Pure for the same reason</summary>
        public static string LoadsResultText(TowerLoadsResult r)
        {
            // Unavailable is checked before NoTower, and either one returns a single line with no
            // counts.
            if (r.Unavailable) return Strings.Get("Loads_Unavailable");
            if (r.NoTower) return Strings.Get("Loads_NoTower");
            // The first line always holds the counts; OnLoads puts only that first line on the
            // status bar. The optional lines below are joined with Environment.NewLine.
            StringBuilder sb = new StringBuilder(Strings.Format("Loads_Done", r.Patterns, r.JointsLoaded, r.FrameLoads, r.Combos));
            // The T/C line appears when any bracing was set or cleared, e.g. 4 set and 0 cleared.
            if (r.TcSet + r.TcCleared > 0) sb.Append(Environment.NewLine + Strings.Format("Loads_DoneTc", r.TcSet, r.TcCleared));
            if (r.MemberLoadsSkipped) sb.Append(Environment.NewLine + Strings.Get("Loads_MemberSkipped"));
            if (r.ComboFailed.Count > 0) sb.Append(Environment.NewLine + Strings.Format("Loads_ComboFailed", string.Join(", ", r.ComboFailed)));
            // RolledBack selects which error message key wraps the error text.
            if (r.Error != null) sb.Append(Environment.NewLine + Strings.Format(r.RolledBack ? "Loads_ErrorRolledBack" : "Loads_Error", r.Error));
            return sb.ToString();
        }

        /// <summary>Dialog entry, split out of OnLoads so tests can drive it without a modal: the geometry and API checks,
        /// then the data the loads dialog is opened with</summary>
        public TowerLoadsDialogData? PrepareLoads(out string? messageKey)
        {
            // On success messageKey stays null. Each failed check sets a string key, which OnLoads
            // resolves with Strings.Get.
            messageKey = null;
            if (currentGeometry == null) { messageKey = "Loads_NoGeometry"; return null; }
            if (!TowerAms219Probe.Loads(api)) { messageKey = "Loads_Unavailable"; return null; }
            TowerParameters p = ReadParametersLoose();
            // Saved settings are loaded before the one-click SP20 override, so that override
            // applies on top of whatever was stored.
            LoadWindIceSettings();
            // The override turns wind/ice on with code SP20 only when a WindIce object exists; if
            // there is none, nothing is created.
            if (oneClickSp20 && loadInput.WindIce != null) { loadInput.WindIce.Enabled = true; loadInput.WindIce.Code = "SP20"; }
            // Input is the form's own loadInput object, not a copy, so edits made in the dialog
            // land directly in loadInput.
            TowerLoadsDialogData data = new TowerLoadsDialogData
            {
                Input = loadInput, Geometry = currentGeometry, GroupPrefix = p.GroupPrefix, TowerId = TowerTagging.TowerIdOf(p.GroupPrefix),
                TcAvailable = TowerAms219Probe.TensionOnly(api), TcEligible = TowerLoads.AllFaceBracingIsX(p),
                AnalysisAvailable = TowerAms219Probe.Analysis(api), MemberLoadsAvailable = TowerAms219Probe.ClearFrameLoads(api)
            };
            // Groups are collected in the order members first show them, with no duplicates.
            for (int i = 0; i < currentGeometry.Members.Count; i++)
            {
                string grp = TowerTagging.GroupOf(currentGeometry, i, p.GroupPrefix);
                if (!data.Groups.Contains(grp)) data.Groups.Add(grp);
            }
            if (!data.TcAvailable || !data.TcEligible) data.Input.TensionOnlyX = false;      //the dialog checkbox reads the same value it was opened with
            // Section widths are looked up once here, so the dialog does not call the API on every
            // input change.
            data.Width = WidthsFromApi(api, currentGeometry);
            return data;
        }

        /// <summary>Loads button: open the loads dialog, then write load cases, combinations and tension-only X bracing onto the
        /// active tower</summary>
        public void OnLoads()
        {
            // The busy flag keeps a second click from starting another write while one is running.
            if (busy) return;
            TowerLoadsDialogData? data = PrepareLoads(out string? key);
            // PrepareLoads sets key whenever it returns null, so the null-forgiving access holds.
            if (data == null) { api.ShowMessage(Strings.Get(key!), Strings.Get("Loads_Title"), MessageBoxIcon.Information); return; }
            bool change;
            // When LoadsDialogHook is set, it replaces the modal dialog, and its return value
            // counts as OK or Cancel.
            if (LoadsDialogHook != null) change = LoadsDialogHook(data);
            else using (TowerLoadsForm dlg = new TowerLoadsForm(data)) change = dlg.ShowDialog(this) == DialogResult.OK;
            // Settings are saved even after Cancel, because the dialog edits loadInput.WindIce in
            // place.
            SaveWindIceSettings();
            if (!change) return;
            // The plan is rebuilt from the dialog's final input rather than taken from the
            // preview.
            TowerLoadPlan plan = TowerLoads.Build(data.Geometry, data.Input, data.GroupPrefix, data.Width);
            // Nothing is written unless the plan has no errors and the dialog recorded a preview;
            // otherwise the plan text is shown as a warning.
            if (plan.HasErrors || data.Previewed == null) { api.ShowMessage(LoadsPreviewText(plan, false), Strings.Get("Loads_Title"), MessageBoxIcon.Warning); return; }
            // busy is set before the try block, and the finally block restores the cursor and
            // clears busy through SetBusy.
            busy = true;
            Cursor previous = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                SetStatus(Strings.Get("Loads_Writing"), false);
                // Tension-only X bracing is requested only when the user asked for it and the
                // bracing is eligible.
                TowerLoadsResult result = TowerLoadsWriter.Write(api, data.Geometry, data.TowerId, plan, data.Input.TensionOnlyX && data.TcEligible);
                // The last-good flag and plan change only on a clean write, so a failed write
                // keeps the previous values.
                if (result.Error == null && !result.NoTower && !result.Unavailable) { lastLoadsOk = true; lastLoadPlan = plan; }
                string summary = LoadsResultText(result);
                api.Log("Tower: loads " + (result.Error ?? "written") + " (patterns " + result.Patterns + ", joints " + result.JointsLoaded + ", combos " + result.Combos + ", T/C " + result.TcSet + ")",
                    result.Error == null ? LogLevel.Info : LogLevel.Warn);
                SetStatus(summary.Split('\n')[0], result.Error != null || result.NoTower || result.Unavailable);
                // If the write failed, or analysis was not requested or is unavailable, the
                // summary is shown in a message box and the method stops. Otherwise RunForces
                // reports the result instead.
                if (result.Error != null || result.NoTower || result.Unavailable || !data.Input.RunAnalysis || !data.AnalysisAvailable)
                {
                    api.ShowMessage(summary, Strings.Get("Loads_Title"), result.Error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    return;
                }
                // RunForces runs inside the try, so the wait cursor and busy flag stay in place
                // for the whole analysis.
                RunForces(data.TowerId, plan.Prefix, true);
            }
            finally { Cursor = previous; SetBusy(false); }
        }

        /// <summary>Load the saved wind/ice settings into the in-memory input, once per session</summary>
        private void LoadWindIceSettings()
        {
            // The flag is set before reading, so a failed or empty read is not retried later in
            // the session.
            if (windIceLoaded) return;
            windIceLoaded = true;
            if (settings == null) return;
            try
            {
                string? json = settings.Get<string>(SettingWindIce, null);
                // A missing or blank value leaves the existing loadInput.WindIce unchanged.
                if (!string.IsNullOrWhiteSpace(json)) loadInput.WindIce = ParseWindIce(json!);
            }
            catch (System.Exception)
            {
                // ParseWindIce catches its own parse errors, so this branch covers failures from
                // the settings store itself.
                loadInput.WindIce = new TowerWindIceParams();
            }
        }

        /// <summary>Serialise the parameters for the settings store</summary>
        public static string WindIceJson(TowerWindIceParams p) { return JsonConvert.SerializeObject(p); }

        /// <summary>Parse the settings store back, defaulting every field a saved value lacks</summary>
        public static TowerWindIceParams ParseWindIce(string? json)
        {
            TowerWindIceParams p;
            try
            {
                // A null json becomes "", which deserialises to null and falls through to new
                // parameters. Replace makes lists from the JSON replace the constructor's defaults
                // instead of being appended to them.
                TowerWindIceParams? parsed = JsonConvert.DeserializeObject<TowerWindIceParams>(json ?? "",
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                p = parsed ?? new TowerWindIceParams();
            }
            catch (System.Exception)
            {
                p = new TowerWindIceParams();
            }
            // An empty saved list counts as missing, so it is refilled with the defaults rather
            // than kept empty.
            if (p.FlatCf == null || p.FlatCf.Count == 0) p.FlatCf = TowerWindIceParams.DefaultFlatCf();
            if (p.Eta == null || p.Eta.Count == 0) p.Eta = TowerWindIceParams.DefaultEta();
            // Blank strings are also defaulted, so a saved file from before the SP20 fields
            // existed still loads with code Generic, zone III, terrain B and ice region III.
            if (string.IsNullOrWhiteSpace(p.Code)) p.Code = "Generic";
            if (string.IsNullOrWhiteSpace(p.Sp20Zone)) p.Sp20Zone = "III";
            if (string.IsNullOrWhiteSpace(p.Sp20Terrain)) p.Sp20Terrain = "B";
            if (string.IsNullOrWhiteSpace(p.Sp20IceRegion)) p.Sp20IceRegion = "III";
            return p;
        }

        /// <summary>
        /// Writes loadInput.WindIce to the store as JSON and saves it. A failure is logged as a
        /// warning instead of thrown, so it does not interrupt OnLoads.
        /// </summary>
        private void SaveWindIceSettings()
        {
            if (settings == null || loadInput.WindIce == null) return;
            try
            {
                settings.Set(SettingWindIce, WindIceJson(loadInput.WindIce));
                settings.Save();
            }
            catch (System.Exception ex) { api.Log("Tower: could not save wind/ice settings: " + ex.Message, LogLevel.Warn); }
        }

        /// <summary>Section width lookup for the chamfered average. Each distinct catalogue section is asked once, at
        /// dialog-open time, so the per-frame lookup the Wind and Ice card runs on every input change is a dictionary read rather
        /// than an API call. Sections the API cannot describe yield the default width.</summary>
        public static System.Func<int, WindIceWidth> WidthsFromApi(IAMSApi api, TowerGeometry? g)
        {
            // The cache is keyed by catalogue section number, and many members can share one
            // entry.
            Dictionary<int, WindIceWidth> bySection = new Dictionary<int, WindIceWidth>();
            // If the API has no section interface, or there is no geometry, the cache stays empty
            // and every lookup returns the default width.
            IAMSSectionApi? sectionApi = api as IAMSSectionApi;
            if (sectionApi != null && g != null)
            {
                foreach (int section in g.Members.Select(m => m.Section).Distinct())
                {
                    try
                    {
                        SectionProfileInfo? p;
                        if (!sectionApi.TryGetSectionProfile(section, out p) || p == null) continue;
                        // Non-finite or non-positive values become 0. Values above 5 are read as
                        // millimetres and divided by 1000, so 60 becomes 0.06, while 0.06 stays as
                        // it is.
                        Func<double, double> toMetres = v => double.IsNaN(v) || double.IsInfinity(v) || v <= 0 ? 0 : v > 5 ? v / 1000d : v;
                        bool angle = AmsSectionCatalog.IsAngle(p);
                        double diameter = toMetres(p.OuterDiameter);
                        // Non-angle sections with a positive outer diameter are stored by
                        // diameter. Angles, and sections with no diameter, use the larger of depth
                        // and width, so depth 75 and width 50 give 0.075.
                        if (!angle && diameter > 0) bySection[section] = new WindIceWidth(diameter, true, true);
                        else
                        {
                            double chord = Math.Max(toMetres(p.Depth), toMetres(p.Width));
                            if (chord > 0) bySection[section] = new WindIceWidth(chord, false, true);
                        }
                    }
                    catch (System.Exception)
                    {
                        // Any exception stops all further queries. Sections cached before it keep
                        // their widths, and the rest fall back to the default.
                        break;
                    }
                }
            }
            // The returned delegate maps a member index to its section's cached width. A null
            // geometry, an index outside the member list or an uncached section gives
            // default(WindIceWidth).
            return k => g != null && k >= 0 && k < g.Members.Count && bySection.TryGetValue(g.Members[k].Section, out WindIceWidth w) ? w : default;
        }

        /// <summary>Per-panel wind and ice summary for the loads preview. Pure function so tests do not need a form instance</summary>
        public static string WindIcePreviewText(TowerLoadPlan plan)
        {
            // An empty string here means LoadsPreviewText adds no wind/ice block at all.
            if (plan.WindIceRows.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            CultureInfo cu = CultureInfo.CurrentCulture;
            // The SP20 notice is printed once, above the header, if any row uses SP20.
            if (plan.WindIceRows.Any(r => r.Sp20)) sb.AppendLine(Strings.Get("Wi_Sp20Unverified"));
            sb.AppendLine(Strings.Get("Wi_PrevHeader"));
            foreach (WindIcePanelRow r in plan.WindIceRows)
            {
                // F is divided by 1000 so it prints in kN, and every number is formatted in the
                // current culture.
                string line = string.Format(cu, "{0}  #{1}  z={2:0.##}-{3:0.##}  Ak={4:0.###}  ΣAi={5:0.###}  φ={6:0.###}  Cf={7:0.###}  η={8:0.###}  K={9:0.##}  q={10:0.#}  t={11:0.####}  F={12:0.###} kN",
                    r.Case, r.Panel, r.Z0, r.Z1, r.Ak, r.SumAi, r.Phi, r.Cf, r.Eta, r.K, r.Q, r.T, r.F / 1000d);
                // Only SP20 rows get the extra k(z), ζ, ν, wm and wg fields appended.
                if (r.Sp20)
                    line += string.Format(cu, "  k(z)={0:0.###}  ζ={1:0.###}  ν={2:0.###}  wm={3:0.#}  wg={4:0.#} Pa", r.Kz, r.Zeta, r.Nu, r.Wm, r.Wg);
                sb.AppendLine(line);
            }
            // The ice line comes from the case named "ICE" and is skipped when the plan has no
            // such case.
            TowerLoadCase? ice = plan.Case("ICE");
            if (ice != null) sb.AppendLine(Strings.Format("Wi_PrevIce", ice.Name, ice.FrameMemberLoads.Count, ice.SumMember.ToString("0.##", cu)));
            return sb.ToString();
        }

        /// <summary>Analyse button and the follow-up after applying loads: run or reuse, show, report</summary>
        public void RunForces(string towerId, string prefix, bool analyse)
        {
            //at most three runs; a retry from the forces dialog always re-analyses
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // On the first pass the caller's analyse flag is passed to TowerAnalysis.Run;
                // after a retry it is always true.
                SetStatus(Strings.Get("Loads_Analysing"), false);
                TowerForcesReport report = TowerAnalysis.Run(api, towerId, prefix, analyse);
                api.Log("Tower: analysis " + report.Status + " " + report.Message + " rows " + report.Rows.Count
                        + (report.TcUsed ? " T/C stale=" + report.TcStale + " slack=" + report.SlackFrames : ""),
                    report.Errors.Count == 0 ? LogLevel.Info : LogLevel.Warn);
                // The status line is flagged when the report has errors or its results are not
                // current.
                SetStatus(ForcesSummary(report), report.Errors.Count > 0 || !report.Current);
                bool rerun;
                // ForcesHook, when set, replaces the dialog and returns whether to run again. The
                // dialog asks for a rerun only by closing with Retry.
                if (ForcesHook != null) rerun = ForcesHook(report);
                else using (TowerForcesForm dlg = new TowerForcesForm(report)) rerun = dlg.ShowDialog(this) == DialogResult.Retry;
                // Any other close ends the loop. A Retry on the third pass also ends it, because
                // the loop allows at most three passes.
                if (!rerun) return;
                analyse = true;
            }
        }

        /// <summary>Status-bar text for a force set</summary>
        public static string ForcesSummary(TowerForcesReport r)
        {
            // The checks run in this order: unavailable, first error only, not current, then stale
            // T/C. Only a current, error-free report reaches the counts line.
            if (r.Status == "Unavailable") return Strings.Get("Forces_Unavailable");
            if (r.Errors.Count > 0) return Strings.Format("Forces_Error", r.Errors[0]);
            if (!r.Current) return Strings.Format("Forces_NotCurrent", r.Status + (string.IsNullOrEmpty(r.Message) ? "" : " " + r.Message));
            if (r.TcStale) return Strings.Get("Forces_TcStale");
            StringBuilder sb = new StringBuilder(Strings.Format("Forces_Summary", r.Rows.Count, r.Outputs.Count, r.Seconds.ToString("0.#", CultureInfo.CurrentCulture)));
            // T/C is shown as converged combinations out of all combinations, e.g. 3 of 4,
            // followed by the slack frame count.
            if (r.TcUsed) sb.Append("  " + Strings.Format("Forces_Tc", r.TcCombos.Count(c => c.Converged), r.TcCombos.Count, r.SlackFrames));
            return sb.ToString();
        }

        /// <summary>Tag confirmation before the tag step: previous tower detection, generation summary, and Replace offered
        /// only when AMS 2.1.5 exposes it and clean-up is off. On OK, replace holds the verified previous frame ids; those
        /// frames are removed only once the new tags have been written (clean work first). writeTags false means a fresh model
        /// receives geometry and supports with no tags at all</summary>
        private bool ConfirmTags(TowerGeometry geometry, TowerParameters written, bool clear, out bool writeTags, out List<int>? replace)
        {
            // When the tag API is absent, these defaults apply and the method returns true without
            // a dialog: tags are written and nothing is replaced.
            writeTags = true;
            replace = null;
            if (!TowerAms215Probe.Tags(api)) return true;
            TagConfirmData data = new TagConfirmData { TowerId = TowerTagging.TowerIdOf(written.GroupPrefix), Rows = TowerTagging.Summary(geometry, written.GroupPrefix) };
            // Replace is offered only when clean-up is off and the API supports it.
            data.ReplaceAvailable = !clear && TowerAms215Probe.Replace(api);
            if (data.ReplaceAvailable)
            {
                // If the lookup fails, it is logged and the previous frame list is emptied, so
                // Replace stays off.
                try { data.PreviousFrames = TowerAms215.FindPrevious(api, data.TowerId); data.PreviousByRole = TowerAms215.CountByRole(api, data.PreviousFrames); }
                catch (System.Exception ex) { api.Log("Tower: previous tower lookup failed: " + ex.Message, LogLevel.Warn); data.PreviousFrames.Clear(); }
            }
            // Replace starts checked whenever previous frames were found.
            data.Replace = data.PreviousFrames.Count > 0;
            bool ok;
            if (TagConfirmHook != null) ok = TagConfirmHook(data);
            else using (TagConfirmForm dlg = new TagConfirmForm(data)) ok = dlg.ShowDialog(this) == DialogResult.OK;
            if (!ok) return false;
            writeTags = data.WriteTags;
            // The caller gets its own copy of the frame ids, and only when Replace stayed checked
            // and frames exist.
            if (data.Replace && data.PreviousFrames.Count > 0) replace = new List<int>(data.PreviousFrames);
            return true;
        }

        /// <summary>
        /// The column names created here are the keys that AddArmRow, WriteArms and ReadArms use.
        /// Those methods pass ten values, one per column in this order.
        /// </summary>
        private TabPage BuildArmsTab()
        {
            gridArms = NewGrid();
            AddTextColumn(gridArms, "AttachHeight", "Col_ArmHeight", "Tip_ArmHeight", 80, false);
            AddTextColumn(gridArms, "Length", "Col_ArmLength", "Tip_ArmLength", 70, false);
            AddTextColumn(gridArms, "RootDepth", "Col_ArmRootDepth", "Tip_ArmRootDepth", 75, false);
            AddTextColumn(gridArms, "TipDepth", "Col_ArmTipDepth", "Tip_ArmTipDepth", 70, false);
            DataGridViewComboBoxColumn bracing = new DataGridViewComboBoxColumn { Name = "ArmBracing", HeaderText = Strings.Get("Col_ArmBracing"),
                ToolTipText = Strings.Get("Tip_ArmBracing"), FlatStyle = FlatStyle.Flat, Width = 90, SortMode = DataGridViewColumnSortMode.NotSortable };
            // The bracing items follow Enum.GetValues order, because ReadArms casts an item's
            // index back to ArmBracing.
            foreach (ArmBracing ab in Enum.GetValues(typeof(ArmBracing))) bracing.Items.Add(Strings.Get("ArmBracing_" + ab.ToString()));
            gridArms.Columns.Add(bracing);
            AddCheckColumn(gridArms, "Both", "Col_ArmBoth", "Tip_ArmBoth");
            DataGridViewComboBoxColumn orient = new DataGridViewComboBoxColumn { Name = "Orientation", HeaderText = Strings.Get("Col_ArmOrientation"),
                ToolTipText = Strings.Get("Tip_ArmOrientation"), FlatStyle = FlatStyle.Flat, Width = 70, SortMode = DataGridViewColumnSortMode.NotSortable };
            // ReadArms reads orientation by the "90" prefix, so these two strings must keep that
            // start.
            orient.Items.Add("0°"); orient.Items.Add("90°");
            gridArms.Columns.Add(orient);
            AddSectionOverrideColumn(gridArms, "SecTop", "Col_ArmSecTop", "Tip_SecAuto", 110, true);
            AddSectionOverrideColumn(gridArms, "SecBottom", "Col_ArmSecBottom", "Tip_SecAuto", 110, true);
            AddSectionOverrideColumn(gridArms, "SecBracing", "Col_ArmSecBracing", "Tip_SecAuto", 110, true);
            gridArms.CellValueChanged += OnGridChanged;
            gridArms.CurrentCellDirtyStateChanged += OnGridDirty;
            // Grid data errors, such as a combo cell value not in its list, are swallowed instead
            // of thrown.
            gridArms.DataError += delegate(object? s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            TabPage page = NewTab("Tab_Arms", gridArms, MakeButton("Btn_AddArm", 140, delegate(object? s, EventArgs e) { AddArmRow(); }),
                MakeButton("Btn_RemoveArm", 140, delegate(object? s, EventArgs e) { RemoveSelectedRows(gridArms, 0); }));
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(2, 4, 2, 2) };
            nudPeak = Nud(0, 200, 2, 0.5m, 80);
            nudSecPeak = Nud(0, TowerValidator.MaxSectionNumber, 0, 1, 80);
            Label peakLbl = new Label { Text = Strings.Get("Lbl_Peak"), AutoSize = true, Margin = new Padding(6, 7, 2, 0) };
            Label secLbl = new Label { Text = Strings.Get("Lbl_SecPeak"), AutoSize = true, Margin = new Padding(12, 7, 2, 0) };
            tips.SetToolTip(peakLbl, Strings.Get("Tip_Peak")); tips.SetToolTip(nudPeak, Strings.Get("Tip_Peak"));
            tips.SetToolTip(secLbl, Strings.Get("Tip_SecAuto")); tips.SetToolTip(nudSecPeak, Strings.Get("Tip_SecAuto"));
            Control secAuto = WrapSectionNud(nudSecPeak, "Tip_SecAuto", true);
            bottom.Controls.Add(peakLbl); bottom.Controls.Add(nudPeak); bottom.Controls.Add(secLbl); bottom.Controls.Add(secAuto);
            Label hint = new Label { Text = Strings.Get("Lbl_ArmsHint"), AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(6, 4, 3, 0) };
            bottom.SetFlowBreak(secAuto, true); bottom.Controls.Add(hint);
            // The bottom panel goes into the tab's first control, and the grid is brought to the
            // front so it docks after the panel.
            page.Controls[0].Controls.Add(bottom);
            gridArms.BringToFront();
            return page;
        }

        private void AddArmRow()
        {
            double h = 0;
            TowerParameters p = ReadParametersLoose();
            // The default attach height is 3 below the last main level when there are at least two
            // levels, so a top level at 30 gives 27; otherwise it is 0.
            if (p != null && p.MainLevels.Count >= 2) h = Math.Round(p.MainLevels[p.MainLevels.Count - 1].Height - 3, 2);
            int idx = AddFilledRow(gridArms, Fmt(h), Fmt(2.5), Fmt(1.2), Fmt(0.3), Strings.Get("ArmBracing_Warren"), true, "0°", "", "", "");
            // The three section override cells start at 0.
            foreach (string col in new[] { "SecTop", "SecBottom", "SecBracing" }) SetSectionCell(gridArms.Rows[idx].Cells[col], 0, true);
            SchedulePreview();
        }

        private void WriteArms(TowerParameters p)
        {
            if (gridArms == null) return;
            // Rows are cleared and rebuilt. A null list is treated as empty, and null arms are
            // skipped.
            gridArms.Rows.Clear();
            foreach (CrossArm a in p.CrossArms ?? new List<CrossArm>())
            {
                if (a == null) continue;
                int r = AddFilledRow(gridArms, Fmt(a.AttachHeight), Fmt(a.Length), Fmt(a.RootDepth), Fmt(a.TipDepth),
                    Strings.Get("ArmBracing_" + a.Bracing.ToString()), a.BothSides, a.Orientation == 90 ? "90°" : "0°", "", "", "");
                SetSectionCell(gridArms.Rows[r].Cells["SecTop"], a.SectionTopChord, true);
                SetSectionCell(gridArms.Rows[r].Cells["SecBottom"], a.SectionBottomChord, true);
                SetSectionCell(gridArms.Rows[r].Cells["SecBracing"], a.SectionBracing, true);
            }
            nudPeak.Value = Dec(p.PeakHeight, nudPeak);
            nudSecPeak.Value = Dec(p.SectionPeak, nudSecPeak);
        }

        private void ReadArms(TowerParameters p, ReadResult r)
        {
            if (gridArms == null) return;
            // The arm list is replaced outright, so the parameters hold exactly the grid's current
            // rows.
            p.CrossArms = new List<CrossArm>();
            DataGridViewComboBoxColumn bCol = (DataGridViewComboBoxColumn)gridArms.Columns["ArmBracing"];
            for (int i = 0; i < gridArms.Rows.Count; i++)
            {
                // Text not found among the bracing items gives index -1, which is read as bracing
                // 0.
                int bi = bCol.Items.IndexOf(CellText(gridArms.Rows[i].Cells["ArmBracing"]));
                p.CrossArms.Add(new CrossArm
                {
                    AttachHeight = ReadDouble(r, gridArms, i, "AttachHeight", 0, false), Length = ReadDouble(r, gridArms, i, "Length", 0, false),
                    RootDepth = ReadDouble(r, gridArms, i, "RootDepth", 0, false), TipDepth = ReadDouble(r, gridArms, i, "TipDepth", 0, true),
                    Bracing = (ArmBracing)(bi < 0 ? 0 : bi), BothSides = CellBool(gridArms.Rows[i].Cells["Both"]),
                    Orientation = CellText(gridArms.Rows[i].Cells["Orientation"]).StartsWith("90", StringComparison.Ordinal) ? 90 : 0,
                    SectionTopChord = ReadSectionCell(gridArms, i, "SecTop"), SectionBottomChord = ReadSectionCell(gridArms, i, "SecBottom"),
                    SectionBracing = ReadSectionCell(gridArms, i, "SecBracing")
                });
            }
            // Peak height and peak section come from the controls below the grid, not from the
            // rows.
            p.PeakHeight = (double)nudPeak.Value;
            p.SectionPeak = (int)nudSecPeak.Value;
        }

        private DataGridView BuildNodesGrid()
        {
            // The read-only grid is docked to the bottom with a fixed height of 150.
            gridNodes = MakeReadOnlyGrid();
            gridNodes.Dock = DockStyle.Bottom;
            gridNodes.Height = 150;
            AddReadOnlyColumn(gridNodes, "Name", "Col_NodeName", 160);
            AddReadOnlyColumn(gridNodes, "X", "Col_X", 80);
            AddReadOnlyColumn(gridNodes, "Y", "Col_Y", 80);
            AddReadOnlyColumn(gridNodes, "Z", "Col_Z", 80);
            return gridNodes;
        }

        private void FillNodesGrid(TowerGeometry? g)
        {
            if (gridNodes == null) return;
            // Rows are cleared first, so a null geometry leaves the grid empty.
            gridNodes.Rows.Clear();
            if (g == null) return;
            foreach (KeyValuePair<string, int> kv in g.NamedNodes)
            {
                TowerNode n = g.Nodes[kv.Value];
                // Each named node is listed with its coordinates in N3 format, so 1234.5 prints as
                // 1,234.500 in an English culture.
                gridNodes.Rows.Add(kv.Key, n.X.ToString("N3", CultureInfo.CurrentCulture), n.Y.ToString("N3", CultureInfo.CurrentCulture), n.Z.ToString("N3", CultureInfo.CurrentCulture));
            }
        }
    }
}
