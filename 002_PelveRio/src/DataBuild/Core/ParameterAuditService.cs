/*
 * Audits, read-only, how the project parameters bound in a Revit document are used. ScanProject
 * first gathers every parameter binding. It then either walks each bound category per parameter,
 * counting filled and empty elements, sampling value frequencies and clustering near-duplicate
 * values, or hands off to ScanCountsOnly, which groups categories so each is collected once. After
 * a full, uncancelled scan, AttachReferences maps each parameter to its parameter element and
 * records which schedules and view filters use it. IsParameterFilled is the one rule for "filled"
 * shared by both counting paths and LoadElementValues, and progress goes through ReportProgress,
 * which tolerates a null or throwing callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    /// <summary>
    /// Read-only scanner. No transactions, no writes.
    /// References resolution runs once for the whole project,
    /// not once per parameter, to keep cost independent of parameter count.
    /// </summary>
    public static class ParameterAuditService
    {
        /// <summary>
        /// Progress snapshot passed to the callback. In the full scan Current and Total count
        /// parameters; in the counts-only path they count category groups, so the two paths report
        /// different totals for the same project.
        /// </summary>
        public class ScanProgress
        {
            public int    Current { get; set; }
            public int    Total   { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Returns one stat per bound parameter, or an empty list when doc is null. Cancellation is
        /// cooperative. Between parameters the loop stops and keeps what it has. A cancel noticed
        /// inside a category returns at once, dropping the parameter in progress and skipping
        /// reference resolution. countsOnly switches to a cheaper path that fills only totals and
        /// per-category counts.
        /// </summary>
        public static List<ParameterUsageStat> ScanProject(
            Document doc,
            Action<ScanProgress> onProgress = null,
            System.Threading.CancellationToken token = default,
            bool countsOnly = false)
        {
            var result = new List<ParameterUsageStat>();
            if (doc == null) return result;

            // Bindings are gathered once and used by both paths; an unreadable binding table
            // yields an empty map and thus an empty result.
            var bindingsByParam = GatherBindings(doc);

            if (countsOnly)
                return ScanCountsOnly(doc, bindingsByParam, onProgress, token);

            // Progress counts parameters, not elements, so one parameter bound to a large category
            // holds the bar at the same step for its whole walk.
            int total = bindingsByParam.Count;
            int done  = 0;
            ReportProgress(onProgress, done, total, "Scanning parameters...");

            foreach (var kv in bindingsByParam)
            {
                // Checked before each parameter; breaking here keeps all completed stats, and
                // since the token stays set the reference pass below is skipped too.
                if (token.IsCancellationRequested) break;
                done++;

                var defn    = kv.Key;
                var binding = kv.Value;
                ReportProgress(onProgress, done, total, $"Scanning '{defn.Name}'...");

                var stat = new ParameterUsageStat
                {
                    Name              = defn.Name,
                    Guid              = binding.Guid,
                    IsShared          = binding.IsShared,
                    IsInstanceBinding = binding.IsInstanceBinding,
                    ParameterType     = binding.ParameterType,
                    GroupUnder        = binding.GroupUnder,
                    CategoryCount     = binding.Categories.Count
                };

                // total_ and filled_ sum across categories; emptyCount feeds the "(empty)" bucket
                // and grows only for elements the collector actually yielded.
                int total_, filled_, emptyCount = 0;
                total_ = filled_ = 0;

                var byCategory = new List<CategoryUsage>();
                // Value frequencies are pooled across all categories of this parameter, so a value
                // seen in two categories forms one bucket. Ordinal comparison keeps "Door A" and
                // "door a" apart here; DetectTypos is what later links them.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);

                foreach (var cat in binding.Categories)
                {
                    var cu = new CategoryUsage
                    {
                        CategoryName = cat.Name,
                        CategoryId   = cat.Id
                    };

                    try
                    {
                        // Instance bindings look at placed elements and type bindings at element
                        // types, so each binding is checked where its value lives.
                        var fec = new FilteredElementCollector(doc).OfCategoryId(cat.Id);
                        fec = binding.IsInstanceBinding
                            ? fec.WhereElementIsNotElementType()
                            : fec.WhereElementIsElementType();

                        int catIterated = 0;
                        foreach (var el in fec)
                        {
                            // 0x3FF is 1023, so the token is checked on every 1024th element
                            // rather than on each one. Returning here leaves the current parameter
                            // out of result and skips AttachReferences.
                            if ((++catIterated & 0x3FF) == 0 && token.IsCancellationRequested) return result;

                            cu.Total++;
                            // Every element id is kept, not only the empty ones, so a caller can
                            // later select the whole set the counts were taken from.
                            cu.AllElementIds.Add(el.Id);

                            string repr;
                            // Lookup is by definition name; a null result counts as empty through
                            // IsParameterFilled.
                            var p = el.LookupParameter(defn.Name);
                            if (IsParameterFilled(p, out repr))
                            {
                                cu.Filled++;
                                // Long values are cut to 80 characters for bucketing: a
                                // 120-character string keeps its first 77 characters plus "...",
                                // so long values sharing that prefix fall into one bucket.
                                if (repr != null && repr.Length > 80)
                                    repr = repr.Substring(0, 77) + "...";
                                if (!counts.ContainsKey(repr)) counts[repr] = 0;
                                counts[repr]++;
                            }
                            else
                            {
                                // Empty ids are kept separately so a caller can go straight to the
                                // elements that still need a value.
                                cu.EmptyElementIds.Add(el.Id);
                                emptyCount++;
                            }
                        }
                    }
                    catch { /* category may not be filterable on this host */ }

                    // The category is added even if its collector threw, carrying whatever counts
                    // were reached before the failure, so ByCategory keeps one entry per bound
                    // category.
                    byCategory.Add(cu);
                    total_   += cu.Total;
                    filled_  += cu.Filled;
                }

                stat.ByCategory       = byCategory;
                stat.TotalElements    = total_;
                stat.FilledElements   = filled_;
                // Percentages divide by total_, which includes empty elements, so the value
                // buckets and the "(empty)" bucket are shares of the same whole.
                stat.ValueDistribution= BuildValueDistribution(counts, emptyCount, total_);
                // Typo clusters see every distinct truncated value, not only the ten kept for the
                // distribution.
                stat.TypoClusters     = DetectTypos(counts);
                result.Add(stat);
            }

            // References — only if not cancelled. Resolved once for all parameters.
            if (!token.IsCancellationRequested)
            {
                // References are resolved once, after all parameters, by writing into the finished
                // stats.
                ReportProgress(onProgress, total, total, "Scanning schedules and filters...");
                AttachReferences(doc, result);
            }

            // The final report is sent even after a cancel between parameters, but not after an
            // early return from inside a category.
            ReportProgress(onProgress, total, total, "Scan complete.");
            return result;
        }

        /// <summary>
        /// Counts-only fast path. Avoids typo detection, value sampling,
        /// element id capture and reference resolution the main scan does.
        ///
        /// Optimisations vs the heavy path:
        ///   • Categories are processed once for ALL target parameters that
        ///     bind to them, instead of once per parameter.
        ///   • FilteredElementCollector applies non-type/type filtering
        ///     upstream so unrelated categories are skipped before any
        ///     per-element work.
        /// </summary>
        private static List<ParameterUsageStat> ScanCountsOnly(
            Document doc,
            Dictionary<Definition, BindingInfo> bindingsByParam,
            Action<ScanProgress> onProgress,
            System.Threading.CancellationToken token)
        {
            // Stats are created in binding-map order before any counting, so the group pass can
            // write into their CategoryUsage objects by reference.
            var result = new List<ParameterUsageStat>();

            // Inverted index: (categoryId, instance) → list of (paramName, target usage).
            // Keyed by the category id plus a one-letter tag so instance and
            // type bindings don't collide. Two targets that bind to the same
            // category get one collector pass instead of two.
            var groups = new Dictionary<string, CountGroup>(StringComparer.Ordinal);

            foreach (var kv in bindingsByParam)
            {
                var defn    = kv.Key;
                var binding = kv.Value;

                var stat = new ParameterUsageStat
                {
                    Name              = defn.Name,
                    Guid              = binding.Guid,
                    IsShared          = binding.IsShared,
                    IsInstanceBinding = binding.IsInstanceBinding,
                    ParameterType     = binding.ParameterType,
                    GroupUnder        = binding.GroupUnder,
                    CategoryCount     = binding.Categories.Count
                };
                result.Add(stat);

                foreach (var cat in binding.Categories)
                {
                    // Null categories are skipped, so in this path ByCategory can be shorter than
                    // CategoryCount.
                    if (cat == null) continue;

                    var usage = new CategoryUsage
                    {
                        CategoryName = cat.Name,
                        CategoryId   = cat.Id
                    };
                    // The same usage object goes into both the stat and the group target; that
                    // shared object is how one category pass feeds each parameter's result.
                    stat.ByCategory.Add(usage);

                    // Example: two instance parameters bound to a category with id 123 both map to
                    // key "123|I" and share one pass, while a type parameter on that category gets
                    // "123|T" and its own pass.
                    string gk = cat.Id?.ToString() + "|" + (binding.IsInstanceBinding ? "I" : "T");
                    if (!groups.TryGetValue(gk, out var group))
                    {
                        group = new CountGroup
                        {
                            CategoryId   = cat.Id,
                            CategoryName = cat.Name,
                            IsInstance   = binding.IsInstanceBinding
                        };
                        groups[gk] = group;
                    }
                    group.Targets.Add(new CountTarget { Name = defn.Name, Usage = usage });
                }
            }

            // Here progress counts category groups, not parameters.
            int total = groups.Count;
            int done  = 0;
            ReportProgress(onProgress, 0, total, "Scanning parameters...");

            foreach (var group in groups.Values)
            {
                if (token.IsCancellationRequested) break;

                done++;
                ReportProgress(onProgress, done, total, group.CategoryName);

                try
                {
                    var fec = new FilteredElementCollector(doc).OfCategoryId(group.CategoryId);
                    fec = group.IsInstance
                        ? fec.WhereElementIsNotElementType()
                        : fec.WhereElementIsElementType();

                    // Bucket targets by parameter name so two targets sharing
                    // a name still both get counted.
                    var byName = new Dictionary<string, List<CountTarget>>(StringComparer.Ordinal);
                    foreach (var t in group.Targets)
                    {
                        // Targets with no name are left out of the buckets and never gain Filled,
                        // though they still receive the category Total below.
                        if (string.IsNullOrEmpty(t.Name)) continue;
                        if (!byName.TryGetValue(t.Name, out var lst))
                        {
                            lst = new List<CountTarget>();
                            byName[t.Name] = lst;
                        }
                        lst.Add(t);
                    }

                    // Few-name fast path: one LookupParameter call per wanted
                    // name and element.
                    bool singleName = byName.Count <= 2;

                    int categoryTotal = 0;
                    int iterated = 0;
                    var filledThisElement = new HashSet<string>(StringComparer.Ordinal);

                    foreach (var el in fec)
                    {
                        // Unlike the full scan, breaking here keeps the partial count. The Total
                        // assignment after the loop still runs with the elements seen so far, and
                        // the outer loop then stops.
                        if ((++iterated & 0x3FF) == 0 && token.IsCancellationRequested) break;

                        // Every element the collector yields counts toward the shared Total,
                        // whether or not it carries any target parameter.
                        categoryTotal++;

                        if (singleName)
                        {
                            foreach (var name in byName.Keys)
                            {
                                Parameter p = null;
                                try { p = el.LookupParameter(name); } catch { }
                                // Each target under the name gets the increment, so two bindings
                                // with the same name in one group both count this element.
                                if (p != null && IsParameterFilled(p, out _))
                                {
                                    foreach (var t in byName[name])
                                        t.Usage.Filled++;
                                }
                            }
                            continue;
                        }

                        // Multi-name path: iterate the element's actual
                        // parameters once and look each up in the bucket map.
                        // This avoids N×LookupParameter calls (one per wanted
                        // name) when the element has far fewer parameters.
                        filledThisElement.Clear();

                        // filledThisElement is reset per element, so duplicates are suppressed
                        // within one element but not across elements.
                        foreach (Parameter p in el.Parameters)
                        {
                            if (p == null) continue;

                            string name;
                            try
                            {
                                var def = p.Definition;
                                // Parameters whose definition is missing or throws are skipped,
                                // not counted as empty.
                                if (def == null) continue;
                                name = def.Name;
                            }
                            catch { continue; }

                            if (string.IsNullOrEmpty(name)) continue;
                            if (!byName.TryGetValue(name, out var targets)) continue;
                            // When an element exposes several parameters with the same name, only
                            // the first one met decides whether that name is filled, even if a
                            // later one holds a value.
                            if (!filledThisElement.Add(name)) continue; // already counted on this element

                            if (IsParameterFilled(p, out _))
                            {
                                foreach (var t in targets)
                                    t.Usage.Filled++;
                            }
                        }
                    }

                    // Total is written only here, after the element loop, so every target in the
                    // group shares one count; an exception thrown earlier in the try skips this
                    // and leaves Total unchanged.
                    foreach (var t in group.Targets)
                        t.Usage.Total = categoryTotal;
                }
                catch { /* category may not be filterable on this host */ }
            }

            // Per-parameter totals are summed only after all groups have run, because a stat's
            // categories can sit in many groups. Example: categories with Total 40 and 60 and
            // Filled 10 and 30 give TotalElements 100 and FilledElements 40.
            foreach (var stat in result)
            {
                int sTotal = 0, sFilled = 0;
                foreach (var each in stat.ByCategory)
                {
                    sTotal  += each.Total;
                    sFilled += each.Filled;
                }
                stat.TotalElements  = sTotal;
                stat.FilledElements = sFilled;
            }

            ReportProgress(onProgress, total, total, "Scan complete.");
            return result;
        }

        // ── References ────────────────────────────────────────────────────────

        private static void AttachReferences(Document doc, List<ParameterUsageStat> stats)
        {
            // Matches each stat to a parameter element id, then scans schedules and view filters
            // for that id. Every stage is wrapped, so an unreadable element or a failed collector
            // only drops the references it would have added, and the method itself never throws.
            try
            {
                // Lookup tables — the work is sized by the project's parameter elements, not by parameter count.
                var sharedById = new Dictionary<Guid, ElementId>();
                // Names compare case-insensitively, and the first element to claim a name keeps
                // it. Shared elements are loaded first, so a name found in both passes maps to the
                // shared element.
                var pePatternByName = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)))
                    {
                        var spe = el as SharedParameterElement;
                        if (spe == null) continue;
                        try
                        {
                            var g = spe.GuidValue;
                            // Guid.Empty is never stored, so a shared element without a usable
                            // GUID can still be found by name.
                            if (g != Guid.Empty) sharedById[g] = spe.Id;
                        }
                        catch { }
                        try
                        {
                            var def = spe.GetDefinition();
                            var name = def?.Name;
                            if (!string.IsNullOrEmpty(name) && !pePatternByName.ContainsKey(name))
                                pePatternByName[name] = spe.Id;
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    // Project parameter elements only fill in names that are not already taken.
                    foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)))
                    {
                        var pe = el as ParameterElement;
                        if (pe == null) continue;
                        try
                        {
                            var name = pe.GetDefinition()?.Name;
                            if (!string.IsNullOrEmpty(name) && !pePatternByName.ContainsKey(name))
                                pePatternByName[name] = pe.Id;
                        }
                        catch { }
                    }
                }
                catch { }

                // Pre-resolve ids per stat once.
                var idToStat = new Dictionary<ElementId, ParameterUsageStat>();
                // Resolution prefers the GUID and falls back to the name, so a non-shared
                // parameter is found only by name. If two stats resolve to the same id, the later
                // one in the list owns it.
                foreach (var s in stats)
                {
                    ElementId resolved = ElementId.InvalidElementId;
                    if (s.Guid.HasValue && sharedById.TryGetValue(s.Guid.Value, out var byGuid))
                        resolved = byGuid;
                    else if (!string.IsNullOrEmpty(s.Name) && pePatternByName.TryGetValue(s.Name, out var byName))
                        resolved = byName;

                    if (resolved != ElementId.InvalidElementId && resolved != null) idToStat[resolved] = s;
                }
                // With no resolved parameters, no schedule field or filter rule can match, so both
                // passes are skipped.
                if (idToStat.Count == 0) return;

                // ViewSchedule pass — schedules expose fields by their ParameterId.
                try
                {
                    foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)))
                    {
                        var sched = el as ViewSchedule;
                        // Templates are skipped, so only schedules that are not templates are
                        // listed.
                        if (sched == null || sched.IsTemplate) continue;

                        ScheduleDefinition def = null;
                        try { def = sched.Definition; } catch { }
                        if (def == null) continue;

                        IList<ScheduleFieldId> fieldOrder = null;
                        try { fieldOrder = def.GetFieldOrder(); } catch { }
                        if (fieldOrder == null) continue;

                        foreach (var fid in fieldOrder)
                        {
                            try
                            {
                                var field = def.GetField(fid);
                                var pid = field?.ParameterId;
                                // Each schedule name is added once per stat, even when the
                                // schedule uses the field more than once.
                                if (pid != null && idToStat.TryGetValue(pid, out var s))
                                    if (!s.References.ScheduleNames.Contains(sched.Name))
                                        s.References.ScheduleNames.Add(sched.Name);
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // ParameterFilterElement pass — filters expose rules by their rule parameter id.
                try
                {
                    foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)))
                    {
                        var f = el as ParameterFilterElement;
                        if (f == null) continue;

                        ElementFilter ruleFilter = null;
                        try { ruleFilter = f.GetElementFilter(); } catch { }
                        if (ruleFilter == null) continue;

                        var seenInThisFilter = new HashSet<ElementId>();
                        // Rule parameter ids from the whole filter tree go into a per-filter set,
                        // so a parameter used in several rules of one filter is handled once.
                        ExtractParamIds(ruleFilter, seenInThisFilter);

                        foreach (var pid in seenInThisFilter)
                        {
                            if (idToStat.TryGetValue(pid, out var s))
                                if (!s.References.FilterNames.Contains(f.Name))
                                    s.References.FilterNames.Add(f.Name);
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Walks a filter tree depth-first. ElementParameterFilter leaves add their rule parameter
        /// ids, AND and OR nodes recurse into their children, and any other filter type adds
        /// nothing. A failure while reading rules or children drops only that branch.
        /// </summary>
        private static void ExtractParamIds(ElementFilter filter, HashSet<ElementId> ids)
        {
            if (filter == null) return;

            if (filter is ElementParameterFilter epf)
            {
                IList<FilterRule> rules = null;
                try { rules = epf.GetRules(); } catch { }
                if (rules == null) return;
                foreach (var r in rules)
                {
                    try
                    {
                        var pid = r.GetRuleParameter();
                        // Invalid ids are dropped, so they can never match a resolved stat.
                        if (pid != null && pid != ElementId.InvalidElementId) ids.Add(pid);
                    }
                    catch { }
                }
                return;
            }

            if (filter is LogicalAndFilter land)
            {
                IList<ElementFilter> subs = null;
                try { subs = land.GetFilters(); } catch { }
                if (subs == null) return;
                foreach (var sf in subs) ExtractParamIds(sf, ids);
                return;
            }

            if (filter is LogicalOrFilter lor)
            {
                IList<ElementFilter> subs = null;
                try { subs = lor.GetFilters(); } catch { }
                if (subs == null) return;
                foreach (var sf in subs) ExtractParamIds(sf, ids);
                return;
            }
        }

        // ── Bindings ──────────────────────────────────────────────────────────

        private class BindingInfo
        {
            /// <summary>
            /// Set only for external definitions, and only when reading the GUID succeeds; when
            /// null, name is the only way to resolve references.
            /// </summary>
            public Guid? Guid;
            public bool  IsShared;
            /// <summary>
            /// Defaults to instance; GatherBindings sets it from the binding's type.
            /// </summary>
            public bool  IsInstanceBinding = true;
            /// <summary>
            /// Only non-null categories are added, so consumers can read Name and Id without
            /// checks.
            /// </summary>
            public List<Category> Categories = new List<Category>();

            // Binding panel metadata — purely informational, never used for equality.
            public string ParameterType;   // "Text", "Length", "Yes/No", ...
            public string GroupUnder;      // "Dimensions", "IFC Parameters", ...
        }

        /// <summary>
        /// Reads the document's parameter bindings into a map from definition to binding details.
        /// The whole walk sits in one try, so an exception partway through returns the bindings
        /// read so far instead of failing the scan.
        /// </summary>
        private static Dictionary<Definition, BindingInfo> GatherBindings(Document doc)
        {
            var map = new Dictionary<Definition, BindingInfo>();
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    var defn    = it.Key;
                    var binding = it.Current as ElementBinding;
                    // Entries that are not an ElementBinding, or that have no definition, are
                    // skipped.
                    if (defn == null || binding == null) continue;

                    var info = new BindingInfo
                    {
                        IsInstanceBinding = !(binding is TypeBinding)
                    };

                    // Only external definitions are marked shared and carry a GUID.
                    if (defn is ExternalDefinition ext)
                    {
                        info.IsShared = true;
                        try { info.Guid = ext.GUID; } catch { }
                    }

                    // Binding panel metadata. These are read-only — no parameter modification.
                    try
                    {
                        var dataType = defn.GetDataType();
                        if (dataType != null)
                        {
                            // When no readable label exists, the raw spec type id is shown
                            // instead, so the column is not blank.
                            try { info.ParameterType = LabelUtils.GetLabelForSpec(dataType); }
                            catch { info.ParameterType = dataType.TypeId; }
                        }
                    }
                    catch { }

                    // A failed group lookup leaves GroupUnder null.
                    try { info.GroupUnder = LabelUtils.GetLabelForGroup(defn.GetGroupTypeId()); }
                    catch { }

                    foreach (Category cat in binding.Categories)
                        if (cat != null) info.Categories.Add(cat);

                    // Keyed by the definition object; a repeated key overwrites the earlier entry.
                    map[defn] = info;
                }
            }
            catch { }
            return map;
        }

        // ── Element-value loader ──────────────────────────────────────────────

        /// <summary>
        /// Materialises the per-element value list for one scanned parameter.
        /// </summary>
        public static List<ElementValueRow> LoadElementValues(Document doc, ParameterUsageStat stat)
        {
            // Re-runs the collectors for the categories in stat.ByCategory and produces one row
            // per element, with its type name and displayed value. It works with stats from either
            // scan path, since both fill CategoryId. Unlike the full scan's buckets, values are
            // not truncated, and a category whose collector fails to build is skipped.
            var rows = new List<ElementValueRow>();
            if (doc == null || stat == null || stat.ByCategory == null) return rows;

            // Type-name lookup is shared across the whole call — many instances point at the same type,
            // and Document.GetElement is not free.
            var typeNameCache = new Dictionary<ElementId, string>();

            foreach (var cat in stat.ByCategory)
            {
                if (cat == null) continue;
                // Categories without a usable id are skipped.
                if (cat.CategoryId == null || cat.CategoryId == ElementId.InvalidElementId) continue;

                FilteredElementCollector fec = null;
                try
                {
                    fec = new FilteredElementCollector(doc).OfCategoryId(cat.CategoryId);
                    fec = stat.IsInstanceBinding
                        ? fec.WhereElementIsNotElementType()
                        : fec.WhereElementIsElementType();
                }
                catch { fec = null; }

                if (fec == null) continue;

                foreach (var element in fec)
                {
                    if (element == null) continue;

                    var row = new ElementValueRow
                    {
                        ElementId    = element.Id,
                        CategoryName = cat.CategoryName,
                        CategoryId   = cat.CategoryId,
                        TypeName     = ResolveTypeName(doc, element, stat.IsInstanceBinding, typeNameCache)
                    };

                    try
                    {
                        string repr;
                        var p = element.LookupParameter(stat.Name);
                        var filled = IsParameterFilled(p, out repr);
                        row.IsFilled = filled;
                        // A filled value falls back to an empty string if repr is null; an empty
                        // value is always "".
                        row.Value    = filled ? (repr ?? "") : "";
                    }
                    catch
                    {
                        row.IsFilled = false;
                        row.Value    = "";
                    }

                    rows.Add(row);
                }
            }

            return rows;
        }

        // ── Shared helpers ────────────────────────────────────────────────────

        private static string ResolveTypeName(
            Document doc,
            Element el,
            bool isInstanceBinding,
            Dictionary<ElementId, string> typeNameCache = null)
        {
            // Builds a display name for an element's type. Type-bound elements are types already
            // and use their own name. Instances look up their type and show "Family : Type" when
            // both parts exist: family "Door" and type "900x2100" give "Door : 900x2100". Any
            // exception falls back to the element's own name.
            try
            {
                if (!isInstanceBinding)
                {
                    // For type elements, the element's own Name is the type name.
                    return string.IsNullOrEmpty(el.Name) ? "(unnamed type)" : el.Name;
                }

                ElementId typeId = ElementId.InvalidElementId;
                try { typeId = el.GetTypeId(); } catch { }

                if (typeId == null || typeId == ElementId.InvalidElementId)
                    return string.IsNullOrEmpty(el.Name) ? "(unnamed)" : el.Name;

                // The cache is keyed by type id, so instances that share a type resolve it once
                // per LoadElementValues call.
                if (typeNameCache != null && typeNameCache.TryGetValue(typeId, out var cached))
                    return cached;

                Element type = doc.GetElement(typeId);
                if (type == null)
                    return string.IsNullOrEmpty(el.Name) ? "(unnamed)" : el.Name;

                string family = null;
                try
                {
                    if (type is ElementType elType) family = elType.FamilyName;
                }
                catch { }

                var typeName = type.Name ?? "";
                string result;
                if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(typeName))
                    result = family + " : " + typeName;
                else if (!string.IsNullOrEmpty(typeName))
                    result = typeName;
                else
                    result = el.Name ?? "(unnamed)";

                // Results are cached only when the type has a name, because the fallback uses this
                // element's own name and would be wrong for other instances of the type.
                if (typeNameCache != null && !string.IsNullOrEmpty(typeName))
                    typeNameCache[typeId] = result;

                return result;
            }
            catch
            {
                return el?.Name ?? "(unnamed)";
            }
        }

        /// <summary>
        /// Read-only probe for "is this parameter filled?". Optionally returns a
        /// short display string suitable for distribution buckets.
        /// </summary>
        public static bool IsParameterFilled(Parameter p, out string repr)
        {
            // repr is null whenever the method returns false and non-null whenever it returns
            // true.
            repr = null;
            if (p == null) return false;
            // A parameter without a value is empty before its storage type is even checked.
            if (!p.HasValue) return false;

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        var sv = p.AsString();
                        if (string.IsNullOrEmpty(sv)) return false;
                        // "<None>" is treated as empty in any letter case.
                        if (sv.Equals("<None>", StringComparison.OrdinalIgnoreCase)) return false;
                        repr = sv;
                        return true;

                    case StorageType.Integer:
                        var iv = p.AsInteger();
                        // Zero counts as empty, so an integer 0, including a Yes/No parameter set
                        // to No, reads as not filled.
                        if (iv == 0) return false;
                        repr = iv.ToString();
                        return true;

                    case StorageType.Double:
                        var dv = p.AsDouble();
                        // Values within 1e-9 of zero are empty. Filled doubles prefer the
                        // formatted display string with units; if that is empty, the raw value is
                        // formatted with up to three decimals, so 2.5 becomes "2.5".
                        if (Math.Abs(dv) < 1e-9) return false;
                        repr = p.AsValueString();
                        if (string.IsNullOrEmpty(repr)) repr = dv.ToString("0.###");
                        return true;

                    case StorageType.ElementId:
                        // An invalid id means no reference is set, so it counts as empty. A set id
                        // is shown raw in angle brackets, so 12345 becomes "<12345>", and
                        // different referenced elements form different buckets.
                        var eid = p.AsElementId();
                        if (eid == null || eid == ElementId.InvalidElementId) return false;
                        // Raw id only — no doc.GetElement here.
                        repr = "<" + eid.ToString() + ">";
                        return true;

                    // Any other storage type, such as None, is never filled.
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        // ── Typo clustering ───────────────────────────────────────────────────

        /// <summary>
        /// Clusters value bucket keys that differ only by case, whitespace or punctuation
        /// (e.g. "Level 1" / "level1" / "Level-1"). The clusters are surfaced for user review —
        /// no action is taken.
        /// </summary>
        private static List<TypoCluster> DetectTypos(Dictionary<string, int> counts)
        {
            // Groups distinct values by their letters-and-digits skeleton and returns only groups
            // with at least two distinct originals. Example: "A-01" counted 5 times and "a 01"
            // counted 2 times share the skeleton "a01" and form one cluster with "A-01" listed
            // first. Fewer than two values can never cluster, so they return at once.
            var clusters = new List<TypoCluster>();
            if (counts == null || counts.Count < 2) return clusters;

            // The heavy path has walked the whole category, so counts here represent
            // every distinct value in the parameter — no arbitrary truncation.
            var keys = new Dictionary<string, List<KeyValuePair<string, int>>>(StringComparer.Ordinal);
            foreach (var kv in counts)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                var key = NormalizeForCluster(kv.Key);
                if (string.IsNullOrEmpty(key)) continue;
                if (!keys.ContainsKey(key)) keys[key] = new List<KeyValuePair<string, int>>();
                keys[key].Add(kv);
            }

            foreach (var group in keys)
            {
                // A skeleton reached by only one original string is not a typo candidate.
                if (group.Value.Count < 2) continue;

                var cluster = new TypoCluster
                {
                    CanonicalForm = group.Key,
                    Variants = group.Value
                        .OrderByDescending(kv => kv.Value)
                        .Select(kv => new ValueBucket
                        {
                            Value  = kv.Key,
                            Count  = kv.Value,
                            IsEmptyBucket = false
                        })
                        .ToList(),
                };
                clusters.Add(cluster);
            }

            // Clusters are returned in descending TotalCount order.
            return clusters.OrderByDescending(c => c.TotalCount).ToList();
        }

        /// <summary>
        /// Reduces a value to a "skeleton" by keeping only letters and digits, lower-cased.
        /// Returns null for inputs that produce no skeleton (empty / all punctuation) so the
        /// clustering loop skips them rather than lumping everything into one bucket.
        /// </summary>
        private static string NormalizeForCluster(string s)
        {
            // char.IsLetterOrDigit accepts Unicode letters and digits, so accented or non-Latin
            // values keep their characters. Lowering uses the invariant culture, so results do not
            // depend on the machine's locale.
            if (string.IsNullOrEmpty(s)) return null;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.Length == 0 ? null : sb.ToString();
        }

        // ── Distribution builder ──────────────────────────────────────────────

        private static List<ValueBucket> BuildValueDistribution(
            Dictionary<string, int> counts,
            int emptyCount,
            int totalEls)
        {
            // Only the ten most frequent values get buckets, so the listed percentages can sum to
            // less than 100 when there are more distinct values. Example: with 200 elements, a
            // value seen 50 times gets 25%, and 30 empty elements give an "(empty)" bucket at 15%.
            const int topK = 10;
            var buckets = new List<ValueBucket>();
            // A parameter with no elements gets no buckets, which also avoids dividing by zero.
            if (totalEls == 0) return buckets;

            var top = counts.OrderByDescending(kv => kv.Value).Take(topK).ToList();
            foreach (var kv in top)
            {
                buckets.Add(new ValueBucket
                {
                    Value   = kv.Key,
                    Count   = kv.Value,
                    Percent = kv.Value * 100.0 / totalEls,
                    IsEmptyBucket = false
                });
            }
            // The empty bucket is appended last, and only when at least one element was empty.
            if (emptyCount > 0)
            {
                buckets.Add(new ValueBucket
                {
                    Value   = "(empty)",
                    Count   = emptyCount,
                    Percent = emptyCount * 100.0 / totalEls,
                    IsEmptyBucket = true
                });
            }
            return buckets;
        }

        /// <summary>
        /// Counts-only inverted index entry. One entry per (category, instance/type) group.
        /// Multiple targets can share the group when more than one parameter is bound to
        /// the same category — the loop pays for one collector pass per category rather
        /// than one per (parameter, category) pair.
        /// </summary>
        private sealed class CountGroup
        {
            /// <summary>
            /// Category and instance flag come from the binding that created the group; later
            /// targets share them because they share the same key.
            /// </summary>
            public ElementId CategoryId;
            public string    CategoryName;
            public bool      IsInstance;
            public System.Collections.Generic.List<CountTarget> Targets = new System.Collections.Generic.List<CountTarget>();
        }

        /// <summary>Single target counted within a <see cref="CountGroup"/>.</summary>
        private sealed class CountTarget
        {
            /// <summary>
            /// Definition name used for lookup; several targets may hold the same name.
            /// </summary>
            public string        Name;
            /// <summary>
            /// The same object as in the stat's ByCategory, so counts written here show up in the
            /// result.
            /// </summary>
            public CategoryUsage Usage;
        }

        // ── Progress ──────────────────────────────────────────────────────────

        private static void ReportProgress(Action<ScanProgress> cb, int cur, int total, string msg)
        {
            // A null callback turns reporting off, and exceptions thrown by the callback are
            // swallowed, so a failing progress display cannot abort the scan.
            if (cb == null) return;
            try { cb(new ScanProgress { Current = cur, Total = total, Message = msg }); }
            catch { }
        }
    }
}
