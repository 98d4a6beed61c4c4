/*
 * Wires the Design, One Click, Mast and Loads buttons of the Tower form and turns the engine's
 * design, optimization, connection-tag, loop, library, weight and warning results into localized
 * text. One Click runs GenerateAsync, then OnLoads, then OnDesign, and stops when the
 * lastGenerateOk or lastLoadsOk flag is still false after its step. The oneClickSp20 and
 * oneClickStart flags are raised only around the matching step, so the called step can tell it is
 * part of the chain. Design parameters are kept as JSON under "designParams" in the add-in
 * settings, and a blob that cannot be read falls back to defaults. The static hook fields replace
 * message boxes and dialogs so tests can run without a UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// The Tower form: geometry, loads, design and the One Click chain that runs them in order.
    /// </summary>
    internal sealed partial class TowerForm : Form
    {
        private readonly IAMSApi api;
        /// <summary>
        /// May be null; every read and write of settings in this part checks for null first and
        /// then skips loading or saving.
        /// </summary>
        private readonly IAddInSettings settings;
        private ToolTip tips;
        private ErrorProvider errorProvider;
        private ComboBox cmbPreset;
        private Button btnLoadPreset, btnOpen, btnSave;
        private TabControl tabs;
        private DataGridView gridMain, gridSegments, gridTriangles, gridAdditional;
        private NumericUpDown nudChord, nudBracing, nudHorizontal, nudAdditional;
        private TextBox txtChordName, txtBracingName, txtHorizontalName, txtAdditionalName;
        private CheckBox chkClearModel, chkNestOffsets;
        private Button btnGenerate, btnCancel;
        private ProgressBar progressBar;
        private Label lblStatus, lblSummary;
        private ListView lstIssues;
        private TowerView3D view3d;
        private Timer previewTimer;
        private CheckBox chkFaceEdges;
        private bool? faceEdgesState;
        private const string SettingLastParameters = "lastParameters";
        private const string SettingClearModel = "clearModel";
        private const string SettingFaceEdges = "showFaceEdges";
        private const string SettingNestOffsets = "nestOffsets";
        private bool suppressEvents = false;
        /// <summary>
        /// Reentrancy guard checked first by OnDesign, OnOneClick and OnMast; OnDesign sets it and
        /// releases it through SetBusy(false) in a finally block.
        /// </summary>
        private bool busy = false;
        private AmsLanguage? pendingLanguage = null;
        private IProgressScope activeScope = null;
        private TowerGeometry currentGeometry = null;
        private ValidationResult currentValidation = null;
        private AngleReport currentAngles;
        private Button btnDesign, btnOneClick, btnMast, btnLoads;
        private DataGridView gridArms, gridNodes, gridPlat, gridBill;
        private NumericUpDown nudPeak, nudSecPeak;
        private ComboBox cmbTowerType, cmbPoleShape;
        private NumericUpDown nudMonoH, nudMonoBaseD, nudMonoTopD, nudMonoSeg, nudMonoThk, nudMonoMaxLen, nudMonoSecPole;
        private CheckBox chkMonoAuto;
        private DataGridView gridMonoSeg;
        private ComboBox cmbLegs;
        private NumericUpDown[] nudExt;
        private NumericUpDown nudMast, nudMastSeg, nudHip, nudSecRed, nudSecMast, nudSecHip;
        private TextBox txtAttach;
        private CheckBox chkOpenLeg;
        private ComboBox cmbOpenStiff;
        private NumericUpDown nudOpenH, nudSecOpenLeg, nudSecOpenBr, nudSecOpenDia;
        private TabPage tabLayout;
        private ComboBox cmbGuyType, cmbGuyLegs, cmbGuyBracing;
        private NumericUpDown nudGuyH, nudGuyW, nudGuyPanel;
        private DataGridView gridGuy, gridGroups;
        private CheckBox chkGuyRelease;
        private ComboBox cmbGranularity;
        private CheckBox chkWriteGroups;
        private TextBox txtGroupPrefix;
        private ComboBox cmbColour;
        private ComboBox cmbRotation;
        private ComboBox cmbSupport;
        private bool? sectionApiAvailable;
        /// <summary>
        /// Reset to false by OnOneClick before OnLoads runs; the chain continues to Design only if
        /// the loads step sets it back to true.
        /// </summary>
        private bool lastLoadsOk = false;
        /// <summary>
        /// Reset to false by OnOneClick before GenerateAsync; only a true value set during that
        /// call lets the chain continue to Loads.
        /// </summary>
        private bool lastGenerateOk = false;
        /// <summary>
        /// True only while OnOneClick is calling OnLoads, and cleared in a finally block even if
        /// OnLoads throws.
        /// </summary>
        private bool oneClickSp20 = false;
        /// <summary>
        /// True only while OnOneClick is calling OnDesign; PrepareDesign copies it into the
        /// session's StartOneClick.
        /// </summary>
        private bool oneClickStart = false;
        /// <summary>
        /// Handed unchanged to the design session as its LoadPlan.
        /// </summary>
        private TowerLoadPlan lastLoadPlan = null;
        private const string SettingWindIce = "windIceParams";
        private bool windIceLoaded = false;
        private const string SettingDesign = "designParams";
        private const int MaxLegendEntries = 24;
        /// <summary>
        /// Test seams: when one of these hooks is non-null, it is used instead of the matching
        /// dialog or prompt.
        /// </summary>
        internal static Func<PreviewConfirmData, bool> ConfirmHook = null;
        public static Func<TowerLoadsDialogData, bool> LoadsDialogHook = null;
        public static Func<TowerForcesReport, bool> ForcesHook = null;
        internal static Func<TagConfirmData, bool> TagConfirmHook = null;
        internal static Func<int, List<SectionEntry>, string, int> PickHook = null;
        // When set, receives the session instead of the Design dialog opening (headless test seam).
        public static Action<TowerDesignSession> DesignDialogHook = null;
        /// <summary>
        /// When set, its return value replaces the Yes/No answer of the One Click intro prompt.
        /// </summary>
        internal static Func<bool> OneClickConfirmHook = null;
        // When set, the Mast dialog instance is handed to this instead of ShowDialog; tests capture it.
        internal static Action<TowerMastForm> MastDialogHook = null;
        private List<SectionEntry> sectionCatalog = null;
        private string sectionCatalogError = null;
        private bool sectionCatalogLoaded = false;
        private List<SectionEntry> amsSectionCatalog = null;
        private const int SectionPickButtonWidth = 22;
        private const string SectionCellKindTag = "SectionCell";
        private bool sectionEditArmed = false;
        internal const int PendingIdBase = 90001;
        private const string SettingPendingSections = "pendingSections";
        private List<PendingSection> pendingSections;
        internal Dictionary<int, int> pendingPartialMap = new Dictionary<int, int>();

        /// <summary>The Design! button, between Generate and OK.</summary>
        private Button BuildDesignButton()
        {
            // Uses tips for its tooltip, so the ToolTip must exist before this builder is called.
            btnDesign = new Button
            {
                Text = Strings.Get("Btn_Design"),
                AutoSize = true,
                Height = 28,
                UseVisualStyleBackColor = true,
                Margin = new Padding(3, 4, 12, 3),
            };
            // Goes through OnDesign, so a click while busy does nothing.
            btnDesign.Click += (s, e) => this.OnDesign();
            tips.SetToolTip(btnDesign, Strings.Get("Tip_Design"));
            return btnDesign;
        }

        /// <summary>Design params as persisted JSON — the headless / test round trip.</summary>
        public static string DesignJson(TowerDesignParams p) => JsonConvert.SerializeObject(p);

        /// <summary>Persisted JSON back into params; a wrong/unreadable blob gives the defaults, never a crash.</summary>
        public static TowerDesignParams ParseDesign(string json)
        {
            TowerDesignParams result;
            try
            {
                // A null blob becomes an empty string, which deserializes to null and so falls to
                // the defaults. Replace makes objects and lists set up by the constructor be
                // swapped for the persisted ones, not merged or appended to.
                var p = JsonConvert.DeserializeObject<TowerDesignParams>(json ?? "",
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                result = p ?? new TowerDesignParams();
            }
            catch (Exception) { result = new TowerDesignParams(); }
            // Normalize runs on every path, including the defaults, so callers always get
            // normalized params.
            return result.Normalize();
        }

        /// <summary>
        /// Everything the dialog needs, built at the host: the persisted params, and what was probed.
        /// <paramref name="messageKey"/> comes back when the button should not open at all.
        /// </summary>
        public TowerDesignSession PrepareDesign(out string messageKey)
        {
            // Stays null on success; it is set only when the method returns null.
            messageKey = null;
            // When the design API probe fails, no session is built and the caller shows the
            // Des_Unavailable message.
            if (!TowerDesignProbe.Design(api))
            {
                messageKey = "Des_Unavailable";
                return null;
            }
            // Only the group prefix is used here, to derive the tower id for the session.
            var p = ReadParametersLoose();
            TowerDesignParams design = null;
            try
            {
                // A null settings object, a blank value, a settings read error and a parse error
                // all leave design null, and the session then starts from default params.
                var json = settings == null ? null : settings.Get<string>(SettingDesign, null);
                if (!string.IsNullOrWhiteSpace(json)) design = ParseDesign(json);
            }
            catch (Exception) { design = null; }
            // Design availability is fixed to true because the probe above passed; the other
            // capabilities are probed one by one on every call.
            return new TowerDesignSession
            {
                Api = api,
                TowerId = TowerTagging.TowerIdOf(p.GroupPrefix),
                Params = (design ?? new TowerDesignParams()).Normalize(),
                DesignAvailable = true,
                FilterAvailable = TowerDesignProbe.Filter(api),
                AnalysisAvailable = TowerDesignProbe.Analysis(api),
                ExtrasAvailable = TowerDesignProbe.Extras(api),
                TagsAvailable = TowerAms215Probe.Tags(api),
                StartOneClick = oneClickStart,
                LoadPlan = lastLoadPlan,
            };
        }

        public void OnDesign()
        {
            // A second click while a design, One Click step or Mast dialog is running is ignored
            // without a message.
            if (busy) return;
            string messageKey;
            var session = PrepareDesign(out messageKey);
            // A null session means the design API is missing; the localized reason is shown and
            // busy is never set.
            if (session == null)
            {
                api.ShowMessage(Strings.Get(messageKey), Strings.Get("Des_Title"), MessageBoxIcon.Information);
                return;
            }
            // Set only after the session exists, so the early return above never leaves the form
            // locked.
            busy = true;
            try
            {
                // Either the hook or the modal dialog gets the session; both may fill
                // session.LastReport and change session.Params.
                if (DesignDialogHook != null) DesignDialogHook(session);
                else using (var dlg = new TowerDesignForm(session))
                         dlg.ShowDialog(this);
                // The status strip shows only the first line of the summary, marked as an error
                // when any member failed or the check did not run.
                if (session.LastReport != null)
                    SetStatus(DesignSummary(session.LastReport).Split('\n')[0], session.LastReport.Failed > 0 || !session.LastReport.Ran);
            }
            finally
            {
                SetBusy(false);
                try
                {
                    // The params are saved even when the dialog ran nothing, so edits made in the
                    // dialog outlive it. A failed save is logged as a warning and never thrown.
                    if (settings != null)
                    {
                        settings.Set(SettingDesign, DesignJson(session.Params));
                        settings.Save();
                    }
                }
                catch (Exception ex) { api.Log("Tower: could not save design settings: " + ex.Message, LogLevel.Warning); }
            }
        }

        /// <summary>
        /// NaN shows as "-"; other values get three decimals in the current culture, for example
        /// 0.8567 gives "0.857" (or "0,857" in a comma culture).
        /// </summary>
        private static string Ratio(double v) { return double.IsNaN(v) ? "-" : v.ToString("0.000", CultureInfo.CurrentCulture); }

        /// <summary>The shared summary — title bar, status strip and the dialog's result line read this.</summary>
        public static string DesignSummary(TowerDesignReport r)
        {
            // The checks run in order and the first state that matches decides the text; with
            // errors, only the first error is shown.
            if (r == null) return "";
            if (r.Unavailable) return Strings.Get("Des_Unavailable");
            if (r.NoTower) return Strings.Get("Loads_NoTower");
            if (r.Errors.Count > 0) return Strings.Format("Des_Error", r.Errors[0]);
            if (r.TcStale) return Strings.Get("Forces_TcStale");
            if (!r.Ran) return Strings.Format("Des_NotRun", r.Message ?? "");
            // The headline gives checked, passed and failed counts, the max ratio and the code id;
            // the notes that follow are added only when they apply.
            var lines = new System.Text.StringBuilder(Strings.Format("Des_Summary", r.Checked, r.Passed, r.Failed,
                Ratio(r.MaxRatio), r.CodeId));
            if (r.NotDesigned > 0) lines.Append(Environment.NewLine + Strings.Format("Des_NotDesigned", r.NotDesigned));
            if (r.Slender > 0) lines.Append(Environment.NewLine + Strings.Format("Des_Slender", r.Slender));
            if (!r.Extras) lines.Append(Environment.NewLine + Strings.Get("Des_NoExtras"));
            return lines.ToString();
        }

        /// <summary>
        /// Same precedence as DesignSummary: unavailable, no tower, error, then not current; only a
        /// current outcome gets the counts.
        /// </summary>
        public static string OptimizeText(TowerOptimizeOutcome o)
        {
            if (o == null) return "";
            if (o.Unavailable) return Strings.Get("Des_Unavailable");
            if (o.NoTower) return Strings.Get("Loads_NoTower");
            if (o.Error != null) return Strings.Format("Des_Error", o.Error);
            if (o.NotCurrent) return Strings.Get("Des_RunFirst");
            // The same change count and rule count are shown with the applied wording or the
            // preview wording.
            var text = new System.Text.StringBuilder(Strings.Format(
                o.Applied ? "Des_OptApplied" : "Des_OptPreview", o.ChangeCount, o.Rules));
            text.Append(Environment.NewLine + Strings.Get(o.Filtered ? "Des_OptFiltered" : "Des_OptWholeModel"));
            if (o.Blocked) text.Append(Environment.NewLine + Strings.Format("Des_OptBlocked", o.OutsideChanges));
            // The undo note appears only when changes were applied.
            if (o.Applied) text.Append(Environment.NewLine + Strings.Get(o.UndoRecorded ? "Des_Undo" : "Des_NoUndo"));
            if (!string.IsNullOrEmpty(o.Message)) text.Append(Environment.NewLine + "AMS: " + o.Message);
            return text.ToString();
        }

        public static string ConnPreviewText(TowerConnPreview p)
        {
            if (p == null) return "";
            if (p.Unavailable) return Strings.Get("Des_TagsUnavailable");
            if (p.NoTower) return Strings.Get("Loads_NoTower");
            var text = new System.Text.StringBuilder(Strings.Format("Des_ConnPreview", p.Frames, p.Set, p.Removed, p.Unchanged));
            // Categories are sorted by key so the lines come out in a stable order, and each key
            // picks its label through "Des_Cat" plus the key.
            foreach (var pair in p.PerCategory.OrderBy(x => x.Key))
                text.Append(Environment.NewLine + "  " + Strings.Get("Des_Cat" + pair.Key) + ": " + pair.Value);
            return text.ToString();
        }

        public static string ConnResultText(TowerConnResult r)
        {
            if (r == null) return "";
            if (r.Unavailable) return Strings.Get("Des_TagsUnavailable");
            if (r.NoTower) return Strings.Get("Loads_NoTower");
            // Errors report whether the model was rolled back; no counts are shown in that case.
            if (r.Error != null) return Strings.Format(r.RolledBack ? "Loads_ErrorRolledBack" : "Loads_Error", r.Error);
            // The undo note is added only when at least one tag was set or removed, since nothing
            // changed otherwise.
            return Strings.Format("Des_ConnDone", r.Frames, r.Set, r.Removed)
                + ((r.Set + r.Removed) > 0 ? Environment.NewLine + Strings.Get(r.UndoSnapshotCreated ? "Des_Undo" : "Des_NoUndo") : "");
        }

        /// <summary>
        /// Writes one line per loop pass, then the end state through the key "Des_Loop" plus End.
        /// </summary>
        public static string LoopText(TowerLoopResult r)
        {
            if (r == null) return "";
            var text = new System.Text.StringBuilder();
            foreach (var s in r.Steps)
                text.AppendLine(Strings.Format("Des_LoopStep", s.Pass, s.Failed, Ratio(s.MaxRatio), s.Changes,
                    Strings.Get(s.Applied ? "Des_Yes" : "Des_No")));
            text.Append(Strings.Get("Des_Loop" + r.End));
            // TcStale and Blocked reasons are turned into localized text; any other reason string
            // is shown as it is.
            if (!string.IsNullOrEmpty(r.Reason))
                text.Append(" (" + (r.Reason == "TcStale" ? Strings.Get("Forces_TcStale")
                    : r.Reason == "Blocked" ? Strings.Format("Des_OptBlocked", "") : r.Reason) + ")");
            return text.ToString();
        }

        // -- One Click ------------------------------------------------------------------------

        public static string CodeText(TowerCodeSelect c)
        {
            if (c == null) return "";
            // A missing previous or active code is shown as "?", and a null Implemented list
            // becomes an empty list.
            var s = Strings.Format(c.MessageKey, c.Wanted, string.IsNullOrEmpty(c.Previous) ? "?" : c.Previous,
                string.IsNullOrEmpty(c.Active) ? "?" : c.Active, string.Join(", ", c.Implemented ?? new string[0]));
            // Any error from the code selection goes on its own line under the summary.
            return c.Error == null ? s : s + Environment.NewLine + c.Error;
        }

        /// <summary>
        /// Stop states win over the plan: unavailable, no tower, then no analysis.
        /// </summary>
        public static string OneClickPlanText(TowerOneClickPlan p)
        {
            if (p == null) return "";
            if (p.Unavailable) return Strings.Get("Des_Unavailable");
            if (p.NoTower) return Strings.Get("One_EndNoTower");
            if (p.NoAnalysis) return Strings.Get("One_EndNoAnalysis");
            var text = new System.Text.StringBuilder();
            text.AppendLine(Strings.Format("One_PlanHeader", p.Frames, p.MaxLoops));
            text.AppendLine(CodeText(p.Code));
            text.AppendLine(Strings.Get(p.Filtered ? "Des_OptFiltered" : "Des_OptWholeModel"));
            text.AppendLine(Strings.Get("One_PlanSteps"));
            text.Append(Strings.Get("One_WeightRule"));
            // With result false the library section describes what would be imported; an empty
            // section adds nothing.
            var library = LibraryText(p.Library, false);
            if (library.Length > 0) text.Append(Environment.NewLine + library);
            return text.ToString();
        }

        /// <summary>
        /// Converts square metres to square centimetres, so 0.00125 becomes "12.5"; NaN shows as
        /// "?".
        /// </summary>
        private static string Cm2(double area) { return double.IsNaN(area) ? "?" : (area * 10000.0).ToString("0.##", CultureInfo.CurrentCulture); }

        /// <summary>
        /// The result flag picks the closing line: false describes the planned import, true
        /// describes the import outcome.
        /// </summary>
        public static string LibraryText(TowerLibraryPlan l, bool result)
        {
            if (l == null) return "";
            if (l.ApiMissing) return Strings.Get("One_LibApiMissing");
            if (l.LibraryMissing) return Strings.Format("One_LibNotFound", l.Library);
            var text = new System.Text.StringBuilder();
            text.Append(Strings.Format("One_LibHeader", l.Library, string.IsNullOrEmpty(l.Type) ? Strings.Get("One_LibAll") : l.Type, l.MaxPerGroup));
            foreach (var g in l.Groups)
            {
                text.Append(Environment.NewLine);
                var type = string.IsNullOrEmpty(g.Type) ? Strings.Get("One_LibAll") : g.Type;
                // An unusable group shows its own problem key when there is one, otherwise the
                // empty-group text, and the group summary is skipped.
                if (!g.Usable)
                {
                    text.Append(Strings.Format(g.Problem.Length > 0 ? g.Problem : "One_LibGroupEmpty", g.Group, type, g.Listed));
                    continue;
                }
                // The area range and the name range come from the first and last chosen sections;
                // with one chosen section only its name is shown, and with several it reads "first
                // .. last".
                text.Append(Strings.Format("One_LibGroup", g.Group, type, g.Listed, g.Eligible, g.Chosen.Count,
                    Cm2(g.Chosen[0].Area), Cm2(g.Chosen[g.Chosen.Count - 1].Area),
                    g.MaterialName, g.MaterialIndex, g.Chosen[0].Name + (g.Chosen.Count > 1 ? " .. " + g.Chosen[g.Chosen.Count - 1].Name : "")));
            }
            text.Append(Environment.NewLine);
            // Planning text gives the import count only when the plan is active.
            if (!result)
                text.Append(l.Active ? Strings.Format("One_LibToImport", l.ToImport) : Strings.Get("One_LibNothing"));
            else if (l.Imported)
            {
                text.Append(Strings.Format("One_LibImported", l.ImportCalls, l.Existing));
                if (l.MaterialMismatch > 0) text.Append(Environment.NewLine + Strings.Format("One_LibMismatch", l.MaterialMismatch));
            }
            else if (!string.IsNullOrEmpty(l.ImportError))
                text.Append(Strings.Format(l.ImportErrorCode == "MaterialNotFound" ? "One_LibMaterialNotFound" : "One_LibImportFailed", l.ImportError));
            else
                text.Append(Strings.Get("One_LibNothing"));
            return text.ToString();
        }

        public static string WeightText(TowerWeightResult w)
        {
            // A null result and an unavailable weight API both give the same "no API" text.
            if (w == null || !w.Available) return Strings.Get("One_WeightNoApi");
            // When any member lacks a section area, no total is shown, only how many of the
            // members are missing.
            if (w.MissingArea > 0) return Strings.Format("One_WeightIncomplete", w.MissingArea, w.Members);
            // The total appears in kilograms and in tonnes, for example 1234.56 kg gives "1234.6"
            // and "1.235".
            var kg = w.TotalKg.ToString("0.0", CultureInfo.CurrentCulture);
            var t = (w.TotalKg / 1000.0).ToString("0.000", CultureInfo.CurrentCulture);
            var line = Strings.Format("One_Weight", kg, t, w.Members);
            // A note on the fallback density is added only when one was used, that is when it is
            // above zero.
            return w.FallbackDensity > 0 ? line + " " + Strings.Format("One_WeightFallback", w.FallbackDensity) : line;
        }

        /// <summary>
        /// Sections are added in a fixed order: code choice, library outcome, loop steps, code
        /// used, counts, weight, then the end state and details.
        /// </summary>
        public static string OneClickText(TowerOneClickResult r)
        {
            if (r == null) return "";
            var text = new System.Text.StringBuilder();
            if (r.Code != null) text.AppendLine(CodeText(r.Code));
            var library = LibraryText(r.Library, true);
            if (library.Length > 0) text.AppendLine(library);
            if (r.Loop != null) text.AppendLine(LoopText(r.Loop));
            if (!string.IsNullOrEmpty(r.CodeUsed)) text.AppendLine(Strings.Format("One_CodeUsed", r.CodeUsed));
            text.AppendLine(Strings.Format("One_Counts", r.Checked, r.Passed, r.Failed, r.Insufficient.Count, Ratio(r.MaxRatio)));
            text.AppendLine(WeightText(r.Weight));
            text.Append(Strings.Get("One_End" + r.End));
            // A reason is shown only for a Stopped end; TcStale is turned into localized text.
            if (r.End == "Stopped" && !string.IsNullOrEmpty(r.Reason))
                text.Append(" (" + (r.Reason == "TcStale" ? Strings.Get("Forces_TcStale") : r.Reason) + ")");
            // One line per insufficient member, with the reason localized through "One_Reason"
            // plus its code.
            foreach (var i in r.Insufficient)
                text.Append(Environment.NewLine + Strings.Format("One_InsLine", i.Frame, i.Group, i.Section, Strings.Get("One_Reason" + i.Reason)));
            if (r.Flipped.Count > 0)
            {
                text.Append(Environment.NewLine + Strings.Format("One_FlipHeader", r.Flipped.Count));
                foreach (var f in r.Flipped) text.Append(Environment.NewLine + Strings.Format("One_FlipLine", f.Frame, f.Group, f.FromName, f.ToName, f.SeenPass));
            }
            // The best-pass note is written only when the run ended in oscillation and a best pass
            // was recorded.
            if (r.BestPass > 0 && r.End == "Oscillation")
                text.Append(Environment.NewLine + Strings.Format(r.BestRestored ? "One_BestRestored" : "One_BestKept", r.BestPass));
            if (!string.IsNullOrEmpty(r.RestoreError)) text.Append(Environment.NewLine + Strings.Format("One_BestRestoreFailed", r.RestoreError));
            if (r.Code != null && r.Code.Scoped) text.Append(Environment.NewLine + Strings.Format("One_CodeScoped", r.Code.Active));
            // Reports whether the code choice the run changed was restored; a failure is reported, not papered over.
            if (r.Code != null && (r.Code.Written || r.Code.Scoped) && !string.IsNullOrEmpty(r.Code.Previous))
                text.Append(Environment.NewLine + (r.Code.Restored
                    ? Strings.Format("One_CodeRestored", r.Code.Previous)
                    : Strings.Format("One_CodeRestoreFailed", r.Code.Previous, r.Code.RestoreError ?? "")));
            return text.ToString();
        }

        /// <summary>The One Click button. It clicks the buttons you would click — no hidden calculation.</summary>
        private Button BuildOneClickButton()
        {
            btnOneClick = new Button
            {
                Text = Strings.Get("Btn_OneClick"),
                AutoSize = true,
                Height = 28,
                UseVisualStyleBackColor = true,
                Margin = new Padding(3, 4, 12, 3),
            };
            // The async handler awaits OnOneClick, which catches its own exceptions, so errors
            // reach the log and a message box.
            btnOneClick.Click += async (s, e) => await OnOneClick();
            tips.SetToolTip(btnOneClick, Strings.Get("Tip_OneClick"));
            return btnOneClick;
        }

        /// <summary>
        /// Geometry, then Loads (writes to the model), then Design. Each is refused with its own reason.
        /// </summary>
        public async Task OnOneClick()
        {
            // Asks for confirmation before anything runs, because the chain writes loads into the
            // model.
            if (busy) return;
            var ok = OneClickConfirmHook != null
                ? OneClickConfirmHook()
                : MessageBox.Show(this, Strings.Get("One_Intro"), Strings.Get("Title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (!ok) return;
            try
            {
                // Cleared first so that a success left over from an earlier Generate cannot let
                // this run go on after a failed one.
                lastGenerateOk = false;
                await GenerateAsync();
                if (!lastGenerateOk) { SetStatus(Strings.Get("One_StopGenerate"), true); return; }
                lastLoadsOk = false;
                oneClickSp20 = true;
                // Loads run with oneClickSp20 raised only for this call; the finally lowers it
                // even when OnLoads throws.
                try { OnLoads(); } finally { oneClickSp20 = false; }
                if (!lastLoadsOk) { SetStatus(Strings.Get("One_StopLoads"), true); return; }
                oneClickStart = true;
                // Design opens with oneClickStart raised, so the session it builds is marked as
                // started from One Click.
                try { OnDesign(); } finally { oneClickStart = false; }
            }
            catch (Exception ex)
            {
                // The full exception, with its stack, goes to the log; the user sees only its
                // message, both in the status strip and in a message box.
                api.Log("Tower one click failed: " + ex, LogLevel.Error);
                SetStatus(Strings.Format("Msg_Failed", ex.Message), true);
                api.ShowMessage(Strings.Format("Msg_Failed", ex.Message), Strings.Get("Title"), MessageBoxIcon.Error);
            }
        }

        /// <summary>The Mast button: no apply of its own - it sends the tower to the editor that runs the guy build.</summary>
        private Button BuildMastButton()
        {
            btnMast = new Button
            {
                Text = Strings.Get("Btn_Mast"),
                AutoSize = true, Height = 28, UseVisualStyleBackColor = true, Margin = new Padding(3, 4, 12, 3),
            };
            // Goes through OnMast, so a click while busy is ignored.
            btnMast.Click += (s, e) => OnMast();
            tips.SetToolTip(btnMast, Strings.Get("Tip_GuyMast"));
            return btnMast;
        }

        /// <summary>
        /// Opens the selected tower's guys and mast sections for editing in the mast dialog.
        /// </summary>
        public void OnMast()
        {
            if (busy) return;
            // Without the mast API, the user gets an information message and no dialog is created.
            if (!TowerMast.Available(api))
            {
                api.ShowMessage(Strings.Get("Mast_NoApi"), Strings.Get("Mast_Title"), MessageBoxIcon.Information);
                return;
            }
            // The tower to edit is found from the group prefix now typed in the form, even if the
            // parameters are incomplete.
            var tower = TowerTagging.TowerIdOf(ReadParametersLoose().GroupPrefix);
            using (var dlg = new TowerMastForm(api, tower))
            {
                // The hook receives the dialog inside the using block, so the dialog is disposed
                // once the hook returns and must not be kept for later use.
                if (MastDialogHook != null) { MastDialogHook(dlg); return; }
                dlg.ShowDialog(this);
            }
        }

        /// <summary>The Loads button.</summary>
        private Button BuildLoadsButton()
        {
            btnLoads = new Button
            {
                Text = Strings.Get("Btn_Loads"),
                AutoSize = true,
                Height = 28,
                UseVisualStyleBackColor = true,
                Margin = new Padding(3, 4, 12, 3),
            };
            // Calls OnLoads directly, the same entry One Click uses, but without the oneClickSp20
            // flag raised.
            btnLoads.Click += (s, e) => OnLoads();
            tips.SetToolTip(btnLoads, Strings.Get("Tip_Loads"));
            return btnLoads;
        }

        public static string WarningText(string w)
        {
            // Warnings have the form "Key:tail", split at the first colon only, so "NoLevel:12"
            // gives key NoLevel and tail "12", and any later colons stay in the tail.
            var colon = w.IndexOf(':');
            var key = colon < 0 ? w : w.Substring(0, colon);
            var tail = colon < 0 ? "" : w.Substring(colon + 1);
            switch (key)
            {
                case "NoLevel": return Strings.Format("Loads_WarnNoLevel", tail);
                case "NoGroup": return Strings.Format("Loads_WarnNoGroup", tail);
                case "ComboLine": return Strings.Format("Loads_WarnComboLine", tail);
                case "ComboSkipped": return Strings.Format("Loads_WarnComboSkipped", tail);
                case "WiBad": return Strings.Format("Wi_WarnBad", tail);
                case "WiNoLattice": return Strings.Get("Wi_WarnNoLattice");
                case "WiDefaultWidth": return Strings.Format("Wi_WarnDefaultWidth", tail);
                case "WiSkippedMembers": return Strings.Format("Wi_WarnSkipped", tail);
                case "WiManualIgnored": return Strings.Get("Wi_WarnManualIgnored");
                case "Sp20Unverified": return Strings.Get("Wi_Sp20Unverified");
                case "Sp20Simple":
                {
                    // The Sp20 tails hold two values separated by ';'; a missing second value
                    // becomes an empty string.
                    var p = tail.Split(';'); return Strings.Format("Wi_WarnSp20Simple", p[0], p.Length > 1 ? p[1] : "");
                }
                case "Sp20Dyn":
                {
                    var p = tail.Split(';'); return Strings.Format("Wi_WarnSp20Dyn", p[0], p.Length > 1 ? p[1] : "");
                }
                case "Sp20NoPulsation": return Strings.Get("Wi_WarnSp20NoPuls");
                case "Sp20IceHigh": return Strings.Get("Wi_WarnSp20IceHigh");
                case "Sp20IceV": return Strings.Get("Wi_WarnSp20IceV");
                case "Sp20High": return Strings.Get("Wi_WarnSp20High");
                // Any key not listed here is reported as the no-geometry warning.
                default: return Strings.Get("Loads_WarnNoGeometry");
            }
        }
    }
}
