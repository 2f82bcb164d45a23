/*
 * Carries the settings RebarMarkEngine reads: scope, bucket basis, numbering start, step and
 * minimum width, length tolerance, mark storage, mode, order, and a prefix and suffix that may
 * hold {Parameter} tokens.
 */
using System.Globalization;

namespace PelveRio.RebarNumbering.Models
{
    public class RebarNumberingOptions
    {
        public RebarScope Scope;
        public AssignmentBasis Basis;

        public int    StartNumber = 1;
        public int    Increment   = 1;
        public int    MinDigits   = 1;

        /// <summary>Length tolerance used when comparing rebars, in mm.</summary>
        public double LengthToleranceMm = 5.0;

        public MarkStorage Storage;
        public NumberingMode Mode;
        public NumberingOrder Order;

        public string Prefix = "";
        public string Suffix = "";
        /// <summary>
        /// MinDigits 3 turns 7 into "007". A MinDigits of 1 or less adds no padding.
        /// </summary>
        public string FormatNumber(int n)
            => MinDigits > 1 ? n.ToString("D" + MinDigits, CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Prefix and suffix are concatenated raw here, so {Parameter} tokens appear literally
        /// instead of being resolved as the engine does.
        /// </summary>
        public string PreviewMark(int n) => (Prefix ?? string.Empty) + FormatNumber(n) + (Suffix ?? string.Empty);
    }
}
