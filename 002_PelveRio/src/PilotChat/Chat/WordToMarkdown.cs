/*
 * Converts a .docx file into Markdown by opening the package as a zip, reading hyperlink targets
 * from the relationships part, then walking the top-level body elements in order. Paragraphs
 * become headings, bullet lines or plain text; tables become pipe tables; section properties
 * become horizontal rules. Paragraphs and table cells both gather inline text through
 * CollectInline, and AppendRun adds bold and italic markers. Output starts with the file name as a
 * level-one heading and stops taking body elements once the character cap is passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Best-effort .docx → Markdown for chat drops.
    ///
    /// Scope:
    ///   - Headings Heading1..Heading6 → #..######
    ///   - Bold/Italic inline → ** / * markers
    ///   - Tables → simple pipe rows
    ///   - Hyperlinks → [text](url) where relationship exists
    /// Not implemented: nested list indent beyond bullets, images, footnotes.
    ///
    /// Zero third-party dependencies (System.IO.Compression + System.Xml.Linq only).
    /// Large documents are truncated once the character cap is reached.
    /// </summary>
    internal static class WordToMarkdown
    {
        /// <summary>Hard cap on output length before truncation (characters).</summary>
        public const int MaxTotalChars = 100_000;

        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Throws for a blank path, a missing file, or a package without word/document.xml. A file
        /// that is not a zip archive fails when the archive is opened.
        /// </summary>
        public static string Convert(string docxPath)
        {
            if (string.IsNullOrWhiteSpace(docxPath))
                throw new ArgumentException("docxPath required.", nameof(docxPath));
            if (!File.Exists(docxPath))
                throw new FileNotFoundException("Word file not found.", docxPath);

            using var fs  = File.OpenRead(docxPath);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            var docEntry = zip.GetEntry("word/document.xml");
            if (docEntry == null)
                throw new InvalidDataException("docx package is missing word/document.xml.");

            // Relationship targets are read once up front so every hyperlink, in paragraphs and in
            // tables, can be resolved by id.
            var relMap = ReadHyperlinkRels(zip);

            var sb = new StringBuilder();
            sb.Append("# ").AppendLine(Path.GetFileName(docxPath));
            sb.AppendLine();

            using (var s = docEntry.Open())
            {
                // XDocument + LINQ to XML: no third-party dependency, plenty fast
                // for typical document sizes.
                var docXml = XDocument.Load(s);
                var body   = docXml.Descendants(W + "body").FirstOrDefault();
                if (body == null)
                {
                    sb.AppendLine("_(document body missing)_");
                    return sb.ToString();
                }

                bool truncated = false;

                foreach (var child in body.Elements())
                {
                    // The cap is checked before each body element, so output can exceed it by one
                    // element. At 99,990 characters a 5,000-character paragraph is still written,
                    // giving 104,990, and the loop stops at the next element.
                    if (sb.Length > MaxTotalChars) { truncated = true; break; }

                    if (child.Name == W + "p")
                        RenderParagraph(sb, child, relMap);
                    else if (child.Name == W + "tbl")
                        RenderTable(sb, child, relMap);
                    else if (child.Name == W + "sectPr")
                        sb.AppendLine("---").AppendLine();
                }

                if (truncated)
                    sb.AppendLine("_(output truncated — character cap reached)_");
            }

            return sb.ToString();
        }

        /// <summary>Reads external hyperlink targets: r:id → Target URL.</summary>
        private static Dictionary<string, string> ReadHyperlinkRels(ZipArchive zip)
        {
            // Ids are matched case-insensitively, and only relationships whose Type ends in
            // /hyperlink are kept. If the part is malformed, any entries read before the failure
            // stay in the map.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var relEntry = zip.GetEntry("word/_rels/document.xml.rels");
            if (relEntry == null) return map;
            try
            {
                using var s = relEntry.Open();
                var relsXml = XDocument.Load(s);
                foreach (var rel in relsXml.Descendants(NsPkgRel + "Relationship"))
                {
                    var id     = (string?)rel.Attribute("Id");
                    var target = (string?)rel.Attribute("Target");
                    var type   = (string?)rel.Attribute("Type") ?? "";
                    if (!type.EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target)) continue;
                    map[id] = target;
                }
            }
            catch { /* ignore malformed rels part */ }
            return map;
        }

        private static void RenderParagraph(StringBuilder sb, XElement p, Dictionary<string, string> relMap)
        {
            // Only the first pStyle found in the paragraph decides the heading level.
            var styleVal  = (string?)p.Descendants(W + "pStyle").FirstOrDefault()?.Attribute(W + "val");
            int level     = ParseHeadingStyle(styleVal);

            // Any numbering properties mark the paragraph as a list item, so numbered lists are
            // also written as bullets.
            bool hasNumPr = p.Descendants(W + "numPr").Any();

            var inline = new StringBuilder();
            CollectInline(inline, p, relMap);
            var text = inline.ToString().TrimEnd();

            if (text.Length == 0)
            {
                // An empty paragraph only ends an unfinished line. Normal paragraphs already end
                // with a blank line, so runs of empty paragraphs add no extra blank lines.
                if (sb.Length > 0 && sb[^1] != '\n') sb.AppendLine();
                return;
            }

            if (level > 0)
            {
                sb.Append('#', level).Append(' ');
                sb.AppendLine(text);
                sb.AppendLine();
                return;
            }

            // List items get no trailing blank line, so consecutive items stay in one Markdown
            // list.
            if (hasNumPr)
            {
                sb.Append("- ").AppendLine(text);
                return;
            }

            sb.AppendLine(text);
            sb.AppendLine();
        }

        /// <summary>
        /// Maps style ids such as Heading2 to 2, ignoring case. Levels are clamped: Heading9 gives
        /// 6 and Heading0 gives 0. Ids such as Title, or digits too long for an int, give 0.
        /// </summary>
        private static int ParseHeadingStyle(string? styleId)
        {
            if (string.IsNullOrEmpty(styleId)) return 0;
            var m = Regex.Match(styleId, @"^Heading(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success) return 0;
            if (!int.TryParse(m.Groups[1].Value, out var n)) return 0;
            return n < 1 ? 0 : (n > 6 ? 6 : n);
        }

        /// <summary>
        /// Recurses into wrapper elements so nested runs are still reached. A hyperlink's text is
        /// collected into its own buffer first so it can be wrapped as link text.
        /// </summary>
        private static void CollectInline(StringBuilder sb, XElement parent, Dictionary<string, string> relMap)
        {
            foreach (var el in parent.Elements())
            {
                if (el.Name == W + "r")
                {
                    AppendRun(sb, el);
                }
                else if (el.Name == W + "hyperlink")
                {
                    // The relationship id is tried under several attribute names, finally falling
                    // back to any attribute named id whose namespace ends in /relationships.
                    string? rid    = (string?)el.Attribute(NsPkgRel.GetName("id")) ?? (string?)el.Attribute(W + "id");
                    rid            = rid ?? el.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.NamespaceName.EndsWith("/relationships"))?.Value;
                    string? anchor = (string?)el.Attribute(W + "anchor");

                    var inner = new StringBuilder();
                    CollectInline(inner, el, relMap);
                    var linkText = inner.ToString();

                    string? dest = null;
                    // A known relationship target wins over an anchor. An anchor becomes an
                    // in-document link such as #Section1; with neither, the text is kept without
                    // link syntax.
                    if (!string.IsNullOrEmpty(rid) && relMap.TryGetValue(rid, out var mapped)) dest = mapped;
                    else if (!string.IsNullOrEmpty(anchor)) dest = "#" + anchor;

                    if (!string.IsNullOrEmpty(dest))
                        sb.Append('[').Append(linkText).Append("](").Append(dest).Append(')');
                    else
                        sb.Append(linkText);
                }
                else if (el.Name == W + "br")
                {
                    sb.Append(' ');
                }
                else
                {
                    CollectInline(sb, el, relMap);
                }
            }
        }

        /// <summary>
        /// Formatting comes only from the run's own properties, not from paragraph or character
        /// styles.
        /// </summary>
        private static void AppendRun(StringBuilder sb, XElement run)
        {
            var rPr = run.Element(W + "rPr");
            bool bold = false, italic = false;
            if (rPr != null)
            {
                bold   = HasToggle(rPr.Element(W + "b"));
                italic = HasToggle(rPr.Element(W + "i"));
            }

            var textBuild = new StringBuilder();
            foreach (var r in run.Elements())
            {
                // Only text, tab, break and hyphen children add characters; all other run children
                // are dropped.
                if (r.Name == W + "t")
                    textBuild.Append(r.Value);
                else if (r.Name == W + "tab")
                    textBuild.Append('\t');
                else if (r.Name == W + "br")
                    textBuild.Append(' ');
                else if (r.Name == W + "noBreakHyphen" || r.Name == W + "softHyphen")
                    textBuild.Append('-');
            }

            var escaped = textBuild.ToString();
            if (escaped.Length == 0) return;

            escaped = EscapeForMd(escaped);

            // A run that is both bold and italic is wrapped in triple asterisks, for example
            // ***Note***.
            if (bold && italic) sb.Append("***").Append(escaped).Append("***");
            else if (bold)      sb.Append("**").Append(escaped).Append("**");
            else if (italic)    sb.Append('*').Append(escaped).Append('*');
            else                sb.Append(escaped);
        }

        /// <summary>
        /// A toggle without val counts as on. A val of false, 0 or off turns it off, and any other
        /// value, such as true or 1, counts as on.
        /// </summary>
        private static bool HasToggle(XElement? el)
        {
            if (el == null) return false;
            var val = (string?)el.Attribute(W + "val");
            if (string.IsNullOrEmpty(val)) return true;
            return !(val.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                     val == "0" ||
                     val.Equals("off", StringComparison.OrdinalIgnoreCase));
        }

        private static void RenderTable(StringBuilder sb, XElement tbl, Dictionary<string, string> relMap)
        {
            var rows = new List<List<string>>();
            int maxCols = 0;

            foreach (var trEl in tbl.Elements(W + "tr"))
            {
                var cells = new List<string>();
                foreach (var tcEl in trEl.Elements(W + "tc"))
                {
                    var cellSb = new StringBuilder();
                    // Cell paragraphs are trimmed, empty ones are skipped, and the rest are joined
                    // with " / ". Only the cell's direct paragraphs are read, so text in nested
                    // tables is not included.
                    bool wrote = false;
                    foreach (var pEl in tcEl.Elements(W + "p"))
                    {
                        var pb = new StringBuilder();
                        CollectInline(pb, pEl, relMap);
                        var t = pb.ToString().Trim();
                        if (t.Length == 0) continue;
                        if (wrote) cellSb.Append(" / ");
                        cellSb.Append(t);
                        wrote = true;
                    }
                    cells.Add(cellSb.ToString());
                }
                if (cells.Count > maxCols) maxCols = cells.Count;
                rows.Add(cells);
            }

            // A table with no rows, or whose rows have no cells, writes nothing.
            if (rows.Count == 0 || maxCols == 0) return;

            // Ragged rows are padded to the widest row: rows of 2 and 3 cells both print 3
            // columns, and the short row ends with an empty cell.
            foreach (var rw in rows)
            {
                while (rw.Count < maxCols) rw.Add("");
            }

            // The first row always serves as the header, followed by one ---| separator per
            // column.
            sb.Append('|');
            for (int c = 0; c < maxCols; c++) sb.Append(' ').Append(SanitizeForCell(rows[0][c])).Append(" |");
            sb.AppendLine();
            sb.Append('|');
            for (int c = 0; c < maxCols; c++) sb.Append("---|");
            sb.AppendLine();
            for (int r = 1; r < rows.Count; r++)
            {
                sb.Append('|');
                for (int c = 0; c < maxCols; c++) sb.Append(' ').Append(SanitizeForCell(rows[r][c])).Append(" |");
                sb.AppendLine();
            }
            sb.AppendLine();
        }

        private static string EscapeForMd(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Only backslashes are doubled, so a\b becomes a\\b; other Markdown characters pass
            // through unchanged.
            return value.Replace("\\", "\\\\");
        }

        private static string SanitizeForCell(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Pipes are escaped so they do not split the cell, and line breaks become spaces. A CR
            // LF pair is replaced before lone CR or LF, so it yields one space rather than two.
            return value.Replace("|", @"\|").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        }
    }
}
