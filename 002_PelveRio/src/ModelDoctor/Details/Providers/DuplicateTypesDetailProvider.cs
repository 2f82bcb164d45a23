/*
 * Turns the duplicate-type groups from DuplicateManagerEngine.Analyze into one row per member
 * type. Every row of a group shares the group's base name, family cell and identical verdict.
 * Progress from the engine is passed to ctx.Beat, and its label argument is dropped. Cancellation
 * ends with a table marked Cancelled, whether the engine throws OperationCanceledException or
 * returns null. The row loop also checks the token between groups.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Fixes;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// Numbered-suffix copies of the same type. Reuses DuplicateManagerEngine so the
    /// merge logic lives in one place; "Identical" answers the single most useful question - can I
    /// delete this silently, or would I lose a difference first.
    /// </summary>
    public sealed class DuplicateTypesDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "duplicate_types"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "Duplicate Types",
                Description = "Numbered-suffix copies of the same type. \"Identical\" tells you whether merging would change the model." };
            t.Columns.Add(new DetailColumn("Variant", "Type name", 0, false));
            t.Columns.Add(new DetailColumn("Base", "Base name", 190));
            t.Columns.Add(new DetailColumn("Category", "Category", 160));
            t.Columns.Add(new DetailColumn("Family", "Family", 160));
            t.Columns.Add(new DetailColumn("Instances", "Instances", 85, true));
            t.Columns.Add(new DetailColumn("Identical", "Identical", 95));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Base");
            t.GroupByKeys.Add("Category");
            t.GroupByKeys.Add("Identical");
            t.Actions.Add(new DetailAction("open_duplicate_manager", "Open Duplicate Manager", false,
                "Merge a group into one keeper, with the parameter differences shown.") { NeedsSelection = false });
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Deletes the ticked types. Types still in use or referenced elsewhere are skipped."));

            Document doc = ctx.Doc;
            List<DupGroup> groups;
            try
            {
                groups = DuplicateManagerEngine.Analyze(doc,
                    delegate(string label, int done, int tot) { ctx.Beat(done, tot); }, ctx.Token);
            }
            catch (OperationCanceledException) { t.Cancelled = true; return t; }
            // A null result from the engine is treated the same as a thrown cancellation.
            if (groups == null) { t.Cancelled = true; return t; }

            foreach (DupGroup g in groups)
            {
                if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; break; }
                // The label is computed once per group and copied to every member row. For
                // example, a group with three recorded differences shows "3 differ".
                string identical = g.IsIdentical ? "Yes" : g.Differences.Count + " differ";
                foreach (DupType tp in g.Members)
                {
                    DetailRow r = t.AddRow(tp.Id);
                    r.Set("Variant", tp.Name);
                    r.Set("Base", g.BaseName);
                    r.Set("Category", tp.Category);
                    // Family is the second '|'-separated part of the group key: "A|B|C" gives "B".
                    // A null key, or one with no '|', leaves the cell empty.
                    r.Set("Family", g.Key != null && g.Key.Split('|').Length > 1 ? g.Key.Split('|')[1] : "");
                    r.Set("Instances", tp.InstanceCount.ToString());
                    r.Set("Identical", identical);
                    r.Set("Id", tp.Id.ToString());
                }
            }
            return t;
        }
    }
}
