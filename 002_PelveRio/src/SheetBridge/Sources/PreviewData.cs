/*
 * Carries a source preview as rows of formatted cells, plus column widths and row heights in feet
 * that the auto-fit helpers fill in or widen. Merged areas are marked cell by cell.
 */
using System.Collections.Generic;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// A grid of preview cells read from a source, with optional sizing and
    /// thumbnail information.
    /// </summary>
    public sealed class PreviewData
    {
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public bool WasTruncated { get; set; }
        public int FullRowCount { get; set; }
        public int FullColumnCount { get; set; }
        public List<double> ColumnWidthsFt { get; set; }
        public List<double> RowHeightsFt { get; set; }
        public string ThumbnailImagePath { get; set; }
        /// <summary>
        /// The grid is indexed as [row][column]. Column auto-fit reads rows below RowCount and
        /// skips a column past a shorter row's end, so rows may differ in length.
        /// </summary>
        public List<List<PreviewCell>> Cells { get; set; } = new List<List<PreviewCell>>();
    }

    public sealed class PreviewCell
    {
        public bool IsNumeric { get; set; }
        public bool IsBold { get; set; }
        public string BackgroundHex { get; set; }
        public string ForegroundHex { get; set; }
        /// <summary>
        /// When null, column auto-fit measures the cell at 11 pt.
        /// </summary>
        public double? FontSizePt { get; set; }
        public string FontName { get; set; }
        public CellHAlign HAlign { get; set; }
        public bool IsCoveredByMerge { get; set; }
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Column auto-fit skips cells with ColSpan above 1, along with cells that are covered by a
        /// merge.
        /// </summary>
        public int ColSpan { get; set; } = 1;
        public int RowSpan { get; set; } = 1;
    }
}
