/*
 * Reads a workbook into a map from UniqueId to a map of column header to cell text. Every sheet
 * except META is scanned. A sheet takes part only if its first row has a UniqueId header, and each
 * of its other columns except ElementId becomes a parameter. ReadHeader maps header text to column
 * numbers, and SafeGet turns each cell into trimmed text that is never null. All lookups ignore
 * case. A blank path, or any failure while opening or reading, yields null instead of a map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.UI
{
    /// <summary>
    /// ClosedXML-backed reader. Returns
    /// UniqueId → { paramName → valueString } from a workbook, skipping the META sheet.
    /// No UI dependency.
    /// </summary>
    internal sealed class ExcelUidValueReader : IExcelValueReader
    {
        private const string MetaSheet = "META";
        private readonly string _filePath;

        public ExcelUidValueReader(string filePath) { _filePath = filePath; }

        public Dictionary<string, Dictionary<string, string>> ReadValues()
        {
            if (string.IsNullOrWhiteSpace(_filePath)) return null;
            try
            {
                using (var wb = new XLWorkbook(_filePath))
                {
                    // The sheet name comparison ignores case, so "meta" or "Meta" is skipped too.
                    var sheets = wb.Worksheets
                        .Where(w => !string.Equals(w.Name, MetaSheet, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var map = new Dictionary<string, Dictionary<string, string>>(
                        StringComparer.OrdinalIgnoreCase);

                    foreach (var ws in sheets)
                    {
                        var header = ReadHeader(ws);
                        // A sheet without a UniqueId header adds nothing. The lookup ignores case
                        // because ReadHeader's dictionary does.
                        if (!header.ContainsKey("UniqueId")) continue;
                        int uidCol = header["UniqueId"];
                        var paramCols = header
                            .Where(kv =>
                                !string.Equals(kv.Key, "UniqueId",   StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(kv.Key, "ElementId",  StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // The last data row is taken from the UniqueId column alone, so rows below
                        // it that hold values only in other columns are never read.
                        var lastRowCell = ws.Column(uidCol).LastCellUsed();
                        if (lastRowCell == null) continue;
                        int lastRow = lastRowCell.Address.RowNumber;

                        // Row 1 holds the headers, so data starts at row 2.
                        for (int r = 2; r <= lastRow; r++)
                        {
                            string uid = SafeGet(ws.Cell(r, uidCol));
                            if (string.IsNullOrWhiteSpace(uid)) continue;
                            // Because the keys ignore case, uids that differ only in case share
                            // one inner map, even across sheets.
                            if (!map.TryGetValue(uid, out var inner))
                            {
                                inner = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                map[uid] = inner;
                            }
                            foreach (var kv in paramCols)
                            {
                                string val = SafeGet(ws.Cell(r, kv.Value));
                                // The first value wins: when a uid and parameter pair appears
                                // again, on a later row or sheet, the earlier text is kept. An
                                // empty cell still stores "", and that claims the slot.
                                if (!inner.ContainsKey(kv.Key))
                                    inner[kv.Key] = val;
                            }
                        }
                    }
                    return map;
                }
            }
            catch { return null; }
        }

        private static Dictionary<string, int> ReadHeader(IXLWorksheet ws)
        {
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var lastCell = ws.Row(1).LastCellUsed();
            if (lastCell == null) return dict;
            int lastCol = lastCell.Address.ColumnNumber;
            for (int c = 1; c <= lastCol; c++)
            {
                // Only the text before the first line break counts, and it is trimmed, so
                // "Mark\n(Text)" becomes "Mark".
                string h = ws.Cell(1, c).GetString() ?? "";
                int nl = h.IndexOf('\n');
                if (nl >= 0) h = h.Substring(0, nl);
                h = h.Trim();
                // Blank headers are dropped, and a repeated header keeps its leftmost column.
                if (!string.IsNullOrWhiteSpace(h) && !dict.ContainsKey(h))
                    dict.Add(h, c);
            }
            return dict;
        }

        private static string SafeGet(IXLCell cell)
        {
            // Any exception thrown while reading the cell also becomes "".
            try { return cell?.GetString()?.Trim() ?? ""; }
            catch { return ""; }
        }
    }
}
