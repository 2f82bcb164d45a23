using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        /// <summary>
        /// Builds a ParamSyncProfile snapshot from the current UI state (categories, params,
        /// scope). Used by the link bar to bind the current state to a profile for linking,
        /// without first saving a profile to disk.
        /// </summary>
        private ParamSyncProfile BuildProfileFromCurrentState(string name)
        {
            // Category ids are the integer values of the built-in category enum, so a profile
            // saved here can be re-applied by CheckCategoriesByIds, which compares against the
            // same cast; duplicates are dropped so each category is stored once.
            List<int> categoryIds = GetCheckedCategories()
                .Select(x => (int)x.Bic)
                .Distinct()
                .ToList();

            // Only key, name and value type are copied into the profile; any other state on the
            // selected items is not part of what gets saved or linked.
            List<ParamKey> parameters = _selected
                .Select(p => new ParamKey { Name = p.Name, IsInstance = p.IsInstance, SharedGuid = p.SharedGuid })
                .ToList();

            return new ParamSyncProfile
            {
                Name = name,
                Scope = GetScopeAsString(),
                CategoryIds = categoryIds,
                Parameters = parameters
            };
        }

        // ===========================
        // Project Excel Link bar UI
        // ===========================

        /// <summary>
        /// Refreshes the link bar's visibility and status dot. Called whenever the
        /// active profile or its link state changes.
        /// </summary>
        private void UpdateLinkBarUI()
        {
            // Handlers can fire while the window is still initialising, before the named controls
            // exist; bailing out here keeps those early calls from touching null elements.
            if (!_uiReady || LinkBar == null) return;

            ParamSyncProfile profile = _currentProfile;

            // No profile loaded or bar hidden -> hide bar; show the chip only when hidden.
            if (profile == null || _linkBarHidden)
            {
                LinkBar.Visibility = Visibility.Collapsed;
                // The show chip is the only way back once the bar is hidden, so it appears only
                // when a profile exists and the bar was hidden by the user; with no profile both
                // stay collapsed.
                if (LinkBarShowChip != null)
                    LinkBarShowChip.Visibility = (profile != null && _linkBarHidden)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                return;
            }

            // Profile loaded, bar shown.
            LinkBar.Visibility = Visibility.Visible;
            if (LinkBarShowChip != null)
                LinkBarShowChip.Visibility = Visibility.Collapsed;

            // Link state is decided purely by a non-blank path; status, auto-sync and timestamps
            // are not consulted here.
            bool linked = !string.IsNullOrWhiteSpace(profile.LinkedFilePath);

            // Show "Link..." when unlinked, Sync/Open when linked.
            BtnLinkPick.Visibility        = linked ? Visibility.Collapsed : Visibility.Visible;
            BtnLinkSync.Visibility        = linked ? Visibility.Visible   : Visibility.Collapsed;
            BtnLinkOpen.Visibility        = linked ? Visibility.Visible   : Visibility.Collapsed;
            BtnLinkRefresh.Visibility     = linked ? Visibility.Visible   : Visibility.Collapsed;
            BtnLinkReloadFrom.Visibility  = linked ? Visibility.Visible   : Visibility.Collapsed;
            BtnLinkUnlink.Visibility      = linked ? Visibility.Visible   : Visibility.Collapsed;
            ChkAutoSync.IsEnabled         = linked;
            // AutoSync is forced off in the UI when unlinked, even if the profile still carries
            // the flag, so the checkbox never shows an active state that cannot take effect.
            ChkAutoSync.IsChecked         = linked && profile.AutoSync;

            // File label
            if (linked)
            {
                LinkIcon.Visibility = Visibility.Visible;
                string name;
                // GetFileName can throw on paths with invalid characters; falling back to the raw
                // path keeps the label populated instead of aborting the refresh.
                try { name = System.IO.Path.GetFileName(profile.LinkedFilePath); }
                catch { name = profile.LinkedFilePath; }
                LinkFileLabel.Text = name;
                LinkFileLabel.ToolTip = profile.LinkedFilePath;
            }
            else
            {
                LinkIcon.Visibility = Visibility.Collapsed;
                LinkFileLabel.Text = "Not linked";
                LinkFileLabel.ToolTip = null;
            }

            // Status dot — green/orange/red/purple circle.
            ApplyStatusDot(profile);
        }

        private void ApplyStatusDot(ParamSyncProfile profile)
        {
            // Called from UpdateLinkBarUI after its own null checks, but guarded again so it can
            // be called on its own.
            if (LinkStatusDot == null || profile == null) return;

            string chipColor;
            string tooltip;

            // Every branch assigns both chipColor and tooltip, which the compiler's
            // definite-assignment rule needs before they are used after the switch.
            switch (profile.Status)
            {
                case LinkStatus.Synced:
                    chipColor = "#4CAF50"; // green
                    // LastSyncUtc is stored as UTC and converted to local time only for display.
                    tooltip = profile.LastSyncUtc.HasValue
                        ? $"Synced — last sync {profile.LastSyncUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
                        : "Synced";
                    break;
                case LinkStatus.Outdated:
                    // "Outdated" is two-way: EITHER Excel changed since last sync (import
                    // next) OR the profile was never synced (export pending). The tooltip
                    // disambiguates when there's no last sync at all.
                    if (!profile.LastSyncUtc.HasValue)
                    {
                        tooltip = "Never synced yet — click Sync to import the Excel values, or run Export to push Revit values out";
                    }
                    else
                    {
                        tooltip = $"Excel changed since last sync ({profile.LastSyncUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}) — click Sync to import";
                    }
                    chipColor = "#FF9800"; // orange
                    break;
                case LinkStatus.Broken:
                    chipColor = "#F44336"; // red
                    tooltip = "Linked file no longer found — re-link or unlink";
                    break;
                case LinkStatus.Conflict:
                    chipColor = "#9C27B0"; // purple
                    tooltip = "Both Revit and Excel changed — review the conflict diff";
                    break;
                default:
                    // "#BBB" is the three-digit shorthand, which ColorConverter expands to full
                    // opacity grey.
                    chipColor = "#BBB";
                    tooltip = "Status: unknown";
                    break;
            }

            // ConvertFromString throws on an unrecognised string; the dot then keeps its previous
            // colour but still gets the new tooltip.
            try
            {
                LinkStatusDot.Background = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString(chipColor));
            }
            catch { /* unrecognised colour name; ignore */ }

            LinkStatusDot.ToolTip = tooltip;
        }

        // --- link bar event handlers ---

        private void BtnLinkHide_Click(object sender, RoutedEventArgs e)
        {
            _linkBarHidden = true;
            UpdateLinkBarUI();
        }

        private void BtnLinkShow_Click(object sender, RoutedEventArgs e)
        {
            _linkBarHidden = false;
            UpdateLinkBarUI();
        }

        private void BtnLinkPick_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null)
            {
                // Linking needs a profile object to hold the path and a key for project storage,
                // so without one the user is told to save first.
                _request.ShowMessage?.Invoke(
                    "ParaFlow",
                    "Save the profile first, then link an Excel file to it.");
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Title = "Link Excel file to this profile"
            };
            // ShowDialog returns a nullable bool; anything other than true, including null, counts
            // as cancel and leaves the link unchanged.
            if (dlg.ShowDialog() != true) return;

            _currentProfile.LinkedFilePath = dlg.FileName;
            // Default to absolute path.
            _currentProfile.IsRelativePath = false;

            // Persist link metadata to project storage.
            SaveProjectLink(_currentProfile);

            // Refresh status — file now exists (presumably) so status will compute properly.
            ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);

            // Order matters: the link is saved and status refreshed before the bar redraws, and
            // watchers are rebuilt afterwards because RebuildWatchers reads project storage, not
            // this profile.
            UpdateLinkBarUI();
            RebuildWatchers();

            StatusText.Text = "Linked: " + Path.GetFileName(dlg.FileName);
        }

        private void BtnLinkOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null || string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
                return;

            // The stored path may be relative to the project document, so it is resolved before
            // checking existence or opening.
            string abs = ParaFlowSyncEngine.ResolveAbsolutePath(
                _currentProfile, _uiapp?.ActiveUIDocument?.Document);

            // A missing file also triggers a status refresh so the dot can switch to the broken
            // state right after the user notices.
            if (string.IsNullOrWhiteSpace(abs) || !System.IO.File.Exists(abs))
            {
                _request.ShowMessage?.Invoke(
                    "ParaFlow",
                    "Linked file not found at: " + (abs ?? _currentProfile.LinkedFilePath));
                ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
                UpdateLinkBarUI();
                return;
            }

            try
            {
                // UseShellExecute is required to open a document with its associated application;
                // with it false, Process.Start would try to run the workbook as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = abs,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                _request.ShowMessage?.Invoke("ParaFlow", "Could not open file:\n" + ex.Message);
            }
        }

        private void BtnLinkRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to refresh without a loaded profile.
            if (_currentProfile == null) return;
            // Link state lives in project storage, not the profile JSON.
            ApplyProjectLinkOverlay(_currentProfile);
            // The overlay is reapplied first so the status is computed from the stored link, not
            // from stale in-memory fields.
            ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
            UpdateLinkBarUI();
            StatusText.Text = "Link status refreshed.";
        }

        private void BtnLinkReloadFrom_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Title = "Reload link from a new location"
            };
            if (dlg.ShowDialog() != true) return;

            // Relinking only replaces the path; auto-sync, last-sync and snapshot fields are kept,
            // unlike Unlink which clears them.
            _currentProfile.LinkedFilePath = dlg.FileName;
            _currentProfile.IsRelativePath = false;

            SaveProjectLink(_currentProfile);
            ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
            UpdateLinkBarUI();
            RebuildWatchers();

            StatusText.Text = "Reloaded link from: " + System.IO.Path.GetFileName(dlg.FileName);
        }

        private void BtnLinkSync_Click(object sender, RoutedEventArgs e)
        {
            // Only one request can run through the shared request object and external event at a
            // time.
            if (_isBusy) return;
            if (_currentProfile == null || string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath)) return;

            string path = ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile,
                _uiapp?.ActiveUIDocument?.Document);
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                _request.ShowMessage?.Invoke(
                    "ParaFlow",
                    "Linked file not found at:\n" + (path ?? _currentProfile.LinkedFilePath));
                ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
                UpdateLinkBarUI();
                return;
            }

            var cats = GetCheckedCategories();
            // An empty category set is refused before going busy, so no progress overlay is left
            // showing.
            if (cats.Count == 0)
            {
                _request.ShowMessage?.Invoke(
                    "ParaFlow",
                    "Tick at least one category before syncing — Import needs to know which elements to update.");
                return;
            }

            // Busy is set before raising the event so a second click or a watcher prompt cannot
            // start another import meanwhile.
            SetBusy(true);
            ShowProgress(OverlayKind.None);
            UpdateProgress(0, "Sync from linked Excel…");

            _request.Type = ParamSyncRequestType.Import;
            _request.Scope = GetScopeMode();
            // Categories without a resolved id are dropped from CategoryIds but still passed
            // through Categories by enum value.
            _request.CategoryIds = cats.Select(x => x.CategoryId)
                                       .Where(id => id != null)
                                       .ToList();
            _request.Categories = cats.Select(x => x.Bic).ToList();
            _request.Parameters = _selected.ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;

            // Revit API calls must run in a valid API context, so the import is handed to the
            // external event handler rather than executed on this UI thread.
            _extEvent.Raise();
        }

        private void BtnLinkUnlink_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null) return;

            // All link-derived state is reset so a later relink starts with no last sync, no
            // timestamp and no export hash, which the status dot shows as never synced.
            _currentProfile.LinkedFilePath = null;
            _currentProfile.IsRelativePath = false;
            _currentProfile.AutoSync = false;
            _currentProfile.LastSyncUtc = null;
            _currentProfile.FileLastModifiedUtc = null;
            _currentProfile.LastExportSnapshotHash = null;
            _currentProfile.Status = LinkStatus.Unknown;

            // Remove the project-storage entry for this profile.
            SaveProjectLink(_currentProfile);

            UpdateLinkBarUI();
            RebuildWatchers();
            StatusText.Text = "Unlinked.";
        }

        /// <summary>
        /// Only the flag is saved here; the bar is not redrawn because the checkbox already shows
        /// the new value.
        /// </summary>
        private void ChkAutoSync_Click(object sender, RoutedEventArgs e)
        {
            if (_currentProfile == null) return;
            _currentProfile.AutoSync = ChkAutoSync.IsChecked == true;
            // Persist to project storage.
            SaveProjectLink(_currentProfile);
        }

        /// <summary>
        /// Tears down and recreates watchers on every linked file in this project,
        /// using project storage as the source of truth. Errors are swallowed —
        /// session-only watcher failure shouldn't surface.
        /// </summary>
        private void RebuildWatchers()
        {
            try
            {
                // Without a watch service there is nothing to rebuild; this also covers calls
                // before it is created.
                if (_watchService == null) return;
                string projectKey = ProjectLinkStore.GetProjectKey(
                    _uiapp?.ActiveUIDocument?.Document);
                var bindings = ProjectLinkStore.ListForProject(projectKey);

                // Synthesize a ParamSyncProfile-shaped list the watch service can consume.
                var sources = new List<ParamSyncProfile>();
                // Each binding is keyed by profile name; the synthesized profile carries only what
                // the watcher needs to resolve and watch the path.
                foreach (var kvp in bindings)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Value?.LinkedFilePath)) continue;
                    sources.Add(new ParamSyncProfile
                    {
                        Name               = kvp.Key,
                        LinkedFilePath     = kvp.Value.LinkedFilePath,
                        IsRelativePath     = kvp.Value.IsRelativePath
                    });
                }

                // Schedule links join the watch service alongside profile links.
                var schedulePaths = new List<string>();
                try
                {
                    // A failure reading schedule links only drops schedule paths; profile links
                    // are still passed to Rebuild.
                    var scheduleBindings = ScheduleLinkStore.ListForProject(projectKey);
                    foreach (var kvp in scheduleBindings)
                    {
                        if (!string.IsNullOrWhiteSpace(kvp.Value?.LinkedFilePath)
                            && !kvp.Value.IsRelativePath)
                        {
                            // Only absolute schedule paths are watched.
                            schedulePaths.Add(kvp.Value.LinkedFilePath);
                        }
                    }
                }
                catch { /* schedule link store may be unavailable; watch profile links only */ }

                // The previous watchers are replaced wholesale, so a path removed from storage
                // stops being watched here.
                _watchService.Rebuild(sources, schedulePaths);
            }
            catch { /* session-only watcher; never block startup or link flow */ }
        }

        /// <summary>
        /// Fires from the watch service when a linked file changes on disk. Updates status
        /// in project storage; if AutoSync is on, prompts and triggers a Sync from Excel.
        /// Falls through to schedule links when no profile is bound to the file.
        /// </summary>
        private void OnLinkedFileChanged(string path)
        {
            try
            {
                // Watcher callbacks can deliver an empty path; nothing can be matched against it.
                if (string.IsNullOrWhiteSpace(path)) return;

                // Disk write may not have flushed yet — give it a tick before reading.
                WaitForFileReadable(path, attempts: 6, delayMs: 150);

                // The document can be null when no project is active; the store and engine are
                // given that null as is.
                Document doc = _uiapp?.ActiveUIDocument?.Document;
                string projectKey = ProjectLinkStore.GetProjectKey(doc);

                // Find every project-storage entry whose linked file matches this path —
                // refresh status on each (handles cases where the same file is bound to
                // multiple profiles).
                var bindings = ProjectLinkStore.ListForProject(projectKey);
                var matchedSource = new List<ParamSyncProfile>();
                foreach (var kvp in bindings)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Value?.LinkedFilePath)) continue;

                    var workProfile = new ParamSyncProfile
                    {
                        Name           = kvp.Key,
                        LinkedFilePath = kvp.Value.LinkedFilePath,
                        IsRelativePath = kvp.Value.IsRelativePath,
                        AutoSync       = kvp.Value.AutoSync,
                        LastSyncUtc    = kvp.Value.LastSyncUtc,
                        FileLastModifiedUtc = kvp.Value.FileLastModifiedUtc,
                        LastExportSnapshotHash = kvp.Value.LastExportSnapshotHash
                    };

                    // Matching compares the resolved absolute path case-insensitively, because
                    // Windows paths are case-insensitive and the watcher reports absolute paths.
                    string resolved = ParaFlowSyncEngine.ResolveAbsolutePath(workProfile, doc);
                    if (!string.Equals(resolved, path, System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    ParaFlowSyncEngine.RefreshStatus(workProfile, doc);

                    // Persist the refreshed status back so next reload sees it.
                    ProjectLinkStore.Save(projectKey, kvp.Key, new ProjectLinkBinding
                    {
                        LinkedFilePath     = workProfile.LinkedFilePath,
                        IsRelativePath     = workProfile.IsRelativePath,
                        AutoSync           = workProfile.AutoSync,
                        LastSyncUtc        = workProfile.LastSyncUtc,
                        FileLastModifiedUtc= workProfile.FileLastModifiedUtc,
                        LastExportSnapshotHash = workProfile.LastExportSnapshotHash
                    });

                    // Every matching binding is refreshed and saved, but only the first match
                    // drives the auto-sync prompt below.
                    matchedSource.Add(workProfile);
                }

                // If the currently-loaded profile is one of the matches, update its in-memory state
                // so the UI reflects the changes (status pill, last-sync time).
                if (_currentProfile != null &&
                    matchedSource.Any(p => string.Equals(p.Name, _currentProfile.Name,
                                                         System.StringComparison.OrdinalIgnoreCase)))
                {
                    // Only timestamps and status are copied; the loaded profile's categories and
                    // parameters are kept.
                    var match = matchedSource.First(p => string.Equals(p.Name, _currentProfile.Name,
                                                                       System.StringComparison.OrdinalIgnoreCase));
                    _currentProfile.LastSyncUtc         = match.LastSyncUtc;
                    _currentProfile.FileLastModifiedUtc = match.FileLastModifiedUtc;
                    _currentProfile.Status              = match.Status;
                    UpdateLinkBarUI();
                }

                // If the first matched profile wants AutoSync, prompt and trigger an import.
                var syncTarget = matchedSource.FirstOrDefault();
                // Once any profile matches, schedule links are not checked for the same file, even
                // if auto-sync is off.
                if (syncTarget != null)
                {
                    if (syncTarget.AutoSync && !_isBusy)
                    {
                        string fileName;
                        try { fileName = Path.GetFileName(path); }
                        catch { fileName = path; }

                        // _isBusy is checked again after the modal prompt because another import
                        // may have started while it was open.
                        if (ConfirmDialog.Ask(
                                this,
                                "Linked Excel changed",
                                $"'{fileName}' changed on disk.\n\n" +
                                $"Profile '{syncTarget.Name}' is bound to it. Import the new values into Revit now?",
                                "Import now",
                                ConfirmDialog.Kind.Question,
                                "ParaFlow — Linked file changed")
                            && !_isBusy)
                        {
                            TriggerLinkedImport(syncTarget);
                        }
                    }
                    return;
                }

                // No profile bound — check whether it's a schedule link instead.
                ScanScheduleBindingsForChange(path, projectKey, doc);
            }
            catch { /* watcher events must never crash the UI */ }
        }

        /// <summary>
        /// Schedule-link counterpart of the profile loop above. Walks every schedule binding
        /// in project storage; for the first whose absolute path matches the changed file,
        /// records the file's new timestamp and offers Sync if its AutoSync flag is on. If that
        /// schedule is the one currently open in the window, the link bar updates in place.
        /// </summary>
        private void ScanScheduleBindingsForChange(string path, string projectKey, Document doc)
        {
            try
            {
                var bindings = ScheduleLinkStore.ListForProject(projectKey);
                // Without schedule bindings the element collection below is skipped.
                if (bindings.Count == 0) return;

                // Build a UniqueId -> ViewSchedule lookup so each binding can find its schedule.
                var scheduleLookup = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .ToDictionary(s => s.UniqueId, System.StringComparer.OrdinalIgnoreCase);

                foreach (var kvp in bindings)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Value?.LinkedFilePath)) continue;
                    if (kvp.Value.IsRelativePath) continue;

                    if (!string.Equals(kvp.Value.LinkedFilePath, path,
                                       System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Bindings whose schedule no longer exists in the document are skipped, so
                    // their timestamp is not updated.
                    if (!scheduleLookup.TryGetValue(kvp.Key, out var schedule)) continue;

                    // Record the file's new timestamp in project storage.
                    kvp.Value.FileLastModifiedUtc = System.IO.File.GetLastWriteTimeUtc(path);
                    // The binding is saved before prompting so the new timestamp is kept even if
                    // the user declines the import.
                    ScheduleLinkStore.Save(projectKey, kvp.Key, kvp.Value);

                    if (kvp.Value.AutoSync && !_isBusy)
                    {
                        string fileName;
                        try { fileName = Path.GetFileName(path); }
                        catch { fileName = path; }

                        if (ConfirmDialog.Ask(
                                this,
                                "Linked Excel changed",
                                $"'{fileName}' changed on disk.\n\n" +
                                $"Schedule '{schedule.Name}' is bound to it. Import the new values into Revit now?",
                                "Import now",
                                ConfirmDialog.Kind.Question,
                                "ParaFlow — Linked file changed")
                            && !_isBusy)
                        {
                            TriggerScheduleLinkedImport(schedule, path);
                        }
                    }

                    // If we're currently stacked on this schedule in the window, refresh
                    // the chip in place so the user sees the new state without leaving.
                    if (string.Equals(_activeScheduleUid, kvp.Key,
                                       System.StringComparison.OrdinalIgnoreCase))
                    {
                        _activeScheduleBinding = kvp.Value;
                        UpdateSchedLinkBarUI();
                    }
                    // Only the first matching schedule is handled; later bindings to the same file
                    // are not touched.
                    return;
                }
            }
            catch { /* watcher events must never crash the UI */ }
        }

        /// <summary>
        /// Polls for read access on the changed file for a few attempts. Returns silently
        /// regardless of outcome — the subsequent Sync call will surface a real error if
        /// the file is still locked, and the user can retry manually.
        /// </summary>
        private static void WaitForFileReadable(string path, int attempts, int delayMs)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // Opening with FileShare.ReadWrite still succeeds while the writer keeps its
                    // handle open, so this tests readability, not that the writer has finished.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return; // got a read handle — file is ready
                }
                catch (IOException)
                {
                    // With the call sites' 6 attempts and 150 ms, the wait is at most about 900
                    // ms, blocking the calling thread.
                    System.Threading.Thread.Sleep(delayMs);
                }
                catch
                {
                    return; // non-IO failure (file gone) — bail and let the import call surface it
                }
            }
        }

        /// <summary>
        /// Switches to the given profile if another one is loaded, then raises an Import
        /// request from its linked file using the currently checked categories, the current
        /// scope and the _selected parameter list. Used by OnLinkedFileChanged for AutoSync.
        /// </summary>
        private void TriggerLinkedImport(ParamSyncProfile profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.LinkedFilePath)) return;

            // If the changed profile differs from the one currently loaded, switch first.
            if (_currentProfile == null ||
                !string.Equals(_currentProfile.Name, profile.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                // Setting SelectedItem would fire the profile change handler; the flag suppresses
                // it so ApplyProfile runs exactly once, explicitly.
                _suppressProfileEvents = true;
                ProfileCombo.SelectedItem = profile.Name;
                _suppressProfileEvents = false;
                ApplyProfile(profile.Name);
            }

            string path = ParaFlowSyncEngine.ResolveAbsolutePath(profile,
                _uiapp?.ActiveUIDocument?.Document);

            // Let the user resolve conflicts before the import runs.
            if (!CheckConflictsBeforeImport(path))
            {
                // Busy is cleared in case a conflict check or earlier step left the window in the
                // busy state.
                SetBusy(false);
                return;
            }

            // Categories are read after the switch, so the newly applied profile's ticked
            // categories are used; an empty list is not rejected here as it is in manual Sync.
            var cats = GetCheckedCategories();

            SetBusy(true);
            ShowProgress(OverlayKind.None);
            UpdateProgress(0, "Auto-import (linked file)…");

            _request.Type = ParamSyncRequestType.Import;
            _request.Scope = GetScopeMode();
            _request.CategoryIds = cats.Select(x => x.CategoryId)
                                       .Where(id => id != null)
                                       .ToList();
            _request.Categories = cats.Select(x => x.Bic).ToList();
            _request.Parameters = _selected.ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;

            _extEvent.Raise();
        }

        // ===========================
        // UI <-> profile helpers
        // ===========================

        private string GetScopeAsString()
        {
            if (RbActiveView.IsChecked == true) return "ActiveView";
            if (RbWholeModel.IsChecked == true) return "WholeModel";
            return "Selection";
        }

        private void SetScopeFromString(string scope)
        {
            // Null or unknown scope strings fall back to Selection, matching GetScopeAsString's
            // default.
            scope = (scope ?? "Selection").Trim();

            if (scope == "ActiveView") RbActiveView.IsChecked = true;
            else if (scope == "WholeModel") RbWholeModel.IsChecked = true;
            else RbSelection.IsChecked = true;
        }

        private void CheckCategoriesByIds(List<int> categoryIds)
        {
            categoryIds = categoryIds ?? new List<int>();
            var set = new HashSet<int>(categoryIds);

            // Every category is rewritten, so categories absent from the list are unticked rather
            // than kept.
            foreach (var item in _allCategories)
                item.IsChecked = set.Contains((int)item.Bic);

            // Items are refreshed because changing IsChecked on existing items may not update the
            // list by itself.
            CategoryList.Items.Refresh();
        }
    }
}
