/*
 * Answers the get_levels tool by collecting every Level in the active document, sorting the levels
 * by raw elevation and returning one row per level. Each row pairs a formatted elevation from
 * FormatLength with the raw internal value. It also carries building-story and structural flags,
 * read by helpers that fall back to false whenever a read fails. All work runs inside a delegate
 * passed to RevitApiBridge.InvokeAsync. A project with no levels returns a successful result with
 * count 0 and a message rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Lists all levels in the active Revit project, sorted by elevation.
    /// Used by the agent for "what floors does this project have", "what's
    /// the height of level 1", etc. Pure read - no Transaction needed.
    /// </summary>
    internal static class GetLevelsTool
    {
        [PilotTool(
            name: "get_levels",
            description: "Lists all levels (floors/storeys) in the active Revit project, sorted by elevation from lowest to highest. " +
                         "For each level returns name, elevation (formatted with project units AND raw feet for math), structural flag, and building-story flag. " +
                         "Use for 'list levels', 'what's the height of level 3', or any vertical-organization question.",
            ReadOnly = true,
            Category = "Project",
            Summary = "All project levels (floors/storeys), sorted from lowest to highest.")]
        public static async Task<object> Execute()
        {
            Func<UIApplication, object?> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null)
                    return new { ok = false, error = "No active Revit document." };

                // Sorting uses the internal elevation value, so the order runs lowest to highest
                // whatever the project's display units are.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // No levels counts as success, not an error: count is 0, levels is an empty list,
                // and a message explains why.
                if (levels.Count == 0)
                {
                    return new
                    {
                        ok = true,
                        success = true,
                        count = 0,
                        levels = new List<object>(),
                        message = "Project has no levels yet."
                    };
                }

                var rows = new List<object>(levels.Count);
                foreach (var lvl in levels)
                {
                    string elevationStr = FormatLength(doc, lvl.Elevation);
                    bool isBuildingStory = TryGetIsBuildingStory(lvl);
                    bool isStructural = TryGetIsStructural(lvl);

                    // elevation is display text, while elevationFt keeps the raw internal number
                    // for arithmetic; name is null only when reading it throws, and an empty name
                    // stays empty.
                    rows.Add(new
                    {
                        id = lvl.Id.ToLong(),
                        name = TrySafe(() => lvl.Name),
                        elevation = elevationStr,
                        elevationFt = lvl.Elevation,
                        isBuildingStory,
                        isStructural
                    });
                }

                return new
                {
                    ok = true,
                    success = true,
                    count = rows.Count,
                    levels = rows
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_levels");
        }

        /// <summary>
        /// Reads the building-story parameter and reports true only when its integer is exactly 1;
        /// a null level, a missing or empty parameter, or an exception gives false.
        /// </summary>
        private static bool TryGetIsBuildingStory(Level level)
        {
            if (level is null) return false;
            try
            {
                // BuiltInParameter.LEVEL_IS_BUILDING_STORY (value -1007111) is Int (0/1)
                var p = level.get_Parameter((BuiltInParameter)(-1007111));
                if (p != null && p.HasValue)
                    return p.AsInteger() == 1;
            }
            catch { /* read-only access; just return false */ }
            return false;
        }

        private static bool TryGetIsStructural(Level level)
        {
            if (level is null) return false;
            try
            {
                // Revit 2026 has Level.IsStructuralLevel() method (not a parameter)
                var method = typeof(Level).GetMethod("IsStructuralLevel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Structural status comes first from a public parameterless IsStructuralLevel
                // method found by reflection; only a bool result is accepted, and anything else
                // moves on to the parameter fallback.
                if (method != null)
                {
                    var result = method.Invoke(level, null);
                    if (result is bool b)
                        return b;
                }
            }
            catch { /* fall through */ }

            // Fallback: BuiltInParameter.LEVEL_IS_STRUCTURAL = -1007112
            try
            {
                // The fallback treats a parameter value of exactly 1 as structural; every other
                // outcome ends at false.
                var p = level.get_Parameter((BuiltInParameter)(-1007112));
                if (p != null && p.HasValue)
                    return p.AsInteger() == 1;
            }
            catch { /* return false */ }
            return false;
        }

        private static string FormatLength(Document doc, double internalFeet)
        {
            try
            {
                // UnitFormatUtils.Format(Units, ForgeTypeId, double, bool) - prefer the ForgeTypeId
                // overload (Revit 2021+). Find by signature, not by exact type allocation,
                // so we work across minor Revit version variants.
                var ut = typeof(UnitFormatUtils);
                System.Reflection.MethodInfo? formatMethod = null;
                // Scans the public Format overloads for one that takes Units, a type named
                // ForgeTypeId, a double and a bool; the ForgeTypeId check compares only the type
                // name, and the first match wins.
                foreach (var m in ut.GetMethods())
                {
                    if (m.Name != "Format") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 4
                        && ps[0].ParameterType == typeof(Units)
                        && ps[1].ParameterType.Name == "ForgeTypeId"
                        && ps[2].ParameterType == typeof(double)
                        && ps[3].ParameterType == typeof(bool))
                    {
                        formatMethod = m;
                        break;
                    }
                }

                if (formatMethod != null)
                {
                    // The length spec id comes from the static Length property of SpecTypeId,
                    // loaded by name from the RevitAPI assembly; if either lookup fails, the raw
                    // fallback below is used.
                    var specType = Type.GetType("Autodesk.Revit.DB.SpecTypeId, RevitAPI");
                    if (specType != null)
                    {
                        var lengthProp = specType.GetProperty("Length");
                        var lengthForgeId = lengthProp?.GetValue(null);
                        if (lengthForgeId != null)
                        {
                            // The document's own units drive the formatting, so the same elevation
                            // prints differently in metric and imperial projects.
                            return (string)formatMethod.Invoke(null, new object[] { doc.GetUnits(), lengthForgeId, internalFeet, false })!;
                        }
                    }
                }
            }
            catch
            {
                // fall through to raw output
            }

            // The raw fallback keeps up to six decimals and drops trailing zeros: 10.5 prints
            // "10.5 ft" and 3.1234567 prints "3.123457 ft".
            return $"{internalFeet:0.######} ft";
        }

        /// <summary>
        /// Null means the read threw; a null name becomes an empty string.
        /// </summary>
        private static string? TrySafe(Func<string> accessor)
        {
            try { return accessor() ?? ""; }
            catch { return null; }
        }
    }
}
