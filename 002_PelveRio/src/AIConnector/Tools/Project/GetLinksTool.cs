/*
 * Answers the get_links tool with one flat list built in two passes over the active document:
 * first every RevitLinkType, then every ImportInstance. Link rows get a load status from a
 * reflected IsLoaded call and a null pinned flag. Import rows get a kind guessed from the name, a
 * Linked or Imported status, and a pinned flag when it can be read. All rows share the same
 * fields, and count covers both passes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Lists Revit links (RevitLinkType) and CAD/IFC imports in the active document.
    /// Used by the agent for "what's linked here", "show me the links", "linkli
    /// modeller" questions. Pure read - no Transaction needed.
    /// </summary>
    internal static class GetLinksTool
    {
        [PilotTool(
            name: "get_links",
            description: "Lists Revit (.rvt) links AND CAD/IFC imports in the active document. " +
                         "For each entry returns id, name, type (Revit / DWG / DXF / IFC / SKP / other), " +
                         "status (Loaded / Unloaded / NotFound / LocallyUnloaded), and pinned flag. " +
                         "Use for 'linkli modeller', 'CAD imports', 'what's linked here', 'show me the links'. " +
                         "Returns an empty list if the project has no links or imports.",
            ReadOnly = true,
            Category = "Project",
            Summary = "Revit links and CAD/IFC imports: name, type, load status, pinned.")]
        public static async Task<object> Execute()
        {
            Func<UIApplication, object?> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null)
                    return new { ok = false, error = "No active Revit document." };

                // Both passes add to this one list, so link rows come before import rows and the
                // count below includes both.
                var rows = new List<object>();

                // Revit links (.rvt)
                var linkTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .ToList();

                foreach (var lt in linkTypes)
                {
                    // Status stays "Unknown" when the static IsLoaded(Document, ElementId) method
                    // is absent or the call throws; any result that is not true, including a
                    // non-bool, reports "Unloaded".
                    string status = "Unknown";
                    try
                    {
                        // Revit 2026 RevitLinkType no longer has LoadedStatus - use
                        // RevitLinkType.IsLoaded(Document, ElementId) static method via
                        // reflection to stay robust across Revit versions.
                        var method = typeof(RevitLinkType).GetMethod("IsLoaded", new Type[] { typeof(Document), typeof(ElementId) });
                        if (method != null)
                        {
                            var result = method.Invoke(null, new object[] { doc, lt.Id });
                            bool loaded = result is bool b && b;
                            status = loaded ? "Loaded" : "Unloaded";
                        }
                    }
                    catch
                    {
                        // Couldn't resolve status - leave as "Unknown"
                    }

                    // pinned is null for every link-type row, because no pin state is read for
                    // them.
                    rows.Add(new
                    {
                        id = lt.Id.ToLong(),
                        name = TrySafe(() => lt.Name),
                        type = "Revit",
                        status,
                        pinned = (bool?)null,
                    });
                }

                // CAD/IFC imports (ImportInstance covers DWG/DXF/IFC/SKP/...)
                var imports = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Cast<ImportInstance>()
                    .ToList();

                foreach (var imp in imports)
                {
                    // The kind starts as "CAD" and is replaced by the first extension found
                    // anywhere in the upper-cased name, checked in the order DWG, DXF, IFC, SKP,
                    // SAT; for example, "site.dwg" becomes "DWG", and a name with none of these
                    // extensions stays "CAD".
                    string kind = "CAD";
                    try
                    {
                        // Classify by name extension.
                        var name = (TrySafe(() => imp.Name) ?? "").ToUpperInvariant();
                        if (name.Contains(".DWG")) kind = "DWG";
                        else if (name.Contains(".DXF")) kind = "DXF";
                        else if (name.Contains(".IFC")) kind = "IFC";
                        else if (name.Contains(".SKP")) kind = "SKP";
                        else if (name.Contains(".SAT")) kind = "SAT";
                    }
                    catch
                    {
                        // Name lookup failed - leave kind as "CAD"
                    }

                    // pinned stays null when reading it throws, so null means unknown rather than
                    // unpinned.
                    bool? pinned = null;
                    try { pinned = imp.Pinned; } catch { /* absent in some Revit versions */ }

                    // For imports, status reflects IsLinked and gives "Linked" or "Imported"
                    // instead of a load state.
                    rows.Add(new
                    {
                        id = imp.Id.ToLong(),
                        name = TrySafe(() => imp.Name),
                        type = kind,
                        status = imp.IsLinked ? "Linked" : "Imported",
                        pinned,
                    });
                }

                return new
                {
                    ok = true,
                    success = true,
                    count = rows.Count,
                    links = rows,
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_links");
        }

        /// <summary>
        /// Null means the getter threw; a null result becomes an empty string.
        /// </summary>
        private static string? TrySafe(Func<string> f)
        {
            try { return f() ?? ""; }
            catch { return null; }
        }
    }
}
