/*
 * Places one structural or architectural column from a point, an optional level name and an
 * optional type name. It resolves the level first, then a FamilySymbol limited to the chosen
 * column category. Only then does it open a transaction to activate the symbol and create the
 * instance at the level's elevation. Each lookup miss or Revit exception returns a success=false
 * object with a message, and nothing is written to the model until both lookups succeed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Placement tool: drops a column at a given XY on a given level, with a real
    /// transaction, smart defaults, and friendly errors.
    /// </summary>
    /// <remarks>
    /// Smart defaults rather than hard-required: if the user says "place a column at
    /// 0, 0", we pick the lowest-elevation level and the first available column type
    /// so the action has a sensible result.
    /// </remarks>
    internal static class PlaceColumnTool
    {
        [PilotTool("place_column",
            "Places a column at a given XY point on a level in the active document. Smart defaults: omitted level → first level; omitted columnType → first available column type; omitted point → origin (0,0). Set structural=true (default) for OST_StructuralColumns, false for OST_Columns. Coordinates are in Revit internal feet. Wraps the placement in a transaction (undoable). Use for 'create a column at 0,0'.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Places a column with smart defaults (level / type / location).")]
        public static async Task<object> Execute(
            [PilotParam("X coordinate in Revit internal feet. Default: 0.", Required = false)] double x = 0,
            [PilotParam("Y coordinate in Revit internal feet. Default: 0.", Required = false)] double y = 0,
            [PilotParam("Name of the level to place on. Default: lowest-elevation level in the project.", Required = false)] string? levelName = null,
            [PilotParam("Name of the column FamilySymbol to use. Default: first available type for the chosen variant.", Required = false)] string? columnType = null,
            [PilotParam("If true (default), places a structural column (OST_StructuralColumns). If false, places an architectural column (OST_Columns).", Required = false)] bool structural = true)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null) return (object)new { success = false, error = "No active Revit document." };

                // Resolve level — default to lowest elevation if not specified.
                Level? level;
                // Without a name, the lowest-elevation level wins: with levels at 0, 12 and -3
                // feet, the -3 level is used.
                if (string.IsNullOrWhiteSpace(levelName))
                {
                    level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation).FirstOrDefault();
                    if (level == null)
                        return (object)new { success = false, message = "Project has no levels — cannot place a column." };
                }
                else
                {
                    // A named level is matched case-insensitively on its name; if several share
                    // that name, the first one the collector yields is taken.
                    level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase));
                    if (level == null)
                        return (object)new { success = false, message = $"Level '{levelName}' not found." };
                }

                // The structural flag picks both the category searched here and the StructuralType
                // used at creation, which keeps the two consistent.
                var category = structural ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_Columns;

                FamilySymbol? symbol;
                if (string.IsNullOrWhiteSpace(columnType))
                {
                    // The default type is whichever column symbol the collector returns first, not
                    // one chosen by name or size.
                    symbol = new FilteredElementCollector(doc).OfCategory(category).OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>().FirstOrDefault();
                    if (symbol == null)
                        return (object)new
                        {
                            success = false,
                            message = $"No {(structural ? "structural" : "architectural")} column types loaded. Load a column family first."
                        };
                }
                else
                {
                    // A named type is matched on the symbol name only, within the chosen category;
                    // the family name plays no part.
                    symbol = new FilteredElementCollector(doc).OfCategory(category).OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .FirstOrDefault(s => string.Equals(s.Name, columnType, StringComparison.OrdinalIgnoreCase));
                    if (symbol == null)
                        return (object)new { success = false, message = $"Column type '{columnType}' not found." };
                }

                FamilyInstance instance;
                try
                {
                    using var tx = new Transaction(doc, "Place column");
                    tx.Start();
                    // Symbols must be active before instances can be created, and regenerating
                    // after activation lets the creation see the activated type.
                    if (!symbol!.IsActive) symbol!.Activate();
                    doc.Regenerate();
                    // Z is set to the level's elevation, so on a level at 12 feet a request for
                    // (5, 3) inserts at (5, 3, 12).
                    var insertPoint = new XYZ(x, y, level!.Elevation);
                    // StructuralType.Column makes Revit treat the instance as a structural column;
                    // architectural columns are created as non-structural.
                    var structType = structural ? StructuralType.Column : StructuralType.NonStructural;
                    instance = doc.Create.NewFamilyInstance(insertPoint, symbol!, level!, structType);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // An exception abandons the transaction through disposal, so a failed
                    // placement leaves no partial column behind.
                    return (object)new
                    {
                        success = false,
                        message = "Placement failed: " + ex.Message
                    };
                }

                return (object)new
                {
                    success = true,
                    placed = true,
                    instanceId = PelveRio.Core.Utils.IdUtil.ToLong(instance.Id),
                    location = new { x, y, z = level!.Elevation },
                    level = level!.Name,
                    typeName = symbol!.Name,
                    structural,
                    message = $"Placed {(structural ? "structural" : "architectural")} column '{symbol!.Name}' on level '{level!.Name}' at ({x:0.##}, {y:0.##})."
                };
            }, "place_column");
        }
    }
}
