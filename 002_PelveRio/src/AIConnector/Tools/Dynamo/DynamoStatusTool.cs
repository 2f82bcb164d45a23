/*
 * Reports whether Dynamo is installed and running, and can start it. In one
 * RevitApiBridge.InvokeAsync callback it reads DynamoBridge.GetStatus and returns early if Dynamo
 * is not installed. It tries DynamoBridge.Start when autoStart is set and Dynamo is closed, and
 * returns early if Dynamo is still not running. For a running Dynamo it adds a document-context
 * block, comparing Dynamo's bound document with the active Revit document, and a graph block read
 * by reflection from the current workspace.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    internal static class DynamoStatusTool
    {
        [PilotTool(
            "dynamo_status",
            "Reports whether Dynamo is available in this Revit session and what it is doing: installed or not, Dynamo version, " +
            "running or closed, the open graph's name/file/run mode, and whether Dynamo is bound to the SAME Revit document the " +
            "connector is working on. ALWAYS call this first before any other dynamo_* tool - the other tools assume a running Dynamo. " +
            "Dynamo does NOT need to be running for this tool to work. Set autoStart=true to launch Dynamo when it is closed; that " +
            "takes about 7 seconds during which Revit is busy, so only do it when the user actually wants to work in Dynamo.",
            ReadOnly = true,
            Category = "Dynamo",
            Summary = "Is Dynamo installed / running, which graph is open, and is it on the same document.")]
        public static async System.Threading.Tasks.Task<object?> Execute(
            [PilotParam("Start Dynamo if it is installed but not running. Takes ~7 seconds and blocks Revit while it boots. Default: false.", Required = false)]
            bool autoStart = false,
            [PilotParam("When starting Dynamo, show its window. false starts it headless (no UI). Default: true.", Required = false)]
            bool showUi = true)
        {
            // Starting Dynamo happens inside the callback, so autoStart gets a three-minute limit.
            // Otherwise null is passed.
            var timeout = autoStart ? TimeSpan.FromMinutes(3) : (TimeSpan?)null;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var status = DynamoBridge.GetStatus();
                var result = new Dictionary<string, object?>();

                result["installed"] = status.Installed;
                // When Dynamo is not installed, the result carries only installed, running and
                // reason, with no version fields.
                if (!status.Installed)
                {
                    result["running"] = false;
                    result["reason"] = status.Reason;
                    return result;
                }

                result["dynamoRevitVersion"] = status.DynamoRevitVersion;
                result["dynamoCoreVersion"] = status.DynamoCoreVersion;

                // autoStart has no effect when Dynamo is already running.
                if (!status.Running && autoStart)
                {
                    var started = DynamoBridge.Start(app, showUi, out var startResult, out var startMs);
                    result["startAttempted"] = true;
                    result["startResult"] = startResult;
                    result["startMs"] = startMs;

                    // After a failed start, status is not re-read, so running and reason still
                    // come from the first reading. startResult explains the failure.
                    if (started)
                    {
                        DynamoBridge.EnsureWorkspaceVisible();
                        status = DynamoBridge.GetStatus();       // re-read now that the model exists
                    }
                }

                result["running"] = status.Running;
                // modelState is included only when the status says it could be read.
                if (status.ModelStateAvailable) result["modelState"] = status.ModelState;

                if (!status.Running)
                {
                    result["reason"] = status.Reason;
                    // The hint is given only when no start was asked for. After an attempted
                    // start, the start fields already say what happened.
                    if (!autoStart)
                        result["hint"] = "Call dynamo_status again with autoStart=true to launch Dynamo, or ask the user to open it.";
                    return result;
                }

                // Document-context check - the thing that often catches people out. Dynamo works
                // on whichever document it is bound to, NOT necessarily the active one.
                var contextDoc = new Dictionary<string, object?>();
                // Bool is nullable. When the value cannot be read, matchesActiveDocument is left
                // out, and the warning below needs an explicit false.
                var matches = DynamoReflect.Bool(status.Model, "IsInMatchingDocumentContext");
                if (matches != null) contextDoc["matchesActiveDocument"] = matches.Value;

                var dynDoc = DynamoReflect.GetDynamoDocumentTitle();
                if (!string.IsNullOrEmpty(dynDoc)) contextDoc["dynamoDocument"] = dynDoc;

                var activeTitle = app.ActiveUIDocument?.Document?.Title;
                if (!string.IsNullOrEmpty(activeTitle)) contextDoc["connectorDocument"] = activeTitle;

                if (matches == false)
                    contextDoc["warning"] = "Dynamo is NOT bound to the active Revit document. Graphs will act on '" +
                                            (dynDoc ?? "another document") + "'. Ask the user to activate that document, " +
                                            "or close and reopen Dynamo from the intended one.";

                // documentContext is omitted entirely when none of its values could be read.
                if (contextDoc.Count > 0) result["documentContext"] = contextDoc;

                // Workspace / run state
                var ws = DynamoReflect.Get(status.Model, "CurrentWorkspace");
                // Without a current workspace no graph block is added, but the summary is still
                // built.
                if (ws != null)
                {
                    var graph = new Dictionary<string, object?>();
                    graph["name"] = DynamoReflect.Str(ws, "Name");

                    var filePath = DynamoReflect.Str(ws, "FileName");
                    // An empty FileName is reported as a null filePath with saved false.
                    graph["filePath"] = string.IsNullOrEmpty(filePath) ? null : filePath;
                    graph["saved"] = !string.IsNullOrEmpty(filePath);
                    graph["nodeCount"] = DynamoReflect.Items(DynamoReflect.Get(ws, "Nodes")).Count;
                    graph["hasUnsavedChanges"] = DynamoReflect.Bool(ws, "HasUnsavedChanges");

                    var runSettings = DynamoReflect.Get(ws, "RunSettings");
                    graph["runType"] = DynamoReflect.Str(runSettings, "RunType");

                    // IsStartPageVisible is nullable, and only an explicit true adds the note.
                    var startPage = DynamoBridge.IsStartPageVisible();
                    if (startPage == true)
                        graph["note"] = "Dynamo is showing its Start page, so this graph is not on screen. " +
                                        "Any dynamo_author / dynamo_open call brings the canvas into view.";

                    result["graph"] = graph;
                }

                // The node count is read again here instead of from the graph block, which exists
                // only when ws is not null.
                result["summary"] = "Dynamo " + status.DynamoCoreVersion + " running - " +
                    (DynamoReflect.Items(DynamoReflect.Get(ws, "Nodes")).Count) + " nodes open";
                return result;
            }, "dynamo_status", timeout);
        }
    }
}
