// JsonException.cs - a parse failure, with the place in the text where it happened.
namespace DrareRa.Json
{
    public sealed class JsonException : System.Exception
    {
        public int Offset { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }

        /// <summary>
        /// Line and column are 1-based and are also appended to the message, e.g. "unterminated
        /// string (line 3, column 7)".
        /// </summary>
        public JsonException(string message, int offset, int line, int column)
            : base(message + " (line " + line.ToString() + ", column " + column.ToString() + ")")
        {
            Offset = offset;
            Line = line;
            Column = column;
        }
    }
}
