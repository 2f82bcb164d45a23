using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Writes an approved edited grid back into the linked file's source
    /// region, cell-by-cell — never a wholesale overwrite, so content and
    /// formatting outside the "to update" range can't be clobbered. Only
    /// cells whose text actually changed (vs. the baseline snapshot taken
    /// at link time) are written.
    ///
    /// Writes Excel (.xlsx / .xlsm) via ClosedXML. CSV writes re-emit the
    /// whole file (the source region is defined as a whole file for CSV
    /// links). Legacy binary .xls is refused — ClosedXML is xlsx-only, and
    /// losing fidelity on an old binary format is a real risk.
    ///
    /// Always takes a .bak copy before writing.
    /// </summary>
    public static class ExcelWriteBackService
    {
        /// <summary>
        /// No thousands separators are allowed, so "1,234" is not read as 1234 in the invariant
        /// culture on the first passes. The culture-specific reading is tried first, and
        /// NumberStyles.Any only as a last resort.
        /// </summary>
        private const NumberStyles UNGROUPED = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
            | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent;

        public sealed class WriteResult
        {
            public bool Success;
            public int CellsWritten;
            public string BackupPath;
            public string Error;
        }

        public static WriteResult WriteBack(BridgeLink link, ContentSnapshotService.ContentGrid baseline,
            List<List<string>> edited)
        {
            var r = new WriteResult();
            if (link == null) { r.Error = "No link."; return r; }
            if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            { r.Error = "Source file not found: " + link.SourcePath; return r; }
            if (edited == null) { r.Error = "Nothing to write."; return r; }

            string ext = (Path.GetExtension(link.SourcePath) ?? "").ToLowerInvariant();
            bool isExcel = ext == ".xlsx" || ext == ".xlsm";
            bool isCsv = ext == ".csv" || ext == ".tsv";
            if (!isExcel && !isCsv)
            {
                r.Error = "Write-back supports Excel and CSV sources only.";
                return r;
            }

            // Backup before touching anything.
            try
            {
                r.BackupPath = BackupPath(link.SourcePath);
                // overwrite: true means only the latest backup survives; each write-back replaces
                // the previous .bak.
                File.Copy(link.SourcePath, r.BackupPath, overwrite: true);
            }
            catch (Exception exBk)
            {
                r.Error = "Could not create a backup (.bak) — aborting write: " + exBk.Message;
                return r;
            }

            try
            {
                r.CellsWritten = isExcel
                    ? WriteExcel(link, baseline, edited)
                    : WriteCsv(link, edited, ext);
                r.Success = true;
            }
            catch (IOException ioEx)
            {
                // IOException is caught first because a sharing violation from FileShare.None or a
                // locked CSV shows up as this type.
                r.Error = "Couldn't write — the file may be open in Excel. Close it and retry.\n\n" + ioEx.Message;
            }
            catch (Exception ex)
            {
                r.Error = "Write failed: " + ex.Message;
            }
            return r;
        }

        // ─────────────────────── Excel (ClosedXML) ───────────────────────

        private static int WriteExcel(BridgeLink link, ContentSnapshotService.ContentGrid baseline,
            List<List<string>> edited)
        {
            int written = 0;
            // FileShare.None: fail rather than write while another process
            // (e.g. Excel) holds the file open.
            using (var fs = new FileStream(link.SourcePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var wb = new ClosedXML.Excel.XLWorkbook(fs))
            {
                var ws = ResolveWorksheet(wb, link.WorksheetName);
                if (ws == null) throw new Exception("Worksheet not found: " + link.WorksheetName);

                // The region's own top-left cell is grid (0,0); without a
                // resolved range the grid starts at A1.
                var area = ResolveRange(wb, ws, link.Region, link.RegionName);
                // With no resolved range, for example an empty sheet where RangeUsed is null, the
                // grid is anchored at A1.
                int baseRow = area?.FirstRow().RowNumber()    ?? 1;
                int baseCol = area?.FirstColumn().ColumnNumber() ?? 1;

                for (int r = 0; r < edited.Count; r++)
                {
                    var row = edited[r];
                    for (int c = 0; c < row.Count; c++)
                    {
                        // Per-cell diff, not a rewrite: the editor grid may
                        // have grown past the original source region (added
                        // rows/cols with no counterpart in baseline) —
                        // BaselineCell just returns null there, which always
                        // counts as changed (written).
                        string now  = row[c] ?? string.Empty;
                        string was  = BaselineCell(baseline, r, c);
                        // Ordinal comparison means any change in case or whitespace counts as an
                        // edit and is written.
                        if (string.Equals(now, was, StringComparison.Ordinal)) continue;
                        var cell = ws.Cell(baseRow + r, baseCol + c);
                        SetCellValueSmart(cell, now);
                        written++;
                    }
                }

                // Saving only when something changed leaves the file untouched when nothing was
                // edited. The .bak is still made beforehand.
                if (written > 0) wb.Save();
            }
            return written;
        }

        private static void SetCellValueSmart(ClosedXML.Excel.IXLCell cell, string text)
        {
            // Empty text clears the cell's value rather than writing a zero or an empty-string
            // number.
            if (string.IsNullOrEmpty(text)) { cell.Value = string.Empty; return; }
            // Numeric-looking text becomes a number; e.g. "12,5" fails in the invariant culture
            // and parses as 12.5 in a comma-decimal culture.
            if (TryParseCellNumber(text, out double num)) { cell.Value = num; return; }
            cell.Value = text;
        }

        // Two-culture fallback — text typed into a grid cell can be "12.5"
        // or "12,5" depending on the user's Excel/Windows locale, and both
        // must round-trip back to an xlsx numeric cell rather than a string one.
        private static bool TryParseCellNumber(string text, out double num)
        {
            var inv = CultureInfo.InvariantCulture;
            var cur = CultureInfo.CurrentCulture;
            return double.TryParse(text, UNGROUPED, inv, out num)
                || double.TryParse(text, UNGROUPED, cur, out num)
                || double.TryParse(text, NumberStyles.Any, inv, out num)
                || double.TryParse(text, NumberStyles.Any, cur, out num);
        }

        // ─────────────────────────── CSV ───────────────────────────

        private static int WriteCsv(BridgeLink link, List<List<string>> edited, string ext)
        {
            char delim; Encoding enc;
            // The detected delimiter and encoding are reused so the rewritten file matches the
            // original. If detection throws, TSV falls back to tab, anything else to comma, with
            // BOM-less UTF-8.
            try { CsvSourceReader.DetectFormat(link.SourcePath, out delim, out enc); }
            catch { delim = ext == ".tsv" ? '\t' : ','; enc = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false); }

            var sb = new System.Text.StringBuilder();
            int written = 0;
            foreach (var row in edited)
            {
                for (int c = 0; c < row.Count; c++)
                {
                    if (c > 0) sb.Append(delim);
                    sb.Append(CsvEscape(row[c] ?? string.Empty, delim));
                    // Every emitted cell is counted, not just changed ones, because CSV is
                    // rewritten in full.
                    written++;
                }
                sb.Append("\r\n");
            }
            File.WriteAllText(link.SourcePath, sb.ToString(), enc);
            return written;
        }

        private static string CsvEscape(string s, char delim)
        {
            // Fields holding the delimiter, a quote or a line break are quoted, with inner quotes
            // doubled; e.g. a"b becomes "a""b".
            if (s.IndexOf(delim) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ─────────────────────────── helpers ───────────────────────────

        private static string BaselineCell(ContentSnapshotService.ContentGrid g, int r, int c)
        {
            if (g?.Cells == null) return null;
            if (r < 0 || r >= g.Cells.Count) return null;
            var row = g.Cells[r];
            if (c < 0 || c >= row.Count) return null;
            return row[c];
        }

        private static string BackupPath(string sourcePath) => sourcePath + ".sheetbridge.bak";

        private static ClosedXML.Excel.IXLWorksheet ResolveWorksheet(ClosedXML.Excel.XLWorkbook wb, string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var ws = System.Linq.Enumerable.FirstOrDefault(wb.Worksheets, w =>
                    string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                return ws;
            }
            return System.Linq.Enumerable.FirstOrDefault(wb.Worksheets);
        }

        private static ClosedXML.Excel.IXLRange ResolveRange(ClosedXML.Excel.XLWorkbook wb, ClosedXML.Excel.IXLWorksheet ws,
            RegionType region, string regionName)
        {
            try
            {
                switch (region)
                {
                    case RegionType.PrintArea:
                        var areas = ws.PageSetup?.PrintAreas;
                        var pa = areas != null ? System.Linq.Enumerable.FirstOrDefault(areas) : null;
                        // Only the first print area is used. With none set, the used range is
                        // used, and that may be null on an empty sheet.
                        return pa ?? ws.RangeUsed();
                    case RegionType.NamedRange:
                        {
                            if (string.IsNullOrEmpty(regionName)) return ws.RangeUsed();
                            var nm = System.Linq.Enumerable.FirstOrDefault(ws.NamedRanges,
                                n => string.Equals(n.Name, regionName, StringComparison.OrdinalIgnoreCase))
                                     ?? System.Linq.Enumerable.FirstOrDefault(wb.NamedRanges,
                                n => string.Equals(n.Name, regionName, StringComparison.OrdinalIgnoreCase));
                            var rng = nm?.Ranges != null ? System.Linq.Enumerable.FirstOrDefault(nm.Ranges) : null;
                            return rng ?? ws.RangeUsed();
                        }
                    case RegionType.UsedRange:
                    default:
                        return ws.RangeUsed();
                }
            }
            catch { return ws.RangeUsed(); }
        }
    }
}
