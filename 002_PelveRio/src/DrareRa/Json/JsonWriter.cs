// JsonWriter.cs - turns JsonValue trees back into text.
using System.Text;

namespace DrareRa.Json
{
    /// <summary>
    /// Members keep their order, numbers are written from RawText as they were read, and strings
    /// are escaped. Indented output uses two spaces per level.
    /// </summary>
    internal static class JsonWriter
    {
        /// <summary>
        /// A null root is written as null, so Write(null, false) returns "null". One builder is
        /// passed down through the recursive WriteValue calls together with the current depth.
        /// </summary>
        public static string Write(JsonValue v, bool indented)
        {
            var sb = new StringBuilder();
            WriteValue(sb, v ?? JsonValue.Null, indented, 0);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, JsonValue v, bool indented, int depth)
        {
            // A Kind outside these six cases writes nothing.
            switch (v.Kind)
            {
                case JsonKind.Null: sb.Append("null"); return;
                case JsonKind.Bool: sb.Append(v.AsBool ? "true" : "false"); return;
                // RawText is appended unchanged, so a number read as 1.50 is written as 1.50 and
                // not reformatted.
                case JsonKind.Number: sb.Append(v.RawText); return;
                case JsonKind.String: WriteString(sb, v.AsString); return;
                case JsonKind.Array:
                    sb.Append('[');
                    for (int i = 0; i < v.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, indented, depth + 1);
                        WriteValue(sb, v[i], indented, depth + 1);
                    }
                    // An empty array gets no line break and prints as [] even when indented. A
                    // non-empty array closes on its own line at the parent's depth.
                    if (v.Count > 0) NewLine(sb, indented, depth);
                    sb.Append(']');
                    return;
                case JsonKind.Object:
                    sb.Append('{');
                    bool first = true;
                    foreach (var member in v.Members())
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, indented, depth + 1);
                        WriteString(sb, member.Key);
                        // Example: {"a":[1]} written indented gives "{", a newline and two spaces,
                        // "a": [", a newline and four spaces, "1", a newline and two spaces, "]",
                        // and then a newline and "}".
                        sb.Append(indented ? ": " : ":");
                        WriteValue(sb, member.Value, indented, depth + 1);
                    }
                    if (!first) NewLine(sb, indented, depth);
                    sb.Append('}');
                    return;
            }
        }

        private static void NewLine(StringBuilder sb, bool indented, int depth)
        {
            if (!indented) return;
            sb.Append('\n').Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
