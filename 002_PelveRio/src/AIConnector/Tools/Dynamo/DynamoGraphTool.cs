/*
 * Implements the dynamo_graph tool, which runs its work through RevitApiBridge.InvokeAsync and
 * returns one dictionary. It first checks Dynamo's status and returns early with a hint if Dynamo
 * is not installed or not running. Otherwise it asks DynamoBridge.ReadGraph for the whole graph,
 * or for one node, and adds to that dictionary: a success flag, a report of the latest tracked
 * run, a warning when Dynamo is bound to another document, and a one-line summary.
 * DynamoRunTracker is armed on every call that reaches ReadGraph, including calls where the read
 * fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Resources;
using System.Xaml;
using System.Xml.XPath;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using AIC = global::PelveRio.AIConnector.Core;
using ARC = global::PelveRio.AIConnector.Core;
namespace PelveRio.AIConnector.Tools.Dynamo;

internal static class DynamoGraphTool
{
    [PilotTool("dynamo_graph", "Reads the graph currently open in Dynamo: every node with its id, type, name, Code Block code, Python script and engine, run state, computed output value, and any warning/error text shown on the node. Use this to inspect a graph, to check what a run produced, and above all to DIAGNOSE a failing graph - the node's own error message is returned, so there is no need to ask the user to read it out. Pass nodeId to read ONE node instead, with its Python script complete and uncut - do that before editing an existing Python node, so you rewrite what is actually there. Requires Dynamo to be running (call dynamo_status first). Large graphs are truncated, but nodes carrying an error or warning are ALWAYS included and the counts are always exact.", ReadOnly = true, Category = "Dynamo", Summary = "Read the open Dynamo graph: nodes, values, and the errors/warnings on them.")]
    public static async Task<object> Execute(
        [PilotParam("Maximum number of nodes to return. Error/warning nodes are included first and are never dropped. Default: 60.", Required = false)] int maxNodes = 60,
        [PilotParam("Include each node's computed output value. Set false for a lighter, structure-only read of a big graph. Default: true.", Required = false)] bool includeValues = true,
		[PilotParam("Read only this node (guid from a full read), returning its Python script in full rather than capped. Optional.", Required = false)] string nodeId = null)
    {
        // The lambda's dictionary is the tool result, and "dynamo_graph" is passed to the bridge
        // alongside the work.
        return await global::PelveRio.AIConnector.Core.RevitApiBridge.InvokeAsync(app =>
        {
            var status = global::PelveRio.AIConnector.Core.DynamoBridge.GetStatus();
            // Both flags must be true. status.Model is only used after this check passes.
            if (!status.Installed || !status.Running)
            {
                return new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["running"] = false,
                    ["reason"] = status.Reason,
                    ["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first."
                };
            }

            // The keys read below come from this dictionary: error, node, errorCount,
            // warningCount, nodeCount and connectorCount.
            var result = global::PelveRio.AIConnector.Core.DynamoBridge.ReadGraph(status.Model, maxNodes, includeValues, nodeId);
            // Success depends only on whether ReadGraph put an "error" key into the result. A
            // failed read still goes on to arm the tracker and to check document binding.
            result["success"] = !result.ContainsKey("error");

            // Let the run tracker watch for the next evaluation. Several [*]
            // Python nodes throw deep inside the run rather than surfacing
            // via Dynamo's error callback, so this is how a Revit-API fault
            // gets reported instead of silently vanishing.
            global::PelveRio.AIConnector.Core.DynamoRunTracker.Arm(status.Model);
            // The id is read after Arm. A null or empty id means no run has been recorded, so no
            // lastRun key is added, and an empty report is also left out.
            var lastRun = global::PelveRio.AIConnector.Core.DynamoRunTracker.LatestRunId;
            if (!string.IsNullOrEmpty(lastRun))
            {
                var report = global::PelveRio.AIConnector.Core.DynamoRunTracker.Describe(lastRun);
                if (report.Count > 0) result["lastRun"] = report;
            }

			// Flag a graph bound to another document. ReadGraph does not fail
			// in this case (a freshly opened window is legitimately unbound),
			// so the operator-facing warning has to come from here.
			// Skipped when unknown - a probe that cannot answer proves nothing.
			var bound = global::PelveRio.AIConnector.Core.DynamoReflect.Bool(status.Model, "IsInMatchingDocumentContext");
			if (bound == false)
			{
				// If the title lookup returns null, the text names "another document" instead.
				result["documentWarning"] = "Dynamo is bound to '" + (global::PelveRio.AIConnector.Core.DynamoReflect.GetDynamoDocumentTitle() ?? "another document")
					+ "', not the active Revit document. Anything this graph reads or writes applies to that document.";
			}

			// The summary is chosen in this order: an error wins over a single-node read, and a
			// single-node read wins over the count summary.
			if (result.ContainsKey("error"))
            {
                result["summary"] = Convert.ToString(result["error"]);
            }
			else if (!string.IsNullOrWhiteSpace(nodeId))
			{
				var node = result.ContainsKey("node") ? result["node"] as Dictionary<string, object> : null;
				// The label falls back to "node" when the node entry or its name is missing,
				// giving "Read 1 node: node".
				var label = node != null && node.ContainsKey("name") ? Convert.ToString(node["name"]) : "node";
				result["summary"] = "Read 1 node: " + label;
			}
			else
			{
				// A missing count defaults to 0. Only the error and warning counts are converted
				// to integers, so that zero parts can be left out. For example, nodeCount 12,
				// connectorCount 15, errorCount 2 and warningCount 0 give "12 nodes, 15
				// connectors, 2 errors".
				var errs = result.ContainsKey("errorCount") ? result["errorCount"] : 0;
                var warns = result.ContainsKey("warningCount") ? result["warningCount"] : 0;
                var nodes = result.ContainsKey("nodeCount") ? result["nodeCount"] : 0;
                var conns = result.ContainsKey("connectorCount") ? result["connectorCount"] : 0;
                result["summary"] = nodes + " nodes, " + conns + " connectors"
                    + (Convert.ToInt32(errs) > 0 ? ", " + errs + " errors" : "")
                    + (Convert.ToInt32(warns) > 0 ? ", " + warns + " warnings" : "");
            }
            return result;
        }, "dynamo_graph");
    }
}
