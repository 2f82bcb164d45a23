using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.Profiles;
using Syncfusion.XlsIO;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinApp = System.Windows.Application;
using WinListBox = System.Windows.Controls.ListBox;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        /// <summary>
        /// Sub-line tint for a column header: red for read-only, gold for type
        /// parameters, steel for instance parameters; white when there is no column.
        /// </summary>
        private static System.Drawing.Color ParamHeaderSubtitleColor(PelveRio.ParaFlow.LiveEdit.LiveGridColumn? col)
        {
            if (col == null) return System.Drawing.Color.White;
            if (col.IsReadOnly) return System.Drawing.Color.FromArgb(253, 200, 200); // soft red
            if (!col.IsInstance) return System.Drawing.Color.FromArgb(255, 225, 149); // soft gold
            return System.Drawing.Color.FromArgb(220, 230, 245);                      // soft steel
        }

        /// <summary>
        /// Rich-text header cell — name on line 1 + small italic sub-line 2.
        /// Sub-line color is passed in by callers so they can
        /// pick the right tone (read-only red / non-instance gold / instance steel).
        /// </summary>
        private static void ApplyHeaderRichText(
            Syncfusion.XlsIO.IRange cell, string nameLine, string subtitleLine,
            System.Drawing.Color subtitleColor)
        {
            try
            {
                var combined = nameLine + "\n" + subtitleLine;
                cell.Text = combined;
                var subFont = cell.Worksheet.Workbook.CreateFont();
                subFont.Italic = true;
                subFont.Bold = false;
                subFont.Size = 9;
                subFont.RGBColor = subtitleColor;
                // The sub-line starts right after the "\n" separator, so it begins at
                // nameLine.Length + 1. For "Width" plus "Type", the combined text is 10
                // characters; the italic font covers indexes 6 to 9.
                int subStart = nameLine.Length + 1;
                // The end index is inclusive and points at the last character. If the sub-line is
                // empty, the end falls before the start and SetFont may throw; the catch below
                // absorbs that, leaving the header without styling.
                int subEnd = combined.Length - 1;
                cell.RichText.SetFont(subStart, subEnd, subFont);
            }
            catch { /* non-fatal */ }
        }

        private static string SanitiseSheetName(string raw)
        {
            // A blank or whitespace name falls back to "Sheet". This does not make names unique,
            // so duplicates are possible.
            if (string.IsNullOrWhiteSpace(raw)) return "Sheet";
            foreach (var c in new[] { '\\', '/', '?', '*', ':', '[', ']' }) raw = raw.Replace(c, '_');
            // Excel rejects sheet names that contain \ / ? * : [ ] or that are longer than 31
            // characters. Names are replaced character by character and then cut to 31, so two
            // long names that differ only after character 31 end up identical.
            return raw.Length <= 31 ? raw : raw.Substring(0, 31);
        }

        // ---- Live-edit dirty tracking ---------------------------------

        /// <summary>
        /// Subscribed to every LiveGridRow.PropertyChanged; recompute dirty counters
        /// when LiveGridRow.IsDirty flips.
        /// </summary>
        private void LiveEditRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LiveGridRow.IsDirty)) UpdateLiveEditDirtyCounter();
        }

        /// <summary>
        /// Walk every sheet, count dirty cells + elements, push the totals to the
        /// chip and colour the Apply button accordingly. A read-only active sheet
        /// keeps the Apply button disabled.
        /// </summary>
        private void UpdateLiveEditDirtyCounter()
        {
            int dirtyCells = 0, dirtyRows = 0;
            foreach (var s in _liveSheets)
            {
                dirtyCells += s.DirtyCellCount;
                dirtyRows += s.DirtyRowCount;
            }

            if (LiveEditDirtyCount != null)
                LiveEditDirtyCount.Text = dirtyCells == 0
                    ? "No pending changes"
                    : $"{dirtyCells} pending change{(dirtyCells == 1 ? "" : "s")} in {dirtyRows} element{(dirtyRows == 1 ? "" : "s")}";

            if (LiveEditDirtyChip != null)
            {
                try
                {
                    // The colour strings are constants, so the conversion should not fail. The try
                    // block only guards the brush assignments, and on failure the XAML defaults
                    // remain.
                    var bg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        dirtyCells == 0 ? "#F4F6FA" : "#FFF6E1")!;
                    var bd = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        dirtyCells == 0 ? "#D6DEE8" : "#E8C97B")!;
                    LiveEditDirtyChip.Background = new System.Windows.Media.SolidColorBrush(bg);
                    LiveEditDirtyChip.BorderBrush = new System.Windows.Media.SolidColorBrush(bd);
                }
                catch { /* non-fatal — XAML defaults stand */ }
            }
            if (LiveEditDirtyCount != null)
            {
                try
                {
                    var fg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        dirtyCells == 0 ? "#5A6878" : "#9A6800")!;
                    LiveEditDirtyCount.Foreground = new System.Windows.Media.SolidColorBrush(fg);
                }
                catch { /* non-fatal — XAML defaults stand */ }
            }

            if (BtnLiveEditApply != null)
            {
                // A read-only active sheet keeps Apply disabled even when other sheets have
                // pending edits. The dirty totals still include every sheet.
                bool readOnly = _activeLiveSheet != null && _activeLiveSheet.IsReadOnlyView;
                BtnLiveEditApply.IsEnabled = !readOnly && dirtyCells > 0;
            }
        }

        /// <summary>
        /// Show the empty-state landing panel in Live Edit, hide the workbook grid.
        /// Called after Reset and after Close. Also refreshes the
        /// "linked profiles" quick-access list so any newly-saved profile shows.
        /// </summary>
        private void ShowLiveEditEmptyState()
        {
            if (LiveEditEmptyState != null) LiveEditEmptyState.Visibility = Visibility.Visible;
            if (LiveEditDataState != null) LiveEditDataState.Visibility = Visibility.Collapsed;
            PopulateLinkedProfilesList();
            UpdateLiveEditEntryButtons();
        }

        /// <summary>
        /// Build the small "Your linked profiles" list shown under the landing
        /// panel's entry buttons. Reads <see cref="ProjectLinkStore"/> for the
        /// active project and lists every binding that has a linked file, newest
        /// sync first. Each row opens that profile via the top-level Profile
        /// dropdown and loads its categories into Live Edit.
        /// </summary>
        private void PopulateLinkedProfilesList()
        {
            if (LinkedProfilesList == null || LinkedProfilesSection == null) return;
            try
            {
                LinkedProfilesSection.Visibility = Visibility.Visible;
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null) { ShowLinkedProfilesEmptyHint(true); return; }

                // Bindings are keyed by profile name. Only bindings that have a non-blank linked
                // file path are listed.
                var bindings = ProjectLinkStore.ListForProject(ProjectLinkStore.GetProjectKey(doc));
                if (bindings == null || bindings.Count == 0)
                {
                    ShowLinkedProfilesEmptyHint(true);
                    return;
                }

                // Build a set of currently-known profile names from the Profile dropdown items.
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ProfileCombo?.Items != null)
                    foreach (var itm in ProfileCombo.Items)
                    {
                        if (itm is string s) known.Add(s);
                        else if (itm != null) known.Add(itm.ToString()!);
                    }

                var rows = new List<LinkedProfileListItem>();
                foreach (var kv in bindings)
                {
                    if (kv.Value == null || string.IsNullOrWhiteSpace(kv.Value.LinkedFilePath)) continue;
                    rows.Add(new LinkedProfileListItem
                    {
                        ProfileName = kv.Key,
                        FilePath = kv.Value.LinkedFilePath,
                        LastSyncUtc = kv.Value.LastSyncUtc,
                        StatusBrush = ResolveLinkedRowStatusBrush(kv.Value),
                    });
                }

                if (rows.Count == 0)
                {
                    ShowLinkedProfilesEmptyHint(true);
                    return;
                }

                ShowLinkedProfilesEmptyHint(false);
                LinkedProfilesList.ItemsSource = rows
                    .OrderByDescending(r => r.LastSyncUtc ?? DateTime.MinValue)
                    .ToList();
            }
            catch
            {
                if (LinkedProfilesList != null) LinkedProfilesList.ItemsSource = null;
                ShowLinkedProfilesEmptyHint(true);
            }
        }

        private void ShowLinkedProfilesEmptyHint(bool empty)
        {
            if (LinkedProfilesEmptyHint != null)
                LinkedProfilesEmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // Only the empty case clears ItemsSource. For the non-empty case the caller assigns
            // the items itself.
            if (empty && LinkedProfilesList != null)
                LinkedProfilesList.ItemsSource = null;
        }

        /// <summary>Cheap per-row badge color: green if file exists and has been synced, amber if file
        /// exists but never synced, red if file is missing on disk. Makes a stale binding
        /// visually obvious without the user having to click through.</summary>
        private static System.Windows.Media.Brush ResolveLinkedRowStatusBrush(ProjectLinkBinding b)
        {
            try
            {
                // A null binding gets a neutral grey badge. The same grey is used when the file
                // check throws.
                if (b == null) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 163, 174));
                bool fileExists = !string.IsNullOrWhiteSpace(b.LinkedFilePath) && System.IO.File.Exists(b.LinkedFilePath);
                // A missing file wins over sync state, so a binding that was synced but whose file
                // is now gone shows red.
                if (!fileExists) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));   // red
                if (b.LastSyncUtc.HasValue) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));  // green
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 160, 0));                            // amber
            }
            catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 163, 174)); }
        }

        private void OpenLinkedProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag must hold the profile name. Anything else, or a blank name, is
                // ignored.
                if ((sender as System.Windows.Controls.Button)?.Tag is not string name || string.IsNullOrWhiteSpace(name)) return;
                // Drive the same flow a user would otherwise: select the profile in the
                // top dropdown, then pull categories from that profile into Live Edit.
                if (ProfileCombo != null)
                {
                    foreach (var item in ProfileCombo.Items)
                    {
                        // Only string items are matched, ignoring case. If no item matches, the
                        // current selection stays and categories still load from it.
                        if (item is string s && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                        {
                            ProfileCombo.SelectedItem = s;
                            break;
                        }
                    }
                }
                LoadLiveEditFromCategories();
                // Loading may produce no sheets, so the first sheet is activated only when one
                // exists.
                if (_liveSheets != null && _liveSheets.Count > 0)
                    SetActiveLiveSheet(_liveSheets[0]);
            }
            catch (Exception ex)
            {
                ShowToast("Live Edit", $"Failed to open linked profile:\n{ex.Message}");
            }
        }

        /// <summary>Swap the empty-state panel out for the Syncfusion workbook host.</summary>
        private void ShowLiveEditDataState()
        {
            if (LiveEditEmptyState != null) LiveEditEmptyState.Visibility = Visibility.Collapsed;
            if (LiveEditDataState != null) LiveEditDataState.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Toolbar "Reset ParaFlow" (Preset row) — wipe every selection, filter, preset and
        /// the Live Edit workbook back to a freshly-opened window. Confirms first when there
        /// is anything to discard (selections, a profile, or unapplied live edits).
        /// </summary>
        private void BtnResetParaFlow_Click(object sender, RoutedEventArgs e)
        {
            // Unapplied edits count as state that needs confirming, in addition to selections, a
            // loaded profile and any open sheets. If none of these exist, the reset runs without
            // asking.
            int dirtyCells = _liveSheets?.Sum(s => s.DirtyCellCount) ?? 0;
            bool hasState = (_selected?.Count ?? 0) > 0 || _currentProfile != null
                            || (_liveSheets?.Count ?? 0) > 0 || dirtyCells > 0;
            if (hasState)
            {
                var warn = dirtyCells > 0
                    ? $" {dirtyCells} unsaved Live Edit change{(dirtyCells == 1 ? "" : "s")} will be discarded."
                    : "";
                if (!ConfirmDialog.Ask(this,
                        "Reset ParaFlow?",
                        $"Clears the selected categories, parameters and preset, and empties Live Edit — back to a freshly-opened window.{warn}",
                        "Reset", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Confirm"))
                    return;
            }
            ResetParaFlow();
            ShowToast("ParaFlow reset", "Cleared selections, parameters and presets — fresh window.");
        }

        /// <summary>
        /// Wipe all selections/filters/presets and unload live-edit, then reload from the
        /// active document — behaviourally identical to a fresh window open.
        /// </summary>
        private void ResetParaFlow()
        {
            // _uiReady stays false for the whole reload and is set back to true in the finally
            // block. The refresh calls after that block depend on it being true, so they run
            // outside the try.
            _uiReady = false;   // gates the Selected/filter controls so ListBox hiding doesn't
                                // re-enter ApplyAvailableFilterAndSearch (reentrancy) mid-reload
            try
            {
                // 1) Unwire every live-edit row notifier.
                try { if (_liveSheets != null) foreach (var ss in _liveSheets) foreach (var row in ss.Rows) row.PropertyChanged -= LiveEditRow_PropertyChanged; } catch { }

                // 2) Drop the workbook + dirty state + sources.
                _liveSheets?.Clear();
                _activeLiveSheet = null;
                _lastLiveSource = LiveEditSource.None;
                _xlsToSheet?.Clear();
                // The engine is disposed and set to null so a later load creates a new one. A
                // failure while disposing is swallowed so the reset can still finish.
                try { if (_xlsEngine != null) { _xlsEngine.Dispose(); _xlsEngine = null; } } catch { }
                _dirtyPollTimer?.Stop();
                _selAggTimer?.Stop();
                if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Collapsed;
                _lastAggSig = null;
                ClearLiveEditHistory();

                // 3) Drop the profile binding so the dirty-counter / titles reset.
                _currentProfile = null;

                // 4) Clear every search box + filter combo.
                if (CategorySearch != null) CategorySearch.Text = "";
                if (ParamSearch != null) ParamSearch.Text = "";
                if (SelectedSearch != null) SelectedSearch.Text = "";
                if (CbShowSelectedOnlyCategories != null) CbShowSelectedOnlyCategories.IsChecked = false;
                if (CbOnlyEditable != null) CbOnlyEditable.IsChecked = false;
                if (ParamFilter != null) ParamFilter.SelectedIndex = 0;

                // 5) Clear the schedule side too — search, "Show Selected Only" chip, and the
                //    bottom Data Fields ListBox's bound collection.
                if (TxtScheduleSearch != null) TxtScheduleSearch.Text = "";
                if (CbShowSelectedOnlySchedules != null) CbShowSelectedOnlySchedules.IsChecked = false;
                if (ListScheduleFields != null) ListScheduleFields.ItemsSource = null;

                // 6) Restore the Data Fields placeholder and forget the active schedule.
                if (TxtFieldsPlaceholder != null) TxtFieldsPlaceholder.Visibility = Visibility.Visible;
                _activeScheduleUid = null;
                _activeScheduleBinding = null;
                _activeScheduleForLink = null;

                // 7) Reset the scope combo back to default selection.
                SetScopeFromString("ActiveView");

                // 8) Re-pull categories + schedules from the document, then rebuild the source pool.
                LoadCategoriesFromDocument();
                // Selections are cleared after categories are reloaded and before profiles are
                // reloaded. RefreshAvailableParameters then rebuilds the parameter pool from an
                // empty selection.
                _selected?.Clear();
                LoadProfilesIntoDropdown();
                LoadSchedulesFromDocument();
            }
            finally { _uiReady = true; }   // re-enable change handling, then refresh once cleanly

            // 9) Single coherent refresh — rebuild the parameter pool from the now-empty
            // category selection, then the UI bottom-up.
            try { RefreshAvailableParameters(); } catch { }
            try { EnsureSelectedView(); } catch { }
            try { ApplySelectedSearch(true); } catch { }
            try { ApplyAvailableFilterAndSearch(); } catch { }
            try { ApplyScheduleListFilter(); } catch { }
            try { RefreshScheduleLinkBarForSelection(); } catch { }
            try { UpdateScheduleGroupHeaders(); } catch { }
            try { ShowLiveEditEmptyState(); } catch { }
            try { UpdateLiveEditDirtyCounter(); } catch { }
            try { UpdateStatusText(); } catch { }
            try { RebuildWatchers(); } catch { }
        }

        /// <summary>
        /// Restore every cell to its last-loaded value across every sheet. Wired to
        /// the toolbar Reset. No-op when there's no live state.
        /// </summary>
        private void LiveEditReset_Click(object sender, RoutedEventArgs e)
        {
            if (_liveSheets == null || _liveSheets.Count == 0) return;
            int dirty = _liveSheets.Sum(s => s.DirtyCellCount);
            if (dirty == 0) return;
            if (!ConfirmDialog.Ask(this, "Discard edits?",
                $"You have {dirty} unsaved change{(dirty == 1 ? "" : "s")}. Revert to the values currently in Revit?",
                "Discard", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Confirm")) return;

            // Cell-change events are suppressed while restored values are written back. Without
            // this, each write would be read as a fresh user edit and the rows would be marked
            // dirty again. The finally block always turns suppression off, even if a write throws.
            _suppressCellEvents = true;
            try
            {
                foreach (var s in _liveSheets)
                    foreach (var row in s.Rows)
                        row.Reset();

                // Write the restored row values back into the workbook cells (data body
                // starts at Excel row 2, column 3), then nudge the visible Syncfusion grid
                // so it re-reads the values.
                foreach (var kv in _xlsToSheet)
                {
                    var ws = kv.Key;
                    for (int r = 0; r < kv.Value.Rows.Count; r++)
                    {
                        // Excel rows are 1-based and row 1 holds the headers, so sheet row 0 goes
                        // to Excel row 2, e.g. row 5 goes to Excel row 7. Any change to the header
                        // layout must move this offset too.
                        int excelRow = 2 + r;
                        for (int cIndex = 0; cIndex < kv.Value.Columns.Count; cIndex++)
                        {
                            // Data columns start at Excel column 3 (C), so sheet column 0 lands in
                            // C. Columns A and B are outside the row/column mapping and are never
                            // written here.
                            int excelCol = 3 + cIndex;
                            Syncfusion.XlsIO.IRange rng = ws.Range[excelRow, excelCol];
                            string value = kv.Value.Rows[r][kv.Value.Columns[cIndex].ColumnKey]?.ToString() ?? "";
                            // The cell is cleared before the real value is written so that the
                            // grid sees a change even when the restored text equals what it
                            // already shows. The clear can fail on some cells and is ignored, but
                            // the write of the real value below is not guarded.
                            try { rng.Value = string.Empty; } catch { /* not all cells accept Value writes */ }
                            rng.Value = value;
                        }
                    }
                    // Nudge the visible Syncfusion grid so the dirty marker + value match clear.
                    if (LiveEditGrid?.GridCollection != null)
                    {
                        foreach (var kvp in LiveEditGrid.GridCollection)
                        {
                            var sp = kvp.Value;
                            if (sp?.Worksheet == ws)
                            {
                                try { sp.InvalidateCells(true); } catch { }
                                try { sp.InvalidateVisual(); } catch { }
                                break;
                            }
                        }
                    }
                }
            }
            finally { _suppressCellEvents = false; }
            UpdateLiveEditDirtyCounter();
            // Undo history is cleared after the revert because earlier steps refer to edits that
            // no longer exist.
            ClearLiveEditHistory();
        }

        /// <summary>
        /// Close the live-edit workbook and fall back to the empty-state landing panel.
        /// </summary>
        private void BtnCloseLiveEditSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_liveSheets == null || _liveSheets.Count == 0)
            {
                ShowLiveEditEmptyState();
                return;
            }

            int dirty = _liveSheets.Sum(s => s.DirtyCellCount);
            if (dirty > 0)
            {
                if (!ConfirmDialog.Ask(this, "Close sheet?",
                    $"You have {dirty} unsaved change{(dirty == 1 ? "" : "s")}. Closing will discard them. Continue?",
                    "Close", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Confirm")) return;
            }

            // Detach + clear ALL sheets (no selector in the new design).
            foreach (var s in _liveSheets)
                foreach (var row in s.Rows)
                    row.PropertyChanged -= LiveEditRow_PropertyChanged;

            _liveSheets.Clear();
            _activeLiveSheet = null;
            _lastLiveSource = LiveEditSource.None;
            _xlsToSheet.Clear();
            // The engine is disposed and set to null so that the next load starts with a new
            // engine.
            try { if (_xlsEngine != null) { _xlsEngine.Dispose(); _xlsEngine = null; } } catch { }
            _dirtyPollTimer?.Stop();
            _selAggTimer?.Stop();
            if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Collapsed;
            _lastAggSig = null;

            ShowLiveEditEmptyState();
            UpdateLiveEditDirtyCounter();
        }

        /// <summary>
        /// Re-pull the current live-edit workbook from its source (categories or
        /// schedules). Warns if there are unsaved edits so the user can hit Apply first.
        /// </summary>
        private void LiveEditRefresh_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to reload until a categories or schedules load has set the source.
            if (_lastLiveSource == LiveEditSource.None) return;

            int dirty = _liveSheets?.Sum(s => s.DirtyCellCount) ?? 0;
            if (dirty > 0)
            {
                if (!ConfirmDialog.Ask(this, "Refresh from Revit?",
                    $"You have {dirty} unsaved change{(dirty == 1 ? "" : "s")}. Reloading from Revit will discard them. Continue?",
                    "Refresh", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Confirm")) return;
            }
            // Detach listeners now — the loaders below rebuild the rows.
            if (_liveSheets != null)
                foreach (var s in _liveSheets)
                    foreach (var row in s.Rows)
                        row.PropertyChanged -= LiveEditRow_PropertyChanged;

            switch (_lastLiveSource)
            {
                case LiveEditSource.Categories: LoadLiveEditFromCategories(); break;
                case LiveEditSource.Schedules:  LoadLiveEditFromSchedules();  break;
            }
        }

        /// <summary>
        /// Write the live-edit cells back to Revit through a ParamSyncRequestType.LiveEditApply
        /// request on <see cref="ParamSyncRequest"/>. Does nothing when nothing is dirty.
        /// </summary>
        private void LiveEditApply_Click(object sender, RoutedEventArgs e)
        {
            // _isBusy blocks a second apply while one is already queued on the external event.
            if (_isBusy) return;
            if (_liveSheets == null) return;

            int dirty = _liveSheets.Sum(s => s.DirtyCellCount);
            int dirtyRows = _liveSheets.Sum(s => s.DirtyRowCount);
            if (dirty == 0) return;
            if (!ConfirmDialog.Ask(this, "Apply changes to Revit?",
                $"{dirty} cell{(dirty == 1 ? "" : "s")} across {dirtyRows} element{(dirtyRows == 1 ? "" : "s")} will be written to Revit in a single transaction.",
                "Apply", ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm")) return;

            SetBusy(true);
            ShowProgress(OverlayKind.Applying);
            UpdateProgress(0, "Queued apply...");

            // Hand the live-edit list off to the request; the handler runs on the
            // Revit main thread.
            _request!.Type = ParamSyncRequestType.LiveEditApply;
            // The request holds the same list object, not a copy, so the sheets must not be
            // changed until the handler has run.
            _request.LiveSheets = _liveSheets;
            // The callback runs on the Revit thread, so marking rows clean goes through the
            // dispatcher. Rows are committed clean only when nothing failed, so unapplied edits
            // stay pending.
            _request.LiveApplyCompleted = result =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (result.Failed == 0)
                        foreach (var s in _liveSheets)
                            foreach (var row in s.Rows)
                                row.CommitClean();
                    UpdateLiveEditDirtyCounter();
                });
            };
            // Raise only queues the request. Revit runs the handler later on its main thread, once
            // it is idle.
            _extEvent!.Raise();
        }

        private void BtnLiveEditGoToCategories_Click(object sender, RoutedEventArgs e)
        {
            // Tab index 0 is assumed to be Categories. The count check stops an out-of-range
            // selection.
            if (MainTabs != null && MainTabs.Items.Count > 0)
                MainTabs.SelectedIndex = 0;
        }

        private void BtnLiveEditGoToSchedules_Click(object sender, RoutedEventArgs e)
        {
            // Tab index 1 is assumed to be Schedules, and it is only selected when at least two
            // tabs exist.
            if (MainTabs != null && MainTabs.Items.Count > 1)
                MainTabs.SelectedIndex = 1;
        }

        private void UpdateGroupBoxHeaders()
        {
            if (GbCategories != null)
            {
                int c = _allCategories?.Count(x => x.IsChecked) ?? 0;
                int shown = _categoriesShown?.Count ?? 0;
                // When categories are checked, the header shows the selected count. Otherwise it
                // shows the number currently visible, or no number when none are visible.
                GbCategories.Header = c > 0 ? $"Model Categories ({c} selected)" : (shown > 0 ? $"Model Categories ({shown})" : "Model Categories");
            }
            if (GbSourcePool != null)
            {
                int avail = _availableAll?.Count ?? 0;
                GbSourcePool.Header = avail > 0 ? $"Source Parameter Pool ({avail})" : "Source Parameter Pool";
            }
            if (GbActiveFields != null)
                GbActiveFields.Header = _selected.Count > 0 ? $"Active Data Fields ({_selected.Count})" : "Active Data Fields";
        }

        /// <summary>
        /// Enumerate all ViewSchedules in the active document, skipping templates, internal
        /// keynote schedules and title-block revision schedules, ordered by name.
        /// </summary>
        private void LoadSchedulesFromDocument()
        {
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null) return;
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.IsInternalKeynoteSchedule && !vs.IsTitleblockRevisionSchedule)
                .OrderBy(vs => vs.Name)
                .ToList();
            // Every schedule starts unchecked, so reloading drops any previous schedule selection.
            _allSchedules = all.Select(x => new ScheduleItem { Schedule = x, IsChecked = false }).ToList();
            ApplyScheduleListFilter();
            UpdateScheduleGroupHeaders();
        }
    }
}
