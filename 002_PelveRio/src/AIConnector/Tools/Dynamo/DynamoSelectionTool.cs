/*
 * Reports the nodes the user has selected on the Dynamo canvas. Inside one
 * RevitApiBridge.InvokeAsync callback it checks that Dynamo is installed and running, then passes
 * maxNodes and includeValues to DynamoBridge.ReadSelection. It adds success and a summary to the
 * dictionary that call returns.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    internal static class DynamoSelectionTool
    {
        [PilotTool(
            "dynamo_selection",
            "Returns the nodes the user currently has SELECTED on the Dynamo canvas, with the same detail as dynamo_graph " +
            "(script, engine, value, state, warnings). " +
            "Use this whenever the user points at something rather than naming it - 'fix this node', 'what does this produce', " +
            "'connect these', 'why is this red'. It is the only way to know what they mean; asking them for a node guid is not " +
            "something they can answer. A single selected node comes back with its Python script complete and uncut. " +
            "Returns an empty list (not an error) when nothing is selected. " +
            "Requires Dynamo to be running (call dynamo_status first).",
            ReadOnly = true,
            Category = "Dynamo",
            Summary = "What the user has selected on the Dynamo canvas.")]
        public static async System.Threading.Tasks.Task<object?> Execute(
            [PilotParam("Maximum nodes to return. Default: 30.", Required = false)]
            int maxNodes = 30,
            [PilotParam("Include each node's computed output value. Default: true.", Required = false)]
            bool includeValues = true)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                    return new Dictionary<string, object?>
                    {
                        ["success"] = false,
                        ["reason"] = status.Reason,
                        ["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first."
                    };

                var result = DynamoBridge.ReadSelection(status.Model!, maxNodes, includeValues);
                // Success depends only on whether ReadSelection put an "error" key in its result.
                result["success"] = !result.ContainsKey("error");

                var count = 0;
                // A missing or unconvertible selectedCount leaves count at 0, so the summary then
                // says "Nothing selected".
                if (result.ContainsKey("selectedCount")) { try { count = Convert.ToInt32(result["selectedCount"]); } catch { } }
                // An error text replaces the count summary. Otherwise a count of 3 reads "3 nodes
                // selected" and 1 reads "1 node selected".
                result["summary"] = result.ContainsKey("error")
                    ? (string?)Convert.ToString(result["error"])
                    : (count == 1 ? "1 node selected"
                        : count == 0 ? "Nothing selected"
                        : count + " nodes selected");

                return result;
            }, "dynamo_selection");
        }
    }
}
