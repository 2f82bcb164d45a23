/*
 * Provides the tool entry points that check, start and stop Dynamo inside Civil 3D, read its open
 * graph, selection and node library, and edit, run, open and save graphs. Each tool hands a lambda
 * to AcadApiBridge.InvokeAsync, which runs it as one host call under a time limit in milliseconds,
 * and returns a string-keyed dictionary as the tool result. The lambdas read
 * DynamoBridge.GetStatus and return early when Dynamo is missing or stopped. dynamo_run with
 * waitSeconds and dynamo_python split their work into separate host calls, and between those calls
 * they poll DynamoBridge.IsEvaluating with Task.Delay. dynamo_run, dynamo_author and dynamo_python
 * switch an Automatic graph to Manual while they write and switch it back afterwards, while
 * dynamo_open leaves an opened file on Manual. Run completion is tracked in the order
 * DynamoRunTracker.Arm, then FireRun, then BeginRun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using PelveRio.AcadConnector.Core;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json.Linq;

namespace PelveRio.AcadConnector.Tools
{
    /// <summary>
    /// Tools that drive Autodesk Dynamo running inside Civil 3D.
    ///
    /// Every tool does its host work through AcadApiBridge. Waiting for a run to finish
    /// happens between host calls, never inside one.
    /// </summary>
    internal static class DynamoTools
    {
        /// <summary>
        /// Category value given to every PilotTool attribute in this class.
        /// </summary>
        private const string Cat = "Dynamo";

        // Generous on purpose: Dynamo's first boot in a process spends real seconds building
        // its node catalog, and dynamo_status may start it.
        private const int StartTimeoutMs = 180000;

        // The reusable node dynamo_python writes into; it is found again by this name.
        private const string ScratchNodeName = "VELMETIX Pilot Scratch";
        /// <summary>
        /// Creation name used when PreparePython has to place a new scratch Python node. If this
        /// Dynamo's library does not have it, CreateNode fails, and the tool's hint points the
        /// caller to a dynamo_nodes search for python.
        /// </summary>
        private const string PythonCreationName = "PythonNodeModels.PythonNode";

        // How often the wait loops ask whether the graph is still evaluating, and the longest
        // they sleep at one stretch.
        private const int PollStartMs = 300;
        /// <summary>
        /// The wait loops start at PollStartMs and add 100 ms after each poll until they reach
        /// PollMaxMs. The gaps therefore run 300, 400, 500 and so on up to 1000 ms, and then stay
        /// at 1000.
        /// </summary>
        private const int PollMaxMs = 1000;

        // How long the graph must report idle after a run is fired before the run counts as landed.
        private const int SettleMs = 600;

        // --- lifecycle -------------------------------------------------------

        [PilotTool(
            "dynamo_status",
            "Reports whether Dynamo is available in this Civil 3D session and what it is " +
            "doing: installed or not, Dynamo version, running or not, whether it is running " +
            "WITHOUT its window, and the open graph's name/file/run mode. ALWAYS call this " +
            "first before any other dynamo_* tool - the others assume a running Dynamo. " +
            "Dynamo does NOT need to be running for this tool to work. Set autoStart=true to " +
            "start Dynamo; that takes a few seconds during which Civil 3D is busy, so only do " +
            "it when the user actually wants to work in Dynamo. showUi=false starts it " +
            "invisibly - only do that when the user explicitly wants no window, because " +
            "everything the other tools do then happens off-screen and node positions cannot " +
            "be saved. On older Dynamo (below 3.0, as in Civil 3D 2023) showUi=false is " +
            "IGNORED and the window is shown anyway, because a UI-less session there crashes " +
            "Civil 3D on exit; the result says so in uiLessUnavailable. Call dynamo_close " +
            "when the work is done.",
            ReadOnly = true,
            Category = Cat,
            Summary = "Is Dynamo running, is its window shown, and which graph is open")]
        public static Task<object> DynamoStatus(
            [PilotParam("Start Dynamo if it is not running. Takes several seconds and blocks Civil 3D while it boots. Default: false.", Required = false)] bool autoStart = false,
            [PilotParam("When starting, show the Dynamo window. false starts it UI-less, where nothing is visible on screen. Default: true.", Required = false)] bool showUi = true)
        {
            // Runs as a single host call under StartTimeoutMs rather than the 30000 ms the other
            // tools use, because a requested start happens inside this same call.
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var result = new Dictionary<string, object>();
                // This first status snapshot is taken before any start. A successful start
                // replaces it further down, so the running, headless and state fields below
                // describe Dynamo after the start.
                var status = DynamoBridge.GetStatus();
                result["installed"] = status.Installed;
                // When Dynamo is not installed, the result stops at installed, running and reason.
                // No start is attempted, even when autoStart is set.
                if (!status.Installed)
                {
                    result["running"] = false;
                    result["reason"] = status.Reason;
                    return result;
                }
                result["dynamoVersion"] = status.DynamoCoreVersion;
                result["hostVersion"] = status.DynamoRevitVersion;

                // A start is tried only when Dynamo is not already running and the caller asked
                // for one. A running Dynamo is never restarted, so showUi has no effect on a
                // session that already exists.
                if (!status.Running && autoStart)
                {
                    string startError;
                    long startMs;
                    string uiLessNote;
                    // The start reports through its return value and three out parameters. startMs
                    // is recorded whether or not the start succeeded, startError only when it
                    // failed, and uiLessNote whenever the bridge explains why showUi=false was not
                    // honoured.
                    var started = DynamoBridge.Start(showUi, out startError, out startMs, out uiLessNote);
                    result["startAttempted"] = true;
                    result["startMs"] = startMs;
                    if (!started)
                    {
                        result["startError"] = startError;
                    }
                    if (!string.IsNullOrEmpty(uiLessNote))
                    {
                        result["uiLessUnavailable"] = uiLessNote;
                    }
                    if (started)
                    {
                        // After a successful start, the workspace is made visible and then the
                        // status is read again. Without the re-read, the rest of this call would
                        // still report the stale not-running snapshot.
                        DynamoBridge.EnsureWorkspaceVisible();
                        status = DynamoBridge.GetStatus();
                    }
                }

                result["running"] = status.Running;
                if (!string.IsNullOrEmpty(status.ModelState))
                {
                    result["state"] = status.ModelState;
                }
                // Whether the start failed or was never requested, a Dynamo that is still not
                // running ends the result here with its reason. The hint to retry with autoStart
                // appears only when autoStart was false.
                if (!status.Running)
                {
                    result["reason"] = status.Reason;
                    if (!autoStart)
                    {
                        result["hint"] = "Call dynamo_status again with autoStart=true to start Dynamo.";
                    }
                    return result;
                }
                if (status.Headless)
                {
                    result["headless"] = true;
                    result["headlessWarning"] = "Dynamo is running WITHOUT its window. Graphs can still be built and run, but the user sees nothing on screen and node positions cannot be saved. Restart with showUi=true if they should watch.";
                }

                // Graph details are read by reflection from the model's CurrentWorkspace. When
                // there is no workspace, the result has no graph and no summary entry, but running
                // stays true.
                var workspace = DynamoReflect.Get(status.Model, "CurrentWorkspace");
                if (workspace != null)
                {
                    var graph = new Dictionary<string, object>();
                    graph["name"] = DynamoReflect.Str(workspace, "Name");
                    var fileName = DynamoReflect.Str(workspace, "FileName");
                    // An empty FileName means the graph has never been saved. It is reported both
                    // as a null filePath and as saved=false.
                    graph["filePath"] = string.IsNullOrEmpty(fileName) ? null : fileName;
                    graph["saved"] = !string.IsNullOrEmpty(fileName);
                    // The node count enumerates Nodes with an item cap of 100000. Every node count
                    // in this class uses that same cap.
                    graph["nodeCount"] = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000).Count;
                    graph["hasUnsavedChanges"] = DynamoReflect.Bool(workspace, "HasUnsavedChanges");
                    graph["runType"] = DynamoBridge.GetRunType(workspace);
                    result["graph"] = graph;
                    // A headless session with 12 nodes gives 'Dynamo <version> running UI-less -
                    // 12 nodes open'. A windowed session drops the 'UI-less' part.
                    result["summary"] = $"Dynamo {status.DynamoCoreVersion}{(status.Headless ? " running UI-less" : " running")} - {graph["nodeCount"]} nodes open";
                }
                return result;
            }, StartTimeoutMs);
        }

        /// <summary>
        /// Shuts Dynamo down in one host call after checking for unsaved changes. A Dynamo that is
        /// not installed or not running counts as success with alreadyClosed=true, so repeated
        /// calls do not fail.
        /// </summary>
        [PilotTool(
            "dynamo_close",
            "Shuts Dynamo down inside Civil 3D. Call this when the user is finished with " +
            "Dynamo, so the session is not left running behind their back. Save the graph " +
            "first if it has unsaved changes (dynamo_author with savePath) - this discards " +
            "nothing silently, it refuses instead.",
            ReadOnly = false,
            Category = Cat,
            Summary = "Shut Dynamo down when the user is finished with it")]
        public static Task<object> DynamoClose(
            [PilotParam("Shut down even when the open graph has unsaved changes. Default: false.", Required = false)] bool discardUnsavedChanges = false)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var result = new Dictionary<string, object>();
                var status = DynamoBridge.GetStatus();
                // Not installed and not running are treated alike here: there is nothing to shut
                // down, so the call succeeds without touching the bridge.
                if (!status.Installed || !status.Running)
                {
                    result["success"] = true;
                    result["alreadyClosed"] = true;
                    result["summary"] = "Dynamo was not running";
                    return result;
                }

                var workspace = DynamoReflect.Get(status.Model, "CurrentWorkspace");
                // The flag is compared with == true, so only a definite true blocks the close. Any
                // other answer lets the shutdown go ahead, and no graph is named in the result.
                var unsaved = DynamoReflect.Bool(workspace, "HasUnsavedChanges");
                if (unsaved == true && !discardUnsavedChanges)
                {
                    result["success"] = false;
                    result["reason"] = "The open graph has unsaved changes, and closing Dynamo would discard them.";
                    result["currentGraph"] = DynamoReflect.Str(workspace, "Name");
                    result["hint"] = "Save it first (dynamo_author with savePath), or call again with discardUnsavedChanges=true if the user confirms it can be thrown away.";
                    return result;
                }
                // Reached with unsaved changes only when discardUnsavedChanges was set, because
                // the branch above returns otherwise.
                if (unsaved == true)
                {
                    // The caller has explicitly agreed to throw the graph away, so tell
                    // Dynamo that rather than letting it ask its own (now invisible)
                    // unsaved-changes dialog - in UI-less mode nothing would ever answer it.
                    DynamoBridge.MarkGraphSaved(workspace);
                }

                // Both facts are read before Shutdown, while the status still describes a live
                // session. hadWindow decides whether the summary talks about a window or about a
                // plain shutdown.
                var hadWindow = !status.Headless;
                var midEvaluation = DynamoBridge.IsEvaluating();
                string reason;
                var closed = DynamoBridge.Shutdown(out reason);
                // midEvaluation only adds a note to the result. It does not stop, delay or change
                // the shutdown call made above.
                if (midEvaluation)
                {
                    result["note"] = "A graph evaluation was still in flight; shutting down waited for it to finish.";
                }
                result["success"] = closed;
                result["closedWindow"] = hadWindow;
                if (!closed)
                {
                    result["reason"] = reason;
                }
                // The summary has three outcomes: 'Dynamo window closed' for a windowed session,
                // 'Dynamo shut down' for a headless one, and 'Dynamo did not shut down' when the
                // bridge reported failure together with its reason.
                result["summary"] = closed ? (hadWindow ? "Dynamo window closed" : "Dynamo shut down")
                                           : "Dynamo did not shut down";
                return result;
            }, 30000);
        }

        // --- read ------------------------------------------------------------

        [PilotTool(
            "dynamo_graph",
            "Reads the graph currently open in Dynamo: every node with its id, type, name, Code " +
            "Block code, Python script and engine, run state, computed output value, and any " +
            "warning/error text shown on the node. Use this to inspect a graph, to check what a " +
            "run produced, and above all to DIAGNOSE a failing graph - the node's own error " +
            "message is returned, so there is no need to ask the user to read it out. Pass nodeId " +
            "to read ONE node instead, with its Python script complete and uncut - do that before " +
            "editing an existing Python node, so you rewrite what is actually there. Requires Dynamo " +
            "to be running (call dynamo_status first). Large graphs are truncated, but nodes " +
            "carrying an error or warning are ALWAYS included and the counts are always exact.",
            ReadOnly = true,
            Category = Cat,
            Summary = "Read the open Dynamo graph: nodes, values, and the errors/warnings on them")]
        public static Task<object> DynamoGraph(
            [PilotParam("Maximum nodes to return. Error/warning nodes are included first and are never dropped. Default: 60.", Required = false)] int maxNodes = 60,
            [PilotParam("Include each node's computed output value. Set false for a lighter, structure-only read. Default: true.", Required = false)] bool includeValues = true,
            [PilotParam("Read only this node (guid from a full read), returning its Python script in full rather than capped. Optional.", Required = false)] string nodeId = null)
        {
            // Single host call that reads the graph through DynamoBridge.ReadGraph and then adds
            // to the dictionary it returns. Keys the bridge sets, such as error, node and the
            // counts, go straight through to the caller.
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }

                var payload = DynamoBridge.ReadGraph(status.Model, maxNodes, includeValues, nodeId);
                // success is worked out here rather than taken from the bridge: any error key in
                // the payload makes it false.
                payload["success"] = !payload.ContainsKey("error");

                // Attach the most recent run's result when there is one.
                DynamoRunTracker.Arm(status.Model);
                // Arm is given the current model before LatestRunId is read. lastRun is attached
                // only when a run id exists and Describe returns at least one entry, so a graph
                // that was never run through these tools carries no lastRun.
                var lastRunId = DynamoRunTracker.LatestRunId;
                if (!string.IsNullOrEmpty(lastRunId))
                {
                    var runInfo = DynamoRunTracker.Describe(lastRunId);
                    if (runInfo.Count > 0)
                    {
                        payload["lastRun"] = runInfo;
                    }
                }

                // The summary takes one of three forms: the error text, a single-node read named
                // after the node, or a count line. The single-node form falls back to the word
                // 'node' when no name came back.
                if (payload.ContainsKey("error"))
                {
                    payload["summary"] = Convert.ToString(payload["error"]);
                }
                else if (!string.IsNullOrWhiteSpace(nodeId))
                {
                    // The single-node payload is expected under the node key. Anything that is not
                    // a dictionary there leaves node null, and the summary uses the fallback name.
                    var node = payload.ContainsKey("node") ? payload["node"] as Dictionary<string, object> : null;
                    var nodeName = node != null && node.ContainsKey("name") ? Convert.ToString(node["name"]) : "node";
                    payload["summary"] = $"Read 1 node: {nodeName}";
                }
                else
                {
                    // Counts default to 0 when the bridge left them out. Errors and warnings
                    // appear in the summary only when above zero, so 40 nodes, 52 connectors, 0
                    // errors and 2 warnings reads '40 nodes, 52 connectors, 2 warnings'.
                    var errors = payload.ContainsKey("errorCount") ? payload["errorCount"] : 0;
                    var warnings = payload.ContainsKey("warningCount") ? payload["warningCount"] : 0;
                    var nodeTotal = payload.ContainsKey("nodeCount") ? payload["nodeCount"] : 0;
                    var edgeTotal = payload.ContainsKey("connectorCount") ? payload["connectorCount"] : 0;
                    payload["summary"] = $"{nodeTotal} nodes, {edgeTotal} connectors" +
                                         (Convert.ToInt32(errors) > 0 ? $", {errors} errors" : "") +
                                         (Convert.ToInt32(warnings) > 0 ? $", {warnings} warnings" : "");
                }
                return payload;
            }, 30000);
        }

        [PilotTool(
            "dynamo_nodes",
            "Searches the node library of the running Dynamo, including the Civil 3D and AutoCAD " +
            "node libraries and any installed packages. Returns each node's creationName, display " +
            "name, category, description and port signature. ALWAYS use this before authoring or " +
            "editing a graph - never guess a node name. The string needed to create a node " +
            "('creationName') is almost never the name shown in the Dynamo UI. Call with no " +
            "arguments to get a map of categories and their node counts, then search within one. " +
            "Requires Dynamo to be running (call dynamo_status first).",
            ReadOnly = true,
            Category = Cat,
            Summary = "Search Dynamo's node library; returns the creationName needed to place a node")]
        public static Task<object> DynamoNodes(
            [PilotParam("Text to search across node name, creation name and category. Case-insensitive substring. Leave empty for a category map.", Required = false)] string search = null,
            [PilotParam("Restrict to nodes whose category starts with this, e.g. 'Civil3D' or 'AutoCAD'. Optional.", Required = false)] string category = null,
            [PilotParam("Maximum nodes to return. Default: 30.", Required = false)] int maxResults = 30)
        {
            // Returns either a category map or a filtered node list, both built from
            // DynamoCatalog.GetRawEntries. A null catalog ends the tool with success=false and the
            // catalog's own reason.
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }

                var payload = new Dictionary<string, object>();
                string catalogReason;
                var rawCatalog = DynamoCatalog.GetRawEntries(status.Model, out catalogReason);
                if (rawCatalog == null)
                {
                    payload["success"] = false;
                    payload["reason"] = catalogReason;
                    return payload;
                }
                payload["success"] = true;
                payload["libraryNodeCount"] = rawCatalog.Count;

                // No query at all is a request for the shape of the library, not for every node.
                if (string.IsNullOrEmpty(search) && string.IsNullOrEmpty(category))
                {
                    // With neither search nor category given, the reply holds up to 40 categories
                    // as chosen by TopCategories, each with its node count, plus the total library
                    // size.
                    var categories = new List<object>();
                    foreach (var cat in DynamoCatalog.TopCategories(rawCatalog, 40))
                    {
                        var entry = new Dictionary<string, object>();
                        entry["category"] = cat.Key;
                        entry["nodeCount"] = cat.Value;
                        categories.Add(entry);
                    }
                    payload["categories"] = categories;
                    payload["hint"] = "Call again with search='...' or category='...' to list actual nodes.";
                    payload["summary"] = $"{rawCatalog.Count} nodes in {categories.Count} categories";
                    return payload;
                }

                // A zero or negative maxResults is raised to 1, so a filtered call returns at
                // least the first match when there is one.
                if (maxResults < 1) { maxResults = 1; }
                var matches = new List<Dictionary<string, object>>();
                var total = 0;
                // Every catalog entry is tested so that total counts all matches, but Read
                // describes only the first maxResults of them. With 250 matches and maxResults 30,
                // matched is 250, returned is 30, and a truncation note is added.
                for (var i = 0; i < rawCatalog.Count; i++)
                {
                    // Filter on the raw node first and only describe the ones returned.
                    if (!DynamoCatalog.MatchesRaw(rawCatalog[i], search, category))
                    {
                        continue;
                    }
                    total++;
                    if (matches.Count >= maxResults)
                    {
                        continue;
                    }
                    var entry = DynamoCatalog.Read(rawCatalog[i]);
                    var node = new Dictionary<string, object>();
                    node["creationName"] = entry.CreationName;
                    node["name"] = entry.Name;
                    node["category"] = entry.Category;
                    // Description, inputs and outputs are added only when present and non-empty,
                    // so entries for nodes without ports stay short.
                    if (!string.IsNullOrEmpty(entry.Description))
                    {
                        node["description"] = entry.Description;
                    }
                    if (entry.Inputs != null && entry.Inputs.Count > 0)
                    {
                        node["inputs"] = entry.Inputs;
                    }
                    if (entry.Outputs != null && entry.Outputs.Count > 0)
                    {
                        node["outputs"] = entry.Outputs;
                    }
                    matches.Add(node);
                }
                payload["matched"] = total;
                payload["returned"] = matches.Count;
                if (total > matches.Count)
                {
                    payload["truncationNote"] = $"Showing {matches.Count} of {total} matches. Narrow the search or raise maxResults.";
                }
                payload["nodes"] = matches;
                payload["summary"] = $"{total} matching nodes of {rawCatalog.Count} in the library";
                return payload;
            }, 30000);
        }

        // --- write -----------------------------------------------------------

        [PilotTool(
            "dynamo_run",
            "Runs the graph currently open in Dynamo, optionally writing values into nodes " +
            "first. By default returns IMMEDIATELY with a runId; call dynamo_graph afterwards to " +
            "see whether the run completed and what each node produced. nodeValues writes into " +
            "existing nodes before running: a JSON array of " +
            "[{\"nodeId\":\"<guid from dynamo_graph>\",\"property\":\"Code\",\"value\":\"a = 1;\"}]. " +
            "Use property 'Code' for Code Block nodes and 'Value' for input " +
            "nodes; 'Value' is assumed when omitted. Set waitSeconds to wait for the run to " +
            "finish before returning - Civil 3D is NOT blocked while waiting, so this is the easy " +
            "way to run a graph and know it landed. Requires Dynamo to be running (call " +
            "dynamo_status first). WARNING: if the graph writes to the drawing, running it " +
            "MODIFIES THE DRAWING.",
            ReadOnly = false,
            Category = Cat,
            Summary = "Run the open Dynamo graph (fire-and-poll), optionally injecting node values first")]
        public static async Task<object> DynamoRun(
            [PilotParam("Optional JSON array of node writes applied before the run: [{\"nodeId\":\"guid\",\"property\":\"Code\",\"value\":\"...\"}].", Required = false)] string nodeValues = null,
            [PilotParam("Seconds to wait for the run to finish before returning. 0 returns immediately with a runId (the original behaviour). The host stays responsive either way. Default: 0.", Required = false)] int waitSeconds = 0)
        {
            // Runs in two stages. This host call applies any node values and fires the run. The
            // optional wait that follows happens after the host call has returned, in separate
            // short host calls.
            var outcome = await AcadApiBridge.InvokeAsync(doc =>
            {
                var payload = new Dictionary<string, object>();
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }

                var model = status.Model;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                if (workspace == null)
                {
                    payload["success"] = false;
                    payload["reason"] = "Dynamo has no open workspace.";
                    return (object)payload;
                }
                // Arm comes before any write or fire, so the tracker is in place before this call
                // changes anything. BeginRun below records the run only after FireRun or the mode
                // restore has actually started it.
                DynamoRunTracker.Arm(model);

                var applied = new List<string>();
                var failures = new List<Dictionary<string, object>>();
                string previousRunType = null;
                var restoredToAutomatic = false;
                // Node values are parsed and applied only when nodeValues has text. Otherwise the
                // graph runs exactly as it stands and its run mode is not touched.
                if (!string.IsNullOrWhiteSpace(nodeValues))
                {
                    JArray writes;
                    // A parse failure returns before any mode switch or write, so a malformed
                    // array leaves the graph unchanged.
                    try { writes = JArray.Parse(nodeValues); }
                    catch (Exception ex)
                    {
                        payload["success"] = false;
                        payload["reason"] = $"nodeValues is not a valid JSON array: {ex.Message}";
                        return (object)payload;
                    }

                    // Setting a value in Manual mode does NOT evaluate the graph, and an Automatic
                    // graph evaluates once PER VALUE. Either way the only reliable sequence is:
                    // Manual mode, write everything, then run ONCE.
                    var currentRunType = DynamoBridge.GetRunType(workspace);
                    // Only an Automatic graph is switched. previousRunType stays null when the
                    // graph was already Manual or the switch failed, and that null later means
                    // there is nothing to restore.
                    if (string.Equals(currentRunType, "Automatic", StringComparison.OrdinalIgnoreCase))
                    {
                        string modeReason;
                        if (DynamoBridge.TrySetRunType(workspace, "Manual", out modeReason))
                        {
                            previousRunType = currentRunType;
                        }
                        else
                        {
                            payload["runModeWarning"] = $"Graph is in Automatic mode and could not be switched to Manual ({modeReason}). Each value written triggers its own run.";
                        }
                    }

                    // The writes are applied one at a time and never stop the loop. A bad GUID, a
                    // missing node, a screened Python write or a bridge refusal each becomes an
                    // entry in failures, and the next write goes ahead.
                    for (var i = 0; i < writes.Count; i++)
                    {
                        var write = writes[i];
                        // Each field is read as a string. A missing nodeId gives null and fails
                        // the GUID parse, and a missing or empty property becomes Value.
                        var nodeIdText = (string)write["nodeId"];
                        var property = (string)write["property"];
                        var valueText = (string)write["value"];
                        if (string.IsNullOrEmpty(property))
                        {
                            property = "Value";
                        }
                        Guid guid;
                        if (!Guid.TryParse(nodeIdText, out guid))
                        {
                            failures.Add(Fail(nodeIdText, "nodeId is not a valid GUID. Take node ids from dynamo_graph."));
                            continue;
                        }
                        var writeTarget = DynamoBridge.FindNode(workspace, guid);
                        if (writeTarget == null)
                        {
                            failures.Add(Fail(nodeIdText, "No node with this id in the open graph."));
                            continue;
                        }
                        // Values aimed at a Python node are screened against the same settings and
                        // validator as scripts, so a script cannot enter through this path as a
                        // plain value.
                        var pythonRefusal = ScreenPythonNodeWrite(writeTarget, valueText);
                        if (pythonRefusal != null)
                        {
                            failures.Add(Fail(nodeIdText, pythonRefusal));
                            continue;
                        }
                        string reason;
                        // A missing value is written as an empty string. Successful writes are
                        // listed as 'nodeId.property', for example '<guid>.Code', and only their
                        // count is returned.
                        if (DynamoBridge.SetNodeValue(model, guid, property, valueText ?? string.Empty, out reason))
                        {
                            applied.Add($"{nodeIdText}.{property}");
                        }
                        else
                        {
                            failures.Add(Fail(nodeIdText, reason));
                        }
                    }

                    // Restore the mode BEFORE firing, so a graph that was Manual stays Manual.
                    // Switching back to Automatic evaluates the graph, and that evaluation is the run.
                    if (previousRunType != null)
                    {
                        // restoredToAutomatic records whether the switch back worked. If it did
                        // not, the graph stays on Manual and FireRun below starts the run instead.
                        string restoreReason;
                        restoredToAutomatic = DynamoBridge.TrySetRunType(workspace, previousRunType, out restoreReason);
                    }
                }

                // Name and node count are captured before firing and are passed to BeginRun and
                // the payload, so they describe the graph the run was started on.
                var nodeCount = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000).Count;
                var graphName = DynamoReflect.Str(workspace, "Name");

                string runReason = null;
                // Short-circuit: when the restore to Automatic already set off the evaluation,
                // FireRun is not called and runReason stays null.
                var fired = restoredToAutomatic || DynamoBridge.FireRun(model, out runReason);
                payload["success"] = fired;
                if (applied.Count > 0)
                {
                    payload["valuesApplied"] = applied.Count;
                }
                if (failures.Count > 0)
                {
                    payload["valueFailures"] = failures;
                }
                if (!fired)
                {
                    payload["reason"] = $"Could not start the run: {runReason}";
                    return (object)payload;
                }

                // BeginRun is reached only after a successful start, so a failed start returns its
                // reason and value failures but no run id.
                var run = DynamoRunTracker.BeginRun(graphName, nodeCount);
                payload["runId"] = run.RunId;
                payload["status"] = "started";
                payload["graph"] = graphName;
                payload["nodeCount"] = nodeCount;
                payload["next"] = "Call dynamo_graph to read the result. The run is asynchronous - if it reports status 'running', call again in a moment.";
                payload["summary"] = $"Run started on '{graphName}' ({nodeCount} nodes)";
                // When the tracker is not armed, the run id is still returned, but the payload
                // warns that completion can only be judged from node values.
                if (!DynamoRunTracker.IsArmed)
                {
                    payload["completionTracking"] = "unavailable on this Dynamo build; judge completion from node values";
                }
                return (object)payload;
            }, 30000).ConfigureAwait(false);

            // The wait is skipped when waitSeconds is zero or negative, when the host call
            // returned something other than a dictionary, or when the run did not start. In those
            // cases the first result is returned unchanged.
            var payload = outcome as Dictionary<string, object>;
            if (waitSeconds <= 0 || payload == null)
            {
                return outcome;
            }
            if (!payload.ContainsKey("success") || !Convert.ToBoolean(payload["success"]))
            {
                return outcome;
            }

            // Off the host thread: each poll is its own short host call, so Civil 3D stays
            // responsive while waiting.
            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            // The graph must stay idle for a settle window before the run counts as landed.
            var settleUntil = DateTime.UtcNow.AddMilliseconds(SettleMs);
            var landed = false;
            var runPollMs = PollStartMs;
            // Each pass sleeps, then asks IsEvaluating in its own host call. A busy answer sets
            // settleUntil to MinValue, so the first idle poll after any busy one counts as landed.
            // With no busy poll at all, polls fall at about 300 and 700 ms, and the second one
            // passes the 600 ms window.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(runPollMs).ConfigureAwait(false);
                if (runPollMs < PollMaxMs)
                {
                    runPollMs = Math.Min(PollMaxMs, runPollMs + 100);
                }
                if (await PollIsBusyAsync().ConfigureAwait(false))
                {
                    settleUntil = DateTime.MinValue;
                }
                else if (DateTime.UtcNow >= settleUntil)
                {
                    landed = true;
                    break;
                }
            }

            // If the deadline passes without landing, status stays 'running'. success and the run
            // id are kept, so the caller can follow up with dynamo_graph.
            payload["status"] = landed ? "finished" : "running";
            payload["next"] = landed
                ? "Call dynamo_graph to read what each node produced."
                : $"Still evaluating after {waitSeconds}s. Call dynamo_graph in a moment to read the result.";
            // The graph name comes from the first host call. The 'graph' fallback covers a payload
            // that has no graph key.
            payload["summary"] = (landed ? "Run finished on '" : "Run still going on '") + Convert.ToString(payload.ContainsKey("graph") ? payload["graph"] : "graph") + "'";

            return payload;
        }

        /// <summary>
        /// Validates a whole batch of graph operations in one pass and applies it in a second, all
        /// inside one host call. Any validation problem leaves the graph untouched, but an
        /// operation that fails while being applied does not stop the ones after it.
        /// </summary>
        [PilotTool(
            "dynamo_author",
            "Builds or edits the open Dynamo graph from a batch of operations, then optionally " +
            "runs and saves it. operations is a JSON array; supported ops:\n" +
            "  {\"op\":\"add_node\",\"creationName\":\"...\",\"alias\":\"a\",\"x\":60,\"y\":100}\n" +
            "  {\"op\":\"add_node\",\"creationName\":\"...\",\"alias\":\"b\",\"connectFrom\":\"a\",\"fromPort\":0,\"toPort\":0,\"x\":400,\"y\":100}\n" +
            "  {\"op\":\"connect\",\"from\":\"a\",\"fromPort\":0,\"to\":\"b\",\"toPort\":0}\n" +
            "  {\"op\":\"disconnect\",\"to\":\"b\",\"toPort\":0}   (removes whatever wire feeds that input; add \"from\"/\"fromPort\" to narrow it)\n" +
            "  {\"op\":\"move\",\"node\":\"b\",\"x\":400,\"y\":260}\n" +
            "  {\"op\":\"freeze\",\"node\":\"b\",\"frozen\":true}   (Dynamo's own do-not-evaluate switch - use it to build a graph whose WRITE nodes stay inert until the user says go; frozen:false thaws)\n" +
            "  {\"op\":\"group\",\"nodes\":[\"a\",\"b\"],\"text\":\"Inputs\"}   (a real Dynamo group, sized around what it holds - only group nodes that SIT TOGETHER, or the box swallows whatever lies between them)\n" +
            "  {\"op\":\"ungroup\",\"group\":\"<group id from dynamo_graph>\"}   (removes the group, keeps the nodes)\n" +
            "  {\"op\":\"set_value\",\"node\":\"a\",\"property\":\"Code\",\"value\":\"x = 1..10;\"}\n" +
            "  {\"op\":\"set_python\",\"node\":\"p\",\"code\":\"OUT = 1 + 1\",\"engine\":\"CPython3\"}\n" +
            "  {\"op\":\"delete\",\"node\":\"<alias or guid>\"}\n" +
            "'alias' names a node you create so later ops can refer to it; anywhere a node is " +
            "referenced you may use an alias from this batch or a real node guid from " +
            "dynamo_graph. creationName MUST come from dynamo_nodes - it is not the name shown in " +
            "Dynamo's UI. For a Code Block use creationName 'Code Block' and then set_value with " +
            "property 'Code'. The whole batch is validated before anything is applied, and the " +
            "graph's run mode is protected while it applies. Requires Dynamo to be " +
            "running (call dynamo_status first).",
            ReadOnly = false,
            Category = Cat,
            Summary = "Build/edit the open Dynamo graph from a batch of operations; optionally run and save it")]
        public static Task<object> DynamoAuthor(
            [PilotParam("JSON array of operations. See the tool description for the op shapes.")] string operations,
            [PilotParam("Run the graph once after the batch is applied. Default: false.", Required = false)] bool run = false,
            [PilotParam("Full path to save the graph to as a .dyn file after the batch. Optional.", Required = false)] string savePath = null)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var payload = new Dictionary<string, object>();
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }
                var model = status.Model;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                if (workspace == null)
                {
                    payload["success"] = false;
                    payload["reason"] = "Dynamo has no open workspace.";
                    return (object)payload;
                }

                // The operations string must parse as a JSON array. A parse error or an empty
                // array ends the call before the catalog is read or the graph is touched.
                JArray ops;
                try { ops = JArray.Parse(operations); }
                catch (Exception ex)
                {
                    payload["success"] = false;
                    payload["reason"] = $"operations is not a valid JSON array: {ex.Message}";
                    return (object)payload;
                }
                if (ops.Count == 0)
                {
                    payload["success"] = false;
                    payload["reason"] = "operations is empty.";
                    return (object)payload;
                }

                // ---- Pass 1: validate EVERYTHING before touching anything ----
                var problems = new List<string>();
                // Aliases map, ignoring case, to GUIDs chosen here in pass 1. Pass 2 creates each
                // aliased node with exactly that GUID, which is how later operations in the batch
                // can point at a node that does not exist yet.
                var aliases = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                string catalogReason;
                var rawCatalog = DynamoCatalog.GetRawEntries(model, out catalogReason);
                // creationNames is null when the catalog could not be read or held no names.
                // add_node then skips the library check instead of rejecting every node.
                var creationNames = BuildCreationNameSet(rawCatalog);
                for (var i = 0; i < ops.Count; i++)
                {
                    var op = ops[i];
                    // Op names are trimmed and lower-cased, so ' Add_Node ' matches add_node. A
                    // missing op becomes null, shows as '?' in messages, and falls through to the
                    // unknown-op problem.
                    var name = Lower((string)op["op"]);
                    var where = $"op[{i}] '{name ?? "?"}'";

                    if (name == "add_node")
                    {
                        var creation = (string)op["creationName"];
                        if (string.IsNullOrWhiteSpace(creation))
                        {
                            problems.Add($"{where}: creationName is required.");
                        }
                        else if (creationNames != null && !creationNames.Contains(creation))
                        {
                            problems.Add($"{where}: no node with creationName '{creation}' exists in this Dynamo's library. Look it up with dynamo_nodes (the UI name is not the creationName).");
                        }
                        var alias = (string)op["alias"];
                        // An alias is registered only at its own add_node, so a reference to an
                        // alias defined later in the batch fails CheckRef. A repeated alias is
                        // reported, and the first definition keeps its GUID.
                        if (!string.IsNullOrWhiteSpace(alias))
                        {
                            if (aliases.ContainsKey(alias))
                            {
                                problems.Add($"{where}: alias '{alias}' is already used.");
                            }
                            else
                            {
                                aliases[alias] = Guid.NewGuid();
                            }
                        }
                        var feedFrom = (string)op["connectFrom"];
                        if (!string.IsNullOrWhiteSpace(feedFrom))
                        {
                            // connectFrom is checked only when present, because an add_node
                            // without it just places the node.
                            CheckRef(feedFrom, aliases, workspace, problems, $"{where} connectFrom");
                        }
                    }
                    else if (name == "connect")
                    {
                        CheckRef((string)op["from"], aliases, workspace, problems, $"{where} from");
                        CheckRef((string)op["to"], aliases, workspace, problems, $"{where} to");
                    }
                    else if (name == "set_value")
                    {
                        CheckRef((string)op["node"], aliases, workspace, problems, $"{where} node");
                        // set_value needs the value key to exist, but any JSON value is accepted,
                        // including an explicit null. property is not checked here and becomes
                        // Value when applied.
                        if (op["value"] == null)
                        {
                            problems.Add($"{where}: value is required.");
                        }
                    }
                    else if (name == "set_python")
                    {
                        CheckRef((string)op["node"], aliases, workspace, problems, $"{where} node");
                        var code = (string)op["code"];
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            problems.Add($"{where}: code is required.");
                        }
                        else
                        {
                            // Python code gets two independent checks, the code-execution setting
                            // and PythonSecurityValidator, and both problems can be reported for
                            // the same op. A null config counts as enabled.
                            var dynCfg = ConnectorHost.Config;
                            if (dynCfg != null && !dynCfg.ExecuteCodeEnabled)
                            {
                                problems.Add($"{where}: writing Python is disabled in VELMETIX CAD Pilot settings.");
                            }
                            var dynVerdict = PythonSecurityValidator.Validate(code);
                            if (!dynVerdict.IsAllowed)
                            {
                                problems.Add($"{where}: Python rejected - {dynVerdict.RejectionReason} (matched '{dynVerdict.MatchedPattern}')");
                            }
                        }
                    }
                    else if (name == "disconnect")
                    {
                        // Disconnecting needs a target input.
                        CheckRef((string)op["to"], aliases, workspace, problems, $"{where} to");
                        // disconnect requires toPort, while from is optional and only narrows
                        // which wire is removed.
                        if (op["toPort"] == null)
                        {
                            problems.Add($"{where}: toPort is required.");
                        }
                        var fromRef = (string)op["from"];
                        if (!string.IsNullOrWhiteSpace(fromRef))
                        {
                            CheckRef(fromRef, aliases, workspace, problems, $"{where} from");
                        }
                    }
                    else if (name == "move")
                    {
                        CheckRef((string)op["node"], aliases, workspace, problems, $"{where} node");
                        if (op["x"] == null || op["y"] == null)
                        {
                            problems.Add($"{where}: x and y are both required.");
                        }
                    }
                    else if (name == "freeze")
                    {
                        CheckRef((string)op["node"], aliases, workspace, problems, $"{where} node");
                    }
                    else if (name == "group")
                    {
                        // A group needs at least two member references, each checked like any
                        // other node reference, plus non-blank text. An empty array and a single
                        // member get different messages.
                        var members = op["nodes"] as JArray;
                        if (members == null || members.Count == 0)
                        {
                            problems.Add($"{where}: nodes is required - an array of aliases or guids to enclose.");
                        }
                        else if (members.Count < 2)
                        {
                            problems.Add($"{where}: a group needs at least 2 nodes - Dynamo silently declines to make one from a single node.");
                        }
                        else
                        {
                            for (var m = 0; m < members.Count; m++)
                            {
                                CheckRef((string)members[m], aliases, workspace, problems, $"{where} nodes[{m}]");
                            }
                        }
                        if (string.IsNullOrWhiteSpace((string)op["text"]))
                        {
                            problems.Add($"{where}: text is required - a group nobody named is a coloured box.");
                        }
                    }
                    else if (name == "ungroup")
                    {
                        // Only the presence of the group id is checked here. Whether it parses as
                        // a GUID is checked while applying, so a malformed id fails that one op
                        // rather than the whole batch.
                        if (string.IsNullOrWhiteSpace((string)op["group"]))
                        {
                            problems.Add($"{where}: group is required - the group id from dynamo_graph.");
                        }
                    }
                    else if (name == "delete")
                    {
                        CheckRef((string)op["node"], aliases, workspace, problems, $"{where} node");
                    }
                    else
                    {
                        // Any other op name makes the whole batch fail validation, and the message
                        // lists the supported names.
                        problems.Add($"{where}: unknown op. Supported: add_node, connect, disconnect, move, freeze, group, ungroup, set_value, set_python, delete.");
                    }
                }
                // Any problem rejects the batch before pass 2 and returns every problem found, not
                // just the first. catalogNote is added only when the catalog could not be read, to
                // explain why creation names went unchecked.
                if (problems.Count > 0)
                {
                    payload["success"] = false;
                    payload["reason"] = "The batch was rejected before anything was changed - the graph is untouched.";
                    payload["problems"] = problems;
                    if (rawCatalog == null && !string.IsNullOrEmpty(catalogReason))
                    {
                        payload["catalogNote"] = catalogReason;
                    }
                    return (object)payload;
                }

                // ---- Pass 2: apply ----
                DynamoBridge.EnsureWorkspaceVisible();

                // createdNodes maps each alias whose add_node succeeded to its GUID text. It is
                // returned so the caller can refer to those nodes in later calls.
                var createdNodes = new Dictionary<string, string>();
                var dropDownSelections = new List<string>();
                var failedOps = new List<Dictionary<string, object>>();
                var opsApplied = 0;
                var pythonWritten = new List<string>();
                var pythonEngineWarnings = new List<string>();

                // Manual for the whole batch, so an Automatic graph does not evaluate once per
                // operation; the prior mode is restored once, in the finally below.
                var priorRunType = DynamoBridge.GetRunType(workspace);
                // Same Automatic-to-Manual switch as dynamo_run, but undone in the finally block.
                // modeLocked is true only when the switch succeeded, so a graph that was already
                // Manual is never switched.
                var modeLocked = false;
                if (string.Equals(priorRunType, "Automatic", StringComparison.OrdinalIgnoreCase))
                {
                    string lockReason;
                    if (DynamoBridge.TrySetRunType(workspace, "Manual", out lockReason))
                    {
                        modeLocked = true;
                    }
                    else
                    {
                        payload["runModeWarning"] = $"Graph is in Automatic mode and could not be switched to Manual ({lockReason}). Every operation triggers its own evaluation.";
                    }
                }
                try
                {
                    // Pass 2 applies operations in order and records a failure for each one
                    // instead of stopping. Later operations that name an alias whose add_node
                    // failed still resolve to that alias's GUID, even though no node has it.
                    for (var i = 0; i < ops.Count; i++)
                {
                    var op = ops[i];
                    var name = Lower((string)op["op"]);
                    var failReason = (string)null;
                    var success = false;

                    if (name == "add_node")
                    {
                        var creation = (string)op["creationName"];
                        var alias = (string)op["alias"];
                        // An aliased node reuses the GUID fixed in pass 1. An unaliased node gets
                        // a fresh GUID that nothing else in the batch can refer to.
                        var guid = !string.IsNullOrWhiteSpace(alias) ? aliases[alias] : Guid.NewGuid();
                        // Missing or unreadable coordinates fall back to a staircase by op index.
                        // Op 3 lands at x = 100 + 3*60 = 280 and y = 100 + 3*40 = 220.
                        var x = Dbl(op["x"], 100 + i * 60);
                        var y = Dbl(op["y"], 100 + i * 40);
                        var feedFrom = (string)op["connectFrom"];
                        if (!string.IsNullOrWhiteSpace(feedFrom))
                        {
                            Guid sourceId;
                            if (!Resolve(feedFrom, aliases, out sourceId))
                            {
                                failReason = $"connectFrom '{feedFrom}' could not be resolved.";
                            }
                            else
                            {
                                // connectFrom creates and wires the node in one bridge call, with
                                // fromPort and toPort defaulting to 0 when missing.
                                success = DynamoBridge.CreateAndConnectNode(model, guid, sourceId, creation,
                                    Int(op["fromPort"], 0), Int(op["toPort"], 0), x, y,
                                    true, out failReason);
                            }
                        }
                        else
                        {
                            success = DynamoBridge.CreateNode(model, guid, creation, x, y, out failReason);
                        }
                        // Only successful, aliased creations are reported back. Unaliased nodes
                        // are counted in nodeCountAfter but get no entry here.
                        if (success && !string.IsNullOrWhiteSpace(alias))
                        {
                            createdNodes[alias] = guid.ToString();
                        }
                    }
                    else if (name == "connect")
                    {
                        Guid fromId;
                        Guid toId;
                        // Resolve accepts an alias or any parseable GUID without checking that the
                        // node exists. Pass 1 checked real GUIDs against the graph as it was
                        // before the batch.
                        if (!Resolve((string)op["from"], aliases, out fromId) || !Resolve((string)op["to"], aliases, out toId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            success = DynamoBridge.Connect(model, fromId, Int(op["fromPort"], 0), toId, Int(op["toPort"], 0), out failReason);
                        }
                    }
                    else if (name == "set_value")
                    {
                        Guid nodeId;
                        if (!Resolve((string)op["node"], aliases, out nodeId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            var property = (string)op["property"];
                            if (string.IsNullOrEmpty(property))
                            {
                                property = "Value";
                            }
                            // The JSON value is turned into text, so a number 5 is written as '5'.
                            // The target node is looked up once and used both for the Python
                            // screen and for the drop-down test.
                            var text = Convert.ToString(op["value"]);
                            var target = DynamoBridge.FindNode(workspace, nodeId);
                            var pythonRefusal = ScreenPythonNodeWrite(target, text);
                            if (pythonRefusal != null)
                            {
                                failReason = pythonRefusal;
                            }
                            // Only the plain Value of a drop-down means a selection.
                            else if (string.Equals(property, "Value", StringComparison.OrdinalIgnoreCase)
                                && DynamoBridge.IsDropDown(target))
                            {
                                string landed;
                                // SetDropDown reports through landed which item the text selected.
                                // The selection is listed as 'nodeId -> item' only when that text
                                // is not empty.
                                success = DynamoBridge.SetDropDown(model, workspace, nodeId, text, out landed, out failReason);
                                if (success && !string.IsNullOrEmpty(landed))
                                {
                                    // Report which item the write landed on.
                                    dropDownSelections.Add($"{nodeId} -> {landed}");
                                }
                            }
                            else
                            {
                                success = DynamoBridge.SetNodeValue(model, nodeId, property, text, out failReason);
                            }
                        }
                    }
                    else if (name == "group")
                    {
                        // Members that do not resolve are skipped rather than failing the op. Pass
                        // 1 already rejected blank or unparseable references, so the zero-member
                        // case is a guard.
                        var members = op["nodes"] as JArray;
                        var resolved = new List<Guid>();
                        for (var m = 0; members != null && m < members.Count; m++)
                        {
                            Guid memberId;
                            if (Resolve((string)members[m], aliases, out memberId))
                            {
                                resolved.Add(memberId);
                            }
                        }
                        if (resolved.Count == 0)
                        {
                            failReason = "No node reference could be resolved.";
                        }
                        else
                        {
                            success = DynamoBridge.CreateGroup(model, workspace, resolved, (string)op["text"], out failReason);
                        }
                    }
                    else if (name == "ungroup")
                    {
                        Guid groupId;
                        // The group id is trimmed before parsing, and a missing id is parsed as
                        // empty text, so it lands in the not-a-GUID failure.
                        if (Guid.TryParse(((string)op["group"] ?? "").Trim(), out groupId))
                        {
                            success = DynamoBridge.DeleteGroup(workspace, groupId, out failReason);
                        }
                        else
                        {
                            failReason = "group is not a GUID. Group ids come from dynamo_graph.";
                        }
                    }
                    else if (name == "set_python")
                    {
                        Guid nodeId;
                        if (!Resolve((string)op["node"], aliases, out nodeId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            // Every Python write is audited, whether or not it succeeded.
                            var scriptBody = (string)op["code"];
                            string priorCode;
                            // SetPythonScript hands back priorCode, which appears in the
                            // pythonNodesWritten entry as 'guid (priorCode, engine)'.
                            success = DynamoBridge.SetPythonScript(model, workspace, nodeId, scriptBody, out priorCode, out failReason);
                            // The audit entry is written with a zero duration and a null last
                            // argument. Its label records whether the write succeeded.
                            PilotAuditLog.RecordExecution(
                                scriptBody,
                                success ? "DYNAMO_PYTHON_WRITE" : "DYNAMO_PYTHON_WRITE_FAILED",
                                TimeSpan.Zero,
                                null);
                            if (success)
                            {
                                // An engine is set only after a successful script write, and only
                                // when the op names one. ResolveEngineName may translate it, and a
                                // translation or a failed switch becomes a warning rather than an
                                // op failure.
                                var engine = (string)op["engine"];
                                if (!string.IsNullOrWhiteSpace(engine))
                                {
                                    var resolved = DynamoBridge.ResolveEngineName(engine);
                                    if (!string.Equals(resolved, engine, StringComparison.OrdinalIgnoreCase))
                                    {
                                        pythonEngineWarnings.Add($"{nodeId}: '{engine}' does not exist on this Dynamo; used '{resolved}' instead.");
                                    }
                                    string engineReason;
                                    if (!DynamoBridge.SetPythonEngine(model, workspace, nodeId, resolved, out engineReason))
                                    {
                                        pythonEngineWarnings.Add($"{nodeId}: {engineReason}");
                                    }
                                }
                                // Report the engine that is actually set.
                                var actual = DynamoBridge.GetPythonEngine(workspace, nodeId);
                                pythonWritten.Add($"{nodeId} ({priorCode}{(string.IsNullOrEmpty(actual) ? "" : ", " + actual)})");
                            }
                        }
                    }
                    else if (name == "disconnect")
                    {
                        Guid toId;
                        if (!Resolve((string)op["to"], aliases, out toId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            Guid fromId;
                            // When from or fromPort is absent, null is passed in its place,
                            // leaving the bridge to match any source on that input.
                            var narrowed = Resolve((string)op["from"], aliases, out fromId);
                            // Fails only when no wire came off.
                            var freed = DynamoBridge.Disconnect(
                                model,
                                workspace,
                                narrowed ? (Guid?)fromId : null,
                                op["fromPort"] != null ? (int?)Int(op["fromPort"], 0) : null,
                                toId,
                                Int(op["toPort"], 0),
                                out failReason);
                            // Disconnect returns how many wires came off. Zero counts as failure,
                            // and a default reason is filled in when the bridge gave none.
                            success = freed > 0;
                            if (freed == 0 && string.IsNullOrEmpty(failReason))
                            {
                                failReason = "No wire found into that input port.";
                            }
                        }
                    }
                    else if (name == "move")
                    {
                        Guid nodeId;
                        if (!Resolve((string)op["node"], aliases, out nodeId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            // Coordinates default to 0 here, though pass 1 already required both x
                            // and y to be present.
                            success = DynamoBridge.MoveNode(model, nodeId, Dbl(op["x"], 0), Dbl(op["y"], 0), out failReason);
                        }
                    }
                    else if (name == "freeze")
                    {
                        Guid nodeId;
                        if (!Resolve((string)op["node"], aliases, out nodeId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            // An op given without "frozen" is read as FROZEN.
                            var freeze = op["frozen"] == null || op["frozen"].Type == JTokenType.Null
                                || op["frozen"].Value<bool>();
                            // The check above also treats an explicit JSON null as frozen. Only a
                            // false value thaws the node.
                            success = DynamoBridge.SetFrozen(model, nodeId, freeze, out failReason);
                        }
                    }
                    else if (name == "delete")
                    {
                        Guid nodeId;
                        if (!Resolve((string)op["node"], aliases, out nodeId))
                        {
                            failReason = "Node reference could not be resolved.";
                        }
                        else
                        {
                            success = DynamoBridge.DeleteNode(model, nodeId, out failReason);
                        }
                    }

                    // Each op adds to exactly one of opsApplied and failedOps, so applied plus
                    // failed always equals the op count.
                    if (success)
                    {
                        opsApplied++;
                    }
                    else
                    {
                        var failure = new Dictionary<string, object>();
                        failure["index"] = i;
                        failure["op"] = name;
                        failure["reason"] = failReason;
                        failedOps.Add(failure);
                    }
                }
                }
                finally
                {
                    // Restore the mode here, so an exception mid-batch cannot leave the graph on Manual.
                    if (modeLocked)
                    {
                        // The restore's outcome is not checked. A failed restore leaves the graph
                        // on Manual with nothing in the payload.
                        string restoreModeReason;
                        DynamoBridge.TrySetRunType(workspace, priorRunType, out restoreModeReason);
                    }
                }

                // success means every op applied. Partial progress is still reported through
                // applied, failed and failures.
                payload["success"] = failedOps.Count == 0;
                payload["operations"] = ops.Count;
                payload["applied"] = opsApplied;
                if (createdNodes.Count > 0) { payload["createdNodes"] = createdNodes; }
                if (dropDownSelections.Count > 0) { payload["dropDownSelections"] = dropDownSelections; }

                // The overlap check runs after every batch, whatever its ops, and lists the nodes
                // the bridge finds inside a group's box without belonging to it.
                var overlapping = DynamoBridge.FindNodesInsideForeignGroups(workspace);
                if (overlapping.Count > 0)
                {
                    payload["groupOverlaps"] = overlapping;
                    payload["groupOverlapNote"] = "A group is drawn as a box around its members, so these nodes LOOK grouped but are not. Move them clear, or add them to the group.";
                }

                if (pythonWritten.Count > 0) { payload["pythonNodesWritten"] = pythonWritten; }
                if (pythonEngineWarnings.Count > 0) { payload["pythonEngineWarnings"] = pythonEngineWarnings; }
                if (failedOps.Count > 0)
                {
                    payload["failed"] = failedOps.Count;
                    payload["failures"] = failedOps;
                }
                // The workspace is read again after the batch. The count, the run and the save all
                // use this fresh reference rather than the one captured before pass 1.
                var workspaceAfter = DynamoReflect.Get(model, "CurrentWorkspace");
                payload["nodeCountAfter"] = DynamoReflect.Items(DynamoReflect.Get(workspaceAfter, "Nodes"), 100000).Count;
                if (status.Headless)
                {
                    payload["headlessWarning"] = "Dynamo is running without its window, so none of this is visible on screen.";
                }

                DynamoBridge.FitView();

                // The optional run fires after the run mode has been restored and before any save.
                // Tracking follows dynamo_run: Arm before FireRun, and BeginRun only after it
                // succeeds.
                if (run)
                {
                    DynamoRunTracker.Arm(model);
                    string runReason;
                    if (DynamoBridge.FireRun(model, out runReason))
                    {
                        var startedRun = DynamoRunTracker.BeginRun(DynamoReflect.Str(workspaceAfter, "Name"), DynamoReflect.Items(DynamoReflect.Get(workspaceAfter, "Nodes"), 100000).Count);
                        payload["runId"] = startedRun.RunId;
                        payload["runStatus"] = "started";
                        payload["next"] = "Call dynamo_graph to read results - the run is asynchronous.";
                    }
                    else
                    {
                        payload["runError"] = runReason;
                    }
                }

                // The save comes after the run has been fired. A save failure goes into saveError
                // and does not change success, which reflects only the operations.
                if (!string.IsNullOrWhiteSpace(savePath))
                {
                    string saveError;
                    bool fullSave;
                    if (DynamoBridge.SaveWorkspace(model, workspaceAfter, savePath, out fullSave, out saveError))
                    {
                        payload["savedTo"] = savePath;
                        // fullSave false means the bridge fell back to saving through the
                        // workspace model, so the written file lacks the View section.
                        if (!fullSave)
                        {
                            payload["saveWarning"] = "Saved through the workspace model, so the file has no View section: node positions, custom names, notes and groups are NOT in it. This happens when Dynamo runs without its window.";
                        }
                    }
                    else
                    {
                        payload["saveError"] = saveError;
                    }
                }

                // Ten operations with two created nodes and one failure give '9/10 operations
                // applied, 2 nodes created, 1 failed'.
                payload["summary"] = $"{opsApplied}/{ops.Count} operations applied" +
                    (createdNodes.Count > 0 ? $", {createdNodes.Count} nodes created" : "") +
                    (failedOps.Count > 0 ? $", {failedOps.Count} failed" : "");
                return (object)payload;
            }, 30000);
        }

        /// <summary>
        /// Replaces the open graph with a file or a blank graph after guarding against unsaved
        /// changes, then forces an opened file into Manual so it does not evaluate on arrival.
        /// </summary>
        [PilotTool(
            "dynamo_open",
            "Opens a .dyn graph file in Dynamo, or starts a new blank graph. Pass filePath to open " +
            "an existing graph, or newBlankGraph=true to clear to an empty one. Use this before " +
            "dynamo_run when the user wants to run a graph they already have. The graph is forced " +
            "into MANUAL run mode so it does not evaluate on arrival - call dynamo_run when you " +
            "actually want it to execute. This REPLACES whatever is currently open: if that graph " +
            "has unsaved changes the call is refused unless discardUnsavedChanges=true. Requires " +
            "Dynamo to be running (call dynamo_status first).",
            ReadOnly = false,
            Category = Cat,
            Summary = "Open a .dyn file in Dynamo, or start a blank graph")]
        public static Task<object> DynamoOpen(
            [PilotParam("Full path to the .dyn file to open.", Required = false)] string filePath = null,
            [PilotParam("Start an empty graph instead of opening a file. Default: false.", Required = false)] bool newBlankGraph = false,
            [PilotParam("Permit discarding unsaved changes in the graph that is currently open. Default: false.", Required = false)] bool discardUnsavedChanges = false)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var payload = new Dictionary<string, object>();
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }
                // Exactly one of filePath and newBlankGraph must be given.
                if (!string.IsNullOrWhiteSpace(filePath) == newBlankGraph)
                {
                    // The test above is true both when a path comes with newBlankGraph and when
                    // neither is given. newBlankGraph picks which of the two messages applies.
                    payload["success"] = false;
                    payload["reason"] = newBlankGraph
                        ? "Pass either filePath or newBlankGraph, not both."
                        : "Nothing to do - pass filePath to open a graph, or newBlankGraph=true for an empty one.";
                    return (object)payload;
                }

                var model = status.Model;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                // Same unsaved-changes guard as dynamo_close: only a definite true blocks, and the
                // caller must pass discardUnsavedChanges to go on.
                var unsaved = DynamoReflect.Bool(workspace, "HasUnsavedChanges");
                if (unsaved == true && !discardUnsavedChanges)
                {
                    payload["success"] = false;
                    payload["reason"] = "The graph currently open in Dynamo has unsaved changes, and opening would discard them.";
                    payload["currentGraph"] = DynamoReflect.Str(workspace, "Name");
                    payload["hint"] = "Save it first (dynamo_author with savePath), or call again with discardUnsavedChanges=true if the user confirms it can be thrown away.";
                    return (object)payload;
                }
                if (unsaved == true && discardUnsavedChanges)
                {
                    // Once the caller has agreed to lose the changes, the graph is marked saved
                    // before it is replaced, as in dynamo_close.
                    DynamoBridge.MarkGraphSaved(workspace);
                }

                string reason;
                bool opened;
                if (newBlankGraph)
                {
                    opened = DynamoBridge.NewGraph(model, out reason);
                    payload["action"] = "new";
                }
                else
                {
                    if (!System.IO.File.Exists(filePath))
                    {
                        payload["success"] = false;
                        payload["reason"] = $"No file at '{filePath}'.";
                        return (object)payload;
                    }
                    // The extension check ignores case, so 'plan.DYN' passes while 'node.dyf' is
                    // refused with a custom-node message.
                    var extension = System.IO.Path.GetExtension(filePath);
                    if (!string.Equals(extension, ".dyn", StringComparison.OrdinalIgnoreCase))
                    {
                        payload["success"] = false;
                        payload["reason"] = $"Expected a .dyn graph file, got '{extension}'. Custom nodes (.dyf) cannot be opened as graphs.";
                        return (object)payload;
                    }
                    opened = DynamoBridge.OpenFile(model, filePath, out reason);
                    payload["action"] = "open";
                    payload["filePath"] = filePath;
                }
                payload["success"] = opened;
                if (!opened)
                {
                    payload["reason"] = reason;
                    return (object)payload;
                }

                var openedWorkspace = DynamoReflect.Get(model, "CurrentWorkspace");
                // Only a file-opened graph is forced to Manual; a new blank graph keeps whatever
                // mode NewGraph gives it. Nothing restores the saved mode later, so the opened
                // graph stays Manual until someone changes it.
                if (!newBlankGraph && openedWorkspace != null)
                {
                    // An opened graph must not evaluate on arrival.
                    var savedRunType = DynamoBridge.GetRunType(openedWorkspace);
                    if (!string.Equals(savedRunType, "Manual", StringComparison.OrdinalIgnoreCase))
                    {
                        string modeReason;
                        if (DynamoBridge.TrySetRunType(openedWorkspace, "Manual", out modeReason))
                        {
                            payload["runModeForcedManual"] = $"Graph was saved in {savedRunType} mode; switched to Manual so it does not run on open.";
                        }
                        else
                        {
                            payload["runModeWarning"] = $"Graph is in {savedRunType} mode and could not be switched to Manual ({modeReason}).";
                        }
                    }
                }
                DynamoBridge.EnsureWorkspaceVisible();
                DynamoBridge.FitView();

                // Graph details come from the new CurrentWorkspace rather than from the arguments.
                // runType therefore shows the mode after any forced switch to Manual.
                var graph = new Dictionary<string, object>();
                graph["name"] = DynamoReflect.Str(openedWorkspace, "Name");
                graph["filePath"] = DynamoReflect.Str(openedWorkspace, "FileName");
                graph["nodeCount"] = DynamoReflect.Items(DynamoReflect.Get(openedWorkspace, "Nodes"), 100000).Count;
                graph["runType"] = DynamoBridge.GetRunType(openedWorkspace);
                payload["graph"] = graph;
                payload["next"] = "Call dynamo_graph to inspect it, or dynamo_run to execute it.";
                payload["summary"] = newBlankGraph
                    ? "New blank graph"
                    : $"Opened '{System.IO.Path.GetFileName(filePath)}' - {graph["nodeCount"]} nodes";
                return (object)payload;
            }, 30000);
        }

        /// <summary>
        /// Runs a Python script through a node in the open graph in three steps. PreparePython
        /// writes and fires on the host thread, this method waits outside any host call, and
        /// CollectPython reads the result back on the host thread.
        /// </summary>
        [PilotTool(
            "dynamo_python",
            "Runs Python inside the open Dynamo graph and returns what it produced - write, run and " +
            "read in one call. Assign your result to OUT, exactly as in a normal Python node. Pass " +
            "inputFrom (a node guid) to feed IN[0] from that node's output - that is how you run a " +
            "script against what an existing graph produces instead of re-fetching it. clr / AutoCAD / " +
            "Civil 3D imports work the same way they do in any Dynamo Python node. " +
            "The script goes into a reusable node named 'VELMETIX Pilot Scratch' on the user's canvas - " +
            "they can see it, edit it and keep it. Pass nodeId to run an EXISTING Python node's code " +
            "instead (read it first with dynamo_graph nodeId=... so you rewrite what is actually " +
            "there). Use this for a one-off answer or a quick probe. To build something the user " +
            "KEEPS, author a real graph with dynamo_author instead - a graph is the deliverable, a " +
            "scratch node is a calculator. Requires Dynamo to be running (call dynamo_status first). WARNING: this " +
            "executes code against the live drawing.",
            ReadOnly = false,
            Category = Cat,
            Summary = "Run Python in the open graph and return its OUT value, in one call")]
        public static async Task<object> DynamoPython(
            [PilotParam("Python source. Assign the result to OUT.", Required = true)] string code,
            [PilotParam("Python engine: CPython3 (Dynamo 2.x/3.x) or PythonNet3 (Dynamo 4.x). Either name is accepted and translated to whatever this Dynamo has. Omit to leave an existing node's engine alone; a newly created node gets the modern engine.", Required = false)] string engine = null,
            [PilotParam("How long to wait for the run before returning without a value, in seconds. The host is NOT blocked while waiting. Default: 60.", Required = false)] int waitSeconds = 60,
            [PilotParam("Write into this existing Python node instead of the scratch node. Guid from dynamo_graph. Optional.", Required = false)] string nodeId = null,
            [PilotParam("Feed the script's IN[0] from this node's output. Guid from dynamo_graph or dynamo_selection. Any wire already on that input is replaced. Optional.", Required = false)] string inputFrom = null,
            [PilotParam("Which output port of inputFrom to take. Default: 0.", Required = false)] int inputFromPort = 0,
            [PilotParam("Delete the scratch node once its value has been read, leaving the graph as it was. Ignored when nodeId is given. Default: false.", Required = false)] bool removeAfter = false)
        {
            // Phase 1: on the host thread. Validate, place the node, write the script, fire.
            var setup = await AcadApiBridge.InvokeAsync(doc =>
            {
                // PreparePython returns either a failure payload or a success payload with private
                // keys. The 'as' cast gives null for anything that is not a dictionary, which is
                // handled just below.
                return (object)PreparePython(code, engine, nodeId, inputFrom, inputFromPort);
            }, 30000).ConfigureAwait(false) as Dictionary<string, object>;
            if (setup == null)
            {
                return FailPy("dynamo_python could not start and gave no reason.");
            }
            // A failed setup is returned as it is, so its reason, hint or matchedPattern reach the
            // caller unchanged.
            if (!setup.ContainsKey("success") || !Convert.ToBoolean(setup["success"]))
            {
                return setup;
            }

            // The double-underscore keys carry state from PreparePython to CollectPython and are
            // removed here so they never reach the caller. Only __nodeGuid is assumed present, and
            // PreparePython sets it on every successful return.
            var target = (Guid)setup["__nodeGuid"];
            setup.Remove("__nodeGuid");
            var restoreRunType = setup.ContainsKey("__restoreRunType") ? Convert.ToString(setup["__restoreRunType"]) : null;
            setup.Remove("__restoreRunType");
            var priorMessages = setup.ContainsKey("__priorMessages") ? Convert.ToString(setup["__priorMessages"]) : "";
            setup.Remove("__priorMessages");
            var runId = Convert.ToString(setup.ContainsKey("runId") ? setup["runId"] : null);
            // A negative wait is treated as zero. The loop below then never runs, landed stays
            // false, and CollectPython reports stillRunning without restoring the mode.
            if (waitSeconds < 0)
            {
                waitSeconds = 0;
            }

            // Phase 2: wait off the host thread, never inside a host call.
            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            // The graph must stay idle for a settle window before the run counts as landed.
            var settleUntil = DateTime.UtcNow.AddMilliseconds(SettleMs);
            var landed = false;
            var pollMs = PollStartMs;
            // Same settle logic as dynamo_run: a busy poll clears the window, so the next idle
            // poll lands. Without any busy poll, landing needs an idle poll at least SettleMs
            // after the start.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(pollMs).ConfigureAwait(false);
                if (pollMs < PollMaxMs)
                {
                    pollMs = Math.Min(PollMaxMs, pollMs + 100);
                }

                if (await PollIsBusyAsync().ConfigureAwait(false))
                {
                    settleUntil = DateTime.MinValue;
                    continue;
                }
                if (DateTime.UtcNow < settleUntil)
                {
                    continue;
                }
                landed = true;
                break;
            }

            // Phase 3: back on the host thread to read the result.
            Dictionary<string, object> outcome;
            try
            {
                // The read-back call gets a 60000 ms limit. Removal is requested only when
                // removeAfter is set and no nodeId was given, so a node the caller named is never
                // deleted.
                outcome = await AcadApiBridge.InvokeAsync(doc =>
                {
                    return (object)CollectPython(target, runId, landed, removeAfter && string.IsNullOrWhiteSpace(nodeId), restoreRunType, priorMessages);
                }, 60000).ConfigureAwait(false) as Dictionary<string, object>;
            }
            catch (TimeoutException)
            {
                // A timeout here is still reported as success, because the script was written and
                // fired, and the reply points at dynamo_graph for the result. A pending mode
                // restore is flagged, since this path does not restore it.
                var slow = new Dictionary<string, object>();
                slow["success"] = true;
                slow["stillRunning"] = true;
                slow["nodeId"] = target.ToString();
                if (!string.IsNullOrEmpty(runId))
                {
                    slow["runId"] = runId;
                }
                slow["note"] = $"The script was written and the run was started, but Dynamo is still busy and the result could not be read yet. Call dynamo_graph with nodeId={target} in a moment.";
                if (!string.IsNullOrEmpty(restoreRunType))
                {
                    slow["runModeWarning"] = $"The graph was switched to Manual to run this script and could not be switched back to {restoreRunType} - set it yourself once Dynamo settles.";
                }
                slow["summary"] = "Started, still running";
                return slow;
            }
            if (outcome == null)
            {
                return FailPy("The script was run but its result could not be read back.");
            }
            // Notes from setup are merged into the result. A runModeWarning that CollectPython set
            // wins over the one from setup.
            if (setup.ContainsKey("createdNode"))
            {
                outcome["createdNode"] = setup["createdNode"];
            }
            if (setup.ContainsKey("engineNote"))
            {
                outcome["engineNote"] = setup["engineNote"];
            }
            if (setup.ContainsKey("runModeWarning") && !outcome.ContainsKey("runModeWarning"))
            {
                outcome["runModeWarning"] = setup["runModeWarning"];
            }
            return outcome;
        }

        /// <summary>
        /// Asks the host whether Dynamo is evaluating. A timeout counts as busy; any other failure
        /// is logged and counts as idle, and the next poll asks again.
        /// </summary>
        private static async Task<bool> PollIsBusyAsync()
        {
            try
            {
                // Each poll is its own host call under a 15000 ms limit. A timeout counts as busy,
                // so it also clears the caller's settle window.
                var busy = await AcadApiBridge.InvokeAsync(doc =>
                    (object)DynamoBridge.IsEvaluating(), 15000).ConfigureAwait(false);
                return Convert.ToBoolean(busy);
            }
            catch (TimeoutException)
            {
                return true;
            }
            catch (Exception ex)
            {
                PocLog.Warn("dynamo_python poll failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Host-thread half of dynamo_python: validate the script, get the target node in place,
        /// write the script, set the engine, and start a run.
        ///
        /// Reads back nothing. On failure returns a payload with success=false and a reason; on
        /// success returns a payload carrying __nodeGuid + runId + recovery state for CollectPython.
        /// </summary>
        private static object PreparePython(string code, string engine, string nodeId, string inputFrom, int inputFromPort)
        {
            // The early checks, from empty code through the Dynamo state, workspace, setting and
            // validator, all return before the graph is touched, so a rejected script leaves no
            // scratch node behind.
            var payload = new Dictionary<string, object>();
            if (string.IsNullOrWhiteSpace(code))
            {
                return FailPy("code is empty - there is nothing to run.");
            }

            var status = DynamoBridge.GetStatus();
            if (!status.Installed || !status.Running)
            {
                return NotRunning(status);
            }
            var model = status.Model;
            var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
            if (workspace == null)
            {
                return FailPy("Dynamo has no open workspace.");
            }

            var dynCfg = ConnectorHost.Config;
            if (dynCfg != null && !dynCfg.ExecuteCodeEnabled)
            {
                return FailPy("Running code is disabled in VELMETIX CAD Pilot settings.");
            }
            var verdict = PythonSecurityValidator.Validate(code);
            if (!verdict.IsAllowed)
            {
                payload["success"] = false;
                payload["reason"] = $"Python rejected: {verdict.RejectionReason}";
                payload["matchedPattern"] = verdict.MatchedPattern;
                payload["summary"] = "Rejected by the Python deny-list";
                return payload;
            }

            // An explicit nodeId must parse and exist in the graph. Without one, an existing
            // scratch node is reused, and only when none is found is a new Python node created and
            // named.
            Guid target;
            var createdNode = false;
            if (!string.IsNullOrWhiteSpace(nodeId))
            {
                if (!Guid.TryParse(nodeId.Trim(), out target))
                {
                    return FailPy($"nodeId '{nodeId}' is not a GUID. Node ids come from dynamo_graph.");
                }
                if (DynamoBridge.FindNode(workspace, target) == null)
                {
                    return FailPy($"No node with id {target} in the open graph.");
                }
            }
            else if (!TryFindScratchNode(workspace, out target))
            {
                // A new scratch node gets a fresh GUID and is named ScratchNodeName, so
                // TryFindScratchNode finds it on the next call. The result of the naming write is
                // ignored.
                target = Guid.NewGuid();
                // Parked below the rest of the graph, so it never lands on top of nodes the user built.
                double left;
                double bottom;
                PickFreeSpot(workspace, out left, out bottom);
                string createReason;
                if (!DynamoBridge.CreateNode(model, target, PythonCreationName, left, bottom, out createReason))
                {
                    payload["success"] = false;
                    payload["reason"] = $"Could not place a Python node: {createReason}";
                    payload["hint"] = $"Check that '{PythonCreationName}' exists in this Dynamo (dynamo_nodes search='python').";
                    return payload;
                }
                createdNode = true;
                string ignored;
                DynamoBridge.SetNodeValue(model, target, "Name", ScratchNodeName, out ignored);
            }

            // Pinned in Manual for the whole build so nothing runs until FireRun says so.
            var currentRunType = DynamoBridge.GetRunType(workspace);
            // restoreRunType is set only when the switch from Automatic succeeded. It reaches
            // CollectPython through the payload, or is undone in the finally block if no run
            // starts.
            string restoreRunType = null;
            if (string.Equals(currentRunType, "Automatic", StringComparison.OrdinalIgnoreCase))
            {
                string modeReason;
                if (DynamoBridge.TrySetRunType(workspace, "Manual", out modeReason))
                {
                    restoreRunType = currentRunType;
                }
                else
                {
                    payload["runModeWarning"] = $"Graph is in Automatic mode and could not be switched to Manual ({modeReason}); the value read back may be from an earlier run.";
                }
            }

            // The node's message signature is read before anything is written, so CollectPython
            // can tell messages from this run apart from ones left over on the node.
            var priorMessages = DynamoBridge.ReadNodeMessageSignature(workspace, target);

            var runStarted = false;
            try
            {
                // Wire IN[0] before the run, replacing any wire already on that input.
                if (!string.IsNullOrWhiteSpace(inputFrom))
                {
                    Guid source;
                    if (!Guid.TryParse(inputFrom.Trim(), out source))
                    {
                        payload["success"] = false;
                        payload["reason"] = $"inputFrom '{inputFrom}' is not a GUID. Node ids come from dynamo_graph.";
                        return payload;
                    }
                    if (DynamoBridge.FindNode(workspace, source) == null)
                    {
                        payload["success"] = false;
                        payload["reason"] = $"No node with id {source} in the open graph.";
                        return payload;
                    }
                    string feedReason;
                    // Any wire already on IN[0] is removed first, with null source filters, and
                    // the result is ignored, so an input that had no wire does not fail the call.
                    DynamoBridge.Disconnect(model, workspace, null, null, target, 0, out feedReason);
                    string fedReason;
                    // The wire runs from the chosen output port of the source into input 0 of the
                    // target. A failed connect returns here, before the script is written.
                    if (!DynamoBridge.Connect(model, source, inputFromPort, target, 0, out fedReason))
                    {
                        payload["success"] = false;
                        payload["reason"] = $"Could not wire IN[0] from {source}: {fedReason}";
                        return payload;
                    }
                    payload["inputWired"] = $"{source} out[{inputFromPort}] -> IN[0]";
                }

                string priorCode;
                string writeReason;
                // Audit entries are written for both outcomes: the failure label when the script
                // could not be written, and the run label once it was, before the run is even
                // fired.
                if (!DynamoBridge.SetPythonScript(model, workspace, target, code, out priorCode, out writeReason))
                {
                    PilotAuditLog.RecordExecution(code, "DYNAMO_PYTHON_WRITE_FAILED", TimeSpan.Zero, null);
                    payload["success"] = false;
                    payload["reason"] = $"Could not write the script: {writeReason}";
                    return payload;
                }

                PilotAuditLog.RecordExecution(code, "DYNAMO_PYTHON_RUN", TimeSpan.Zero, null);

                // Set the engine whenever the caller asked, or on a node this call just created.
                var pythonEngine = !string.IsNullOrWhiteSpace(engine)
                    ? engine
                    : (createdNode ? "CPython3" : null);

                // A Dynamo without selectable Python engines has no EngineName property.
                var target2 = DynamoBridge.FindNode(workspace, target);
                // Reflection on the node's runtime type looks for an EngineName property, public
                // or not. Without it, any engine request is dropped with a note, and a newly
                // created node skips the default.
                if (target2 == null || target2.GetType().GetProperty("EngineName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) == null)
                {
                    if (!string.IsNullOrWhiteSpace(engine))
                    {
                        payload["engineNote"] = $"This Dynamo predates selectable Python engines, so '{engine}' was ignored - the node runs on the only engine it has.";
                    }
                    pythonEngine = null;
                }
                // Translation and failure both land in engineNote. A failed SetPythonEngine
                // overwrites the translation note, so the last problem wins.
                if (!string.IsNullOrWhiteSpace(pythonEngine))
                {
                    var engineResolverResolved = DynamoBridge.ResolveEngineName(pythonEngine);
                    if (!string.Equals(engineResolverResolved, pythonEngine, StringComparison.OrdinalIgnoreCase))
                    {
                        payload["engineNote"] = $"'{pythonEngine}' does not exist on this Dynamo; used '{engineResolverResolved}'.";
                    }
                    string engineReason;
                    if (!DynamoBridge.SetPythonEngine(model, workspace, target, engineResolverResolved, out engineReason))
                    {
                        payload["engineNote"] = engineReason;
                    }
                }

                DynamoBridge.EnsureWorkspaceVisible();
                // Arm completion tracking only now, so the run that follows is the one read back.
                DynamoRunTracker.Arm(model);
                string fireReason;
                var firedRun = DynamoBridge.FireRun(model, out fireReason);
                if (!firedRun)
                {
                    payload["success"] = false;
                    payload["reason"] = $"Could not start the run: {fireReason}";
                    return payload;
                }
                // runStarted flips only after FireRun succeeds. It tells the finally block whether
                // the mode restore belongs here or in CollectPython.
                runStarted = true;

                // BeginRun records the run under the workspace name and node count, and its run id
                // goes back to the caller and on to CollectPython.
                var run = DynamoRunTracker.BeginRun(DynamoReflect.Str(workspace, "Name"), DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000).Count);
                payload["success"] = true;
                payload["runId"] = run.RunId;
                payload["__nodeGuid"] = target;
                payload["__priorMessages"] = priorMessages;
                payload["__restoreRunType"] = restoreRunType;
                if (createdNode)
                {
                    payload["createdNode"] = $"Added a Python node named '{ScratchNodeName}' to the graph.";
                }
                return payload;
            }
            finally
            {
                // When no run was started, put the run mode back here; after a started run
                // CollectPython restores it once the run has landed.
                if (!runStarted && restoreRunType != null)
                {
                    string modeReason;
                    // The restore's outcome is not reported, because the payload being returned
                    // already carries the failure that ended the setup.
                    DynamoBridge.TrySetRunType(workspace, restoreRunType, out modeReason);
                }
            }
        }

        /// <summary>
        /// Second host call of dynamo_python: restores the run mode and reads back the node's
        /// value, messages and state.
        /// </summary>
        private static object CollectPython(Guid target, string runId, bool landed, bool removeNode, string restoreRunType, string priorMessages)
        {
            // Reads back one node after the wait. It restores the run mode if the run landed,
            // reads the node through ReadGraph in single-node mode, sorts messages into old and
            // new, decides success, and deletes the scratch node when asked.
            var payload = new Dictionary<string, object>();
            var status = DynamoBridge.GetStatus();
            if (!status.Installed || !status.Running)
            {
                // If Dynamo stopped in the meantime, nothing can be read back and the run mode
                // cannot be restored.
                return FailPy("Dynamo stopped running while the script was in flight.");
            }

            // Revert the mode BEFORE reading.
            if (landed && !string.IsNullOrEmpty(restoreRunType))
            {
                // The mode is restored only once the run has landed. A run that has not landed is
                // left on Manual with a warning, so switching back does not start a second
                // evaluation.
                string modeReason;
                if (!DynamoBridge.TrySetRunType(DynamoReflect.Get(status.Model, "CurrentWorkspace"), restoreRunType, out modeReason))
                {
                    payload["runModeWarning"] = $"Could not put the graph back into {restoreRunType} mode ({modeReason}); it is still on Manual.";
                }
            }
            else if (!landed && !string.IsNullOrEmpty(restoreRunType))
            {
                payload["runModeWarning"] = $"The graph was switched to Manual to run this script and is still evaluating, so it has been left there rather than restarted by switching back. Set it to {restoreRunType} yourself when it settles.";
            }

            // ReadGraph with maxNodes 1, values on and the target id returns the single node under
            // the node key. If that key is missing, output, state and messages are left out while
            // success stays true.
            var graph = DynamoBridge.ReadGraph(status.Model, 1, true, target.ToString());
            var node = graph != null && graph.ContainsKey("node") ? graph["node"] as Dictionary<string, object> : null;
            payload["success"] = true;
            payload["nodeId"] = target.ToString();
            if (!string.IsNullOrEmpty(runId))
            {
                payload["runId"] = runId;
            }
            if (node != null)
            {
                if (node.ContainsKey("value")) { payload["output"] = node["value"]; }
                if (node.ContainsKey("values")) { payload["outputs"] = node["values"]; }
                if (node.ContainsKey("state")) { payload["state"] = node["state"]; }
                if (node.ContainsKey("pythonEngine")) { payload["engine"] = node["pythonEngine"]; }
                // Messages are compared by signature. An identical non-empty signature means
                // nothing new, so they are reported as previousMessages. Otherwise they are
                // current, and when the new signature extends the old one, the added tail becomes
                // newMessage: a prior 'A' and a current 'A B' give 'B'.
                var currentSignature = DynamoBridge.ReadNodeMessageSignature(DynamoReflect.Get(status.Model, "CurrentWorkspace"), target);
                var messagesUnchanged = !string.IsNullOrEmpty(currentSignature)
                    && string.Equals(currentSignature, priorMessages, StringComparison.Ordinal);
                if (node.ContainsKey("messages"))
                {
                    if (messagesUnchanged)
                    {
                        payload["previousMessages"] = node["messages"];
                        payload["previousMessagesNote"] = "Left over from an earlier run of this node - Dynamo keeps a warning until the user dismisses it, and it cannot be cleared from here. NOT caused by this run.";
                    }
                    else
                    {
                        payload["messages"] = node["messages"];
                        // When the new messages extend the old ones, report the added part.
                        if (!string.IsNullOrEmpty(priorMessages) && currentSignature.StartsWith(priorMessages, StringComparison.Ordinal))
                        {
                            var addedMessage = currentSignature.Substring(priorMessages.Length).Trim();
                            if (addedMessage.Length > 0)
                            {
                                payload["newMessage"] = addedMessage;
                            }
                        }
                    }
                }
                // The run counts as failed when the state is Error, or when it is Warning with
                // current messages and no real value. A value whose text is 'null' counts as no
                // value, and leftover messages never trigger the Warning case.
                var nodeStateString = node.ContainsKey("state") ? Convert.ToString(node["state"]) : null;
                var nodeStateError = string.Equals(nodeStateString, "Error", StringComparison.OrdinalIgnoreCase);
                var nodeMessagesFilled = payload.ContainsKey("messages");
                var nodeValueNotNull = node.ContainsKey("value") && node["value"] != null
                    && !string.Equals(Convert.ToString(node["value"]), "null", StringComparison.OrdinalIgnoreCase);
                if (nodeStateError || (string.Equals(nodeStateString, "Warning", StringComparison.OrdinalIgnoreCase)
                    && nodeMessagesFilled && !nodeValueNotNull))
                {
                    payload["success"] = false;
                    payload["reason"] = "The script did not produce a value - see messages for what Dynamo reported (a Python exception appears here as a Warning, with the traceback).";
                }
            }
            if (!landed)
            {
                payload["stillRunning"] = true;
                payload["note"] = $"The run had not finished within the wait budget, so any value above is from an earlier evaluation. Call dynamo_graph with nodeId={target} in a moment.";
            }
            // The scratch node is deleted only after a landed run and after its value was read.
            // After an unlanded run it is kept, so dynamo_graph can still read it later.
            if (removeNode && landed)
            {
                string removeReason;
                if (DynamoBridge.DeleteNode(status.Model, target, out removeReason))
                {
                    payload["nodeRemoved"] = true;
                }
                else
                {
                    payload["nodeRemoveError"] = removeReason;
                }
            }

            // The summary is built from the finished payload, so it reflects stillRunning, any
            // reason and the output chosen above.
            payload["summary"] = BuildPythonSummary(payload);
            return payload;
        }

        /// <summary>
        /// Finds the scratch node by scanning all nodes for a non-empty EngineName together with
        /// the scratch name, compared ignoring case. The first match wins, and a match whose GUID
        /// value is not a Guid is skipped.
        /// </summary>
        private static bool TryFindScratchNode(object workspace, out Guid id)
        {
            id = Guid.Empty;
            var nodes = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            for (var i = 0; i < nodes.Count; i++)
            {
                if (!string.IsNullOrEmpty(DynamoReflect.Str(nodes[i], "EngineName"))
                    && string.Equals(DynamoReflect.Str(nodes[i], "Name"), ScratchNodeName, StringComparison.OrdinalIgnoreCase))
                {
                    var guid = DynamoReflect.Get(nodes[i], "GUID");
                    if (guid is Guid)
                    {
                        id = (Guid)guid;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Below the lowest node and in line with the leftmost, so the scratch node lands beside rather than on top of the graph.</summary>
        private static void PickFreeSpot(object workspace, out double x, out double y)
        {
            // Returns (80, 80) for an empty graph. Otherwise x is the smallest X and y is the
            // largest Y plus 220, so nodes at (100, 50) and (300, 400) give (100, 620).
            // Coordinates that fail to convert are skipped, and if none convert the defaults stay.
            x = 80;
            y = 80;
            var nodes = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            if (nodes.Count == 0)
            {
                return;
            }
            var maxY = double.MinValue;
            var minX = double.MaxValue;
            for (var i = 0; i < nodes.Count; i++)
            {
                var nx = DynamoReflect.Get(nodes[i], "X");
                var ny = DynamoReflect.Get(nodes[i], "Y");
                try
                {
                    if (nx != null) { minX = Math.Min(minX, Convert.ToDouble(nx)); }
                    if (ny != null) { maxY = Math.Max(maxY, Convert.ToDouble(ny)); }
                }
                catch { }
            }
            if (minX != double.MaxValue) { x = minX; }
            if (maxY != double.MinValue) { y = maxY + 220; }
        }

        /// <summary>
        /// Picks the summary by priority: still running first, then failure text, then the output.
        /// Failure text is newMessage if present, else the first non-blank message, else a fixed
        /// phrase. Line breaks become spaces, and messages are cut at 90 characters and outputs at
        /// 80, with an ellipsis.
        /// </summary>
        private static string BuildPythonSummary(Dictionary<string, object> payload)
        {
            if (payload.ContainsKey("stillRunning"))
            {
                return "Still running";
            }
            if (payload.ContainsKey("reason"))
            {
                if (payload.ContainsKey("newMessage"))
                {
                    var text = Convert.ToString(payload["newMessage"]).Replace('\r', ' ').Replace('\n', ' ').Trim();
                    if (text.Length > 0)
                    {
                        return text.Length <= 90 ? text : text.Substring(0, 90) + "…";
                    }
                }
                var messages = payload.ContainsKey("messages") ? payload["messages"] as System.Collections.IEnumerable : null;
                if (messages != null)
                {
                    foreach (var message in messages)
                    {
                        var text = Convert.ToString(message);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                            return text.Length > 90 ? text.Substring(0, 90) + "…" : text;
                        }
                    }
                }
                return "Script produced no value";
            }
            var output = payload.ContainsKey("output") ? payload["output"] : null;
            var outputText = output == null ? "" : Convert.ToString(output);
            if (string.IsNullOrEmpty(outputText))
            {
                return "Ran, no output";
            }
            return outputText.Length <= 80 ? outputText : outputText.Substring(0, 80) + "…";
        }

        /// <summary>
        /// Failure payload for the Python path, in which the reason doubles as the summary.
        /// </summary>
        private static Dictionary<string, object> FailPy(string reason)
        {
            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["reason"] = reason,
                ["summary"] = reason
            };
        }

        // --- selection -------------------------------------------------------

        [PilotTool(
            "dynamo_selection",
            "Returns the nodes the user currently has SELECTED on the Dynamo canvas, with the " +
            "same detail as dynamo_graph (script, engine, value, state, warnings). Use this " +
            "whenever the user points at something rather than naming it - 'fix this node', " +
            "'what does this produce', 'connect these', 'why is this red'. It is the only way to " +
            "know what they mean; asking them for a node guid is not something they can answer. A single " +
            "selected node comes back with its Python script complete and uncut. Returns an empty " +
            "list (not an error) when nothing is selected. Requires Dynamo to be running (call " +
            "dynamo_status first).",
            ReadOnly = true,
            Category = Cat,
            Summary = "What the user has selected on the Dynamo canvas")]
        public static Task<object> DynamoSelection(
            [PilotParam("Maximum nodes to return. Default: 30.", Required = false)] int maxNodes = 30,
            [PilotParam("Include each node's computed output value. Default: true.", Required = false)] bool includeValues = true)
        {
            // Reads the selection through ReadSelection in one host call. A missing or
            // unconvertible selectedCount counts as 0, so the summary says 'Nothing selected'
            // rather than failing.
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }

                var payload = DynamoBridge.ReadSelection(status.Model, maxNodes, includeValues);
                payload["success"] = !payload.ContainsKey("error");
                var count = 0;
                if (payload.ContainsKey("selectedCount"))
                {
                    try { count = Convert.ToInt32(payload["selectedCount"]); } catch { }
                }
                payload["summary"] = payload.ContainsKey("error") ? Convert.ToString(payload["error"])
                    : count == 0 ? "Nothing selected"
                    : count == 1 ? "1 node selected"
                    : $"{count} nodes selected";
                return payload;
            }, 30000);
        }

        /// <summary>
        /// Saves to the current file or to a new path. It refuses to replace a different existing
        /// file unless overwrite is set, and creates the target folder when needed.
        /// </summary>
        [PilotTool(
            "dynamo_save",
            "Saves the graph open in Dynamo to a .dyn file. Call with no arguments to save over " +
            "the file it was opened from. Pass filePath to save it somewhere new - a graph that " +
            "has never been saved has no file to save over, so it needs one. Writing over a " +
            "DIFFERENT existing file is refused unless overwrite=true. Prefer leaving the user a " +
            "saved graph over a canvas of unsaved nodes. Requires Dynamo to be running (call " +
            "dynamo_status first).",
            ReadOnly = false,
            Category = Cat,
            Summary = "Save the open Dynamo graph to a .dyn file")]
        public static Task<object> DynamoSave(
            [PilotParam("Full path to write, e.g. C:\\\\Graphs\\\\MyGraph.dyn. Omit to save over the file the graph came from.", Required = false)] string filePath = null,
            [PilotParam("Permit writing over an existing file that is NOT the one this graph came from. Default: false.", Required = false)] bool overwrite = false)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var payload = new Dictionary<string, object>();
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    return NotRunning(status);
                }
                var model = status.Model;
                var workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                if (workspace == null)
                {
                    payload["success"] = false;
                    payload["reason"] = "Dynamo has no open workspace.";
                    return (object)payload;
                }

                var current = DynamoReflect.Str(workspace, "FileName");
                // A given filePath wins over the current FileName. With neither, the save is
                // refused with a hint to pass a path.
                var target = string.IsNullOrWhiteSpace(filePath) ? current : filePath.Trim();
                if (string.IsNullOrWhiteSpace(target))
                {
                    payload["success"] = false;
                    payload["reason"] = "This graph has never been saved, so there is no file to save over.";
                    payload["hint"] = "Call again with filePath, e.g. C:\\Graphs\\MyGraph.dyn.";
                    payload["summary"] = "No file path";
                    return (object)payload;
                }
                // Any other extension is replaced, so 'C:\G\plan.txt' becomes 'C:\G\plan.dyn', and
                // a path without one gains '.dyn'. The overwrite checks below see this final path.
                if (!string.Equals(System.IO.Path.GetExtension(target), ".dyn", StringComparison.OrdinalIgnoreCase))
                {
                    target = System.IO.Path.ChangeExtension(target, ".dyn");
                }

                // isCurrent compares full paths ignoring case, so saving over the graph's own file
                // never needs overwrite. overwroteExisting is true only when a different existing
                // file was replaced.
                var isCurrent = !string.IsNullOrWhiteSpace(current)
                    && string.Equals(System.IO.Path.GetFullPath(current), System.IO.Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase);
                var exists = System.IO.File.Exists(target);
                if (!isCurrent && exists && !overwrite)
                {
                    payload["success"] = false;
                    payload["reason"] = $"A different file already exists at '{target}'.";
                    payload["hint"] = "Choose another path, or call again with overwrite=true if the user confirms that file can be replaced.";
                    payload["summary"] = "Refused - would overwrite an existing file";
                    return (object)payload;
                }

                try
                {
                    // Folder creation runs before the save, and any exception from it is returned
                    // as a reason instead of propagating.
                    var directory = System.IO.Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        System.IO.Directory.CreateDirectory(directory);
                    }
                }
                catch (Exception ex)
                {
                    payload["success"] = false;
                    payload["reason"] = $"Could not create the target folder: {ex.Message}";
                    return (object)payload;
                }

                string reason;
                bool writeThroughHomegrown;
                // The out flag plays the same role as fullSave in dynamo_author: false means the
                // bridge saved through the workspace model and the file lacks the View section.
                var saved = DynamoBridge.SaveWorkspace(model, workspace, target, out writeThroughHomegrown, out reason);
                payload["success"] = saved;
                if (!saved)
                {
                    payload["reason"] = reason;
                    payload["summary"] = "Save failed";
                    return (object)payload;
                }
                payload["savedTo"] = target;
                payload["overwroteExisting"] = !isCurrent && exists;
                if (!writeThroughHomegrown)
                {
                    payload["saveWarning"] = "Saved through the workspace model, so the file has no View section: node positions, custom node names, notes and groups are NOT in it. Reopening will stack every node at the origin.";
                }

                // Re-read rather than assuming Dynamo repointed itself.
                var after = DynamoReflect.Get(model, "CurrentWorkspace");
                // hasUnsavedChanges is read from a fresh CurrentWorkspace after the save, so it
                // shows what Dynamo now reports rather than an assumed false.
                payload["hasUnsavedChanges"] = DynamoReflect.Bool(after, "HasUnsavedChanges");
                payload["summary"] = $"Saved {System.IO.Path.GetFileName(target)}";
                return (object)payload;
            }, 30000);
        }

        // ========================================================================
        // Shared helpers
        // ========================================================================

        private static object NotRunning(DynamoBridge.DynamoStatus status)
        {
            // Shared reply when Dynamo is absent or stopped. It uses status.Reason in both cases
            // and points the caller to dynamo_status with autoStart.
            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["running"] = false,
                ["reason"] = status.Reason,
                ["hint"] = "Call dynamo_status with autoStart=true to start Dynamo first."
            };
        }

        /// <summary>
        /// Builds a set of CreationName values that ignores case. A null catalog, or one with no
        /// names, gives null, which tells add_node validation to skip the library check.
        /// </summary>
        private static HashSet<string> BuildCreationNameSet(List<object> rawCatalog)
        {
            if (rawCatalog == null)
            {
                return null; // unknown - cannot validate, so do not block
            }
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < rawCatalog.Count; i++)
            {
                var name = DynamoReflect.Str(rawCatalog[i], "CreationName");
                if (!string.IsNullOrEmpty(name))
                {
                    set.Add(name);
                }
            }
            return set.Count > 0 ? set : null;
        }

        /// <summary>A node reference is either an alias created earlier in the batch or a real guid.</summary>
        private static void CheckRef(string reference, Dictionary<string, Guid> aliases, object workspace, List<string> problems, string where)
        {
            // Adds a problem for a blank reference, for text that is neither a known alias nor a
            // GUID, and for a GUID with no node in the graph. Aliases are checked first, so an
            // alias that looks like a GUID is taken as the alias.
            if (string.IsNullOrWhiteSpace(reference))
            {
                problems.Add($"{where} is required.");
                return;
            }
            if (aliases.ContainsKey(reference))
            {
                return;
            }
            Guid guid;
            if (!Guid.TryParse(reference, out guid))
            {
                problems.Add($"{where}: '{reference}' is neither an alias defined earlier in this batch nor a node guid.");
                return;
            }
            if (DynamoBridge.FindNode(workspace, guid) == null)
            {
                problems.Add($"{where}: no node with guid {reference} in the open graph.");
            }
        }

        /// <summary>
        /// Pass-2 counterpart of CheckRef: alias first, then GUID parse, with no check that the
        /// node exists. id is Guid.Empty when the reference is blank or unparseable.
        /// </summary>
        private static bool Resolve(string reference, Dictionary<string, Guid> aliases, out Guid id)
        {
            id = Guid.Empty;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return false;
            }
            if (aliases.TryGetValue(reference, out id))
            {
                return true;
            }
            return Guid.TryParse(reference, out id);
        }

        /// <summary>
        /// A value written into a Python node is held to the same settings and deny-list as
        /// set_python and dynamo_python. Returns the refusal text, or null when the write may go ahead.
        /// </summary>
        private static string ScreenPythonNodeWrite(object node, string text)
        {
            // A node counts as Python when its runtime type's full name contains "Python", as the
            // bridge reads it, so every Python-executing node type is screened.
            if (node == null || node.GetType().FullName.IndexOf("Python", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }
            // A Python node is first held to the code-execution setting. When the config is null,
            // that check is skipped and only the validator applies.
            var dynCfg = ConnectorHost.Config;
            if (dynCfg != null && !dynCfg.ExecuteCodeEnabled)
            {
                return "writing Python is disabled in VELMETIX CAD Pilot settings.";
            }
            // A null value is validated as empty text, and the refusal text includes the matched
            // pattern.
            var verdict = PythonSecurityValidator.Validate(text ?? string.Empty);
            if (!verdict.IsAllowed)
            {
                return $"Python rejected - {verdict.RejectionReason} (matched '{verdict.MatchedPattern}')";
            }
            return null;
        }

        /// <summary>
        /// Per-write failure entry for dynamo_run. It keeps the caller's nodeId text as given, even
        /// when that text was not a valid GUID.
        /// </summary>
        private static Dictionary<string, object> Fail(string nodeId, string reason)
        {
            return new Dictionary<string, object> { ["nodeId"] = nodeId, ["reason"] = reason };
        }

        private static string Lower(string s)
        {
            // Trims and lower-cases with the invariant culture. Null stays null, so callers can
            // substitute their own placeholder.
            return s == null ? null : s.Trim().ToLowerInvariant();
        }

        private static double Dbl(JToken t, double fallback)
        {
            // Missing tokens, and tokens Value<double> cannot convert such as the text 'abc',
            // yield the fallback instead of throwing.
            if (t == null) { return fallback; }
            try { return t.Value<double>(); } catch { return fallback; }
        }

        private static int Int(JToken t, int fallback)
        {
            // Same pattern for integers. Port indexes use it with a fallback of 0.
            if (t == null) { return fallback; }
            try { return t.Value<int>(); } catch { return fallback; }
        }
    }
}
