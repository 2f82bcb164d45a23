// Stand-in for Revit's API (RevitAPI): units and labels; lengths are stored in feet as Revit does, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("autodesk.unit.unit:fractionalInches-1.0.0");
        public static ForgeTypeId FeetFractionalInches { get; } = new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0");
        public static ForgeTypeId Kilograms { get; } = new ForgeTypeId("autodesk.unit.unit:kilograms-1.0.0");
        public static ForgeTypeId KilogramsPerMeter { get; } = new ForgeTypeId("autodesk.unit.unit:kilogramsPerMeter-1.0.0");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Currency { get; } = new ForgeTypeId("autodesk.spec.aec:currency-2.0.0");
        public static ForgeTypeId Mass { get; } = new ForgeTypeId("autodesk.spec.aec.structural:mass-2.0.0");
        public static ForgeTypeId MassPerUnitLength { get; } = new ForgeTypeId("autodesk.spec.aec.structural:massPerUnitLength-2.0.0");
        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:int64-2.0.0");
            public static ForgeTypeId NumberOfPoles { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:numberOfPoles-2.0.0");
        }
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:string-2.0.0");
            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:bool-1.0.0"); }
        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
            public static ForgeTypeId Image { get; } = new ForgeTypeId("autodesk.spec.reference:image-1.0.0");
            public static ForgeTypeId LoadClassification { get; } = new ForgeTypeId("autodesk.spec.reference:loadClassification-1.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Construction { get; } = new ForgeTypeId("autodesk.parameter.group:construction-1.0.0");
        public static ForgeTypeId Graphics { get; } = new ForgeTypeId("autodesk.parameter.group:graphics-1.0.0");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Any unit not matched here, Feet included, gets a factor of 1, so values pass through
        /// unchanged as feet.
        /// </summary>
        private static double Factor(ForgeTypeId u)
        {
            if (u == UnitTypeId.Meters) return 0.3048;
            if (u == UnitTypeId.Centimeters) return 30.48;
            if (u == UnitTypeId.Millimeters) return 304.8;
            if (u == UnitTypeId.SquareMeters) return 0.3048 * 0.3048;
            if (u == UnitTypeId.CubicMeters) return 0.3048 * 0.3048 * 0.3048;
            if (u == UnitTypeId.Degrees) return 180 / Math.PI;
            if (u == UnitTypeId.Inches || u == UnitTypeId.FractionalInches) return 12;
            return 1;
        }
        public static double ConvertFromInternalUnits(double v, ForgeTypeId unit) => v * Factor(unit);
        public static double ConvertToInternalUnits(double v, ForgeTypeId unit) => v / Factor(unit);
        public static double Convert(double v, ForgeTypeId from, ForgeTypeId to) => v / Factor(from) * Factor(to);
        public static bool IsUnit(ForgeTypeId id) => id != null && id.TypeId.StartsWith("autodesk.unit.unit:");
        /// <summary>
        /// Specs under "autodesk.spec.aec.structural:", such as Mass and MassPerUnitLength, give
        /// false here, while Revit treats them as measurable.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId id) => id != null && id.TypeId.StartsWith("autodesk.spec.aec:") && !id.TypeId.StartsWith("autodesk.spec:") && !id.TypeId.StartsWith("autodesk.spec.string") && !id.TypeId.StartsWith("autodesk.spec.reference");
        public static string GetTypeCatalogStringForUnit(ForgeTypeId id) => id.TypeId.Split(':').Last().Split('-')[0].ToUpperInvariant();
    }

    public static class LabelUtils
    {
        private static string Words(string s) => System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        public static string GetLabelFor(BuiltInParameter p) => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.ToString().Replace("_PARAM", "").Replace('_', ' ').ToLowerInvariant());
        public static string GetLabelFor(BuiltInCategory c) => Category.Of(c).Name;
        /// <summary>
        /// Labels come from the identifier text, so "squareMeters" becomes "square Meters", unlike
        /// Revit's localized display names.
        /// </summary>
        public static string GetLabelForSpec(ForgeTypeId id) => Words(id.TypeId.Split(':').Last().Split('-')[0]);
        public static string GetLabelForUnit(ForgeTypeId id) => Words(id.TypeId.Split(':').Last().Split('-')[0]);
        public static string GetLabelForSymbol(ForgeTypeId id) => Words(id.TypeId.Split(':').Last().Split('-')[0]);
        public static string GetLabelForGroup(ForgeTypeId id) => Words(id.TypeId.Split(':').Last().Split('-')[0]);
    }

    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _f = new Dictionary<ForgeTypeId, FormatOptions>();
        public Units(UnitSystem s) { }
        /// <summary>
        /// The unit system is ignored and every spec, angles and areas included, reports
        /// millimetres, unlike Revit, whose defaults depend on spec and unit system.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => _f.TryGetValue(spec, out var f) ? f : new FormatOptions(UnitTypeId.Millimeters);
    }
    public enum UnitSystem { Metric = 1 }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// The value is printed as given, still in internal units and with no unit symbol, whereas
        /// Revit converts to the document's display units first.
        /// </summary>
        public static string Format(Units units, ForgeTypeId spec, double value, bool forEditing) => value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// The parsed number is returned as typed, with no conversion to internal units as Revit
        /// does.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId spec, string text, out double value) => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
    }
}
