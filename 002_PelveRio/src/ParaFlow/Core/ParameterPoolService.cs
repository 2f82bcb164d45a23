/*
 * Builds the list of parameters available for the chosen categories by sampling elements from the
 * model. GetParametersFromModelByCategoryIds collects samples for each category. CollectRecursive
 * visits each sample, its type and its nested subcomponents, and CollectFromElementParams merges
 * their parameters into one dictionary keyed by BuildKey. IsPseudoReadOnlyMetadata marks names
 * that stay in the list but are treated as read-only. The merged descriptors are returned sorted
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ParaFlow.Core
{
    public static class ParameterPoolService
    {
                public static List<ParamDescriptor> GetParametersFromModelByCategoryIds(Document doc, IList<ElementId> categoryIds, bool includeReadOnly = false)
                {
                    if (doc == null) return new List<ParamDescriptor>();
                    if (categoryIds == null || categoryIds.Count == 0) return new List<ParamDescriptor>();

                    // 收集该类别下的一批元素样本（最多 N 个类型）
                    var sampleElements = new List<Element>();
                    // Null and duplicate category ids are skipped, so each category is queried
                    // once.
                    foreach (var id in categoryIds.Where(x => x != null).Distinct())
                    {
                        try
                        {
                            var col = new FilteredElementCollector(doc)
                                .WhereElementIsNotElementType()
                                .OfCategoryId(id);

                            // 为了“参数池”丰富，这里可以取多一些样本（500~2000）
                            // 但首发建议先用 200，速度更稳
                            const int maxSamplesPerCategory = 200;

                            var distinctTypeIds = new HashSet<ElementId>();
                            // Only the first element of each type is sampled, while every element
                            // whose type id is invalid is added.
                            foreach (var el in col)
                            {
                                var typeId = el.GetTypeId();
                                if (!distinctTypeIds.Contains(typeId) || typeId == ElementId.InvalidElementId)
                                {
                                    sampleElements.Add(el);
                                    if (typeId != ElementId.InvalidElementId) distinctTypeIds.Add(typeId);
                                }

                                // The count is checked after adding, so a category can contribute
                                // up to 201 distinct types before the loop stops.
                                if (distinctTypeIds.Count > maxSamplesPerCategory)
                                    break;
                            }

                            // 内建类别：族几何不直接挂在 Model Category 上，主查询拿不到 — 参数窗需要并入
                            if (FamilyGeometryUtil.IsOwnerCategory(doc, id))
                            {
                                // 用 Invalid 视图 Id 作为文档级收集
                                var geo = FamilyGeometryUtil.GetUncategorizedGeometry(doc, ElementId.InvalidElementId);
                                sampleElements.AddRange(geo);
                            }
                        }
                        catch { }
                    }

                    if (sampleElements.Count == 0)
                        return new List<ParamDescriptor>();

                    // 合并：按 (Name + IsInstance + SharedGuid?) 去重
                    var map = new Dictionary<string, ParamDescriptor>(System.StringComparer.OrdinalIgnoreCase);

                    foreach (var el in sampleElements)
                    {
                        // Each sample gets its own visited set, so a subcomponent shared by two
                        // samples is visited for both; the map then merges the duplicates.
                        CollectRecursive(doc, el, includeReadOnly, map, new HashSet<ElementId>());
                    }

                    // The map ignores case, so "Mark" and "mark" with the same scope and GUID
                    // become one entry that keeps the first spelling seen.
                    return map.Values.OrderBy(x => x.Name).ToList();
                }

                /// <summary>
                /// 递归收集元素及其子构件的参数（类似 Dynamo 的 ElementUtils.GetContainedElements）
                /// </summary>
                private static void CollectRecursive(Document doc, Element el, bool includeReadOnly, 
                    Dictionary<string, ParamDescriptor> map, HashSet<ElementId> visited)
                {
                    if (el == null) return;
                    // The visited check stops repeated or cyclic subcomponent links within one
                    // sample.
                    if (visited.Contains(el.Id)) return;
                    visited.Add(el.Id);

                    // 收集实参数
                    CollectFromElementParams(el, isInstance: true, includeReadOnly, map);

                    // 收集类型参数
                    var typeId = el.GetTypeId();
                    // Parameters read from the type element are recorded with IsInstance false, so
                    // the same name can appear once as an instance entry and once as a type entry.
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                    {
                        var typeEl = doc.GetElement(typeId);
                        if (typeEl != null)
                        {
                            CollectFromElementParams(typeEl, isInstance: false, includeReadOnly, map);
                        }
                    }

                    // 递归处理子构件（如果是族实例）
                    if (el is FamilyInstance fi)
                    {
                        var subComponentIds = fi.GetSubComponentIds();
                        if (subComponentIds != null && subComponentIds.Count > 0)
                        {
                            foreach (var subId in subComponentIds)
                            {
                                // A null element here is handled by the null check at the top of
                                // CollectRecursive.
                                var subEl = doc.GetElement(subId);
                                CollectRecursive(doc, subEl, includeReadOnly, map, visited);
                            }
                        }
                    }
                }

                private static void CollectFromElementParams(Element el, bool isInstance, bool includeReadOnly, Dictionary<string, ParamDescriptor> map)
                {
                    if (el == null) return;

                    foreach (Parameter p in el.Parameters)
                    {
                        // Parameters without a definition or a name cannot be keyed and are
                        // skipped.
                        if (p?.Definition == null) continue;

                        var name = p.Definition.Name;
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        // 实例级过滤：该列在实例级强制只写 Instance，不应出现「类型」行
                        if (isInstance && p.Definition is InternalDefinition internalDef)
                        {
                            var bip = internalDef.BuiltInParameter;
                            if (bip == BuiltInParameter.SYMBOL_NAME_PARAM || bip == BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM) // -1002002 -1002001
                                continue;
                        }

                        var isReadOnly = p.IsReadOnly;
                        // 伪参数（族和类型、元素 Id 等）也按只读处理
                        var isPseudo = IsPseudoReadOnlyMetadata(name);
                        var treatAsReadOnly = isReadOnly || isPseudo;
                        // When includeReadOnly is false, read-only and pseudo parameters are left
                        // out of the pool entirely.
                        if (!includeReadOnly && treatAsReadOnly) continue;

                        // 共享参数：用 GUID 作为稳定标识（不依赖名字）
                        Guid? guid = null;
                        bool isShared = false;
                        // Only an ExternalDefinition supplies a GUID here; every other parameter
                        // is keyed with an empty GUID part.
                        if (p.Definition is ExternalDefinition ed)
                        {
                            guid = ed.GUID;
                            isShared = true;
                        }

                        var key = BuildKey(name, isInstance, guid);
                        // The first occurrence of a key decides the descriptor, and later
                        // occurrences can only clear its read-only flag.
                        if (!map.ContainsKey(key))
                        {
                            map[key] = new ParamDescriptor
                            {
                                Name = name,
                                IsInstance = isInstance,
                                IsReadOnly = treatAsReadOnly,
                                IsShared = isShared,
                                SharedGuid = guid,
                            };
                        }
                        else if (!treatAsReadOnly && map[key].IsReadOnly && !isPseudo)
                        {
                            map[key].IsReadOnly = false;
                        }
                    }
                }

        /// <summary>
        /// 类别伪参数：Excel 中应参与对齐，但 Revit 不能 Set
        /// </summary>
        private static bool IsPseudoReadOnlyMetadata(string paramName)
        {
            // Names are trimmed and compared ignoring case, so " type name " counts as pseudo,
            // while blank names do not.
            if (string.IsNullOrWhiteSpace(paramName)) return false;
            var n = paramName.Trim();

            // Family and Type 等：写入端按只读跳过
            if (n.Equals("Family and Type", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Family", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Type", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Family Name", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Type Name", System.StringComparison.OrdinalIgnoreCase)) return true;

            // 元素Id 不给修改参数 但是还是要拿 Excel里定位时候用的到
            if (n.Equals("Element Id", System.StringComparison.OrdinalIgnoreCase)) return true;

            // 阶段1：不处理的伪参数
            if (n.Equals("Volume", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Area", System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string BuildKey(string name, bool isInstance, Guid? guid)
        {
            // Shared 参数优先用 GUID 做唯一识别；非 shared 用名字
            var g = guid?.ToString() ?? "";
            // Example: a type parameter "Width" without a GUID gives "Width|T|", and a shared
            // instance parameter appends its GUID text after "I|".
            return $"{name}|{(isInstance ? "I" : "T")}|{g}";
        }
    }
}
