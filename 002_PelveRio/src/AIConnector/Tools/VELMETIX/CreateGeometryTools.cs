/*
 * Three tools place geometry in the active document: a structural beam along a 3D line, a
 * rectangular floor or footprint roof on a level, and a detail line in a view. Each tool first
 * resolves what it needs: a level through ElementResolver.ResolveLevel, a type through
 * ResolveSymbol or a collector, or a view through ViewTools.ResolveView. Each returns the first
 * error object it meets, and only then creates the element inside a single transaction. Type names
 * are matched trimmed and case-insensitively, and an omitted type name falls back to the first
 * match in collector order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

internal static class CreateGeometryTools
{
    [PilotTool("create_structural_framing",
        "Creates a structural beam (framing) along a line between two 3D points (Revit internal feet). Smart defaults: omitted level → lowest level; omitted framingType → first loaded framing type. Use for 'add a beam from A to B'. Returns the new element id.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a structural beam between two points.")]
    public static Task<object> CreateStructuralFraming(
        [PilotParam("Start X (feet).", Required = true)] double startX,
        [PilotParam("Start Y (feet).", Required = true)] double startY,
        [PilotParam("Start Z (feet).", Required = true)] double startZ,
        [PilotParam("End X (feet).", Required = true)] double endX,
        [PilotParam("End Y (feet).", Required = true)] double endY,
        [PilotParam("End Z (feet).", Required = true)] double endZ,
        [PilotParam("Level name. Default: lowest level.", Required = false)] string? levelName = null,
        [PilotParam("Framing type name. Default: first available.", Required = false)] string? framingType = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();

            var (level, lvlEr) = ElementResolver.ResolveLevel(doc, levelName);
            if (lvlEr != null) return lvlEr;

            // ResolveSymbol sets symEr on every path where it returns null, so once symEr is null
            // the symbol is non-null; the later symbol! relies on this.
            FamilySymbol? symbol = ResolveSymbol(doc, BuiltInCategory.OST_StructuralFraming, framingType, out object? symEr);
            if (symEr != null) return symEr;

            XYZ p0 = new(startX, startY, startZ), p1 = new(endX, endY, endZ);
            // The zero-length check uses the full 3D distance, so a vertical beam from (0,0,0) to
            // (0,0,10) passes.
            if ((p1 - p0).GetLength() < 1e-6)
                return ToolError.Fail("Start and end points are the same.");

            FamilyInstance? created;
            try
            {
                using Transaction tx = new(doc, "Create structural framing");
                tx.Start();
                // A family symbol must be active before an instance of it can be placed.
                // Regenerate runs after activation so the document is up to date before
                // NewFamilyInstance, and it runs even when the symbol was already active.
                if (!symbol!.IsActive) symbol.Activate();
                doc.Regenerate();
                Line line = Line.CreateBound(p0, p1);
                // The instance is placed as StructuralType.Beam on the resolved level, along the
                // line built from the two given points.
                created = doc.Create.NewFamilyInstance(line, symbol, level!, StructuralType.Beam);
                tx.Commit();
            }
            catch (Exception ex) { return ToolError.Fail("Framing creation failed: " + ex.Message); }

            return new { success = true, framing = ElementResolver.Describe(doc, created), framingType = symbol.Name, message = $"Created beam '{symbol.Name}' on level '{level!.Name}'." };
        }, "create_structural_framing");
    }

    [PilotTool("create_surface_based_element",
        "Creates a rectangular surface-based element — a floor (default) or a footprint roof — from an origin XY corner plus width and length (Revit internal feet). Smart defaults: omitted level → lowest level; omitted type → first available floor/roof type. Use for 'create a floor', 'add a roof'. Returns the new element id.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a rectangular floor or roof.")]
    public static Task<object> CreateSurfaceBasedElement(
        [PilotParam("Origin corner X (feet).", Required = true)] double originX,
        [PilotParam("Origin corner Y (feet).", Required = true)] double originY,
        [PilotParam("Width along +X (feet).", Required = true)] double width,
        [PilotParam("Length along +Y (feet).", Required = true)] double length,
        [PilotParam("Kind: 'floor' (default) or 'roof'.", Required = false)] string? kind = "floor",
        [PilotParam("Level name. Default: lowest level.", Required = false)] string? levelName = null,
        [PilotParam("Floor/roof type name. Default: first available.", Required = false)] string? typeName = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();
            // Zero or negative sizes are rejected before any lookup, so the rectangle always has a
            // positive area.
            if (width <= 0 || length <= 0) return ToolError.Fail("Width and length must be positive.");

            var (level, lvlEr) = ElementResolver.ResolveLevel(doc, levelName);
            if (lvlEr != null) return lvlEr;

            // kind is trimmed and lowercased, so ' Roof ' selects the roof branch. Any other
            // value, including a misspelling, produces a floor.
            string k = (kind ?? "floor").Trim().ToLowerInvariant();
            // The corners run counterclockwise in plan at the level's elevation. Origin (10,5)
            // with width 20 and length 30 gives (10,5), (30,5), (30,35), (10,35).
            double z = level!.Elevation;
            XYZ p0 = new(originX, originY, z);
            XYZ p1 = new(originX + width, originY, z);
            XYZ p2 = new(originX + width, originY + length, z);
            XYZ p3 = new(originX, originY + length, z);

            Element created;
            // Each branch opens its own transaction only after its type is resolved, so the early
            // returns inside this try leave nothing to roll back.
            try
            {
                if (k == "roof")
                {
                    // A roof uses the RoofType named by typeName, or the first RoofType found when
                    // no name is given.
                    var roofTypes = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().ToList();
                    RoofType? ty = string.IsNullOrWhiteSpace(typeName)
                        ? roofTypes.FirstOrDefault()
                        : roofTypes.FirstOrDefault(t => string.Equals(t.Name, typeName!.Trim(), StringComparison.OrdinalIgnoreCase));
                    // Only a named but missing roof type returns NotFound, with the available roof
                    // type names. With no name, the only failure is a project without roof types.
                    if (ty == null && !string.IsNullOrWhiteSpace(typeName)) return ToolError.NotFound("Type", typeName, roofTypes.Select(t => t.Name));
                    if (ty == null) return ToolError.Fail("No roof types loaded.", "Load a roof type first.");
                    // The four bounded lines are appended in order, each ending where the next
                    // begins, which closes the footprint.
                    CurveArray curves = new();
                    curves.Append(Line.CreateBound(p0, p1));
                    curves.Append(Line.CreateBound(p1, p2));
                    curves.Append(Line.CreateBound(p2, p3));
                    curves.Append(Line.CreateBound(p3, p0));
                    using (Transaction tx = new(doc, "Create roof"))
                    {
                        tx.Start();
                        // The out parameter is discarded, so only the roof element itself is
                        // described in the result.
                        created = doc.Create.NewFootPrintRoof(curves, level, ty, out _);
                        tx.Commit();
                    }
                }
                else
                {
                    // A FloorType whose category is OST_Floors is preferred over other FloorType
                    // elements, with any FloorType as the fallback; a given typeName selects by name.
                    FloorType? ty = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                        .FirstOrDefault(ft => ft.Category != null && ft.Category.Id == new ElementId(BuiltInCategory.OST_Floors));
                    ty ??= new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
                    // When typeName is given, the default chosen above is replaced. A name that
                    // matches nothing returns NotFound even if other floor types exist.
                    if (!string.IsNullOrWhiteSpace(typeName))
                    {
                        var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
                        ty = floorTypes.FirstOrDefault(ft => string.Equals(ft.Name, typeName!.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (ty == null) return ToolError.NotFound("Type", typeName, floorTypes.Select(ft => ft.Name));
                    }
                    if (ty == null) return ToolError.Fail("No floor types loaded.", "Load a floor type first.");
                    // The same corner order forms one closed CurveLoop, which Floor.Create takes
                    // as the floor's only boundary, together with the level's id.
                    CurveLoop loop = CurveLoop.Create(new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) });
                    using (Transaction tx = new(doc, "Create floor"))
                    {
                        tx.Start();
                        created = Floor.Create(doc, new List<CurveLoop> { loop }, ty.Id, level.Id);
                        tx.Commit();
                    }
                }
            }
            catch (Exception ex) { return ToolError.Fail(k + " creation failed: " + ex.Message); }

            return new { success = true, kind = k, element = ElementResolver.Describe(doc, created), message = $"Created {k} on level '{level!.Name}' ({width:0.##} x {length:0.##} ft)." };
        }, "create_surface_based_element");
    }

    [PilotTool("create_detail_line",
        "Creates a view-specific detail line between two XY points (Revit internal feet) in a graphical view. Defaults to the active view; pass viewName to target another. Detail lines are 2D annotations, not model geometry. Use for 'draw a detail line'.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a detail line in a view.")]
    public static Task<object> CreateDetailLine(
        [PilotParam("Start X (feet).", Required = true)] double startX,
        [PilotParam("Start Y (feet).", Required = true)] double startY,
        [PilotParam("End X (feet).", Required = true)] double endX,
        [PilotParam("End Y (feet).", Required = true)] double endY,
        [PilotParam("View name. Default: active view.", Required = false)] string? viewName = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();

            // ResolveView's result is marked non-null and its out error is checked on the next
            // line, so view is only used once viewEr is null.
            View view = ViewTools.ResolveView(doc, viewName, out object? viewEr)!;
            if (viewEr != null) return viewEr;

            // Detail lines are drawn in the view's plane: in plan-like views Z is fixed at 0, while
            // in other views X and Y run along the view's right and up directions from its origin.
            XYZ p0 = new(startX, startY, 0), p1 = new(endX, endY, 0);
            // Views looking straight up or down the Z axis keep the raw XY at Z = 0, and any other
            // view maps the values onto its own plane. For example, a section with origin O, right
            // direction (1,0,0) and up direction (0,0,1) turns (3,4) into O + (3,0,4).
            if (!view.ViewDirection.IsAlmostEqualTo(XYZ.BasisZ) && !view.ViewDirection.IsAlmostEqualTo(XYZ.BasisZ.Negate()))
            {
                p0 = view.Origin + view.RightDirection * startX + view.UpDirection * startY;
                p1 = view.Origin + view.RightDirection * endX + view.UpDirection * endY;
            }
            // The length check runs after the mapping, because the line is built from the mapped
            // points.
            if ((p1 - p0).GetLength() < 1e-6)
                return ToolError.Fail("Start and end points are the same.");

            DetailCurve created;
            try
            {
                using Transaction tx = new(doc, "Create detail line");
                tx.Start();
                created = doc.Create.NewDetailCurve(view, Line.CreateBound(p0, p1));
                tx.Commit();
            }
            catch (Exception ex)
            {
                return ToolError.Fail($"Detail line failed in view '{view.Name}': " + ex.Message,
                    "Detail lines need a graphical view (plan, section, elevation, drafting) — not a 3D or schedule view.");
            }

            // The id is returned through IdUtil.ToLong, while the other two tools in this class
            // return ElementResolver.Describe.
            return new { success = true, detailLineId = IdUtil.ToLong(created.Id), viewName = view.Name, message = $"Created detail line in view '{view.Name}'." };
        }, "create_detail_line");
    }

    /// <summary>Finds a family symbol of a category by type name, or the first available one.</summary>
    private static FamilySymbol? ResolveSymbol(Document doc, BuiltInCategory bic, string? typeName, out object? error)
    {
        // error starts as null, so callers treat a null error as success. Every path that returns
        // null also sets it.
        error = null;
        // The collector is filtered by both category and FamilySymbol class, so only loadable
        // family types of that category are considered.
        IEnumerable<FamilySymbol> symbols = new FilteredElementCollector(doc).OfCategory(bic).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>();
        // Without a name, the first symbol in collector order is returned, whatever family it
        // belongs to.
        if (string.IsNullOrWhiteSpace(typeName))
        {
            FamilySymbol? first = symbols.FirstOrDefault();
            if (first == null) error = ToolError.Fail($"No types loaded for category {bic}.", "Load a family of that category first.");
            return first;
        }
        // The named path materializes the symbols once, so the same list serves both the search
        // and the names reported on a miss.
        var list = symbols.ToList();
        // Matching uses the type name only, trimmed and case-insensitive, so if two families both
        // have a type called 'Standard', whichever comes first is returned.
        FamilySymbol? match = list.FirstOrDefault(s => string.Equals(s.Name, typeName!.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match == null) error = ToolError.NotFound("Type", typeName, list.Select(s => s.Name));
        return match;
    }
}
