/*
 * Reads length text typed by a user and converts it to meters, and formats meter values back into
 * a chosen Revit unit. An input may end with a unit suffix such as "mm", "ft" or a quote mark,
 * which picks the source unit. Without a suffix, the document's length display unit applies. The
 * number itself may use a dot or a comma as decimal separator, and the other character is treated
 * as a grouping mark. Unit labels and names map common length units directly and ask Revit's
 * LabelUtils for any others.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace PelveRio.Core.Utils
{
    internal static class LengthInput
    {
        /// <summary>
        /// Suffixes are tried in order and the first accepted one wins. The character check in
        /// TryParseAsMeters stops a short suffix from matching inside a longer word: "meters" at
        /// the end of "5 millimeters" follows 'i', so it is skipped until "millimeters" matches.
        /// </summary>
        private static readonly (string Suffix, ForgeTypeId Unit)[] _suffixes =
        {
            ("millimeters", UnitTypeId.Millimeters),
            ("millimeter", UnitTypeId.Millimeters),
            ("mm", UnitTypeId.Millimeters),
            ("centimeters", UnitTypeId.Centimeters),
            ("centimeter", UnitTypeId.Centimeters),
            ("cm", UnitTypeId.Centimeters),
            ("meters", UnitTypeId.Meters),
            ("meter", UnitTypeId.Meters),
            ("metre", UnitTypeId.Meters),
            ("metres", UnitTypeId.Meters),
            ("mt", UnitTypeId.Meters),
            ("m", UnitTypeId.Meters),
            ("feet", UnitTypeId.Feet),
            ("foot", UnitTypeId.Feet),
            ("ft", UnitTypeId.Feet),
            ("'", UnitTypeId.Feet),
            ("inches", UnitTypeId.Inches),
            ("inch", UnitTypeId.Inches),
            ("in", UnitTypeId.Inches),
            ("\"", UnitTypeId.Inches),
        };

        /// <summary>
        /// Returns the unit the document displays lengths in; a null document or any failure gives
        /// meters.
        /// </summary>
        public static ForgeTypeId GetProjectLengthUnit(Document doc)
        {
            try
            {
                return doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            }
            catch
            {
                return UnitTypeId.Meters;
            }
        }

        /// <summary>
        /// Short label for display. The fractional feet and inch formats share the plain "ft" and
        /// "in" labels; other units use Revit's label, or empty if that throws.
        /// </summary>
        public static string GetUnitLabel(ForgeTypeId unit)
        {
            if (unit == null)
                return string.Empty;
            if (unit == UnitTypeId.Millimeters)
                return "mm";
            if (unit == UnitTypeId.Centimeters)
                return "cm";
            if (unit == UnitTypeId.Meters)
                return "m";
            if (unit == UnitTypeId.Feet)
                return "ft";
            if (unit == UnitTypeId.FeetFractionalInches)
                return "ft";
            if (unit == UnitTypeId.Inches)
                return "in";
            if (unit == UnitTypeId.FractionalInches)
                return "in";
            try
            {
                return LabelUtils.GetLabelForUnit(unit);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Long unit name. Null means "meters", and an unmapped unit falls back to Revit's label
        /// and then to the short label.
        /// </summary>
        public static string GetUnitName(ForgeTypeId unit)
        {
            if (unit == null)
                return "meters";
            if (unit == UnitTypeId.Millimeters)
                return "millimeters";
            if (unit == UnitTypeId.Centimeters)
                return "centimeters";
            if (unit == UnitTypeId.Meters)
                return "meters";
            if (unit == UnitTypeId.Feet)
                return "feet";
            if (unit == UnitTypeId.FeetFractionalInches)
                return "feet";
            if (unit == UnitTypeId.Inches)
                return "inches";
            if (unit == UnitTypeId.FractionalInches)
                return "inches";
            try
            {
                return LabelUtils.GetLabelForUnit(unit);
            }
            catch
            {
                return GetUnitLabel(unit);
            }
        }

        /// <summary>
        /// Returns true only when a number was parsed and converted; on false, meters stays 0.
        /// </summary>
        public static bool TryParseAsMeters(string raw, ForgeTypeId projectUnit, out double meters)
        {
            meters = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            var s = raw.Trim();
            var from = projectUnit ?? UnitTypeId.Meters;
            var lower = s.ToLowerInvariant();
            foreach (var pair in _suffixes)
            {
                if (!lower.EndsWith(pair.Suffix, StringComparison.Ordinal))
                    continue;
                int cut = s.Length - pair.Suffix.Length;
                // A suffix with nothing before it, such as "mm" alone, leaves no number, so that
                // suffix is passed over and parsing later fails.
                if (cut <= 0)
                    continue;
                char before = s[cut - 1];
                // The suffix must follow a digit, space, dot or comma, so "12mm" and "12 mm" both
                // match "mm".
                if (!char.IsDigit(before) && before != ' ' && before != '.' && before != ',')
                    continue;
                s = s.Substring(0, cut).TrimEnd();
                from = pair.Unit;
                break;
            }
            // Example: "12mm" becomes "12" in millimeters, which is 0.012 m. With a feet project
            // unit, "3,5" becomes "3.5" ft, which is 1.0668 m.
            if (!double.TryParse(NormalizeNumber(s), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                return false;
            try
            {
                meters = UnitUtils.Convert(val, from, UnitTypeId.Meters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: 0.012 m with Millimeters and 4 decimals gives "12.0000 mm". A null unit formats
        /// in meters with no label.
        /// </summary>
        public static string FormatFromMeters(double meters, ForgeTypeId unit, int decimals = 4)
        {
            double val;
            try
            {
                val = UnitUtils.Convert(meters, UnitTypeId.Meters, unit ?? UnitTypeId.Meters);
            }
            catch
            {
                val = meters;
            }
            var label = GetUnitLabel(unit);
            var num = val.ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(label))
                return num + " " + label;
            return num;
        }

        /// <summary>
        /// The last dot or comma is the decimal mark and the other character is dropped. "1.234,5"
        /// becomes "1234.5", "1,234.5" becomes "1234.5", "1,234" becomes "1.234", and "1 000"
        /// becomes "1000".
        /// </summary>
        private static string NormalizeNumber(string s)
        {
            s = Regex.Replace(s, "\\s+", string.Empty);
            int lastDot = s.LastIndexOf('.');
            int lastComma = s.LastIndexOf(',');
            if (lastDot < 0 && lastComma < 0)
                return s;
            char decimalSep = lastDot >= lastComma ? '.' : ',';
            char groupSep = decimalSep == '.' ? ',' : '.';
            s = s.Replace(groupSep.ToString(), string.Empty);
            if (decimalSep == ',')
                s = s.Replace(',', '.');
            return s;
        }
    }
}
