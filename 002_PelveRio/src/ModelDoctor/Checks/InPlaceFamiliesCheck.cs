/*
 * Finds instances of in-place families in two passes. The first walks every Family and collects
 * the symbol ids of those reporting IsInPlace. The second walks every FamilyInstance and keeps
 * those whose type id is in that set. Matches are tallied per category name into a breakdown
 * ordered by count, and up to 200 are itemised. Cancellation is rethrown to the caller, while any
 * other failure during the passes ends the check with ErrorMessage set and no items.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Core;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>
    /// Flags in-place families and their instances - loadable families are preferred (scheduling,
    /// reuse, smaller project). Enumerates family types with IsInPlace, then the instances of those
    /// types through each one's type id.
    /// </summary>
    public sealed class InPlaceFamiliesCheck : IDiagnosticCheck
    {
        public string Id => "in_place_families";
        public string Title => "In-place families";
        private const int MaxItems = 200;

        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly };
            var doc = ctx?.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }

            List<FamilyInstance> instances;
            Dictionary<string, int> byCategory;
            try
            {
                // Pass 1: which family TYPES are in-place.
                var typeIds = new HashSet<long>();
                // ctx is non-null here, because a null ctx also gives a null doc and returns
                // above.
                foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
                {
                    ctx.Token.ThrowIfCancellationRequested();
                    bool inPlace = false;
                    // A family whose IsInPlace throws is treated as loadable; one whose symbol ids
                    // are null or fail to read is skipped.
                    try { inPlace = f.IsInPlace; } catch { }
                    if (!inPlace) continue;
                    try
                    {
                        var ids = f.GetFamilySymbolIds();
                        if (ids == null) continue;
                        // Ids are stored as long values so pass 2 can match them against
                        // GetTypeId().ToLong() through the HashSet.
                        foreach (var id in ids) typeIds.Add(id.ToLong());
                    }
                    catch { }
                }

                // Pass 2: the instances that reference those types.
                instances = new List<FamilyInstance>();
                // With no in-place types, the instance walk is skipped entirely and the result is
                // empty.
                if (typeIds.Count > 0)
                {
                    int k = 0;
                    foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                    {
                        // Masking with 0x3FF is zero when k is a multiple of 1024, so cancellation
                        // and progress run at k = 1024, 2048 and so on.
                        if (((++k) & 0x3FF) == 0) // every 1024 (check every ~1k iterations)
                        {
                            ctx.Token.ThrowIfCancellationRequested();
                            if (ctx.SubProgress != null) { try { ctx.SubProgress("Instances " + k); } catch { } }
                        }
                        long tid;
                        // An instance whose type id cannot be read is skipped rather than failing
                        // the check.
                        try { tid = fi.GetTypeId().ToLong(); } catch { continue; }
                        if (typeIds.Contains(tid)) instances.Add(fi);
                    }
                }
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex) { d.ErrorMessage = ex.Message; return d; }

            // Bucket by category.
            byCategory = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var fi in instances)
            {
                // Instances without a readable category are bucketed under "?".
                string cat = SafeStr(() => fi.Category?.Name) ?? "?";
                byCategory.TryGetValue(cat, out var c);
                byCategory[cat] = c + 1;
                if (d.Items.Count < MaxItems)
                    d.Items.Add(new DiagnosticItem { PrimaryId = fi.Id.ToLong(), Category = cat, Label = SafeStr(() => fi.Name) });
            }

            foreach (var kv in byCategory.OrderByDescending(k => k.Value))
                d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));

            d.Count = instances.Count;
            d.Description = instances.Count == 0
                ? "No in-place families."
                : instances.Count + " in-place family instance(s) - prefer loadable families for scheduling and reuse.";
            return d;
        }

        private static string SafeStr(System.Func<string> f) { try { return f(); } catch { return null; } }
    }
}
