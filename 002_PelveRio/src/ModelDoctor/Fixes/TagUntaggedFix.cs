/*
 * Places a category tag on each element of six model categories that is visible in the active view
 * but not yet tagged there. Apply first rejects view types that cannot hold tags, then collects
 * the ids that every IndependentTag in the view already points at, then lists the untagged
 * instances per category. Finally it creates the tags in one transaction, each at a point from
 * TagPoint. Elements that fail, or that have no usable point, are counted as skipped instead of
 * stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    // Tags the common model-coordination categories that have no tag in the ACTIVE view, at the element's location.
    // Needs a default tag family loaded for the category; categories without one are skipped (not errors).
    public sealed class TagUntaggedFix : IFixAction
    {
        /// <summary>
        /// Only these categories are scanned and tagged; a category whose query throws is ignored
        /// and contributes nothing.
        /// </summary>
        private static readonly List<BuiltInCategory> Targets = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Furniture
        };

        public string DiagnosticId { get { return "untagged"; } }
        public string Title        { get { return "Tag untagged elements"; } }
        public string ButtonText   { get { return "Tag all"; } }

        public bool IsAvailable(Diagnostic d)
        {
            return d != null && d.Supported && !d.HasError && d.Count > 0;
        }

        public FixPreview BuildPreview(Diagnostic d)
        {
            int n = d != null ? d.Count : 0;
            var p = new FixPreview
            {
                Title = "Tag Untagged",
                AffectedCount = n,
                IsDestructive = false,
                SafetyNote = "Places one tag per element at its location in the active view. Needs a tag family loaded for each category; elements without one are skipped. Undo with Ctrl+Z.",
                ApplyButtonText = "Tag & Re-scan",
                Summary = n + " untagged element(s) will be tagged in the active view."
            };
            if (d != null && d.Breakdown != null)
                foreach (var b in d.Breakdown.Take(20))
                    p.Lines.Add(b.Label + "    " + b.Count);
            return p;
        }

        public FixResult Apply(ScanContext ctx)
        {
            var r = new FixResult();
            var doc = ctx != null ? ctx.Doc : null;
            var view = ctx != null ? ctx.ActiveView : null;
            // Falls back to the document's active view when the context carries none.
            if (view == null && doc != null) { try { view = doc.ActiveView; } catch { } }
            if (doc == null || view == null) { r.Message = "No active view."; return r; }

            if (!IsTaggableView(view))
            {
                r.Message = "Tags can only be placed in a plan, section, elevation, detail or drafting view.";
                return r;
            }

            // Collect what is already tagged in this view.
            var taggedIds = new HashSet<long>();
            try
            {
                // Tagged ids are stored as long keys via IdUtil.ToLong so they compare by value
                // against the candidates below; a tag whose targets cannot be read is passed over.
                foreach (var tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    ICollection<ElementId> ids;
                    try { ids = tag.GetTaggedLocalElementIds(); }
                    catch { continue; }
                    if (ids == null) continue;
                    foreach (var id in ids)
                        if (id != null && id != ElementId.InvalidElementId) taggedIds.Add(IdUtil.ToLong(id));
                }
            }
            catch (Exception ex) { r.Message = "Could not read tags: " + ex.Message; return r; }

            // Untagged instances per target category.
            var todo = new List<Element>();
            foreach (var bic in Targets)
            {
                try
                {
                    // A collector bound to view.Id returns only elements visible in that view, so
                    // hidden elements are not tagged; WhereElementIsNotElementType keeps instances
                    // only.
                    foreach (var e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType())
                        if (!taggedIds.Contains(IdUtil.ToLong(e.Id))) todo.Add(e);
                }
                catch { }
            }
            // An empty work list counts as success, and no transaction is opened.
            if (todo.Count == 0) { r.Success = true; r.Message = "Nothing to tag."; return r; }

            int tagged = 0, skipped = 0;
            try
            {
                using (var tx = new Transaction(doc, "Model Doctor - Tag Untagged"))
                {
                    tx.Start();
                    foreach (var el in todo)
                    {
                        try
                        {
                            XYZ pt = TagPoint(el, view);
                            if (pt == null) { skipped++; continue; }
                            // Each tag is created without a leader, in category mode and
                            // horizontal. A missing tag family shows up only as an exception,
                            // which lands in skipped.
                            var reference = new Reference(el);
                            IndependentTag.Create(doc, view.Id, reference, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, pt);
                            tagged++;
                        }
                        catch { skipped++; }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex) { r.Message = "Tagging failed: " + ex.Message; return r; }

            r.Success = true;
            r.AffectedCount = tagged;
            r.SkippedCount = skipped;
            r.Message = "Tagged " + tagged + " element(s)" + (skipped > 0 ? ", " + skipped + " skipped (no tag family / not taggable)" : "") + ".";
            return r;
        }

        private static bool IsTaggableView(View v)
        {
            if (v == null) return false;
            try
            {
                if (v.IsTemplate) return false;
                var t = v.ViewType;
                // Floor, ceiling, area and engineering plans pass, as do sections, elevations,
                // detail views and drafting views. 3D views, schedules, sheets and templates do
                // not, and a property that throws counts as not taggable.
                return t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.Detail
                    || t == ViewType.DraftingView || t == ViewType.Elevation || t == ViewType.Section
                    || t == ViewType.AreaPlan || t == ViewType.EngineeringPlan;
            }
            catch { return false; }
        }

        private static XYZ TagPoint(Element el, View view)
        {
            // Takes the point from the first source that works: a point location, then the
            // midpoint of a location curve at normalized parameter 0.5, then the centre of the
            // element's box in this view, then the centre of its model box. Null means no point
            // was found, and Apply skips the element.
            try { var lp = el.Location as LocationPoint; if (lp != null && lp.Point != null) return lp.Point; } catch { }
            try { var lc = el.Location as LocationCurve; if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true); } catch { }
            try { var bb = el.get_BoundingBox(view); if (bb != null) return (bb.Min + bb.Max) * 0.5; } catch { }
            try { var bb = el.get_BoundingBox(null); if (bb != null) return (bb.Min + bb.Max) * 0.5; } catch { }
            return null;
        }
    }
}
