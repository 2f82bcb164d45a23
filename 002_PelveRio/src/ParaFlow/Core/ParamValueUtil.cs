/*
 * Converts Revit parameter values to and from plain text for a spreadsheet round trip.
 * GetValueAsString reads doubles in the document's display units, and other storage types as
 * formatted or raw text. TrySetValueFromString parses text back according to storage type,
 * converting numbers from display units to internal units. Both methods use TryGetDisplayUnitId,
 * so a number written out and read back goes through the same unit.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.Core
{
    public static class ParamValueUtil
    {
        public static string GetValueAsString(Document doc, Parameter p)
        {
            if (p == null) return "";

            // Doubles are read in display units with round-trip "R" formatting and invariant
            // culture. For example, an internal length of 1 foot in a millimetre document becomes
            // "304.8". If no display unit applies, the raw internal value is written instead.
            if (p.StorageType == Autodesk.Revit.DB.StorageType.Double)
            {
                try
                {
                    var rawInternal = p.AsDouble();
                    var specType = p.Definition.GetDataType();
                    var displayUnitId = TryGetDisplayUnitId(doc, specType);
                    if (displayUnitId != null)
                    {
                        var display = UnitUtils.ConvertFromInternalUnits(rawInternal, displayUnitId);
                        return display.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                }

                try
                {
                    // This is reached when the spec is not measurable or the conversion threw, and
                    // it gives the unconverted internal number.
                    return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            try
            {
                // Blank formatted text falls through to the raw storage value, and so does an
                // element reference, whose formatted text is a name that cannot be written back.
                var valueString = p.AsValueString();
                if (p.StorageType != Autodesk.Revit.DB.StorageType.ElementId && !string.IsNullOrWhiteSpace(valueString))
                    return valueString;
            }
            catch
            {
            }

            // Raw storage values use invariant culture so TrySetValueFromString can parse them
            // back.
            try
            {
                switch (p.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        return p.AsString() ?? "";
                    case Autodesk.Revit.DB.StorageType.Integer:
                        return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case Autodesk.Revit.DB.StorageType.Double:
                        return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                    case Autodesk.Revit.DB.StorageType.ElementId:
                        // An element reference is written as its numeric id, which is the only
                        // ElementId form the setter accepts.
                        return PelveRio.Core.Utils.IdUtil.ToLong(p.AsElementId()).ToString(CultureInfo.InvariantCulture);
                    default:
                        return "";
                }
            }
            catch
            {
                return "";
            }
        }

        public static bool TrySetValueFromString(Document doc, Parameter p, string text, out string error)
        {
            error = null;
            if (p == null)
            {
                error = "Parameter not found.";
                return false;
            }
            if (p.IsReadOnly)
            {
                error = "Parameter is read-only.";
                return false;
            }

            // Null becomes empty and surrounding spaces are removed before any parse, so a string
            // parameter is stored trimmed.
            text = text ?? "";
            text = text.Trim();

            try
            {
                switch (p.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        p.Set(text);
                        return true;

                    case Autodesk.Revit.DB.StorageType.Integer:
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
                        {
                            p.Set(iv);
                            return true;
                        }
                        // The second attempt uses the current culture, which catches integers
                        // written with local formatting.
                        if (int.TryParse(text, out iv))
                        {
                            p.Set(iv);
                            return true;
                        }
                        error = "Invalid integer.";
                        return false;

                    case Autodesk.Revit.DB.StorageType.Double:
                        // 参数显示值和内部单位不同：先按文档显示单位把数值转成 Revit 内部单位（英尺）。
                        try
                        {
                            // ================================
                            // 显式抓取格式化单位逻辑
                            // ================================
                            var specType = p.Definition.GetDataType();
                            var displayUnitId = TryGetDisplayUnitId(doc, specType);
                            // Example: the text "3000" in a millimetre document is read as 3000 mm
                            // and stored as about 9.84 internal feet.
                            if (displayUnitId != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var displayVal))
                            {
                                // ConvertToInternalUnits 接收的是一数值和[数值对应的单位]
                                // 比如 3000.0 和 UnitTypeId.Millimeters
                                var internalVal = UnitUtils.ConvertToInternalUnits(displayVal, displayUnitId);
                                p.Set(internalVal);
                                return true;
                            }
                        }
                        catch
                        {
                        }
                        // ================================
                        // 显式数值解析 兜底：按内部数值（英尺）存储
                        // ================================
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
                        {
                            p.Set(dv);
                            return true;
                        }
                        // 方式三：按文档单位格式解析带单位的文本
                        try
                        {
                            var specType = p.Definition.GetDataType();
                            if (UnitFormatUtils.TryParse(doc.GetUnits(), specType, text, out var parsedInternal))
                            {
                                p.Set(parsedInternal);
                                return true;
                            }
                        }
                        catch
                        {
                        }
                        error = "Invalid double.";
                        return false;

                    case Autodesk.Revit.DB.StorageType.ElementId:
                        // MVP: 只允许数字 ElementId（内部 Id）
                        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv))
                        {
                            p.Set(CreateElementId(lv));
                            return true;
                        }
                        error = "Invalid ElementId.";
                        return false;

                    default:
                        error = "Unsupported storage type.";
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Set, such as a value the parameter rejects, come back as the
                // error text instead of propagating.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null document or spec, a spec that is not measurable, or any failure,
        /// and both callers then fall back to raw internal numbers.
        /// </summary>
        private static ForgeTypeId TryGetDisplayUnitId(Document doc, ForgeTypeId spec)
        {
            if (doc == null || spec == null) return null;
            try
            {
                if (!UnitUtils.IsMeasurableSpec(spec)) return null;

                var formatOpt = doc.GetUnits().GetFormatOptions(spec);
                var unitId = formatOpt.GetUnitTypeId();
                if (unitId != null && UnitUtils.IsUnit(unitId))
                    return unitId;
            }
            catch
            {
            }
            return null;
        }

        private static ElementId CreateElementId(long value)
        {
            return PelveRio.Core.Utils.IdUtil.FromLong(value);
        }
    }
}
