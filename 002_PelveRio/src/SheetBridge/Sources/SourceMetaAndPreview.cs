using System.Collections.Generic;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Lightweight metadata about a source: its worksheets and per-worksheet
    /// details such as named ranges, used range and print area.
    /// </summary>
    public sealed class SourceMeta
    {
        public List<string> Worksheets { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by worksheet name; the Word reader uses a single "__word__" key for the whole
        /// document.
        /// </summary>
        public Dictionary<string, WorksheetMeta> WorksheetDetails { get; set; } = new Dictionary<string, WorksheetMeta>();
    }

    /// <summary>
    /// Used counts are only meaningful when HasUsedRange is true.
    /// </summary>
    public sealed class WorksheetMeta
    {
        public List<string> NamedRanges { get; set; } = new List<string>();
        public bool HasUsedRange { get; set; }
        public bool HasPrintArea { get; set; }

        /// <summary>
        /// Number of rows in this worksheet's used range (see
        /// <see cref="HasUsedRange"/>).
        /// </summary>
        public int UsedRowCount { get; set; }
        /// <summary><see cref="UsedRowCount"/>, for columns.</summary>
        public int UsedColumnCount { get; set; }
    }
}
