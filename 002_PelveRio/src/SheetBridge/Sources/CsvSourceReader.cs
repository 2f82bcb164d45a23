/*
 * Parses delimited text files into rows of strings for SheetBridge. DetectFormat chooses the
 * encoding and the delimiter. ReadRows parses the whole text with a quote-aware state machine.
 * ReadMeta and ReadPreview both build on those rows: meta reports one worksheet named after the
 * file, with its row count and widest row. Preview caps the grid, pads short rows and right-aligns
 * cells that parse as invariant numbers. Each call reads the file from disk twice, as bytes and
 * then as text, and both public reads return null on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Reads .csv/.tsv files as a single sheet named after the file. The delimiter and the text
    /// encoding are detected from the file itself (see <see cref="DetectFormat"/>), so the
    /// write-back can rewrite the file in the same shape. Quoted fields (RFC 4180) may hold the
    /// delimiter, doubled quotes and line breaks.
    /// </summary>
    public sealed class CsvSourceReader : ISourceReader
    {
        /// <summary>
        /// Order matters because only a strictly higher count replaces the current pick. On a tie
        /// the earlier candidate wins, so comma beats semicolon.
        /// </summary>
        private static readonly char[] Candidates = { ',', ';', '\t', '|' };

        public SourceType SourceType { get { return SourceType.CSV; } }

        public bool CanRead(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path);
            return ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".tsv", StringComparison.OrdinalIgnoreCase);
        }

        public SourceMeta ReadMeta(string path)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;
            try
            {
                var rows = ReadRows(path);
                string baseName = Path.GetFileNameWithoutExtension(path) ?? "CSV";
                var m = new SourceMeta();
                m.Worksheets.Add(baseName);
                m.WorksheetDetails[baseName] = new WorksheetMeta
                {
                    HasUsedRange    = rows.Count > 0,
                    UsedRowCount    = rows.Count,
                    UsedColumnCount = rows.Count == 0 ? 0 : rows.Max(r => r.Count)
                };
                return m;
            }
            catch { return null; }
        }

        /// <summary>The whole file is the region; worksheet and region arguments are ignored.</summary>
        public PreviewData ReadPreview(string path, string worksheet,
            RegionType region, string regionName,
            int maxRows = 50, int maxCols = 20)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;
            try
            {
                var all = ReadRows(path);
                int fullRows = all.Count;
                int fullCols = fullRows == 0 ? 0 : all.Max(r => r.Count);
                // Math.Max(1, …) means a zero or negative cap still allows one row or column,
                // while Math.Min keeps an empty file at 0. For example, 120 rows with maxRows 50
                // gives 50 rows and WasTruncated true.
                int rows = Math.Min(fullRows, Math.Max(1, maxRows));
                int cols = Math.Min(fullCols, Math.Max(1, maxCols));
                var pd = new PreviewData
                {
                    RowCount        = rows,
                    ColumnCount     = cols,
                    FullRowCount    = fullRows,
                    FullColumnCount = fullCols,
                    WasTruncated    = rows < fullRows || cols < fullCols,
                    Cells           = new List<List<PreviewCell>>(rows)
                };
                for (int r = 0; r < rows; r++)
                {
                    var line = new List<PreviewCell>(cols);
                    for (int c = 0; c < cols; c++)
                    {
                        // Rows shorter than the grid are padded with empty strings.
                        string text = c < all[r].Count ? all[r][c] : string.Empty;
                        // Invariant culture means "1.5" counts as numeric but "1,5" does not; an
                        // empty cell is never numeric.
                        bool numeric = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                        line.Add(new PreviewCell
                        {
                            Text = text,
                            IsNumeric = numeric,
                            HAlign = numeric ? CellHAlign.Right : CellHAlign.General
                        });
                    }
                    pd.Cells.Add(line);
                }
                return pd;
            }
            catch { return null; }
        }

        /// <summary>
        /// Encoding: a BOM decides (UTF-8, UTF-16 LE/BE); without one, bytes that decode as strict
        /// UTF-8 give BOM-less UTF-8, anything else the system ANSI code page. Delimiter: .tsv is
        /// tab; otherwise the candidate (, ; tab |) found most often outside quotes on the first
        /// lines, comma when none appears.
        /// </summary>
        public static void DetectFormat(string path, out char delim, out Encoding enc)
        {
            byte[] bytes = File.ReadAllBytes(path);
            enc = DetectEncoding(bytes);
            if (Path.GetExtension(path).Equals(".tsv", StringComparison.OrdinalIgnoreCase)) { delim = '\t'; return; }

            string text = enc.GetString(bytes);
            // Only the first 20 non-empty lines are sampled for the delimiter.
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Take(20).ToList();
            delim = ',';
            int best = 0;
            foreach (char cand in Candidates)
            {
                int count = 0;
                foreach (var l in lines)
                {
                    bool inQuotes = false;
                    foreach (char ch in l)
                    {
                        // A doubled quote toggles the state twice and leaves it unchanged, so
                        // escaped quotes do not upset the count.
                        if (ch == '"') inQuotes = !inQuotes;
                        else if (ch == cand && !inQuotes) count++;
                    }
                }
                // For example, the line a;b;"c;d" counts 2 semicolons outside quotes and 0 commas,
                // so ';' is chosen. When every count is 0, comma stays.
                if (count > best) { best = count; delim = cand; }
            }
        }

        private static Encoding DetectEncoding(byte[] b)
        {
            // A BOM decides the encoding first. UTF8Encoding(true) keeps emitting a BOM on write,
            // so a rewrite keeps the file's shape.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(true);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
            try
            {
                // With throwOnInvalid true, any invalid byte sequence throws
                // DecoderFallbackException. Pure ASCII passes and is treated as UTF-8.
                new UTF8Encoding(false, true).GetString(b);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Default;
            }
        }

        private static List<List<string>> ReadRows(string path)
        {
            DetectFormat(path, out char delim, out Encoding enc);
            // ReadAllText skips a leading BOM, so the first field does not start with one.
            string text = File.ReadAllText(path, enc);
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Inside quotes, a doubled quote adds one literal quote and a lone quote closes
                // the field. Delimiters and line breaks are kept as text, so "a""b",c gives the
                // fields a"b and c.
                if (inQuotes)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (ch == '"') inQuotes = false;
                    else field.Append(ch);
                }
                else if (ch == '"') inQuotes = true;
                else if (ch == delim) { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF is consumed as one break, and a lone CR or LF also ends the row. A
                    // blank line yields a row with one empty field.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else field.Append(ch);
            }
            // This keeps a last row that has no trailing line break. Both "a,b" and "a,b\n" yield
            // the single row [a, b].
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
            return rows;
        }
    }
}
