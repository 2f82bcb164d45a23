/*
 * Answers the get_phases tool by walking the document's phase collection once and returning a row
 * per phase with its id, name, a position counter and an optional description. The work runs
 * inside a delegate passed to RevitApiBridge.InvokeAsync, and a missing document returns ok=false
 * with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Lists project phases in chronological order. Used by the agent for
    /// "what phases does this project have", "phase listi", "fazlar" questions.
    /// Pure read - no Transaction needed.
    /// </summary>
    internal static class GetPhasesTool
    {
        [PilotTool(
            name: "get_phases",
            description: "Lists project phases in their chronological order. For each phase returns id, " +
                         "name, sequence number (0-based), and description. Use for 'project phases', " +
                         "'fazlar', 'phase listesi', or any multi-phase planning question.",
            ReadOnly = true,
            Category = "Project",
            Summary = "Project phases in order: name, sequence number, description.")]
        public static async Task<object> Execute()
        {
            Func<UIApplication, object?> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null)
                    return new { ok = false, error = "No active Revit document." };

                // doc.Phases returns the ordered PhaseArray.
                var rows = new List<object>();
                // sequence is the zero-based position in enumeration order, so the first phase
                // gets 0 and the third gets 2; it is counted here, not read from the phase itself.
                int sequence = 0;
                foreach (Phase p in doc.Phases)
                {
                    string? description = null;
                    try
                    {
                        // Description parameter (DESCRIPTION is built-in; lookup by name to be safe
                        // across Revit versions).
                        var p2 = ((Element)p).LookupParameter("Description");
                        if (p2 != null && p2.HasValue)
                            description = p2.AsString();
                    }
                    catch { /* skip */ }

                    rows.Add(new
                    {
                        id = p.Id.ToLong(),
                        name = ((Element)p).Name,
                        sequence,
                        description
                    });
                    // The counter goes up only after the row is added, which is what makes
                    // numbering start at 0.
                    sequence++;
                }

                return new
                {
                    ok = true,
                    success = true,
                    count = rows.Count,
                    phases = rows,
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_phases");
        }
    }
}
