using System;
using System.Collections.Generic;
using System.Text;

namespace DrareRa.Toml
{
    /// <summary>
    /// A .toml file held as raw text, editable in place.
    /// </summary>
    public sealed class TomlDocument
    {
        /// <summary>
        /// Holds text that has always parsed: Load checks it on the way in and every edit passes
        /// through Commit before it is stored.
        /// </summary>
        private string _text;

        private TomlDocument(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Loads a document. Null and empty both mean a new, empty file. Throws
        /// TomlException on text that is not valid TOML.
        /// </summary>
        public static TomlDocument Load(string text)
        {
            if (text == null) text = string.Empty;
            // Parsed only so invalid text throws here; the sections are rebuilt on demand by
            // Sections.
            TomlParser.Parse(text);
            return new TomlDocument(text);
        }

        public string Text { get { return _text; } }

        /// <summary>
        /// Reparsed on every read, so Start and End offsets always match the current text, and each
        /// call returns a new list.
        /// </summary>
        public IList<TomlSection> Sections { get { return TomlParser.Parse(_text); } }

        /// <summary>
        /// Removes every named section that matches from the text and returns how
        /// many went. The root section, holding the keys before the first header,
        /// always stays.
        /// </summary>
        public int RemoveSections(Func<TomlSection, bool> match)
        {
            var sections = Sections;
            var doomed = new List<TomlSection>();
            foreach (var s in sections)
            {
                // The root section has an empty path and is never removed.
                if (s.Path.Count == 0) continue;
                if (match(s)) doomed.Add(s);
            }
            if (doomed.Count == 0) return 0;

            // Removes from the back so earlier offsets stay valid: with sections at 0–10 and
            // 20–30, removing 0–10 first would shift the other to 10–20.
            doomed.Sort((a, b) => b.Start.CompareTo(a.Start));
            var text = _text;
            foreach (var s in doomed)
            {
                int end = EndOfTrailingBlankLines(text, s.End);
                text = text.Remove(s.Start, end - s.Start);
            }
            // If the result would not parse, Commit throws and the stored text is left as it was.
            Commit(text, "removing sections");
            return doomed.Count;
        }

        /// <summary>
        /// Appends a block of TOML at the end, separated by one blank line.
        /// </summary>
        public void Append(string block)
        {
            if (string.IsNullOrEmpty(block)) return;
            // Trailing line breaks are stripped before "\n\n" is added, so exactly one blank line
            // separates the block; an empty document gets no leading gap.
            var sb = new StringBuilder(_text.TrimEnd('\r', '\n'));
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(block.Trim('\r', '\n'));
            sb.Append('\n');
            Commit(sb.ToString(), "appending a section");
        }

        /// <summary>
        /// Key names declared directly under a table (not under a child of it).
        /// </summary>
        public IList<string> InlineDeclarationsUnder(string tableName, Func<string, bool> nameMatches)
        {
            var found = new List<string>();
            foreach (var s in Sections)
            {
                // tableName is matched as one path part, so only a single-part header matches;
                // every [[ ]] element with that name contributes its keys.
                if (!s.PathIs(tableName)) continue;
                foreach (var key in s.Keys)
                {
                    // Only the first part of a dotted key is reported, so cloud.region = 1 yields
                    // cloud; repeated keys give repeated names.
                    if (key.Count > 0 && nameMatches(key[0])) found.Add(key[0]);
                }
            }
            return found;
        }

        private void Commit(string candidate, string what)
        {
            string error;
            // The parse error's line and column are already in error's text; the exception's own
            // position is zeros because the candidate is never stored.
            if (!TomlParser.IsValid(candidate, out error))
                throw new TomlException("refusing to write: " + what + " produced invalid TOML — " + error, 0, 0, 0);
            _text = candidate;
        }

        /// <summary>
        /// Index just past the blank lines that follow a section, so removing a
        /// section also takes the gap it leaves behind. A comment there ends the
        /// run — it may belong to the next section rather than to this one.
        /// </summary>
        private static int EndOfTrailingBlankLines(string text, int from)
        {
            int i = from;
            while (true)
            {
                // End sits on the line break of the section's last line, so the first pass
                // consumes that break and later passes take whole blank lines.
                int j = i;
                while (j < text.Length && (text[j] == ' ' || text[j] == '\t')) j++;
                // A CR counts only when an LF follows it, so CRLF endings are consumed as one.
                if (j < text.Length && text[j] == '\r') j++;
                // Stops at end of text or at any line with content, leaving i at the start of that
                // line, so its indentation stays.
                if (j >= text.Length || text[j] != '\n') break;
                i = j + 1;
            }
            return i;
        }
    }
}
