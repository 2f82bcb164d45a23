/*
 * Scans the active document's element types, optionally limited to a category, for two duplicate
 * signals and returns them as bounded groups. Both passes bucket the same type list under a
 * case-insensitive "CategoryName|name" key. The collision pass uses the trimmed name as it is,
 * while the suffix pass first removes a trailing numeric suffix via StripSuffix. SafeStr and
 * GetFamilyName turn API exceptions into nulls, so one bad element does not stop the sweep.
 * Nothing is modified and no transaction is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Read-only audit for likely-duplicate element TYPES (walls, floors,
    /// families, view templates) in the active project. Catches two
    /// classic signals:
    ///
    ///   (1) Numbered-suffix variants like "Gypsum", "Gypsum (1)",
    ///       "Gypsum 2" — typical leftover from "Transfer Project
    ///       Standards" run with overwrite-off.
    ///   (2) Name collisions — the same name used more than once in a
    ///       category, reported unless all of them are symbols of a
    ///       single family.
    ///
    /// All output is bounded: at most MaxGroupsReturned groups per run,
    /// and at most MaxTypeIdsPerGroup type ids per group.
    /// </summary>
    internal static class AuditDuplicateTypesTool
    {
        /// <summary>
        /// Caps each result list separately, so one run can return up to 200 collision groups plus
        /// 200 suffix groups; reaching the cap sets truncated.
        /// </summary>
        private const int MaxGroupsReturned = 200;
        /// <summary>
        /// Limits the ids or variants listed per group; the count field still gives the full group
        /// size.
        /// </summary>
        private const int MaxTypeIdsPerGroup = 50;

        [PilotTool(
            "audit_duplicate_types",
            "Read-only audit that finds likely-duplicate Revit ElementTypes " +
            "(wall types, floor types, FamilySymbols, etc.). Surfaces two " +
            "flavors: (1) NAME collisions across different categories or " +
            "families — same display name appearing multiple times; (2) " +
            "NUMBERED-SUFFIX variants like 'X', 'X (1)', 'X 2' — typical " +
            "leftover from Transfer Project Standards collisions. Use for " +
            "'are my types clean', 'find duplicate families', 'audit my " +
            "types'. Output capped at MaxGroupsReturned (200) groups; " +
            "ids capped at MaxTypeIdsPerGroup per group.",
            ReadOnly = true,
            Category = "Project",
            Summary = "Read-only sweep for duplicate element types and numbered-suffix variants.")]
        public static async Task<object> Execute(
            [PilotParam("Optional category filter (e.g. 'Walls', 'Doors'). Default: scan all categories.",
                Required = false)]
            string category = null,
            [PilotParam("Include numbered-suffix variants like 'X (1)', 'X 2'. Default: true.",
                Required = false)]
            bool includeSuffixVariants = true,
            [PilotParam("Include cross-family name collisions. Default: true.",
                Required = false)]
            bool includeNameCollisions = true)
        {
            // With both modes off there is nothing to compute, so the call fails before touching
            // Revit.
            if (!includeSuffixVariants && !includeNameCollisions)
                return new { ok = false, error = "Both audit modes disabled — nothing to report." };

            IList<BuiltInCategory> filterCats = null;
            if (!string.IsNullOrWhiteSpace(category))
            {
                // A category name may map to several built-in categories. An empty mapping is
                // treated as an unknown category.
                filterCats = CategoryResolver.ResolveAliases(category);
                if (filterCats.Count == 0)
                    return new { ok = false, error = $"Unknown category '{category}'." };
            }

            return await RevitApiBridge.InvokeAsync<object>(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { ok = false, error = "No active Revit document." };

                // Only element types are collected. With a filter, a type is kept when its
                // category matches any resolved built-in category, and types without a category
                // are dropped.
                var types = new FilteredElementCollector(doc)
                    .WhereElementIsElementType()
                    .Where(e =>
                    {
                        if (e == null) return false;
                        if (filterCats == null) return true;
                        var cat = e.Category;
                        if (cat == null) return false;
                        foreach (var bic in filterCats)
                            if (IdUtil.EqualsBuiltInCategory(cat.Id, bic)) return true;
                        return false;
                    })
                    .ToList();

                // An empty scope is a successful audit with zero types, not an error.
                if (types.Count == 0)
                    return new
                    {
                        ok = true,
                        typesAudited = 0,
                        note = filterCats != null
                            ? $"No types in category '{category}'."
                            : "No types found in the project.",
                    };

                var groups = new List<object>();

                // ---------- (2) Name collisions across the whole project ----------
                if (includeNameCollisions)
                {
                    // The key joins the category name ("?" when unreadable) and the trimmed type
                    // name, compared case-insensitively. So 'Gypsum' and 'gypsum ' in Walls share
                    // a bucket, but the same name in Floors does not.
                    var byName = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in types)
                    {
                        var name = SafeStr(() => t.Name);
                        if (string.IsNullOrEmpty(name)) continue;
                        var key = $"{SafeStr(() => t.Category?.Name) ?? "?"}|{name.Trim()}";
                        if (!byName.TryGetValue(key, out var bucket))
                        {
                            bucket = new List<Element>();
                            byName[key] = bucket;
                        }
                        bucket.Add(t);
                    }

                    foreach (var kv in byName)
                    {
                        if (kv.Value.Count < 2) continue;
                        // Skip same-family duplicates — that's just "multiple use" of one type, not a collision.
                        var distinctFamilies = kv.Value.Select(GetFamilyName)
                            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                        // A bucket is dropped only when all of its members are FamilySymbols of
                        // one family. Other types get their .NET class name as the family, so two
                        // WallType entries named 'Generic 200' give one distinct family but are
                        // not all symbols, and they are still reported.
                        var allFamilySymbols = kv.Value.All(IsFamilySymbol);
                        // Filter OUT pure same-family dupes (common in big projects).
                        if (distinctFamilies < 2 && allFamilySymbols) continue;

                        // name holds the category name and sampleName holds the first member's
                        // type name; families lists at most 8 distinct non-null names.
                        groups.Add(new
                        {
                            kind = "nameCollision",
                            name = SafeStr(() => kv.Value[0].Category?.Name) ?? "?",
                            sampleName = SafeStr(() => kv.Value[0].Name),
                            count = kv.Value.Count,
                            typeIds = kv.Value.Select(t => IdUtil.ToLong(t.Id))
                                .Take(MaxTypeIdsPerGroup).ToList(),
                            families = kv.Value
                                .Select(GetFamilyName)
                                .Where(s => s != null)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Take(8)
                                .ToList(),
                        });
                        if (groups.Count >= MaxGroupsReturned) break;
                    }
                }

                // ---------- (1) Numbered-suffix variants ----------
                var suffixGroups = new List<object>();
                // suffixGroups is still empty at this point, so only includeSuffixVariants decides
                // whether this pass runs.
                if (includeSuffixVariants && suffixGroups.Count < MaxGroupsReturned)
                {
                    var byStrippedName = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in types)
                    {
                        var raw = SafeStr(() => t.Name);
                        if (string.IsNullOrEmpty(raw)) continue;
                        // For example, 'Gypsum (1)', 'Gypsum 2' and 'Gypsum' in one category all
                        // strip to 'Gypsum' and land in the same bucket.
                        var stripped = StripSuffix(raw);
                        var key = $"{SafeStr(() => t.Category?.Name) ?? "?"}|{stripped.Trim()}";
                        if (!byStrippedName.TryGetValue(key, out var bucket))
                        {
                            bucket = new List<Element>();
                            byStrippedName[key] = bucket;
                        }
                        bucket.Add(t);
                    }

                    foreach (var kv in byStrippedName)
                    {
                        if (kv.Value.Count < 2) continue;
                        // Require at least one member to actually carry a suffix —
                        // otherwise it's just two unsuffixed types and not our concern.
                        if (!kv.Value.Any(e => SafeStr(() => e.Name) is string s && StripSuffix(s) != s))
                            continue;

                        // strippedName comes from the first member's name. Each variant lists its
                        // id, full name and family, capped per group.
                        suffixGroups.Add(new
                        {
                            kind = "numberedSuffixVariant",
                            category = SafeStr(() => kv.Value[0].Category?.Name),
                            strippedName = StripSuffix(SafeStr(() => kv.Value[0].Name) ?? ""),
                            count = kv.Value.Count,
                            variants = kv.Value.Select(t => new
                            {
                                id = IdUtil.ToLong(t.Id),
                                name = SafeStr(() => t.Name),
                                family = GetFamilyName(t),
                            }).Take(MaxTypeIdsPerGroup).ToList(),
                        });
                        if (suffixGroups.Count >= MaxGroupsReturned) break;
                    }
                }

                var message = groups.Count == 0 && suffixGroups.Count == 0
                    ? "No duplicate-type signals found."
                    : $"Found {groups.Count} name-collision group(s) and {suffixGroups.Count} numbered-suffix group(s).";

                // truncated is set when either list reached its cap, even if exactly 200 groups
                // existed.
                return new
                {
                    ok = true,
                    typesAudited = types.Count,
                    scope = filterCats != null ? $"category:{category}" : "wholeProject",
                    nameCollisionGroups = groups.Count,
                    suffixGroups = suffixGroups.Count,
                    nameCollisions = groups,
                    suffixVariants = suffixGroups,
                    truncated = groups.Count >= MaxGroupsReturned || suffixGroups.Count >= MaxGroupsReturned,
                    message,
                };
            }, "audit_duplicate_types");
        }

        // ---------- Helpers ----------

        private static bool IsFamilySymbol(Element el) => el is FamilySymbol;

        /// <summary>
        /// Returns the owning family's name for a FamilySymbol and the element's class name
        /// otherwise. Exceptions give null, which the families list filters out.
        /// </summary>
        private static string GetFamilyName(Element el)
        {
            if (el is FamilySymbol fs)
            {
                try { return fs.Family?.Name; } catch { return null; }
            }
            // For other types, fall back to the type's class name.
            try { return el.GetType().Name; } catch { return null; }
        }

        /// <summary>
        /// Strips common duplicate-suffix patterns:
        ///   "X (1)" → "X"
        ///   "X 2"   → "X"
        ///   "X_2"   → "X"
        ///   "X (Copy)" / "X - Copy" are intentionally NOT stripped —
        ///   stripping them here would false-positive a lot of
        ///   legitimate types.
        /// </summary>
        private static string StripSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // "X (N)"
            var trimmed = name.TrimEnd();
            var lp = trimmed.LastIndexOf('(');
            var rp = trimmed.LastIndexOf(')');
            // Requires ')' as the last character and '(' after position 0, so '(1)' on its own is
            // not stripped. For 'Gypsum (1)', lp = 7, rp = 9 and inner = '1', giving 'Gypsum'.
            if (rp == trimmed.Length - 1 && lp > 0 && rp > lp)
            {
                var inner = trimmed.Substring(lp + 1, rp - lp - 1);
                if (inner.Length > 0 && inner.All(char.IsDigit))
                    return trimmed.Substring(0, lp).TrimEnd();
            }
            // "X 2" or "X_2"
            int sep = -1;
            // Finds the last space or underscore. Only a digit tail of 1 to 3 characters after it
            // is removed, so 'Wall_12' becomes 'Wall' but 'Level 2024' stays as it is.
            for (int i = trimmed.Length - 1; i >= 0; i--)
            {
                if (trimmed[i] == ' ' || trimmed[i] == '_') { sep = i; break; }
            }
            // sep > 0 rejects a leading separator and sep < Length - 1 rejects a trailing one, so
            // both the head and the tail are non-empty.
            if (sep > 0 && sep < trimmed.Length - 1)
            {
                var tail = trimmed.Substring(sep + 1);
                if (tail.Length > 0 && tail.Length <= 3 && tail.All(char.IsDigit))
                    return trimmed.Substring(0, sep).TrimEnd();
            }
            // An unchanged name returns the original input, not the right-trimmed copy, so the
            // caller's StripSuffix(s) != s test holds only when a suffix was actually removed.
            return name;
        }

        /// <summary>
        /// Runs a property read and maps any exception to null, so name and category lookups can
        /// fail per element without ending the audit.
        /// </summary>
        private static string SafeStr(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }
    }
}
