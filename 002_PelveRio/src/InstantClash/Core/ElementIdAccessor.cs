/*
 * Reads an ElementId's numeric value as a long through reflection, so the code compiles whether
 * ElementId exposes Value, IntegerValue or both.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;

namespace PelveRio.InstantClash.Core
{
    /// <summary>
    /// Compile-safe accessor for ElementId's integer value that works across Revit 2024
    /// (IntegerValue) and 2025+ (Value).
    /// </summary>
    internal static class ElementIdAccessor
    {
        private static readonly PropertyInfo _valueProp;
        private static readonly PropertyInfo _intValueProp;

        /// <summary>
        /// Both properties are looked up once; either may be null if ElementId lacks it.
        /// </summary>
        static ElementIdAccessor()
        {
            var t = typeof(ElementId);
            _valueProp = t.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
            _intValueProp = t.GetProperty("IntegerValue", BindingFlags.Public | BindingFlags.Instance);
        }

        public static long AsLong(ElementId id)
        {
            if (id == null) return -1;
            // Value is tried first; if it is missing or throws, IntegerValue is tried, and -1 is
            // returned for a null id or when neither works.
            if (_valueProp != null)
            {
                try { return Convert.ToInt64(_valueProp.GetValue(id)); } catch { }
            }
            if (_intValueProp != null)
            {
                try { return Convert.ToInt64(_intValueProp.GetValue(id)); } catch { }
            }
            return -1;
        }

        public static string AsDisplay(ElementId id)
        {
            // A null or unreadable id displays as "-1".
            return AsLong(id).ToString();
        }
    }
}
