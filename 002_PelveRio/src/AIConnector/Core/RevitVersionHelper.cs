using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Bridges the ElementId/Int-width difference between Revit versions and
    /// reads version information from the host application.
    /// </summary>
    internal static class RevitVersionHelper
    {
        private static PropertyInfo? _elementIdValueProp;
        private static PropertyInfo? _elementIdIntegerValueProp;
        /// <summary>
        /// Probing happens once per process; afterwards the two cached properties stay fixed, null
        /// when the member is absent.
        /// </summary>
        private static bool _elementIdProbed;


        // -- ElementId -------------------------------------------------------------------------

        /// <summary>
        /// Safe numeric id for ElementId on BOTH API lines, encoded as long:
        /// the Value property where it exists, otherwise IntegerValue widened to long.
        /// Uses reflection so the same source compiles and runs against either
        /// API line without direct references to a missing member. Returns -1 when
        /// no id can be read.
        /// </summary>
        public static long IdToLong(ElementId? id)
        {
            if (id == null) { return -1; }
            EnsureElementIdProbed();
            try
            {
                // Value is tried first and may be long or int; IntegerValue is used only when
                // Value is missing or yields another type.
                if (_elementIdValueProp != null)
                {
                    var value = _elementIdValueProp.GetValue(id);
                    if (value is long l) { return l; }
                    if (value is int i) { return i; }
                }
                if (_elementIdIntegerValueProp != null)
                {
                    var value = _elementIdIntegerValueProp.GetValue(id);
                    if (value is int i) { return i; }
                }
            }
            catch { }
            // -1 is also returned when a getter throws, so callers cannot tell a failure from a
            // genuine id of -1.
            return -1;
        }

        private static void EnsureElementIdProbed()
        {
            if (_elementIdProbed) { return; }
            try
            {
                _elementIdValueProp = typeof(ElementId).GetProperty("Value");
                _elementIdIntegerValueProp = typeof(ElementId).GetProperty("IntegerValue");
            }
            catch { }
            finally { _elementIdProbed = true; }
        }

        // -- Revit application ----------------------------------------------------------

        /// <summary>
        /// Parses the major Revit version (e.g. 2024, 2025, 2026) from the host
        /// application's VersionNumber; 0 when it is unavailable.
        /// </summary>
        public static int GetRevitVersionNumber(UIApplication? uiApp)
        {
            if (uiApp?.Application == null) { return 0; }
            // A VersionNumber that is not a plain integer yields 0, which the shim treats as the
            // modern API line.
            if (int.TryParse(uiApp.Application.VersionNumber, out var n)) { return n; }
            return 0;
        }

        /// <summary>
        /// Revit VersionBuild string (e.g. "20240126_1600(x64)").
        /// </summary>
        public static string GetRevitBuildVersion(UIApplication? uiApp)
        {
            try { return uiApp?.Application?.VersionBuild ?? ""; } catch { return ""; }
        }

        /// <summary>e.g. "Autodesk Revit 2026" — handy for diagnostics/logging.</summary>
        public static string GetRevitProductName(UIApplication? uiApp)
        {
            try { return uiApp?.Application?.VersionName ?? "Revit"; } catch { return "Revit"; }
        }
    }
}
