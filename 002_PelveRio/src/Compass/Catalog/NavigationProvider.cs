/*
 * Collects every view in the document that is not a template and not a browser or internal type,
 * and turns it into a navigation row. Its kind, title, chip and icon key depend on whether it is a
 * sheet, a schedule or another view. The row id combines the kind with the element id as a long,
 * and NavTargetId holds the same number. Rows with empty titles are skipped. Any exception is
 * logged and returns the rows built so far. PrettyViewType supplies readable view-type labels, and
 * SpacePascal is the fallback for types it does not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// Project-scoped navigation rows: Sheets, Schedules, Views (+ Legends), keyed by ElementId.
    internal static class NavigationProvider
    {
        public static List<CompassAction> Capture(Document doc)
        {
            var list = new List<CompassAction>();
            // A null document yields an empty list, not an exception.
            if (doc == null) return list;

            try
            {
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v != null && !v.IsTemplate
                            && v.ViewType != ViewType.ProjectBrowser
                            && v.ViewType != ViewType.SystemBrowser
                            && v.ViewType != ViewType.Internal);

                // The collector is lazy and is evaluated as the loop runs, so a failure partway
                // keeps the rows already added.
                foreach (View v in views)
                {
                    long idk = PelveRio.Core.Utils.IdUtil.ToLong(v.Id);
                    var vs = v as ViewSheet;
                    var vsch = v as ViewSchedule;
                    CompassActionKind kind;
                    string title, badge, kindChip, icon;

                    // ViewSheet is tested first, and ViewSchedule second; every other view falls
                    // to the generic branch.
                    if (vs != null)
                    {
                        kind = CompassActionKind.Sheet;
                        string number = (vs.SheetNumber ?? "").Trim();
                        string name = (v.Name ?? "").Trim();
                        // Sheet number "A101" with name "Plan" gives "A101 — Plan"; a blank number
                        // gives just "Plan".
                        title = string.IsNullOrEmpty(number) ? name : number + " — " + name;
                        badge = "Sheet";
                        kindChip = "Sheet";
                        icon = "compass_sheet";
                    }
                    else if (vsch != null)
                    {
                        kind = CompassActionKind.Schedule;
                        title = (v.Name ?? "").Trim();
                        badge = "Schedule";
                        kindChip = "Schedule";
                        icon = "compass_schedule";
                    }
                    else
                    {
                        kind = CompassActionKind.View;
                        title = (v.Name ?? "").Trim();
                        badge = "View";
                        // For example, a floor plan gets the chip "View · Floor Plan", which is
                        // also part of the search text.
                        kindChip = "View · " + PrettyViewType(v.ViewType);
                        icon = "compass_view";
                    }

                    // Unnamed views are dropped, so no row ever has an empty title.
                    if (string.IsNullOrEmpty(title)) continue;
                    // Id uses the enum name of the kind, for example "Sheet:12345", so it is
                    // unique per kind and element.
                    list.Add(new CompassAction
                    {
                        Kind = kind,
                        Id = kind + ":" + idk,
                        Title = title,
                        Breadcrumb = kindChip,
                        KindBadge = badge,
                        IconKey = icon,
                        NavTargetId = idk,
                        SearchBlob = (title + " " + kindChip).ToLowerInvariant()
                    });
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass nav capture failed: " + ex.Message);
            }
            return list;
        }

        private static string PrettyViewType(ViewType vt)
        {
            string raw = vt.ToString();
            // Compared by enum name before the switch, so both listed names map to the same label.
            if (raw == "PresureLossReport" || raw == "PressureLossReport") return "Pressure Loss Report";
            switch (vt)
            {
                case ViewType.ThreeD: return "3D";
                case ViewType.FloorPlan: return "Floor Plan";
                case ViewType.CeilingPlan: return "Ceiling Plan";
                case ViewType.AreaPlan: return "Area Plan";
                // EngineeringPlan is shown as "Structural Plan".
                case ViewType.EngineeringPlan: return "Structural Plan";
                case ViewType.Elevation: return "Elevation";
                case ViewType.Section: return "Section";
                case ViewType.Detail: return "Detail";
                case ViewType.Legend: return "Legend";
                case ViewType.DraftingView: return "Drafting";
                case ViewType.Rendering: return "Rendering";
                case ViewType.Walkthrough: return "Walkthrough";
                case ViewType.CostReport: return "Cost Report";
                case ViewType.LoadsReport: return "Loads Report";
                case ViewType.PanelSchedule: return "Panel Schedule";
                case ViewType.ColumnSchedule: return "Column Schedule";
                // Types not listed here are spaced from their enum names, for example a name like
                // "DraftingView" would become "Drafting View".
                default: return SpacePascal(vt.ToString());
            }
        }

        /// <summary>
        /// Adds a space before each capital that follows a non-capital. Runs of capitals stay
        /// together, so "ABCDef" is returned unchanged.
        /// </summary>
        private static string SpacePascal(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The extra capacity is only a size hint for the added spaces; the builder grows if
            // more are needed.
            var sb = new StringBuilder(s.Length + 6);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]))
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
