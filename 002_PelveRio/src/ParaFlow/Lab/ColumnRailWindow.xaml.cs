using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.Watcher;

namespace PelveRio.ParaFlow.Lab
{
    /// <summary>
    /// Code-behind for the column rail window. A user picks categories and parameters or
    /// schedules, then loads them into the Live Edit spreadsheet to review and edit values.
    /// </summary>
    public partial class ColumnRailWindow : Window
    {
        // =====================================================================================
        // LIVE EDIT — Syncfusion-backed
        // =====================================================================================
        //
        // The Live Edit area is a Syncfusion SfSpreadsheet. It is backed by a
        // Syncfusion.XlsIO.ExcelEngine workbook and rendered by `LiveEditGrid.Open(workbook)`.
        // Each loaded sheet maps to one worksheet.

        // The currently-open XlsIO engine/workbook (must outlive the spreadsheet on display).
        private Syncfusion.XlsIO.ExcelEngine _xlsEngine;

        // Idle timer that polls the grid for edits the user has typed but not committed yet,
        // so the Dirty counter reflects what the user sees even before pressing Enter. The
        // poll is bounded to a fixed cell budget per tick so the UI never stalls on large schedules.
        private System.Windows.Threading.DispatcherTimer _dirtyPollTimer;
        private System.Windows.Threading.DispatcherTimer _selAggTimer;
        private string _lastAggSig;
        private const int PollCellBudget = 12000; // cells visited per tick, total across sheets.
        private int _pollSheetIdx;                // resume cursor: which parent sheet
        private int _pollRowIdx;                  // resume cursor: first row index inside that sheet

        private Autodesk.Revit.UI.ExternalEvent _apiActionEvent;
        private bool _suppressProfileEvents;
        private string _lastProjectKey;
        private string _activeScheduleUid;
        private PelveRio.ParaFlow.Persistence.ScheduleLinkBinding _activeScheduleBinding;

        // The Live Edit UI shows one sheet at a time.
        private LiveGridSheet _activeLiveSheet;
        private LiveEditSource _lastLiveSource;
        private bool _suppressCellEvents;
        private readonly Autodesk.Revit.UI.UIApplication _uiapp;
        private bool _uiReady;
        private bool _isBusy;

        private const int UndoStackLimit = 100;

        private EditBatch _pendingEditBatch;

        private Syncfusion.XlsIO.IWorksheet _copySrcWs;
        private bool _copySrcValid;
        private string _copyClipText;
        private Syncfusion.XlsIO.IWorksheet _apoWs;
        private string _apoText;

        private readonly Autodesk.Revit.UI.ExternalEvent _extEvent;
        private readonly Autodesk.Revit.UI.ExternalEvent _labActionEvent;
        private HashSet<long> _scopeCatIds;
        private bool _schedsLoaded;
        private ParamSyncProfile _currentProfile;
        private ParaFlowWatchService _watcher;
        private bool _linkBarHidden;
        private const string RailDragFormat = "PelveRio.ColumnRail.Field";
        private const string NoPresetLabel = "(no preset)";
        private bool _poolReloadQueued;
        private Point _dragOrigin;
        private RailField _pendingDrag;
        private RailField _dropTarget;
        private bool _dropAfter;
        private TextBox _presetSearchBox;

        // ----- Live Edit action enable/disable -----
        //
        // The two top-level entries into Live Edit (Live Edit button on each browser pane) are
        // enabled only when the user has made a sensible selection; otherwise the click would
        // silently fall through to the empty-state grid, looking like the button did nothing.
        private void UpdateLiveEditEntryButtons()
        {
            // Returns early before the window is ready, because the named controls and lists may
            // not exist yet.
            if (!_uiReady) { return; }
            if (BtnOpenLiveEditFromCategories != null)
            {
                bool catsHaveChecked = _allCats?.Any(x => x.IsChecked) == true;
                bool ok = catsHaveChecked && _selected != null && _selected.Count > 0;
                BtnOpenLiveEditFromCategories.IsEnabled = ok;
                BtnOpenLiveEditFromCategories.ToolTip = ok
                    ? "Load the selected categories and parameters into the Live Edit grid"
                    : "Select at least one category and one parameter first";
            }
            if (BtnOpenLiveEditFromSchedules != null)
            {
                // Either a checked row or a highlighted row in the list is enough, matching what
                // LoadLiveEditFromSchedules gathers.
                bool schedHasSel = _allScheds != null
                    && (_allScheds.Any(s => s.IsChecked) || SchedList?.SelectedItems?.Count > 0);
                BtnOpenLiveEditFromSchedules.IsEnabled = schedHasSel;
                BtnOpenLiveEditFromSchedules.ToolTip = schedHasSel
                    ? "Load the selected schedules into the Live Edit grid"
                    : "Select at least one schedule first";
            }
        }

        /// <summary>Switch to the Live Edit tab and load the grid from the current Categories selection.</summary>
        private void BtnOpenLiveEditFromCategories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MainTabs != null && TabLiveEdit != null)
                {
                    MainTabs.SelectedItem = TabLiveEdit;
                }
                // Lay out the spreadsheet tab before we open a workbook on it.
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
                if (MainTabs != null && TabLiveEdit != null)
                {
                    MainTabs.SelectedItem = TabLiveEdit;
                }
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
                var checkedSchedules = SchedList.Items.Cast<SchedRow>()
                    .Where(x => x != null && x.IsChecked);

                var selectedSchedules = SchedList.SelectedItems.Cast<SchedRow>()
                    .Where(x => x != null);

                // Union merges the checked and highlighted rows and Distinct drops repeats, so a
                // schedule that is both checked and selected loads only once.
                var viewSchedules = checkedSchedules
                    .Union(selectedSchedules)
                    .Where(x => x.Schedule != null)
                    .Select(x => x.Schedule)
                    .Distinct()
                    .ToList();
                // An empty pick shows the empty state and returns before _lastLiveSource or
                // _liveSheets are replaced, so an earlier load stays as it was.
                if (viewSchedules.Count == 0)
                {
                    ShowLiveEditEmptyState();
                    return;
                }

                _lastLiveSource = LiveEditSource.Schedules;
                _liveSheets = LiveGridLoader.LoadFromSchedulesSelection(_uiapp, viewSchedules);
                foreach (var s in _liveSheets)
                {
                    foreach (var r in s.Rows)
                    {
                        // Handlers are added to newly loaded rows; rows from a previous load are
                        // not unsubscribed here.
                        r.PropertyChanged += LiveEditRow_PropertyChanged;
                    }
                }

                RebuildSpreadsheetWorkbook();
                // The first sheet is made active, and a load that returns no sheets falls back to
                // the empty state.
                if (_liveSheets.Count > 0) { SetActiveLiveSheet(_liveSheets[0]); }
                else { ShowLiveEditEmptyState(); }
            }
            catch (Exception ex)
            {
                _request.ShowMessage?.Invoke("Live Edit", "Failed to load grid:\n" + ex.Message);
                ShowLiveEditEmptyState();
            }
        }

        private void LoadLiveEditFromCategories()
        {
            try
            {
                var checkedCats = GetCheckedCategories();
                // Both a checked category and a picked parameter are needed, which is the same
                // rule UpdateLiveEditEntryButtons uses to enable the button.
                if (checkedCats.Count == 0 || _selected.Count == 0)
                {
                    ShowLiveEditEmptyState();
                    return;
                }
                _lastLiveSource = LiveEditSource.Categories;
                _liveSheets = LiveGridLoader.LoadFromCategoriesSelection(_uiapp, GetScopeMode(), checkedCats, _selected);
                foreach (var s in _liveSheets)
                {
                    foreach (var r in s.Rows)
                    {
                        r.PropertyChanged += LiveEditRow_PropertyChanged;
                    }
                }

                RebuildSpreadsheetWorkbook();
                if (_liveSheets.Count > 0) { SetActiveLiveSheet(_liveSheets[0]); }
                else { ShowLiveEditEmptyState(); }
            }
            catch (Exception ex)
            {
                _request.ShowMessage?.Invoke("Live Edit", "Failed to load grid:\n" + ex.Message);
                ShowLiveEditEmptyState();
            }
        }

        private void SetActiveLiveSheet(LiveGridSheet sheet)
        {
            _activeLiveSheet = sheet;
            if (sheet == null)
            {
                ShowLiveEditEmptyState();
                return;
            }

            ShowLiveEditDataState();
            LiveEditSheetTitle.Text = "Sheet: " + sheet.Title;
            LiveEditRowCount.Text = $"{sheet.Rows.Count} row{(sheet.Rows.Count == 1 ? "" : "s")}";

            // Resolve XlsIO worksheet for this LiveGridSheet
            Syncfusion.XlsIO.IWorksheet target = null;
            // The worksheet is found by a linear reverse search of _xlsToSheet; if no match is
            // found, the grid keeps its current sheet.
            foreach (var kv in _xlsToSheet)
            {
                if (kv.Value == sheet) { target = kv.Key; break; }
            }
            if (target != null && LiveEditGrid?.Workbook != null
                && LiveEditGrid.ActiveSheet != target)
            {
                // Failures here only affect which tab is shown, so they are ignored and the labels
                // below still update.
                try { LiveEditGrid.SetActiveSheet(target.Name); }
                catch { /* swallow — selection changes are cosmetic */ }
            }
            if (LiveEditFooterHint != null)
            {
                if (sheet.IsReadOnlyView)
                {
                    LiveEditFooterHint.Text = "⚠ " + (sheet.ReadOnlyReason ?? "This schedule is view-only in Live Edit.");
                    LiveEditFooterHint.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    LiveEditFooterHint.FontStyle = FontStyles.Normal;
                }
                else
                {
                    LiveEditFooterHint.Text = "Edit cells, then Apply Changes to write to Revit.";
                    LiveEditFooterHint.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    LiveEditFooterHint.FontStyle = FontStyles.Italic;
                }
            }

            UpdateLiveEditDirtyCounter();
        }

        // Rebuilds the XlsIO workbook from _liveSheets (one worksheet per sheet) and opens it
        // in the spreadsheet, then re-hooks the grids and restarts the poll timers.
        private void RebuildSpreadsheetWorkbook()
        {
            if (LiveEditGrid == null) { return; }
            // Cell events are muted while the old workbook is torn down and the new one is filled,
            // so filling cells is not taken for user edits. The finally block clears the flag even
            // if Open throws.
            _suppressCellEvents = true;
            try
            {
                // ToList copies the hooked grids before unhooking, so the collection is not
                // changed while it is being walked. Each unhook is guarded separately, so one
                // failure does not leave the other grids still hooked.
                foreach (var grid in _hookedGrids.ToList())
                {
                    try { grid.ValueChanged -= Grid_ValueChanged; }
                    catch { }
                }
                _hookedGrids.Clear();
                _xlsToSheet.Clear();
                // The previous engine is disposed before a new one is created, so only one
                // workbook engine is alive at a time. The field stays set while the new workbook
                // is on display.
                if (_xlsEngine != null)
                {
                    try { _xlsEngine.Dispose(); }
                    catch { }
                    _xlsEngine = null;
                }

                _xlsEngine = new Syncfusion.XlsIO.ExcelEngine();
                var excel = _xlsEngine.Excel;
                excel.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Excel2016;
                // At least one worksheet is always created, so when nothing is loaded the
                // spreadsheet still opens an empty workbook instead of none.
                int sheetCount = _liveSheets != null && _liveSheets.Count > 0 ? _liveSheets.Count : 1;
                var workbook = excel.Workbooks.Create(sheetCount);
                if (_liveSheets != null && _liveSheets.Count > 0)
                {
                    for (int i = 0; i < _liveSheets.Count; i++)
                    {
                        // Read-only schedule views are filled with a rendered layout; editable
                        // sheets get the cell layout that the poll reads back by row and column
                        // offset.
                        if (_liveSheets[i].IsReadOnlyView)
                        {
                            FillRenderedXlsSheet(workbook.Worksheets[i], _liveSheets[i]);
                        }
                        else
                        {
                            FillXlsSheet(workbook.Worksheets[i], _liveSheets[i]);
                        }
                        try { workbook.Worksheets[i].EnableSheetCalculations(); }
                        catch { }
                    }
                }
                else
                {
                    workbook.Worksheets[0].Name = "Sheet1";
                }

                // Grid history is cleared right after opening, so undo cannot step back into the
                // previous workbook's cells.
                LiveEditGrid.Open(workbook);
                ClearLiveEditHistory();
                // HookAllGrids is queued twice, at Loaded and again at ApplicationIdle, which
                // covers grids created after the first layout pass. HookAllGrids must therefore
                // tolerate being called more than once.
                Dispatcher.BeginInvoke(new Action(HookAllGrids), System.Windows.Threading.DispatcherPriority.Loaded);
                Dispatcher.BeginInvoke(new Action(HookAllGrids), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                StartDirtyPollTimer();
            }
            finally
            {
                _suppressCellEvents = false;
            }
        }

        private void StartDirtyPollTimer()
        {
            if (_dirtyPollTimer == null)
            {
                // Both timers are created once and reused; repeated rebuilds only restart them, so
                // Tick handlers are never added twice.
                _dirtyPollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                _dirtyPollTimer.Tick += DirtyPollTimer_Tick;
            }
            if (!_dirtyPollTimer.IsEnabled) { _dirtyPollTimer.Start(); }

            if (_selAggTimer == null)
            {
                _selAggTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _selAggTimer.Tick += (s, e) => UpdateSelectionAggregate();
            }
            if (!_selAggTimer.IsEnabled) { _selAggTimer.Start(); }
        }

        // Idle tick — polls the grid for edits that haven't fired a change event yet and
        // updates the Dirty counter. Bounded per-tick so the UI stays responsive.
        private void DirtyPollTimer_Tick(object sender, EventArgs e)
        {
            if (_xlsEngine == null || _liveSheets == null || _liveSheets.Count == 0
                || _xlsToSheet.Count == 0)
            {
                // With nothing loaded the timer stops itself; RebuildSpreadsheetWorkbook restarts
                // it through StartDirtyPollTimer.
                _dirtyPollTimer?.Stop(); return;
            }
            // A rebuild in progress is skipped for this tick only and the timer keeps running, so
            // polling resumes on the next tick.
            if (_suppressCellEvents) { return; }
            try
            {
                // Snapshot the sheet set so this tick sees a stable list; resume the walk
                // where the last tick stopped.
                var snap = _xlsToSheet.ToList();
                if (snap.Count == 0) { return; }
                // The sheet set can shrink between ticks after a rebuild, so a cursor past the end
                // is reset to the first sheet before indexing the snapshot.
                if (_pollSheetIdx >= snap.Count) { _pollSheetIdx = 0; _pollRowIdx = 0; }

                int budget = PollCellBudget;
                bool any = false;
                while (budget > 0 && _pollSheetIdx < snap.Count)
                {
                    var ws = snap[_pollSheetIdx].Key;
                    var inner = snap[_pollSheetIdx].Value;
                    int colCount = inner.Columns.Count;

                    while (budget > 0 && _pollRowIdx < inner.Rows.Count)
                    {
                        var r = inner.Rows[_pollRowIdx];
                        for (int colIdx = 0; colIdx < colCount; colIdx++)
                        {
                            var col = inner.Columns[colIdx];
                            if (col.IsReadOnly) { continue; }
                            string v;
                            // Worksheet row 1 is left for the header and columns A and B are left
                            // for other content, so model row 0 / column 0 map to worksheet cell
                            // (2, 3); e.g. model row 4, column 1 is read from row 6, column 4.
                            // RecomputeDirtyFull uses the same offsets, so change both together.
                            try { v = ws.Range[2 + _pollRowIdx, 3 + colIdx].DisplayText ?? ""; }
                            catch { continue; }
                            string modelV = r[col.ColumnKey]?.ToString() ?? "";
                            // An ordinal compare of display text against the model's string form
                            // means a value that only looks different, such as a reformatted
                            // number, is still written back and counted as an edit.
                            if (string.Equals(v, modelV, StringComparison.Ordinal)) { continue; }
                            // Writing into the row raises PropertyChanged, which goes to
                            // LiveEditRow_PropertyChanged because the loaders subscribe every row.
                            r[col.ColumnKey] = v;
                            any = true;
                        }
                        // The budget is charged per row, not per changed cell, and read-only
                        // columns still count; with 40 columns a tick covers 300 rows (12000 /
                        // 40). Math.Max(1, ...) keeps a sheet with no columns from looping forever
                        // without using up budget.
                        budget -= Math.Max(1, colCount);
                        _pollRowIdx++;
                    }
                    // A sheet is left only once all its rows have been visited; if the budget runs
                    // out mid-sheet, the cursor stays on that row so the next tick resumes there.
                    if (_pollRowIdx >= inner.Rows.Count)
                    {
                        _pollSheetIdx++;
                        _pollRowIdx = 0;
                    }
                }

                // Wrap around for the next tick so we keep polling rows we haven't reached
                // this pass, instead of stopping at the budget boundary.
                if (_pollSheetIdx >= snap.Count) { _pollSheetIdx = 0; _pollRowIdx = 0; }

                if (any) { UpdateLiveEditDirtyCounter(); }
            }
            catch { }
        }

        // Full recompute of dirty entries across every Live Edit sheet — iterates every row
        // and every editable column and compares the grid's display text against the backing
        // model.
        private void RecomputeDirtyFull()
        {
            if (_xlsEngine == null || _liveSheets == null || _liveSheets.Count == 0
                || _xlsToSheet.Count == 0) { return; }
            try
            {
                bool anyChange = false;
                foreach (var kv in _xlsToSheet)
                {
                    var ws = kv.Key; var inner = kv.Value;
                    for (int row = 0; row < inner.Rows.Count; row++)
                    {
                        var r = inner.Rows[row];
                        for (int colIdx = 0; colIdx < inner.Columns.Count; colIdx++)
                        {
                            var col = inner.Columns[colIdx];
                            if (col.IsReadOnly) { continue; }
                            string v;
                            try { v = ws.Range[2 + row, 3 + colIdx].DisplayText ?? ""; }
                            catch { continue; }
                            string modelV = r[col.ColumnKey]?.ToString() ?? "";
                            if (string.Equals(v, modelV, StringComparison.Ordinal)) { continue; }
                            r[col.ColumnKey] = v;
                            anyChange = true;
                        }
                    }
                }
                if (anyChange) { UpdateLiveEditDirtyCounter(); }
            }
            catch { }
        }
    }
}
