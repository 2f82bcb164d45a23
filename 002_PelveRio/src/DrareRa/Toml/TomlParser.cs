/*
 * Parses TOML text in one forward pass, using a private Cursor that tracks offset, line and
 * column, and returns a list of sections that starts with an unnamed root for keys written before
 * any header. Each header line opens a new section whose Start is the offset of its '['. Each
 * later key/value line moves that section's End to just past itself. Values are checked by
 * recursive descent and then thrown away, so only key paths survive. Any malformed construct
 * throws a TomlException stamped with the cursor's position, and IsValid turns that into a bool
 * and a message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DrareRa.Toml
{
    /// <summary>
    /// Reads a TOML document into its sections.
    ///
    /// This parses for structure, not meaning: a value must be well-formed TOML,
    /// but it is not kept, and only key paths and where each section sits in the
    /// source are recorded.
    ///
    /// Errors carry offset, line and column.
    /// </summary>
    public static class TomlParser
    {
        /// <summary>
        /// Blank lines and comments between statements are skipped; after that, a '[' starts a
        /// header and anything else must be a key/value pair. Each header appends a new section
        /// rather than merging with an earlier one of the same path, so three [[x]] blocks yield
        /// three sections in source order.
        /// </summary>
        public static IList<TomlSection> Parse(string text)
        {
            if (text == null) throw new TomlException("no input", 0, 1, 1);
            var p = new Cursor(text);
            var sections = new List<TomlSection>();

            // The root always comes first with an empty path. Its End stays 0 when no key precedes
            // the first header, which leaves its span empty.
            var root = new TomlSection
            {
                Path = new List<string>(),
                IsArrayOfTables = false,
                Start = 0,
                End = 0,
                Keys = new List<IList<string>>()
            };
            sections.Add(root);
            var current = root;

            while (true)
            {
                p.SkipWhitespaceAndComments();
                if (p.AtEnd) break;

                if (p.Current == '[')
                {
                    current = ParseHeader(ref p);
                    // End is taken after the closing bracket and any trailing comment but before
                    // the newline, so a header with no body still spans its own line.
                    current.End = p.Offset;
                    sections.Add(current);
                }
                else
                {
                    current.Keys.Add(ParseKeyValue(ref p));
                    // Because End moves after every pair, it marks the close of the last key line;
                    // blank lines and comments after that line fall outside the span.
                    current.End = p.Offset;
                }
            }
            return sections;
        }

        /// <summary>True when the text parses — used to refuse a bad write before committing it.</summary>
        public static bool IsValid(string text, out string error)
        {
            try { Parse(text); error = null; return true; }
            catch (TomlException ex) { error = ex.Message; return false; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static TomlSection ParseHeader(ref Cursor p)
        {
            int start = p.Offset;
            p.Advance(); // [
            // A second '[' directly after the first marks [[name]]. No space may sit between them,
            // because TryConsume does not skip whitespace, and the closing pair must be adjacent
            // too.
            bool array = p.TryConsume('[');
            var path = ParseKeyPath(ref p);
            p.SkipInlineWhitespace();
            if (!p.TryConsume(']')) throw p.Error("expected ']' to close the table header");
            if (array && !p.TryConsume(']')) throw p.Error("expected ']]' to close the array-of-tables header");
            p.SkipInlineWhitespace();
            p.SkipComment();
            // A header must stand alone on its line apart from a comment, so "[a] b = 1" fails
            // here.
            if (!p.AtEnd && !p.AtNewline) throw p.Error("unexpected content after the table header");

            return new TomlSection
            {
                Path = path,
                IsArrayOfTables = array,
                Start = start,
                End = -1,
                Keys = new List<IList<string>>()
            };
        }

        // a.b."c d" — dots allow whitespace around them.
        private static List<string> ParseKeyPath(ref Cursor p)
        {
            var parts = new List<string>();
            // At least one part is always read. A trailing dot, as in "a. = 1", fails because the
            // next ParseKeyPart finds no key.
            do
            {
                p.SkipInlineWhitespace();
                parts.Add(ParseKeyPart(ref p));
                p.SkipInlineWhitespace();
            } while (p.TryConsume('.'));
            return parts;
        }

        private static string ParseKeyPart(ref Cursor p)
        {
            if (p.AtEnd) throw p.Error("expected a key");
            char c = p.Current;
            // Quoted parts come back decoded, so "a\tb" becomes a part containing a real tab,
            // while bare parts are the exact source text. Quoted key parts are always single-line.
            if (c == '"') return ParseBasicString(ref p, multiline: false);
            if (c == '\'') return ParseLiteralString(ref p, multiline: false);

            int start = p.Offset;
            while (!p.AtEnd)
            {
                char k = p.Current;
                bool bare = (k >= 'A' && k <= 'Z') || (k >= 'a' && k <= 'z') || (k >= '0' && k <= '9')
                            || k == '_' || k == '-';
                if (!bare) break;
                p.Advance();
            }
            // An empty bare run means the character here cannot start a key, for example '=' in "
            // = 1", or '}' after a comma in an inline table.
            if (p.Offset == start) throw p.Error("expected a key");
            return p.Slice(start);
        }

        private static IList<string> ParseKeyValue(ref Cursor p)
        {
            var path = ParseKeyPath(ref p);
            p.SkipInlineWhitespace();
            if (!p.TryConsume('=')) throw p.Error("expected '=' after the key");
            p.SkipInlineWhitespace();
            ParseValue(ref p, 0);
            p.SkipInlineWhitespace();
            p.SkipComment();
            if (!p.AtEnd && !p.AtNewline) throw p.Error("unexpected content after the value");
            return path;
        }

        private static void ParseValue(ref Cursor p, int depth)
        {
            // Each array or inline-table level passes depth + 1, so a value nested more than 64
            // containers deep is refused and the recursion stays bounded.
            if (depth > 64) throw p.Error("nesting too deep");
            if (p.AtEnd) throw p.Error("expected a value");
            char c = p.Current;

            switch (c)
            {
                case '"':
                    // Three quotes open a multi-line string. An empty "" followed by anything else
                    // takes the single-line path, where the second quote closes it at once.
                    if (p.Looking("\"\"\"")) ParseMultilineBasic(ref p);
                    else ParseBasicString(ref p, multiline: false);
                    return;
                case '\'':
                    if (p.Looking("'''")) ParseMultilineLiteral(ref p);
                    else ParseLiteralString(ref p, multiline: false);
                    return;
                case '[':
                    ParseArray(ref p, depth);
                    return;
                case '{':
                    ParseInlineTable(ref p, depth);
                    return;
                // Only the exact word is matched. Trailing letters, as in trueish, are left for
                // ParseKeyValue's end-of-line check to reject.
                case 't':
                    p.Expect("true");
                    return;
                case 'f':
                    p.Expect("false");
                    return;
                default:
                    ParseNumberOrDate(ref p);
                    return;
            }
        }

        private static void ParseArray(ref Cursor p, int depth)
        {
            p.Advance();
            do
            {
                p.SkipWhitespaceAndComments();
                if (p.AtEnd) throw p.Error("unterminated array");
                // Arrays may span lines and hold comments, because SkipWhitespaceAndComments
                // crosses newlines. A ']' right after a comma ends the array, so [1, 2,] and []
                // both parse.
                if (p.TryConsume(']')) return;
                ParseValue(ref p, depth + 1);
                p.SkipWhitespaceAndComments();
            } while (p.TryConsume(','));
            // This is reached when an element is followed by neither a comma nor ']', as in ["a"
            // "b"].
            if (!p.TryConsume(']')) throw p.Error("expected ',' or ']' in the array");
        }

        private static void ParseInlineTable(ref Cursor p, int depth)
        {
            p.Advance();
            // Unlike arrays, inline tables skip only spaces and tabs, so a newline inside the
            // braces fails, and so does a comma just before '}'.
            p.SkipInlineWhitespace();
            if (p.TryConsume('}')) return;
            do
            {
                p.SkipInlineWhitespace();
                ParseKeyPath(ref p);
                p.SkipInlineWhitespace();
                if (!p.TryConsume('=')) throw p.Error("expected '=' in the inline table");
                p.SkipInlineWhitespace();
                ParseValue(ref p, depth + 1);
                p.SkipInlineWhitespace();
            } while (p.TryConsume(','));
            if (!p.TryConsume('}')) throw p.Error("expected ',' or '}' in the inline table");
        }

        // Integers, floats and dates are all taken as the run of characters up to
        // the end of the line, a comma, a bracket, or a comment, and then checked
        // only for the characters such values can hold.
        private static void ParseNumberOrDate(ref Cursor p)
        {
            int start = p.Offset;
            while (!p.AtEnd)
            {
                char c = p.Current;
                // Spaces are part of the run and fail the character check unless one separates a
                // date from a time, so 1 2 is refused.
                if (c == ',' || c == ']' || c == '}' || c == '#' || c == '\n' || c == '\r') break;
                p.Advance();
            }
            // trailing whitespace is not part of the value
            string raw = p.Slice(start).TrimEnd(' ', '\t');
            if (raw.Length == 0) throw p.Error("expected a value");
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // A space is accepted only at index 10 when indexes 4 and 7 hold '-', the shape of
                // YYYY-MM-DD hh:mm:ss. The i == 10 test also guarantees that raw is long enough
                // for those lookups.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                          || c == '+' || c == '-' || c == '.' || c == ':' || c == '_'
                          || (c == ' ' && i == 10 && raw[4] == '-' && raw[7] == '-');
                if (!ok) throw p.Error("invalid value '" + raw + "'");
            }
            // Rewinding never crosses a line, because the scan stops before '\r' and '\n', so only
            // the column needs adjusting. The caller then sees the trailing spaces and the
            // terminator.
            p.Rewind(p.Offset - start - raw.Length);
        }

        private static string ParseBasicString(ref Cursor p, bool multiline)
        {
            p.Advance(); // opening quote
            var sb = new StringBuilder();
            while (true)
            {
                if (p.AtEnd) throw p.Error("unterminated string");
                char c = p.Current;
                if (c == '"')
                {
                    p.Advance();
                    return sb.ToString();
                }
                // The parser only ever calls this method with multiline false. Multi-line basic
                // strings go through ParseMultilineBasic, which skips escapes without decoding
                // them.
                if (!multiline && (c == '\n' || c == '\r')) throw p.Error("newline in a single-line string");
                if (c != '\\')
                {
                    sb.Append(c);
                    p.Advance();
                    continue;
                }
                p.Advance();
                if (p.AtEnd) throw p.Error("unterminated escape");
                char e = p.Current;
                p.Advance();
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'e': sb.Append((char)27); break; // TOML 1.1
                    case 'u': sb.Append(Hex(ref p, 4)); break;
                    case 'U': sb.Append(Hex(ref p, 8)); break;
                    default: throw p.Error("invalid escape '\\" + e + "'");
                }
            }
        }

        private static string ParseLiteralString(ref Cursor p, bool multiline)
        {
            p.Advance();
            int start = p.Offset;
            while (true)
            {
                if (p.AtEnd) throw p.Error("unterminated literal string");
                char c = p.Current;
                if (c == '\'')
                {
                    string s = p.Slice(start);
                    p.Advance();
                    return s;
                }
                if (!multiline && (c == '\n' || c == '\r')) throw p.Error("newline in a single-line literal string");
                p.Advance();
            }
        }

        private static void ParseMultilineBasic(ref Cursor p)
        {
            p.Skip(3); // """
            while (true)
            {
                if (p.AtEnd) throw p.Error("unterminated multi-line string");
                // """x""""" holds x followed by two quotes: the first three of the five closing
                // quotes match here, and the two after them are taken as content.
                if (p.Looking("\"\"\""))
                {
                    p.Skip(3);
                    // up to two extra quotes may trail the delimiter
                    if (!p.AtEnd && p.Current == '"') p.Advance();
                    if (!p.AtEnd && p.Current == '"') p.Advance();
                    return;
                }
                // Skipping the character after a backslash keeps an escaped quote from being read
                // as the start of the closing delimiter.
                if (p.Current == '\\')
                {
                    p.Advance();
                    if (!p.AtEnd) p.Advance();
                    continue;
                }
                p.Advance();
            }
        }

        private static void ParseMultilineLiteral(ref Cursor p)
        {
            p.Skip(3);
            while (true)
            {
                if (p.AtEnd) throw p.Error("unterminated multi-line literal string");
                if (p.Looking("'''"))
                {
                    p.Skip(3);
                    if (!p.AtEnd && p.Current == '\'') p.Advance();
                    if (!p.AtEnd && p.Current == '\'') p.Advance();
                    return;
                }
                p.Advance();
            }
        }

        private static string Hex(ref Cursor p, int digits)
        {
            int value = 0;
            for (int i = 0; i < digits; i++)
            {
                if (p.AtEnd) throw p.Error("truncated unicode escape");
                char c = p.Current;
                int d;
                if (c >= '0' && c <= '9') d = c - '0';
                else if (c >= 'a' && c <= 'f') d = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') d = c - 'A' + 10;
                else throw p.Error("invalid hex digit in a unicode escape");
                value = (value << 4) | d;
                p.Advance();
            }
            if (value > 0x10FFFF) throw p.Error("unicode escape out of range");
            // ConvertFromUtf32 returns a surrogate pair for values above 0xFFFF, so one escape can
            // decode to two chars.
            return char.ConvertFromUtf32(value);
        }

        /// <summary>
        /// The cursor is a mutable struct passed by ref everywhere. A method that took it by value
        /// would advance a copy and leave the caller's position unchanged.
        /// </summary>
        private struct Cursor
        {
            private readonly string _s;
            private int _i;
            private int _line;
            private int _col;

            public Cursor(string s)
            {
                _s = s;
                _i = 0;
                _line = 1;
                _col = 1;
            }

            public bool AtEnd { get { return _i >= _s.Length; } }
            public char Current { get { return _s[_i]; } }
            public int Offset { get { return _i; } }
            public bool AtNewline { get { return !AtEnd && (Current == '\n' || Current == '\r'); } }

            public void Advance()
            {
                if (_i >= _s.Length) return;
                // Only '\n' starts a new line, so a CRLF pair counts once and its '\r' just adds a
                // column. Columns are 1-based.
                if (_s[_i] == '\n') { _line++; _col = 1; }
                else _col++;
                _i++;
            }

            public void Skip(int n) { for (int i = 0; i < n; i++) Advance(); }

            public void Rewind(int n)
            {
                if (n <= 0) return;
                // The column moves back but the line does not, which holds only while the rewound
                // span contains no newline.
                _i -= n;
                _col -= n;
                if (_col < 1) _col = 1;
            }

            public bool Looking(string literal)
            {
                return _i + literal.Length <= _s.Length
                    && string.CompareOrdinal(_s, _i, literal, 0, literal.Length) == 0;
            }

            public void SkipInlineWhitespace()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t')) Advance();
            }

            public void SkipComment()
            {
                // The comment runs up to but not including '\n', so a '\r' before it is swallowed
                // and AtNewline then sees the '\n'.
                if (_i < _s.Length && _s[_i] == '#')
                    while (_i < _s.Length && _s[_i] != '\n') Advance();
            }

            public void SkipWhitespaceAndComments()
            {
                while (true)
                {
                    while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) Advance();
                    if (_i < _s.Length && _s[_i] == '#') { SkipComment(); continue; }
                    return;
                }
            }

            public bool TryConsume(char c)
            {
                if (_i < _s.Length && _s[_i] == c) { Advance(); return true; }
                return false;
            }

            public void Expect(string literal)
            {
                if (!Looking(literal)) throw Error("expected '" + literal + "'");
                Skip(literal.Length);
            }

            public string Slice(int from) { return _s.Substring(from, _i - from); }

            /// <summary>
            /// The exception records the position at the moment it is built, so callers create it
            /// while the cursor sits on the offending char.
            /// </summary>
            public TomlException Error(string message) { return new TomlException(message, _i, _line, _col); }
        }
    }
}
