/*
 * Reports elements of six fixed categories that are in the active view and that no IndependentTag
 * in that view references. Build first rejects a missing view, a template or a view type that
 * cannot take tags, returning an unsupported table. Otherwise it gathers the ids of all tagged
 * elements, then walks each category's instances in the view and adds a row for each one not in
 * that set. Progress is reported once per category, and cancellation is checked between
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// Elements without a tag in the ACTIVE view. If the active view is not a taggable view the
    /// card says so and asks the user to switch, rather than silently reporting every element as untagged.
    /// </summary>
    public sealed class UntaggedDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "untagged"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "Untagged (active view)",
                Description = "Taggable elements with no tag in the view that was active when this ran." };
            t.Columns.Add(new DetailColumn("Name", "Element", 0, false));
            t.Columns.Add(new DetailColumn("Category", "Category", 190));
            t.Columns.Add(new DetailColumn("Level", "Level", 150));
            t.Columns.Add(new DetailColumn("View", "View", 190));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Category");
            t.GroupByKeys.Add("Level");

            Document doc = ctx.Doc;
            View active = ctx.ActiveView;
            // This returns before the tag action is added, so an unsupported table never offers
            // tagging.
            if (active == null || !IsTaggable(active))
            {
                t.Supported = false;
                t.UnsupportedReason = "Open a plan, section, elevation, detail or drafting view, then refresh.";
                return t;
            }
            t.Description = "Taggable elements with no tag in '" + DetailUtil.NameOf(active) + "'.";
            t.Actions.Add(new DetailAction("tag_checked", "Tag checked", false,
                "Places one tag per ticked element at its location, using the category's default tag."));

            try
            {
                List<BuiltInCategory> cats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Furniture
                };

                // Collect every tagged id once so the later passes are O(1).
                HashSet<long> tagged = new HashSet<long>();
                // Only tags owned by the active view are read, so a tag in another view does not
                // count. One tag may reference several elements, and each valid id is recorded.
                foreach (IndependentTag tag in new FilteredElementCollector(doc, active.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    ICollection<ElementId> refs;
                    // A tag whose references cannot be read is ignored, so its element can still
                    // be listed as untagged.
                    try { refs = tag.GetTaggedLocalElementIds(); } catch { continue; }
                    if (refs == null) continue;
                    foreach (ElementId id in refs)
                    {
                        if (id != null && id != ElementId.InvalidElementId) tagged.Add(id.ToLong());
                    }
                }

                int c0 = 0;
                foreach (BuiltInCategory cat in cats)
                {
                    if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; break; }
                    ctx.Beat(++c0, cats.Count);
                    // A collector scoped to the view id returns only elements visible in that
                    // view.
                    foreach (Element e in new FilteredElementCollector(doc, active.Id).OfCategory(cat).WhereElementIsNotElementType())
                    {
                        long id = e.Id.ToLong();
                        if (tagged.Contains(id)) continue;
                        DetailRow r = t.AddRow(id);
                        r.Set("Name", DetailUtil.NameOf(e));
                        r.Set("Category", DetailUtil.CategoryOf(e));
                        r.Set("Level", DetailUtil.LevelOf(doc, e));
                        r.Set("View", DetailUtil.NameOf(active));
                        r.Set("Id", id.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }
            return t;
        }

        private static bool IsTaggable(View v)
        {
            try
            {
                // Templates are rejected even when their view type is in the list below.
                if (v.IsTemplate) return false;
                ViewType vt = v.ViewType;
                // Types not listed, such as 3D views, sheets, schedules and legends, return false.
                return vt == ViewType.FloorPlan || vt == ViewType.CeilingPlan || vt == ViewType.Elevation ||
                       vt == ViewType.DraftingView || vt == ViewType.EngineeringPlan || vt == ViewType.AreaPlan ||
                       vt == ViewType.Section || vt == ViewType.Detail;
            }
            catch { return false; }
        }
    }
}
