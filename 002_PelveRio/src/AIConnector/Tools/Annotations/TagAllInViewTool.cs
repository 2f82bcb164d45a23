using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// <c>tag_all_in_view</c> — tags every element of a category visible in a view in one shot.
/// Defaults to the active view; optional view name. Uses the first loaded tag type for the
/// category. Leader lines off by default.
/// </summary>
/// <remarks>
/// This is the "tag everything" part; <c>find_untagged_elements</c> is the QA counterpart
/// (separate file).
///
/// <para><b>Algorithm.</b> Collect all elements of <c>category</c> in the target view,
/// resolve the first loaded tag type for the category, then for each element create an
/// IndependentTag at the element's view location with default leader off. Tag placement point
/// comes from <c>Element.Location</c> when it exposes one (LocationPoint / LocationCurve), or from
/// the element's BoundingBoxXYZ midpoint as a fallback. Stops at <c>maxTags</c> (default 500);
/// elements that fail to tag are counted as skipped.</para>
///
/// <para><b>Rooms.</b> This tool targets element-category tags (Doors / Walls / Windows /
/// Furniture / Columns / Structural Framing etc.) — Rooms are surfaced as
/// <c>ToolError.Fail</c> with the use-room-tag hint.</para>
///
/// <para><b>Tag-type selection.</b> Picks the first <see cref="FamilySymbol"/> of the mapped tag
/// category, after activating the type (<c>FamilySymbol.Activate()</c> +
/// <c>Document.Regenerate()</c>) — IndependentTag.Create requires an active symbol.</para>
///
/// <para><b>Token.</b> Headless-callable: pure Revit-API + one transaction.</para>
/// </remarks>
internal static class TagAllInViewTool
{
    /// <summary>
    /// Element category → matching tag category.
    /// </summary>
    private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategoryMap = new()
    {
        { BuiltInCategory.OST_Walls, BuiltInCategory.OST_WallTags },
        { BuiltInCategory.OST_Doors, BuiltInCategory.OST_DoorTags },
        { BuiltInCategory.OST_Windows, BuiltInCategory.OST_WindowTags },
        { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumnTags },
        { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralColumnTags },
        { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFramingTags },
        { BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFoundationTags },
        { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_RebarTags },
        { BuiltInCategory.OST_Floors, BuiltInCategory.OST_FloorTags },
        { BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_CeilingTags },
        { BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureTags },
        { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_GenericModelTags },
        { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags },
        { BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalEquipmentTags },
        { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags },
        { BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingFixtureTags },
        { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctTags },
        { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeTags },
    };

    [PilotTool("tag_all_in_view",
        "Tags every element of a category that's visible in a view, in one shot. Defaults to the "
            + "active view. Picks the first loaded tag type for the category (load one first if "
            + "none exists). Great for 'tag everything', 'tag all doors'. Rooms use a different tag — not covered here.",
        ReadOnly = false, Category = "Annotations",
        Summary = "Batch-tags all elements of a category in a view.")]
    public static Task<object?> Execute(
        [PilotParam("Category to tag (e.g. 'Walls', 'Doors', 'Structural Framing').", Required = true)]
        string category,

        [PilotParam("View name. Default: active view.", Required = false)]
        string? viewName = null,

        [PilotParam("Add a leader line to each tag (default false).", Required = false)]
        bool addLeader = false,

        [PilotParam("Max tags to place. Default 500.", Required = false)]
        int maxTags = 500)
    {
        // Zero or a negative value falls back to the default of 500 instead of placing no tags.
        if (maxTags <= 0) maxTags = 500;

        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null) return ToolError.NoActiveDocument();

            // ResolveView is expected to set viewError whenever view is null, and the
            // null-forgiving operator depends on that being true.
            View view = ViewTools.ResolveView(doc, viewName, out object? viewError)!;
            if (viewError is not null) return viewError;

            BuiltInCategory bic = CategoryResolver.Resolve(category);
            if (bic == BuiltInCategory.INVALID)
                return ToolError.CategoryNotFound(category);
            // Rooms are caught before the map lookup so they get a room-specific hint instead of
            // the generic unsupported-category message.
            if (bic == BuiltInCategory.OST_Rooms)
                return ToolError.Fail("Rooms use room tags, not element tags.",
                    "Tag rooms via a room-tag workflow / execute_revit_code.");

            // OST_Columns is mapped to the structural column tag category as well, so
            // architectural columns are tagged with structural column tags.
            if (!TagCategoryMap.TryGetValue(bic, out BuiltInCategory tagCat))
                return ToolError.Fail(
                    $"No known tag category for '{category}'.",
                    "Supported: Walls, Doors, Windows, Columns, Structural Framing/Foundation, Floors, Ceilings, Furniture, Generic Models, Mechanical/Electrical/Plumbing/Lighting equipment, Ducts, Pipes.");

            // FirstOrDefault takes whichever tag type the collector happens to return first; no
            // particular family or type is preferred.
            FamilySymbol? tagType = new FilteredElementCollector(doc)
                .OfCategory(tagCat).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault();
            if (tagType is null)
                return ToolError.Fail(
                    $"No tag type loaded for {category} ({tagCat}).",
                    "Load a tag family for this category first (load_family).");

            int tagged = 0;
            int skipped = 0;

            try
            {
                using Transaction tx = new(doc, "Tag all in view");
                tx.Start();

                // Activate tag type if it isn't already; required by IndependentTag.Create.
                if (!tagType.IsActive)
                {
                    tagType.Activate();
                    // Regenerate runs after Activate so the newly activated symbol can be used by
                    // IndependentTag.Create in the same transaction.
                    doc.Regenerate();
                }

                foreach (Element el in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(bic).WhereElementIsNotElementType().ToElements())
                {
                    // The cap is checked before each element, so at most maxTags tags are placed.
                    // Elements that fail do not count toward the cap.
                    if (tagged >= maxTags) break;

                    try
                    {
                        XYZ tagPoint = TagPoint(el, view);
                        IndependentTag.Create(doc, tagType.Id, view.Id,
                            new Reference(el), addLeader, TagOrientation.Horizontal, tagPoint);
                        tagged++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                tx.Commit();
            }
            catch (Exception ex)
            {
                // An exception outside the per-element try disposes the transaction without a
                // commit, so none of the tags placed so far are kept.
                return ToolError.Fail("Tagging failed: " + ex.Message);
            }

            return new
            {
                ok = true, viewName = view.Name, category = bic.ToString(),
                tagTypeName = tagType.Name,
                taggedCount = tagged, skippedCount = skipped,
                cappedAt = tagged >= maxTags,
                message = $"Placed {tagged} tag(s) on {category} in view '{view.Name}'"
                    + (skipped > 0 ? $" ({skipped} skipped)." : "."),
            };
        }, "tag_all_in_view", timeout: TimeSpan.FromSeconds(120));
    }

    /// <summary>
    /// Best-effort tag placement point. Tries the element's Location property (LocationPoint /
    /// LocationCurve evaluate); falls back to the view BoundingBoxXYZ midpoint; the origin when
    /// neither is available.
    /// </summary>
    private static XYZ TagPoint(Element el, View view)
    {
        try
        {
            Location? loc = el.Location;
            if (loc is LocationPoint lp) return lp.Point;
            // The true flag makes 0.5 a normalized parameter, which gives the curve's midpoint
            // whatever its length.
            if (loc is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
        }
        catch { /* fall through */ }

        try
        {
            BoundingBoxXYZ? bb = el.get_BoundingBox(view);
            // The bounding-box midpoint is a 3D point, so its Z is the middle of the element's
            // height in the view.
            if (bb is not null) return (bb.Min + bb.Max) * 0.5;
        }
        catch { /* fall through */ }

        // Falling back to the origin still creates a tag, placed at the model origin instead of
        // being counted as skipped.
        return XYZ.Zero;
    }
}
