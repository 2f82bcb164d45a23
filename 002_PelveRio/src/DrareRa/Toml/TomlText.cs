using System.Collections.Generic;
using System.Text;

namespace DrareRa.Toml
{
    /// <summary>
    /// Renders TOML values for insertion into a document.
    /// </summary>
    public static class TomlText
    {
        /// <summary>
        /// A table header or dotted key from its parts, each part written as Key
        /// writes it.
        /// </summary>
        public static string KeyPath(params string[] parts)
        {
            // Each part is quoted on its own, so KeyPath("task", "a b") gives task.'a b'.
            var sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('.');
                sb.Append(Key(parts[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A key as TOML allows it bare, quoting only when it has to.
        /// </summary>
        public static string Key(string key)
        {
            // A null or empty key becomes '', since the parser refuses an empty bare part.
            if (string.IsNullOrEmpty(key)) return "''";
            bool bare = true;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // Same set the parser accepts bare; anything else, a dot included, is quoted so
                // the key reads back as one part.
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                          || c == '_' || c == '-';
                if (!ok) { bare = false; break; }
            }
            return bare ? key : String(key);
        }

        /// <summary>
        /// A string value: a literal string when one can hold it, otherwise a basic
        /// string with escapes. Null is written as an empty string.
        /// </summary>
        public static string String(string value)
        {
            if (value == null) return "''";
            // Literal strings have no escapes, so a value holding a single quote or a control
            // character cannot be written as one.
            bool plain = value.IndexOf('\'') < 0;
            if (plain)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    // Tab counts as a control character here, so "a\tb" takes the basic form.
                    if (c < 0x20 || c == 0x7F) { plain = false; break; }
                }
            }
            if (plain) return "'" + value + "'";

            var sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == 0x7F) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Null gives [] and null elements become ''.
        /// </summary>
        public static string StringArray(IEnumerable<string> values)
        {
            var sb = new StringBuilder();
            sb.Append('[');
            bool first = true;
            if (values != null)
            {
                foreach (var v in values)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    sb.Append(String(v));
                }
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
