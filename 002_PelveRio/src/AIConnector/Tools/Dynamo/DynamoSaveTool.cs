/*
 * Saves the workspace open in Dynamo to a .dyn file, inside one RevitApiBridge.InvokeAsync
 * callback that returns a result dictionary. It takes the target path from filePath, or failing
 * that from the workspace's own FileName, and forces the .dyn extension. It refuses to replace a
 * different existing file unless overwrite is true, and creates the folder if needed. The write
 * itself is done by DynamoBridge.SaveWorkspace. The result reports the path, whether another file
 * was replaced, a warning when the view section was lost, and the workspace's unsaved-changes flag
 * as read after the save.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    internal static class DynamoSaveTool
    {
        [PilotTool(
            "dynamo_save",
            "Saves the graph open in Dynamo to a .dyn file. " +
            "Call with no arguments to save over the file it was opened from. " +
            "Pass filePath to save it somewhere new (e.g. C:\\\\Graphs\\\\MyGraph.dyn) - a graph that has never been saved has " +
            "no file to save over, so it needs one. Writing over a DIFFERENT existing file is refused unless overwrite=true. " +
            "Prefer leaving the user a saved graph over a canvas of unsaved nodes. " +
            "Requires Dynamo to be running (call dynamo_status first).",
            ReadOnly = false,
            Category = "Dynamo",
            Summary = "Save the open Dynamo graph to a .dyn file.")]
        public static async System.Threading.Tasks.Task<object?> Execute(
            [PilotParam("Full path to write, e.g. C:\\\\Graphs\\\\MyGraph.dyn. Omit to save over the file the graph came from.", Required = false)]
            string? filePath = null,
            [PilotParam("Permit writing over an existing file that is NOT the one this graph came from. Default: false.", Required = false)]
            bool overwrite = false)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var result = new Dictionary<string, object?>();

                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    result["success"] = false;
                    result["reason"] = status.Reason;
                    result["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
                    return result;
                }

                var model = status.Model!;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                if (workspace == null)
                {
                    result["success"] = false;
                    result["reason"] = "Dynamo has no open workspace.";
                    return result;
                }

                var currentFile = DynamoReflect.Str(workspace, "FileName");
                // A filePath that is empty or only whitespace falls back to the graph's own file.
                // A given path is trimmed.
                var target = string.IsNullOrWhiteSpace(filePath) ? currentFile : filePath!.Trim();

                // Reached only when no filePath was given and the workspace has no FileName.
                if (string.IsNullOrWhiteSpace(target))
                {
                    result["success"] = false;
                    result["reason"] = "This graph has never been saved, so there is no file to save over.";
                    result["hint"] = "Call again with filePath, e.g. C:\\Graphs\\MyGraph.dyn.";
                    result["summary"] = "No file path";
                    return result;
                }

                // Make sure it is a .dyn
                if (!string.Equals(System.IO.Path.GetExtension(target), ".dyn", StringComparison.OrdinalIgnoreCase))
                    target = System.IO.Path.ChangeExtension(target, ".dyn");

                // The one thing this tool must not do silently is clobber another file. Saving over the
                // graph's own file is always allowed.
                bool overWritingOwn = !string.IsNullOrWhiteSpace(currentFile) &&
                                       string.Equals(System.IO.Path.GetFullPath(currentFile), System.IO.Path.GetFullPath(target),
                                                     StringComparison.OrdinalIgnoreCase);

                // GetFullPath resolves relative paths against the process's current directory
                // before the case-insensitive compare. So a relative filePath naming the graph's
                // own file still counts as its own.
                bool targetExists = System.IO.File.Exists(target);
                // Refusal needs all three conditions: the file is not the graph's own, it exists,
                // and overwrite is false. A new path or the graph's own file always goes through.
                if (!overWritingOwn && targetExists && !overwrite)
                {
                    result["success"] = false;
                    result["reason"] = "A different file already exists at '" + target + "'.";
                    result["hint"] = "Choose another path, or call again with overwrite=true if the user confirms that file can be replaced.";
                    result["summary"] = "Refused - would overwrite an existing file";
                    return result;
                }

                // Make sure the folder exists so the save below does not just throw.
                try
                {
                    var dir = System.IO.Path.GetDirectoryName(target);
                    // GetDirectoryName gives an empty or null result for a bare file name or a
                    // root, and then no folder is created. CreateDirectory does nothing when the
                    // folder already exists.
                    if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir!);
                }
                catch (Exception e)
                {
                    result["success"] = false;
                    result["reason"] = "Could not create the target folder: " + e.Message;
                    return result;
                }

                bool viewPreserved;
                string? reason;
                // SaveWorkspace reports through viewPreserved whether node positions and the other
                // view data made it into the file.
                bool ok = DynamoBridge.SaveWorkspace(model, workspace, target, out viewPreserved, out reason);

                result["success"] = ok;
                if (!ok)
                {
                    result["reason"] = reason;
                    result["summary"] = "Save failed";
                    return result;
                }

                result["savedTo"] = target;
                // True only when a different, existing file was replaced. Saving over the graph's
                // own file reports false.
                result["overwroteExisting"] = (!overWritingOwn && targetExists);

                if (!viewPreserved)
                {
                    result["saveWarning"] = "Saved through the workspace model, so the file has no View section: " +
                                            "node positions, custom node names, notes and groups are NOT in it. Reopening will stack every node at the origin.";
                }

                // CurrentWorkspace is read again after the save instead of reusing workspace.
                // DynamoReflect.Bool can yield null, so hasUnsavedChanges may be null.
                var reqAfter = DynamoReflect.Get(model, "CurrentWorkspace");
                result["hasUnsavedChanges"] = DynamoReflect.Bool(reqAfter, "HasUnsavedChanges");
                result["summary"] = "Saved " + System.IO.Path.GetFileName(target);
                return result;
            }, "dynamo_save");
        }
    }
}
