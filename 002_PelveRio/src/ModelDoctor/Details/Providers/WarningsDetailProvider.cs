/*
 * Turns the warning groups from WarningExplorerEngine.Analyze into one row per warning type. Each
 * row carries the nonzero element ids of that type in its Ids list. Progress from the engine goes
 * straight to ctx.Beat, and a null result marks the table Cancelled.
 */
using System;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// The Warnings tab shows one row per warning TYPE; "warnings" here lists those same groups with
    /// the exact element ids inside. Reuses WarningExplorerEngine - the same recipe keys and
    /// descriptions - rather than re-deriving either.
    /// </summary>
    public sealed class WarningsDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "warnings"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "Warnings",
                Description = "One row per warning type. \"Auto-fixable\" means Model Doctor has a recipe for it - apply them on the Warnings tab." };
            t.Columns.Add(new DetailColumn("Message", "Warning", 0, false));
            t.Columns.Add(new DetailColumn("Count", "Occurrences", 105, true));
            t.Columns.Add(new DetailColumn("Elements", "Elements", 95, true));
            t.Columns.Add(new DetailColumn("Severity", "Severity", 110));
            t.Columns.Add(new DetailColumn("Fixable", "Auto-fixable", 120));
            t.GroupByKeys.Add("Fixable");
            t.GroupByKeys.Add("Severity");
            t.Actions.Add(new DetailAction("open_warnings_tab", "Open Warnings tab", false,
                "Where the recipes are applied, with AI explanations per warning type.") { NeedsSelection = false });

            Document doc = ctx.Doc;
            try
            {
                System.Collections.Generic.List<WarningTypeGroup> groups = WarningExplorerEngine.Analyze(doc,
                    delegate(int done, int total) { ctx.Beat(done, total); }, ctx.Token);
                // Cancellation shows up only through this null result; the row loop below does not
                // check the token.
                if (groups == null) { t.Cancelled = true; return t; }

                foreach (WarningTypeGroup g in groups)
                {
                    // The row key is 0 because a row stands for a warning type, not an element;
                    // the element ids go into r.Ids.
                    DetailRow r = t.AddRow(0);
                    foreach (WarningElementRef er in g.Elements)
                    {
                        // Null references and id 0 are skipped, so they never count in the
                        // Elements column.
                        if (er != null && er.Id != 0) r.Ids.Add(er.Id);
                    }
                    r.Set("Message", g.Description);
                    r.Set("Count", g.Count.ToString());
                    // Elements is the number of ids collected above, while Count is the group's
                    // own total, so the two columns come from different sources and need not
                    // match.
                    r.Set("Elements", r.Ids.Count.ToString());
                    r.Set("Severity", g.Severity);
                    // Any non-empty RecipeKey shows as "Yes"; a null or empty key shows "Manual".
                    r.Set("Fixable", string.IsNullOrEmpty(g.RecipeKey) ? "Manual" : "Yes");
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }
            return t;
        }
    }
}
