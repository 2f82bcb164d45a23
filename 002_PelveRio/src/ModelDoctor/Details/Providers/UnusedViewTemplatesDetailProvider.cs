/*
 * Finds view templates that no view refers to and that are not the default of any view family
 * type. One pass over all views separates templates from ordinary views and records the template
 * id of each ordinary view as used. View family type defaults are then added to the same set. Only
 * after that does the last loop emit a row for each template whose id is not in the set, so the
 * set has to be complete before that loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Checks;

namespace PelveRio.ModelDoctor.Details.Providers
{
    public sealed class UnusedViewTemplatesDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "unused_view_templates"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable();
            t.CheckId = CheckId;
            t.Title = "Unused view templates";
            t.Description = "Templates that no view uses and that are not the default for any view family type.";
            t.Columns.Add(new DetailColumn("Name", "Template name", 0, false));
            t.Columns.Add(new DetailColumn("Type", "View type", 160, false));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Type");
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Deletes the ticked templates. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            try
            {
                HashSet<long> used = new HashSet<long>();
                List<View> templates = new List<View>();
                // Cancellation is checked only in this pass, and progress is reported only in the
                // final loop.
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    if (ctx.Token.IsCancellationRequested)
                    {
                        t.Cancelled = true;
                        return t;
                    }

                    if (v == null)
                    {
                        continue;
                    }

                    bool isTemplate = false;
                    // If IsTemplate throws, the view is treated as ordinary and its template id is
                    // recorded.
                    try { isTemplate = v.IsTemplate; } catch { }
                    if (isTemplate)
                    {
                        templates.Add(v);
                        continue;
                    }

                    try
                    {
                        ElementId tid = v.ViewTemplateId;
                        if (tid != null && tid != ElementId.InvalidElementId)
                        {
                            used.Add(IdUtil.ToLong(tid));
                        }
                    }
                    catch { }
                }

                // The whole default-template pass is guarded. If collecting view family types
                // fails, no defaults are marked, and templates that are only defaults are then
                // listed as unused.
                try
                {
                    foreach (ViewFamilyType vft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                    {
                        try
                        {
                            ElementId def = vft.DefaultTemplateId;
                            if (def != null && def != ElementId.InvalidElementId)
                            {
                                used.Add(IdUtil.ToLong(def));
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                int n = 0;
                foreach (View tpl in templates)
                {
                    // This loop does not check the token, so once started it runs to the end.
                    ctx.Beat(++n, templates.Count);
                    long id = IdUtil.ToLong(tpl.Id);
                    if (used.Contains(id))
                    {
                        continue;
                    }

                    DetailRow r = t.AddRow(id);
                    r.Set("Name", DetailUtil.NameOf(tpl));
                    r.Set("Type", ViewSheetUtil.FriendlyViewType(tpl));
                    r.Set("Id", id.ToString());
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
