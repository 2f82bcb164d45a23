/*
 * Turns an .xlsx workbook into one markdown string. Convert opens the zip and loads workbook-wide
 * lookups first: the shared string table, the set of date-formatted style indexes, the 1904 date
 * flag and the visible sheet list. It then renders each sheet in tab order. ReadSheetRows turns
 * each visible row into a dense list of strings through ColumnFromRef and DecodeCell, and
 * AppendMarkdownTable writes them with the first row as header. The 1904 flag sits in a
 * thread-static field that Convert must set before any cell is decoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Reader for .xlsx that walks the OPC package (zip of XML parts) with
    /// System.Xml.Linq + System.IO.Compression and renders each visible sheet
    /// as a markdown table.
    ///
    /// Extracts cached values, not formulas: the computed value is what anyone
    /// was looking at.
    /// </summary>
    internal static class ExcelToMarkdown
    {
        /// <summary>
        /// Counts rendered rows, including kept blank rows; hidden rows never count toward it.
        /// </summary>
        public const int MaxRowsPerSheet = 500;
        /// <summary>
        /// Checked only before each sheet starts, so a single large sheet can carry the output well
        /// past this figure.
        /// </summary>
        public const int MaxTotalChars = 200000;

        // Widest sheet the spreadsheet format allows (column XFD).
        const int MaxColumns = 16384;

        /// <summary>
        /// Element names in workbook, sheet, styles and shared-string parts live in this namespace,
        /// so every Descendants lookup must combine it with the local name.
        /// </summary>
        static readonly XNamespace NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        // Set per workbook in Convert: true when the workbook counts serials from 1904.
        [ThreadStatic] static bool _date1904;

        // Built-in numFmtIds treated as dates without needing a custom
        // format code in styles.xml.
        static readonly HashSet<int> BuiltInDateIds = new HashSet<int>
        {
            14, 15, 16, 17, 18, 19, 20, 21, 22,
            27, 28, 29, 30, 31, 32, 33, 34, 35, 36,
            45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58
        };

        /// <summary>
        /// Throws for a blank path or a missing file; errors from opening the zip or parsing a
        /// part's XML are not caught here and reach the caller.
        /// </summary>
        public static string Convert(string xlsxPath)
        {
            if (string.IsNullOrWhiteSpace(xlsxPath)) throw new ArgumentException("xlsxPath required.", nameof(xlsxPath));
            if (!File.Exists(xlsxPath)) throw new FileNotFoundException("Excel file not found.", xlsxPath);

            using (FileStream fs = File.OpenRead(xlsxPath))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                List<string> sharedStrings = ReadSharedStrings(zip);
                HashSet<int> dateStyleIdx = ReadDateStyleIndexes(zip);
                // Must be assigned before the sheet loop because DecodeCell reads it; being
                // thread-static, conversions on other threads keep their own value.
                _date1904 = ReadDate1904(zip);
                List<SheetInfo> sheets = ReadSheetList(zip);

                // The list is empty when workbook.xml or its rels part is absent, or when every
                // sheet is hidden or has no resolvable relationship.
                if (sheets.Count == 0)
                    return "# " + Path.GetFileName(xlsxPath) + Environment.NewLine + Environment.NewLine +
                           "_(workbook has no sheets)_" + Environment.NewLine;

                StringBuilder sb = new StringBuilder();
                sb.Append("# ").AppendLine(Path.GetFileName(xlsxPath));
                sb.AppendLine();

                foreach (SheetInfo sheet in sheets)
                {
                    // Length is tested before each sheet, not during it, so truncation only ever
                    // happens at a sheet boundary.
                    if (sb.Length > MaxTotalChars)
                    {
                        sb.AppendLine("_(output truncated — total character cap reached)_");
                        break;
                    }
                    // Relationship targets are relative to xl/ unless they start with '/', which
                    // means the package root: "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet2.xml" becomes
                    // "xl/worksheets/sheet2.xml".
                    string partPath = sheet.Target.StartsWith("/", StringComparison.Ordinal)
                        ? sheet.Target.TrimStart('/')
                        : "xl/" + sheet.Target;
                    ZipArchiveEntry sheetEntry = zip.GetEntry(partPath);
                    // A sheet whose part is not in the zip is skipped with no heading at all.
                    if (sheetEntry == null) continue;

                    sb.Append("## Sheet: ").AppendLine(sheet.Name);
                    sb.AppendLine();

                    List<List<string>> rows = ReadSheetRows(sheetEntry, sharedStrings, dateStyleIdx);
                    // Empty here means no rows survived, for example a sheet whose rows are all
                    // hidden or all blank.
                    if (rows.Count == 0)
                    {
                        sb.AppendLine("_(empty)_");
                        sb.AppendLine();
                        continue;
                    }
                    AppendMarkdownTable(sb, rows);
                    sb.AppendLine();
                }

                return sb.ToString();
            }
        }

        struct SheetInfo
        {
            public string Name;
            public string Target;
        }

        static bool ReadDate1904(ZipArchive zip)
        {
            ZipArchiveEntry wb = zip.GetEntry("xl/workbook.xml");
            if (wb == null) return false;
            using (Stream ws = wb.Open())
            {
                XElement pr = XDocument.Load(ws).Descendants(NsMain + "workbookPr").FirstOrDefault();
                // An absent workbookPr or attribute casts to null, which yields false and the 1900
                // base.
                string v = (string)pr?.Attribute("date1904");
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        // --- workbook.xml + its rels: sheet list in tab order -----------------

        static List<SheetInfo> ReadSheetList(ZipArchive zip)
        {
            var result = new List<SheetInfo>();
            ZipArchiveEntry wb = zip.GetEntry("xl/workbook.xml");
            ZipArchiveEntry rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (wb == null || rels == null) return result;

            // Maps each relationship id to its target path so sheet elements, which carry only an
            // id, can be resolved to a zip entry.
            var idToTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream rs = rels.Open())
            {
                XDocument rdoc = XDocument.Load(rs);
                foreach (XElement r in rdoc.Descendants(NsPkgRel + "Relationship"))
                {
                    string id = (string)r.Attribute("Id");
                    string target = (string)r.Attribute("Target");
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(target))
                        idToTarget[id] = target;
                }
            }

            using (Stream ws = wb.Open())
            {
                XDocument wdoc = XDocument.Load(ws);
                // Descendants returns elements in document order, which is the tab order the
                // sheets are rendered in.
                foreach (XElement s in wdoc.Descendants(NsMain + "sheet"))
                {
                    string name = (string)s.Attribute("name");
                    string rid = (string)s.Attribute(NsRel + "id");
                    if (string.IsNullOrEmpty(rid)) continue;
                    string target;
                    if (!idToTarget.TryGetValue(rid, out target)) continue;

                    // Hidden and very hidden sheets are left out of the list entirely, so they get
                    // no heading.
                    string state = (string)s.Attribute("state");
                    if (string.Equals(state, "hidden", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(state, "veryHidden", StringComparison.OrdinalIgnoreCase)) continue;

                    // A sheet without a name attribute is headed "Sheet".
                    result.Add(new SheetInfo { Name = name ?? "Sheet", Target = target });
                }
            }
            return result;
        }

        // --- sharedStrings.xml: index -> string -------------------------------

        static List<string> ReadSharedStrings(ZipArchive zip)
        {
            var result = new List<string>();
            ZipArchiveEntry e = zip.GetEntry("xl/sharedStrings.xml");
            if (e == null) return result;

            using (Stream s = e.Open())
            {
                XDocument doc = XDocument.Load(s);
                // Each <si> is added in document order, so a list position equals the index that
                // "s"-typed cells store in their <v>.
                foreach (XElement si in doc.Descendants(NsMain + "si"))
                {
                    // Rich text is several <t> runs under one <si>; concatenating
                    // the runs keeps their order.
                    StringBuilder sb = new StringBuilder();
                    foreach (XElement t in si.Descendants(NsMain + "t"))
                    {
                        // Phonetic guide runs (<rPh>) are readings, not cell text.
                        if (t.Parent != null && t.Parent.Name == NsMain + "rPh") continue;
                        sb.Append(t.Value);
                    }
                    result.Add(sb.ToString());
                }
            }
            return result;
        }

        // --- styles.xml: are a cell's raw numbers days-since-1900? ------------

        static HashSet<int> ReadDateStyleIndexes(ZipArchive zip)
        {
            var result = new HashSet<int>();
            ZipArchiveEntry e = zip.GetEntry("xl/styles.xml");
            if (e == null) return result;

            using (Stream s = e.Open())
            {
                XDocument doc = XDocument.Load(s);

                // Custom formats land in numFmts, so custom date formats are
                // detected from their format code.
                var dateNumFmtIds = new HashSet<int>(BuiltInDateIds);
                // Custom format ids are added to the built-in date ids only when their format code
                // passes LooksLikeDateFormat.
                foreach (XElement numFmt in doc.Descendants(NsMain + "numFmt"))
                {
                    int id;
                    if (!int.TryParse((string)numFmt.Attribute("numFmtId"), out id)) continue;
                    string code = (string)numFmt.Attribute("formatCode") ?? "";
                    if (LooksLikeDateFormat(code)) dateNumFmtIds.Add(id);
                }

                // A cell's s attribute is a position in cellXfs, so every xf advances the counter,
                // even one with an unparsable numFmtId; for example, a third xf with numFmtId 14
                // puts index 2 in the result.
                int xfIndex = 0;
                XElement cellXfs = doc.Descendants(NsMain + "cellXfs").FirstOrDefault();
                if (cellXfs != null)
                {
                    foreach (XElement xf in cellXfs.Elements(NsMain + "xf"))
                    {
                        int numFmtId;
                        if (int.TryParse((string)xf.Attribute("numFmtId"), out numFmtId) &&
                            dateNumFmtIds.Contains(numFmtId))
                            result.Add(xfIndex);
                        xfIndex++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Example: "[$-409]d-mmm-yy" loses "[$-409]", leaving "d-mmm-yy", which hits 'd' and
        /// returns true; "0.00" has no y, d or h and returns false. 'm' alone is not tested.
        /// </summary>
        static bool LooksLikeDateFormat(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Strip bracketed blocks — [Red], [$-409], [h]mm:ss — so a currency
            // symbol or a colour name can't fake a y/d/h hit below.
            string s = code;
            int start = s.IndexOf('[');
            while (start >= 0)
            {
                int end = s.IndexOf(']', start);
                // An unmatched '[' stops the stripping, and the rest of the code is scanned as it
                // stands.
                if (end < 0) break;
                s = s.Remove(start, end - start + 1);
                start = s.IndexOf('[');
            }
            // Lowercasing lets "YYYY" or "DD" match the lowercase test below.
            s = s.ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == 'y' || c == 'd' || c == 'h') return true;
            }
            return false;
        }

        // --- one sheet: rows of fixed-width string cells ----------------------

        static List<List<string>> ReadSheetRows(ZipArchiveEntry sheetEntry, List<string> sharedStrings, HashSet<int> dateStyleIdx)
        {
            var rows = new List<List<string>>();
            using (Stream s = sheetEntry.Open())
            {
                XDocument doc = XDocument.Load(s);

                // <cols> hiding drops whole columns; per-row hidden="1" drops
                // single rows. Both are skipped rather than rendered.
                var hiddenCols = new HashSet<int>();
                XElement colsEl = doc.Descendants(NsMain + "cols").FirstOrDefault();
                if (colsEl != null)
                {
                    foreach (XElement col in colsEl.Elements(NsMain + "col"))
                    {
                        if (!string.Equals((string)col.Attribute("hidden"), "1", StringComparison.Ordinal)) continue;
                        int min, max;
                        // A failed parse leaves 0, and the clamp to 1..MaxColumns bounds the loop;
                        // min="3" max="5" hides columns C, D and E.
                        int.TryParse((string)col.Attribute("min"), out min);
                        int.TryParse((string)col.Attribute("max"), out max);
                        int first = Math.Max(min, 1);
                        int last = Math.Min(max, MaxColumns);
                        for (int i = first; i <= last; i++) hiddenCols.Add(i);
                    }
                }

                int rendered = 0;
                int truncatedRows = 0;
                bool seenTruncationMarker = false;

                foreach (XElement row in doc.Descendants(NsMain + "row"))
                {
                    // Hidden rows are dropped before the cap check, so they neither render nor
                    // count as omitted.
                    if (string.Equals((string)row.Attribute("hidden"), "1", StringComparison.Ordinal)) continue;

                    // Rows past the cap are still visited, but only to count them for the marker
                    // row.
                    if (rendered >= MaxRowsPerSheet)
                    {
                        truncatedRows++;
                        seenTruncationMarker = true;
                        continue;
                    }

                    // Keyed by 1-based column so gaps can be filled later; if two cells share a
                    // reference, the later one wins.
                    var cells = new Dictionary<int, string>();
                    foreach (XElement c in row.Elements(NsMain + "c"))
                    {
                        string r = (string)c.Attribute("r");
                        int colIndex = ColumnFromRef(r);
                        // A cell with no reference, or one ColumnFromRef rejects, returns 0 and is
                        // dropped.
                        if (colIndex <= 0 || hiddenCols.Contains(colIndex)) continue;
                        cells[colIndex] = DecodeCell(c, sharedStrings, dateStyleIdx);
                    }

                    // A visible row whose cells are all missing, unresolvable or hidden still
                    // counts toward the cap.
                    if (cells.Count == 0)
                    {
                        // A row without readable cells is kept as a blank row.
                        rendered++;
                        rows.Add(new List<string>());
                        continue;
                    }

                    int maxCols = 0;
                    foreach (int k in cells.Keys) if (k > maxCols) maxCols = k;

                    // Fills gaps with empty strings: cells only in A and D become ["a", "", "",
                    // "d"].
                    var flat = new List<string>(maxCols);
                    for (int i = 1; i <= maxCols; i++)
                    {
                        string v;
                        flat.Add(cells.TryGetValue(i, out v) ? v : "");
                    }

                    rows.Add(flat);
                    rendered++;
                }

                // Pad every row to the widest column seen anywhere in the sheet —
                // a short header row above a full data block would otherwise
                // render ragged and push every later column out of alignment.
                int overallCols = 0;
                // The widest row sets the width used by the padding below and by the marker row.
                foreach (var rowCells in rows) if (rowCells.Count > overallCols) overallCols = rowCells.Count;
                foreach (var rowCells in rows)
                    while (rowCells.Count < overallCols) rowCells.Add("");

                // Drop trailing rows that are entirely blank.
                while (rows.Count > 0 && rows[rows.Count - 1].All(string.IsNullOrEmpty))
                    rows.RemoveAt(rows.Count - 1);

                // The marker is appended after trailing blanks are trimmed, so it is always the
                // last row; only its first cell carries text.
                if (seenTruncationMarker && truncatedRows > 0)
                {
                    var marker = new List<string>();
                    for (int i = 0; i < overallCols; i++)
                        marker.Add(i == 0 ? "... (" + truncatedRows + " more rows omitted, cap " + MaxRowsPerSheet + ")" : "");
                    rows.Add(marker);
                }
            }
            return rows;
        }

        // --- one <c> ----------------------------------------------------------

        static string DecodeCell(XElement cellEl, List<string> sharedStrings, HashSet<int> dateStyleIdx)
        {
            // t selects how <v> is read, s is the style index checked for date formats, and v is
            // the cached value, which may be absent.
            string t = (string)cellEl.Attribute("t");
            string sAttr = (string)cellEl.Attribute("s");
            string v = cellEl.Element(NsMain + "v")?.Value;

            switch (t)
            {
                case "s":
                {
                    int idx;
                    // A non-integer index is returned as its raw text, while an index outside the
                    // shared string table yields an empty string.
                    if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx))
                        return v ?? "";
                    if (idx < 0 || idx >= sharedStrings.Count) return "";
                    return sharedStrings[idx];
                }
                case "inlineStr":
                {
                    StringBuilder sb = new StringBuilder();
                    // Inline strings gather every <t> under the cell in document order.
                    foreach (XElement tEl in cellEl.Descendants(NsMain + "t")) sb.Append(tEl.Value);
                    return sb.ToString();
                }
                case "str":      return v ?? "";
                // Only "1" maps to TRUE; any other value, including a missing one, gives FALSE.
                case "b":        return v == "1" ? "TRUE" : "FALSE";
                case "e":        return v ?? "#ERR";
                case "n":
                case "":
                case null:
                {
                    // Cells with no type, or type "n", are numbers; an empty value renders as an
                    // empty cell, and unparsable text is returned unchanged.
                    if (string.IsNullOrEmpty(v)) return "";
                    double d;
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        return v;

                    int styleIdx;
                    // Dates are formatted only when the cell's style index is in the set
                    // ReadDateStyleIndexes built.
                    if (int.TryParse(sAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out styleIdx) &&
                        dateStyleIdx.Contains(styleIdx))
                    {
                        try
                        {
                            // The serial is an OLE date count. Serial 45000 gives 2023-03-15, and
                            // 45000.5 adds 12:00:00.
                            // A 1904-based workbook is shifted by 1462 days onto the OLE base.
                            DateTime dt = DateTime.FromOADate(_date1904 ? d + 1462 : d);
                            // Values below one day are times; whole day counts
                            // are dates.
                            if (d < 1.0) return dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                            // A 1e-9 tolerance decides whole days: 45000 prints as a date only,
                            // while 45000.5 prints with a time. The below-one test uses the
                            // unshifted serial.
                            if (Math.Abs(d - Math.Floor(d)) < 1e-9)
                                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            // Out-of-range serials: fall through to the raw number.
                        }
                    }
                    // G15 keeps at most 15 significant digits, so a stored 0.30000000000000004
                    // renders as 0.3.
                    return d.ToString("G15", CultureInfo.InvariantCulture);
                }
                default: return v ?? "";
            }
        }

        /// <summary>
        /// Reads the leading letters as a bijective base-26 number and stops at the first
        /// non-letter: "AB12" gives 1, then 1*26+2 = 28.
        /// </summary>
        static int ColumnFromRef(string cellRef)
        {
            if (string.IsNullOrEmpty(cellRef)) return 0;
            int col = 0, i = 0;
            while (i < cellRef.Length)
            {
                char c = cellRef[i];
                if (c >= 'A' && c <= 'Z') { col = col * 26 + (c - 'A' + 1); i++; }
                else if (c >= 'a' && c <= 'z') { col = col * 26 + (c - 'a' + 1); i++; }
                else break;
                // Checked after each letter so long letter runs cannot overflow; "XFE1" reaches
                // 16385 and returns 0.
                if (col > MaxColumns) return 0;
            }
            return col;
        }

        /// <summary>
        /// The width is recomputed here, so rows shorter than the widest are padded by AppendRow.
        /// </summary>
        static void AppendMarkdownTable(StringBuilder sb, List<List<string>> rows)
        {
            if (rows.Count == 0) return;
            int cols = 0;
            foreach (var r in rows) if (r.Count > cols) cols = r.Count;
            // Rows that all have zero cells print as empty instead of a table with no columns.
            if (cols == 0) { sb.AppendLine("_(empty)_"); return; }

            // First row is the header.
            AppendRow(sb, rows[0], cols);
            sb.Append('|');
            // Markdown needs this separator line, with one "---|" per column, to treat the first
            // row as a header.
            for (int i = 0; i < cols; i++) sb.Append("---|");
            sb.AppendLine();
            for (int r = 1; r < rows.Count; r++) AppendRow(sb, rows[r], cols);
        }

        /// <summary>
        /// Cells past the end of a short row are written as empty, so every line has the same
        /// number of pipes.
        /// </summary>
        static void AppendRow(StringBuilder sb, List<string> row, int cols)
        {
            sb.Append('|');
            for (int c = 0; c < cols; c++)
            {
                string v = c < row.Count ? row[c] : "";
                sb.Append(' ').Append(EscapeForMdCell(v)).Append(" |");
            }
            sb.AppendLine();
        }

        static string EscapeForMdCell(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Pipes are escaped so they do not split the cell, and line breaks become spaces
            // because a table row must stay on one line; "\r\n" is replaced first so it becomes
            // one space, not two.
            return value.Replace("|", "\\|").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        }
    }
}
