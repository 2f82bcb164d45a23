/*
 * Tags one Revit element in a view, choosing the tag type from the element's category, and reports
 * the outcome as an anonymous object with an ok flag. Execute resolves the view and element, then
 * calls FindTagSymbol, which scans every family symbol and keeps the first whose family category
 * maps to the element's category in TagToTargetMap. It then picks a head point with
 * ResolveHeadPoint. Inside one transaction it activates the symbol if needed and creates a room
 * tag, an area tag or an IndependentTag, depending on the element's type. Failures return ok =
 * false with a message instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// Places an <see cref="IndependentTag"/> on a Revit element in a view. The
/// tag family symbol is chosen automatically based on the element's
/// category: we look for any FamilySymbol whose
/// <see cref="Family.FamilyCategoryId"/> is a tag category targeting the
/// element's category.
/// </summary>
internal static class AddElementTagTool
{
    [PilotTool("add_element_tag",
        "Places a tag on a Revit element in a view. Auto-picks a tag family symbol matching the element's category. Use for le', 'tag all doors in this view'. If no matching tag family is loaded the call returns an error telling the user to load one first. Default has no leader; set leader=true to draw one.",
        ReadOnly = false,
        Category = "Annotations",
        Summary  = "Tags an element in a view (auto-picks tag family by category).")]
    public static async Task<object?> Execute(
        [PilotParam("Element id to tag.", Required = true)]
        long elementId,
        [PilotParam("View id to place the tag in. Default: 0 = active view.", Required=false)]
        long viewId = 0,
        [PilotParam("If true, draw a leader from the tag to the element. Default: false.", Required=false)]
        bool leader = false,
        [PilotParam("Optional X position for tag head in feet (view-space). Default: element location.", Required=false)]
        double headX = double.NaN,
        [PilotParam("Optional Y position for tag head in feet. Default: element location.", Required=false)]
        double headY = double.NaN)
        => await RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return new { ok = false, error = "No active Revit document." };

            View? view;
            // A positive viewId must name a View; zero or negative means the active view.
            if (viewId > 0)
            {
                view = doc.GetElement(IdUtil.FromLong(viewId)) as View;
                if (view is null) return new { ok = false, error = $"View {viewId} not found." };
            }
            else
            {
                view = doc.ActiveView;
                if (view is null) return new { ok = false, error = "No active view." };
            }

            var el = doc.GetElement(IdUtil.FromLong(elementId));
            if (el is null) return new { ok = false, error = $"Element {elementId} not found." };

            var cat = el.Category;
            // Elements without a category cannot be matched against the tag map, so they are
            // rejected before any lookup.
            if (cat is null)
                return new { ok = false, error = "Element has no category, cannot tag." };

            var tagSymbol = FindTagSymbol(doc, cat.Id);
            // A null symbol means no loaded family's category maps to this element's category in
            // TagToTargetMap.
            if (tagSymbol is null)
                return new { ok = false, error = "No tag family loaded for category '" + cat.Name + "'. Load a tag family first." };

            // Head position: user-supplied or element location
            var head = ResolveHeadPoint(el, headX, headY);

            Element? tag;
            try
            {
                using var t = new Transaction(doc, "Add tag");
                t.Start();
                // The symbol is activated and the document regenerated before any tag uses it;
                // both steps change the document, so they run inside the transaction.
                if (tagSymbol is FamilySymbol sym && !sym.IsActive)
                {
                    sym.Activate();
                    doc.Regenerate();
                }

                // Orientation is fixed to horizontal and is used only by the IndependentTag
                // branch.
                var orientation = TagOrientation.Horizontal;
                Reference element_ref;

                // Rooms and areas take spatial element tags, which IndependentTag cannot create.
                if (el is Autodesk.Revit.DB.Architecture.Room)
                {
                    // NewRoomTag places a tag at the head's X and Y; ChangeTypeId then swaps in
                    // the symbol found by FindTagSymbol, and the leader flag is applied
                    // afterwards.
                    SpatialElementTag roomTag = doc.Create.NewRoomTag(new LinkElementId(el.Id), new UV(head.X, head.Y), view.Id);
                    if (roomTag is not null)
                    {
                        roomTag.ChangeTypeId(tagSymbol.Id);
                        roomTag.HasLeader = leader;
                    }
                    tag = roomTag;
                }
                else if (el is Area area)
                {
                    // NewAreaTag needs a ViewPlan; for any other view the cast throws, the catch
                    // below reports it, and the transaction is disposed without Commit.
                    SpatialElementTag areaTag = doc.Create.NewAreaTag((ViewPlan)view, area, new UV(head.X, head.Y));
                    if (areaTag is not null)
                    {
                        areaTag.ChangeTypeId(tagSymbol.Id);
                        areaTag.HasLeader = leader;
                    }
                    tag = areaTag;
                }
                else
                {
                    element_ref = new Reference(el);

                    // All other categories get an IndependentTag that references the whole
                    // element, with its head at the resolved point.
                    tag = IndependentTag.Create(
                        doc,
                        tagSymbol.Id,
                        view.Id,
                        element_ref,
                        leader,
                        orientation,
                        head);
                }
                t.Commit();
            }
            catch (Exception ex)
            {
                return new { ok = false, error = "Tag creation failed: " + ex.Message };
            }

            // This null check covers all three branches, including a null room or area tag.
            if (tag is null) return new { ok = false, error = "IndependentTag.Create returned null." };

            return new
            {
                ok = true,
                tagId = IdUtil.ToLong(tag.Id),
                elementId,
                viewId = IdUtil.ToLong(view.Id),
                viewName = view.Name,
                tagSymbol = tagSymbol.Name,
                hasLeader = leader,
                head = new { x = head.X, y = head.Y, z = head.Z }
            };
        }, "add_element_tag");


    // ─── Tag-symbol lookup ──────────────────────────────────────────────────
    //
    // We check every FamilySymbol in the document for a family whose category
    // is a known tag category that annotates the tagged element's category.
    private static ElementType? FindTagSymbol(Document doc, ElementId taggedCategoryId)
    {
        // Category ids are compared as longs, the same form the map uses for keys and values.
        var taggedCatLong = IdUtil.ToLong(taggedCategoryId);

        var candidates = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>();

        // Collector order decides which symbol wins when several tag families target the same
        // category.
        foreach (var sym in candidates)
        {
            // Any exception while reading a symbol's family skips that symbol rather than ending
            // the search.
            try
            {
                var fam = sym.Family;
                if (fam is null) continue;
                var familyCat = fam.FamilyCategoryId;
                if (familyCat is null || familyCat == ElementId.InvalidElementId) continue;

                if (!IsTagCategory(familyCat)) continue;
                // IsTagCategory already guarantees a map entry, so the 0 default never applies
                // here; a window-tag family, for example, matches only an element whose category
                // is Windows.
                if (TagCategoryTargets(familyCat) == taggedCatLong) return sym;
            }
            catch { }
        }
        return null;
    }

    /// <summary>True for categories that are known tag categories in the tag map.</summary>
    private static bool IsTagCategory(ElementId catId)
    {
        var raw = IdUtil.ToLong(catId);
        // A category counts as a tag category only if it is a key in the map; tag categories
        // outside the map are never matched.
        return TagToTargetMap().ContainsKey(raw);
    }

    /// <summary>Returns the long id of the tagged category that this tag category
    /// annotates (e.g. WindowTags → Windows). 0 if unknown.</summary>
    private static long TagCategoryTargets(ElementId tagCatId)
    {
        var raw = IdUtil.ToLong(tagCatId);
        return TagToTargetMap().TryGetValue(raw, out var target) ? target : 0L;
    }

    /// <summary>Lazy map of tag BuiltInCategory (long) → tagged BuiltInCategory (long).
    /// Covers common architectural / structural / MEP tag categories.</summary>
    private static System.Collections.Generic.Dictionary<long, long>? _map;
    /// <summary>
    /// Built on the first call and cached in _map, so later calls reuse the same dictionary.
    /// </summary>
    private static System.Collections.Generic.Dictionary<long, long> TagToTargetMap()
    {
        if (_map is not null) return _map;

        var m = new System.Collections.Generic.Dictionary<long, long>();
        // Assignment through the indexer means a repeated tag category would overwrite its earlier
        // target rather than throw.
        void Add(BuiltInCategory tagCat, BuiltInCategory targetCat) => m[(long)tagCat] = (long)targetCat;

        // Architecture
        Add(BuiltInCategory.OST_WallTags, BuiltInCategory.OST_Walls);
        Add(BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_Doors);
        Add(BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_Windows);
        Add(BuiltInCategory.OST_FloorTags, BuiltInCategory.OST_Floors);
        Add(BuiltInCategory.OST_CeilingTags, BuiltInCategory.OST_Ceilings);
        Add(BuiltInCategory.OST_RoofTags, BuiltInCategory.OST_Roofs);
        Add(BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_Rooms);
        Add(BuiltInCategory.OST_AreaTags, BuiltInCategory.OST_Areas);
        Add(BuiltInCategory.OST_StairsTags, BuiltInCategory.OST_Stairs);

        // Structure
        Add(BuiltInCategory.OST_StructuralColumnTags, BuiltInCategory.OST_StructuralColumns);
        Add(BuiltInCategory.OST_StructuralFramingTags, BuiltInCategory.OST_StructuralFraming);
        Add(BuiltInCategory.OST_StructuralFoundationTags, BuiltInCategory.OST_StructuralFoundation);

        // MEP
        Add(BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_PipeCurves);
        Add(BuiltInCategory.OST_DuctTags, BuiltInCategory.OST_DuctCurves);
        Add(BuiltInCategory.OST_LightingFixtureTags, BuiltInCategory.OST_LightingFixtures);
        Add(BuiltInCategory.OST_PlumbingFixtureTags, BuiltInCategory.OST_PlumbingFixtures);
        Add(BuiltInCategory.OST_MechanicalEquipmentTags, BuiltInCategory.OST_MechanicalEquipment);
        Add(BuiltInCategory.OST_ElectricalEquipmentTags, BuiltInCategory.OST_ElectricalEquipment);

        // Other
        Add(BuiltInCategory.OST_FurnitureTags, BuiltInCategory.OST_Furniture);
        Add(BuiltInCategory.OST_GenericModelTags, BuiltInCategory.OST_GenericModel);

        _map = m;
        return _map;
    }

    private static XYZ ResolveHeadPoint(Element el, double headX, double headY)
    {
        // Both coordinates must be given; if only one is set, both are ignored and the element's
        // location is used instead. User-supplied points get Z = 0.
        if (!double.IsNaN(headX) && !double.IsNaN(headY))
            return new XYZ(headX, headY, 0);
        try
        {
            // Point-based elements use their insertion point and curve-based ones the midpoint of
            // the curve's ends; a wall from (0,0,0) to (20,0,0) gives (10,0,0).
            if (el.Location is LocationPoint lp && lp.Point is XYZ p) return p;
            if (el.Location is LocationCurve lc && lc.Curve is not null)
                return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
        }
        catch { }
        try
        {
            // Passing null requests the bounding box not tied to a view, and its centre is the
            // next fallback.
            var bb = el.get_BoundingBox(null);
            if (bb is not null) return (bb.Min + bb.Max) * 0.5;
        }
        catch { }
        // With no usable location and no bounding box, the head lands at the origin.
        return XYZ.Zero;
    }
}
