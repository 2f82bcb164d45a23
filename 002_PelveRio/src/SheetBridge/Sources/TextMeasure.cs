using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Measures how wide (in millimetres) a string of text would render at a
    /// given font + size, so callers can size a column/cell to actually fit
    /// its longest cell instead of guessing from character counts (see
    /// <see cref="PreviewDataAutoFit"/>).
    ///
    /// The em size is derived from the font's cap height so that the visible
    /// capital height matches the requested point size; the width comes from
    /// <see cref="FormattedText"/>. Returns <c>false</c> when the text can't
    /// be measured, signalling the caller to fall back to its own estimate.
    /// </summary>
    internal static class TextMeasure
    {
        /// <summary>
        /// Millimetres of visible capital height per font point.
        /// </summary>
        internal const double MmPerExcelPoint = 0.272;
        /// <summary>One millimetre expressed in WPF's 96-DPI device-independent pixels (96/25.4).</summary>
        const double DipPerMm = 96.0 / 25.4;

        /// <summary>
        /// Headroom applied to the measured width, since renderer and measurer
        /// can disagree slightly at odd font sizes.
        /// </summary>
        const double SafetyFactor = 1.04;

        /// <summary>
        /// Measures <paramref name="text"/> and returns <c>true</c> with its
        /// width in millimetres on success, or <c>false</c> (leaving
        /// <paramref name="widthMm"/> at 0) when the text can't be measured,
        /// in which case the caller should fall back to its own estimate.
        /// </summary>
        public static bool TryWidthMm(string text, string fontName, double sizePt, bool bold, out double widthMm)
        {
            widthMm = 0;
            // Empty text succeeds with a width of 0, which the autofit caller treats as nothing to
            // widen.
            if (string.IsNullOrEmpty(text)) return true;
            if (sizePt <= 0) return false;

            try
            {
                var typeface = new Typeface(
                    new FontFamily(string.IsNullOrWhiteSpace(fontName) ? "Calibri" : fontName),
                    FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal);

                // Cap height as a fraction of the em; 0.7 is used when the glyph
                // typeface can't be read or reports an implausible value.
                double capsHeightUnits = 0.7;
                // Values outside 0.1 to 1.0 are rejected to prevent a near-zero divisor that would
                // blow up the em size.
                if (typeface.TryGetGlyphTypeface(out GlyphTypeface gt)
                    && gt.CapsHeight > 0.1 && gt.CapsHeight < 1.0)
                    capsHeightUnits = gt.CapsHeight;

                // For example, 11pt with a 0.7 cap height gives 11 × 0.272 / 0.7, about 4.27 mm
                // em, or about 16.2 DIP.
                double dip = sizePt * MmPerExcelPoint / capsHeightUnits * DipPerMm;
                if (dip <= 0 || double.IsNaN(dip) || double.IsInfinity(dip)) return false;

                var ft = new FormattedText(
                    text,
                    CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    dip,
                    System.Windows.Media.Brushes.Black,
                    pixelsPerDip: 1.0);

                // Trailing spaces are counted so text ending in spaces still fits its column.
                double widthDip = ft.WidthIncludingTrailingWhitespace;
                if (double.IsNaN(widthDip) || double.IsInfinity(widthDip) || widthDip < 0)
                    return false;

                double widthMmMeasured = widthDip / DipPerMm;

                // For example, 40 mm measured becomes 41.6 mm.
                widthMm = widthMmMeasured * SafetyFactor;
                return true;
            }
            catch
            {
                // Any font or rendering failure is reported as unmeasurable, so the caller falls
                // back to its estimate.
                return false;
            }
        }
    }
}
