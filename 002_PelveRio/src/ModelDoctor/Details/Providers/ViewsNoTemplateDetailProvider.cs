/*
 * Lists plan, section, elevation, 3D, area and engineering views that have no view template,
 * excluding templates themselves. An "On a sheet" column comes from the set of placed view ids,
 * and it is used for display and grouping rather than filtering. No action is added, so this table
 * only reports. Cancellation returns the partial table, and unexpected errors go to ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Checks;

namespace PelveRio.ModelDoctor.Details.Providers
{
    public sealed class ViewsNoTemplateDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "views_no_template"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable();
            t.CheckId = CheckId;
            t.Title = "Views without a template";
            t.Description = "Graphical views with no view template assigned - the usual source of inconsistent documentation.";
            t.Columns.Add(new DetailColumn("Name", "View name", 0, false));
            t.Columns.Add(new DetailColumn("Type", "View type", 150, false));
            t.Columns.Add(new DetailColumn("Discipline", "Discipline", 130, false));
            t.Columns.Add(new DetailColumn("OnSheet", "On a sheet", 100, false));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Type");
            t.GroupByKeys.Add("Discipline");
            t.GroupByKeys.Add("OnSheet");

            Document doc = ctx.Doc;
            try
            {
                HashSet<long> placed = ViewSheetUtil.PlacedViewIds(doc);
                List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
                int n = 0;
                foreach (View v in views)
                {
                    if (ctx.Token.IsCancellationRequested)
                    {
                        t.Cancelled = true;
                        return t;
                    }

                    ctx.Beat(++n, views.Count);
                    if (v == null)
                    {
                        continue;
                    }

                    bool isTemp = false;
                    // If IsTemplate throws, the view is handled as an ordinary view.
                    try { isTemp = v.IsTemplate; } catch { }
                    if (isTemp)
                    {
                        continue;
                    }

                    ViewType vt = v.ViewType;
                    // Only these seven view types count; anything else, such as legends,
                    // schedules, drafting views and sheets, is skipped.
                    bool graphical = vt == ViewType.FloorPlan || vt == ViewType.CeilingPlan || vt == ViewType.Section
                        || vt == ViewType.Elevation || vt == ViewType.ThreeD || vt == ViewType.AreaPlan
                        || vt == ViewType.EngineeringPlan;
                    if (!graphical)
                    {
                        continue;
                    }

                    ElementId tid = null;
                    // If reading the template id throws, tid stays null and the view is reported
                    // as having no template.
                    try { tid = v.ViewTemplateId; } catch { }
                    if (tid != null && tid != ElementId.InvalidElementId)
                    {
                        continue;
                    }

                    long id = IdUtil.ToLong(v.Id);
                    DetailRow r = t.AddRow(id);
                    r.Set("Name", DetailUtil.NameOf(v));
                    r.Set("Type", ViewSheetUtil.FriendlyViewType(v));
                    r.Set("Discipline", UnplacedViewsDetailProvider.DisciplineOf(v));
                    // Placed and unplaced views are both listed, and this column only tells them
                    // apart.
                    r.Set("OnSheet", placed.Contains(id) ? "Yes" : "No");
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
