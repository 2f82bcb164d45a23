using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelveRio.AIConnector.Core
{
    /// <summary>Finds the view a tool should work in.</summary>
    internal static class ViewTools
    {
        /// <summary>
        /// A blank name means the active view; otherwise the non-template view with that name
        /// (case-insensitive). When none fits, returns null and sets error to a ToolError.
        /// </summary>
        public static View? ResolveView(Document doc, string? viewName, out object? error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(viewName))
            {
                var active = doc.ActiveView;
                if (active == null) error = ToolError.Fail("There is no active view.", "Pass viewName.");
                return active;
            }

            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).ToList();
            var match = views.FirstOrDefault(v => string.Equals(v.Name, viewName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) error = ToolError.NotFound("View", viewName, views.Select(v => v.Name));
            return match;
        }
    }
}
