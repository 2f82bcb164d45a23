using System;

namespace DrareRa.Toml
{
    /// <summary>
    /// A .toml file that cannot be read, or an edit that would make one unreadable.
    /// Carries where the problem is, so the message can point somewhere useful.
    /// </summary>
    public sealed class TomlException : Exception
    {
        public int Offset { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }

        /// <summary>
        /// The position is appended to the message, so Message already names the line and column;
        /// Commit passes zeros for both.
        /// </summary>
        public TomlException(string message, int offset, int line, int column)
            : base(message + " (line " + line + ", column " + column + ")")
        {
            Offset = offset;
            Line = line;
            Column = column;
        }
    }
}
