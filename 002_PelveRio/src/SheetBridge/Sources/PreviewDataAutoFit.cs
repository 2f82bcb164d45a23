using System;
using System.Collections.Generic;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Helpers that turn <see cref="PreviewData"/>'s character-count-derived
    /// column widths into widths that fit the text, using real text measurement.
    /// </summary>
    public static class PreviewDataAutoFit
    {
        /// <summary>Estimated advance width per character at 11pt, used when measurement isn't possible.</summary>
        private const double WideMdwMm = 2.1;
        /// <summary>Fallback advance-width multiplier for bold text when measurement isn't possible.</summary>
        private const double BoldFactor = 1.1;
        /// <summary>Cell padding added to the measured text width.</summary>
        private const double PaddingMm = 5.0;
        /// <summary>
        /// One foot is 304.8 mm, so 10 mm becomes about 0.0328 ft.
        /// </summary>
        private const double MmToFt = 1.0 / 304.8;
        /// <summary>
        /// Default column width in millimetres, about 0.0555 ft once converted.
        /// </summary>
        private const double DefaultColMm = 16.93;
        private const double DefaultRowFt = 0.0182;

        /// <summary>
        /// Fills in <see cref="PreviewData.ColumnWidthsFt"/> /
        /// <see cref="PreviewData.RowHeightsFt"/> with default sizes when they
        /// are missing or shorter than the grid. Does nothing once the lists
        /// are long enough, so it is safe to call repeatedly.
        /// </summary>
        public static void EnsureSizingFallbacks(PreviewData data)
        {
            if (data == null) return;
            // A list shorter than the grid is replaced wholesale with defaults, so any
            // caller-provided widths in a short list are lost, not padded.
            if (data.ColumnWidthsFt == null || data.ColumnWidthsFt.Count < data.ColumnCount)
            {
                data.ColumnWidthsFt = new List<double>(data.ColumnCount);
                for (int c = 0; c < data.ColumnCount; c++)
                    data.ColumnWidthsFt.Add(DefaultColMm * MmToFt);
            }
            if (data.RowHeightsFt == null || data.RowHeightsFt.Count < data.RowCount)
            {
                data.RowHeightsFt = new List<double>(data.RowCount);
                for (int r = 0; r < data.RowCount; r++)
                    data.RowHeightsFt.Add(DefaultRowFt);
            }
        }

        /// <summary>
        /// Re-measures each column's width using the column's longest cell
        /// (honoring its font size + bold flag), taking the max of that and
        /// the caller-provided character-count-derived width so this only
        /// ever *widens*, never narrows, an existing estimate.
        /// </summary>
        public static void ApplyAutoFitColumnWidths(PreviewData data)
        {
            if (data == null || data.ColumnCount == 0) return;
            // Guarantees ColumnWidthsFt has at least ColumnCount entries before it is indexed
            // below.
            EnsureSizingFallbacks(data);
            for (int c = 0; c < data.ColumnCount; c++)
            {
                double measuredMm = MeasureWidestCellMm(data, c);
                // Zero means every cell in the column was empty, merged-over or spanning, so the
                // existing width stays.
                if (measuredMm <= 0) continue;
                // For example, 40 mm of text plus 5 mm padding gives 45 / 304.8, about 0.148 ft.
                double wantedFt = (measuredMm + PaddingMm) * MmToFt;
                if (wantedFt > data.ColumnWidthsFt[c])
                    data.ColumnWidthsFt[c] = wantedFt;
            }
        }

        private static double MeasureWidestCellMm(PreviewData data, int c)
        {
            // Tracks the 8 longest cells by character count for the exact-measurement
            // pass below; see TextMeasure.TryWidthMm.
            var longest = new List<PreviewCell>(9);
            double fallbackMaxMm = 0;
            for (int r = 0; r < data.RowCount; r++)
            {
                var row = data.Cells[r];
                // Rows may be ragged; a row too short to reach this column is skipped.
                if (c >= row.Count) continue;
                var cell = row[c];
                // Spanning cells are excluded because their text is spread over several columns
                // and would overwidth this one.
                if (cell.IsCoveredByMerge || cell.ColSpan > 1)
                    continue;
                string text = cell.Text ?? "";
                int len = text.Length;
                if (len == 0) continue;
                double cellFontPt = cell.FontSizePt ?? 11.0;
                // Scales the 11pt estimate linearly: a 22pt cell gets 4.2 mm per character, bold
                // raises it to 4.62 mm.
                double fallback = WideMdwMm * (cellFontPt / 11.0);
                if (cell.IsBold) fallback *= BoldFactor;
                double w = len * fallback;
                if (w > fallbackMaxMm) fallbackMaxMm = w;

                longest.Add(cell);
                // The list is capped at 9 entries, then trimmed back to 8, so the
                // exact-measurement pass costs at most 8 measurements per column.
                if (longest.Count > 8)
                {
                    // Drop whichever tracked entry is now shortest by character count,
                    // preserving the 8-longest invariant this list is maintained under.
                    int minIdx = 0;
                    for (int i = 1; i < longest.Count; i++)
                        if ((longest[i].Text ?? "").Length < (longest[minIdx].Text ?? "").Length)
                            minIdx = i;
                    longest.RemoveAt(minIdx);
                }
            }
            // Measure the actual width of each candidate and take the max; fall back
            // to the character-count estimate when nothing could be measured.
            double measuredMaxMm = 0;
            bool anyMeasured = false;
            foreach (var cell in longest)
            {
                if (TextMeasure.TryWidthMm(cell.Text, cell.FontName, cell.FontSizePt ?? 11.0,
                        cell.IsBold, out double mm))
                {
                    anyMeasured = true;
                    if (mm > measuredMaxMm) measuredMaxMm = mm;
                }
            }
            // Once any candidate is measured, the character-count estimate is ignored even if it
            // is larger.
            return anyMeasured ? measuredMaxMm : fallbackMaxMm;
        }
    }
}
