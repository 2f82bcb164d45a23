/*
 * Locates the Revit parameter a descriptor refers to by searching the element itself, then its
 * type for type parameters, then nested family subcomponents. FindParameter starts a fresh visited
 * set and FindParameterRecursive walks depth first, returning the first match it finds.
 * FindOnElement does the lookup on a single element, trying the shared GUID first, then the
 * built-in id, then the name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.Core
{
    public static class ParamAccess
    {
        public static Parameter FindParameter(Element el, ParamDescriptor desc)
        {
            var visited = new HashSet<Autodesk.Revit.DB.ElementId>();
            return FindParameterRecursive(el, desc, visited);
        }

        private static Parameter FindParameterRecursive(Element el, ParamDescriptor desc, HashSet<Autodesk.Revit.DB.ElementId> visited)
        {
            if (el == null || desc == null) return null;
            // The visited set stops any element from being processed twice, so a repeated or
            // cyclic subcomponent link cannot loop.
            if (visited.Contains(el.Id)) return null;
            visited.Add(el.Id);

            // 优先按实参数查找（类似 Dynamo 的 GetInstanceParameter）
            var p = FindOnElement(el, desc);
            if (p != null) return p;

            // 如果参数是类型参数，尝试在类型元素上查找
            if (!desc.IsInstance)
            {
                var doc = el.Document;
                var typeId = el.GetTypeId();
                if (typeId != null && typeId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    var typeEl = doc.GetElement(typeId);
                    var typeParam = FindOnElement(typeEl, desc);
                    if (typeParam != null) return typeParam;
                }
            }

            // 如果还没找到，且元素是族实例，递归查找子构件（类似 Dynamo 的 ElementUtils.GetContainedElements）
            if (el is FamilyInstance fi)
            {
                var subComponentIds = fi.GetSubComponentIds();
                if (subComponentIds != null && subComponentIds.Count > 0)
                {
                    foreach (var subId in subComponentIds)
                    {
                        var subEl = el.Document.GetElement(subId);
                        if (subEl != null)
                        {
                            // The first subcomponent that yields a match wins, and the siblings
                            // after it are not searched.
                            var subParam = FindParameterRecursive(subEl, desc, visited);
                            if (subParam != null) return subParam;
                        }
                    }
                }
            }

            return null;
        }

        private static Parameter FindOnElement(Element el, ParamDescriptor desc)
        {
            if (el == null) return null;

            // 共享参数优先按 GUID（比单纯名字更稳）
            if (desc.SharedGuid != null)
            {
                var p = el.get_Parameter(desc.SharedGuid.Value);
                if (p != null) return p;
            }

            // 内建参数按 BuiltInParameter（如果有）
            if (desc.BuiltIn != null)
            {
                // Exceptions from the built-in lookup are swallowed so the name-based lookups
                // still run.
                try
                {
                    var p = el.get_Parameter(desc.BuiltIn.Value);
                    if (p != null) return p;
                }
                catch { }
            }

            // The GUID and built-in ids have already been tried, so a blank name only stops the
            // name-based search.
            var name = desc.Name?.Trim() ?? "";
            if (name.Length == 0) return null;

            // LookupParameter
            var p2 = el.LookupParameter(name);
            if (p2 != null) return p2;

            // fallback：遍历去 Definition.Name 匹配
            foreach (Parameter p3 in el.Parameters)
            {
                if (p3.Definition != null &&
                    string.Equals(p3.Definition.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return p3;
            }

            return null;
        }
    }
}
