/*
 * Manages the Live Edit tab's state and several helpers for the linked Excel profiles. A
 * pending-change total, summed over every loaded live sheet, drives the counter chip's text and
 * colours and whether Apply is enabled. Reset, Close and Refresh each ask for confirmation when
 * edits are pending. Close and Refresh detach the rows' PropertyChanged handlers before the rows
 * are dropped. Apply does no writing itself: it fills the shared _request and raises _extEvent,
 * and the completion callback comes back through the Dispatcher. Link bindings are saved and
 * loaded per project key and profile name, and the helpers also build export file names and show
 * the link status dot.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Syncfusion.XlsIO;
using Syncfusion.UI.Xaml.Spreadsheet;
using Microsoft.Win32;
using SelectionT   = Autodesk.Revit.UI.Selection.Selection;
using ObjectType   = Autodesk.Revit.UI.Selection.ObjectType;
using PelveRio.ParaFlow.Core;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using ConfirmDialog = PelveRio.ParaFlow.UI.ConfirmDialog;
using ElementFilter = Autodesk.Revit.DB.ElementFilter;
using Color = System.Windows.Media.Color;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow : Window
    {
        /// <summary>
        /// Sums DirtyCellCount and DirtyRowCount over every live sheet, then refreshes the chip
        /// text, its colours, the Apply button and the summary. For example, 3 dirty cells spread
        /// over 1 row gives "3 pending changes in 1 element". Each control is null-checked, so the
        /// method still runs when one of them is absent.
        /// </summary>
        private void UpdateLiveEditDirtyCounter()
        {
            int totalDirty = 0;
            int totalRows = 0;
            foreach (var sheet in _liveSheets)
            {
                totalDirty += sheet.DirtyCellCount;
                totalRows += sheet.DirtyRowCount;
            }

            if (LiveEditDirtyCount != null)
                LiveEditDirtyCount.Text = totalDirty == 0
                    ? "No pending changes"
                    : $"{totalDirty} pending change{(totalDirty == 1 ? "" : "s")} in {totalRows} element{(totalRows == 1 ? "" : "s")}";

            if (LiveEditDirtyChip != null)
            {
                try
                {
                    // The chip switches between two colour pairs, one for no pending changes and
                    // one for any pending changes. If a parse throws, the catch leaves the
                    // previous brushes in place.
                    var bg = (Color)ColorConverter.ConvertFromString(totalDirty == 0 ? "#F4F6FA" : "#FFF6E1");
                    var bd = (Color)ColorConverter.ConvertFromString(totalDirty == 0 ? "#D6DEE8" : "#E8C97B");
                    LiveEditDirtyChip.Background = new SolidColorBrush(bg);
                    LiveEditDirtyChip.BorderBrush = new SolidColorBrush(bd);
                }
                catch { }
            }

            if (LiveEditDirtyCount != null)
            {
                try
                {
                    var fg = (Color)ColorConverter.ConvertFromString(totalDirty == 0 ? "#5A6878" : "#9A6800");
                    LiveEditDirtyCount.Foreground = new SolidColorBrush(fg);
                }
                catch { }
            }

            if (BtnLiveEditApply != null)
            {
                // Only the active sheet's read-only flag is checked, while totalDirty counts edits
                // in all sheets. So a read-only active view disables Apply even when other sheets
                // hold edits.
                bool readOnly = _activeLiveSheet != null && _activeLiveSheet.IsReadOnlyView;
                BtnLiveEditApply.IsEnabled = !readOnly && totalDirty > 0;
            }

            UpdateSummary();
        }

        /// <summary>
        /// Besides swapping visibility, this rebuilds the linked-profile list and the entry
        /// buttons, so the empty state always shows the current bindings.
        /// </summary>
        private void ShowLiveEditEmptyState()
        {
            if (LiveEditEmptyState != null)
                LiveEditEmptyState.Visibility = Visibility.Visible;
            if (LiveEditDataState != null)
                LiveEditDataState.Visibility = Visibility.Collapsed;
            PopulateLinkedProfilesList();
            UpdateLiveEditEntryButtons();
            UpdateSummary();
        }

        /// <summary>
        /// Lists the profiles bound to the active document's project key. Bindings with no value or
        /// a blank linked path are skipped. Any exception clears the list and shows the empty hint
        /// instead.
        /// </summary>
        private void PopulateLinkedProfilesList()
        {
            if (LinkedProfilesList == null || LinkedProfilesSection == null)
                return;

            try
            {
                LinkedProfilesSection.Visibility = Visibility.Visible;

                var doc = _uiapp?.ActiveUIDocument?.Document;
                // Without an open document there is no project key to look up, so the empty hint
                // is shown.
                if (doc == null)
                {
                    ShowLinkedProfilesEmptyHint(true);
                    return;
                }

                var bindings = PelveRio.ParaFlow.Persistence.ProjectLinkStore
                    .ListForProject(PelveRio.ParaFlow.Persistence.ProjectLinkStore.GetProjectKey(doc));

                if (bindings == null || bindings.Count == 0)
                {
                    ShowLinkedProfilesEmptyHint(true);
                    return;
                }

                var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (PresetCombo?.Items != null)
                {
                    foreach (var item in PresetCombo.Items)
                    {
                        if (item is string s) loaded.Add(s);
                        else if (item != null) loaded.Add(item.ToString());
                    }
                }

                var rows = new List<PelveRio.ParaFlow.UI.LinkedProfileListItem>();
                foreach (var kv in bindings)
                {
                    if (kv.Value == null || string.IsNullOrWhiteSpace(kv.Value.LinkedFilePath))
                        continue;

                    rows.Add(new PelveRio.ParaFlow.UI.LinkedProfileListItem
                    {
                        ProfileName = kv.Key,
                        FilePath = kv.Value.LinkedFilePath,
                        LastSyncUtc = kv.Value.LastSyncUtc,
                        StatusBrush = ResolveLinkedRowStatusBrush(kv.Value)
                    });
                }

                // All bindings may have been skipped for lacking a file path, which leaves nothing
                // to display.
                if (rows.Count == 0)
                {
                    ShowLinkedProfilesEmptyHint(true);
                    return;
                }

                ShowLinkedProfilesEmptyHint(false);
                // Most recently synced rows come first. Rows with no LastSyncUtc sort as
                // DateTime.MinValue, so never-synced profiles end up at the bottom.
                LinkedProfilesList.ItemsSource = rows.OrderByDescending(r => r.LastSyncUtc ?? DateTime.MinValue).ToList();
            }
            catch
            {
                if (LinkedProfilesList != null)
                    LinkedProfilesList.ItemsSource = null;
                ShowLinkedProfilesEmptyHint(true);
            }
        }

        /// <summary>
        /// When the hint is shown, ItemsSource is also cleared, so stale rows never stay visible
        /// beside it.
        /// </summary>
        private void ShowLinkedProfilesEmptyHint(bool empty)
        {
            if (LinkedProfilesEmptyHint != null)
                LinkedProfilesEmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty && LinkedProfilesList != null)
                LinkedProfilesList.ItemsSource = null;
        }

        /// <summary>
        /// Chooses one of four brushes: no binding, linked file missing or blank path, file present
        /// and synced at least once, and file present but never synced. The catch falls back to the
        /// same brush as a null binding.
        /// </summary>
        private static Brush ResolveLinkedRowStatusBrush(PelveRio.ParaFlow.Persistence.ProjectLinkBinding b)
        {
            try
            {
                if (b == null) return new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xAE));
                bool fileExists = !string.IsNullOrWhiteSpace(b.LinkedFilePath)
                                  && System.IO.File.Exists(b.LinkedFilePath);
                if (!fileExists)
                    return new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                if (b.LastSyncUtc.HasValue)
                    return new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
                return new SolidColorBrush(Color.FromRgb(0xE8, 0xA0, 0x00));
            }
            catch { return new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xAE)); }
        }

        /// <summary>
        /// The clicked button's Tag carries the profile name. A case-insensitive match selects that
        /// string item in PresetCombo. If nothing matches, the combo keeps its current selection
        /// and the category load still runs, after which the first resulting sheet is made active.
        /// </summary>
        private void OpenLinkedProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = sender as Button;
                var name = btn?.Tag as string;
                if (string.IsNullOrWhiteSpace(name))
                    return;

                if (PresetCombo != null)
                {
                    foreach (var item in PresetCombo.Items)
                    {
                        if (item is string s && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                        {
                            PresetCombo.SelectedItem = s;
                            break;
                        }
                    }
                }

                LoadLiveEditFromCategories();

                if (_liveSheets != null && _liveSheets.Count > 0)
                    SetActiveLiveSheet(_liveSheets[0]);
            }
            catch (Exception ex)
            {
                ShowToast("Live Edit", "Failed to open linked profile:\n" + ex.Message);
            }
        }

        private void ShowLiveEditDataState()
        {
            if (LiveEditEmptyState != null)
                LiveEditEmptyState.Visibility = Visibility.Collapsed;
            if (LiveEditDataState != null)
                LiveEditDataState.Visibility = Visibility.Visible;
            UpdateSummary();
        }

        /// <summary>
        /// Reverts all edits after confirmation. The row models are reset first, and then each
        /// mapped worksheet is rewritten from those rows, so the grid and the models agree again.
        /// The dirty counter is refreshed and the edit history cleared only after the cells are
        /// rewritten.
        /// </summary>
        private void LiveEditReset_Click(object sender, RoutedEventArgs e)
        {
            if (_liveSheets == null || _liveSheets.Count == 0) return;

            int totalDirty = _liveSheets.Sum(s => s.DirtyCellCount);
            if (totalDirty == 0) return;

            bool ok = PelveRio.ParaFlow.UI.ConfirmDialog.Ask(this,
                "Discard edits?",
                $"You have {totalDirty} unsaved change{(totalDirty == 1 ? "" : "s")}. Revert to the values currently in Revit?",
                "Discard",
                PelveRio.ParaFlow.UI.ConfirmDialog.Kind.Warning,
                "VELMETIX Tools — Confirm");
            if (!ok) return;

            // While this flag is set, the cell writes below are kept apart from user edits. The
            // finally block clears it even if a write throws.
            _suppressCellEvents = true;
            try
            {
                foreach (var sheet in _liveSheets)
                {
                    foreach (var row in sheet.Rows) row.Reset();
                }

                foreach (var kv in _xlsToSheet)
                {
                    var xlsWs = kv.Key;
                    var sheet = kv.Value;

                    for (int i = 0; i < sheet.Rows.Count; i++)
                    {
                        // Sheet data begins at worksheet row 2 and column 3, so model row i and
                        // column j map to cell (2 + i, 3 + j). For example, the first row's first
                        // column is cell (2, 3).
                        int r = 2 + i;
                        for (int j = 0; j < sheet.Columns.Count; j++)
                        {
                            int c = 3 + j;
                            var cell = xlsWs.Range[r, c];
                            // Reads the reset value through the row's indexer by the column's key.
                            // A null value is written as an empty string.
                            var newVal = sheet.Rows[i][sheet.Columns[j].ColumnKey]?.ToString() ?? "";
                            try { cell.Value = string.Empty; } catch { }
                            cell.Value = newVal;
                        }
                    }

                    // Finds the grid that shows this worksheet and invalidates it so the rewritten
                    // values are redrawn. Only the first match is handled.
                    if (LiveEditGrid?.GridCollection != null)
                    {
                        foreach (var g in LiveEditGrid.GridCollection)
                        {
                            var grid = g.Value;
                            if (grid?.Worksheet == xlsWs)
                            {
                                try { grid.InvalidateCells(true); } catch { }
                                try { grid.InvalidateVisual(); } catch { }
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                _suppressCellEvents = false;
            }

            UpdateLiveEditDirtyCounter();
            ClearLiveEditHistory();
        }

        /// <summary>
        /// Discards every live sheet after confirmation when edits are pending. With no sheets
        /// loaded, it goes straight to the empty state.
        /// </summary>
        private void BtnCloseLiveEditSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_liveSheets == null || _liveSheets.Count == 0)
            {
                ShowLiveEditEmptyState();
                return;
            }

            int totalDirty = _liveSheets.Sum(s => s.DirtyCellCount);
            if (totalDirty > 0)
            {
                bool ok = PelveRio.ParaFlow.UI.ConfirmDialog.Ask(this,
                    "Close sheet?",
                    $"You have {totalDirty} unsaved change{(totalDirty == 1 ? "" : "s")}. Closing will discard them. Continue?",
                    "Close",
                    PelveRio.ParaFlow.UI.ConfirmDialog.Kind.Warning,
                    "VELMETIX Tools — Confirm");
                if (!ok) return;
            }

            // Detaching the handlers stops discarded rows from still calling
            // LiveEditRow_PropertyChanged.
            foreach (var s in _liveSheets)
                foreach (var r in s.Rows)
                    r.PropertyChanged -= LiveEditRow_PropertyChanged;

            _liveSheets.Clear();
            _activeLiveSheet = null;
            // Resetting the source to None makes Refresh return immediately until something is
            // loaded again.
            _lastLiveSource = LiveEditSource.None;
            _xlsToSheet.Clear();

            // The field is set to null after Dispose so no later code reaches the disposed engine
            // through it.
            try { if (_xlsEngine != null) { _xlsEngine.Dispose(); _xlsEngine = null; } } catch { }
            _dirtyPollTimer?.Stop();
            _selAggTimer?.Stop();
            if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Collapsed;
            // Clearing the cached aggregation signature makes the next selection aggregation
            // compute from scratch.
            _lastAggSig = null;

            ShowLiveEditEmptyState();
            UpdateLiveEditDirtyCounter();
        }

        /// <summary>
        /// Reloads from whichever source last filled the sheets, Categories or Schedules, and
        /// discards pending edits only after confirmation.
        /// </summary>
        private void LiveEditRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (_lastLiveSource == LiveEditSource.None) return;
            int dirty = _liveSheets?.Sum(s => s.DirtyCellCount) ?? 0;
            if (dirty > 0)
            {
                bool ok = PelveRio.ParaFlow.UI.ConfirmDialog.Ask(this,
                    "Refresh from Revit?",
                    $"You have {dirty} unsaved change{(dirty == 1 ? "" : "s")}. Reloading from Revit will discard them. Continue?",
                    "Refresh",
                    PelveRio.ParaFlow.UI.ConfirmDialog.Kind.Warning,
                    "VELMETIX Tools — Confirm");
                if (!ok) return;
            }

            // The old rows' handlers are removed before the reload so those rows no longer reach
            // the window.
            if (_liveSheets != null)
                foreach (var s in _liveSheets)
                    foreach (var r in s.Rows) r.PropertyChanged -= LiveEditRow_PropertyChanged;

            switch (_lastLiveSource)
            {
                case LiveEditSource.Categories: LoadLiveEditFromCategories(); break;
                case LiveEditSource.Schedules:  LoadLiveEditFromSchedules();  break;
            }
        }

        /// <summary>
        /// Sends all pending edits to Revit. The _isBusy guard blocks a second request while one is
        /// running. The request's type, sheets and callback are all filled in before
        /// _extEvent.Raise, so whatever services the request sees complete data.
        /// </summary>
        private void LiveEditApply_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            if (_liveSheets == null) return;

            int totalDirty = _liveSheets.Sum(s => s.DirtyCellCount);
            int totalRows = _liveSheets.Sum(s => s.DirtyRowCount);
            if (totalDirty == 0) return;

            bool ok = PelveRio.ParaFlow.UI.ConfirmDialog.Ask(this,
                "Apply changes to Revit?",
                $"{totalDirty} cell{(totalDirty == 1 ? "" : "s")} across {totalRows} element{(totalRows == 1 ? "" : "s")} will be written to Revit in a single transaction.",
                "Apply",
                PelveRio.ParaFlow.UI.ConfirmDialog.Kind.Question,
                "VELMETIX Tools — Confirm");
            if (!ok) return;

            // The busy state and progress bar are shown before raising, because the actual write
            // finishes later, outside this method.
            SetBusy(true);
            ShowProgress();
            UpdateProgress(0, "Queued apply...");

            _request.Type = ParamSyncRequestType.LiveEditApply;
            _request.LiveSheets = _liveSheets;
            // The callback can arrive off the UI thread, so the row and counter updates are
            // marshalled through the Dispatcher. Rows are marked clean only when nothing failed,
            // so unapplied edits stay pending.
            _request.LiveApplyCompleted = (result) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (result.Failed == 0)
                        foreach (var sheet in _liveSheets)
                            foreach (var row in sheet.Rows)
                                row.CommitClean();
                    UpdateLiveEditDirtyCounter();
                });
            };
            _extEvent.Raise();
        }

        /// <summary>
        /// Category selection is on tab 0. The item-count check avoids selecting an index that does
        /// not exist.
        /// </summary>
        private void BtnLiveEditGoToCategories_Click(object sender, RoutedEventArgs e)
        {
            if (MainTabs != null && MainTabs.Items.Count > 0)
                MainTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Schedule selection is on tab 1, so at least two tabs are required.
        /// </summary>
        private void BtnLiveEditGoToSchedules_Click(object sender, RoutedEventArgs e)
        {
            if (MainTabs != null && MainTabs.Items.Count > 1)
                MainTabs.SelectedIndex = 1;
        }

        private void UpdateLinkBarUI() => RefreshLinkBar();

        private void UpdateSchedLinkBarUI() => RefreshSchedLinkBar();

        /// <summary>
        /// Refreshes the status strip first, then the summary.
        /// </summary>
        private void UpdateStatusText()
        {
            UpdateStatusStrip();
            UpdateSummary();
        }

        /// <summary>
        /// An unknown name changes nothing. Otherwise the profile becomes _currentProfile before
        /// its preset is applied.
        /// </summary>
        private void ApplyProfile(string name)
        {
            var p = FindProfile(name);
            if (p == null)
                return;

            _currentProfile = p;
            ApplyPreset(p);
        }

        /// <summary>
        /// Recomputed on every read. Rail entries that are locked or have no Source are left out,
        /// and the rest give their descriptors in rail order.
        /// </summary>
        private List<ParamDescriptor> _selected =>
            _rail.Where(f => !f.IsLocked && f.Source != null)
                 .Select(f => f.Source.Descriptor).ToList();

        /// <summary>
        /// Returns new CategoryItem copies of the checked categories, each with IsChecked set to
        /// true.
        /// </summary>
        private List<CategoryItem> GetCheckedCategories()
        {
            return CheckedCategories().Select(c => new CategoryItem
            {
                Name = c.Name,
                CategoryId = c.CategoryId,
                Bic = c.Bic,
                IsChecked = true,
            }).ToList();
        }

        private ScopeMode GetScopeMode() => _scope;

        private void ShowToast(string title, string body) => Toast(title, body);

        /// <summary>
        /// Builds a key from name, instance or type flag, and shared GUID, so same-named instance
        /// and type parameters stay distinct. For example, an instance parameter "Mark" with no
        /// shared GUID gives "Mark|I|".
        /// </summary>
        private static string KeyOf(ParamDescriptor p)
            => $"{p.Name}|{(p.IsInstance ? "I" : "T")}|{p.SharedGuid?.ToString() ?? ""}";

        /// <summary>
        /// Falls back to "Selection" whenever neither the active-view nor the whole-model radio
        /// button is checked.
        /// </summary>
        private string GetScopeAsString()
        {
            if (RbActiveView.IsChecked == true) return "ActiveView";
            if (RbWholeModel.IsChecked == true) return "WholeModel";
            return "Selection";
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', then trims whitespace and dots. For
        /// example, "Level 1: Walls." becomes "Level 1_ Walls". Input that is blank, or that trims
        /// to nothing, such as "..", gives "Untitled".
        /// </summary>
        private static string SanitizeForFileName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Untitled";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in invalid) s = s.Replace(c, '_');
            s = s.Trim().Trim('.');
            return string.IsNullOrEmpty(s) ? "Untitled" : s;
        }

        /// <summary>
        /// Uses the local date, not UTC.
        /// </summary>
        private static string DateStamp()
            => DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// Strips a ".rvt" extension in any letter case; for example, "Tower.RVT" becomes "Tower".
        /// The result is then sanitized, and "Model" is used when there is no document or anything
        /// throws.
        /// </summary>
        private string GetActiveModelBaseName()
        {
            try
            {
                var title = _uiapp?.ActiveUIDocument?.Document?.Title ?? "Model";
                if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                    title = title.Substring(0, title.Length - 4);
                return SanitizeForFileName(title);
            }
            catch { return "Model"; }
        }

        /// <summary>
        /// A single category puts its sanitized name in the file name. Any other count, including
        /// zero or null, gives "&lt;model&gt;_Params_&lt;n&gt;cats_&lt;date&gt;.xlsx".
        /// </summary>
        private string BuildCategoriesExportFileName(List<CategoryItem> cats)
        {
            var model = GetActiveModelBaseName();
            var date  = DateStamp();
            if (cats != null && cats.Count == 1)
                return $"{model}_{SanitizeForFileName(cats[0].Name)}_{date}.xlsx";
            int n = cats?.Count ?? 0;
            return $"{model}_Params_{n}cats_{date}.xlsx";
        }

        /// <summary>
        /// Follows the same pattern as the categories name, using the schedule's name or
        /// "&lt;model&gt;_Schedules_&lt;n&gt;_&lt;date&gt;.xlsx".
        /// </summary>
        private string BuildSchedulesExportFileName(List<SchedRow> scheds)
        {
            var model = GetActiveModelBaseName();
            var date  = DateStamp();
            if (scheds != null && scheds.Count == 1)
                return $"{model}_{SanitizeForFileName(scheds[0].Name)}_{date}.xlsx";
            int n = scheds?.Count ?? 0;
            return $"{model}_Schedules_{n}_{date}.xlsx";
        }

        /// <summary>
        /// Polls until the file can be opened for reading while other processes may keep it open
        /// for writing. An IOException, which includes FileNotFoundException, waits delayMs and
        /// retries. Any other exception returns at once. Once the attempts run out, the method
        /// returns silently; for example, 5 attempts at 200 ms wait about one second in total.
        /// </summary>
        private static void WaitForFileReadable(string path, int attempts, int delayMs)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    using var fs = new System.IO.FileStream(path,
                                                      System.IO.FileMode.Open,
                                                      System.IO.FileAccess.Read,
                                                      System.IO.FileShare.ReadWrite);
                    return;
                }
                catch (System.IO.IOException) { System.Threading.Thread.Sleep(delayMs); }
                catch { return; }
            }
        }

        /// <summary>
        /// Maps the profile's link status to a dot colour and tooltip. Sync times are shown in
        /// local time. Outdated has two tooltips, depending on whether the profile was ever synced.
        /// Unknown and any other status use the default branch.
        /// </summary>
        private void ApplyStatusDot(PelveRio.ParaFlow.Profiles.ParamSyncProfile profile)
        {
            if (LinkStatusDot == null || profile == null)
                return;

            string color;
            string tip;
            switch (profile.Status)
            {
                case PelveRio.ParaFlow.Core.LinkStatus.Synced:
                    color = "#4CAF50";
                    tip = profile.LastSyncUtc.HasValue
                        ? $"Synced — last sync {profile.LastSyncUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
                        : "Synced";
                    break;
                case PelveRio.ParaFlow.Core.LinkStatus.Outdated:
                    if (!profile.LastSyncUtc.HasValue)
                    {
                        tip = "Never synced yet — click Sync to import the Excel values, or run Export to push Revit values out";
                    }
                    else
                    {
                        tip = $"Excel changed since last sync ({profile.LastSyncUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}) — click Sync to import";
                    }
                    color = "#FF9800";
                    break;
                case PelveRio.ParaFlow.Core.LinkStatus.Broken:
                    color = "#F44336";
                    tip = "Linked file no longer found — re-link or unlink";
                    break;
                case PelveRio.ParaFlow.Core.LinkStatus.Conflict:
                    color = "#9C27B0";
                    tip = "Both Revit and Excel changed — review the conflict diff";
                    break;
                default:
                    color = "#BBB";
                    tip = "Status: unknown";
                    break;
            }

            // A parse failure keeps the previous background, but the tooltip is still updated.
            try { LinkStatusDot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
            catch { }
            LinkStatusDot.ToolTip = tip;
        }

        /// <summary>
        /// Persists the profile's link fields under the document's project key and the profile
        /// name. A blank linked path deletes the stored binding instead of saving an empty one.
        /// </summary>
        private void SaveProjectLink(PelveRio.ParaFlow.Profiles.ParamSyncProfile profile)
        {
            if (profile == null)
                return;

            var doc = _uiapp?.ActiveUIDocument?.Document;
            var key = PelveRio.ParaFlow.Persistence.ProjectLinkStore.GetProjectKey(doc);

            if (string.IsNullOrWhiteSpace(profile.LinkedFilePath))
            {
                PelveRio.ParaFlow.Persistence.ProjectLinkStore.Delete(key, profile.Name);
                return;
            }

            PelveRio.ParaFlow.Persistence.ProjectLinkStore.Save(key, profile.Name,
                new PelveRio.ParaFlow.Persistence.ProjectLinkBinding
                {
                    LinkedFilePath = profile.LinkedFilePath,
                    IsRelativePath = profile.IsRelativePath,
                    AutoSync = profile.AutoSync,
                    LastSyncUtc = profile.LastSyncUtc,
                    FileLastModifiedUtc = profile.FileLastModifiedUtc,
                    LastExportSnapshotHash = profile.LastExportSnapshotHash,
                });
        }

        /// <summary>
        /// The reverse of SaveProjectLink: when a binding exists, the same six fields are copied
        /// onto the profile and Status is left alone. Without a binding, those fields are cleared
        /// and Status is reset to Unknown, so no link state from another project carries over.
        /// </summary>
        private void ApplyProjectLinkOverlay(PelveRio.ParaFlow.Profiles.ParamSyncProfile profile)
        {
            if (profile == null)
                return;

            var doc = _uiapp?.ActiveUIDocument?.Document;
            var key = PelveRio.ParaFlow.Persistence.ProjectLinkStore.GetProjectKey(doc);
            var binding = PelveRio.ParaFlow.Persistence.ProjectLinkStore.Load(key, profile.Name);

            if (binding != null)
            {
                profile.LinkedFilePath = binding.LinkedFilePath;
                profile.IsRelativePath = binding.IsRelativePath;
                profile.AutoSync = binding.AutoSync;
                profile.LastSyncUtc = binding.LastSyncUtc;
                profile.FileLastModifiedUtc = binding.FileLastModifiedUtc;
                profile.LastExportSnapshotHash = binding.LastExportSnapshotHash;
            }
            else
            {
                profile.LinkedFilePath = null;
                profile.IsRelativePath = false;
                profile.AutoSync = false;
                profile.LastSyncUtc = null;
                profile.FileLastModifiedUtc = null;
                profile.LastExportSnapshotHash = null;
                profile.Status = PelveRio.ParaFlow.Core.LinkStatus.Unknown;
            }
        }

        /// <summary>
        /// Records a completed sync for the current profile, but only when its linked path resolves
        /// to an existing file. The timestamps are set before RefreshStatus so the status is
        /// computed from them. Saving and the link bar refresh come after, so the stored binding
        /// and the UI show the new values.
        /// </summary>
        private void MarkActiveProfileSyncedNow()
        {
            try
            {
                if (_currentProfile == null || string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
                    return;

                var doc = _uiapp?.ActiveUIDocument?.Document;
                var resolved = PelveRio.ParaFlow.Core.ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, doc);
                if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
                    return;

                _currentProfile.LastSyncUtc = DateTime.UtcNow;
                _currentProfile.FileLastModifiedUtc = File.GetLastWriteTimeUtc(resolved);

                PelveRio.ParaFlow.Core.ParaFlowSyncEngine.RefreshStatus(_currentProfile, doc);
                SaveProjectLink(_currentProfile);
                UpdateLinkBarUI();
            }
            catch
            {
            }
        }
    }
}
