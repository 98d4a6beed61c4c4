/*
 * Runs the tower generation workflow behind the dialog and the helpers around it. Double-clicking
 * a validation issue opens the tab and grid row it names. Generate runs a chain of checks and
 * prompts: preview, warnings, preview edits, clear-model counts, tags and the pending-section
 * preflight. It then hands the geometry and a TowerWriteOptions to AmsTowerWriter.WriteAsync under
 * a cancellable progress scope and turns the result into a multi-line summary. The fields busy and
 * activeScope are shared during a run: SetBusy locks the controls, OnCancel signals the scope, and
 * OnFormClosing refuses to close. Save, open, settings persistence and cell parsing helpers report
 * bad cells both on the cell and in a ReadResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>
        /// Sends the user to the tab and grid row where the first selected issue comes from. The
        /// tab indices are fixed numbers (0 main, 1 segments, 2 triangles, 3 additional, 4 groups,
        /// 5 layout, 6 arms, 7 monopole, 8 guyed), so changing the tab order means updating this
        /// switch. Areas with no case fall back to tab 4.
        /// </summary>
        private void OnIssueDoubleClick(object sender, EventArgs e)
        {
            if (lstIssues.SelectedItems.Count == 0)
            {
                return;
            }

            // Items whose Tag is not a ValidationIssue give null through the as-cast and are
            // ignored instead of throwing.
            var issue = lstIssues.SelectedItems[0].Tag as ValidationIssue;
            if (issue == null)
            {
                return;
            }

            switch (issue.Area)
            {
                case IssueArea.MainLevels:
                    tabs.SelectedIndex = 0;
                    SelectRow(gridMain, issue.Row);
                    break;
                case IssueArea.Segments:
                    tabs.SelectedIndex = 1;
                    SelectRow(gridSegments, issue.Row);
                    break;
                case IssueArea.Triangles:
                    tabs.SelectedIndex = 2;
                    SelectRow(gridTriangles, issue.Row);
                    break;
                case IssueArea.AdditionalLevels:
                    tabs.SelectedIndex = 3;
                    SelectRow(gridAdditional, issue.Row);
                    break;
                case IssueArea.Layout:
                    // The layout tab.
                    tabs.SelectedIndex = 5;
                    break;
                case IssueArea.Groups:
                    tabs.SelectedIndex = 4;
                    break;
                case IssueArea.Arms:
                    tabs.SelectedIndex = 6;
                    // A negative Row marks an issue that belongs to no row, so only the tab
                    // changes.
                    if (issue.Row >= 0)
                    {
                        SelectRow(gridArms, issue.Row);
                    }
                    break;
                case IssueArea.Guyed:
                    tabs.SelectedIndex = 8;
                    if (issue.Row >= 0)
                    {
                        SelectRow(gridGuy, issue.Row);
                    }
                    break;
                case IssueArea.Monopole:
                    tabs.SelectedIndex = 7;
                    if (issue.Row >= 0)
                    {
                        // Monopole issues can sit in either of two grids. A Field that starts with
                        // "Plat" (ordinal, so case-sensitive) selects gridPlat; any other Field,
                        // including null, selects gridMonoSeg.
                        SelectRow(issue.Field != null
                            && issue.Field.StartsWith("Plat", StringComparison.Ordinal)
                            ? gridPlat : gridMonoSeg, issue.Row);
                    }
                    break;
                default:
                    tabs.SelectedIndex = 4;
                    break;
            }
        }

        private static void SelectRow(DataGridView g, int row)
        {
            // Rows out of range, including every row of an empty grid, are ignored, so an issue
            // with a stale row index cannot throw.
            if (row < 0 || row >= g.Rows.Count)
            {
                return;
            }

            g.ClearSelection();
            g.Rows[row].Selected = true;
            if (g.Columns.Count > 1)
            {
                // Setting CurrentCell moves the grid to the row. Inside this guard the index
                // always works out to 1; with 5 columns, Math.Min(1, 4) gives 1.
                g.CurrentCell = g.Rows[row].Cells[Math.Min(1, g.Columns.Count - 1)];
            }
        }

        private void SetStatus(string text, bool error)
        {
            lblStatus.Text = text;
            // Every call sets the colour as well as the text, so a normal message also clears the
            // red of an earlier error.
            lblStatus.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is vetoed while a generation holds the progress scope and the locked
            // controls. Otherwise settings are saved before the base handler runs.
            if (busy)
            {
                e.Cancel = true;
                SetStatus(Strings.Get("Msg_BusyClose"), true);
                return;
            }

            SaveSettings();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// This is an async void handler, so an exception escaping GenerateAsync would surface on
        /// the UI context; it is caught here, logged with its stack, shown in the status bar and in
        /// a message box. The busy check ignores clicks while a run is active.
        /// </summary>
        private async void OnGenerate(object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            try
            {
                await GenerateAsync();
            }
            catch (Exception ex)
            {
                api.Log("Tower generation failed: " + ex, LogLevel.Error);
                SetStatus(Strings.Format("Msg_Failed", ex.Message), true);
                api.ShowMessage(Strings.Format("Msg_Failed", ex.Message), Strings.Get("Title"), MessageBoxIcon.Error);
            }
        }

        private async Task GenerateAsync()
        {
            // The preview is rebuilt first so that currentGeometry and currentValidation reflect
            // the latest grid contents. A null geometry stops the run before any prompt appears.
            RefreshPreview();
            var geometry = currentGeometry;
            if (geometry == null)
            {
                SetStatus(Strings.Get("Msg_FixErrors"), true);
                return;
            }

            var title = Strings.Get("Title");
            // Warnings need explicit consent. Declining returns without touching the status text.
            if (currentValidation != null && currentValidation.HasWarnings
                && !api.ShowConfirm(Strings.Get("Msg_ConfirmWarnings"), title))
            {
                return;
            }

            var clearModel = chkClearModel.Checked;

            // When edits were just folded into the preview, have the user
            // affirm the geometry that is about to be written.
            bool rebuilt;
            // Through rebuilt, ConfirmPreviewWithEdits reports whether the preview has to be
            // rebuilt. In that case the geometry is read again so the write uses the rebuilt
            // model.
            bool confirmed = ConfirmPreviewWithEdits(geometry, clearModel, out rebuilt);
            if (rebuilt)
            {
                RefreshPreview();
                geometry = currentGeometry;
                // The error check applies only to a confirmed run; a declined confirmation falls
                // through to the Ready branch below.
                if (confirmed
                    && (geometry == null
                        || (currentValidation != null && currentValidation.HasErrors)))
                {
                    SetStatus(Strings.Get("Msg_FixErrors"), true);
                    return;
                }
            }

            if (!confirmed)
            {
                SetStatus(Strings.Get("Lbl_Ready"), false);
                return;
            }

            // Destructive clear-model: say how much is about to go.
            if (clearModel)
            {
                int cables, links;
                // The count prompt appears only when the counts could be read and at least one
                // cable or link exists. If TryCounts returns false, the run goes on without this
                // extra prompt.
                if (TowerAms221.TryCounts(api, out cables, out links)
                    && (cables > 0 || links > 0))
                {
                    if (!api.ShowConfirm(
                            Strings.Format("Msg_ConfirmClearCablesLinks", cables, links), title))
                    {
                        SetStatus(Strings.Get("Lbl_Ready"), false);
                        return;
                    }
                }
            }

            // Parameters are read after all geometry prompts. They feed the tag prompt and the
            // group options. ConfirmTags returns, through its out parameters, whether tags will be
            // written and which frames to replace.
            var parameters = ReadParametersLoose();
            bool willWriteTags;
            List<int> replaceFrames;
            if (!ConfirmTags(geometry, parameters, clearModel, out willWriteTags,
                    out replaceFrames))
            {
                SetStatus(Strings.Get("Lbl_Ready"), false);
                return;
            }

            // Pending sections are checked before anything is written. A non-null string is the
            // reason to stop, and the run returns before SetBusy, so the form stays editable.
            string pendingError = PendingSections.Count > 0 ? PendingPreflight(PendingSections) : null;
            if (pendingError != null)
            {
                var msg = Strings.Format("Msg_PendingWriteFailed", pendingError);
                SetStatus(Strings.Get("Msg_FixErrors"), true);
                api.Log("Tower: " + msg, LogLevel.Warning);
                api.ShowMessage(msg, title, MessageBoxIcon.Warning);
                return;
            }

            // From here on busy is true, and the finally block is what unlocks the form.
            // viewRefreshed ensures the view is refreshed exactly once, whichever way the run
            // ends.
            SetBusy(true);
            var viewRefreshed = false;
            try
            {
                SetStatus(Strings.Get("Lbl_Generating"), false);
                // Settings are saved before the write, so the inputs survive even if the write
                // throws.
                SaveSettings();

                // Log accumulator for the pending-section read-back.
                var pendingLog = new List<string>();

                TowerWriteResult result;
                using (var scope = api.BeginProgressScope(Strings.Get("Lbl_Generating"), true))
                {
                    // Publishing the scope lets OnCancel signal the same token that WriteAsync
                    // receives. The finally block clears it again.
                    activeScope = scope;
                    var status = Strings.Get("Lbl_Generating");
                    // Groups are passed only when WriteGroups is set. Nest offsets default to on
                    // when the form has no chkNestOffsets control.
                    var options = new TowerWriteOptions
                    {
                        ClearModelFirst = clearModel,
                        TransactionName = Strings.Get("Undo_Name"),
                        Support = SelectedSupport,
                        Groups = parameters.WriteGroups ? geometry.Groups : null,
                        GroupPrefix = parameters.GroupPrefix,
                        ApplyNestOffsets = chkNestOffsets == null || chkNestOffsets.Checked,
                        WriteTags = willWriteTags,
                        ReplaceFrames = replaceFrames,
                    };
                    if (PendingSections.Count > 0)
                    {
                        // The resolver is attached only when sections are pending. It appends to
                        // pendingLog, which is flushed after the write so its lines appear
                        // together in the log.
                        options.ResolvePendingSections =
                            () => ResolvePendingSections(api, pendingLog);
                    }

                    result = await AmsTowerWriter.WriteAsync(api, geometry, options,
                        scope.Token, pct =>
                        {
                            // The reported percentage is clamped before it reaches the progress
                            // bar; for example, 120 becomes 100 and -5 becomes 0.
                            progressBar.Value = Math.Max(0, Math.Min(100, pct));
                            scope.Report(pct, status);
                        });
                }

                // The view is refreshed straight after the write and before any reporting, so the
                // model is shown even when reporting returns early.
                api.RefreshView();
                viewRefreshed = true;

                if (result.PendingSectionMap != null && result.PendingSectionMap.Count > 0)
                {
                    ApplyPendingMap(result.PendingSectionMap);
                }

                // When the section read-back failed, whatever mapping sits in pendingPartialMap is
                // applied from a copy, the collected log is flushed, and the run returns. The
                // normal summary, rejected-member warnings and cancel report are then not shown.
                if (result.PendingSectionError != null)
                {
                    // The section read-back failed: apply the partial map,
                    // flush the accumulated log and report the failure.
                    if (pendingPartialMap != null && pendingPartialMap.Count > 0)
                    {
                        ApplyPendingMap(new Dictionary<int, int>(pendingPartialMap));
                    }
                    foreach (var line in pendingLog)
                    {
                        api.Log("Tower: " + line, LogLevel.Info);
                    }
                    var pendingMsg = Strings.Format("Msg_PendingWriteFailed", result.PendingSectionError);
                    SetStatus(Strings.Get("Msg_FixErrors"), true);
                    api.Log("Tower: " + pendingMsg, LogLevel.Warning);
                    api.ShowMessage(pendingMsg, title, MessageBoxIcon.Warning);
                    return;
                }

                // On the success path the pending-section log is flushed before the per-member
                // errors.
                foreach (var line in pendingLog)
                {
                    api.Log("Tower: " + line, LogLevel.Info);
                }

                foreach (var error in result.Errors)
                {
                    api.Log("Tower: " + error, LogLevel.Warning);
                }

                // A cancelled run reports the frame count from the result and returns before
                // lastGenerateOk is updated.
                if (result.Cancelled)
                {
                    SetStatus(Strings.Format("Msg_DoneCancelled", result.Frames), true);
                    api.Log(Strings.Format("Log_Cancelled", result.Frames), LogLevel.Warning);
                    api.ShowMessage(Strings.Format("Msg_DoneCancelled", result.Frames), title,
                        MessageBoxIcon.Warning);
                    return;
                }

                // lastGenerateOk is true only for a run that finished without cancelling and
                // produced at least one frame.
                lastGenerateOk = result.Frames > 0;
                // The summary starts with the joint and frame counts. Each outcome that is present
                // adds one line from a resource key; some outcomes are also logged.
                var summary = Strings.Format("Msg_Done", result.Joints, result.Frames);
                if (result.CablesDeleted > 0 || result.LinksDeleted > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_CablesLinksCleared", result.CablesDeleted, result.LinksDeleted);
                    api.Log("Tower: clear model deleted " + result.CablesDeleted + " cable(s) and "
                        + result.LinksDeleted + " link(s).", LogLevel.Info);
                }
                if (result.Deleted > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_TowerReplaced", result.Deleted);
                }
                if (result.ReplaceError != null)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_TowerReplaceFailed", result.ReplaceError);
                    api.Log("Tower: replace skipped: " + result.ReplaceError, LogLevel.Warning);
                }
                if (result.Tagged > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_TagsWritten", result.Tagged);
                }
                if (result.TagError != null)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_TagsFailed", result.TagError);
                    api.Log("Tower: tags not written: " + result.TagError, LogLevel.Warning);
                }
                // Missing tag support is only logged and adds no summary line.
                if (result.TagsUnavailable)
                {
                    api.Log("Tower: design tags not written: the host API has no IAMSTagsApi (2.15 needed).",
                        LogLevel.Info);
                }
                if (result.Duplicates > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_DuplicatesSkipped", result.Duplicates);
                }
                if (result.Errors.Count > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_RejectedMembers", result.Errors.Count);
                }
                if (result.Supports > 0)
                {
                    // The resource key is built as "Sup_" plus SelectedSupport, so every support
                    // value needs a matching string.
                    summary += Environment.NewLine
                        + Strings.Format("Msg_SupportsSet", result.Supports,
                            Strings.Get("Sup_" + SelectedSupport));
                }
                if (result.SupportError != null)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_SupportsFailed", result.SupportError);
                    api.Log("Tower: supports not written: " + result.SupportError, LogLevel.Warning);
                }
                if (result.Groups > 0)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_GroupsWritten", result.Groups,
                            result.GroupMemberships);
                }
                if (result.GuyMode != null)
                {
                    // GuyMode and GuyReleaseMode are likewise used as suffixes of resource keys
                    // ("Msg_Guy_", "Msg_GuyRel_"). Release lines appear only when a guy mode is
                    // present.
                    summary += Environment.NewLine
                        + Strings.Format("Msg_Guy_" + result.GuyMode, result.Guys, result.Anchors);
                    api.Log("Tower: guys " + result.GuyMode + " (" + result.Guys + " guys, "
                        + result.Anchors + " pinned anchors)", LogLevel.Info);
                    if (result.GuyReleaseMode != null)
                    {
                        summary += Environment.NewLine
                            + Strings.Format("Msg_GuyRel_" + result.GuyReleaseMode,
                                result.GuyReleases);
                        if (result.GuyReleaseNote != null)
                        {
                            // The guy release note is shown through the same Msg_MonoSecNote
                            // format as the monopole note.
                            summary += Environment.NewLine
                                + Strings.Format("Msg_MonoSecNote", result.GuyReleaseNote);
                        }

                        api.Log("Tower: guy end releases " + result.GuyReleaseMode
                            + " (" + result.GuyReleases + ")"
                            + (result.GuyReleaseNote != null
                                ? ": " + result.GuyReleaseNote : ""), LogLevel.Info);
                    }
                }
                if (result.MonoSectionMode != null)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_MonoSec_" + result.MonoSectionMode,
                            result.MonoSections);
                    if (result.MonoSectionNote != null)
                    {
                        summary += Environment.NewLine
                            + Strings.Format("Msg_MonoSecNote", result.MonoSectionNote);
                    }

                    api.Log("Tower: monopole sections " + result.MonoSectionMode
                        + " (" + result.MonoSections + ")"
                        + (result.MonoSectionNote != null
                            ? ": " + result.MonoSectionNote : ""), LogLevel.Info);
                }
                if (result.GroupsUnavailable)
                {
                    string ver;
                    // Reading the API version is guarded so that a failure here cannot hide the
                    // message; "?" stands in for the version.
                    try { ver = api.ApiVersionInfo.ToString(); }
                    catch (Exception) { ver = "?"; }

                    summary += Environment.NewLine
                        + Strings.Format("Msg_GroupsUnavailable", ver);
                    api.Log("Tower: groups not written: the host API has no group functions (API "
                            + ver + ", 2.1 needed).", LogLevel.Warning);
                }
                if (result.GroupError != null)
                {
                    summary += Environment.NewLine
                        + Strings.Format("Msg_GroupsFailed", result.GroupError);
                    api.Log("Tower: groups not written: " + result.GroupError, LogLevel.Warning);
                }
                if (result.NamedJoints.Count > 0)
                {
                    // Named joints become "key = value" pairs separated by commas; two entries,
                    // for example, give "A = 12, B = 1".
                    var pairs = string.Join(", ", result.NamedJoints.Select(kv => kv.Key + " = " + kv.Value));
                    summary += Environment.NewLine
                        + Strings.Format("Msg_NamedJoints", pairs);
                    api.Log("Tower: named joints: " + pairs, LogLevel.Info);
                }

                api.Log(Strings.Format("Log_Created", result.Joints, result.Frames), LogLevel.Info);
                // The status label shows one line, so each line break becomes two spaces. Red text
                // and the warning icon both follow from the rejected-member count.
                SetStatus(summary.Replace(Environment.NewLine, "  "), result.Errors.Count > 0);
                api.ShowMessage(summary, title,
                    result.Errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when present. A
                // "TowerGenerator.RolledBack" entry in Data adds the rolled-back note.
                var msg = Strings.Format("Msg_GenerateFailed",
                    (ex.InnerException ?? ex).Message);
                if (ex.Data != null && ex.Data.Contains("TowerGenerator.RolledBack"))
                {
                    msg += Environment.NewLine + Strings.Get("Msg_TowerRolledBack");
                }

                try
                {
                    SetStatus(msg, true);
                    api.Log("Tower: " + msg + Environment.NewLine + ex, LogLevel.Error);
                    api.ShowMessage(msg, title, MessageBoxIcon.Error);
                }
                catch (Exception)
                {
                    // The failure display must never crash the process.
                }
            }
            finally
            {
                // One refresh per outcome.
                if (!viewRefreshed)
                {
                    // Refreshes only if the try block did not reach its own refresh. A failing
                    // refresh is swallowed so that SetBusy(false) still runs.
                    try { api.RefreshView(); }
                    catch (Exception) { }
                }

                SetBusy(false);
                // The scope is cleared after unlocking, so a later Cancel click finds null and
                // does nothing.
                activeScope = null;
            }
        }

        // Only signals the running scope.
        private void OnCancel(object sender, EventArgs e)
        {
            // activeScope is read once into a local. The Cancel button is disabled right after
            // signalling, so the token is signalled only once; the run then ends through the
            // writer, which receives the token.
            var scope = activeScope;
            if (scope != null)
            {
                scope.Cancel();
                btnCancel.Enabled = false;
                SetStatus(Strings.Get("Lbl_Cancelling"), false);
            }
        }

        /// <summary>
        /// Locks or unlocks the inputs together. Generate comes back only when a geometry exists,
        /// and chkNestOffsets is optional, so it is null-checked.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            tabs.Enabled = !value;
            cmbPreset.Enabled = !value;
            btnLoadPreset.Enabled = !value;
            btnOpen.Enabled = !value;
            btnSave.Enabled = !value;
            chkClearModel.Enabled = !value;
            if (chkNestOffsets != null)
            {
                chkNestOffsets.Enabled = !value;
            }

            btnGenerate.Enabled = !value && currentGeometry != null;
            btnCancel.Enabled = value;
            if (!value)
            {
                progressBar.Value = 0;
                // A language change requested during the run is applied after unlocking.
                // BeginInvoke needs a window handle and posts the change to run after the current
                // handler. pendingLanguage is checked again inside because it may change before
                // the posted call runs.
                if (pendingLanguage.HasValue && IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (pendingLanguage.HasValue)
                        {
                            ApplyLanguage(pendingLanguage.Value);
                        }
                    }));
                }
            }
        }

        private void OnSaveFile(object sender, EventArgs e)
        {
            // Saving is refused while any cell fails to parse. All the messages are shown at once,
            // joined by line breaks, and no file is written.
            var read = ReadParameters();
            if (read.ParseErrors.Count > 0)
            {
                api.ShowMessage(string.Join(Environment.NewLine, read.ParseErrors),
                    Strings.Get("Title"), MessageBoxIcon.Warning);
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = Strings.Get("Msg_FileFilter");
                dialog.FileName = "Tower.tower.json";
                dialog.DefaultExt = "json";
                dialog.OverwritePrompt = true;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // A failure to save is shown in a message box and the status text stays as it
                    // was.
                    TowerFile.Save(dialog.FileName, read.Parameters);
                    SetStatus(Strings.Format("Msg_Saved", dialog.FileName), false);
                }
                catch (Exception ex)
                {
                    api.ShowMessage(Strings.Format("Msg_SaveFailed", ex.Message),
                        Strings.Get("Title"), MessageBoxIcon.Error);
                }
            }
        }

        private void OnOpenFile(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = Strings.Get("Msg_FileFilter");
                dialog.CheckFileExists = true;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // WriteParameters reports whether loaded values had to be adjusted; if so, the
                    // status is shown in red. The preset selection and the preview follow the
                    // loaded values. Only TowerFileException is caught here.
                    var parameters = TowerFile.Load(dialog.FileName);
                    bool adjusted = WriteParameters(parameters);
                    SyncPresetSelection(parameters);
                    SetStatus(Strings.Format(adjusted ? "Msg_LoadedAdjusted" : "Msg_Loaded",
                        Path.GetFileName(dialog.FileName)), adjusted);
                    RefreshPreview();
                }
                catch (TowerFileException ex)
                {
                    api.ShowMessage(Strings.Format("Msg_LoadFailed", Strings.Describe(ex)),
                        Strings.Get("Title"), MessageBoxIcon.Error);
                }
            }
        }

        // ------------------------------------------------------ persistence
        //
        // Settings must never cost the dialog its open; a load error just
        // leaves the defaults in place.

        private TowerParameters LoadLastParameters()
        {
            // Without a settings store there is no saved state, and the caller keeps its defaults.
            if (settings == null)
            {
                return null;
            }

            try
            {
                string json;
                // A missing or blank value gives null. Any exception from FromJson is swallowed,
                // also giving null.
                if (settings.TryGet(SettingLastParameters, out json) && !string.IsNullOrWhiteSpace(json))
                {
                    return TowerFile.FromJson(json);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private void SaveSettings()
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                // The checkbox states are always stored. The last parameters are stored only when
                // every cell parses, so a half-edited grid keeps the previously saved set.
                settings.Set(SettingClearModel, chkClearModel.Checked);
                settings.Set(SettingNestOffsets, chkNestOffsets == null || chkNestOffsets.Checked);
                if (chkFaceEdges != null)
                {
                    // Pure app preference, never serialised into the file.
                    settings.Set(SettingFaceEdges, chkFaceEdges.Checked);
                }

                var read = ReadParameters();
                if (read.ParseErrors.Count == 0)
                {
                    settings.Set(SettingLastParameters, TowerFile.ToJson(read.Parameters));
                }

                settings.Save();
            }
            catch (Exception ex)
            {
                // Any failure while storing is logged as a warning and does not interrupt closing
                // or generating.
                api.Log("Tower: could not save settings: " + ex.Message, LogLevel.Warning);
            }
        }

        // ------------------------------------------------- control helpers

        private static bool TryParseDouble(string text, out double value)
        {
            // The invariant culture is tried first, then the current culture. "1.5" therefore
            // always parses, and "1,5" parses as 1.5 under a culture that uses a decimal comma,
            // because Float allows no thousands separator in the invariant attempt.
            text = (text ?? "").Trim();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        // Plain heights, or "height,connection" pairs separated by semicolons.
        private List<double?[]> ParseTriangles(string text, int row, DataGridViewCell cell, ReadResult r)
        {
            // Produces [height, connection] pairs, with null for no connection. Without a group
            // separator, exactly two numbers form one pair ("3, 6" gives height 3, connection 6);
            // any other count gives plain heights ("3 6 9" gives three). With semicolons, each
            // group holds one or two numbers ("3; 6, 8" gives 3 and 6/8). The Arabic semicolon and
            // comma also count as separators.
            var result = new List<double?[]>();
            var groupSep = new[] { ';', '\u061b' };
            var numSep = new[] { ',', ' ', '\t', '\u060c' };
            var header = gridTriangles.Columns["Heights"].HeaderText;
            // Marks the triangles cell and records the message. Row numbers in messages are
            // 1-based.
            Action<string> fail = msg =>
            {
                cell.ErrorText = msg;
                r.ParseErrors.Add(msg);
            };

            Func<string, List<double>> numbers = numText =>
            {
                var nums = new List<double>();
                foreach (var part in numText.Split(numSep, StringSplitOptions.RemoveEmptyEntries))
                {
                    double v;
                    // NaN and infinity are rejected as well. The first bad token ends this group
                    // with null, so later tokens in it are not checked.
                    if (TryParseDouble(part, out v) && !double.IsNaN(v) && !double.IsInfinity(v))
                    {
                        nums.Add(v);
                    }
                    else
                    {
                        fail(Strings.Format("Msg_ParseError", row + 1, header, part));
                        return null;
                    }
                }

                return nums;
            };

            text = text ?? string.Empty;
            if (text.IndexOfAny(groupSep) < 0)
            {
                var nums = numbers(text);
                if (nums == null)
                {
                    // In the single-group form a bad token leaves the whole cell empty, with the
                    // error already recorded.
                    return result;
                }

                if (nums.Count == 2)
                {
                    // One pair — keeps the old two-number form working.
                    result.Add(new double?[] { nums[0], nums[1] });
                }
                else
                {
                    foreach (var v in nums)
                    {
                        result.Add(new double?[] { v, null });
                    }
                }

                return result;
            }

            foreach (var group in text.Split(groupSep, StringSplitOptions.RemoveEmptyEntries))
            {
                // Groups that hold only whitespace, as in "3; ;6", are skipped without error.
                if (group.Trim().Length == 0)
                {
                    continue;
                }

                var nums = numbers(group);
                if (nums == null)
                {
                    continue;
                }

                if (nums.Count == 1)
                {
                    result.Add(new double?[] { nums[0], null });
                }
                else if (nums.Count == 2)
                {
                    result.Add(new double?[] { nums[0], nums[1] });
                }
                else
                {
                    // A group with three or more numbers is reported and dropped; the other groups
                    // are still kept.
                    fail(Strings.Format("Msg_TriGroup", row + 1, header, group.Trim()));
                }
            }

            return result;
        }

        private static string FormatTriangles(MainLevel m)
        {
            // Builds the text ParseTriangles reads back: entries joined by "; ", with ",
            // connection" only where one exists. Stiffening [3, 6] with connections [4] gives "3,
            // 4; 6", where the short connection list leaves 6 plain.
            var stiff = m.TriangleStiffeningHeights ?? new List<double>();
            var parts = new List<string>();
            for (int i = 0; i < stiff.Count; i++)
            {
                double? c = m.TriangleConnectionHeights != null && i < m.TriangleConnectionHeights.Count
                    ? m.TriangleConnectionHeights[i] : (double?)null;
                parts.Add(c.HasValue ? Fmt(stiff[i]) + ", " + Fmt(c.Value) : Fmt(stiff[i]));
            }

            return string.Join("; ", parts);
        }

        private static bool TryParseInt(string text, out int value)
        {
            text = (text ?? "").Trim();
            // Same invariant-then-current culture fallback as TryParseDouble, for integers.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        private static string CellText(DataGridViewCell cell)
        {
            // Values are converted with the invariant culture, so a double stored in a cell comes
            // back with a dot, such as "1.5".
            return Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
        }

        private static bool CellBool(DataGridViewCell cell)
        {
            // Only a boxed true counts; null, false and values of other types all give false.
            return cell.Value is bool && (bool)cell.Value;
        }

        // Reads a number, recording the cell as an error on failure. A blank
        // cell yields emptyValue when allowEmpty is true.
        private double ReadDouble(
            ReadResult r,
            DataGridView g,
            int row,
            string column,
            double emptyValue,
            bool allowEmpty)
        {
            var cell = g.Rows[row].Cells[column];
            var text = CellText(cell);
            // A blank cell is accepted only when allowEmpty is set. Otherwise blank text fails
            // parsing and is reported like any other bad value.
            if (allowEmpty && text.Trim().Length == 0)
            {
                return emptyValue;
            }

            double value;
            if (TryParseDouble(text, out value) && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                return value;
            }

            // On failure the cell is marked and emptyValue is returned, so the caller can keep
            // reading and collect every error in one pass.
            Fail(r, cell, g, row, column, text);
            return emptyValue;
        }

        private int ReadInt(
            ReadResult r,
            DataGridView g,
            int row,
            string column,
            int emptyValue,
            bool allowEmpty)
        {
            // Works like ReadDouble, but for integers.
            var cell = g.Rows[row].Cells[column];
            var text = CellText(cell);
            if (allowEmpty && text.Trim().Length == 0)
            {
                return emptyValue;
            }

            int value;
            if (TryParseInt(text, out value))
            {
                return value;
            }

            Fail(r, cell, g, row, column, text);
            return emptyValue;
        }

        private void Fail(ReadResult r, DataGridViewCell cell, DataGridView g, int row, string column, string text)
        {
            // Messages give a 1-based row and the column header text, matching the messages from
            // ParseTriangles.
            var msg = Strings.Format("Msg_ParseError",
                row + 1, g.Columns[column].HeaderText, text);
            cell.ErrorText = msg;
            r.ParseErrors.Add(msg);
        }

        private static void ClearCellErrors(DataGridView g)
        {
            // Clears the error text of every cell, so a new read starts without markers left by an
            // earlier one.
            foreach (DataGridViewRow row in g.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (!string.IsNullOrEmpty(cell.ErrorText))
                    {
                        cell.ErrorText = string.Empty;
                    }
                }
            }
        }
    }
}
