/*
 * Toggles reinforcement between unobscured and normal display in a view by calling its
 * view-visibility methods through reflection. The methods are looked up by name on each element's
 * runtime type and cached per type. CollectTargets takes the current selection, or the
 * reinforcement categories in the view when nothing is selected. It expands container elements
 * into their sub-elements and removes duplicates by id. ApplyState then changes only the elements
 * whose state differs from the one requested.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PelveRio.Commands.Reinforcement.RebarVisibility
{
    internal static class RebarVisibilityService
    {
        /// <summary>
        /// One cache per method, keyed by runtime type. Null results are stored too, so a type
        /// without the method is looked up only once.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> _isUnobscured = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<Type, MethodInfo> _setUnobscured = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<Type, MethodInfo> _setSolid = new Dictionary<Type, MethodInfo>();

        private static MethodInfo Resolve(Dictionary<Type, MethodInfo> cache, Type t, string name, Type[] sig)
        {
            // A cached null is returned as-is, so a missing method stays missing for that type.
            if (t == null) return null;
            if (cache.TryGetValue(t, out var m)) return m;
            m = t.GetMethod(name, sig);
            cache[t] = m;
            return m;
        }

        /// <summary>
        /// An element counts as supported if its type has SetUnobscuredInView(View, bool).
        /// </summary>
        public static bool SupportsUnobscured(Element e)
        {
            if (e == null) return false;
            return Resolve(_setUnobscured, e.GetType(), "SetUnobscuredInView",
                       new[] { typeof(View), typeof(bool) }) != null;
        }

        /// <summary>
        /// Reports false both when the method is missing and when the call throws, so ApplyState
        /// treats such elements as obscured.
        /// </summary>
        public static bool IsUnobscured(Element e, View view)
        {
            var m = Resolve(_isUnobscured, e.GetType(), "IsUnobscuredInView", new[] { typeof(View) });
            if (m == null) return false;
            try { return (bool)m.Invoke(e, new object[] { view }); } catch { return false; }
        }

        /// <summary>
        /// In a 3D view the same flag is also applied to SetSolidInView when it exists. If the
        /// unobscured call throws, the solid step is skipped.
        /// </summary>
        public static void SetUnobscured(Element e, View view, bool unobscured)
        {
            var m = Resolve(_setUnobscured, e.GetType(), "SetUnobscuredInView",
                        new[] { typeof(View), typeof(bool) });
            if (m == null) return;
            try { m.Invoke(e, new object[] { view, unobscured }); } catch { return; }

            if (view is View3D v3d)
            {
                var s = Resolve(_setSolid, e.GetType(), "SetSolidInView",
                            new[] { typeof(View3D), typeof(bool) });
                if (s != null)
                {
                    try { s.Invoke(e, new object[] { v3d, unobscured }); } catch { }
                }
            }
        }

        /// <summary>
        /// A non-empty selection takes priority over the view contents. Keying by numeric id keeps
        /// each element once, even when it is reached both directly and through a container.
        /// </summary>
        public static List<Element> CollectTargets(UIDocument uidoc, View view)
        {
            var doc = uidoc.Document;
            var raw = new List<Element>();

            var sel = uidoc.Selection.GetElementIds();
            if (sel != null && sel.Count > 0)
            {
                foreach (var id in sel)
                {
                    var e = doc.GetElement(id);
                    if (e != null) raw.Add(e);
                }
            }
            else
            {
                raw.AddRange(CollectInView(doc, view));
            }

            var byId = new Dictionary<long, Element>();
            foreach (var e in raw)
                Consider(doc, e, byId);
            return byId.Values.ToList();
        }

        /// <summary>
        /// Supported elements are kept as they are; otherwise any sub-elements that support the
        /// toggle are kept instead.
        /// </summary>
        private static void Consider(Document doc, Element e, Dictionary<long, Element> byId)
        {
            if (e == null) return;
            if (SupportsUnobscured(e))
            {
                byId[IdUtil.ToLong(e.Id)] = e;
                return;
            }
            foreach (var kid in ExpandContainer(e))
            {
                var sub = doc.GetElement(kid);
                if (sub != null && SupportsUnobscured(sub))
                    byId[IdUtil.ToLong(sub.Id)] = sub;
            }
        }

        /// <summary>
        /// The first method that exists and returns a non-null id list wins; elements with neither
        /// yield nothing.
        /// </summary>
        private static IEnumerable<ElementId> ExpandContainer(Element e)
        {
            foreach (var name in new[] { "GetRebarInSystemIds", "GetFabricSheetIds" })
            {
                var m = e.GetType().GetMethod(name, Type.EmptyTypes);
                if (m == null) continue;
                IEnumerable<ElementId> r = null;
                try { r = m.Invoke(e, null) as IEnumerable<ElementId>; } catch { r = null; }
                if (r != null) return r;
            }
            return Enumerable.Empty<ElementId>();
        }

        /// <summary>
        /// Each category is added only when it resolves; with none at all, nothing is collected.
        /// </summary>
        private static IEnumerable<Element> CollectInView(Document doc, View view)
        {
            var filters = new List<ElementFilter>();

            try { filters.Add(new ElementCategoryFilter(new ElementId(BuiltInCategory.OST_Rebar))); } catch { }

            AddCategoryByName(doc, filters, "OST_RebarInSystem");
            AddCategoryByName(doc, filters, "OST_FabricReinforcement");
            AddCategoryByName(doc, filters, "OST_FabricAreas");
            AddCategoryByName(doc, filters, "OST_Coupler");

            if (filters.Count == 0) return Enumerable.Empty<Element>();

            var filter = filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters);
            return new FilteredElementCollector(doc, view.Id)
                       .WhereElementIsNotElementType()
                       .WherePasses(filter)
                       .ToElements();
        }

        private static void AddCategoryByName(Document doc,
                                              List<ElementFilter> filters, string enumName)
        {
            if (!Enum.TryParse<BuiltInCategory>(enumName, out var bic)) return;
            var cat = Category.GetCategory(doc, bic);
            if (cat == null) return;
            try { filters.Add(new ElementCategoryFilter(cat.Id)); } catch { }
        }

        /// <summary>
        /// Example: 10 targets, 3 of them already in the requested state, give 7 calls and a return
        /// value of 7.
        /// </summary>
        public static int ApplyState(IList<Element> targets, View view, bool unobscured)
        {
            int changed = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                var e = targets[i];
                if (IsUnobscured(e, view) == unobscured) continue;
                SetUnobscured(e, view, unobscured);
                changed++;
            }
            return changed;
        }
    }
}
