/*
 * Finds instances of in-place families in two passes. First, each Family whose IsInPlace is true
 * adds its symbol ids to a set. Then each FamilyInstance whose type id is in that set becomes a
 * row. A family whose IsInPlace or GetFamilySymbolIds call throws is skipped without failing the
 * scan. Any other exception stops the scan, keeps the rows built so far and sets ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// One row per family instance whose type belongs to an in-place family.
    /// </summary>
    public sealed class InPlaceFamiliesDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "in_place_families"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "In-place families",
                Description = "In-place families cannot be scheduled or reused like loadable families and bloat the file. Group by family to see how concentrated they are." };
            t.Columns.Add(new DetailColumn("Family", "Family", 0, false));
            t.Columns.Add(new DetailColumn("Category", "Category", 170));
            t.Columns.Add(new DetailColumn("Level", "Level", 140));
            t.Columns.Add(new DetailColumn("Host", "Host", 200));
            t.Columns.Add(new DetailColumn("Workset", "Workset", 130));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Family");
            t.GroupByKeys.Add("Category");
            t.GroupByKeys.Add("Level");

            Document doc = ctx.Doc;
            try
            {
                // categoryIds holds family symbol ids as longs; the second pass matches each
                // instance's GetTypeId against it.
                HashSet<long> categoryIds = new HashSet<long>();
                foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)))
                {
                    // Cancelling during the family pass returns a table with no rows, marked
                    // Cancelled.
                    if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; return t; }
                    bool inPlace = false;
                    try { inPlace = f.IsInPlace; } catch { }
                    if (!inPlace) continue;
                    try
                    {
                        ISet<ElementId> typeIds = f.GetFamilySymbolIds();
                        if (typeIds == null) continue;
                        foreach (ElementId id in typeIds) categoryIds.Add(id.ToLong());
                    }
                    catch { }
                }
                // With no in-place families, the instance pass is skipped and the table comes back
                // empty, not cancelled and with no progress beat.
                if (categoryIds.Count == 0) return t;

                List<FamilyInstance> instances = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
                int n = 0;
                foreach (FamilyInstance fi in instances)
                {
                    // The token is checked and progress reported only on every 256th instance (n =
                    // 256, 512, 768 …), because those are the counts whose low eight bits are
                    // zero.
                    if ((++n & 0xFF) == 0)
                    {
                        if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; return t; }
                        ctx.Beat(n, instances.Count);
                    }
                    long type;
                    // An instance whose type id cannot be read is left out of the table.
                    try { type = fi.GetTypeId().ToLong(); } catch { continue; }
                    if (!categoryIds.Contains(type)) continue;

                    long id = fi.Id.ToLong();
                    DetailRow r = t.AddRow(id);
                    r.Set("Family", DetailUtil.FamilyOf(fi));
                    r.Set("Category", DetailUtil.CategoryOf(fi));
                    r.Set("Level", DetailUtil.LevelOf(doc, fi));
                    r.Set("Host", DetailUtil.HostOf(fi));
                    r.Set("Workset", DetailUtil.WorksetOf(doc, fi));
                    r.Set("Id", id.ToString());
                }
                // A final beat reports completion, since the masked beat above fires only when the
                // count is a multiple of 256.
                ctx.Beat(instances.Count, instances.Count);
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }
            return t;
        }
    }
}
