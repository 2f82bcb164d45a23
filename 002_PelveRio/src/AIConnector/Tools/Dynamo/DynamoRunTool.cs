/*
 * Starts a run of the graph open in Dynamo, optionally writing values into its nodes first, and
 * can then wait for the run to end. All work that touches Dynamo happens inside one
 * RevitApiBridge.InvokeAsync callback: the status and workspace checks, arming DynamoRunTracker,
 * the node writes, the run-mode switch and the run itself. That callback builds and returns a
 * result dictionary. When waitSeconds is positive and the run started, the method then polls
 * DynamoBridge.IsEvaluating through separate InvokeAsync calls. It adds status, waited time, next
 * step and summary to that same dictionary.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    internal static class DynamoRunTool
    {
        [PilotTool(
            "dynamo_run",
            "Runs the graph currently open in Dynamo, optionally writing values into nodes first. By default returns IMMEDIATELY with a runId; " +
            "call dynamo_graph afterwards to see whether the run completed and what each node produced. " +
            "nodeValues writes into existing nodes before running: a JSON array of [{\"nodeId\":\"<guid from dynamo_graph>\",\"property\":\"Code\",\"value\":\"a = 1;\"}]. " +
            "Use property 'Code' for Code Block nodes and 'Value' for input nodes (Number, String, Boolean); 'Value' is assumed when property is omitted. " +
            "Set waitSeconds to wait for the run to finish before returning - Revit is NOT blocked while waiting, so this is the easy way to run a graph and know it landed. " +
            "Requires Dynamo to be running (call dynamo_status first). " +
            "WARNING: if the graph writes to the Revit model, running it modifies the model.",
            ReadOnly = false,
            Category = "Dynamo",
            Summary = "Run the open Dynamo graph (fire-and-poll), optionally injecting node values first.")]
        public static async System.Threading.Tasks.Task<object?> Execute(
            [PilotParam("Optional JSON array of node writes applied before the run: [{\"nodeId\":\"guid\",\"property\":\"Code\",\"value\":\"...\"}]. Omit to just run the graph as-is.", Required = false)]
            string? nodeValues = null,
            [PilotParam("Seconds to wait for the run to finish before returning. 0 returns immediately with a runId (the original behaviour). Revit stays responsive either way. Default: 0.", Required = false)]
            int waitSeconds = 0)
        {
            // Every path in the callback returns a Dictionary, so the object? result can be cast
            // back to one below.
            var outcome = await RevitApiBridge.InvokeAsync<object?>(app =>
            {
                var r = new Dictionary<string, object?>();

                var status = DynamoBridge.GetStatus();
                // Failing here returns before the tracker is armed and before any node is written.
                if (!status.Installed || !status.Running)
                {
                    r["success"] = false;
                    r["reason"] = status.Reason;
                    r["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
                    return r;
                }

                var model = status.Model!;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                if (workspace == null)
                {
                    r["success"] = false;
                    r["reason"] = "Dynamo has no open workspace.";
                    return r;
                }

                // Arm the completion tracker BEFORE doing anything that could start an evaluation,
                // so no NodesCompleted event is missed.
                DynamoRunTracker.Arm(model);

                // ---- optional node value injection -------------------------------------------
                var applied = new List<string>();
                var failures = new List<Dictionary<string, object?>>();
                string? restoreRunType = null;
                var restoredToAutomatic = false;

                // Null or whitespace nodeValues skips both the parsing and the run-mode switch, so
                // the graph runs exactly as it stands.
                if (!string.IsNullOrWhiteSpace(nodeValues))
                {
                    JArray writes;
                    // A parse error returns before any node is written, but the tracker has
                    // already been armed. JSON that is valid but not an array also lands here.
                    try { writes = JArray.Parse(nodeValues!); }
                    catch (Exception e)
                    {
                        r["success"] = false;
                        r["reason"] = "nodeValues is not a valid JSON array: " + e.Message;
                        return r;
                    }

                    // Automatic mode would re-run the graph on every write, which is rarely wanted.
                    var currentRunType = DynamoBridge.GetRunType(workspace);
                    // Only Automatic, matched case-insensitively, is switched. For every other
                    // mode restoreRunType stays null and nothing is restored later.
                    if (string.Equals(currentRunType, "Automatic", StringComparison.OrdinalIgnoreCase))
                    {
                        // If the switch fails, the writes still go ahead and only a warning is
                        // added to the result.
                        if (DynamoBridge.TrySetRunType(workspace, "Manual", out var err))
                            restoreRunType = currentRunType; // put it back when done
                        else
                            r["runModeWarning"] = "Graph is in Automatic mode and it could not be switched to Manual (" + err +
                                                  "). Each value written below triggers its own run.";
                    }

                    // Each entry is handled on its own. A bad entry is added to failures and the
                    // loop moves on, so one call can both apply and reject writes.
                    foreach (var raw in writes)
                    {
                        var nodeIdStr = (string?)raw["nodeId"];
                        var property = (string?)raw["property"];
                        var value = (string?)raw["value"];
                        // A missing or empty property falls back to "Value". A missing value is
                        // written as an empty string.
                        if (string.IsNullOrEmpty(property)) property = "Value";

                        // A missing nodeId is null here, TryParse returns false, and the failure
                        // entry carries a null nodeId.
                        if (!Guid.TryParse(nodeIdStr, out var nodeId))
                        {
                            failures.Add(Fail(nodeIdStr, "nodeId is not a valid GUID. Take node ids from dynamo_graph."));
                            continue;
                        }
                        if (DynamoBridge.FindNode(workspace, nodeId) == null)
                        {
                            failures.Add(Fail(nodeIdStr, "No node with this id in the open graph."));
                            continue;
                        }
                        // Applied entries take the form "<nodeId>.<property>", but only their
                        // count reaches the result.
                        if (DynamoBridge.SetNodeValue(model, nodeId, property, value ?? string.Empty, out var reason))
                            applied.Add(nodeIdStr + "." + property);
                        else
                            failures.Add(Fail(nodeIdStr, reason));
                    }

                    // The run mode is restored before the run. Switching back to Automatic evaluates
                    // the graph, and that evaluation is the run. A failed restore is ignored and not
                    // reported.
                    if (restoreRunType != null)
                        restoredToAutomatic = DynamoBridge.TrySetRunType(workspace, restoreRunType, out _);
                }

                // The name and node count are read after the writes, so they describe the graph
                // that is about to run.
                int nodeCount = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes")).Count;
                var graphName = DynamoReflect.Str(workspace, "Name");

                string? runReason = null;
                // Short-circuit: a successful restore to Automatic has already started the
                // evaluation, so FireRun is skipped and runReason stays null. In every other case
                // FireRun starts the run.
                var ok = restoredToAutomatic || DynamoBridge.FireRun(model, out runReason);

                r["success"] = ok;
                // These two keys appear only when non-empty, and they are included even when the
                // run could not start.
                if (applied.Count > 0) r["valuesApplied"] = applied.Count;
                if (failures.Count > 0) r["valueFailures"] = failures;

                // No run record is created on this path, so there is no runId to return.
                if (!ok)
                {
                    r["reason"] = "Could not start the run: " + runReason;
                    return r;
                }

                // The record is created only after the run was started, and its RunId goes back to
                // the caller.
                var rec = DynamoRunTracker.BeginRun(graphName, nodeCount);
                r["runId"] = rec.RunId;
                r["status"] = "started";
                r["graph"] = graphName;
                r["nodeCount"] = nodeCount;
                r["next"] = "Call dynamo_graph to read the result. The run is asynchronous - if it reports status 'running', call again in a moment.";
                r["summary"] = "Run started on '" + graphName + "' (" + nodeCount + " nodes)";
                // IsArmed is read after the run. If arming did not take, the caller is told to
                // judge completion from node values instead.
                if (!DynamoRunTracker.IsArmed)
                    r["completionTracking"] = "unavailable on this Dynamo build; judge completion from node values in dynamo_graph";
                return r;
            }, "dynamo_run").ConfigureAwait(false);

            // Waiting happens OUT HERE, not on the Revit thread, so it cannot block Revit.
            // Each status poll is a separate dispatch, which is exactly what makes it responsive.
            var outcome2 = outcome as Dictionary<string, object?>;
            // A waitSeconds of zero or less returns the result unchanged, as does a result that is
            // not a dictionary after the cast.
            if (waitSeconds <= 0 || outcome2 == null) return outcome2;
            // Failed outcomes return at once, with no waiting.
            if (!outcome2.ContainsKey("success") || !Convert.ToBoolean(outcome2["success"])) return outcome2;

            // The deadline is fixed here, so time spent inside polls counts against waitSeconds.
            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);

            // An idle reading only counts once a short settle window has passed, so a run that has not
            // started yet is not taken as finished. Once a busy reading has been seen, the next idle
            // reading means the run is done.
            var settleUntil = DateTime.UtcNow.AddMilliseconds(600);
            // landed stays false if the deadline passes, and the result then reports "running".
            bool landed = false;

            // Poll fast at first, then back off towards 1s: every poll is a trip through the Revit
            // thread (up to 15s each).
            int pollMs = 300;

            // The deadline is checked only at the top of the loop. A poll begun just before it can
            // overrun by the delay plus up to 15 seconds.
            while (DateTime.UtcNow < deadline)
            {
                // This is the point: the Revit thread is free while we wait.
                await System.Threading.Tasks.Task.Delay(pollMs).ConfigureAwait(false);
                // Delays grow 300, 400, 500 … up to 1000 ms and then stay at 1000. The first poll
                // comes at about 300 ms, still inside the 600 ms settle window. So the earliest
                // idle reading that can end the wait is the second one, at about 700 ms or later.
                if (pollMs < 1000) pollMs = Math.Min(1000, pollMs + 100);

                bool busy;
                try
                {
                    // Each poll is its own dispatch to the Revit thread, and each is capped at 15
                    // seconds.
                    busy = await RevitApiBridge.InvokeAsync(_ => DynamoBridge.IsEvaluating(), "dynamo_run:poll", TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                }
                catch (TimeoutException) { busy = true; }
                catch (Exception e) { PilotLog.Warn("dynamo_run poll failed: " + e.Message); busy = false; }

                // A timed-out poll counts as busy and keeps the wait going. Any other error is
                // logged and counts as idle, which can end the wait once the settle window has
                // passed.
                if (busy)
                    settleUntil = DateTime.MinValue;   // busy seen - the next idle reading ends the wait
                else if (DateTime.UtcNow >= settleUntil)
                {
                    landed = true;
                    break;
                }
            }

            // These fields overwrite the "started" status, next and summary written inside the
            // callback.
            outcome2["status"] = landed ? "finished" : "running";
            // Waited time is waitSeconds minus the time left. With waitSeconds 5 and 3.2 s left it
            // reports 1.8. After an overrun the time left is negative, so the value can exceed
            // waitSeconds.
            outcome2["waitedSeconds"] = Math.Round(waitSeconds - (deadline - DateTime.UtcNow).TotalSeconds, 1);
            outcome2["next"] = landed
                ? "Call dynamo_graph to read what each node produced."
                : "Still evaluating after " + waitSeconds + "s. Call dynamo_graph in a moment to read the result.";
            // "graph" is always set on the success path. The literal fallback only covers a result
            // without that key.
            outcome2["summary"] = (landed ? "Run finished on '" : "Run still going on '") +
                                  Convert.ToString(outcome2.ContainsKey("graph") ? outcome2["graph"] : "graph") + "'";
            return outcome2;
        }

        /// <summary>
        /// Builds one entry of valueFailures. nodeId is the raw string from the input, so it may be
        /// null or not a GUID.
        /// </summary>
        private static Dictionary<string, object?> Fail(string? nodeId, string reason) =>
            new Dictionary<string, object?> { ["nodeId"] = nodeId, ["reason"] = reason };
    }
}
