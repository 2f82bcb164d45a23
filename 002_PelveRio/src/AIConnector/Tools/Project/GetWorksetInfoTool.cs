using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// Pilot read tool: returns workset info for a workshared model.
/// Lists every workset with owner (current user-of-record), kind, open
/// state, and element count so the model can answer "kim hangi workset'te",
/// "workset listesi", "list worksets" without guessing.
/// </summary>
internal static class GetWorksetInfoTool
{
    /// <summary>
    /// Read-only tool; a non-workshared model returns success with workshareEnabled=false instead
    /// of an error.
    /// </summary>
    [PilotTool(
        name: "get_workset_info",
        description:
            "Lists all worksets in a workshared Revit project. For each workset returns " +
            "id, name, owner (current user-of-record), kind (UserCreated, Family, " +
            "ViewSpecific, Standards), open state, and element count. Use for " +
            "'workset listesi', 'kim hangi workset'te', 'list worksets'. If the model " +
            "is not workshared, returns workshareEnabled=false instead of failing.",
        ReadOnly = true,
        Category = "Project",
        Summary = "Worksets in a workshared model: name, owner, element count.")]
    public static async System.Threading.Tasks.Task<object> Execute()
    {
        System.Func<UIApplication, object> work = app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                return new { success = false, errorMessage = "No active Revit document." };
            }

            // Worksets exist only in workshared documents, so the collector below is reached only
            // when worksharing is on.
            if (!doc.IsWorkshared)
            {
                return new
                {
                    success = true,
                    workshareEnabled = false,
                    worksets = new List<object>(),
                    message = "This document is not workshared."
                };
            }

            var collector = new FilteredWorksetCollector(doc);
            // Filter to user worksets only — system worksets (family, view,
            // standards) are noise for end users asking who owns what.
            var userWorksets = collector.OfKind(WorksetKind.UserWorkset).ToList();

            // Element count per workset (best effort — large models may be slow,
            // but this is a user-invoked query, so a few hundred ms is fine).
            var elementCounts = new Dictionary<int, int>();
            // This scans every non-type element in the document once; the per-workset counts are
            // then simple lookups.
            var allElements = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (var elem in allElements)
            {
                // Keyed by IntegerValue; elements on system worksets are counted too but never
                // reported.
                int wsId = elem.WorksetId.IntegerValue;
                elementCounts[wsId] = elementCounts.TryGetValue(wsId, out int c) ? c + 1 : 1;
            }

            var result = new List<object>();
            foreach (var ws in userWorksets)
            {
                int wsId = ws.Id.IntegerValue;
                // A workset with no counted elements keeps the default 0 from TryGetValue.
                elementCounts.TryGetValue(wsId, out int ecount);

                result.Add(new
                {
                    worksetId    = wsId,
                    name         = ws.Name,
                    owner        = ws.Owner,                  // empty when nobody has edit
                    kind         = ws.Kind.ToString(),
                    isOpen       = ws.IsOpen,
                    isVisibleByDefault = ws.IsVisibleByDefault,
                    isEditable   = ws.IsEditable,
                    elementCount = ecount
                });
            }

            return new
            {
                success = true,
                workshareEnabled = true,
                worksetCount = result.Count,
                worksets = result
            };
        };

        // Goes through RevitApiBridge, like the other tools, so the element scan runs on the Revit
        // API thread.
        return await RevitApiBridge.InvokeAsync(work, "get_workset_info");
    }
}
