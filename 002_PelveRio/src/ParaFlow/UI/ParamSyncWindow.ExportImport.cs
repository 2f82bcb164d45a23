/*
 * Handles the window's export and import buttons, the pre-import conflict check, the scope radio
 * buttons, idle-time polling of the active Revit document, the status text and the Live Edit
 * spreadsheet loading. The export and import handlers check UI state, take a file path from the
 * current profile's linked file or a file dialog, fill the single shared _request object, mark the
 * window busy and raise _extEvent, so the work itself happens after the click handler returns.
 * Before an import is queued, the snapshot, the Excel file and the model values are compared, and
 * a diff dialog can cancel it. Live Edit loaders build _liveSheets and subscribe to row changes,
 * then RebuildSpreadsheetWorkbook turns each sheet into a Syncfusion worksheet, records the
 * pairing in _xlsToSheet, opens the workbook in the grid and starts the polling timers.
 */
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.Profiles;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow
    {
        // ----------------------------
        // Export
        // ----------------------------
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Every request is written into the one shared _request object, so returning while
            // busy keeps a queued request's fields from being overwritten by a second click.
            if (_isBusy) return;

            var checkedCats = GetCheckedCategories();
            // Categories without an id are dropped here. If every checked category lacks an id,
            // the list is empty and the user gets the category message below.
            var ids = checkedCats.Select(x => x.CategoryId).Where(id => id != null).ToList();

            if (ids.Count == 0)
            {
                _request.ShowMessage?.Invoke("ParaFlow", "Select at least one category.");
                return;
            }
            if (_selected.Count == 0)
            {
                _request.ShowMessage?.Invoke("ParaFlow", "Select at least one parameter.");
                return;
            }

            // Prefer the project link path if present; otherwise prompt (and remember the choice).
            string path = null;
            // The profile's LinkedFilePath is resolved against the active document. A null or
            // blank result falls through to the save dialog. Unlike import, the path is not
            // required to exist, since export writes to it.
            if (_currentProfile != null && !string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
                path = ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, _uiapp?.ActiveUIDocument?.Document);

            if (string.IsNullOrWhiteSpace(path))
            {
                // The suggested file name is built from the checked categories.
                var dlg = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = BuildCategoriesExportFileName(checkedCats) };
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false
                // or null) ends the export with nothing queued.
                if (dlg.ShowDialog() != true) return;
                path = dlg.FileName;

                // If there's no profile yet, remember this as the project file so next time we don't ask.
                if (_currentProfile != null && string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
                {
                    // The path is stored as absolute and persisted through UpsertProfile, and the
                    // watchers are rebuilt after the link changes.
                    _currentProfile.LinkedFilePath = path;
                    _currentProfile.IsRelativePath = false;
                    ProfileManager.UpsertProfile(_currentProfile);
                    RebuildWatchers();
                }
            }

            // The window is marked busy and the progress overlay is shown before the request is
            // filled, and Raise comes last, so the request is complete by the time the external
            // event is raised.
            SetBusy(true);
            ShowProgress(OverlayKind.None);
            UpdateProgress(0, "Queued export...");
            _request.Type = ParamSyncRequestType.Export;
            _request.Scope = GetScopeMode();
            _request.CategoryIds = ids;
            _request.Categories = checkedCats.Select(x => x.Bic).ToList();
            _request.Parameters = _selected.ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;
            // A missing control counts as unchecked, and comparing the nullable IsChecked with
            // true also treats an indeterminate state as unchecked.
            _request.OpenExcelAfterExport = ChkOpenExcelAfterExport != null && ChkOpenExcelAfterExport.IsChecked == true;
            _request.CleanExport = ChkCleanExport != null && ChkCleanExport.IsChecked == true;
            // Raising the external event hands the filled request off. No file is written inside
            // this method, which returns right after.
            _extEvent.Raise();
        }

        // ----------------------------
        // Import
        // ----------------------------
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // Prefer the linked file from the project link if present; otherwise prompt.
            string path = null;
            // Import needs an existing file. If the resolved path is blank or missing, the message
            // shows the resolved path, or the stored LinkedFilePath when resolution gave null. The
            // path is then cleared so the open dialog follows.
            if (_currentProfile != null && !string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath))
            {
                path = ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    _request.ShowMessage?.Invoke("ParaFlow", "Linked file not found at:\n" + (path ?? _currentProfile.LinkedFilePath) + "\n\nPick the file manually.");
                    path = null;
                }
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                // A path picked here is used for this import only. Unlike the export handler, it
                // is not written back into the profile.
                var dlg = new OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
                if (dlg.ShowDialog() != true) return;
                path = dlg.FileName;
            }

            // Check for conflicts and potentially show the diff dialog
            if (!CheckConflictsBeforeImport(path)) return;

            // Pre-flight passed — kick off the actual import.
            var checkedCats = GetCheckedCategories();
            SetBusy(true);
            ShowProgress(OverlayKind.None);
            UpdateProgress(0, "Queued import...");
            _request.Type = ParamSyncRequestType.Import;
            _request.Scope = GetScopeMode();
            _request.CategoryIds = checkedCats.Select(x => x.CategoryId).Where(id => id != null).ToList();
            _request.Categories = checkedCats.Select(x => x.Bic).ToList();
            _request.Parameters = _selected.ToList();
            _request.FilePath = path;
            _request.ProfileName = _currentProfile?.Name;
            _extEvent.Raise();
        }

        /// <summary>
        /// Returns true to let the import go ahead. Each missing prerequisite (no profile, path,
        /// document, snapshot values, checked categories, category ids or collected elements)
        /// counts as no conflict and returns true. Any exception also returns true. Only detected
        /// conflicts followed by a dialog result other than true return false.
        /// </summary>
        private bool CheckConflictsBeforeImport(string filePath)
        {
            try
            {
                if (_currentProfile == null) return true;
                if (string.IsNullOrWhiteSpace(filePath)) return true;
                if (_uiapp?.ActiveUIDocument?.Document == null) return true;

                // Load expected values from snapshot
                var snapshot = SnapshotStore.Load(_currentProfile.Name);
                // The snapshot is looked up by profile name. A null snapshot, null values or zero
                // values leave nothing to compare against.
                if (snapshot?.Values == null || snapshot.Values.Count == 0) return true;

                // Gather checked category IDs
                var checkedCats = GetCheckedCategories();
                if (checkedCats == null || checkedCats.Count == 0) return true;

                var catIds = checkedCats.Select(x => x.CategoryId).Where(id => id != null).ToList();
                if (catIds.Count == 0) return true;

                // Collect elements from the model
                var elements = ElementCollectorService.CollectElementsByCategoryIds(_uiapp, GetScopeMode(), catIds);
                if (elements == null || elements.Count == 0) return true;

                // Open Excel for reading (non-destructive)
                var excelReader = new ExcelUidValueReader(filePath);

                // Detect conflicts
                var conflictResult = ConflictDetector.Detect(_currentProfile, excelReader, elements, (el, paramName) =>
                {
                    try
                    {
                        var selectedParams = _selected.ToList();
                        // The parameter name is matched case-insensitively against the selected
                        // parameters. If none matches, a new descriptor with just that name,
                        // marked as an instance parameter, is used for the lookup.
                        var p = selectedParams.FirstOrDefault(x => string.Equals(x.Name, paramName, StringComparison.OrdinalIgnoreCase));
                        if (p == null) p = new ParamDescriptor { Name = paramName, IsInstance = true };
                        var param = ParamAccess.FindParameter(el, p);
                        // A parameter that is not found and a parameter with no value both yield
                        // an empty string, the same result as a read failure below.
                        if (param == null || !param.HasValue) return "";
                        // Double and Integer prefer the formatted display string and fall back to
                        // the raw number via ToString. For Integer an empty display string also
                        // triggers the fallback. ElementId yields the referenced element's name,
                        // or an empty string when the id resolves to no element.
                        switch (param.StorageType)
                        {
                            case Autodesk.Revit.DB.StorageType.Double:
                                return param.AsValueString() ?? param.AsDouble().ToString();
                            case Autodesk.Revit.DB.StorageType.Integer:
                                var iv = param.AsValueString();
                                return !string.IsNullOrEmpty(iv) ? iv : param.AsInteger().ToString();
                            case Autodesk.Revit.DB.StorageType.String:
                                return param.AsString() ?? "";
                            case Autodesk.Revit.DB.StorageType.ElementId:
                                var refEl = el.Document?.GetElement(param.AsElementId());
                                return refEl?.Name ?? "";
                            default:
                                return param.AsValueString() ?? "";
                        }
                    }
                    catch { return ""; }
                });

                if (!conflictResult.HasConflicts) return true;

                // Show diff dialog
                var dlg = new ConflictDiffDialog(conflictResult.Conflicts) { Owner = this };
                var proceed = dlg.ShowDialog();

                // Only an explicit true continues. Cancel or close (false or null) stops the
                // import.
                return proceed == true;
            }
            catch
            {
                // If conflict detection fails, just proceed
                return true;
            }
        }

        /// <summary>
        /// Records that the active profile was just synced. It does nothing when there is no
        /// profile, no link, or no file at the resolved path, and it swallows any exception. Both
        /// timestamps are set before RefreshStatus and SaveProjectLink, so both receive the updated
        /// profile, and the link bar is redrawn last.
        /// </summary>
        private void MarkActiveProfileSyncedNow()
        {
            try
            {
                if (_currentProfile == null) return;
                if (string.IsNullOrWhiteSpace(_currentProfile.LinkedFilePath)) return;
                var doc = _uiapp?.ActiveUIDocument?.Document;
                string path = ParaFlowSyncEngine.ResolveAbsolutePath(_currentProfile, doc);
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;

                _currentProfile.LastSyncUtc = DateTime.UtcNow;
                // The file's last write time is stored in UTC, matching LastSyncUtc.
                _currentProfile.FileLastModifiedUtc = System.IO.File.GetLastWriteTimeUtc(path);
                ParaFlowSyncEngine.RefreshStatus(_currentProfile, doc);
                SaveProjectLink(_currentProfile);
                UpdateLinkBarUI();
            }
            catch { }
        }

        /// <summary>
        /// Selection is the fallback whenever neither Active View nor Whole Model is checked.
        /// </summary>
        private ScopeMode GetScopeMode()
            {
                if (RbActiveView.IsChecked == true) return ScopeMode.ActiveView;
                if (RbWholeModel.IsChecked == true) return ScopeMode.WholeModel;
                return ScopeMode.Selection;
            }

            /// <summary>
            /// Runs on Revit idle events but does real work at most once every 250 ms, measured
            /// with DateTime.Now. It first checks whether the active project changed, then, in
            /// Selection scope only, whether the selected element count changed.
            /// </summary>
            private void Uiapp_Idling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
            {
                if (!_uiReady) return;

                // Poll less frequently to reduce CPU.
                if ((DateTime.Now - _lastSelectionPoll).TotalMilliseconds < 250) return;
                _lastSelectionPoll = DateTime.Now;
                if (_uiapp?.ActiveUIDocument == null) return;

                // If the active model changed, re-apply the project-link overlay and refresh the UI.
                try
                {
                    // Keys are compared ordinally. The new key is stored before the overlay and
                    // refresh calls, so if one of them throws, the next pass sees an equal key and
                    // does not retry on every idle.
                    var key = ProjectLinkStore.GetProjectKey(_uiapp.ActiveUIDocument.Document);
                    if (!string.Equals(key, _lastProjectKey, StringComparison.Ordinal))
                    {
                        _lastProjectKey = key;
                        // Without a current profile, only the watchers are rebuilt on a project
                        // change.
                        if (_currentProfile != null)
                        {
                            ApplyProjectLinkOverlay(_currentProfile);
                            ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp.ActiveUIDocument.Document);
                            UpdateLinkBarUI();
                        }
                        RebuildWatchers();
                    }
                }
                catch { }

                // Selection polling matters only in Selection scope, so other scopes stop here.
                if (RbSelection.IsChecked != true) return;

                int count = 0;
                // If reading the selection throws, the pass ends and _lastSelCount keeps its old
                // value.
                try { count = _uiapp.ActiveUIDocument.Selection.GetElementIds().Count; } catch { return; }

                // Only the count is compared. Replacing three selected walls with three selected
                // doors keeps the count at 3, so no refresh happens.
                if (count == _lastSelCount) return;
                _lastSelCount = count;

                UpdateStatusText();
                ApplyCategoryScopeFilter();
            }

            /// <summary>
            /// Setting _lastSelCount to -1, a value no real count can have, makes the next idle
            /// pass in Selection scope see a change and refresh the category filter.
            /// </summary>
            private void Scope_Checked(object sender, RoutedEventArgs e)
            {
                if (!_uiReady) return;
                ApplyCategoryScopeFilter();
                RefreshAvailableParameters();
                _lastSelCount = -1;
                UpdateStatusText();
            }

            private void UpdateStatusText()
            {
                if (!_uiReady) return;
                if (StatusText == null) return;
                string selInfo = "";
                if (_uiapp?.ActiveUIDocument != null && RbSelection.IsChecked == true)
                {
                    int n = 0;
                    try { n = _uiapp.ActiveUIDocument.Selection.GetElementIds().Count; } catch { }
                    selInfo = $" | Selected elements: {n}";
                }
                // For example, 40 available, 3 selected parameters and 5 picked elements produce
                // "Available: 40 | Selected params: 3 | Selected elements: 5". The element part
                // appears only in Selection scope.
                StatusText.Text = $"Available: {(_availableAll?.Count ?? 0)} | Selected params: {_selected.Count}{selInfo}";
                UpdateGroupBoxHeaders();

                if (TxtParamHint != null)
                {
                    // The text is pluralised by hand. One category and two parameters read "1
                    // category selected — 2 parameters active."
                    var checkedCount = (_allCategories?.Count(x => x.IsChecked) ?? 0);
                    if (checkedCount == 0)
                        TxtParamHint.Text = "Select categories and parameters to sync.";
                    else
                        TxtParamHint.Text = $"{checkedCount} categor{(checkedCount == 1 ? "y" : "ies")} selected — {_selected.Count} parameter{(_selected.Count == 1 ? "" : "s")} active.";
                }

                // Live Edit entry buttons — enabled iff at least one category AND one
                // selected parameter exist.
                UpdateLiveEditEntryButtons();
            }

            /// <summary>
            /// Live Edit entry guard: require ≥1 checked category, ≥1 selected
            /// parameter, and (for the schedules tab) ≥1 selected schedule.
            /// </summary>
            private void UpdateLiveEditEntryButtons()
            {
                if (!_uiReady) return;

                if (BtnOpenLiveEditFromCategories != null)
                {
                    // The category count comes straight from _allCategories' IsChecked flags. A
                    // null list or a null or empty _selected disables the button.
                    bool ok = (_allCategories?.Any(x => x.IsChecked) ?? false) && _selected != null && _selected.Count > 0;
                    BtnOpenLiveEditFromCategories.IsEnabled = ok;
                    BtnOpenLiveEditFromCategories.ToolTip = ok
                        ? "Load the selected categories and parameters into the Live Edit grid"
                        : "Select at least one category and one parameter first";
                }
                if (BtnOpenLiveEditFromSchedules != null)
                {
                    // Either a checked schedule or a highlighted list item is enough. When
                    // ListSchedules or its SelectedItems is null, the comparison yields false.
                    bool ok = (_allSchedules?.Any(s => s.IsChecked) ?? false) || (ListSchedules?.SelectedItems?.Count > 0);
                    BtnOpenLiveEditFromSchedules.IsEnabled = ok;
                    BtnOpenLiveEditFromSchedules.ToolTip = ok
                        ? "Load the selected schedules into the Live Edit grid"
                        : "Select at least one schedule first";
                }
            }

            // ----------------------------
            // Live Edit (spreadsheet) integration
            private void BtnOpenLiveEditFromCategories_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    // The Live Edit tab is selected and the grid laid out before loading.
                    // Exceptions from any of these steps are shown as a message instead of
                    // propagating.
                    if (MainTabs != null && TabLiveEdit != null) MainTabs.SelectedItem = TabLiveEdit;
                    LiveEditGrid?.UpdateLayout();
                    LoadLiveEditFromCategories();
                }
                catch (Exception ex)
                {
                    _request.ShowMessage?.Invoke("Live Edit",
                        "Failed to open Live Edit:\n\n" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            private void BtnOpenLiveEditFromSchedules_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    if (MainTabs != null && TabLiveEdit != null) MainTabs.SelectedItem = TabLiveEdit;
                    LiveEditGrid?.UpdateLayout();
                    LoadLiveEditFromSchedules();
                }
                catch (Exception ex)
                {
                    _request.ShowMessage?.Invoke("Live Edit",
                        "Failed to open Live Edit:\n\n" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            private void LoadLiveEditFromSchedules()
            {
                try
                {
                    // Checked and highlighted items are combined. Union removes repeated items,
                    // items with no Schedule are dropped, and Distinct removes repeated Schedule
                    // objects.
                    var checkedSchedules = ListSchedules.Items.Cast<ScheduleItem>().Where(x => x != null && x.IsChecked);
                    var highlightedSchedules = ListSchedules.SelectedItems.Cast<ScheduleItem>().Where(x => x != null);
                    var schedules = checkedSchedules.Union(highlightedSchedules)
                        .Where(x => x.Schedule != null).Select(x => x.Schedule).Distinct().ToList();
                    if (schedules.Count == 0)
                    {
                        ShowLiveEditEmptyState();
                        return;
                    }
                    // The source is recorded before the load, so it is set even if the load below
                    // throws.
                    _lastLiveSource = LiveEditSource.Schedules;
                    _liveSheets = LiveEdit.LiveGridLoader.LoadFromSchedulesSelection(_uiapp, schedules);
                    // Every row of every sheet is subscribed to LiveEditRow_PropertyChanged before
                    // the workbook is built.
                    foreach (var s in _liveSheets)
                        foreach (var r in s.Rows)
                            r.PropertyChanged += LiveEditRow_PropertyChanged;
                    RebuildSpreadsheetWorkbook();
                    // The first sheet becomes active. Zero loaded sheets give the empty state.
                    if (_liveSheets.Count > 0) SetActiveLiveSheet(_liveSheets[0]);
                    else ShowLiveEditEmptyState();
                }
                catch (Exception ex)
                {
                    // Load errors are reported here and the grid falls back to the empty state, so
                    // they do not reach the button handler's catch.
                    _request.ShowMessage?.Invoke("Live Edit", "Failed to load grid:\n" + ex.Message);
                    ShowLiveEditEmptyState();
                }
            }

            private void LoadLiveEditFromCategories()
            {
                try
                {
                    var checkedCats = GetCheckedCategories();
                    // Both at least one checked category and one selected parameter are needed.
                    // Otherwise the empty state is shown with no message.
                    if (checkedCats.Count == 0 || _selected.Count == 0)
                    {
                        ShowLiveEditEmptyState();
                        return;
                    }
                    _lastLiveSource = LiveEditSource.Categories;
                    _liveSheets = LiveEdit.LiveGridLoader.LoadFromCategoriesSelection(_uiapp, GetScopeMode(), checkedCats, _selected);
                    foreach (var s in _liveSheets)
                        foreach (var r in s.Rows)
                            r.PropertyChanged += LiveEditRow_PropertyChanged;
                    RebuildSpreadsheetWorkbook();
                    if (_liveSheets.Count > 0) SetActiveLiveSheet(_liveSheets[0]);
                    else ShowLiveEditEmptyState();
                }
                catch (Exception ex)
                {
                    _request.ShowMessage?.Invoke("Live Edit", "Failed to load grid:\n" + ex.Message);
                    ShowLiveEditEmptyState();
                }
            }

            /// <summary>
            /// Makes the given sheet the active one: null gives the empty state, otherwise it fills
            /// the header labels, switches the workbook tab and sets the footer hint.
            /// </summary>
            private void SetActiveLiveSheet(LiveEdit.LiveGridSheet sheet)
            {
                _activeLiveSheet = sheet;
                if (sheet == null) { ShowLiveEditEmptyState(); return; }

                ShowLiveEditDataState();

                LiveEditSheetTitle.Text = "Sheet: " + sheet.Title;
                // One row reads "1 row", and twelve rows read "12 rows".
                LiveEditRowCount.Text = $"{sheet.Rows.Count} row{(sheet.Rows.Count == 1 ? "" : "s")}";

                // Bring the corresponding grid's sheet forward inside the workbook tabs.
                Syncfusion.XlsIO.IWorksheet wsForSheet = null;
                // _xlsToSheet maps worksheet to sheet, so the worksheet is found by a linear scan
                // comparing values by reference.
                foreach (var kv in _xlsToSheet)
                {
                    if (kv.Value == sheet) { wsForSheet = kv.Key; break; }
                }
                if (wsForSheet != null && LiveEditGrid?.Workbook != null)
                {
                    if (LiveEditGrid.ActiveSheet != wsForSheet)
                    {
                        // A failure to switch worksheet is ignored, and the labels above stay
                        // updated.
                        try { LiveEditGrid.SetActiveSheet(wsForSheet.Name); } catch { }
                    }
                }

                if (LiveEditFooterHint != null)
                {
                    // Read-only sheets get a warning with the sheet's own reason or a default
                    // text, in a different colour and upright style. Editable sheets get the grey
                    // italic edit hint.
                    if (sheet.IsReadOnlyView)
                    {
                        LiveEditFooterHint.Text =
                            "⚠ " + (sheet.ReadOnlyReason ?? "This schedule is view-only in Live Edit.");
                        LiveEditFooterHint.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xB4, 0x53, 0x09));
                        LiveEditFooterHint.FontStyle = System.Windows.FontStyles.Normal;
                    }
                    else
                    {
                        LiveEditFooterHint.Text = "Edit cells, then Apply Changes to write to Revit.";
                        LiveEditFooterHint.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
                        LiveEditFooterHint.FontStyle = System.Windows.FontStyles.Italic;
                    }
                }

                // The dirty counter is refreshed for the newly active sheet.
                UpdateLiveEditDirtyCounter();
            }

            // ------------------------------------------------------------------
            // Spreadsheet plumbing
            //
            // Each loaded live sheet becomes one worksheet inside the grid's
            // workbook. Read-only views are rendered, editable sheets are filled
            // with their row values.
            // ------------------------------------------------------------------
            private void RebuildSpreadsheetWorkbook()
            {
                if (LiveEditGrid == null) return;
                // The flag stays set for the whole rebuild and is cleared in finally, even if a
                // step throws.
                _suppressCellEvents = true;
                try
                {
                    // Release tracked grid event handlers first so they do not pile up
                    // across reloads.
                    foreach (var g in System.Linq.Enumerable.ToList(_hookedGrids))
                    {
                        try { g.ValueChanged -= Grid_ValueChanged; } catch { }
                    }
                    _hookedGrids.Clear();
                    _xlsToSheet.Clear();
                    // The previous engine is disposed and cleared before a new one is made.
                    // Dispose errors are ignored.
                    if (_xlsEngine != null)
                    {
                        try { _xlsEngine.Dispose(); } catch { }
                        _xlsEngine = null;
                    }

                    _xlsEngine = new Syncfusion.XlsIO.ExcelEngine();
                    var app = _xlsEngine.Excel;
                    app.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Excel2016;
                    // The workbook always has at least one worksheet. With no live sheets it gets
                    // a single blank "Sheet1". Otherwise worksheet i pairs with _liveSheets[i].
                    int n = (_liveSheets != null && _liveSheets.Count > 0) ? _liveSheets.Count : 1;
                    var wb = app.Workbooks.Create(n);

                    if (_liveSheets != null && _liveSheets.Count > 0)
                    {
                        for (int i = 0; i < _liveSheets.Count; i++)
                        {
                            if (_liveSheets[i].IsReadOnlyView)
                                FillRenderedXlsSheet(wb.Worksheets[i], _liveSheets[i]);
                            else
                                FillXlsSheet(wb.Worksheets[i], _liveSheets[i]);
                            // Enable formula calculations on this sheet so formulas
                            // evaluate inside the embedded grid.
                            try { wb.Worksheets[i].EnableSheetCalculations(); } catch { }
                        }
                    }
                    else
                    {
                        wb.Worksheets[0].Name = "Sheet1";
                    }

                    LiveEditGrid.Open(wb);
                    ClearLiveEditHistory(); // fresh load → clean history baseline

                    // Hook the grids after the dispatcher has processed the load,
                    // then again at idle priority as a second pass.
                    Dispatcher.BeginInvoke(new Action(HookAllGrids), System.Windows.Threading.DispatcherPriority.Loaded);
                    Dispatcher.BeginInvoke(new Action(HookAllGrids), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    // Timers start after every rebuild, including an empty one.
                    StartDirtyPollTimer();
                }
                finally
                {
                    _suppressCellEvents = false;
                }
            }

            /// <summary>Starts the dirty-state poll timer and the selection
            /// aggregate timer.</summary>
            private void StartDirtyPollTimer()
            {
                // Each timer is created and given its Tick handler only once. Later calls only
                // restart a stopped timer, so repeated rebuilds never add handlers. Dirty state is
                // polled every 600 ms and the selection aggregate every 250 ms.
                if (_dirtyPollTimer == null)
                {
                    _dirtyPollTimer = new System.Windows.Threading.DispatcherTimer();
                    _dirtyPollTimer.Interval = TimeSpan.FromMilliseconds(600);
                    _dirtyPollTimer.Tick += DirtyPollTimer_Tick;
                }
                if (!_dirtyPollTimer.IsEnabled) _dirtyPollTimer.Start();

                if (_selAggTimer == null)
                {
                    _selAggTimer = new System.Windows.Threading.DispatcherTimer();
                    _selAggTimer.Interval = TimeSpan.FromMilliseconds(250);
                    _selAggTimer.Tick += (s, e) => UpdateSelectionAggregate();
                }
                if (!_selAggTimer.IsEnabled) _selAggTimer.Start();
            }
        }
}
