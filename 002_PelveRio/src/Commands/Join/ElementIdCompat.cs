using System.Reflection;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// Cross-version Revit ElementId value accessor.
    ///
    /// This helper looks up the property via reflection and prefers `Value`
    /// (the 64-bit accessor), falling back to `IntegerValue` only for legacy
    /// environments. Either way the caller gets a long value with no
    /// compile-time dependency on either property.
    /// </summary>
    public static class ElementIdCompat
    {
        /// <summary>
        /// Both lookups run once per process; a null result means that property does not exist on
        /// the loaded Revit API, and GetIdValue then skips it.
        /// </summary>
        private static readonly PropertyInfo? _piValue        = typeof(Autodesk.Revit.DB.ElementId).GetProperty("Value",        BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo? _piIntegerValue = typeof(Autodesk.Revit.DB.ElementId).GetProperty("IntegerValue", BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Returns ElementId as a long without depending on either `Value` or
        /// `IntegerValue` at compile time. Returns 0 for null ids.
        /// </summary>
        public static long GetIdValue(Autodesk.Revit.DB.ElementId? id)
        {
            if (id == null) return 0L;

            if (_piValue != null)
            {
                object v = _piValue.GetValue(id)!;
                // Only a boxed long is accepted here; any other runtime type falls through to the
                // IntegerValue path.
                if (v is long lv) return lv;
            }

            if (_piIntegerValue != null)
            {
                object v = _piIntegerValue.GetValue(id)!;
                if (v is int iv) return iv;
            }

            // Neither property produced a usable number, so callers see 0, the same value as a
            // null id.
            return 0L;
        }
    }
}
