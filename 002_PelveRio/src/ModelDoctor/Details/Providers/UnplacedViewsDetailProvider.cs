/*
 * Lists user views that appear on no sheet and marks whether each may be deleted. Placed view ids
 * and the ids of open views are gathered before the scan over all views. Rows are still added for
 * views that cannot be deleted; only the Deletable text differs. TemplateNameOf and DisciplineOf
 * read view properties with fallbacks, and the provider for views without a template also uses
 * DisciplineOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Checks;

namespace PelveRio.ModelDoctor.Details.Providers
{
    public sealed class UnplacedViewsDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "views_unplaced"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable();
            t.CheckId = CheckId;
            t.Title = "Views not on sheets";
            t.Description = "Working views, legends and schedules that are on no sheet. Legends, schedules and open views are never auto-deleted.";
            t.Columns.Add(new DetailColumn("Name", "View name", 0, false));
            t.Columns.Add(new DetailColumn("Type", "View type", 140, false));
            t.Columns.Add(new DetailColumn("Discipline", "Discipline", 120, false));
            t.Columns.Add(new DetailColumn("Template", "Template", 160, false));
            t.Columns.Add(new DetailColumn("Deletable", "Deletable", 100, false));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Type");
            t.GroupByKeys.Add("Deletable");
            t.GroupByKeys.Add("Discipline");
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Deletes the ticked views. View-specific annotations go with them. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            try
            {
                // Views whose ids are in this set are skipped below.
                HashSet<long> placed = ViewSheetUtil.PlacedViewIds(doc);
                // Collects the active view plus every open UI view. Each read is guarded, so a
                // failure only leaves an id out, and that view is then shown as "Yes".
                HashSet<long> openIds = new HashSet<long>();
                try
                {
                    if (ctx.ActiveView != null)
                    {
                        openIds.Add(IdUtil.ToLong(ctx.ActiveView.Id));
                    }
                }
                catch { }
                try
                {
                    if (ctx.UiDoc != null)
                    {
                        foreach (UIView uv in ctx.UiDoc.GetOpenUIViews())
                        {
                            try { openIds.Add(IdUtil.ToLong(uv.ViewId)); } catch { }
                        }
                    }
                }
                catch { }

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
                    if (!ViewSheetUtil.IsUserView(v))
                    {
                        continue;
                    }

                    long id = IdUtil.ToLong(v.Id);
                    if (placed.Contains(id))
                    {
                        continue;
                    }

                    string type = ViewSheetUtil.FriendlyViewType(v);
                    // Library kinds take precedence over open views. An open legend shows "No -
                    // library", and an open floor plan shows "No - open".
                    bool protectedKind = v.ViewType == ViewType.Legend || v.ViewType == ViewType.Schedule;
                    bool open = openIds.Contains(id);

                    DetailRow r = t.AddRow(id);
                    r.Set("Name", DetailUtil.NameOf(v));
                    r.Set("Type", type);
                    r.Set("Discipline", DisciplineOf(v));
                    r.Set("Template", TemplateNameOf(doc, v));
                    r.Set("Deletable", protectedKind ? "No - library" : open ? "No - open" : "Yes");
                    r.Set("Id", id.ToString());
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }

            return t;
        }

        /// <summary>
        /// Returns "(none)" when no template is set or the id does not resolve to a named View, and
        /// "" when reading throws.
        /// </summary>
        internal static string TemplateNameOf(Document doc, View v)
        {
            try
            {
                ElementId tid = v.ViewTemplateId;
                if (tid == null || tid == ElementId.InvalidElementId)
                {
                    return "(none)";
                }

                View tv = doc.GetElement(tid) as View;
                return DetailUtil.SafeStr(() => tv == null ? null : tv.Name) ?? "(none)";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the display text of the view's discipline parameter, or "" when the parameter is
        /// missing, empty or unreadable.
        /// </summary>
        internal static string DisciplineOf(View v)
        {
            try
            {
                Parameter p = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                if (p == null)
                {
                    return "";
                }

                string s = p.AsValueString();
                return string.IsNullOrEmpty(s) ? "" : s;
            }
            catch { }
            return "";
        }
    }
}
