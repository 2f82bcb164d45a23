/*
 * Finds elements near a point by building an axis-aligned cube around it and letting Revit's
 * bounding-box intersection filter pick the elements whose boxes touch that cube. Inputs are
 * clamped before the Revit call, and the collector can be limited to the active view. Each match
 * is returned with its id, name, category and bounding-box centre. Matches come in collector order
 * up to the cap and are not sorted by distance.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Bounding-box query at a project XYZ point. Common shape of "what's at (x,y,z)?"
    /// </summary>
    internal static class FindElementsAtPointTool
    {
        [PilotTool("find_elements_at_point",
            "Returns elements located at or near a given XYZ point in the project. Coordinates are in Revit's internal feet — pass 0,0,0 for project origin, positive X east, positive Y north, positive Z up. Use this for 'what's at this location', 'noktada ne var', 'find elements near (x,y,z)'. Returns id, name, category, and the bounding-box center per match. Pass 'scopeToActiveView=true' to limit the search to elements visible in the current view.",
            ReadOnly = true,
            Category = "Elements",
            Summary = "Lists Revit elements whose bounding box covers a given XYZ point.")]
        public static async Task<object> Execute(
            [PilotParam("X coordinate in feet (Revit internal units).", Required = true)] double x,
            [PilotParam("Y coordinate in feet (Revit internal units).", Required = true)] double y,
            [PilotParam("Z coordinate in feet. Default: 0 (project base level).", Required = false)] double z = 0,
            [PilotParam("Search radius around the point, in feet. Default: 1 ft (~30 cm).", Required = false)] double radiusFeet = 1.0,
            [PilotParam("If true, only elements visible in the active view are considered. Default: false (whole project).", Required = false)] bool scopeToActiveView = false,
            [PilotParam("Maximum number of matches to return. Default: 50.", Required = false)] int maxResults = 50)
        {
            // A zero or negative radius falls back to 1 ft, and maxResults is forced into 1..500,
            // so 0 means 50 and 900 means 500.
            if (radiusFeet <= 0) radiusFeet = 1.0;
            if (maxResults <= 0) maxResults = 50;
            if (maxResults > 500) maxResults = 500;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                // Bounding-box filter — Revit does fast spatial pruning so a 1-foot probe
                // on a large project is still quick.
                var min = new XYZ(x - radiusFeet, y - radiusFeet, z - radiusFeet);
                // The probe is a cube of side 2 × radius, not a sphere: x=10, y=20, z=0 with
                // radius 1 spans (9,19,-1) to (11,21,1), so a box touching a corner can lie about
                // 1.73 ft from the point.
                var max = new XYZ(x + radiusFeet, y + radiusFeet, z + radiusFeet);
                var outline = new Outline(min, max);
                var bbfilter = new BoundingBoxIntersectsFilter(outline);

                FilteredElementCollector col;
                // Without an active view the collector covers the whole project even when the view
                // scope was requested.
                if (scopeToActiveView && doc.ActiveView != null)
                    col = new FilteredElementCollector(doc, doc.ActiveView.Id);
                else
                    col = new FilteredElementCollector(doc);

                // Element types are excluded, and Take stops after maxResults matches in the order
                // the collector yields them.
                var matches = col
                    .WhereElementIsNotElementType()
                    .WherePasses(bbfilter)
                    .Take(maxResults)
                    .ToList();

                var results = new List<object>(matches.Count);
                foreach (var el in matches)
                {
                    XYZ center = null;
                    try
                    {
                        // Under the view scope this is the view-specific box, otherwise the model
                        // box; a null box leaves center null.
                        var bb = el.get_BoundingBox(scopeToActiveView ? doc.ActiveView : null);
                        if (bb != null)
                            center = (bb.Min + bb.Max) * 0.5;
                    }
                    catch { /* keep null center — element still listed by id+name+category */ }

                    results.Add(new
                    {
                        id = IdUtil.ToLong(el.Id),
                        name = TrySafe(() => el.Name),
                        category = el.Category?.Name,
                        center = center == null ? null : new { x = center.X, y = center.Y, z = center.Z },
                    });
                }

                return (object)new
                {
                    ok = true,
                    query = new { x, y, z, radiusFeet },
                    scope = scopeToActiveView ? "activeView" : "wholeProject",
                    matchCount = results.Count,
                    matches = results,
                };
            }, "find_elements_at_point");
        }

        private static string TrySafe(System.Func<string> f)
        {
            // A getter that returns null gives "", while one that throws gives null.
            try { return f() ?? ""; }
            catch { return null; }
        }
    }
}
