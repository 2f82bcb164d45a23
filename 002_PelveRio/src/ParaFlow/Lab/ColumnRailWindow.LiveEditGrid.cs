/*
 * Builds worksheets from LiveGridSheet models and handles edits made in the hosted spreadsheet.
 * FillXlsSheet lays out an editable sheet with a hidden UniqueId column, an ElementId column and
 * parameter columns from column 3. FillRenderedXlsSheet lays out a protected plain-text sheet.
 * Both register the worksheet in _xlsToSheet, which the delete and paste handlers later use to
 * find the model, its bounds and its read-only flags. HookAllGrids attaches the edit handlers and
 * fill controller, and the PreviewKeyDown handler routes shortcuts. Delete, fill-drag and paste
 * each wrap their writes in an EditBatch: old contents are captured before writing, with
 * _suppressCellEvents raised. New contents are read at commit, and the batch joins the undo list
 * only if a cell differs. Undo and redo replay those snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelveRio.ParaFlow.LiveEdit;
using Syncfusion.XlsIO;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.UI.Xaml.CellGrid.Helpers;

namespace PelveRio.ParaFlow.Lab
{
    /// <summary>
    /// Live-edit window hosting an SfSpreadsheet: one worksheet per parameter sheet, one worksheet
    /// row per element and one worksheet column per Revit parameter.
    /// </summary>
    public partial class ColumnRailWindow : Window
    {
        // ---------- Grid population ----------
        // Editable layout: column 1 = UniqueId (hidden), column 2 = ElementId, parameters from column 3.
        private void FillXlsSheet(IWorksheet ws, LiveGridSheet sheet)
        {
            AssignUniqueSheetName(ws, sheet.Title);
            // Two identity columns plus one per parameter; e.g. 5 parameters give columns 1..7, so
            // lastCol is 7.
            int lastCol = 2 + sheet.Columns.Count;
            // Plain header text is set first; the ApplyHeaderRichText calls below restyle these
            // same cells.
            ws.Range[1, 1].Text = "UniqueId\n(Identity)";
            ws.Range[1, 2].Text = "ElementId\n(Identity)";
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
                ws.Range[1, 3 + ci].Text = ParamHeaderText(sheet.Columns[ci]);
            // One style call covers the whole header row, from column 1 to lastCol.
            Syncfusion.XlsIO.IRange header = ws.Range[1, 1, 1, lastCol];
            header.CellStyle.Color = System.Drawing.Color.FromArgb(23, 53, 89);
            header.CellStyle.Font.Color = ExcelKnownColors.White;
            header.CellStyle.Font.Bold = true;
            header.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            header.CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
            header.CellStyle.WrapText = true;
            // The 44-point height leaves room for the two-line wrapped header.
            ws.SetRowHeight(1, 44d);
            ApplyHeaderRichText(ws.Range[1, 1], "UniqueId", "(Identity)", System.Drawing.Color.FromArgb(220, 230, 245));
            ApplyHeaderRichText(ws.Range[1, 2], "ElementId", "(Identity)", System.Drawing.Color.FromArgb(220, 230, 245));
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
            {
                LiveGridColumn column = sheet.Columns[ci];
                // A null DisplayName gives an empty title; the subtitle is the parameter kind
                // wrapped in parentheses.
                ApplyHeaderRichText(ws.Range[1, 3 + ci], column.DisplayName ?? "", "(" + ParamHeaderKind(column) + ")", ParamHeaderSubtitleColor(column));
            }
            // The number format is applied only when body rows exist, so the range rows 2..lastRow
            // is never inverted (with zero rows lastRow would be 1).
            if (sheet.Rows.Count > 0)
            {
                int lastRow = 1 + sheet.Rows.Count;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                {
                    if (sheet.Columns[ci].Descriptor?.IsNumericDouble == true)
                    {
                        // The format shows at least four and at most eight decimals: 2.5 shows as
                        // 2.5000 and 1.123456789 as 1.12345679. A failure is ignored so filling
                        // continues.
                        try { ws.Range[2, 3 + ci, lastRow, 3 + ci].NumberFormat = "0.0000####"; }
                        catch { }
                    }
                }
            }
            for (int ri = 0; ri < sheet.Rows.Count; ri++)
            {
                LiveGridRow gridRow = sheet.Rows[ri];
                // Model row ri goes to worksheet row ri + 2, because row 1 is the header.
                int row = 2 + ri;
                ws.Range[row, 1].Text = gridRow.UniqueId ?? "";
                ws.Range[row, 2].Number = gridRow.ElementIdValue;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                {
                    LiveGridColumn column = sheet.Columns[ci];
                    // The value is looked up by ColumnKey and stringified; null becomes an empty
                    // string.
                    string text = gridRow[column.ColumnKey]?.ToString() ?? "";
                    Syncfusion.XlsIO.IRange cell = ws.Range[row, 3 + ci];
                    // Empty values leave the cell blank, and InitialiseValue is not called for
                    // them.
                    if (text.Length == 0) continue;
                    double num;
                    // Numeric-double columns are parsed with the invariant culture, so "12.5"
                    // becomes the number 12.5. Text that fails to parse falls through to the text
                    // branches below.
                    if ((column.Descriptor?.IsNumericDouble ?? false)
                        && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
                        cell.Number = num;
                    else if (IsLeadingZeroCode(text)) cell.Text = text;
                    else cell.Value = text;
                    // The row receives the cell's DisplayText, the formatted text the grid shows
                    // (e.g. "2.5000" for 2.5), rather than the raw source string.
                    try { gridRow.InitialiseValue(column.ColumnKey, cell.DisplayText ?? ""); }
                    catch { }
                }
            }
            if (sheet.Rows.Count > 0)
            {
                int firstRow = 2;
                int lastRow = 1 + sheet.Rows.Count;
                for (int ci = 0; ci < sheet.Columns.Count; ci++)
                {
                    LiveGridColumn column = sheet.Columns[ci];
                    int col = 3 + ci;
                    Syncfusion.XlsIO.IRange body = ws.Range[firstRow, col, lastRow, col];
                    // IsReadOnly is checked first, so a read-only type column gets the read-only
                    // styling and Locked. Editable non-instance columns get their own tint but
                    // stay unlocked. Editable instance columns keep the default style.
                    if (column.IsReadOnly)
                    {
                        body.CellStyle.Color = System.Drawing.Color.FromArgb(252, 237, 237);
                        body.CellStyle.Font.Color = ExcelKnownColors.Brown;
                        body.CellStyle.Locked = true;
                    }
                    else if (!column.IsInstance)
                    {
                        body.CellStyle.Color = System.Drawing.Color.FromArgb(255, 250, 234);
                        body.CellStyle.Font.Color = ExcelKnownColors.Brown;
                    }
                }
                // The ElementId body cells get a light fill and left alignment, and are locked
                // like read-only parameter cells.
                Syncfusion.XlsIO.IRange idCol = ws.Range[firstRow, 2, lastRow, 2];
                idCol.CellStyle.Color = System.Drawing.Color.FromArgb(248, 249, 251);
                idCol.CellStyle.Font.Italic = false;
                idCol.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                idCol.CellStyle.Locked = true;
            }
            // Column 1 is hidden from view, but each row's UniqueId stays in its worksheet cell.
            ws.HideColumn(1);
            ws.SetColumnWidth(2, 14d);
            for (int ci = 0; ci < sheet.Columns.Count; ci++)
                ws.SetColumnWidth(3 + ci, 20d);
            // Freezing at row 2, column 1 keeps the header row fixed while scrolling; a failure is
            // ignored.
            try { ws.Range[2, 1].FreezePanes(); } catch { }
            if (sheet.Rows.Count > 0)
            {
                try
                {
                    int lastRow = 1 + sheet.Rows.Count;
                    // The filter covers the header and every body row across all columns,
                    // including the hidden UniqueId column.
                    ws.AutoFilters.FilterRange = ws.Range[1, 1, lastRow, lastCol];
                }
                catch { }
            }
            // This registration lets ClearSelectionAsBatch and PasteValuesOnly map the active
            // worksheet back to its model, including its row and column counts and read-only
            // flags.
            _xlsToSheet[ws] = sheet;
        }

        // Read-only rendered layout: plain text columns, sheet protected.
        private void FillRenderedXlsSheet(IWorksheet ws, LiveGridSheet sheet)
        {
            AssignUniqueSheetName(ws, sheet.Title);
            int colCount = sheet.Columns.Count;
            // A sheet with no columns is still registered, so lookups by worksheet succeed, but no
            // cells are written.
            if (colCount <= 0)
            {
                _xlsToSheet[ws] = sheet;
                return;
            }
            for (int ci = 0; ci < colCount; ci++)
                ws.Range[1, ci + 1].Text = sheet.Columns[ci].DisplayName ?? $"Col {ci + 1}";
            Syncfusion.XlsIO.IRange header = ws.Range[1, 1, 1, colCount];
            header.CellStyle.Color = System.Drawing.Color.FromArgb(23, 53, 89);
            header.CellStyle.Font.Color = ExcelKnownColors.White;
            header.CellStyle.Font.Bold = true;
            header.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            header.CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
            header.CellStyle.WrapText = true;
            ws.SetRowHeight(1, 32d);
            for (int ri = 0; ri < sheet.Rows.Count; ri++)
            {
                LiveGridRow gridRow = sheet.Rows[ri];
                int row = 2 + ri;
                for (int ci = 0; ci < colCount; ci++)
                {
                    LiveGridColumn column = sheet.Columns[ci];
                    string text = gridRow[column.ColumnKey]?.ToString() ?? "";
                    // Every value is stored as literal Text with no numeric parsing; empty values
                    // leave the cell blank.
                    if (text.Length != 0) ws.Range[row, ci + 1].Text = text;
                }
            }
            for (int ci = 0; ci < colCount; ci++)
                ws.SetColumnWidth(ci + 1, 24d);
            try { ws.Range[2, 1].FreezePanes(); } catch { }
            if (sheet.Rows.Count > 0)
            {
                try
                {
                    int lastRow = 1 + sheet.Rows.Count;
                    ws.AutoFilters.FilterRange = ws.Range[1, 1, lastRow, colCount];
                }
                catch { }
            }
            // The sheet is protected with an empty password, so edits are blocked in the grid; a
            // failure is ignored.
            try { ((ITabSheet)ws).Protect(string.Empty); } catch { }
            _xlsToSheet[ws] = sheet;
        }

        private void HookAllGrids()
        {
            // Each worksheet has its own grid in GridCollection. This method can be called
            // repeatedly because _hookedGrids skips grids that are already hooked, so handlers are
            // never subscribed twice.
            if (LiveEditGrid?.GridCollection == null) return;
            foreach (KeyValuePair<string, Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid> entry in LiveEditGrid.GridCollection)
            {
                Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid = entry.Value;
                if (grid == null || _hookedGrids.Contains(grid)) continue;
                grid.ValueChanged += Grid_ValueChanged;
                grid.CurrentCellBeginEdit += Grid_CurrentCellBeginEdit;
                grid.CurrentCellValidating += Grid_CurrentCellValidating;
                try
                {
                    // The grid's fill controller is replaced with a FormulaFillSeriesController
                    // bound to this window, and the previous controller is disposed only after the
                    // swap.
                    FillSeriesController previous = grid.FillSeriesController;
                    grid.FillSeriesController = new FormulaFillSeriesController(grid, this);
                    previous?.Dispose();
                }
                catch { }
                // A grid is marked as hooked even if the controller swap threw, so the event
                // subscriptions above are not repeated.
                _hookedGrids.Add(grid);
            }
        }

        // ---------- Keyboard shortcuts ----------
        private void LiveEditGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Modifier state is read from the global Keyboard rather than from the event
                // arguments.
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                try
                {
                    Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid = LiveEditGrid?.ActiveGrid;
                    // While a cell is in edit mode, every key, including Delete and the arrows, is
                    // left to the in-cell editor.
                    if (grid?.CurrentCell != null && grid.CurrentCell.IsEditing) return;   // leave in-cell editing alone
                }
                catch { }
                // Plain arrows stay with the grid; only Ctrl or Shift arrow combinations are taken
                // over.
                if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Left || e.Key == Key.Right)
                {
                    if (ctrl || shift)
                    {
                        e.Handled = true;
                        HandleExcelArrowNav(e.Key, ctrl, shift);
                        return;
                    }
                }
                // Delete is marked handled only when ClearSelectionAsBatch cleared something;
                // otherwise the grid's default handling still runs. Ctrl+Delete matches no branch
                // below and is not handled.
                if (e.Key == Key.Delete && !ctrl)
                {
                    if (ClearSelectionAsBatch()) e.Handled = true;
                    return;
                }
                if (!ctrl) return;
                if (e.Key == Key.C && !shift)
                {
                    // Ctrl+C is not marked handled, so the grid's own copy still fills the
                    // clipboard; this only records where the copy came from.
                    RecordCopySource();
                }
                else if (e.Key == Key.V)
                {
                    e.Handled = true;
                    // Both Ctrl+V and Ctrl+Shift+V are handled here, so the grid's built-in paste
                    // never runs.
                    PasteValuesOnly(shift);                  // Ctrl+Shift+V = values only
                }
                else if (e.Key == Key.L && !shift)
                {
                    e.Handled = true;
                    SelectCurrentRowsInRevit();
                }
                else if (e.Key == Key.I && !shift)
                {
                    e.Handled = true;
                    IsolateCurrentRowsInActiveView();
                }
                else if (e.Key == Key.G && !shift)
                {
                    e.Handled = true;
                    ShowCurrentRowsInActiveView();
                }
                else if (e.Key == Key.Z && !shift)
                {
                    e.Handled = true;
                    LiveEditUndo();
                }
                else if ((e.Key == Key.Y && !shift) || (e.Key == Key.Z && shift))
                {
                    e.Handled = true;
                    LiveEditRedo();
                }
            }
            catch { }
        }

        // Remembers the copied range so a later paste can tell it is an intra-grid copy.
        private void RecordCopySource()
        {
            try
            {
                Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid = LiveEditGrid?.ActiveGrid;
                IWorksheet ws = LiveEditGrid?.ActiveSheet;
                GridRangeInfo range = grid?.SelectionController?.SelectedRanges?.ActiveRange;
                // If any part is missing, an earlier record is invalidated so a later paste cannot
                // match a stale source.
                if (grid == null || ws == null || range == null)
                {
                    _copySrcValid = false;
                    return;
                }
                _copySrcWs = ws;
                _copySrcTop = range.Top;
                _copySrcLeft = range.Left;
                _copySrcBottom = range.Bottom;
                _copySrcRight = range.Right;
                _copySrcValid = true;
                // The clipboard snapshot stays null until the dispatcher callback runs; until then
                // IsIntraGridClipboardMatch falls back to rebuilding the source text.
                _copyClipText = null;
                // The grid fills the clipboard after this key handler, so read it once that has happened.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Trailing line breaks are trimmed the same way as in
                        // IsIntraGridClipboardMatch, so the two strings compare equal.
                        _copyClipText = Clipboard.ContainsText()
                            ? Clipboard.GetText(TextDataFormat.UnicodeText)?.TrimEnd('\r', '\n')
                            : null;
                    }
                    catch { _copyClipText = null; }
                }), DispatcherPriority.Background);
            }
            catch { _copySrcValid = false; }
        }

        /// <summary>
        /// Reports true only when the active worksheet is the recorded source worksheet and the
        /// clipboard holds non-empty text. That text must equal either the snapshot taken after the
        /// copy or the source block rebuilt from its cells. Anything copied elsewhere afterwards
        /// yields false.
        /// </summary>
        private bool IsIntraGridClipboardMatch()
        {
            try
            {
                if (!_copySrcValid) return false;
                IWorksheet ws = LiveEditGrid?.ActiveSheet;
                // This is a reference comparison: the paste must happen on the same worksheet
                // object the copy came from.
                if (ws == null || ws != _copySrcWs) return false;
                if (!Clipboard.ContainsText()) return false;
                string clip = Clipboard.GetText(TextDataFormat.UnicodeText)?.TrimEnd('\r', '\n') ?? "";
                if (clip.Length == 0) return false;
                // Fast path: the clipboard is unchanged since the snapshot taken right after
                // Ctrl+C.
                if (_copyClipText != null && string.Equals(clip, _copyClipText, StringComparison.Ordinal)) return true;
                // E.g. a source of rows 3..5 and columns 4..5 gives 3 rows and 2 columns.
                int rows = _copySrcBottom - _copySrcTop + 1;
                int cols = _copySrcRight - _copySrcLeft + 1;
                if (rows <= 0 || cols <= 0) return false;
                // Rebuild the source block as displayed text and as formula text; either may be on the clipboard.
                StringBuilder shown = new StringBuilder();
                StringBuilder formulas = new StringBuilder();
                for (int r = 0; r < rows; r++)
                {
                    // Rows are joined with '\n' and cells with '\t', with no trailing line break,
                    // matching clipboard text after its TrimEnd.
                    if (r > 0) { shown.Append('\n'); formulas.Append('\n'); }
                    for (int c = 0; c < cols; c++)
                    {
                        if (c > 0) { shown.Append('\t'); formulas.Append('\t'); }
                        string display = "";
                        string formula = "";
                        try
                        {
                            Syncfusion.XlsIO.IRange cell = ws.Range[_copySrcTop + r, _copySrcLeft + c];
                            display = cell.DisplayText ?? "";
                            // A non-formula cell contributes its displayed text to both strings,
                            // so a block without formulas produces two identical strings.
                            formula = cell.HasFormula ? (cell.Formula ?? display) : display;
                        }
                        catch { }
                        shown.Append(display);
                        formulas.Append(formula);
                    }
                }
                return string.Equals(shown.ToString(), clip, StringComparison.Ordinal)
                    || string.Equals(formulas.ToString(), clip, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // ---- undo/redo HISTORY for edits made in the LiveEditGrid spreadsheet --------------------
        // Values are stored as typed content (kind 1 formula, 2 number, 3 text, 4 date, 0 empty)
        // rather than re-parsed, so text codes keep leading zeros.
        private static CellContent ReadCell(IWorksheet ws, int row, int col)
        {
            // Kind 0 with an empty S is returned when the cell matches none of the checks below or
            // access throws.
            CellContent content = new CellContent { Kind = 0, S = "" };
            try
            {
                Syncfusion.XlsIO.IRange cell = ws.Range[row, col];
                // Formula is checked first, so a formula cell is stored as its formula, not its
                // result. Date is tested before number, so a cell that reports a date keeps kind
                // 4.
                if (cell.HasFormula) { content.Kind = 1; content.S = cell.Formula ?? ""; }
                else if (cell.HasDateTime) { content.Kind = 4; content.Dt = cell.DateTime; }
                else if (cell.HasNumber) { content.Kind = 2; content.Num = cell.Number; }
                else if (cell.HasString) { content.Kind = 3; content.S = cell.Text ?? ""; }
            }
            catch { }
            return content;
        }
        private static void WriteCell(IWorksheet ws, int row, int col, CellContent cc)
        {
            try
            {
                Syncfusion.XlsIO.IRange cell = ws.Range[row, col];
                switch (cc.Kind)
                {
                    // Formulas are restored from the A1 text that ReadCell stored.
                    case 1: cell.Formula = cc.S; break;
                    case 2: cell.Number = cc.Num; break;
                    case 3: cell.Text = cc.S; break;
                    case 4: cell.DateTime = cc.Dt; break;
                    // Kind 0, or any unknown kind, clears the cell.
                    default: cell.Value = ""; break;
                }
            }
            catch { }
        }
        private static bool ContentEquals(CellContent a, CellContent b)
        {
            // Different kinds are never equal, so the number 5 and the text "5" count as a change.
            if (a.Kind != b.Kind) return false;
            switch (a.Kind)
            {
                case 2: return a.Num.Equals(b.Num);
                case 4: return a.Dt.Equals(b.Dt);
                // Formula, text and empty contents compare by S ordinally; two empty snapshots
                // both hold "" and are equal.
                default: return string.Equals(a.S, b.S, StringComparison.Ordinal);
            }
        }
        private void CaptureOld(EditBatch b, IWorksheet ws, int row, int col)
        {
            if (b == null || ws == null) return;
            // Only Old is filled here; CommitBatch reads New after the writes are done.
            b.Cells.Add(new CellSnapshot { Ws = ws, Row = row, Col = col, Old = ReadCell(ws, row, col) });
        }
        private EditBatch BeginBatch(IWorksheet ws, int top, int left, int bottom, int right)
        {
            EditBatch b = new EditBatch();
            // Captures the inclusive rectangle row by row; rows 2..3 and columns 3..4 give 4
            // snapshots. This must run before any write to those cells.
            for (int row = top; row <= bottom; row++)
                for (int col = left; col <= right; col++)
                    CaptureOld(b, ws, row, col);
            return b;
        }
        private void CommitBatch(EditBatch b)
        {
            if (b == null || b.Cells.Count == 0) return;
            bool changed = false;
            foreach (CellSnapshot cs in b.Cells)
            {
                // New is read at commit time, so callers must commit after their writes and
                // recalculation.
                cs.New = ReadCell(cs.Ws, cs.Row, cs.Col);
                if (!ContentEquals(cs.Old, cs.New)) changed = true;
            }
            // A batch in which no cell changed adds no undo entry and leaves the redo list intact.
            if (!changed) return;
            _undoList.Add(b);
            // The list is capped at UndoStackLimit by dropping the oldest entry.
            if (_undoList.Count > UndoStackLimit) _undoList.RemoveAt(0);
            // Any new edit makes the redo history invalid, so it is cleared.
            _redoList.Clear();
            UpdateUndoRedoButtons();
        }
        private void ApplyHistoryBatch(EditBatch b, bool restoreOld)
        {
            if (b == null || b.Cells.Count == 0) return;
            // Only the first snapshot's worksheet is recalculated. Every batch built in this file
            // comes from a single worksheet.
            IWorksheet recalcWs = b.Cells[0].Ws;
            // The flag is raised around the writes, as in every programmatic write here, and reset
            // in finally even if a write throws.
            _suppressCellEvents = true;
            try
            {
                foreach (CellSnapshot cs in b.Cells)
                    WriteCell(cs.Ws, cs.Row, cs.Col, restoreOld ? cs.Old : cs.New);
            }
            finally { _suppressCellEvents = false; }
            try { recalcWs?.Calculate(); } catch { }   // one recalc per Ctrl+Z / Ctrl+Shift+Z
            // Dirty state is recomputed after restoring, since cells may now match or differ from
            // their initial values again.
            RecomputeDirtyFull();
            try
            {
                Syncfusion.UI.Xaml.CellGrid.SfCellGrid g = LiveEditGrid?.ActiveGrid;
                g?.InvalidateCells(true);             // re-read worksheet values into visible cells
                g?.InvalidateVisual();                // repaint the whole grid
            }
            catch { }
            // The cached aggregate signature is cleared before the aggregate refresh, as in every
            // edit path here, because values changed while the selection may not have.
            _lastAggSig = null;
            UpdateSelectionAggregate();
        }
        private void LiveEditUndo()
        {
            if (_undoList.Count == 0) return;
            // Last in, first out: the newest batch is undone, and the same batch object then moves
            // to the redo list.
            EditBatch b = _undoList[_undoList.Count - 1];
            _undoList.RemoveAt(_undoList.Count - 1);
            ApplyHistoryBatch(b, restoreOld: true);
            _redoList.Add(b);
            // The redo list uses the same cap as the undo list.
            if (_redoList.Count > UndoStackLimit) _redoList.RemoveAt(0);
            UpdateUndoRedoButtons();
        }
        private void LiveEditRedo()
        {
            if (_redoList.Count == 0) return;
            EditBatch b = _redoList[_redoList.Count - 1];
            _redoList.RemoveAt(_redoList.Count - 1);
            ApplyHistoryBatch(b, restoreOld: false);
            _undoList.Add(b);
            if (_undoList.Count > UndoStackLimit) _undoList.RemoveAt(0);
            UpdateUndoRedoButtons();
        }
        private void ClearLiveEditHistory()
        {
            _undoList.Clear(); _redoList.Clear();
            // A pending batch is dropped along with both lists.
            _pendingEditBatch = null;
            UpdateUndoRedoButtons();
        }
        private void UpdateUndoRedoButtons()
        {
            try
            {
                // Each button is enabled exactly when its list is non-empty.
                if (BtnUndo != null) BtnUndo.IsEnabled = _undoList.Count > 0;
                if (BtnRedo != null) BtnRedo.IsEnabled = _redoList.Count > 0;
            }
            catch { }
        }
        private void BtnUndo_Click(object sender, RoutedEventArgs e) { LiveEditUndo(); }
        private void BtnRedo_Click(object sender, RoutedEventArgs e) { LiveEditRedo(); }
        /// <summary>
        /// Clears editable cells in every selected range as one undo entry. It returns true only if
        /// at least one cell was cleared, which decides whether the Delete key counts as handled.
        /// </summary>
        private bool ClearSelectionAsBatch()
        {
            try
            {
                Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid = LiveEditGrid?.ActiveGrid;
                IWorksheet ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return false;
                LiveGridSheet sheet;
                if (!_xlsToSheet.TryGetValue(ws, out sheet)) return false;
                // Rendered read-only views are never cleared.
                if (sheet.IsReadOnlyView) return false;
                GridRangeInfoList ranges = grid.SelectionController?.SelectedRanges;
                if (ranges == null) return false;
                // Bounds come from the model: 10 rows and 4 parameters allow rows 2..11 and
                // columns 3..6.
                int maxRow = 1 + sheet.Rows.Count;
                int maxCol = 2 + sheet.Columns.Count;
                EditBatch b = new EditBatch();              // NOT stored on _pendingEditBatch
                HashSet<long> seen = new HashSet<long>();
                bool touched = false;
                _suppressCellEvents = true;
                try
                {
                    foreach (GridRangeInfo r in ranges)
                    {
                        // Clamping keeps the header row and both identity columns out, and trims
                        // whole-row or whole-column selections to the data area.
                        int rTop = Math.Max(2, r.Top);
                        int rBot = Math.Min(r.Bottom, maxRow);
                        int cLeft = Math.Max(3, r.Left);
                        int cRight = Math.Min(r.Right, maxCol);
                        for (int row = rTop; row <= rBot; row++)
                            for (int col = cLeft; col <= cRight; col++)
                            {
                                // The key packs a position into one number, e.g. row 12, column 7
                                // gives 1200007. It stays unique while column numbers are below
                                // 100000.
                                long key = (long)row * 100000 + col;
                                if (!seen.Add(key)) continue;          // dedupe overlapping ranges
                                int ci = col - 3;
                                if (ci < 0 || ci >= sheet.Columns.Count) continue;
                                if (sheet.Columns[ci].IsReadOnly) continue;  // read-only stays read-only
                                // The old content is captured before clearing, so undo can restore
                                // it.
                                CaptureOld(b, ws, row, col);
                                try { ws.Range[row, col].Value = ""; touched = true; }   // DELETE the selected value
                                catch { }
                            }
                    }
                }
                finally { _suppressCellEvents = false; }
                // If nothing was cleared, no undo entry is made, and returning false leaves the
                // key to the grid.
                if (!touched) return false;
                try { ws.Calculate(); } catch { }
                CommitBatch(b);                              // its OWN undo entry
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;
                UpdateSelectionAggregate();
                return true;
            }
            catch { return false; }
        }
        // ---------- Fill-drag: identical copy of the source block ----------
        // After the native fill runs, the fill range is overwritten with the source block tiled over it:
        // formulas are copied as R1C1 and leading-zero codes are re-written as text. The whole gesture
        // becomes one undo entry. Always returns true.
        private bool FillCopyCells(Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid,
            GridRangeInfo source, GridRangeInfo fill, Action runNativeFill)
        {
            try
            {
                Syncfusion.XlsIO.IWorksheet ws = grid?.Worksheet;
                int sTop = source.Top, sLeft = source.Left;
                // SR and SC are the source height and width; a single source cell gives 1 and 1.
                int SR = source.Bottom - source.Top + 1;
                int SC = source.Right - source.Left + 1;
                int fTop = fill.Top, fLeft = fill.Left, fBottom = fill.Bottom, fRight = fill.Right;
                // Invalid input runs only the native fill and records no undo entry.
                if (ws == null || SR <= 0 || SC <= 0 || fTop < 1 || fLeft < 1 || fBottom < fTop || fRight < fLeft)
                { runNativeFill.Invoke(); return true; }
                // Old values of the fill range are captured before the native fill changes them.
                EditBatch b = BeginBatch(ws, fTop, fLeft, fBottom, fRight);
                runNativeFill.Invoke();
                bool hasFormula = false;
                _suppressCellEvents = true;
                try
                {
                    for (int r = fTop; r <= fBottom; r++)
                    {
                        for (int c = fLeft; c <= fRight; c++)
                        {
                            // Each fill cell maps to a source cell by modulo. With sTop 4 and SR
                            // 2, row 8 maps to row 4 and row 9 to row 5. The extra + SR keeps
                            // fills above the source non-negative: row 1 gives (-3 % 2 + 2) % 2 =
                            // 1, which is row 5.
                            int sr = sTop + (((r - sTop) % SR) + SR) % SR;
                            int sc = sLeft + (((c - sLeft) % SC) + SC) % SC;
                            try
                            {
                                Syncfusion.XlsIO.IRange s = ws.Range[sr, sc];
                                // Copying R1C1 text keeps relative references relative to each
                                // target cell. Non-formula cells keep whatever the native fill
                                // wrote unless they are leading-zero codes.
                                if (s.HasFormula) { ws.Range[r, c].FormulaR1C1 = s.FormulaR1C1; hasFormula = true; }
                                else
                                {
                                    string txt = s.DisplayText ?? "";
                                    if (IsLeadingZeroCode(txt)) ws.Range[r, c].Text = txt;
                                }
                            }
                            catch { }
                        }
                    }
                }
                finally { _suppressCellEvents = false; }
                // Recalculation runs only when formulas were written.
                if (hasFormula) { try { ws.Calculate(); } catch { } }
                CommitBatch(b);             // only if a value actually differs
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;
                UpdateSelectionAggregate();
                return true;
            }
            catch { try { runNativeFill.Invoke(); } catch { } return true; }
        }
        // Pastes clipboard text over the selection (tiled when the selection is larger). For an
        // intra-grid copy, formulas come from the source cells; with valuesOnly their displayed
        // values are pasted instead. One undo entry per paste.
        private void PasteValuesOnly(bool valuesOnly = false)
        {
            try
            {
                if (!Clipboard.ContainsText()) return;
                string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                if (string.IsNullOrEmpty(text)) return;
                Syncfusion.UI.Xaml.Spreadsheet.SpreadsheetGrid grid = LiveEditGrid?.ActiveGrid;
                IWorksheet ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return;
                LiveGridSheet sheet;
                // The model may be missing; then the header, identity and read-only checks below
                // are skipped.
                _xlsToSheet.TryGetValue(ws, out sheet);
                if (sheet != null && sheet.IsReadOnlyView) return;
                // Without a selection, the paste targets the single cell at row 1, column 1.
                int topRow = 1, leftCol = 1, bottomRow = 1, rightCol = 1;
                try
                {
                    GridRangeInfo rc = grid.SelectionController?.SelectedRanges?.ActiveRange;
                    if (rc != null) { topRow = rc.Top; leftCol = rc.Left; bottomRow = rc.Bottom; rightCol = rc.Right; }
                }
                catch { }
                text = text.TrimEnd('\r', '\n');
                // The text is parsed as tab-separated lines, with \r removed per line. "a\tb\r\nc"
                // gives rows [a, b] and [c], so vRows is 2 and width is 2.
                string[] lines = text.Split('\n');
                string[][] clip = new string[lines.Length][];
                int width = 1;
                for (int r = 0; r < lines.Length; r++)
                {
                    clip[r] = lines[r].TrimEnd('\r').Split('\t');
                    if (clip[r].Length > width) width = clip[r].Length;
                }
                int vRows = clip.Length;
                int selRows = Math.Max(1, bottomRow - topRow + 1);
                int selCols = Math.Max(1, rightCol - leftCol + 1);
                // If the selection exceeds the clipboard block in either dimension, the selection
                // size is used for both. E.g. a 1x1 clipboard over a 3x2 selection fills all 6
                // cells, while a 2x3 clipboard over one cell pastes 2x3 from that cell.
                bool selLarger = selRows > vRows || selCols > width;
                int firstRow = topRow, firstCol = leftCol;
                int rows = selLarger ? selRows : vRows;
                int cols = selLarger ? selCols : width;
                bool intraPaste = IsIntraGridClipboardMatch();
                int sRows = intraPaste ? (_copySrcBottom - _copySrcTop + 1) : 0;
                int sCols = intraPaste ? (_copySrcRight - _copySrcLeft + 1) : 0;
                bool hasFormula = false;
                // Source formulas are read before any write, so a paste that overlaps the source
                // block still repeats the original formulas.
                string[,] srcFormula = intraPaste && sRows > 0 && sCols > 0 ? new string[sRows, sCols] : null;
                string[,] srcText = srcFormula != null ? new string[sRows, sCols] : null;
                if (srcFormula != null)
                    for (int i = 0; i < sRows; i++)
                        for (int j = 0; j < sCols; j++)
                        {
                            try
                            {
                                Syncfusion.XlsIO.IRange f = ws.Range[_copySrcTop + i, _copySrcLeft + j];
                                if (f.HasFormula) { srcFormula[i, j] = f.FormulaR1C1; srcText[i, j] = f.DisplayText ?? ""; }
                            }
                            catch { }
                        }
                // The batch captures the whole target rectangle, including cells the loop later
                // skips; unchanged cells do not affect CommitBatch.
                EditBatch paste = BeginBatch(ws, firstRow, firstCol, firstRow + rows - 1, firstCol + cols - 1);
                _suppressCellEvents = true;
                try
                {
                    for (int r = 0; r < rows; r++)
                    {
                        // Clipboard rows repeat by modulo, and each line repeats its own cells, so
                        // a short line cycles through only its own values.
                        string[] cells = clip[r % vRows];
                        for (int c = 0; c < cols; c++)
                        {
                            int row = firstRow + r;
                            int col = firstCol + c;
                            // Header row, identity columns and read-only columns are left as they are.
                            if (sheet != null && (row < 2 || col < 3
                                || (col - 3 < sheet.Columns.Count && sheet.Columns[col - 3].IsReadOnly))) continue;
                            if (srcFormula != null)   // formulas come from the copied source cells
                            {
                                // The source cell is chosen by the target offset modulo the source
                                // size, the same tiling used for the clipboard text.
                                int sr = r % sRows;
                                int sc = c % sCols;
                                try
                                {
                                    // Source cells without a formula fall through to the clipboard
                                    // text below.
                                    if (srcFormula[sr, sc] != null)
                                    {
                                        if (valuesOnly)
                                            ws.Range[row, col].Value = srcText[sr, sc];   // displayed value only
                                        else { ws.Range[row, col].FormulaR1C1 = srcFormula[sr, sc]; hasFormula = true; }
                                        continue;
                                    }
                                }
                                catch { }
                            }
                            string cell = (cells == null || cells.Length == 0) ? "" : cells[c % cells.Length];
                            try
                            {
                                // Without valuesOnly, text starting with "=" is assigned through
                                // Value so the worksheet parses it as a formula.
                                if (!valuesOnly && cell != null && cell.StartsWith("=")) { ws.Range[row, col].Value = cell; hasFormula = true; }
                                else if (IsLeadingZeroCode(cell)) ws.Range[row, col].Text = cell;
                                else ws.Range[row, col].Value = cell;
                            }
                            catch { }
                        }
                    }
                }
                finally { _suppressCellEvents = false; }
                // A recalculation runs only when formulas were written; the batch is then
                // committed as one undo entry.
                if (hasFormula) { try { ws.Calculate(); } catch { } }
                CommitBatch(paste);
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
            }
            catch { }
        }
    }
}
