/*
 * Counts graphical views that have no view template and groups them by a display type name, as an
 * info-level finding with no automatic fix. Only floor, ceiling, engineering and area plans,
 * sections, elevations and 3D views are checked, and templates themselves are skipped. The
 * per-type tally becomes a breakdown sorted from most to fewest. The item list stops at 300 but
 * the count does not; cancellation is rethrown and other errors go to ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>Plan/section/elevation/3D views that do not have a view template. Informational: a missing
    /// template is often intentional, so this is never auto-flagged as a problem and carries no fix.</summary>
    public sealed class ViewsWithoutTemplateCheck : IDiagnosticCheck
    {
        public string Id { get { return "views_no_template"; } }
        public string Title { get { return "Views without a template"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            Diagnostic d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly };
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            try
            {
                int count = 0;
                Dictionary<string, int> byType = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    View v = e as View;
                    // IsTemplate and ViewType are read without a guard, so an exception from
                    // either ends the whole scan in the outer catch.
                    if (v == null || v.IsTemplate) { continue; }
                    ViewType vt = v.ViewType;
                    if (vt != ViewType.FloorPlan && vt != ViewType.CeilingPlan && vt != ViewType.Section
                        && vt != ViewType.Elevation && vt != ViewType.ThreeD
                        && vt != ViewType.EngineeringPlan && vt != ViewType.AreaPlan)
                    {
                        continue; // non-graphical views (schedules, legends, sheets, drafting) don't have templates
                    }

                    // If ViewTemplateId throws, tmplId stays null and the view counts as having no
                    // template.
                    ElementId tmplId = null;
                    try { tmplId = v.ViewTemplateId; } catch { }
                    if (tmplId != null && tmplId != ElementId.InvalidElementId) { continue; }

                    // Graphical view with no template.
                    count++;
                    // Grouping uses the friendly name, so view types that map to the same name
                    // share one breakdown row.
                    string type = ViewSheetUtil.FriendlyViewType(v);
                    int byTypeCount;
                    // TryGetValue leaves 0 for a new key, so the first view of a type stores 1.
                    byType.TryGetValue(type, out byTypeCount);
                    byType[type] = byTypeCount + 1;

                    if (d.Items.Count < MaxItems)
                    {
                        d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(v.Id), Label = ViewSheetUtil.SafeName(v), Category = type });
                    }
                }

                // Rows are sorted by count, highest first; for example, 5 floor plans and 2
                // sections give the floor-plan row first. Ties follow the dictionary's enumeration
                // order.
                foreach (KeyValuePair<string, int> kvp in byType.OrderByDescending(delegate (KeyValuePair<string, int> k) { return k.Value; }))
                {
                    d.Breakdown.Add(new Breakdown(kvp.Key, kvp.Value));
                }

                // Count is the full total, which can be larger than the 300 listed items.
                d.Count = count;
                d.Description = count == 0
                    ? "All plan/section/elevation/3D views have a view template."
                    : count.ToString() + " graphical view(s) have no view template assigned.";
                return d;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }
        }

        private const int MaxItems = 300;
    }
}
