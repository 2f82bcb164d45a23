/*
 * Converts lists of FormworkHistoryEntry to hand-built JSON text and back, without a JSON library.
 * SerializeExport writes a header (tool, format version, export time, exporter, record count) and
 * then a "records" array. Each element of that array comes from SerializeEntry, which uses Q for
 * escaped strings and N for round-trip numbers. DeserializeImport finds the records array, cuts
 * out each top-level object by counting braces, and hands it to ParseEntry. ParseEntry reads each
 * field by searching for its key, and falls back to a default when the key is missing or its value
 * cannot be parsed. The two file helpers wrap these calls and use UTF-8 without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// JSON export/import for formwork history entries.
    /// </summary>
    public static class FormworkHistoryJsonIO
    {
        /// <summary>
        /// These header values go into every export, but DeserializeImport never reads them back;
        /// it only looks at "records".
        /// </summary>
        private const string ExportToolName = "VELMETIX Tools - Formwork";
        private const string ExportFormatVersion = "1.0";

        /// <summary>
        /// A null list produces recordCount 0 and an empty records array, and a null exportedBy is
        /// written as an empty string.
        /// </summary>
        public static string SerializeExport(IList<FormworkHistoryEntry> entries, string exportedBy)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"tool\": ").Append(Q(ExportToolName)).Append(",\n");
            sb.Append("  \"formatVersion\": ").Append(Q(ExportFormatVersion)).Append(",\n");
            // Uses the current UTC time, so two calls with the same entries give different text.
            sb.Append("  \"exportedAt\": ").Append(Q(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"))).Append(",\n");
            sb.Append("  \"exportedBy\": ").Append(Q(exportedBy ?? "")).Append(",\n");
            sb.Append("  \"recordCount\": ").Append(entries != null ? entries.Count : 0).Append(",\n");
            sb.Append("  \"records\": [\n");

            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    sb.Append(SerializeEntry(entries[i], "    "));
                    // Writes a comma only between elements, because JSON does not allow a trailing
                    // comma. With three entries, commas follow entries 0 and 1 only.
                    if (i < entries.Count - 1) sb.Append(",");
                    sb.Append("\n");
                }
            }

            sb.Append("  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        public static void WriteExportToFile(string filePath, IList<FormworkHistoryEntry> entries, string exportedBy)
        {
            string json = SerializeExport(entries, exportedBy);
            // Replaces any existing file. UTF8Encoding(false) keeps a byte order mark out of the
            // output.
            File.WriteAllText(filePath, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// The entry and its CategoryTotalsSqFt must be non-null, or the property access or the
        /// foreach throws. The result has no trailing newline or comma; SerializeExport adds the
        /// separators.
        /// </summary>
        private static string SerializeEntry(FormworkHistoryEntry e, string indent)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(indent).Append("{\n");
            sb.Append(indent).Append("  \"schemaVersion\": ").Append(e.SchemaVersion).Append(",\n");
            sb.Append(indent).Append("  \"id\": ").Append(Q(e.Id)).Append(",\n");
            // The format stops at whole seconds, so fractional seconds are lost on a round trip.
            sb.Append(indent).Append("  \"timestampUtc\": ").Append(Q(e.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"))).Append(",\n");
            sb.Append(indent).Append("  \"projectName\": ").Append(Q(e.ProjectName)).Append(",\n");
            sb.Append(indent).Append("  \"windowsUser\": ").Append(Q(e.WindowsUser)).Append(",\n");
            sb.Append(indent).Append("  \"revitUser\": ").Append(Q(e.RevitUser)).Append(",\n");
            sb.Append(indent).Append("  \"scopeLabel\": ").Append(Q(e.ScopeLabel)).Append(",\n");
            sb.Append(indent).Append("  \"elementCount\": ").Append(e.ElementCount).Append(",\n");
            sb.Append(indent).Append("  \"processedCount\": ").Append(e.ProcessedCount).Append(",\n");
            sb.Append(indent).Append("  \"skippedCount\": ").Append(e.SkippedCount).Append(",\n");
            sb.Append(indent).Append("  \"directShapeCount\": ").Append(e.DirectShapeCount).Append(",\n");
            sb.Append(indent).Append("  \"wroteCount\": ").Append(e.WroteCount).Append(",\n");
            sb.Append(indent).Append("  \"failedCount\": ").Append(e.FailedCount).Append(",\n");
            sb.Append(indent).Append("  \"totalAreaSqFt\": ").Append(N(e.TotalAreaSqFt)).Append(",\n");
            // An empty map is written as "{}". A non-empty map puts each pair on its own line, and
            // the closing brace goes on a new line at property indent.
            sb.Append(indent).Append("  \"categoryTotalsSqFt\": {");

            bool first = true;
            foreach (KeyValuePair<string, double> kv in e.CategoryTotalsSqFt)
            {
                if (!first) sb.Append(",");
                sb.Append("\n").Append(indent).Append("    ").Append(Q(kv.Key)).Append(": ").Append(N(kv.Value));
                first = false;
            }
            // Runs only when at least one pair was written, so an empty map stays on one line.
            if (!first) sb.Append("\n").Append(indent).Append("  ");
            sb.Append("},\n");

            sb.Append(indent).Append("  \"skipBreakdown\": ").Append(Q(e.SkipBreakdown)).Append(",\n");
            // This is the last property, so it ends with a newline and no comma.
            sb.Append(indent).Append("  \"durationSeconds\": ").Append(N(e.DurationSeconds)).Append("\n");
            sb.Append(indent).Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Works by text search, not a full parse. It uses the first "records" text in the input
        /// and the first '[' after it. Null, blank, or array-less input returns an empty list.
        /// </summary>
        public static IList<FormworkHistoryEntry> DeserializeImport(string json)
        {
            List<FormworkHistoryEntry> result = new List<FormworkHistoryEntry>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            int rIdx = json.IndexOf("\"records\"", StringComparison.Ordinal);
            if (rIdx < 0) return result;
            int arrStart = json.IndexOf('[', rIdx);
            if (arrStart < 0) return result;

            int depth = 0;
            int objStart = -1;
            // depth keeps a nested object, such as categoryTotalsSqFt, inside its record. In
            // [{"a":{…}},{…}] the first record ends only when depth falls back to 0 at its own
            // closing brace.
            for (int i = arrStart + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '{')
                {
                    if (depth == 0) objStart = i;
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0 && objStart >= 0)
                    {
                        string objText = json.Substring(objStart, i - objStart + 1);
                        FormworkHistoryEntry entry = ParseEntry(objText);
                        // ParseEntry returns null when it fails, and those entries are dropped
                        // without notice.
                        if (entry != null) result.Add(entry);
                        objStart = -1;
                    }
                }
                else if (c == ']' && depth == 0)
                {
                    // A ']' counts as the end of the array only at depth 0; brackets inside a
                    // record are passed over.
                    break;
                }
            }

            return result;
        }

        public static IList<FormworkHistoryEntry> ReadImportFromFile(string filePath)
        {
            string json = File.ReadAllText(filePath, new UTF8Encoding(false));
            return DeserializeImport(json);
        }

        /// <summary>
        /// Any exception while reading fields turns the whole entry into null. A missing id gets a
        /// new GUID, so every imported entry still has an Id for the later dedupe by Id.
        /// </summary>
        private static FormworkHistoryEntry ParseEntry(string objText)
        {
            try
            {
                FormworkHistoryEntry e = new FormworkHistoryEntry();
                e.SchemaVersion = ReadInt(objText, "schemaVersion", 1);
                e.Id = ReadString(objText, "id", Guid.NewGuid().ToString());

                DateTime ts;
                // If the timestamp is missing or unparsable, TimestampUtc keeps whatever value the
                // new entry already holds.
                if (DateTime.TryParse(ReadString(objText, "timestampUtc", ""),
                    null, DateTimeStyles.RoundtripKind, out ts))
                {
                    // With RoundtripKind, a trailing Z already gives Utc. SpecifyKind also labels
                    // timestamps that have no zone as UTC, without shifting the clock value.
                    e.TimestampUtc = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
                }

                e.ProjectName = ReadString(objText, "projectName", "");
                e.WindowsUser = ReadString(objText, "windowsUser", "");
                e.RevitUser = ReadString(objText, "revitUser", "");
                e.ScopeLabel = ReadString(objText, "scopeLabel", "");
                e.ElementCount = ReadInt(objText, "elementCount", 0);
                e.ProcessedCount = ReadInt(objText, "processedCount", 0);
                e.SkippedCount = ReadInt(objText, "skippedCount", 0);
                e.DirectShapeCount = ReadInt(objText, "directShapeCount", 0);
                e.WroteCount = ReadInt(objText, "wroteCount", 0);
                e.FailedCount = ReadInt(objText, "failedCount", 0);
                e.TotalAreaSqFt = ReadDouble(objText, "totalAreaSqFt", 0);
                e.CategoryTotalsSqFt = ReadCategoryMap(objText);
                e.SkipBreakdown = ReadString(objText, "skipBreakdown", "");
                e.DurationSeconds = ReadDouble(objText, "durationSeconds", 0);
                return e;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the object text and returns the
        /// position just after the next colon, or -1 if either is missing.
        /// </summary>
        private static int IndexOfKey(string text, string key)
        {
            string search = "\"" + key + "\"";
            int idx = text.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return -1;
            int colon = text.IndexOf(':', idx);
            if (colon < 0) return -1;
            return colon + 1;
        }

        /// <summary>
        /// Returns defVal when the key is absent or the value does not start with a quote, as with
        /// a bare number or null. For escapes other than \" \\ \n \r \t, only the character after
        /// the backslash is appended. An unterminated string returns what was collected so far.
        /// </summary>
        private static string ReadString(string text, string key, string defVal)
        {
            int start = IndexOfKey(text, key);
            if (start < 0) return defVal;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            if (start >= text.Length || text[start] != '"') return defVal;
            start++;
            StringBuilder sb = new StringBuilder();
            while (start < text.Length)
            {
                char c = text[start];
                if (c == '\\' && start + 1 < text.Length)
                {
                    char n = text[start + 1];
                    if (n == '"') sb.Append('"');
                    else if (n == '\\') sb.Append('\\');
                    else if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else if (n == 't') sb.Append('\t');
                    else sb.Append(n);
                    start += 2;
                }
                else if (c == '"') break;
                else { sb.Append(c); start++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the run of digits and '-' after the colon; for example, "  42," gives 42. A
        /// non-numeric value, or a number that overflows int, makes TryParse fail, and defVal is
        /// returned.
        /// </summary>
        private static int ReadInt(string text, string key, int defVal)
        {
            int start = IndexOfKey(text, key);
            if (start < 0) return defVal;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            int end = start;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '-')) end++;
            if (end == start) return defVal;
            int v;
            return int.TryParse(text.Substring(start, end - start), out v) ? v : defVal;
        }

        /// <summary>
        /// Accepts digits, signs, '.', and exponent letters, and parses them with the invariant
        /// culture. For example, "1.5E+3" gives 1500.
        /// </summary>
        private static double ReadDouble(string text, string key, double defVal)
        {
            int start = IndexOfKey(text, key);
            if (start < 0) return defVal;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            int end = start;
            while (end < text.Length)
            {
                char c = text[end];
                if (char.IsDigit(c) || c == '-' || c == '.' || c == 'e' || c == 'E' || c == '+') end++;
                else break;
            }
            if (end == start) return defVal;
            double v;
            return double.TryParse(text.Substring(start, end - start),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : defVal;
        }

        /// <summary>
        /// Walks the object character by character. Keys are read up to the next quote, and values
        /// are read as a numeric run, just as in ReadDouble. A pair whose value fails to parse is
        /// skipped, and a repeated key keeps its last value. Stray characters are skipped one at a
        /// time until the closing '}'.
        /// </summary>
        private static Dictionary<string, double> ReadCategoryMap(string text)
        {
            Dictionary<string, double> result = new Dictionary<string, double>();
            int idx = IndexOfKey(text, "categoryTotalsSqFt");
            if (idx < 0) return result;
            while (idx < text.Length && char.IsWhiteSpace(text[idx])) idx++;
            if (idx >= text.Length || text[idx] != '{') return result;
            idx++;

            while (idx < text.Length)
            {
                while (idx < text.Length && (char.IsWhiteSpace(text[idx]) || text[idx] == ',')) idx++;
                if (idx >= text.Length || text[idx] == '}') break;
                if (text[idx] != '"') { idx++; continue; }
                idx++;
                int keyStart = idx;
                while (idx < text.Length && text[idx] != '"') idx++;
                if (idx >= text.Length) break;
                string key = text.Substring(keyStart, idx - keyStart);
                idx++;
                while (idx < text.Length && text[idx] != ':') idx++;
                if (idx >= text.Length) break;
                idx++;
                while (idx < text.Length && char.IsWhiteSpace(text[idx])) idx++;
                int valStart = idx;
                while (idx < text.Length)
                {
                    char c = text[idx];
                    if (char.IsDigit(c) || c == '-' || c == '.' || c == 'e' || c == 'E' || c == '+') idx++;
                    else break;
                }
                double val;
                if (double.TryParse(text.Substring(valStart, idx - valStart),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                {
                    result[key] = val;
                }
            }
            return result;
        }

        private static string Q(string s)
        {
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// "R" keeps enough digits to round-trip, and the invariant culture always uses '.', so
        /// 12.5 becomes "12.5" whatever the machine locale.
        /// </summary>
        private static string N(double d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
