/*
 * Creates a Revit floor, ceiling, structural or area plan on a named level, or an isometric 3D
 * view, and reports the new view's id and name. The viewType string is normalized and mapped to a
 * ViewFamily before Revit is touched; the rest runs inside RevitApiBridge.InvokeAsync against the
 * active document. That delegate takes the first ViewFamilyType of the wanted family, finds the
 * level by name for plan types, and creates and optionally renames the view inside one
 * transaction. Failures handled here come back as an object with success false and a message; a
 * failed rename is only logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>MCP tool: create a standard Revit view — plan (floor/ceiling/structural/area, by level) or 3D — for a given level.</summary>
internal static class CreateViewTool
{
    [PilotTool(
        "create_view",
        "Creates a standard view. viewType: 'FloorPlan', 'CeilingPlan', 'StructuralPlan', 'AreaPlan', or '3D'. " +
        "For plan types pass levelName (the level the plan is for); for 3D no level is needed. Optionally set viewName. " +
        "Use for 'create a 3D view', 'make a ceiling plan for the ground floor'. Returns the new view's id (pass to " +
        "place_view_on_sheet / set_active_view). Transaction-wrapped, Ctrl+Z undoable. (Elevations need a separate marker workflow — not here.)",
        ReadOnly = false,
        Category = "VELMETIX",
        Summary = "Creates a floor/ceiling/structural/area plan (by level) or a 3D view.")]
    public static async Task<object> Execute(
        [PilotParam("View type: 'FloorPlan', 'CeilingPlan', 'StructuralPlan', 'AreaPlan', or '3D'.", Required = true)]
        string viewType,
        [PilotParam("Level name (required for plan types; ignored for 3D).", Required = false)]
        string? levelName = null,
        [PilotParam("Name for the new view. Optional — Revit auto-names if omitted.", Required = false)]
        string? viewName = null)
    {
        ViewFamily wantFamily;
        // Null becomes empty, and case and spaces are dropped, so " 3D View " becomes "3dview" and
        // "Floor Plan" becomes "floorplan". An empty string falls to the default case and returns
        // the unknown-type error.
        string clean = (viewType ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        bool is3d = false;
        switch (clean)
        {
            case "floorplan": wantFamily = ViewFamily.FloorPlan; break;
            case "ceilingplan": wantFamily = ViewFamily.CeilingPlan; break;
            case "structuralplan":
            // "engineeringplan" is accepted as another spelling and produces the same
            // StructuralPlan family.
            case "engineeringplan": wantFamily = ViewFamily.StructuralPlan; break;
            case "areaplan": wantFamily = ViewFamily.AreaPlan; break;
            case "3d":
            case "threed":
            case "3dview": wantFamily = ViewFamily.ThreeDimensional; is3d = true; break;
            default: return new { success = false, message = "Unknown viewType '" + viewType + "'. Use FloorPlan, CeilingPlan, StructuralPlan, AreaPlan, or 3D." };
        }
        // This is checked before the bridge call, so a plan request without a level never reaches
        // Revit.
        if (!is3d && string.IsNullOrWhiteSpace(levelName))
            return new { success = false, message = "levelName is required for plan view types." };

        object res = await RevitApiBridge.InvokeAsync(app =>
        {
            View created;
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return new { success = false, message = "No active Revit document." };

            // The first type in collector order wins. Area plans only need this type to exist,
            // because ViewPlan.CreateAreaPlan below takes the area scheme rather than the type id.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == wantFamily);
            if (vft == null) return new { success = false, message = "No ViewFamilyType found for " + wantFamily + " in this document." };

            try
            {
                using (var tx = new Transaction(doc, "Create " + viewType + " view"))
                {
                    tx.Start();
                    if (is3d)
                    {
                        created = View3D.CreateIsometric(doc, vft.Id);
                    }
                    else
                    {
                        // Only the requested name is trimmed, not the names of the levels. The
                        // comparison ignores case, and if two levels share a name the first one
                        // found is used.
                        Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                            .FirstOrDefault(l => string.Equals(l.Name, levelName!.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (level == null)
                        {
                            // The started transaction is rolled back before the early return, so
                            // nothing is left pending when the using block disposes it.
                            tx.RollBack();
                            // Up to 20 level names, sorted, are returned so the caller can retry
                            // with a valid name.
                            var names = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(l => l.Name).OrderBy(n => n).Take(20).ToList();
                            return new { success = false, message = "Level '" + levelName + "' not found.", availableLevels = names };
                        }
                        if (wantFamily == ViewFamily.AreaPlan)
                        {
                            // The first area scheme found is used. With no scheme, created stays
                            // null, the empty transaction still commits, and the check after the
                            // try block reports "Revit returned no view".
                            AreaScheme scheme = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().FirstOrDefault();
                            created = scheme == null ? null : ViewPlan.CreateAreaPlan(doc, scheme.Id, level.Id);
                        }
                        else
                            created = ViewPlan.Create(doc, vft.Id, level.Id);
                    }
                    // The rename happens in the same transaction as the creation, so both are
                    // undone by one Ctrl+Z. TrySet swallows a rejected name, such as one already
                    // in use, so the view is still kept.
                    if (created != null && !string.IsNullOrWhiteSpace(viewName))
                        TrySet(() => created.Name = viewName!.Trim());
                    tx.Commit();
                }
            }
            catch (Exception ex) { return new { success = false, message = "View creation failed: " + ex.Message }; }

            // This catches the area-plan case where no scheme existed; any exception has already
            // returned from the catch block.
            if (created == null) return new { success = false, message = "Revit returned no view." };
            return new
            {
                success = true,
                viewId = IdUtil.ToLong(created.Id),
                viewName = created.Name,
                viewType = created.ViewType.ToString(),
                levelName = is3d ? null : levelName, // the level this plan belongs to (null for 3D)
                message = $"Created {created.ViewType} view '{created.Name}'. Undo with Ctrl+Z."
            };
        }, "create_view");
        return res;
    }

    /// <summary>
    /// Runs the action and turns any exception into a warning in PilotLog, so a cosmetic step
    /// cannot abort the transaction around it.
    /// </summary>
    private static void TrySet(Action a)
    {
        try { a(); }
        catch (Exception ex) { PilotLog.Warn("create_view name set: " + ex.Message); }
    }
}
