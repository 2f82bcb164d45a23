/*
 * Exposes a tool that shuts down the Dynamo runtime running inside Revit, on the Revit API thread.
 * It first refuses if the open graph has unsaved changes, unless the caller has chosen to discard
 * them. It then records whether a window was showing and whether an evaluation was running, and
 * reports the outcome of Shutdown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    /// <summary>
    /// Shuts the in-process Dynamo runtime down.
    /// </summary>
    /// <remarks>
    /// A Dynamo started UI-less has no window to close, so without this tool it
    /// would hold its engine and scheduler alive for the rest of the Revit session.
    /// </remarks>
    internal static class DynamoCloseTool
    {
        [PilotTool(
            "dynamo_close",
            "Shuts Dynamo down inside Revit. Call this when the user is finished with Dynamo - " +
            "ESPECIALLY if it was started with showUi=false. A UI-less Dynamo has no window to close, so it keeps " +
            "its engine and scheduler alive for the rest of the Revit session. If the open graph has unsaved changes " +
            "this REFUSES instead of discarding them; save first with dynamo_save, or pass discardUnsavedChanges=true " +
            "once the user has confirmed the work can be thrown away.",
            ReadOnly = false,
            Category = "Dynamo",
            Summary = "Shut Dynamo down (do this after a UI-less start).")]
        public static Task<object> Execute(
            [PilotParam("Shut down even when the open graph has unsaved changes. Default: false.", Required = false)] bool discardUnsavedChanges = false)
        {
            // The work runs inside a delegate passed to RevitApiBridge.InvokeAsync, and the
            // dictionary it returns is the tool's result.
            return RevitApiBridge.InvokeAsync<object>(_ =>
            {
                var result = new Dictionary<string, object>();

                var current = DynamoBridge.GetStatus();
                // Dynamo not installed or not running counts as success, marked alreadyClosed, so
                // calling this tool twice is harmless.
                if (!current.Installed || !current.Running)
                {
                    result["success"] = true;
                    result["alreadyClosed"] = true;
                    result["summary"] = "Dynamo was not running";
                    return result;
                }

                var workspace = DynamoReflect.Get(current.Model, "CurrentWorkspace");
                // If the flag cannot be read (null), the graph is not treated as dirty, and
                // shutdown goes ahead.
                bool? dirty = DynamoReflect.Bool(workspace, "HasUnsavedChanges");
                if (dirty == true && !discardUnsavedChanges)
                {
                    result["success"] = false;
                    result["reason"] = "The open graph has unsaved changes, and shutting Dynamo down would discard them.";
                    result["currentGraph"] = DynamoReflect.Str(workspace, "Name");
                    result["hint"] = "Save it with dynamo_save first, or call again with discardUnsavedChanges=true if the user confirms it can be thrown away.";
                    result["summary"] = "Refused - the open graph has unsaved changes";
                    return result;
                }

                // This is reached only with discardUnsavedChanges=true. The graph is marked saved
                // before Shutdown is called.
                if (dirty == true)
                {
                    DynamoBridge.MarkGraphSaved(workspace);
                }

                // Both flags are read before Shutdown. showing decides which of the two success
                // summaries is used.
                bool showing = DynamoReflect.GetViewModel() != null
                    && DynamoBridge.FindDynamoWindow() != null;
                bool evaluating = DynamoBridge.IsEvaluating();

                bool closed = DynamoBridge.Shutdown(out string reason);
                // The note is added whenever an evaluation was running before the call, whatever
                // Shutdown returned.
                if (evaluating)
                {
                    result["note"] = "A graph evaluation was still in flight; the shutdown waited for it to finish.";
                }
                result["success"] = closed;
                result["closedWindow"] = showing;
                if (!closed)
                {
                    result["reason"] = reason;
                }
                result["summary"] = closed
                    ? (showing ? "Dynamo window closed" : "Dynamo shut down")
                    : "Dynamo did not shut down";
                return result;
            }, "dynamo_close");
        }
    }
}
