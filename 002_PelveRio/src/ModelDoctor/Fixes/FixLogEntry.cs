namespace PelveRio.ModelDoctor.Fixes
{
    /// <summary>One fix-log record: timestamp, project name, fix title and count.</summary>
    public sealed class FixLogEntry
    {
        /// <summary>
        /// Timestamp text; its format is set by whoever writes the entry.
        /// </summary>
        public string Ts { get; set; }
        public string Project { get; set; }
        public string Fix { get; set; }
        public int Count { get; set; }
    }
}
