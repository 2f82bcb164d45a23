// JsonParser.cs - a strict recursive-descent reader producing JsonValue trees.
using System.Text;

namespace DrareRa.Json
{
    /// <summary>
    /// Every method takes the Cursor by ref. Cursor is a struct, so passing it by value would
    /// advance a copy, and the caller would then read the same characters again.
    /// </summary>
    internal static class JsonParser
    {
        /// <summary>
        /// ParseValue checks this against the depth of the value it is about to read. The root is
        /// depth 0, so values at depths 0 through 200 are accepted, and a value at depth 201 throws
        /// "nesting too deep".
        /// </summary>
        private const int MaxDepth = 200;

        public static JsonValue Parse(string text)
        {
            if (text == null) throw new JsonException("no input", 0, 1, 1);
            var cursor = new Cursor(text);
            cursor.SkipWhitespace();
            // An empty or all-whitespace string reaches ParseValue already at the end and fails
            // with "unexpected end of input".
            JsonValue value = ParseValue(ref cursor, 0);
            cursor.SkipWhitespace();
            // Only one root value is allowed, so "1 2" or "{}x" throws here at the first extra
            // character.
            if (!cursor.AtEnd) throw cursor.Error("unexpected trailing content");
            return value;
        }

        private static JsonValue ParseValue(ref Cursor p, int depth)
        {
            // The depth is checked before any character is looked at, so even a scalar past the
            // limit fails.
            if (depth > MaxDepth) throw p.Error("nesting too deep");
            if (p.AtEnd) throw p.Error("unexpected end of input");

            char c = p.Current;
            // Only the first character picks the branch. The literal cases see just one letter,
            // and Expect checks the rest, so "tru" or "trux" fail inside Expect.
            switch (c)
            {
                case '{':
                    return ParseObject(ref p, depth);
                case '[':
                    return ParseArray(ref p, depth);
                case '"':
                    return JsonValue.Str(ParseString(ref p));
                case 't':
                    p.Expect("true");
                    return JsonValue.Bool(true);
                case 'f':
                    p.Expect("false");
                    return JsonValue.Bool(false);
                case 'n':
                    p.Expect("null");
                    return JsonValue.Null;
            }
            // A leading '+' or '.' does not start a number and falls through to the error below.
            if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber(ref p);
            throw p.Error("unexpected character '" + c + "'");
        }

        private static JsonValue ParseObject(ref Cursor p, int depth)
        {
            JsonValue obj = JsonValue.NewObject();
            p.Advance();
            p.SkipWhitespace();
            // The empty object is handled before the loop, because the loop requires a member name
            // and would reject "{}".
            if (p.TryConsume('}')) return obj;

            // After a ',' the loop again demands a '"', so a trailing comma as in {"a":1,} fails
            // with "expected a member name".
            do
            {
                p.SkipWhitespace();
                if (p.AtEnd || p.Current != '"') throw p.Error("expected a member name");
                string name = ParseString(ref p);
                p.SkipWhitespace();
                if (!p.TryConsume(':')) throw p.Error("expected ':' after the member name");
                p.SkipWhitespace();
                // A repeated name goes through the JsonValue indexer, which replaces the value and
                // keeps the name at its first position, so {"a":1,"a":2} yields one member, a = 2.
                obj[name] = ParseValue(ref p, depth + 1);
                p.SkipWhitespace();
            } while (p.TryConsume(','));

            // Reached when a member is not followed by ','. Anything other than '}' here, such as
            // a missing comma, throws.
            if (p.TryConsume('}')) return obj;
            throw p.Error("expected ',' or '}'");
        }

        private static JsonValue ParseArray(ref Cursor p, int depth)
        {
            JsonValue array = JsonValue.NewArray();
            p.Advance();
            p.SkipWhitespace();
            if (p.TryConsume(']')) return array;

            // After a ',' the loop calls ParseValue, which must find a value, so [1,] fails with
            // "unexpected character ']'".
            do
            {
                p.SkipWhitespace();
                array.Add(ParseValue(ref p, depth + 1));
                p.SkipWhitespace();
            } while (p.TryConsume(','));

            if (p.TryConsume(']')) return array;
            throw p.Error("expected ',' or ']'");
        }

        private static string ParseString(ref Cursor p)
        {
            // This skips the opening quote. Callers reach this method only when the current
            // character is '"'.
            p.Advance();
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
                // Raw characters below U+0020 must be escaped. DEL and all higher characters are
                // copied unchanged.
                if (c < ' ') throw p.Error("unescaped control character in a string");
                if (c != '\\')
                {
                    sb.Append(c);
                    p.Advance();
                    continue;
                }

                // The backslash and then the escape letter are consumed before the switch, so an
                // invalid-escape error reports the position just after the letter.
                p.Advance();
                if (p.AtEnd) throw p.Error("unterminated escape");
                char escape = p.Current;
                p.Advance();
                switch (escape)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u': sb.Append(ParseHex4(ref p)); break;
                    default: throw p.Error("invalid escape '\\" + escape + "'");
                }
            }
        }

        private static char ParseHex4(ref Cursor p)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                if (p.AtEnd) throw p.Error("truncated \\u escape");
                char c = p.Current;
                int digit;
                if (c >= '0' && c <= '9') digit = c - '0';
                else if (c >= 'a' && c <= 'f') digit = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') digit = c - 'A' + 10;
                else throw p.Error("invalid hex digit in \\u escape");
                // This builds the code unit one hex digit at a time, high digit first. For "00e9"
                // the digits 0, 0, 14, 9 give ((0*16+0)*16+14)*16+9 = 233. Four digits never
                // exceed 0xFFFF, so the cast to char cannot lose bits.
                value = (value << 4) | digit;
                p.Advance();
            }
            return (char)value;
        }

        private static JsonValue ParseNumber(ref Cursor p)
        {
            // The start is recorded so that Slice can return the token verbatim. The checks below
            // only walk over the characters and never convert them.
            int start = p.Offset;
            if (p.Current == '-') p.Advance();
            if (p.AtEnd) throw p.Error("truncated number");

            // A leading 0 stands alone. "012" reads as "0", and the '1' is left to the caller,
            // which then throws.
            if (p.Current == '0')
            {
                p.Advance();
            }
            else if (p.Current >= '1' && p.Current <= '9')
            {
                while (!p.AtEnd && p.Current >= '0' && p.Current <= '9') p.Advance();
            }
            else
            {
                // Reached after a '-' that is not followed by a digit, such as "-x", because
                // ParseValue sends only '-' or a digit here.
                throw p.Error("expected a digit");
            }

            // A fraction needs at least one digit after the '.', so "1." fails.
            if (!p.AtEnd && p.Current == '.')
            {
                p.Advance();
                if (p.AtEnd || p.Current < '0' || p.Current > '9')
                    throw p.Error("expected a digit after '.'");
                while (!p.AtEnd && p.Current >= '0' && p.Current <= '9') p.Advance();
            }

            // An exponent takes an optional sign and then at least one digit. "1e" and "1e+" fail,
            // while "1E-07" passes.
            if (!p.AtEnd && (p.Current == 'e' || p.Current == 'E'))
            {
                p.Advance();
                if (!p.AtEnd && (p.Current == '+' || p.Current == '-')) p.Advance();
                if (p.AtEnd || p.Current < '0' || p.Current > '9')
                    throw p.Error("expected a digit in the exponent");
                while (!p.AtEnd && p.Current >= '0' && p.Current <= '9') p.Advance();
            }

            // The number is kept as text, for example "-12.50e+3", so nothing is rounded here.
            // Conversion happens only in JsonValue's AsLong and AsDouble.
            return JsonValue.RawNumber(p.Slice(start));
        }

        // Position in the text, with line and column kept for error messages.
        private struct Cursor
        {
            private readonly string _s;
            private int _i;
            /// <summary>
            /// Line and column are 1-based. Only '\n' counts as a line break, so "\r\n" advances
            /// one line. Columns count UTF-16 units.
            /// </summary>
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
            /// <summary>
            /// This throws at the end of the text, so every caller checks AtEnd first.
            /// </summary>
            public char Current { get { return _s[_i]; } }
            public int Offset { get { return _i; } }

            public void Advance()
            {
                // At the end this does nothing, so repeated calls cannot run past the text.
                if (_i >= _s.Length) return;
                if (_s[_i] == '\n')
                {
                    _line++;
                    _col = 1;
                }
                else
                {
                    _col++;
                }
                _i++;
            }

            public void SkipWhitespace()
            {
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    // Only the four JSON whitespace characters are skipped. Other Unicode spaces
                    // stay and are later rejected as unexpected characters.
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
                    Advance();
                }
            }

            public bool TryConsume(char c)
            {
                if (_i < _s.Length && _s[_i] == c)
                {
                    Advance();
                    return true;
                }
                return false;
            }

            public void Expect(string literal)
            {
                // The length test comes first, so CompareOrdinal never reads past the text. The
                // literal is compared in place, without taking a substring.
                if (_i + literal.Length > _s.Length
                    || string.CompareOrdinal(_s, _i, literal, 0, literal.Length) != 0)
                    throw Error("expected '" + literal + "'");
                // Stepping one character at a time keeps the line and column counts right.
                for (int i = 0; i < literal.Length; i++) Advance();
            }

            /// <summary>
            /// Returns the text from the given offset up to the current position, without the
            /// current character.
            /// </summary>
            public string Slice(int from) { return _s.Substring(from, _i - from); }

            public JsonException Error(string message)
            {
                // The error is placed at the cursor's current position, which lies after
                // everything already consumed.
                return new JsonException(message, _i, _line, _col);
            }
        }
    }
}
