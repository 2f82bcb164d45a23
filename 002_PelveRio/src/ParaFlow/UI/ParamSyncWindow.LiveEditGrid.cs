// ParaFlow – UI/ParamSyncWindow.xaml.cs
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.XlsIO;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.UI.Xaml.Spreadsheet;
using PelveRio.ParaFlow.LiveEdit;
using XlsAlign = Syncfusion.XlsIO.ExcelHAlign;
using XlsColors = Syncfusion.XlsIO.ExcelKnownColors;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using SD = System.Drawing;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow
    {
        // ── Poll implementation ──────────────────────────────────────────────────
        // Fires on each DispatcherTimer tick. Advances a (sheet × row) cursor by
        // up to PollCellBudget cells per tick, writing changed values back into the
        // row model. When the cursor passes the last sheet it wraps to the first.
        private void DirtyPollTimer_Tick(object sender, EventArgs e)
        {
            // With nothing mapped there is nothing to poll, so the timer stops itself instead of
            // ticking idly.
            if (_xlsEngine == null || _liveSheets == null || _liveSheets.Count == 0 || _xlsToSheet.Count == 0)
            { _dirtyPollTimer?.Stop(); return; }
            // Returns without advancing the cursor, so the skipped cells are visited on a later
            // tick.
            if (_suppressCellEvents) return;   // programmatic writes in-flight; poll again next tick

            try
            {
                // A snapshot of the dictionary gives a stable order for indexing by _pollSheetIdx
                // within this tick.
                var pairs = _xlsToSheet.ToList();
                if (pairs.Count == 0) return;
                // The mapping may have shrunk since the last tick, leaving a stale cursor. It is
                // reset rather than left to index past the end.
                if (_pollSheetIdx >= pairs.Count) { _pollSheetIdx = 0; _pollRowIdx = 0; }

                int budget = PollCellBudget;
                bool dirty = false;
                while (budget > 0 && _pollSheetIdx < pairs.Count)
                {
                    IWorksheet    ws    = pairs[_pollSheetIdx].Key;
                    LiveGridSheet sheet = pairs[_pollSheetIdx].Value;
                    int colCount = sheet.Columns.Count;
                    while (budget > 0 && _pollRowIdx < sheet.Rows.Count)
                    {
                        LiveGridRow row = sheet.Rows[_pollRowIdx];
                        for (int ci = 0; ci < colCount; ci++)
                        {
                            LiveGridColumn col = sheet.Columns[ci];
                            if (col.IsReadOnly) continue;
                            string modelText;
                            // Excel coordinates are offset from the model: data starts at row 2
                            // below the header, and parameter columns start at column 3 after the
                            // two identity columns. Changing the layout in FillXlsSheet requires
                            // changing these offsets too.
                            try { modelText = ws.Range[2 + _pollRowIdx, 3 + ci].DisplayText ?? ""; }
                            catch { continue; }
                            string original = row[col.ColumnKey]?.ToString() ?? "";
                            // The comparison is ordinal on displayed text, so any formatting
                            // change also counts as an edit. InitialiseValue in FillXlsSheet seeds
                            // the row with display text so that unedited cells compare equal.
                            if (!string.Equals(modelText, original, StringComparison.Ordinal))
                            {
                                row[col.ColumnKey] = modelText;
                                dirty = true;
                            }
                        }
                        // Each row costs its column count, at least 1, so a sheet with no columns
                        // still advances. A row is never split across ticks, so one tick can
                        // overshoot the budget by part of a row.
                        budget -= Math.Max(1, colCount);
                        _pollRowIdx++;
                    }
                    // The sheet is finished only when its rows are exhausted. A budget that runs
                    // out mid-sheet leaves the cursor where it is, so the next tick resumes there.
                    if (_pollRowIdx >= sheet.Rows.Count) { _pollSheetIdx++; _pollRowIdx = 0; }
                }
                // After the last sheet the cursor wraps to the start, so repeated ticks keep
                // cycling through every sheet.
                if (_pollSheetIdx >= pairs.Count) { _pollSheetIdx = 0; _pollRowIdx = 0; }

                if (dirty) UpdateLiveEditDirtyCounter();
            }
            catch { }
        }

        // Full pass over every mapped worksheet: copies each editable cell's displayed text from the
        // Excel model back into the row model and refreshes the dirty counter when anything changed.
        private void RecomputeDirtyFull()
        {
            if (_xlsEngine == null || _liveSheets == null || _liveSheets.Count == 0 || _xlsToSheet.Count == 0)
                return;
            try
            {
                bool dirty = false;
                foreach (var kvp in _xlsToSheet)
                {
                    IWorksheet   ws    = kvp.Key;
                    LiveGridSheet sheet = kvp.Value;
                    for (int ri = 0; ri < sheet.Rows.Count; ri++)
                    {
                        LiveGridRow row = sheet.Rows[ri];
                        for (int ci = 0; ci < sheet.Columns.Count; ci++)
                        {
                            LiveGridColumn col = sheet.Columns[ci];
                            if (col.IsReadOnly) continue;
                            string modelText;
                            try { modelText = ws.Range[2 + ri, 3 + ci].DisplayText ?? ""; }
                            catch { continue; }
                            string original = row[col.ColumnKey]?.ToString() ?? "";
                            if (!string.Equals(modelText, original, StringComparison.Ordinal))
                            {
                                row[col.ColumnKey] = modelText;
                                dirty = true;
                            }
                        }
                    }
                }
                if (dirty) UpdateLiveEditDirtyCounter();
            }
            catch { }
        }

        private void FillXlsSheet(IWorksheet ws, LiveGridSheet sheet)
        {
            // The sheet name is set before any cell writes and before the mapping is registered.
            // The mapping is keyed by the worksheet object, not by its name.
            ws.Name = SanitiseSheetName(sheet.Title);
            int totalCols = 2 + sheet.Columns.Count;
            // Header row 1: identity columns (A=UniqueId, B=ElementId), then one column per parameter,
            // each with a name line and a kind subtitle.
            ws.Range[1, 1].Text = "UniqueId\n(Identity)";
            ws.Range[1, 2].Text = "ElementId\n(Identity)";
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
                ws.Range[1, 3 + ci].Text = ParamHeaderText(sheet.Columns[ci]);

            IRange hdrCell1 = ws.Range[1, 1, 1, totalCols];
            hdrCell1.CellStyle.Color = SD.Color.FromArgb(23, 53, 89);
            hdrCell1.CellStyle.Font.Color = XlsColors.White;
            hdrCell1.CellStyle.Font.Bold = true;
            hdrCell1.CellStyle.HorizontalAlignment = XlsAlign.HAlignCenter;
            hdrCell1.CellStyle.VerticalAlignment = Syncfusion.XlsIO.ExcelVAlign.VAlignCenter;
            hdrCell1.CellStyle.WrapText = true;
            ws.SetRowHeight(1, 44);
            ApplyHeaderRichText(ws.Range[1, 1], "UniqueId", "(Identity)", SD.Color.FromArgb(220, 230, 245));
            ApplyHeaderRichText(ws.Range[1, 2], "ElementId", "(Identity)", SD.Color.FromArgb(220, 230, 245));
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
            {
                var col = sheet.Columns[ci];
                ApplyHeaderRichText(ws.Range[1, 3 + ci], col.DisplayName ?? "", "(" + ParamHeaderKind(col) + ")", ParamHeaderSubtitleColor(col));
            }
            // Numeric columns: 8-decimal number format so exact values display in-grid.
            if (sheet.Rows.Count > 0)
            {
                // This is the last data row in Excel: row 1 is the header, and with 3 rows the
                // data spans rows 2–4.
                int hBot = 1 + sheet.Rows.Count;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                    if (sheet.Columns[ci].Descriptor?.IsNumericDouble == true)
                        try { ws.Range[2, 3 + ci, hBot, 3 + ci].NumberFormat = "0.0000####"; } catch { }
            }
            // Populate instance cells per row
            for (int ri = 0; ri < sheet.Rows.Count; ri++)
            {
                LiveGridRow row = sheet.Rows[ri];
                int exRow = 2 + ri;
                ws.Range[exRow, 1].Text = row.UniqueId ?? "";
                ws.Range[exRow, 2].Number = row.ElementIdValue;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                {
                    LiveGridColumn col = sheet.Columns[ci];
                    string val = row[col.ColumnKey]?.ToString() ?? "";
                    if (val.Length == 0) continue;
                    IRange xlsCell = ws.Range[exRow, 3 + ci];
                    // Numeric-double columns parse with the invariant culture so that stored
                    // values like "1.5" become numbers whatever the UI locale is. Text that fails
                    // to parse falls through to the other branches.
                    if ((col.Descriptor?.IsNumericDouble ?? false) && double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var numD))
                    {
                        xlsCell.Number = numD;
                    }
                    else if (IsLeadingZeroCode(val))
                    {
                        // Keep leading-zero string codes (e.g. "002964177") as literal text so
                        // they are not coerced to the number 2964177.
                        xlsCell.Text = val;
                    }
                    else
                    {
                        // Setting Value lets XlsIO infer the type, which is why leading-zero codes
                        // are routed to Text first.
                        xlsCell.Value = val;
                    }
                    // Seed the row with the value as the model displays it, so later diffs compare like with like.
                    try { row.InitialiseValue(col.ColumnKey, xlsCell.DisplayText ?? ""); } catch { }
                }
            }

            // Cell styling: instance rows visually distinct from type rows
            if (sheet.Rows.Count > 0)
            {
                int dataExRow = 2;
                int dataBottom = 1 + sheet.Rows.Count;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                {
                    LiveGridColumn col = sheet.Columns[ci];
                    int xlsCi = 3 + ci;
                    IRange colRange = ws.Range[dataExRow, xlsCi, dataBottom, xlsCi];
                    if (col.IsReadOnly)
                    {
                        // Read-only column: soft red tint + brown text, locked
                        colRange.CellStyle.Color = SD.Color.FromArgb(252, 237, 237);
                        colRange.CellStyle.Font.Color = XlsColors.Brown;
                        colRange.CellStyle.Locked = true;
                    }
                    else if (!col.IsInstance)
                    {
                        // Type-level editable column: amber tint
                        colRange.CellStyle.Color = SD.Color.FromArgb(255, 250, 234);
                        colRange.CellStyle.Font.Color = XlsColors.Brown;
                    }
                }
                // ElementId column: light-gray background, left aligned, locked
                IRange idDataCell = ws.Range[dataExRow, 2, dataBottom, 2];
                idDataCell.CellStyle.Color = SD.Color.FromArgb(248, 249, 251);
                idDataCell.CellStyle.Font.Italic = false;
                idDataCell.CellStyle.HorizontalAlignment = XlsAlign.HAlignLeft;
                idDataCell.CellStyle.Locked = true;
            }

            // Hide UniqueId, size visible columns, freeze panes below the header row,
            // add AutoFilter across header + data rows
            ws.HideColumn(1);
            ws.SetColumnWidth(2, 14);
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
                ws.SetColumnWidth(3 + ci, 20);

            // Freezing at A2 keeps header row 1 visible while scrolling.
            try { ws.Range[2, 1].FreezePanes(); } catch { }

            if (sheet.Rows.Count > 0)
            {
                try
                {
                    int lastRow = 1 + sheet.Rows.Count;
                    ws.AutoFilters.FilterRange = ws.Range[1, 1, lastRow, totalCols];
                }
                catch { }
            }

            // Register mapping AFTER all writes so a sheet-rename for multi-sheet
            // workbooks does not invalidate the dictionary key.
            _xlsToSheet[ws] = sheet;
        }

        // Read-only preview sheet: header row of parameter names, one data row per element,
        // values written as plain text. The sheet is protected once filled.
        private void FillRenderedXlsSheet(IWorksheet ws, PelveRio.ParaFlow.LiveEdit.LiveGridSheet sheet)
        {
            ws.Name = SanitiseSheetName(sheet.Title);
            int numCols = sheet.Columns.Count;
            // With no columns there are no header or data ranges to build. The sheet is still
            // registered so that lookups by worksheet succeed.
            if (numCols <= 0) { _xlsToSheet[ws] = sheet; return; }

            // ── Header row (Excel row 1) ──
            for (int ci = 0; ci < numCols; ci++)
                ws.Range[1, ci + 1].Text = sheet.Columns[ci].DisplayName ?? $"Col {ci + 1}";
            IRange hdrCell = ws.Range[1, 1, 1, numCols];
            hdrCell.CellStyle.Color = SD.Color.FromArgb(23, 53, 89);
            hdrCell.CellStyle.Font.Color = XlsColors.White;
            hdrCell.CellStyle.Font.Bold = true;
            hdrCell.CellStyle.HorizontalAlignment = XlsAlign.HAlignCenter;
            hdrCell.CellStyle.VerticalAlignment = Syncfusion.XlsIO.ExcelVAlign.VAlignCenter;
            hdrCell.CellStyle.WrapText = true;
            ws.SetRowHeight(1, 32);

            // ── Data rows ONLY (Excel row 2+) ─────────────────────────────
            for (int ri = 0; ri < sheet.Rows.Count; ri++)
            {
                var row = sheet.Rows[ri];
                int exRow = 2 + ri;
                for (int ci = 0; ci < numCols; ci++)
                {
                    var col = sheet.Columns[ci];
                    string val = row[col.ColumnKey]?.ToString() ?? "";
                    if (val.Length == 0) continue;
                    ws.Range[exRow, ci + 1].Text = val;
                }
            }

            // ── Geometry + freeze panes + AutoFilter ───────────────────────
            for (int ci = 0; ci < numCols; ci++)
                ws.SetColumnWidth(ci + 1, 24);
            try { ws.Range[2, 1].FreezePanes(); } catch { }   // freeze header row
            if (sheet.Rows.Count > 0)
            {
                try
                {
                    int lastRow = 1 + sheet.Rows.Count;
                    ws.AutoFilters.FilterRange = ws.Range[1, 1, lastRow, numCols];
                }
                catch { }
            }
            // Protecting with an empty password makes the preview read-only in the grid.
            try { ws.Protect(string.Empty); } catch { }
            // Register mapping AFTER all writes (rename-after-write pattern, matches FillXlsSheet).
            _xlsToSheet[ws] = sheet;
        }

        private void HookAllGrids()
        {
            if (LiveEditGrid?.GridCollection == null) return;
            foreach (var kv in LiveEditGrid.GridCollection)
            {
                var grid = kv.Value;
                // The set keeps each grid hooked only once, so handlers are not attached twice
                // when this runs again after new sheets appear.
                if (grid == null || _hookedGrids.Contains(grid)) continue;
                grid.ValueChanged             += Grid_ValueChanged;
                grid.CurrentCellBeginEdit     += Grid_CurrentCellBeginEdit;
                grid.CurrentCellValidating    += Grid_CurrentCellValidating;
                try
                {
                    var prev = grid.FillSeriesController;
                    // The custom controller takes over fill handling. The previous one is disposed
                    // only after the new one is installed.
                    grid.FillSeriesController = new FormulaFillSeriesController(grid, this);
                    prev?.Dispose();
                }
                catch { }
                _hookedGrids.Add(grid);
            }
        }

        // ── Live Edit grid: Excel-style keyboard shortcuts ───────────────────────
        // Ctrl/Shift+arrows = extended navigation, Delete = clear selection as one undoable batch,
        // Ctrl+C = record copy source, Ctrl+V / Ctrl+Shift+V = paste, Ctrl+L / Ctrl+I / Ctrl+G =
        // select / isolate / show the rows' elements in Revit, Ctrl+Z = undo, Ctrl+Y or Ctrl+Shift+Z = redo.
        // PreviewKeyDown so it pre-empts the grid's own handling; ignored while a cell editor is open.
        private void LiveEditGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                bool ctrl  = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift)   == ModifierKeys.Shift;
                try
                {
                    var ag = LiveEditGrid?.ActiveGrid;
                    // While a cell editor is open, keys go to the editor so arrows and shortcuts
                    // act on the text.
                    if (ag?.CurrentCell != null && ag.CurrentCell.IsEditing) return;
                }
                catch { }
                if ((e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) && (shift || ctrl))
                {
                    e.Handled = true;
                    HandleExcelArrowNav(e.Key, ctrl, shift);
                    return;
                }
                if (e.Key == Key.Delete && !ctrl)
                {
                    if (ClearSelectionAsBatch()) e.Handled = true;
                    return;
                }
                if (!ctrl) return;
                // Ctrl+C is not marked handled, so the grid still performs its own copy. This call
                // only records the source.
                if      (e.Key == Key.C && !shift) { RecordCopySource(); }
                else if (e.Key == Key.V)
                {
                    e.Handled = true;
                    PasteValuesOnly(shift);
                }
                else if (e.Key == Key.L && !shift)       { e.Handled = true; SelectCurrentRowsInRevit(); }
                else if (e.Key == Key.I && !shift)       { e.Handled = true; IsolateCurrentRowsInActiveView(); }
                else if (e.Key == Key.G && !shift)       { e.Handled = true; ShowCurrentRowsInActiveView(); }
                else if (e.Key == Key.Z && !shift)        { e.Handled = true; LiveEditUndo(); }
                else if ((e.Key == Key.Y && !shift) || (e.Key == Key.Z && shift)) { e.Handled = true; LiveEditRedo(); }
            }
            catch { }
        }

        private void RecordCopySource()
        {
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws   = LiveEditGrid?.ActiveSheet;
                var sel  = grid?.SelectionController?.SelectedRanges?.ActiveRange;
                // Clears the copy source so that a later paste does not match a stale range.
                if (grid == null || ws == null || sel == null) { _copySrcValid = false; return; }
                _copySrcWs     = ws;
                _copySrcTop    = sel.Top;
                _copySrcLeft   = sel.Left;
                _copySrcBottom = sel.Bottom;
                _copySrcRight  = sel.Right;
                _copySrcValid  = true;
                // Cleared before the deferred read, so a paste that runs before the read completes
                // falls back to rebuilding the expected text.
                _copyClipText  = null;
                // Defer the clipboard read so the grid's own copy has a chance to land before we sample it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _copyClipText = Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.UnicodeText)?.TrimEnd('\r', '\n') : null; }
                    catch { _copyClipText = null; }
                }), DispatcherPriority.Background);
            }
            catch { _copySrcValid = false; }
        }

        // Detects a clipboard carrying our intra-grid content by comparing the OS clipboard text
        // against the text recorded at Ctrl+C time. Returns false in every uncertain case.
        private bool IsIntraGridClipboardMatch()
        {
            try
            {
                if (!_copySrcValid) return false;
                var ws = LiveEditGrid?.ActiveSheet;
                // The source coordinates only make sense on the same worksheet object they were
                // recorded from.
                if (ws == null || !ReferenceEquals(ws, _copySrcWs)) return false;
                if (!Clipboard.ContainsText()) return false;
                // Trailing line breaks are trimmed on both sides of the comparison, since copied
                // ranges commonly end with a newline.
                string clip = Clipboard.GetText(TextDataFormat.UnicodeText)?.TrimEnd('\r', '\n') ?? "";
                if (clip.Length == 0) return false;
                // Strongest signal: the text captured at Ctrl+C time. Match → definitely ours.
                if (_copyClipText != null && string.Equals(clip, _copyClipText, StringComparison.Ordinal)) return true;
                // Fallback: build the expected text from the source range, either as display text
                // or with formulas in place of their results.
                int h = _copySrcBottom - _copySrcTop + 1;
                int w = _copySrcRight  - _copySrcLeft + 1;
                if (h <= 0 || w <= 0) return false;
                var sbDisp = new System.Text.StringBuilder();
                var sbFml  = new System.Text.StringBuilder();
                for (int r = 0; r < h; r++)
                {
                    if (r > 0) { sbDisp.Append('\n'); sbFml.Append('\n'); }
                    for (int c = 0; c < w; c++)
                    {
                        if (c > 0) { sbDisp.Append('\t'); sbFml.Append('\t'); }
                        string disp = "", fml = "";
                        try
                        {
                            var xc = ws.Range[_copySrcTop + r, _copySrcLeft + c];
                            disp = xc.DisplayText ?? "";
                            // For formula cells, the formula text is used for the second
                            // candidate, because the clipboard may carry formulas instead of
                            // results.
                            fml = xc.HasFormula ? (xc.Formula ?? disp) : disp;
                        }
                        catch { }
                        sbDisp.Append(disp);
                        sbFml.Append(fml);
                    }
                }
                return string.Equals(sbDisp.ToString(), clip, StringComparison.Ordinal)
                    || string.Equals(sbFml.ToString(),  clip, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // ── Undo / redo history (Live Edit) ──────────────────────────────────────
        // Snapshot one cell's entire content so a batch can be undone/redone by restoring it.
        // Kind: 0 = empty, 1 = formula, 2 = number, 3 = string, 4 = date/time.
        private static CellContent ReadCell(IWorksheet ws, int row, int col)
        {
            var cc = new CellContent { Kind = 0, S = "" };
            try
            {
                IRange r = ws.Range[row, col];
                // Formula is checked first because a formula cell can also report a number or
                // string result. Snapshotting the formula keeps undo restoring the formula rather
                // than its last value.
                if (r.HasFormula) { cc.Kind = 1; cc.S = r.Formula ?? ""; }
                else if (r.HasDateTime) { cc.Kind = 4; cc.Dt  = r.DateTime; }
                else if (r.HasNumber) { cc.Kind = 2;   cc.Num = r.Number; }
                else if (r.HasString) { cc.Kind = 3;   cc.S   = r.Text ?? ""; }
            }
            catch { }
            return cc;
        }

        // Restore one cell's snapshotted content (undo/redo).
        private static void WriteCell(IWorksheet ws, int row, int col, CellContent cc)
        {
            try
            {
                IRange r = ws.Range[row, col];
                switch (cc.Kind)
                {
                    case 1: r.Formula  = cc.S;        break;
                    case 2: r.Number   = cc.Num;      break;
                    case 3: r.Text     = cc.S;        break;
                    case 4: r.DateTime = cc.Dt;       break;
                    default: r.Value   = "";          break;
                }
            }
            catch { }
        }

        private static bool ContentEquals(CellContent a, CellContent b)
        {
            if (a.Kind != b.Kind) return false;
            switch (a.Kind)
            {
                case 2:  return a.Num.Equals(b.Num);
                case 4:  return a.Dt.Equals(b.Dt);
                // Formula, string and empty kinds all compare on S. An empty snapshot has S = "",
                // so two empties are equal.
                default: return string.Equals(a.S, b.S, StringComparison.Ordinal);
            }
        }

        // Record a cell's current (pre-edit) snapshot into the open batch.
        private void CaptureOld(EditBatch b, IWorksheet ws, int row, int col)
        {
            if (b == null || ws == null) return;
            b.Cells.Add(new CellSnapshot { Ws = ws, Row = row, Col = col, Old = ReadCell(ws, row, col) });
        }

        // Open a new batch, capturing the current (pre-edit) snapshot of every cell in the
        // rectangle (top,left)-(bottom,right). The fill path calls this BEFORE the mutation.
        private EditBatch BeginBatch(IWorksheet ws, int top, int left, int bottom, int right)
        {
            var batch = new EditBatch();
            for (int rr = top; rr <= bottom; rr++)
                for (int cc = left; cc <= right; cc++)
                    CaptureOld(batch, ws, rr, cc);
            return batch;
        }

        // Capture post-edit contents and commit the batch — unless nothing changed (skip no-op edits).
        private void CommitBatch(EditBatch b)
        {
            if (b == null || b.Cells.Count == 0) return;
            bool changed = false;
            foreach (var cs in b.Cells)
            {
                cs.New = ReadCell(cs.Ws, cs.Row, cs.Col);
                if (!ContentEquals(cs.Old, cs.New)) changed = true;
            }
            // Batches that changed nothing never enter history, so they cannot clear the redo
            // list.
            if (!changed) return;          // no-op edit (e.g. fill on a locked/unedited area) → not recorded
            _undoList.Add(b);
            // History is capped by dropping the oldest batch first.
            if (_undoList.Count > UndoStackLimit) _undoList.RemoveAt(0);
            // After a new edit, previously undone batches can no longer be redone consistently.
            _redoList.Clear();               // a new edit invalidates the redo history
            UpdateUndoRedoButtons();
        }

        // Replay a batch: restore old (undo) or new (redo) content, then recompute + refresh.
        private void ApplyHistoryBatch(EditBatch b, bool restoreOld)
        {
            if (b == null || b.Cells.Count == 0) return;
            // Recalculation uses the first cell's worksheet. This assumes every cell in a batch
            // comes from one sheet, which holds for the batches built here.
            var ws = b.Cells[0].Ws;
            // Suppression prevents the restore writes from being treated as new user edits or
            // recorded again.
            _suppressCellEvents = true;
            try
            {
                foreach (var cs in b.Cells)
                    WriteCell(cs.Ws, cs.Row, cs.Col, restoreOld ? cs.Old : cs.New);
            }
            finally { _suppressCellEvents = false; }
            try { ws?.Calculate(); } catch { }
            // A full pass is used instead of the incremental poll so the row model matches the
            // restored cells immediately.
            RecomputeDirtyFull();
            try { var grid = LiveEditGrid?.ActiveGrid; grid?.InvalidateCells(true); grid?.InvalidateVisual(); } catch { }
            // Clearing the cached signature forces the selection aggregate to recompute, even if
            // the selection itself is unchanged.
            _lastAggSig = null; UpdateSelectionAggregate();
        }

        private void LiveEditUndo()
        {
            if (_undoList.Count == 0) return;
            // Undo takes the newest batch, and that batch moves onto the redo stack so it can be
            // replayed.
            var b = _undoList[_undoList.Count - 1]; _undoList.RemoveAt(_undoList.Count - 1);
            ApplyHistoryBatch(b, restoreOld: true);
            _redoList.Add(b);
            if (_redoList.Count > UndoStackLimit) _redoList.RemoveAt(0);
            UpdateUndoRedoButtons();
        }

        private void LiveEditRedo()
        {
            if (_redoList.Count == 0) return;
            var b = _redoList[_redoList.Count - 1]; _redoList.RemoveAt(_redoList.Count - 1);
            ApplyHistoryBatch(b, restoreOld: false);
            _undoList.Add(b);
            if (_undoList.Count > UndoStackLimit) _undoList.RemoveAt(0);
            UpdateUndoRedoButtons();
        }

        // Discard both stacks — called when the panel loads (fresh sheet, empty history).
        private void ClearLiveEditHistory()
        {
            _undoList.Clear(); _redoList.Clear(); _pendingEditBatch = null;
            UpdateUndoRedoButtons();
        }

        private void UpdateUndoRedoButtons()
        {
            try
            {
                if (BtnUndo != null) BtnUndo.IsEnabled = _undoList.Count > 0;
                if (BtnRedo != null) BtnRedo.IsEnabled = _redoList.Count > 0;
            }
            catch { }
        }

        // Undo/Redo toolbar buttons (XAML Click handlers).
        private void BtnUndo_Click(object sender, RoutedEventArgs e) => LiveEditUndo();
        private void BtnRedo_Click(object sender, RoutedEventArgs e) => LiveEditRedo();

        // Clears all non-ReadOnly cells within the current selection ranges as a single undoable batch.
        // Returns false if the selection doesn't touch any editable cell (caller won't mark Handled).
        private bool ClearSelectionAsBatch()
        {
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws   = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return false;
                if (!_xlsToSheet.TryGetValue(ws, out var sheet)) return false;
                if (sheet.IsReadOnlyView) return false;
                var sc = grid.SelectionController;
                var sel = sc?.SelectedRanges;
                if (sel == null) return false;
                int maxRow = 1 + sheet.Rows.Count;
                int maxCol = 2 + sheet.Columns.Count;
                var batch   = new EditBatch();
                var visited = new HashSet<long>();
                bool any     = false;
                // Suppression stops the cell-change handlers and the poll from reacting to these
                // programmatic writes. The finally block ensures it is always reset, even if a
                // write throws.
                _suppressCellEvents = true;
                try
                {
                    foreach (GridRangeInfo range in sel)
                    {
                        // Clamps each range to the editable area: row 2 and down skips the header,
                        // and column 3 and right skips the UniqueId and ElementId columns.
                        int rowTop    = Math.Max(2, range.Top);
                        // Excel rows and columns past the last data row or parameter column are
                        // never touched.
                        int rowBottom = Math.Min(range.Bottom, maxRow);
                        int colLeft   = Math.Max(3, range.Left);
                        int colRight  = Math.Min(range.Right, maxCol);
                        for (int ri = rowTop; ri <= rowBottom; ri++)
                            for (int ci = colLeft; ci <= colRight; ci++)
                            {
                                // Flattens a cell to a single key so overlapping selection ranges
                                // clear and capture each cell only once. The key stays unique only
                                // while column numbers are below 100000.
                                long key = ri * 100000L + ci;
                                if (!visited.Add(key)) continue;
                                int ai = ci - 3;
                                if (ai < 0 || ai >= sheet.Columns.Count) continue;
                                if (sheet.Columns[ai].IsReadOnly) continue;
                                CaptureOld(batch, ws, ri, ci);
                                try { ws.Range[ri, ci].Value = ""; any = true; } catch { }
                            }
                    }
                }
                finally { _suppressCellEvents = false; }
                // When nothing editable was cleared this returns false, so the Delete key stays
                // unhandled and the grid's own handling can proceed.
                if (!any) return false;
                try { ws.Calculate(); } catch { }
                CommitBatch(batch);
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;
                UpdateSelectionAggregate();
                return true;
            }
            catch { return false; }
        }

        // Copy-exact fill worker: runs runNativeFill first, then tiles the source rectangle over the fill
        // region. Formulas are copied in R1C1 form so their references shift; other cells keep the native
        // fill's value, except leading-zero codes which are rewritten as text.
        private bool FillCopyCells(SpreadsheetGrid grid,
            GridRangeInfo source, GridRangeInfo fill, Action runNativeFill)
        {
            try
            {
                IWorksheet ws = grid?.Worksheet;
                int srcTop    = source.Top;
                int srcLeft   = source.Left;
                int srcH      = source.Bottom - source.Top + 1;
                int srcW      = source.Right  - source.Left  + 1;
                int fillTop   = fill.Top;
                int fillLeft  = fill.Left;
                int fillBottom = fill.Bottom;
                int fillRight  = fill.Right;
                // A degenerate source or fill rectangle falls back to the plain native fill with
                // no history entry. It still returns true, so the caller treats the fill as
                // handled.
                if (ws == null || srcH <= 0 || srcW <= 0 || fillTop < 1 || fillLeft < 1 || fillBottom < fillTop || fillRight < fillLeft)
                {
                    runNativeFill();
                    return true;
                }
                // The batch snapshots the fill region before the native fill runs. Taken
                // afterwards, the old values would already be overwritten and undo would have
                // nothing to restore.
                EditBatch batch = BeginBatch(ws, fillTop, fillLeft, fillBottom, fillRight);
                // The native fill writes first. The tiling below only overrides formula cells and
                // leading-zero codes, and every other cell keeps the native fill's result.
                runNativeFill();
                bool anyFormula = false;
                _suppressCellEvents = true;
                try
                {
                    for (int r = fillTop; r <= fillBottom; r++)
                    for (int c = fillLeft; c <= fillRight; c++)
                    {
                        // Wraps any fill offset into the source rectangle, including fills above
                        // or left of the source. Example: srcTop 5, srcH 3, r 3 gives
                        // ((3-5)%3+3)%3 = 1, so row 6 is used. The double modulo is needed because
                        // C# % keeps the sign of the dividend.
                        int srcR = srcTop + ((r - srcTop) % srcH + srcH) % srcH;
                        // Same wrap for columns. A fill to the left of a 2-wide source starting at
                        // column 4 maps column 3 to ((3-4)%2+2)%2 = 1, which is column 5.
                        int srcC = srcLeft + ((c - srcLeft) % srcW + srcW) % srcW;
                        try
                        {
                            IRange srcRng = ws.Range[srcR, srcC];
                            if (srcRng.HasFormula)
                            {
                                // R1C1 form keeps references relative, so a copied formula shifts
                                // with its new position instead of pointing back at the source
                                // cells.
                                ws.Range[r, c].FormulaR1C1 = srcRng.FormulaR1C1;
                                anyFormula = true;
                            }
                            else
                            {
                                string txt = srcRng.DisplayText ?? "";
                                // Leading-zero codes go through Text so they are not coerced to numbers.
                                if (IsLeadingZeroCode(txt))
                                    ws.Range[r, c].Text = txt;
                            }
                        }
                        catch { }
                    }
                }
                finally { _suppressCellEvents = false; }
                if (anyFormula) { try { ws.Calculate(); } catch { } }
                CommitBatch(batch);
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;
                UpdateSelectionAggregate();
                return true;
            }
            catch { try { runNativeFill(); } catch { } return true; }
        }
    }

}
