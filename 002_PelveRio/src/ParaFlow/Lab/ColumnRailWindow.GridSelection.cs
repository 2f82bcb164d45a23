/*
 * Drives the spreadsheet-style side of the live-edit grid: arrow-key navigation, a sum/average
 * chip for the current selection, bulk arithmetic on selected cells, and tracking of manual cell
 * edits back into the sheet model, plus pushing selected rows to Revit and naming and styling
 * header cells and sheets. All of it shares one coordinate mapping: grid row 1 is the header, data
 * row r maps to sheet.Rows[r - 2], and data column c maps to sheet.Columns[c - 3], found through
 * _xlsToSheet for the active worksheet. Bulk edits set _suppressCellEvents so the edit handlers
 * ignore their writes. For manual edits, BeginEdit stores the old value in _pendingEditBatch,
 * Validating flags entries that start with an apostrophe, and ValueChanged uses both and then
 * clears them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {

        /// <summary>
        /// Keeps its own anchor (_navAnchorR/C) and cursor (_navCurR/C) so that Shift can extend a
        /// block from a fixed corner. Every grid call is wrapped so that a failure only skips that
        /// step and never breaks the keypress.
        /// </summary>
        void HandleExcelArrowNav(System.Windows.Input.Key key, bool ctrl, bool shift)
        {
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var activeWs = LiveEditGrid?.ActiveSheet;
                if (grid is null || activeWs is null) return;
                // With no rows there is no data area to move in, so the key is ignored.
                if (!_xlsToSheet.TryGetValue(activeWs, out var sheet) || sheet is null || sheet.Rows.Count == 0) return;
                var selCtrl = grid.SelectionController;
                var selBase = selCtrl?.SelectedRanges?.ActiveRange;
                if (selCtrl is null || selBase is null) return;
                // Navigable rows run from 2 to 1 + row count and columns from 2 to 2 + column
                // count. For example, 10 rows and 4 columns give rows 2–11 and columns 2–6.
                const int xlHdrRows = 1, xlHdrCols = 2;
                int cMinRow = xlHdrRows + 1, cMaxRow = xlHdrRows + sheet.Rows.Count;
                int cMinCol = xlHdrCols, cMaxCol = xlHdrCols + sheet.Columns.Count;
                if (cMaxRow < cMinRow || cMaxCol < cMinCol) return;
                // Normalises anchor and cursor into a top-left and bottom-right corner so the pair
                // can be compared with the grid's active range.
                int anchR = Math.Min(_navAnchorR, _navCurR), anchC = Math.Min(_navAnchorC, _navCurC);
                int antR = Math.Max(_navAnchorR, _navCurR), antC = Math.Max(_navAnchorC, _navCurC);
                // If the stored rectangle no longer matches the grid's active range, for example
                // after a mouse click, the saved state is stale. Anchor and cursor are then reset
                // to the grid's current cell.
                if (!(_navAnchorR >= cMinRow && _navCurR >= cMinRow && anchR == selBase.Top && antR == selBase.Bottom && anchC == selBase.Left && antC == selBase.Right))
                {
                    int selTop = selBase.Top;
                    int selLeft = selBase.Left;
                    try
                    {
                        if (grid.CurrentCell != null)
                        {
                            selTop = grid.CurrentCell.RowIndex;
                            selLeft = grid.CurrentCell.ColumnIndex;
                        }
                    }
                    catch { }
                    // The current cell is used only when it lies inside the data area; otherwise
                    // the top-left corner of the active range is used.
                    _navAnchorR = _navCurR = selTop >= cMinRow && selTop <= cMaxRow ? selTop : selBase.Top;
                    _navAnchorC = _navCurC = selLeft >= cMinCol && selLeft <= cMaxCol ? selLeft : selBase.Left;
                }
                // Clamping keeps the cursor inside the data area even if the sheet shrank since
                // the last keypress.
                int curR = ClampI(_navCurR, cMinRow, cMaxRow);
                int curC = ClampI(_navCurC, cMinCol, cMaxCol);
                int stepR = key == System.Windows.Input.Key.Down ? 1
                          : key == System.Windows.Input.Key.Up ? -1 : 0;
                int stepC = key == System.Windows.Input.Key.Right ? 1
                          : key == System.Windows.Input.Key.Left ? -1 : 0;
                if (stepR == 0 && stepC == 0) return;  // not an arrow key we care about

                int r = curR, c = curC;
                // Ctrl jumps along one axis only, using the data/empty edge rules in
                // ExcelEdgeScan. The other coordinate stays on the current row or column.
                if (ctrl)
                {
                    if (stepR != 0)
                    {
                        r = ExcelEdgeScan(curR, stepR, cMinRow, cMaxRow, (int rr) => HasValue(activeWs, rr, curC));
                    }
                    else
                    {
                        c = ExcelEdgeScan(curC, stepC, cMinCol, cMaxCol, (int cc) => HasValue(activeWs, curR, cc));
                    }
                }
                else
                {
                    r = ClampI(curR + stepR, cMinRow, cMaxRow);
                    c = ClampI(curC + stepC, cMinCol, cMaxCol);
                }

                _navCurR = r; _navCurC = c;
                // Without Shift the anchor follows the cursor, so the next Shift press extends
                // from the new cell.
                if (!shift) { _navAnchorR = r; _navAnchorC = c; }
                int fromR = ClampI(_navAnchorR, cMinRow, cMaxRow);
                int fromC = ClampI(_navAnchorC, cMinCol, cMaxCol);
                // With Shift the range spans anchor to cursor in either direction. For example,
                // anchor (5,4) and cursor (3,6) select rows 3–5 and columns 4–6.
                var range = shift
                    ? Syncfusion.UI.Xaml.CellGrid.GridRangeInfo.Cells(Math.Min(fromR, r), Math.Min(fromC, c),
                                                                      Math.Max(fromR, r), Math.Max(fromC, c))
                    : Syncfusion.UI.Xaml.CellGrid.GridRangeInfo.Cell(r, c);
                // Moves the current cell before replacing the selection, then scrolls and
                // repaints, so the grid shows the new cursor.
                try { grid.CurrentCell?.MoveCurrentCell(r, c); } catch { }
                try { selCtrl.ClearSelection(); } catch { }
                try { selCtrl.AddSelection(range); } catch { }
                try { grid.ScrollInView(new Syncfusion.UI.Xaml.Grid.ScrollAxis.RowColumnIndex(r, c)); } catch { }
                try { grid.InvalidateSelection(); } catch { }
                try { grid.InvalidateVisual(); } catch { }
            }
            catch { }
        }
        private static int ClampI(int v, int lo, int hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
        /// <summary>
        /// An empty display text, the literal "N/A" or "&lt;No Value&gt;", or any exception while
        /// reading the cell all count as no data for Ctrl-jumps.
        /// </summary>
        private static bool HasValue(Syncfusion.XlsIO.IWorksheet ws, int row, int col)
        {
            try { 
                var s = ws.Range[row, col].DisplayText;
                return s.Length > 0 && s != "N/A" && s != "<No Value>";
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Finds the target of a Ctrl+arrow jump along one axis. If the cell ahead would be outside
        /// [min, max], it returns start clamped.
        /// </summary>
        private static int ExcelEdgeScan(int start, int dir, int min, int max, Func<int, bool> hasData)
        {
            int next = start + dir;
            if (next < min || next > max) return ClampI(start, min, max);
            bool here = hasData(start), ahead = hasData(next);
            int cur;
            // Inside a filled run it walks to the last filled cell. For example, with data at 5, 6
            // and 7 and start 5, dir +1, it stops at 7.
            if (here && ahead)
            {
                cur = start;
                while (cur + dir >= min && cur + dir <= max && hasData(cur + dir)) cur += dir;
            }
            else
            {
                // From an empty cell or the end of a run, it skips empty cells to the next filled
                // one. From 7 with 8 empty and 9 filled, it lands on 9; with nothing ahead, it
                // clamps to max or min.
                cur = next;
                while (cur >= min && cur <= max && !hasData(cur)) cur += dir;
                cur = ClampI(cur, min, max);
            }
            return cur;
        }
        /// <summary>
        /// Turns the selected grid rows into Revit element ids. The result is empty when there is
        /// no sheet, no open document or no matching element.
        /// </summary>
        private List<Autodesk.Revit.DB.ElementId> GetSelectedRowElementIds()
        {
            var ids = new List<Autodesk.Revit.DB.ElementId>();
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid is null || ws is null) return ids;
                if (!_xlsToSheet.TryGetValue(ws, out var sheet) || sheet is null) return ids;
                if (_uiapp?.ActiveUIDocument?.Document is not { } doc) return ids;

                // The set merges overlapping ranges, so a row selected twice gives its element
                // once.
                var rows = new HashSet<int>();
                try
                {
                    var ranges = grid.SelectionController?.SelectedRanges;
                    if (ranges is not null)
                        foreach (var r in ranges)
                        {
                            int t = r.Top;
                            // Rows above 2 are header rows and are skipped.
                            for (int rr = Math.Max(2, t); rr <= r.Bottom; rr++) rows.Add(rr);
                        }
                }
                catch { }

                foreach (var rowIdx in rows)
                {
                    int sheetIdx = rowIdx - 2;
                    if (sheetIdx < 0 || sheetIdx >= sheet.Rows.Count) continue;
                    var r = sheet.Rows[sheetIdx];
                    if (string.IsNullOrEmpty(r.UniqueId)) continue;
                    // Rows are linked to model elements by UniqueId. Rows whose element is gone or
                    // has an invalid id are dropped.
                    var el = doc.GetElement(r.UniqueId);
                    if (el?.Id is { } id && id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        ids.Add(id);
                }
            }
            catch { }
            return ids;
        }
        void BtnSelectInRevit_Click(object sender, RoutedEventArgs e) => SelectCurrentRowsInRevit();
        void BtnIsolateInRevit_Click(object sender, RoutedEventArgs e) => IsolateCurrentRowsInActiveView();
        void BtnShowInRevit_Click(object sender, RoutedEventArgs e) => ShowCurrentRowsInActiveView();
        /// <summary>
        /// The work is stored in _apiAction.Action and runs when _apiActionEvent is raised. The ids
        /// list is captured at click time.
        /// </summary>
        private void SelectCurrentRowsInRevit()
        {
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = uiapp =>
            {
                var uiDoc = uiapp?.ActiveUIDocument;
                if (uiDoc is null || ids.Count == 0) return;
                uiDoc.Selection.SetElementIds(ids);
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }
        /// <summary>
        /// Isolates the selected rows' elements in the active view. Like the select action, it is
        /// deferred through _apiAction.
        /// </summary>
        private void IsolateCurrentRowsInActiveView()
        {
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = uiapp =>
            {
                var uiDoc = uiapp?.ActiveUIDocument;
                var view = uiDoc?.ActiveView;
                if (view is null || ids.Count == 0) return;
                // The temporary isolate runs inside a transaction that is started and committed
                // around the call.
                using (var tx = new Autodesk.Revit.DB.Transaction(uiDoc.Document, "Isolate elements from Live Edit"))
                {
                    tx.Start();
                    view.IsolateElementsTemporary(ids);
                    tx.Commit();
                }
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }
        /// <summary>
        /// Asks Revit to show the selected rows' elements, deferred through _apiAction like the
        /// other two actions.
        /// </summary>
        private void ShowCurrentRowsInActiveView()
        {
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = uiapp =>
            {
                var uiDoc = uiapp?.ActiveUIDocument;
                if (uiDoc is null || ids.Count == 0) return;
                uiDoc.ShowElements(ids);
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }
        /// <summary>
        /// Blank text is not a number. Surrounding whitespace is trimmed before parsing.
        /// </summary>
        static bool TryParseGridNumber(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            // The invariant parse comes first and rejects thousands separators, so "3.5" reads as
            // 3.5 whatever the user's locale.
            if (double.TryParse(s, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            // Text the invariant parse rejects, such as "1,234", is retried with the current
            // culture and all number styles allowed.
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, null, out v)) return true;
            return false;
        }
        /// <summary>
        /// Shows up to four decimals and drops trailing zeros: 2.5000 gives "2.5" and 1/3 gives
        /// "0.3333".
        /// </summary>
        static string FmtAgg(double d) => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Recomputes the chip only when the sheet or selected ranges change, and hides the chip
        /// whenever there is nothing numeric to report.
        /// </summary>
        private void UpdateSelectionAggregate()
        {
            try
            {
                if (LiveEditDataState is null || LiveEditDataState.Visibility != Visibility.Visible)
                {
                    HideSelectionAggregate();
                    return;
                }
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid is null || ws is null)
                {
                    HideSelectionAggregate();
                    return;
                }
                if (!_xlsToSheet.TryGetValue(ws, out var sheet))
                {
                    HideSelectionAggregate();
                    return;
                }
                var ranges = grid.SelectionController?.SelectedRanges;
                if (ranges is null)
                {
                    HideSelectionAggregate();
                    return;
                }
                // Selections are clipped to rows 2 through 1 + row count and columns 1 through 2 +
                // column count before counting or scanning.
                int maxRow = 1 + sheet.Rows.Count;
                int maxCol = 2 + sheet.Columns.Count;
                // The signature is the sheet name plus every range's corners, for example
                // "Walls|2,3,5,4;".
                var sb = new System.Text.StringBuilder(ws.Name).Append('|');
                foreach (var r in ranges)
                    sb.Append(r.Top).Append(',').Append(r.Left).Append(',')
                      .Append(r.Bottom).Append(',').Append(r.Right).Append(';');
                var sig = sb.ToString();
                if (sig == _lastAggSig) return;          // tick fired without a real change
                _lastAggSig = sig;

                // This first pass only counts clipped cells, so a huge selection can be refused
                // before any cell is read.
                long total = 0;
                foreach (var r in ranges)
                {
                    int t = Math.Max(2, r.Top), b = Math.Min(r.Bottom, maxRow);
                    int l = Math.Max(1, r.Left), rr = Math.Min(r.Right, maxCol);
                    if (b >= t && rr >= l) total += (long)(b - t + 1) * (rr - l + 1);
                }
                if (total > 40000L)   // a whole column/row or similar — don't scan it for the bar
                { if (LiveEditSelectionAgg is not null) LiveEditSelectionAgg.Text = $"{total:N0} cells selected";
                  if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Visible; return; }

                // Min and max start at the extreme doubles, so the first parsed value replaces
                // both.
                double sum = 0, mn = double.MaxValue, mx = double.MinValue;
                int n = 0;
                var visited = new HashSet<long>();
                foreach (var r in ranges)
                {
                    int t = Math.Max(2, r.Top), b = Math.Min(r.Bottom, maxRow);
                    int l = Math.Max(1, r.Left), rr = Math.Min(r.Right, maxCol);
                    for (int row = t; row <= b; row++)
                        for (int cl = l; cl <= rr; cl++)
                        {
                            // Packs row and column into one key: row 4, column 7 gives 400007.
                            long key = row * 100000L + cl;
                            if (!visited.Add(key)) continue;      // overlapping ranges — count once
                            string s;
                            try { s = ws.Range[row, cl].DisplayText ?? ""; }
                            catch { continue; }
                            if (!TryParseGridNumber(s, out double v)) continue;
                            sum += v; n++;
                            if (v < mn) mn = v;
                            if (v > mx) mx = v;
                        }
                }
                // The signature is already stored, so a selection with no numbers is not rescanned
                // until the selection changes.
                if (n == 0) { HideSelectionAggregate(); return; }

                // One number shows as "Value x". Several show all five figures: values 2 and 4
                // give Sum 6, Avg 3, Count 2, Min 2 and Max 4.
                string msg = n == 1
                    ? "Value " + FmtAgg(sum)
                    : $"Sum {FmtAgg(sum)}   ·   Avg {FmtAgg(sum / n)}   ·   Count {n}   ·   Min {FmtAgg(mn)}   ·   Max {FmtAgg(mx)}";
                if (LiveEditSelectionAgg is not null) LiveEditSelectionAgg.Text = msg;
                if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Visible;
            }
            catch { }
        }
        /// <summary>
        /// Sets Collapsed only when the chip is not already collapsed.
        /// </summary>
        private void HideSelectionAggregate()
        {
            if (LiveEditAggChip != null && LiveEditAggChip.Visibility != Visibility.Collapsed)
                LiveEditAggChip.Visibility = Visibility.Collapsed;
        }
        void BtnMathRound_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("round");
        void BtnMathAdd_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("add");
        void BtnMathSub_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("sub");
        void BtnMathMul_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("mul");
        /// <summary>
        /// Applies round, add, subtract or multiply to every writable numeric cell in the
        /// selection. Old values are recorded into one EditBatch, and a toast reports the result or
        /// the reason nothing changed.
        /// </summary>
        private void ApplyBulkMath(string op)
        {
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid is null || ws is null) { ShowToast("Quick math", "Open a sheet first."); return; }
                if (!_xlsToSheet.TryGetValue(ws, out var sheet)) return;
                if (sheet.IsReadOnlyView) { ShowToast("Quick math", "This sheet is read-only — nothing to edit."); return; }

                if (!TryParseGridNumber(LiveEditMathOperand?.Text ?? "", out double val))
                { ShowToast("Quick math", "Type a number in the box first."); return; }

                var ranges = grid.SelectionController?.SelectedRanges;
                if (ranges is null) { ShowToast("Quick math", "Select some cells first."); return; }
                int maxRow = 1 + sheet.Rows.Count;
                int maxCol = 2 + sheet.Columns.Count;
                // For rounding, the operand is the number of decimal places, rounded and clamped
                // to 0–8. For example, 2.6 rounds to 3 dp and 12 to 8 dp.
                int dp = op == "round" ? Math.Max(0, Math.Min(8, (int)Math.Round(val))) : 0;

                int changed = 0, skipped = 0;
                var visited = new HashSet<long>();
                var batch = new EditBatch();
                // Suppression stops Grid_ValueChanged and Grid_CurrentCellBeginEdit from acting on
                // these writes. The finally block restores it even if a write throws.
                _suppressCellEvents = true;
                try
                {
                    foreach (var r in ranges)
                    {
                        int t = Math.Max(2, r.Top), b = Math.Min(r.Bottom, maxRow);
                        // Columns start at 3 because columns 1 and 2 are outside the data area and
                        // cannot be edited.
                        int l = Math.Max(3, r.Left), rgt = Math.Min(r.Right, maxCol);
                        for (int row = t; row <= b; row++)
                            for (int cl = l; cl <= rgt; cl++)
                            {
                                long key = row * 100000L + cl;
                                if (!visited.Add(key)) continue;
                                // Each read-only column cell adds one to skipped, even if it holds
                                // no number.
                                int cIdx = cl - 3;
                                if (cIdx < 0 || cIdx >= sheet.Columns.Count) continue;
                                var col = sheet.Columns[cIdx];
                                if (col.IsReadOnly) { skipped++; continue; }

                                var xCell = ws.Range[row, cl];
                                string disp;
                                try { disp = xCell.DisplayText ?? ""; }
                                catch { continue; }
                                if (!TryParseGridNumber(disp, out double v)) continue;
                                // Rounding uses away-from-zero midpoints, so 2.345 at 2 dp gives
                                // 2.35. An unknown operation yields null and leaves the cell
                                // untouched.
                                double? result = op switch { "round" => Math.Round(v, dp, MidpointRounding.AwayFromZero),
                                                        "add" => v + val, "sub" => v - val, "mul" => v * val,
                                                        _ => (double?)null };
                                if (result is not double nv) continue;
                                // The old value is captured before the write so the batch holds
                                // the cell's prior state.
                                CaptureOld(batch, ws, row, cl);
                                // Text-stored columns get a formatted string instead of a number:
                                // fixed dp after rounding, otherwise up to eight decimals.
                                if (col.Descriptor?.IsTextStorage == true)
                                {
                                    string s = op == "round" ? nv.ToString("F" + dp, System.Globalization.CultureInfo.InvariantCulture)
                                                             : nv.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
                                    try { xCell.Text = s; changed++; }
                                    catch { }
                                }
                                else
                                {
                                    try { xCell.Number = nv; changed++; }
                                    catch { }
                                }

                            }
                    }
                }
                finally { _suppressCellEvents = false; }
                // After all writes, the batch is committed, dirty state is recomputed and the grid
                // is repainted before the chip refreshes.
                CommitBatch(batch);
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;                              // force the chip to refresh for the new values
                UpdateSelectionAggregate();

                // The grid was refreshed before this check, so an empty result still leaves a
                // consistent display.
                if (changed == 0) { ShowToast("Quick math", "No writable numeric cells in the selection."); return; }
                string what = op == "round" ? $"Rounded to {dp} dp"
                            : op == "add" ? "Added " + FmtAgg(val)
                            : op == "sub" ? "Subtracted " + FmtAgg(val)
                            : "Multiplied by " + FmtAgg(val);
                string extra = skipped > 0 ? $", {skipped} read-only skipped" : "";
                ShowToast("Quick math", $"{what} on {changed} cell{(changed == 1 ? "" : "s")}{extra}.");
            }
            catch (Exception x) { ShowToast("Quick math", "Failed: " + x.Message); }
        }
        /// <summary>
        /// Copies a manually edited cell's display text into the matching sheet row, then commits
        /// the old-value batch captured when editing began.
        /// </summary>
        private void Grid_ValueChanged(object sender, Syncfusion.UI.Xaml.CellGrid.ValueChangedEventArgs e)
        {
            // Ignores writes made by bulk math or by this handler's own apostrophe rewrite.
            if (_suppressCellEvents) return;
            try
            {
                var grid = sender as Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid;
                var ws = grid?.Worksheet;
                if (ws is null || e is null) return;
                if (!_xlsToSheet.TryGetValue(ws, out var sheet) || sheet is null) return;
                int row = e.RowIndex, col = e.ColIndex;
                
                // Skip header and structural rows/columns
                if (row < 2) return;
                // Grid row 2 is sheet row 0 and grid column 3 is sheet column 0. Cells outside the
                // model's rows and columns are ignored.
                int sheetIdx = row - 2;
                int cIdx = col - 3;
                if (cIdx < 0) return;
                if (sheetIdx < 0 || sheetIdx >= sheet.Rows.Count) return;
                if (cIdx >= sheet.Columns.Count) return;
                var colDef = sheet.Columns[cIdx];
                if (colDef.IsReadOnly) return;
                if (_apoRow == row && _apoCol == col && ReferenceEquals(_apoWs, ws))     // `'` value worked as only value are is updated not the text value  
                {
                    string textVal = _apoText ?? "";
                    // Setting _apoRow to -1 makes the apostrophe marker one-shot, so a later edit
                    // of the same cell is handled normally.
                    _apoRow = -1;
                    _suppressCellEvents = true;
                    try { ws.Range[row, col].Text = textVal; } catch { }
                    _suppressCellEvents = false;
                    sheet.Rows[sheetIdx][colDef.ColumnKey] = textVal;
                    UpdateLiveEditDirtyCounter();
                    try { grid.InvalidateCells(true); } catch { }
                    // The pending batch is committed once and then cleared, so it can never be
                    // applied again.
                    if (_pendingEditBatch != null)
                    {
                        CommitBatch(_pendingEditBatch);
                        _pendingEditBatch = null;
                    }
                    return;
                }

                // If the display text cannot be read, the raw value from the event is stored
                // instead.
                string value;
                try { value = ws.Range[row, col].DisplayText ?? ""; }
                catch { value = e.Value ?? ""; }

                sheet.Rows[sheetIdx][colDef.ColumnKey] = value;
                UpdateLiveEditDirtyCounter();

                if (_pendingEditBatch != null)
                {
                    CommitBatch(_pendingEditBatch);
                    _pendingEditBatch = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// True for codes such as "007", where 0 is followed by a digit. "0" and "0.5" give false.
        /// </summary>
        private static bool IsLeadingZeroCode(string s) =>
            !string.IsNullOrEmpty(s) && s.Length >= 2 && s[0] == '0' && char.IsDigit(s[1]);
        /// <summary>
        /// Clears any earlier apostrophe marker first, so only the edit being validated can set
        /// one.
        /// </summary>
        private void Grid_CurrentCellValidating(object sender, Syncfusion.UI.Xaml.CellGrid.Helpers.CurrentCellValidatingEventArgs e)
        {
            _apoRow = -1;
            if (_suppressCellEvents) return;
            try
            {
                if ((e?.NewValue?.ToString() ?? "") is { Length: >= 1 } v && v[0] == '\'')
                    if (sender is Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid && grid.Worksheet is { } ws)
                    {
                        _apoWs = ws;
                        _apoRow = e.RowcolumnIndex.RowIndex;
                        _apoCol = e.RowcolumnIndex.ColumnIndex;
                        // Stores the text without the apostrophe: "'0123" is kept as "0123" for
                        // Grid_ValueChanged to write as text.
                        _apoText = v.Substring(1);
                    }
            }
            catch { _apoRow = -1; }
        }
        /// <summary>
        /// Records the cell's value before the edit so Grid_ValueChanged can commit it as one
        /// undoable batch.
        /// </summary>
        private void Grid_CurrentCellBeginEdit(object sender, Syncfusion.UI.Xaml.CellGrid.Helpers.CurrentCellBeginEditEventArgs e)
        {
            if (_suppressCellEvents) { _pendingEditBatch = null; return; }  // so it ignores structural edits and read only cells
            try
            {
                var ws = (sender as Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid)?.Worksheet;
                if (ws is null) { _pendingEditBatch = null; return; }
                int row = e.RowcolumnIndex.RowIndex, col = e.RowcolumnIndex.ColumnIndex;
                // Header rows and columns 1–2 get no batch. Every early exit clears the pending
                // batch so an older cell's batch is never committed for this edit.
                if (row < 2 || col < 3) { _pendingEditBatch = null; return; }

                var batch = new EditBatch();
                CaptureOld(batch, ws, row, col);
                _pendingEditBatch = batch;
            }
            catch { _pendingEditBatch = null; }
        }
        /// <summary>
        /// Builds a two-line header such as "Width\n(Instance)". A null column gives "\n()".
        /// </summary>
        private static string ParamHeaderText(PelveRio.ParaFlow.LiveEdit.LiveGridColumn? col) =>
            col?.DisplayName + "\n(" + ParamHeaderKind(col) + ")";
        /// <summary>
        /// Read-only takes precedence over instance or type, so a read-only instance parameter
        /// shows "Read-only".
        /// </summary>
        private static string ParamHeaderKind(PelveRio.ParaFlow.LiveEdit.LiveGridColumn? col)
        {
            if (col is null) return "";
            if (col.IsReadOnly) return "Read-only";
            if (col.IsInstance) return "Instance";
            return "Type";
        }
        /// <summary>
        /// Read-only, type and instance columns each get a distinct subtitle colour; a null column
        /// gets white.
        /// </summary>
        private static System.Drawing.Color ParamHeaderSubtitleColor(PelveRio.ParaFlow.LiveEdit.LiveGridColumn? col)
        {
            if (col is null) return System.Drawing.Color.White;
            if (col.IsReadOnly) return System.Drawing.Color.FromArgb(253, 200, 200);
            if (!col.IsInstance) return System.Drawing.Color.FromArgb(255, 225, 149);
            return System.Drawing.Color.FromArgb(220, 230, 245);
        }
        /// <summary>
        /// Writes name and subtitle on two lines and restyles only the subtitle as 9-pt italic in
        /// the given colour. Any failure leaves the cell as it was before the failing step.
        /// </summary>
        private static void ApplyHeaderRichText(Syncfusion.XlsIO.IRange cell, string nameLine,
                                                string subtitleLine, System.Drawing.Color subtitleColor)
        {
            try
            {
                string full = nameLine + "\n" + subtitleLine;
                cell.Text = full;
                var font = cell.Worksheet.Workbook.CreateFont();
                font.Italic = true; font.Bold = false; font.Size = 9; font.RGBColor = subtitleColor;
                // The subtitle starts one past the newline. For "Width" and "(Type)" the full text
                // is 12 characters, so the range runs from index 6 to 11.
                int from = nameLine.Length + 1, to = full.Length - 1;
                cell.RichText.SetFont(from, to, font);
            }
            catch { }
        }
        /// <summary>
        /// Blank names become "Sheet". Names longer than 31 characters are cut to 31, the Excel
        /// sheet-name limit.
        /// </summary>
        private static string SanitiseSheetName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Sheet";
            // These are the characters Excel forbids in sheet names, so "Q1/Q2" becomes "Q1_Q2".
            foreach (char c in new[] { '\\', '/', '?', '*', ':', '[', ']' }) raw = raw.Replace(c, '_');
            return raw.Length > 31 ? raw.Substring(0, 31) : raw;
        }
        /// <summary>
        /// Names the worksheet uniquely within its workbook by adding " (2)", " (3)" and so on when
        /// the cleaned title is already taken.
        /// </summary>
        private static void AssignUniqueSheetName(Syncfusion.XlsIO.IWorksheet ws, string title)
        {
            string baseName = SanitiseSheetName(title);
            // Excel sheet names are compared without case, so "Walls" and "walls" count as a
            // clash. The sheet itself is excluded.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Syncfusion.XlsIO.IWorksheet s in ws.Workbook.Worksheets)
                    if (!ReferenceEquals(s, ws)) existing.Add(s.Name);
            }
            catch { }

            if (!existing.Contains(baseName)) { ws.Name = baseName; return; }
            for (int i = 2; i < 1000; i++)
            {
                string suffix = " (" + i + ")";
                // The base name is shortened so name plus suffix fits in 31 characters. A
                // 30-character base with " (2)" keeps its first 27 characters.
                string candidate = (baseName.Length + suffix.Length > 31
                                        ? baseName.Substring(0, 31 - suffix.Length)
                                        : baseName) + suffix;
                if (!existing.Contains(candidate)) { ws.Name = candidate; return; }
            }
            // If suffixes 2 through 999 are all taken, the unsuffixed name is assigned anyway.
            ws.Name = baseName;
        }
        /// <summary>
        /// Only IsDirty changes refresh the dirty counter; other row property changes are ignored.
        /// </summary>
        private void LiveEditRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PelveRio.ParaFlow.LiveEdit.LiveGridRow.IsDirty))
                UpdateLiveEditDirtyCounter();
        }
    }
}
