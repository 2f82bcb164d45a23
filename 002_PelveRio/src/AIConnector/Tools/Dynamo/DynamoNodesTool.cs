/*
 * Implements the dynamo_nodes tool, which searches the node library of the running Dynamo. After
 * the status check it fetches raw library entries from DynamoCatalog, and stops with the catalog's
 * reason if that fails. If neither search nor category is given, it returns a category map built
 * by TopCategories. Otherwise it filters every entry with MatchesRaw, counts all matches, and
 * converts only the first maxResults of them into rows through DynamoCatalog.Read.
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

internal static class DynamoNodesTool
{
    [PilotTool("dynamo_nodes", "Searches the node library of the running Dynamo, including installed packages (Clockwork, Rhythm, Civil3DToolkit, in-house packages). Returns each node's creationName, display name, category, description and port signature. ALWAYS use this before authoring or editing a graph - never guess a node name. The string needed to create a node ('creationName', e.g. 'DSRevitNodesUI.ElementsOfCategory') is almost never the name shown in the Dynamo UI ('All Elements of Category'). Call with no arguments to get a map of categories and their node counts; then search within one. Requires Dynamo to be running (call dynamo_status first).", ReadOnly = true, Category = "Dynamo", Summary = "Search Dynamo's node library; returns the creationName needed to place a node.")]
    public static async Task<object> Execute(
        [PilotParam("Text to search for across node name, creation name and category. Case-insensitive, substring match. Leave empty to get a category map instead of nodes.", Required = false)] string search = null,
        [PilotParam("Restrict to nodes whose category starts with this, e.g. 'Revit.Elements' or 'Clockwork'. Optional.", Required = false)] string category = null,
        [PilotParam("Maximum nodes to return. Default: 30.", Required = false)] int maxResults = 30)
    {
        return await global::PelveRio.AIConnector.Core.RevitApiBridge.InvokeAsync(app =>
        {
            var status = global::PelveRio.AIConnector.Core.DynamoBridge.GetStatus();
            var result = new Dictionary<string, object>();
            // Every failure path sets success false and a reason, then returns before the catalog
            // is touched.
            if (!status.Installed || !status.Running)
            {
                result["success"] = false;
                result["reason"] = status.Reason;
                result["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
                return result;
            }

            string err;
            // A null list signals failure, with err carrying the reason. A non-null empty list
            // counts as success, with libraryNodeCount 0.
            var raw = global::PelveRio.AIConnector.Core.DynamoCatalog.GetRawEntries(status.Model, out err);
            if (raw == null)
            {
                result["success"] = false;
                result["reason"] = err;
                return result;
            }
            result["success"] = true;
            // This is set before the branch, so both the category map and the search results
            // report the library size.
            result["libraryNodeCount"] = raw.Count;

            // No query at all -> return just the category map so the agent can browse.
            if (string.IsNullOrEmpty(search) && string.IsNullOrEmpty(category))
            {
                var cats = new List<Dictionary<string, object>>();
                // In each returned pair, Key becomes "category" and Value becomes "nodeCount". The
                // number 40 is passed straight to TopCategories.
                var top = global::PelveRio.AIConnector.Core.DynamoCatalog.TopCategories(raw, 40);
                for (int i = 0; i < top.Count; i++)
                {
                    var c = new Dictionary<string, object>();
                    c["category"] = top[i].Key;
                    c["nodeCount"] = top[i].Value;
                    cats.Add(c);
                }
                result["categories"] = cats;
                result["hint"] = "Call again with search='...' or category='...' to list actual nodes.";
                return result;
            }

            // A maxResults of 0 or below is raised to 1, so a search that matches always returns
            // at least one row.
            if (maxResults < 1) maxResults = 1;
            var list = new List<Dictionary<string, object>>();
            int matched = 0;
            // A single pass does both counting and collecting. matched keeps growing after the
            // list is full, so the totals are exact. For example, 75 matches with maxResults 30
            // give matched 75, returned 30 and "Showing 30 of 75 matches".
            for (int i = 0; i < raw.Count; i++)
            {
                // search or category may be null here, since only one of them has to be set to
                // reach this loop. Both are handed to MatchesRaw exactly as given.
                if (!global::PelveRio.AIConnector.Core.DynamoCatalog.MatchesRaw(raw[i], search, category)) continue;
                matched++;
                // Once the cap is reached, a match is still counted but skips the Read conversion,
                // so work is only done for rows that are returned.
                if (list.Count >= maxResults) continue;

                var e = global::PelveRio.AIConnector.Core.DynamoCatalog.Read(raw[i]);
                var row = new Dictionary<string, object>();
                row["creationName"] = e.CreationName;
                row["name"] = e.Name;
                row["category"] = e.Category;
                // Optional keys are left out when empty, so callers must treat a missing
                // description, inputs or outputs as absent rather than as an error.
                if (!string.IsNullOrEmpty(e.Description)) row["description"] = e.Description;
                if (e.Inputs != null && e.Inputs.Count > 0) row["inputs"] = e.Inputs;
                if (e.Outputs != null && e.Outputs.Count > 0) row["outputs"] = e.Outputs;
                list.Add(row);
            }
            result["matched"] = matched;
            result["returned"] = list.Count;
            if (matched > list.Count)
                result["truncationNote"] = "Showing " + list.Count + " of " + matched + " matches. Narrow the search or raise maxResults.";
            result["nodes"] = list;
            // The summary reports every match, not just the returned rows, against the library
            // total. An example is "75 matching nodes of 2400 in the library".
            result["summary"] = matched + " matching nodes of " + raw.Count + " in the library";
            return result;
        }, "dynamo_nodes");
    }
}
