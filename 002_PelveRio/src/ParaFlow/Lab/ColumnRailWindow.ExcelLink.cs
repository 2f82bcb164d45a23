/*
 * Binds a parameter preset, or a single schedule, to an .xlsx workbook on disk, and also runs the
 * preset import and delete actions and the main export and import buttons. Each link handler
 * changes _currentProfile or a per-schedule binding, persists it, calls RebuildWatchers so the
 * file watcher follows every bound path in the project, and then repaints the matching bar from
 * that state. Export and import do not touch the model here. RunExport and RunImport fill the
 * shared _request object and raise _extEvent, so the work runs later inside Revit's API context.
 * SetBusy and _isBusy make the main Export and Import buttons return early while a request is
 * queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.UI;
using Microsoft.Win32;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow
    {
        // ==================== PRESETS — the little bar ====================
        // Import and delete, next to the bar. Import reads a shareable .json;
        // Delete removes the preset.

        private void PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            // The actions popup is dismissed before anything else, so it is not left open behind
            // the confirm dialog or a toast.
            ClosePresetsPopup();
            if (_currentProfile == null) { Toast("Presets", "Pick a preset first."); return; }
            var dlg = new ConfirmDialog("Delete preset",
                "Delete \"" + _currentProfile.Name + "\"?\n\nThis removes it from ParaFlow too.",
                "Delete", "Cancel",
                ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Deletion goes by preset name. If it throws, the toast shows the reason and the
            // method returns, so the preset stays selected and the list and bar are left as they
            // were.
            try { ProfileManager.DeleteProfile(_currentProfile.Name); }
            catch (Exception ex) { Toast("Presets", "Could not delete: " + ex.Message); return; }
            // The selection is cleared before LoadPresets and RefreshLinkBar, so the bar
            // collapses, because RefreshLinkBar hides it whenever no preset is current.
            _currentProfile = null;
            LoadPresets();
            RefreshLinkBar();
        }

        private void PresetImport_Click(object sender, RoutedEventArgs e)
        {
            ClosePresetsPopup();
            var dlg = new OpenFileDialog { Filter = "ParaFlow presets (*.json)|*.json|All files (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            string rejected;
            List<string> loaded;
            // ImportFromFile returns the names it loaded and, through rejected, a message about
            // what it refused. An exception stops here, before the list is reloaded.
            try { loaded = ProfileManager.ImportFromFile(dlg.FileName, out rejected); }
            catch (Exception ex) { Toast("Presets", "Could not load: " + ex.Message); return; }
            LoadPresets();
            // A non-blank rejected message replaces the count in the toast. Otherwise the count is
            // shown, with a null list counted as 0; for example, three loaded names give "3
            // preset(s) loaded."
            Toast("Presets", string.IsNullOrWhiteSpace(rejected)
                ? (loaded == null ? 0 : loaded.Count).ToString() + " preset(s) loaded."
                : rejected);
        }
        private void ClosePresetsPopup()
        {
            // Unchecking the toggle button is how the popup is dismissed here. The null check
            // covers calls made before the named element exists.
            if (BtnPresetsActions != null) BtnPresetsActions.IsChecked = false;
        }

        // ==================== LINK BAR — the Excel file ====================

        private void RefreshLinkBar()
        {
            // The null guard returns early when the bar's named elements are not there yet, so
            // this method can be called at any point.
            if (LinkBar == null) return;
            // The file is this preset's own, so the bar lives as long as the
            // preset does.
            bool havePreset = _currentProfile != null;
            bool hasFile = havePreset && !string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath);
            // The bar is hidden in two cases: when no preset is current, or when the user hid it
            // with the hide button.
            if (!havePreset || _linkBarHidden)
            {
                LinkBar.Visibility = Visibility.Collapsed;
                // The chip is how it comes back. It only shows with a preset,
                // because there is no file to link otherwise.
                LinkBarShowChip.Visibility = havePreset && _linkBarHidden ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            LinkBar.Visibility = Visibility.Visible;
            LinkBarShowChip.Visibility = Visibility.Collapsed;

            var doc = _uiapp?.ActiveUIDocument?.Document;
            LinkStatus st = LinkStatus.Unknown;
            // Status and path are asked from the sync engine only when a path is stored. A failed
            // status check falls back to Unknown, which reads "not checked". A failed resolve
            // falls back to the raw stored path.
            if (hasFile) { try { st = ParaFlowSyncEngine.RefreshStatus(_currentProfile, doc); } catch { st = LinkStatus.Unknown; } }
            string resolved = null;
            if (hasFile) { try { resolved = ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, doc); } catch { resolved = _currentProfile.LinkedFilePath; } }

            // The label shows only the file name of the resolved path, while the tooltip carries
            // the full path.
            LinkFileLabel.Text = hasFile ? Path.GetFileName(resolved ?? _currentProfile.LinkedFilePath) : "Not linked";
            LinkFileLabel.ToolTip = hasFile ? (resolved ?? _currentProfile.LinkedFilePath) : null;
            LinkStatusLabel.Text = hasFile ? StatusWord(st) : "";
            // The file's own status dot; grey when nothing is linked.
            if (hasFile) ApplyStatusDot(_currentProfile);
            else
            {
                LinkStatusDot.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
                LinkStatusDot.ToolTip = "Status: not linked";
            }

            // Pick is offered only while unlinked, and every other link action only while linked.
            // Pointing a linked preset somewhere else goes through the reload-from button instead.
            BtnLinkPick.Visibility = hasFile ? Visibility.Collapsed : Visibility.Visible;
            BtnLinkSync.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            BtnLinkExport.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            BtnLinkOpen.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            BtnLinkRefresh.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            BtnLinkReloadFrom.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            BtnLinkUnlink.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            ChkAutoSync.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            // Sync and Open need the resolved file on disk. Export stays enabled whatever the disk
            // holds, because its handler checks only that a path is stored.
            bool resolvedExists = hasFile && !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
            BtnLinkSync.IsEnabled = resolvedExists;
            BtnLinkOpen.IsEnabled = resolvedExists;

            // _uiReady is cleared while the box is set from the preset and restored in finally, so
            // the previous value comes back even if the set throws. Anything that reads the flag
            // during the set sees the window as not ready.
            bool ready = _uiReady;
            _uiReady = false;
            try { ChkAutoSync.IsChecked = hasFile && _currentProfile.AutoSync; }
            finally { _uiReady = ready; }
        }

        /// <summary>
        /// Any status not listed, including Unknown, reads "not checked".
        /// </summary>
        private static string StatusWord(LinkStatus s)
        {
            switch (s)
            {
                case LinkStatus.Synced: return "in sync";
                case LinkStatus.Outdated: return "file is newer";
                case LinkStatus.Broken: return "file missing";
                case LinkStatus.Conflict: return "both sides changed";
                default: return "not checked";
            }
        }

        /// <summary>
        /// Returns null when there is no preset or no stored path, so a caller's blank check also
        /// means "not linked". If resolving throws, the stored path is returned as is.
        /// </summary>
        private string ResolvedLinkPath()
        {
            if (_currentProfile == null || string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath)) return null;
            try { return ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, _uiapp?.ActiveUIDocument?.Document); }
            catch { return _currentProfile.LinkedFilePath; }
        }

        // Show/Hide the bar.
        private void BtnLinkShow_Click(object sender, RoutedEventArgs e) { _linkBarHidden = false; RefreshLinkBar(); }
        /// <summary>
        /// _linkBarHidden is only a view flag. RefreshLinkBar reads it and, while a preset is
        /// current, shows the chip that brings the bar back.
        /// </summary>
        private void BtnLinkHide_Click(object sender, RoutedEventArgs e) { _linkBarHidden = true; RefreshLinkBar(); }

        // Link / link somewhere else. The file picked is the Excel file the
        // preset is bound to by path.
        private void BtnLinkPick_Click(object sender, RoutedEventArgs e) { PickLinkFile(false); }
        private void BtnLinkReloadFrom_Click(object sender, RoutedEventArgs e) { PickLinkFile(true); }
        /// <summary>
        /// Linking and relinking both end here, and rebinding only changes the dialog title. The
        /// chosen path is stored as absolute, then the preset is saved, the project link stored,
        /// the watchers rebuilt to include the new path and the bar redrawn.
        /// </summary>
        private void PickLinkFile(bool rebinding)
        {
            // The link lives on the preset, so there is nothing to bind without one.
            if (_currentProfile == null) { Toast("Link", "Pick or save a preset first."); return; }
            var dlg = new OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", Title = rebinding ? "Point this preset at a different file" : "Link an Excel file" };
            if (dlg.ShowDialog() != true) return;
            _currentProfile.LinkedFilePath = dlg.FileName;
            _currentProfile.IsRelativePath = false;
            PersistProfile();
            SaveProjectLink(_currentProfile);
            RebuildWatchers();
            RefreshLinkBar();
        }

        private void BtnLinkUnlink_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null) return;
            var dlg = new ConfirmDialog("Unlink",
                "Remove the file binding from \"" + _currentProfile.Name + "\"?\n\nThe Excel file itself is not touched.",
                "Unlink", "Cancel", ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Unlink clears every link field, including AutoSync and LastSyncUtc, and resets the
            // status to Unknown, so a later relink starts with no sync history. The workbook on
            // disk is left alone.
            _currentProfile.LinkedFilePath = null;
            _currentProfile.IsRelativePath = false;
            _currentProfile.AutoSync = false;
            _currentProfile.LastSyncUtc = null;
            _currentProfile.Status = LinkStatus.Unknown;
            PersistProfile();
            SaveProjectLink(_currentProfile);
            RebuildWatchers();
            RefreshLinkBar();
        }

        // 'OPEN' jump to Excel.
        private void BtnLinkOpen_Click(object sender, RoutedEventArgs e)
        {
            var path = ResolvedLinkPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { Toast("Link", "The linked file is not there any more."); return; }
            // UseShellExecute lets the shell open the workbook with the program registered for
            // .xlsx. A failure is shown as a toast, not thrown.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Toast("Link", "Could not open: " + ex.Message); }
        }

        // Refresh: only rechecks the link and repaints the bar.
        private void BtnLinkRefresh_Click(object sender, RoutedEventArgs e) { RefreshLinkBar(); }

        /// <summary>
        /// WPF raises Click only for user clicks, not when IsChecked is set in code, so the value
        /// written back is the user's choice. The watchers are rebuilt so auto-sync follows the new
        /// setting.
        /// </summary>
        private void ChkAutoSync_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null) return;
            _currentProfile.AutoSync = ChkAutoSync.IsChecked == true;
            PersistProfile();
            SaveProjectLink(_currentProfile);
            RebuildWatchers();
        }

        // link SYNC = import from the linked file.
        private void BtnLinkSync_Click(object sender, RoutedEventArgs e)
        {
            // Sync means import from the linked path, so unlike export the file has to exist.
            // confirm is true, so the user still sees the import prompt.
            var path = ResolvedLinkPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            { Toast("Sync", "The linked file is not there any more."); return; }
            RunImport(path, true);
        }

        // link EXPORT to the linked file.
        private void BtnLinkExport_Click(object sender, RoutedEventArgs e)
        {
            // Only a stored path is needed here. The file's existence is not tested, so the export
            // can target a file that is not on disk yet.
            var path = ResolvedLinkPath();
            if (string.IsNullOrWhiteSpace(path)) { Toast("Export", "No file is linked."); return; }
            RunExport(path);
        }

        // ==================== PERSIST + WATCHERS ====================

        // Writes the current preset back to ParaFlow's profile store, without
        // its link data.
        private static ParamSyncProfile Portable(ParamSyncProfile p) => new ParamSyncProfile
        {
            Name = p.Name,
            Scope = p.Scope,
            CategoryIds = p.CategoryIds,
            Parameters = p.Parameters
        };
        /// <summary>
        /// Saving goes through Portable, so the profile store gets the name, scope, categories and
        /// parameters but no path, auto-sync flag or status. Callers store those through
        /// SaveProjectLink right after this call. If the save fails, a toast is shown and the
        /// in-memory preset keeps its changes.
        /// </summary>
        private void PersistProfile()
        {
            if (_currentProfile == null) return;
            try { ProfileManager.UpsertProfile(Portable(_currentProfile)); }
            catch (Exception ex) { Toast("Presets", "Could not save: " + ex.Message); }
        }

        // The file watcher follows every bound file in the project, not just
        // this preset's: the preset links plus the schedule links.
        private void RebuildWatchers()
        {
            try
            {
                // Without a watcher there is nothing to rebuild, so the project stores are not
                // even read.
                if (_watcher == null) return;
                var projectKey = ProjectLinkStore.GetProjectKey(_uiapp?.ActiveUIDocument?.Document);
                var profiles = ProjectLinkStore.ListForProject(projectKey);
                var all = new List<ParamSyncProfile>();
                // Preset links are rebuilt as bare profiles that hold only a name, a path and the
                // relative flag. Entries with no path are skipped.
                foreach (var kv in profiles)
                    if (!string.IsNullOrWhiteSpace(kv.Value?.LinkedFilePath))
                        all.Add(new ParamSyncProfile { Name = kv.Key, LinkedFilePath = kv.Value.LinkedFilePath, IsRelativePath = kv.Value.IsRelativePath });
                var binds = new List<string>();
                // The schedule links have their own try, so a failure there still rebuilds the
                // watcher with the preset links. Schedule entries marked relative are left out.
                try
                {
                    foreach (var kv in ScheduleLinkStore.ListForProject(projectKey))
                        if (!string.IsNullOrWhiteSpace(kv.Value?.LinkedFilePath) && !kv.Value.IsRelativePath) binds.Add(kv.Value.LinkedFilePath);
                }
                catch { }
                // Rebuild receives the full set of paths each time. The outer catch swallows every
                // error, so a watcher failure never reaches the handler that called this.
                _watcher.Rebuild(all, binds);
            }
            catch { }
        }

        // ==================== SCHEDULE LINK BAR ====================

        private SchedRow SchedForLink()
        {
            // A row selected in the list wins. Otherwise the result is the checked schedule only
            // when exactly one is ticked; for example, nothing selected and three ticked gives
            // null, as does none ticked.
            if (SchedList != null && SchedList.SelectedItem is SchedRow hit) return hit;
            var picked = _allScheds.Where(s => s.IsChecked).ToList();
            return picked.Count != 1 ? null : picked[0];
        }

        // The schedule link is its own binding, stored per project and per
        // schedule, separate from the preset link.
        private ScheduleLinkBinding LoadSchedBinding(SchedRow row)
        {
            // Returns null when there is no document, no schedule or any store error, so the bar
            // then treats the schedule as not linked.
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null || row?.Schedule == null) return null;
            try { return ScheduleLinkStore.Load(ProjectLinkStore.GetProjectKey(doc), row.Schedule.UniqueId); }
            catch { return null; }
        }

        private void RefreshSchedLinkBar()
        {
            if (SchedLinkFileLabel == null) return;
            var row = SchedForLink();
            var binding = LoadSchedBinding(row);
            bool hasFile = binding != null && !string.IsNullOrWhiteSpace(binding.LinkedFilePath);
            // These fields record which schedule and binding the bar is showing, for the rest of
            // the window to read.
            _activeScheduleUid = row?.Schedule?.UniqueId;
            _activeScheduleBinding = binding;
            // The stored path is tested as given, with no resolving step as on the preset bar.
            bool fileExists = hasFile && System.IO.File.Exists(binding.LinkedFilePath);

            // Without a usable row, more than one ticked schedule gets the per-schedule note, and
            // anything else reads "Not linked". A linked row shows its file name, and an unlinked
            // row shows its own name.
            SchedLinkFileLabel.Text = row == null ? (_allScheds.Count(s => s.IsChecked) > 1 ? "Several schedules selected — links are per schedule" : "Not linked")
                                                  : (hasFile ? Path.GetFileName(binding.LinkedFilePath) : row.Name + " — not linked");
            SchedLinkFileLabel.ToolTip = hasFile ? binding.LinkedFilePath : null;
            // The dot uses three shades: one for no binding (the same value the preset bar uses
            // when unlinked), one when the file exists, and one when it is missing.
            SchedLinkStatusDot.Background = new System.Windows.Media.SolidColorBrush(
                !hasFile ? System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB)
                : fileExists ? System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)
                : System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));

            // Pick needs one identified schedule with no file. Export, Open and Unlink need a
            // binding, and Open also needs the file to exist.
            SchedBtnLinkPick.Visibility = row != null && !hasFile ? Visibility.Visible : Visibility.Collapsed;
            SchedBtnLinkExport.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            SchedBtnLinkOpen.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            SchedBtnLinkUnlink.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            SchedBtnLinkOpen.IsEnabled = fileExists;
        }

        private void SchedLinkPick_Click(object sender, RoutedEventArgs e)
        {
            var row = SchedForLink();
            if (row == null) { Toast("Link", "Pick one schedule first."); return; }
            // A save dialog is used rather than an open dialog, so the user can type a name for a
            // workbook that does not exist yet. The default name comes from the schedule name
            // through SanitizeForFileName.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = SanitizeForFileName(row.Name),
                Title = "Link an Excel file for this schedule",
                // Point at a file that may not exist yet; the first export
                // writes it.
                OverwritePrompt = false
            };
            if (dlg.ShowDialog() != true) return;
            // The binding is stored with an absolute path. SaveSchedBinding returns without saving
            // when there is no document.
            SaveSchedBinding(row, new ScheduleLinkBinding { LinkedFilePath = dlg.FileName, IsRelativePath = false });
            RefreshSchedLinkBar();
            RebuildWatchers();
        }

        private void SchedLinkUnlink_Click(object sender, RoutedEventArgs e)
        {
            var row = SchedForLink();
            var doc = _uiapp?.ActiveUIDocument?.Document;
            // Both the schedule and the document are needed, because the store key is the project
            // key plus the schedule's UniqueId.
            if (row?.Schedule == null || doc == null) return;
            var dlg = new ConfirmDialog("Unlink",
                "Remove the file binding from \"" + row.Name + "\"?\n\nThe Excel file itself is not touched.",
                "Unlink", "Cancel", ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // If the delete fails it is reported, and the bar and watchers are still refreshed
            // from whatever the store holds.
            try { ScheduleLinkStore.Delete(ProjectLinkStore.GetProjectKey(doc), row.Schedule.UniqueId); }
            catch (Exception ex) { Toast("Link", "Could not unlink: " + ex.Message); }
            RefreshSchedLinkBar();
            RebuildWatchers();
        }

        private void SchedLinkOpen_Click(object sender, RoutedEventArgs e)
        {
            var binding = LoadSchedBinding(SchedForLink());
            // File.Exists returns false for a null path, so a binding without a path gets the same
            // message as a missing file.
            if (binding == null || !File.Exists(binding.LinkedFilePath)) { Toast("Link", "The linked file is not there any more."); return; }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(binding.LinkedFilePath) { UseShellExecute = true }); }
            catch (Exception ex) { Toast("Link", "Could not open: " + ex.Message); }
        }

        private void SchedLinkExport_Click(object sender, RoutedEventArgs e)
        {
            var row = SchedForLink();
            var binding = LoadSchedBinding(row);
            // When no schedule can be identified, LoadSchedBinding returns null, so this message
            // covers that case too. The export is one schedule written to its bound path.
            if (binding == null || string.IsNullOrWhiteSpace(binding.LinkedFilePath)) { Toast("Export", "No file is linked."); return; }
            RunScheduleExport(new List<SchedRow> { row }, binding.LinkedFilePath);
        }
        private void SaveSchedBinding(SchedRow row, ScheduleLinkBinding binding)
        {
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null || row?.Schedule == null) return;
            // Errors are reported rather than thrown, so the callers go on to refresh the bar,
            // which then shows what the store really holds.
            try { ScheduleLinkStore.Save(ProjectLinkStore.GetProjectKey(doc), row.Schedule.UniqueId, binding); }
            catch (Exception ex) { Toast("Link", "Could not save the binding: " + ex.Message); }
        }

        // ==================== EXPORT / IMPORT ====================

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a queued request is still running.
            if (_isBusy) return;

            // Schedules mode exports the chosen schedule/schedules.
            if (MainTabs.SelectedIndex == 1) { ExportSchedulesWithPicker(); return; }

            // PRESET + LINKED FILE → direct export overwrites the file.
            var linkPath = ResolvedLinkPath();
            // A linked preset exports straight to its file. The category and column checks are
            // left to RunExport.
            if (!string.IsNullOrWhiteSpace(linkPath)) { RunExport(linkPath); return; }

            var cats = CheckedCategories();
            if (cats.Count == 0) { Toast("Export", "Select at least one category."); return; }
            // These checks run before the save dialog so the user is not asked for a name first.
            // RunExport repeats them with the stricter rule that a column needs a Source.
            if (!_rail.Any(f => !f.IsLocked)) { Toast("Export", "Add at least one column to the sheet."); return; }
            // The default file name is built from fresh CategoryItem copies of the checked
            // categories, each marked checked.
            var dlg = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = BuildCategoriesExportFileName(cats.Select(c => new CategoryItem { Name = c.Name, CategoryId = c.CategoryId, Bic = c.Bic, IsChecked = true }).ToList()) };
            if (dlg.ShowDialog() != true) return;
            // An unlinked preset becomes linked to the file just chosen, so its next export skips
            // this dialog. The link is saved and watched before the export is queued.
            if (_currentProfile != null && string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
            {
                _currentProfile.LinkedFilePath = dlg.FileName;
                _currentProfile.IsRelativePath = false;
                PersistProfile();
                SaveProjectLink(_currentProfile);
                RebuildWatchers();
            }
            RunExport(dlg.FileName);
        }

        private void RunExport(string path)
        {
            var cats = CheckedCategories();
            if (cats.Count == 0) { Toast("Export", "Select at least one category."); return; }
            var fields = _rail.Where(f => !f.IsLocked && f.Source != null).ToList();
            if (fields.Count == 0) { Toast("Export", "Add at least one column to the sheet."); return; }

            // _request is one shared object that the external event handler reads later, so every
            // field it needs is set before Raise. Raise only queues that handler.
            _request.Type = ParamSyncRequestType.Export;
            SetBusy(true);
            ShowProgress();
            UpdateProgress(0, "Queued export…");
            _request.Scope = _scope;
            // Ids and Bic values come from the same list, so they line up by index; for example,
            // two checked categories give two of each in the same order.
            _request.CategoryIds = cats.Select(c => c.CategoryId).ToList();
            _request.Categories = cats.Select(c => c.Bic).ToList();
            _request.Parameters = fields.Select(f => f.Source.Descriptor).ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;
            // Only export sets these two flags, and import leaves them as they were.
            _request.OpenExcelAfterExport = ChkOpenAfterExport.IsChecked == true;
            _request.CleanExport = ChkViewOnly.IsChecked == true;
            _extEvent.Raise();
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // PRESET + LINKED FILE → import the linked file, do not ask which
            // file.
            var linkPath = ResolvedLinkPath();
            // A linked file is imported without asking only if it exists. Otherwise the open
            // dialog appears, so the user can still pick another workbook.
            if (!string.IsNullOrWhiteSpace(linkPath) && File.Exists(linkPath)) { RunImport(linkPath, true); return; }
            var dialog = new OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true) return;
            RunImport(dialog.FileName, true);
        }

        /// <summary>
        /// Every check that can stop the import runs before _request or the busy state is touched,
        /// so a cancel leaves both unchanged.
        /// </summary>
        private void RunImport(string path, bool confirm)
        {
            var cats = CheckedCategories();
            if (cats.Count == 0) { Toast("Import", "Select at least one category."); return; }
            var fields = _rail.Where(f => !f.IsLocked && f.Source != null).ToList();
            if (fields.Count == 0)
            {
                Toast("Import", "Add at least one column to the sheet.");
                return;
            }
            // Before touching the model, check the file for conflicts; if the
            // check fails, the import is stopped.
            if (!CheckConflictsBeforeImport(path)) return;
            if (confirm)
            {
                var dlg = new ConfirmDialog("Import from Excel",
                    "This writes " + fields.Count.ToString() + (fields.Count == 1 ? " parameter" : " parameters")
                    + " back to the model for the selected categories.\n\n"
                    + Path.GetFileName(path) + "\n\nContinue?",
                    "Import", "Cancel", ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm") { Owner = this };
                if (dlg.ShowDialog() != true) return;
            }
            // The request is filled as for export, minus the open-after and clean-export flags.
            _request.Type = ParamSyncRequestType.Import;
            SetBusy(true);
            ShowProgress();
            UpdateProgress(0, "Queued import…");
            _request.Scope = _scope;
            _request.CategoryIds = cats.Select(c => c.CategoryId).ToList();
            _request.Categories = cats.Select(c => c.Bic).ToList();
            _request.Parameters = fields.Select(f => f.Source.Descriptor).ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;
            _extEvent.Raise();
        }

        // ==================== EXPORT SCHEDULES (Export Schedule mode) ====

        private void ExportSchedulesWithPicker()
        {
            var chosen = CheckedSchedules();
            if (chosen.Count == 0) { Toast("Export", "Pick at least one schedule."); return; }

            // One schedule with a bound file → straight to it.
            if (chosen.Count == 1)
            {
                var b = LoadSchedBinding(chosen[0]);
                if (b != null && !string.IsNullOrWhiteSpace(b.LinkedFilePath)) { RunScheduleExport(chosen, b.LinkedFilePath); return; }
            }

            var dlg = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = BuildSchedulesExportFileName(chosen) };
            if (dlg.ShowDialog() != true) return;

            // One schedule picked: bind it to the file (a new file is fine,
            // it does not have to exist yet) so it goes straight next time.
            if (chosen.Count == 1)
            {
                SaveSchedBinding(chosen[0], new ScheduleLinkBinding { LinkedFilePath = dlg.FileName, IsRelativePath = false });
                RefreshSchedLinkBar();
                RebuildWatchers();
            }

            // Several schedules are written to the one chosen file, with no binding saved for any
            // of them.
            RunScheduleExport(chosen, dlg.FileName);
        }
    }
}
