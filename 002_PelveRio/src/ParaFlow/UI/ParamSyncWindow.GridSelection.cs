/*
 * Grid-side behaviours of the live-edit spreadsheet: clipboard paste with tiling and formula
 * replay, Excel-style arrow navigation, mapping selected rows to Revit elements for select,
 * isolate and show, a numeric aggregate chip for the selection, bulk math over the selection, and
 * cell-edit handlers that mirror edited text into the model rows. Every handler maps sheet
 * coordinates to the model the same way: data rows start at sheet row 2 (model row = sheet row -
 * 2) and parameter columns at sheet column 3 (model column = sheet column - 3). Code that writes
 * cells itself sets _suppressCellEvents around the writes, so Grid_ValueChanged and the begin-edit
 * and validating handlers return early. A manual edit passes state between events: begin-edit
 * stores the old value in _pendingEditBatch, validating may record an apostrophe code in the _apo
 * fields, and Grid_ValueChanged uses both and clears them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.LiveEdit;
using Newtonsoft.Json;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.UI.Xaml.CellGrid.Helpers;
using Syncfusion.UI.Xaml.Grid.ScrollAxis;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.XlsIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        /// <summary>
        /// Splits clipboard text into rows on newlines and columns on tabs, then writes it at the
        /// active range. If the selection is larger than the clipboard block, the block repeats
        /// across the selection. When the clipboard matches a copy made inside this grid, source
        /// formulas are replayed instead of the pasted text; with valuesOnly their displayed
        /// results are written instead. Any failure is swallowed and the paste stops silently.
        /// </summary>
        private void PasteValuesOnly(bool valuesOnly = false)
        {
            try
            {
                if (!Clipboard.ContainsText()) return;
                string clip = Clipboard.GetText(TextDataFormat.UnicodeText);
                if (string.IsNullOrEmpty(clip)) return;

                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return;
                // sheet stays null when the worksheet has no model mapping, and then the header,
                // identity and read-only checks in the write loop are skipped.
                _xlsToSheet.TryGetValue(ws, out var sheet);
                if (sheet != null && sheet.IsReadOnlyView) return;

                // If the selection can't be read, the paste goes to cell (1,1) as a single-cell
                // target.
                int top = 1, left = 1, bottom = 1, right = 1;
                try
                {
                    var r = grid.SelectionController?.SelectedRanges?.ActiveRange;
                    if (r != null) { top = r.Top; left = r.Left; bottom = r.Bottom; right = r.Right; }
                }
                catch { }

                // Removing the trailing line break keeps a copied block from gaining an empty last
                // row; "1\t2\r\n3\t4\r\n" gives two rows, not three.
                clip = clip.TrimEnd('\r', '\n');
                string[] src = clip.Split('\n');
                string[][] grid2 = new string[src.Length][];
                int maxCols = 1;
                for (int r = 0; r < src.Length; r++)
                {
                    // Each row drops its own '\r', so CRLF and LF clipboards split the same way.
                    grid2[r] = src[r].TrimEnd('\r').Split('\t');
                    // The block width is the widest row. Shorter rows are repeated within the row
                    // by c % cells.Length further down.
                    if (grid2[r].Length > maxCols) maxCols = grid2[r].Length;
                }
                int h = grid2.Length, w = maxCols;
                int selH = Math.Max(1, bottom - top + 1), selW = Math.Max(1, right - left + 1);
                // Tiling starts when the selection exceeds the block in either dimension. Example:
                // clipboard "5" (1×1) into a 3×4 selection gives drawH 3 and drawW 4, so all 12
                // cells get 5. A 2×2 block into a single cell is drawn at its own 2×2 size from
                // the top-left.
                bool tile = selH > h || selW > w;
                int drawH = tile ? selH : h, drawW = tile ? selW : w;

                bool intra = IsIntraGridClipboardMatch();
                // sH and sW are the copied source block's size, read from the _copySrc* bounds.
                // They are zero when the clipboard did not come from this grid.
                int sH = intra ? (_copySrcBottom - _copySrcTop + 1) : 0;
                int sW = intra ? (_copySrcRight - _copySrcLeft + 1) : 0;
                bool anyFormula = false;
                // Source formulas are read before any write, so a paste that overlaps the source
                // block still repeats the original formulas.
                string[,] srcFormula = intra && sH > 0 && sW > 0 ? new string[sH, sW] : null;
                // srcText keeps each source formula's displayed result, which valuesOnly pastes in
                // place of the formula.
                string[,] srcText = srcFormula != null ? new string[sH, sW] : null;
                if (srcFormula != null)
                    for (int i = 0; i < sH; i++)
                        for (int j = 0; j < sW; j++)
                        {
                            try
                            {
                                var f = ws.Range[_copySrcTop + i, _copySrcLeft + j];
                                // Only formula cells are recorded. Other entries stay null, so the
                                // clipboard text is used for those positions.
                                if (f.HasFormula) { srcFormula[i, j] = f.FormulaR1C1; srcText[i, j] = f.DisplayText ?? ""; }
                            }
                            catch { }
                        }

                // The batch is opened over the whole draw rectangle before any cell is written. It
                // is committed only after the writes and any recalculation.
                var batch = BeginBatch(ws, top, left, top + drawH - 1, left + drawW - 1);

                // The flag is reset in finally, so a failing write can't leave cell events
                // switched off.
                _suppressCellEvents = true;
                try
                {
                    for (int r = 0; r < drawH; r++)
                    {
                        // r % h repeats the clipboard rows when tiling; e.g. 2 clipboard rows over
                        // 5 target rows use rows 0,1,0,1,0.
                        var cells = grid2[r % h];
                        for (int c = 0; c < drawW; c++)
                        {
                            // rr and cc are absolute sheet coordinates. The checks below turn cc
                            // into a model column with cc - 3.
                            int rr = top + r, cc = left + c;
                            // Header row, identity columns and read-only columns are left as they are.
                            if (sheet != null && (rr < 2 || cc < 3
                                || (cc - 3 < sheet.Columns.Count && sheet.Columns[cc - 3].IsReadOnly))) continue;
                            if (srcFormula != null)
                            {
                                // The source block wraps the same way as the text: a 2×1 source
                                // pasted into 4 rows uses source rows 0,1,0,1.
                                int sr = r % sH;
                                int sc = c % sW;
                                try
                                {
                                    if (srcFormula[sr, sc] != null)
                                    {
                                        // Writing through FormulaR1C1 keeps references relative,
                                        // so they shift with the destination cell instead of
                                        // pointing back at the source.
                                        if (valuesOnly) ws.Range[rr, cc].Value = srcText[sr, sc] ?? "";
                                        else { ws.Range[rr, cc].FormulaR1C1 = srcFormula[sr, sc]; anyFormula = true; }
                                        // A cell filled from a source formula skips the clipboard
                                        // text below.
                                        continue;
                                    }
                                }
                                catch { }
                            }
                            // A row shorter than the draw width wraps: "a\tb" across 3 columns
                            // writes a, b, a.
                            string v = cells != null && cells.Length > 0 ? cells[c % cells.Length] : "";
                            try
                            {
                                // Text starting with "=" is marked as a formula, so the sheet is
                                // recalculated after the loop. With valuesOnly it falls through to
                                // the plain writes instead.
                                if (!valuesOnly && v != null && v.StartsWith("="))
                                {
                                    ws.Range[rr, cc].Value = v;
                                    anyFormula = true;
                                }
                                else if (IsLeadingZeroCode(v)) ws.Range[rr, cc].Text = v;
                                else ws.Range[rr, cc].Value = v;
                            }
                            catch { }
                        }
                    }
                }
                finally { _suppressCellEvents = false; }
                
                // Recalculation runs only when at least one formula was written.
                if (anyFormula)
                {
                    try { ws.Calculate(); }
                    catch { }
                }

                // The order is commit, recompute dirty state, then repaint, so the grid redraws
                // after the model reflects the paste.
                CommitBatch(batch);
                RecomputeDirtyFull();
                
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// True for text such as "007" or "01A" and false for "0" or "0.5". The paste writes such
        /// values through Text instead of Value, so they stay strings and keep the leading zero.
        /// </summary>
        private static bool IsLeadingZeroCode(string s) => !string.IsNullOrEmpty(s) && s.Length >= 2 && s[0] == '0' && char.IsDigit(s[1]);

        // ───────── EXCEL ARROW NAVIGATION (native, WPF side) ─────────
        // Ctrl+Arrow jumps to the edge of the data region, Shift extends the selection
        // from a stable anchor (_navAnchorR/_navAnchorC) to the moving corner (_navCurR/_navCurC).
        // Model data rows are sheet r-2; columns sheet c-3.
        private void HandleExcelArrowNav(Key key, bool ctrl, bool shift)
        {
            // Implements Excel-style arrow keys. Plain arrows move one cell, Ctrl jumps along data
            // runs, and Shift grows a rectangle from the anchor. The grid's selection is replaced
            // and scrolled into view. Failures are swallowed.
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return;
                if (!_xlsToSheet.TryGetValue(ws, out var sheet) || sheet.Rows.Count == 0) return;
                var sel = grid.SelectionController;
                var cur = sel?.SelectedRanges?.ActiveRange;
                if (sel == null || cur == null) return;

                // Navigation bounds: with 10 model rows and 5 columns, rows run 2..11 and columns
                // 2..7.
                int minR = 2, maxR = 1 + sheet.Rows.Count;
                int minC = 2, maxC = 2 + sheet.Columns.Count;
                if (maxR < minR || maxC < minC) return;

                // Cold state: anchor on the grid's own current cell.
                int gTop = Math.Min(_navAnchorR, _navCurR), gBot = Math.Max(_navAnchorR, _navCurR);
                // The stored anchor and cursor are reused only if their rectangle still equals the
                // grid's active range. A mouse click or other selection change breaks the match
                // and re-seeds both.
                int gLeft = Math.Min(_navAnchorC, _navCurC), gRight = Math.Max(_navAnchorC, _navCurC);
                if (!(_navAnchorR >= minR && _navCurR >= minR
                      && gTop == cur.Top && gBot == cur.Bottom && gLeft == cur.Left && gRight == cur.Right))
                {
                    int curR = cur.Top, curC = cur.Left;
                    try { if (grid.CurrentCell != null) { curR = grid.CurrentCell.RowIndex; curC = grid.CurrentCell.ColumnIndex; } }
                    catch { }
                    // If the grid's current cell lies outside the data area, the active range's
                    // top-left is used instead.
                    _navAnchorR = _navCurR = (curR >= minR && curR <= maxR) ? curR : cur.Top;
                    _navAnchorC = _navCurC = (curC >= minC && curC <= maxC) ? curC : cur.Left;
                }
                // Clamping covers rows or columns that have disappeared since the state was
                // stored.
                int curR2 = ClampI(_navCurR, minR, maxR), curC2 = ClampI(_navCurC, minC, maxC);

                int dr = key == Key.Up ? -1 : key == Key.Down ? 1 : 0;
                int dc = key == Key.Left ? -1 : key == Key.Right ? 1 : 0;
                // Keys other than the four arrows do nothing.
                if (dr == 0 && dc == 0) return;

                int nr = curR2, nc = curC2;
                if (ctrl)
                {
                    // Ctrl scans only along the axis of movement and tests displayed text, so
                    // blank or whitespace-only cells count as empty.
                    if (dr != 0) nr = ExcelEdgeScan(curR2, dr, minR, maxR,
                        r => !string.IsNullOrWhiteSpace(ws.Range[r, curC2].DisplayText));
                    else nc = ExcelEdgeScan(curC2, dc, minC, maxC,
                        c => !string.IsNullOrWhiteSpace(ws.Range[curR2, c].DisplayText));
                }
                else
                {
                    // A plain move at an edge is clamped, so the cursor stays in place.
                    nr = ClampI(curR2 + dr, minR, maxR);
                    nc = ClampI(curC2 + dc, minC, maxC);
                }

                _navCurR = nr; _navCurC = nc;
                // Without Shift, the anchor follows the cursor and the selection collapses to one
                // cell.
                if (!shift) { _navAnchorR = nr; _navAnchorC = nc; }
                int a = ClampI(_navAnchorR, minR, maxR), b = ClampI(_navAnchorC, minC, maxC);
                // With Shift, the rectangle spans anchor and cursor in either direction: anchor
                // (3,4) and cursor (5,2) give Cells(3,2,5,4).
                var newRange = shift
                    ? GridRangeInfo.Cells(Math.Min(a, nr), Math.Min(b, nc), Math.Max(a, nr), Math.Max(b, nc))
                    : GridRangeInfo.Cell(nr, nc);

                // Each step is wrapped on its own, so one failing call doesn't skip the scroll or
                // repaint that follow.
                try { grid.CurrentCell?.MoveCurrentCell(nr, nc); } catch { }
                try { sel.ClearSelection(); } catch { }
                try { sel.AddSelection(newRange); } catch { }
                try { grid.ScrollInView(new RowColumnIndex(nr, nc)); } catch { }
                try { grid.InvalidateSelection(); } catch { }
                try { grid.InvalidateVisual(); } catch { }
            }
            catch { }
        }

        private static int ClampI(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>Excel Ctrl+Arrow target: hop to the edge of a filled run or the start of the next run.</summary>
        private static int ExcelEdgeScan(int start, int dir, int min, int max, Func<int, bool> hasData)
        {
            // Example with filled rows 2..5 and 9, empty 6..8 and 10..12 (min 2, max 12). From 3
            // going down it stops at 5, the end of the run. From 5 it skips 6..8 and lands on 9.
            // From 9 nothing is filled below, so it stops at max 12.
            int next = start + dir;
            // At a boundary, the position stays where it is.
            if (next < min || next > max) return ClampI(start, min, max);
            bool curFilled = hasData(start), nextFilled = hasData(next);
            // Inside a filled run, the scan moves to the run's last filled cell.
            if (curFilled && nextFilled)
            {
                int te = start;
                while (te + dir >= min && te + dir <= max && hasData(te + dir)) te += dir;
                return te;
            }
            // Otherwise it moves to the next filled cell. If none exists, the overshoot is clamped
            // to the boundary.
            int t = next;
            while (t >= min && t <= max && !hasData(t)) t += dir;
            return ClampI(t, min, max);
        }

        // ───────── Revit selection scope from the grid selection ─────────
        // Resolves the selected grid rows to live Revit ElementIds via the row's UniqueId.
        private List<ElementId> GetSelectedRowElementIds()
        {
            // Returns an empty list, never null, when there is no grid, mapping or document, or
            // when anything fails.
            var ids = new List<ElementId>();
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null) return ids;
                if (!_xlsToSheet.TryGetValue(ws, out var sheet)) return ids;
                if (_uiapp?.ActiveUIDocument?.Document == null) return ids;
                var doc = _uiapp.ActiveUIDocument.Document;

                // Data rows occupy sheet rows 2..(1 + Rows.Count); model row index = sheetRow - 2.
                var modelRowIndices = new HashSet<int>();
                // The set holds sheet row numbers, which removes rows shared by overlapping
                // ranges. Header rows below 2 are skipped by the loop start.
                try
                {
                    var selRanges = grid.SelectionController?.SelectedRanges;
                    if (selRanges != null)
                    {
                        foreach (var r in selRanges)
                        {
                            int top = r.Top, bot = r.Bottom;
                            for (int rr = Math.Max(2, top); rr <= bot; rr++)
                                modelRowIndices.Add(rr);
                        }
                    }
                }
                catch { }
                foreach (int sheetRow in modelRowIndices)
                {
                    var gridRow = sheetRow - 2;
                    // Rows past the data, such as a selection reaching into empty grid area, are
                    // ignored.
                    if (gridRow < 0 || gridRow >= sheet.Rows.Count) continue;
                    var mr = sheet.Rows[gridRow];
                    if (string.IsNullOrEmpty(mr.UniqueId)) continue;
                    // Rows are resolved by UniqueId in the active document. Elements that no
                    // longer resolve, or that resolve to an invalid id, are left out.
                    var el = doc.GetElement(mr.UniqueId);
                    if (el?.Id != null && el.Id != ElementId.InvalidElementId) ids.Add(el.Id);
                }
            }
            catch { }
            return ids;
        }

        private void BtnSelectInRevit_Click(object sender, RoutedEventArgs e) => SelectCurrentRowsInRevit();
        private void BtnIsolateInRevit_Click(object sender, RoutedEventArgs e) => IsolateCurrentRowsInActiveView();
        private void BtnShowInRevit_Click(object sender, RoutedEventArgs e) => ShowCurrentRowsInActiveView();

        private void SelectCurrentRowsInRevit()
        {
            // Ids are collected on the window side. The Revit call is stored as a delegate on
            // _apiAction and runs when _apiActionEvent is raised. Assigning the delegate replaces
            // any action that has not run yet.
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = app =>
            {
                var uidoc = app?.ActiveUIDocument;
                if (uidoc == null || ids.Count == 0) return;
                uidoc.Selection.SetElementIds(ids);
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }

        private void IsolateCurrentRowsInActiveView()
        {
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = app =>
            {
                var uidoc = app?.ActiveUIDocument;
                var view = uidoc?.ActiveView;
                if (view == null || ids.Count == 0) return;
                // The temporary isolation is made inside a transaction that is committed right
                // away.
                using (var trans = new Autodesk.Revit.DB.Transaction(uidoc.Document, "Isolate elements from Live Edit"))
                {
                    trans.Start();
                    view.IsolateElementsTemporary(ids);
                    trans.Commit();
                }
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }

        private void ShowCurrentRowsInActiveView()
        {
            var ids = GetSelectedRowElementIds();
            if (ids == null || ids.Count == 0) return;
            _apiAction.Action = app =>
            {
                var uidoc = app?.ActiveUIDocument;
                if (uidoc == null || ids.Count == 0) return;
                // ShowElements brings the listed elements into view in the active document.
                uidoc.ShowElements(ids);
            };
            try { _apiActionEvent?.Raise(); } catch { }
        }

        // ───────── Excel-style selection aggregate in the top info bar ─────────
        // Numeric cells are summed/averaged as the grid range changes; the chip hides
        // for text-only selections and other LiveEdit views.
        private static bool TryParseGridNumber(string s, out double v)
        {
            // Tries three parses in order. Invariant Float handles "1.5" and "-2e3".
            // Current-culture Any handles local decimal and grouping marks. Invariant Any finally
            // accepts "1,234.5" as 1234.5. Blank text is rejected, and surrounding whitespace is
            // trimmed first.
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            if (double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out v)) return true;
            if (double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            return false;
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped, always with a '.' decimal point: 10 →
        /// "10", 2.5 → "2.5", 1/3 → "0.3333".
        /// </summary>
        private static string FmtAgg(double d) => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        private void UpdateSelectionAggregate()
        {
            try
            {
                // The chip is hidden whenever the live-edit data view is not visible or any
                // prerequisite is missing.
                if (LiveEditDataState == null || LiveEditDataState.Visibility != Visibility.Visible)
                {
                    HideSelectionAggregate();
                    return;
                }
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null)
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
                if (ranges == null)
                {
                    HideSelectionAggregate();
                    return;
                }

                // minR and minC are used as upper bounds: the last data row and the last grid
                // column.
                int minR = 1 + sheet.Rows.Count;
                int minC = 2 + sheet.Columns.Count;
                // The signature is the sheet name plus each range's corners. If it is unchanged,
                // the method returns early and leaves the chip as it is; ApplyBulkMath clears
                // _lastAggSig to force a recount.
                var sig = new StringBuilder(ws.Name).Append('|');
                foreach (var r in ranges)
                    sig.Append(r.Top).Append(',').Append(r.Left).Append(',').Append(r.Bottom).Append(',').Append(r.Right).Append(';');
                string key = sig.ToString();
                if (key == _lastAggSig) return;
                _lastAggSig = key;

                long totalCells = 0;
                foreach (var r in ranges)
                {
                    // Each range is clipped to data rows 2..minR and columns 1..minC before
                    // counting.
                    int x1 = Math.Max(2, r.Top), x2 = Math.Min(r.Bottom, minR);
                    int y1 = Math.Max(1, r.Left), y2 = Math.Min(r.Right, minC);
                    if (x2 < x1 || y2 < y1) continue;
                    totalCells += (long)(x2 - x1 + 1) * (y2 - y1 + 1);
                }
                // Above 40,000 cells only the count is shown and no cell is read. For example, 300
                // rows × 150 columns shows "45,000 cells selected".
                if (totalCells > 40000)
                {
                    if (LiveEditSelectionAgg != null) LiveEditSelectionAgg.Text = $"{totalCells:N0} cells selected";
                    if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Visible;
                    return;
                }

                double sum = 0, mn = double.MaxValue, mx = double.MinValue;
                int n = 0;
                // Keys are row × 100000 + column, so a cell covered by two ranges is counted once.
                var seen = new HashSet<long>();
                foreach (var r in ranges)
                {
                    int x1 = Math.Max(2, r.Top), x2 = Math.Min(r.Bottom, minR);
                    int y1 = Math.Max(1, r.Left), y2 = Math.Min(r.Right, minC);
                    for (int x = x1; x <= x2; x++)
                        for (int y = y1; y <= y2; y++)
                        {
                            long k = (long)x * 100000 + y;
                            if (!seen.Add(k)) continue;
                            string disp;
                            // A cell whose text can't be read is skipped rather than stopping the
                            // aggregate.
                            try { disp = ws.Range[x, y].DisplayText ?? ""; }
                            catch { continue; }
                            if (TryParseGridNumber(disp, out double num))
                            {
                                sum += num;
                                n++;
                                if (num < mn) mn = num;
                                if (num > mx) mx = num;
                            }
                        }
                }

                // A selection with no numeric cells hides the chip.
                if (n == 0)
                {
                    HideSelectionAggregate();
                    return;
                }

                // A single number shows as "Value 7". Cells 2 and 4 show "Sum 6 · Avg 3 · Count 2
                // · Min 2 · Max 4".
                string text = n == 1
                    ? $"Value {FmtAgg(sum)}"
                    : $"Sum {FmtAgg(sum)}   ·   Avg {FmtAgg(sum / n)}   ·   Count {n}   ·   Min {FmtAgg(mn)}   ·   Max {FmtAgg(mx)}";
                if (LiveEditSelectionAgg != null) LiveEditSelectionAgg.Text = text;
                if (LiveEditAggChip != null) LiveEditAggChip.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void HideSelectionAggregate()
        {
            // Visibility is set only when it actually changes.
            if (LiveEditAggChip != null && LiveEditAggChip.Visibility != Visibility.Collapsed)
                LiveEditAggChip.Visibility = Visibility.Collapsed;
        }

        // ───────── quick math bar: round / add / subtract / multiply over the selection ─────────
        private void BtnMathRound_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("round");
        private void BtnMathAdd_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("add");
        private void BtnMathSub_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("sub");
        private void BtnMathMul_Click(object sender, RoutedEventArgs e) => ApplyBulkMath("mul");

        /// <summary>
        /// Applies round, add, subtract or multiply to every writable numeric cell in the
        /// selection. The operand box is parsed with the grid's number rules, and each result is
        /// written with its old value captured for the batch. User-facing problems and the final
        /// outcome are reported through toasts.
        /// </summary>
        private void ApplyBulkMath(string op)
        {
            try
            {
                var grid = LiveEditGrid?.ActiveGrid;
                var ws = LiveEditGrid?.ActiveSheet;
                if (grid == null || ws == null)
                {
                    ShowToast("Quick math", "Open a sheet first.");
                    return;
                }
                if (!_xlsToSheet.TryGetValue(ws, out var sheet)) return;
                if (sheet.IsReadOnlyView)
                {
                    ShowToast("Quick math", "This sheet is read-only — nothing to edit.");
                    return;
                }
                // For "round" the operand is the number of decimals. For the other operations it
                // is the value applied.
                if (!TryParseGridNumber(LiveEditMathOperand?.Text ?? "", out double operand))
                {
                    ShowToast("Quick math", "Type a number in the box first.");
                    return;
                }
                var ranges = grid.SelectionController?.SelectedRanges;
                if (ranges == null)
                {
                    ShowToast("Quick math", "Select some cells first.");
                    return;
                }

                int minR = 1 + sheet.Rows.Count;
                int minC = 2 + sheet.Columns.Count;
                // The decimal count is rounded and clamped to 0..8: 2.6 → 3, -1 → 0, 12 → 8.
                // Math.Round rounds to even here, so 2.5 → 2.
                int decimals = op == "round" ? Math.Max(0, Math.Min(8, (int)Math.Round(operand))) : 0;
                int changed = 0, skippedReadOnly = 0;
                var seen = new HashSet<long>();

                // The batch starts empty and is filled cell by cell through CaptureOld, just
                // before each write.
                var batch = new ParamSyncWindow.EditBatch();
                _suppressCellEvents = true;
                try
                {
                    foreach (var r in ranges)
                    {
                        int x1 = Math.Max(2, r.Top), x2 = Math.Min(r.Bottom, minR);
                        // Columns start at 3, so the identity columns are never changed. The
                        // aggregate, by contrast, reads from column 1.
                        int y1 = Math.Max(3, r.Left), y2 = Math.Min(r.Right, minC);
                        for (int x = x1; x <= x2; x++)
                        {
                            for (int y = y1; y <= y2; y++)
                            {
                                // The same row × 100000 + column key stops a cell from being
                                // changed twice when ranges overlap.
                                long k = (long)x * 100000 + y;
                                if (!seen.Add(k)) continue;
                                int colIdx = y - 3;
                                if (colIdx < 0 || colIdx >= sheet.Columns.Count) continue;
                                var col = sheet.Columns[colIdx];
                                // Read-only cells are counted one by one for the summary toast.
                                if (col.IsReadOnly) { skippedReadOnly++; continue; }
                                var cell = ws.Range[x, y];
                                string disp;
                                try { disp = cell.DisplayText ?? ""; }
                                catch { continue; }
                                // Cells without a number in their displayed text are skipped
                                // silently and not counted.
                                if (!TryParseGridNumber(disp, out double cur)) continue;
                                double nv;
                                switch (op)
                                {
                                    // Midpoints round away from zero: 2.5 to 0 decimals gives 3
                                    // and -2.5 gives -3.
                                    case "round": nv = Math.Round(cur, decimals, MidpointRounding.AwayFromZero); break;
                                    case "add": nv = cur + operand; break;
                                    case "sub": nv = cur - operand; break;
                                    case "mul": nv = cur * operand; break;
                                    default: continue;
                                }
                                // The old value is captured before the write, so the batch has the
                                // value as it was before the change.
                                CaptureOld(batch, ws, x, y);
                                // Text-storage columns get a string. Rounding uses fixed decimals,
                                // so 3 to 2 dp becomes "3.00". Other operations allow up to 8
                                // decimals with trailing zeros dropped, so 0.1 + 0.2 becomes
                                // "0.3".
                                bool textStore = col.Descriptor?.IsTextStorage == true;
                                if (textStore)
                                {
                                    string s = op == "round"
                                        ? nv.ToString("F" + decimals.ToString(), System.Globalization.CultureInfo.InvariantCulture)
                                        : nv.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
                                    try { cell.Text = s; changed++; } catch { }
                                }
                                else
                                {
                                    // Other columns get a numeric value through Number.
                                    try { cell.Number = nv; changed++; } catch { }
                                }
                            }
                        }
                    }
                }
                finally { _suppressCellEvents = false; }

                // After the writes, the batch is committed, dirty state recomputed and the grid
                // repainted. The cleared signature then forces the aggregate to recount, even
                // though the selection hasn't changed.
                CommitBatch(batch);
                RecomputeDirtyFull();
                try { grid.InvalidateCells(true); } catch { }
                try { grid.InvalidateVisual(); } catch { }
                _lastAggSig = null;
                UpdateSelectionAggregate();

                if (changed == 0)
                {
                    ShowToast("Quick math", "No writable numeric cells in the selection.");
                    return;
                }
                string what = op == "round" ? $"Rounded to {decimals} dp"
                    : op == "add" ? "Added " + FmtAgg(operand)
                    : op == "sub" ? "Subtracted " + FmtAgg(operand)
                    : "Multiplied by " + FmtAgg(operand);
                string skipped = skippedReadOnly > 0 ? $", {skippedReadOnly} read-only skipped" : "";
                // Example summary: "Added 5 on 3 cells, 1 read-only skipped."
                ShowToast("Quick math", $"{what} on {changed} cell{(changed == 1 ? "" : "s")}{skipped}.");
            }
            catch (Exception ex)
            {
                // Failures outside the per-cell guards are reported with the exception message.
                ShowToast("Quick math", "Failed: " + ex.Message);
            }
        }

        private void Grid_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Returns during programmatic writes (paste, bulk math, the apostrophe rewrite) so
            // those writes don't come back here as user edits.
            if (_suppressCellEvents) return;
            try
            {
                var spreadsheetGrid = sender as SpreadsheetGrid;
                var ws = spreadsheetGrid?.Worksheet;
                if (ws == null || e == null) return;

                if (!_xlsToSheet.TryGetValue(ws, out var sheet)) return;

                int row = e.RowIndex;
                int col = e.ColIndex;

                // Sheet rows 0 and 1 hold no data.
                if (row < 2) return;
                // Sheet (4,5) maps to model row 2 and column 2.
                int modelRow = row - 2;
                int modelCol = col - 3;
                if (modelCol < 0) return; // UniqueId column

                // Edits outside the model's rows or columns aren't mirrored.
                if (modelRow < 0 || modelRow >= sheet.Rows.Count) return;
                if (modelCol >= sheet.Columns.Count) return;

                var column = sheet.Columns[modelCol];
                if (column.IsReadOnly) return;

                // Typed-apostrophe leading-zero code: store the text value in the cell
                // and mirror it into the model.
                if (_apoRow == row && _apoCol == col && _apoWs == ws)
                {
                    string apoStored = _apoText ?? "";
                    _apoRow = -1;
                    _suppressCellEvents = true;
                    try { ws.Range[row, col].Text = apoStored; } catch { }
                    _suppressCellEvents = false;
                    sheet.Rows[modelRow][column.ColumnKey] = apoStored;
                    UpdateLiveEditDirtyCounter();
                    try { spreadsheetGrid.InvalidateCells(true); } catch { }
                    // The old value captured at begin-edit is committed once and then dropped.
                    if (_pendingEditBatch != null) { CommitBatch(_pendingEditBatch); _pendingEditBatch = null; }
                    return;
                }

                // The model receives the cell's displayed text, not its raw value. If reading it
                // fails, the event's value is used.
                string displayVal;
                try { displayVal = ws.Range[row, col].DisplayText ?? ""; }
                catch { displayVal = e.Value ?? ""; }

                sheet.Rows[modelRow][column.ColumnKey] = displayVal;
                UpdateLiveEditDirtyCounter();

                // The batch is committed only after the model has been updated.
                if (_pendingEditBatch != null) { CommitBatch(_pendingEditBatch); _pendingEditBatch = null; }
            }
            catch { }
        }

        // ── APO (APOSTROPHE) CONVERSION CODE STORE ──
        private void Grid_CurrentCellValidating(object sender, CurrentCellValidatingEventArgs e)
        {
            // The marker is cleared first, so a record from an earlier edit can't apply to this
            // one.
            _apoRow = -1;
            if (_suppressCellEvents) return;
            try
            {
                string nv = e?.NewValue?.ToString() ?? "";
                // An apostrophe-prefixed edit is a leading-zero code: remember the
                // cell and the text without the apostrophe.
                if (nv.Length >= 1 && nv[0] == '\'')
                {
                    var sg = sender as SpreadsheetGrid;
                    var vws = sg?.Worksheet;
                    if (vws == null) return;
                    _apoWs = vws;
                    _apoRow = e.RowcolumnIndex.RowIndex;
                    _apoCol = e.RowcolumnIndex.ColumnIndex;
                    // "'007" is stored as "007", keeping the leading zero.
                    _apoText = nv.Substring(1);
                }
            }
            catch { _apoRow = -1; }
        }
        private void Grid_CurrentCellBeginEdit(object sender, CurrentCellBeginEditEventArgs e)
        {
            // No undo record is kept for edits started during programmatic writes.
            if (_suppressCellEvents) { _pendingEditBatch = null; return; }
            try
            {
                var ws = (sender as SpreadsheetGrid)?.Worksheet;
                if (ws == null) { _pendingEditBatch = null; return; }
                int r = e.RowcolumnIndex.RowIndex;
                int c = e.RowcolumnIndex.ColumnIndex;
                // Header rows and identity columns get no undo record.
                if (r < 2 || c < 3) { _pendingEditBatch = null; return; }
                var b = new EditBatch();
                // The old value is captured before editing begins. Grid_ValueChanged commits it
                // once the new value is in the model.
                CaptureOld(b, ws, r, c);
                _pendingEditBatch = b;
            }
            catch { _pendingEditBatch = null; }
        }

        private static string ParamHeaderText(LiveGridColumn col)
        {
            // A column "Width" that is an instance parameter gives "Width\n(Instance)". A null
            // column gives "\n()".
            return col?.DisplayName + "\n(" + ParamHeaderKind(col) + ")";
        }

        private static string ParamHeaderKind(LiveGridColumn col)
        {
            // Read-only is checked first, so a read-only instance column is labelled "Read-only".
            if (col == null) return "";
            if (col.IsReadOnly) return "Read-only";
            if (col.IsInstance) return "Instance";
            return "Type";
        }
    }
}
