using System.Collections.Generic;
using System.Globalization;

namespace PelveRio.RebarNumbering.Models
{
    /// <summary>One group of identical rebars with its mark and total length.</summary>
    public class RebarMarkRow
    {
        public string Assignment { get; set; }      // assignment bucket, "Whole Project" when no basis is used
        public string Mark { get; set; }
        public string Diameter { get; set; }        // e.g. "Ø12"
        public string Shape { get; set; }           // shape name
        public int    BarCount { get; set; }        // individual bar count summed over the grouped elements
        /// <summary>
        /// Counts elements, while BarCount counts the bars inside them.
        /// </summary>
        public int    PositionCount { get; set; }   // how many Rebar elements were grouped
        public double SingleLengthMm { get; set; }  // representative single length
        public double MinLengthMm { get; set; }
        public double MaxLengthMm { get; set; }
        /// <summary>
        /// Metres, converted from the summed millimetre total of each element.
        /// </summary>
        public double TotalLengthM { get; set; }    // sum over the whole group
        /// <summary>
        /// Holds the same list as the engine's group, not a copy.
        /// </summary>
        public List<long> ElementIds { get; set; } = new List<long>();
        public string Signature { get; set; }       // diagnostics

        public string AssignmentDisplay => string.IsNullOrEmpty(Assignment) ? "—" : Assignment;

        public string SingleLengthDisplay
        {
            get
            {
                // A length of zero or less means unknown and is shown as a dash.
                if (SingleLengthMm <= 0) return "—";
                var s = SingleLengthMm.ToString("0", CultureInfo.InvariantCulture);
                // The range is shown only when min and max differ by more than 1 mm, e.g. "2500
                // (2480–2520)".
                if (MaxLengthMm - MinLengthMm > 1.0)
                    s += " (" + MinLengthMm.ToString("0", CultureInfo.InvariantCulture) + "–" + MaxLengthMm.ToString("0", CultureInfo.InvariantCulture) + ")";
                return s;
            }
        }
        public string TotalLengthDisplay =>
            TotalLengthM > 0 ? TotalLengthM.ToString("0.00", CultureInfo.InvariantCulture) : "—";
    }
}
