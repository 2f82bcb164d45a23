/*
 * Gathers the non-type elements of the chosen categories from the current selection, the active
 * view or, for any other scope, the whole document. The selection is filtered one element at a
 * time, while the other scopes run a single multicategory collector query. In every scope,
 * uncategorized family geometry is also included when the owner category id returned by
 * FamilyGeometryUtil is among the requested ids.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.ParaFlow.Core
{
    public static class ElementCollectorService
    {
        public static List<Element> CollectElementsByCategoryIds(UIApplication uiapp, ScopeMode scope, IList<ElementId> categoryIds)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) return new List<Element>();

            if (categoryIds == null || categoryIds.Count == 0)
                return new List<Element>();

            // Null ids are dropped and duplicates collapse; if nothing is left, the result is
            // empty.
            var ids = new HashSet<ElementId>(categoryIds.Where(x => x != null));
            if (ids.Count == 0) return new List<Element>();

            if (scope == ScopeMode.Selection)
            {
                var selIds = uidoc.Selection.GetElementIds();
                if (selIds == null || selIds.Count == 0) return new List<Element>();

                var list = new List<Element>();
                var cat0 = FamilyGeometryUtil.GetOwnerCategoryId(doc);
                foreach (var id in selIds)
                {
                    var el = doc.GetElement(id);
                    // Type elements in the selection are ignored, matching the
                    // WhereElementIsNotElementType step of the collector path.
                    if (el == null || el is ElementType) continue;
                    // Uncategorized geometry is accepted here, before the category test below,
                    // which would otherwise drop it.
                    if (cat0 != null && ids.Contains(cat0) && FamilyGeometryUtil.IsUncategorizedGeometry(el))
                    {
                        list.Add(el);
                        continue;
                    }
                    if (el.Category?.Id == null) continue;
                    if (!ids.Contains(el.Category.Id)) continue;
                    list.Add(el);
                }
                return list;
            }

            var view = scope == ScopeMode.ActiveView ? doc.ActiveView : null;
            // For document scope, viewId stays InvalidElementId, and that is also what the
            // geometry helper below receives for a document-wide search.
            var viewId = scope == ScopeMode.ActiveView ? view.Id : ElementId.InvalidElementId;

            // 这个方法是把 Revit 中的元素取出来，按类别和范围过滤，得到当前操作对象。
            // 关键点之一：构造一个 FilteredElementCollector。
            // 这个 Collector 像“数据库查询器”，不是立刻把所有元素都装进内存，而是延迟执行。
            // 只有调用到 ToList() / First() / Count() 时，Collector 才会把过滤条件发给 Revit 数据层执行，并让迭代器（IEnumerator）向数据层拿元素。
            // 比如使用 OfCategoryId 的范围，View，Doc 的范围，会影响决定一个元素在不在结果里。

            var col = scope == ScopeMode.ActiveView
                ? new FilteredElementCollector(doc, viewId)
                : new FilteredElementCollector(doc);

            var multi = new ElementMulticategoryFilter(ids.ToList());
            var result = col
                .WhereElementIsNotElementType()
                .WherePasses(multi)
                .ToList();

            // 添加族几何元素（UNCAT）
            var cat = FamilyGeometryUtil.GetOwnerCategoryId(doc);
            if (cat != null && ids.Contains(cat))
            {
                result.AddRange(FamilyGeometryUtil.GetUncategorizedGeometry(doc, viewId));
            }

            return result;
        }
    }
}
