/*
 * Converts a Revit parameter to display text whatever its storage type. It returns an empty string
 * instead of null for a missing element, a blank name, a missing parameter, an unset string or an
 * invalid element id, so callers can join results without checks.
 */
using System;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Core.Revit
{
    public static class RevitParamReader
    {
        public static string GetParamAsString(Element e, string paramName)
        {
            if (e == null || string.IsNullOrWhiteSpace(paramName)) return "";
            return AsString(e.LookupParameter(paramName));
        }

        public static string AsString(Parameter p)
        {
            if (p == null) return "";
            switch (p.StorageType)
            {
                case StorageType.String:  return p.AsString() ?? "";
                case StorageType.Integer: return p.AsInteger().ToString();
                // Double parameters prefer Revit's formatted value with units, and fall back to
                // the raw number only when that text is null.
                case StorageType.Double:  return p.AsValueString() ?? p.AsDouble().ToString();
                case StorageType.ElementId:
                    var id = p.AsElementId();
                    return id == ElementId.InvalidElementId ? "" : id.ToString();
                default:                  return "";
            }
        }
    }
}
