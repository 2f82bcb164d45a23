using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    /// <summary>
    /// Execute Python inside the open Dynamo graph and read back what it produced.
    ///
    /// Keeping write, run and read inside one call means the node the script was
    /// written into is the same node whose value is read back.
    ///
    /// Behaviour, in order:
    ///   1. Pick the node to write into - the caller's nodeId, else a node this tool made
    ///      earlier ("VELMETIX Pilot Scratch"), else a fresh Python node placed below the
    ///      existing nodes on the canvas.
    ///   2. Force Manual run mode, write the script, set the engine, then fire the run.
    ///   3. Poll the graph in small read-only calls until the run goes idle or the wait
    ///      budget runs out.  The Revit thread is never blocked while waiting.  On
    ///      timeout the result still comes back, with a clear "still running" and
    ///      enough to call this tool/dynamo_graph again.
    ///   4. Read the node's OUT value (and whatever else it exposes) from the graph.
    ///
    /// Prefer dynamo_author for anything meant to persist; this is for exploring,
    /// computing a value, or answering a question where the script is a scratchpad.
    /// </summary>
    internal static class DynamoPythonTool
    {
        /// <summary>Name given to the node this tool creates when nothing else is pointed
        /// at.  Reused across calls so repeated executions update one visible node rather
        /// than scattering new ones over the canvas.</summary>
        private const string ScratchNodeName = "VELMETIX Pilot Scratch";

        /// <summary>The Python node's creation name, named directly the way
        /// dynamo_author names its node types.</summary>
        private const string PythonCreationName = "PythonNodeModels.PythonNode";

        /// <summary>Poll cadence.  The first probes come quickly because most scripts
        /// finish in well under a second, then back off so a genuinely long run is not
        /// hammered with read calls for the whole wait budget.</summary>
        private const int PollStartMs = 300;
        /// <summary>Longest gap between polls.</summary>
        private const int PollMaxMs = 1_000;

        /// <summary>How long after the run is fired an idle reading is not yet trusted
        /// as the end of the run.</summary>
        private const int SettleMs = 600;

        /// <summary>
        /// Write a Python script into a Dynamo graph, run it, and return the value its OUT
        /// output produced - everything in one call.
        ///
        /// The script goes into a reusable node named 'VELMETIX Pilot Scratch' that the tool
        /// keeps for the next call, so repeated executions update one visible node
        /// rather than scattering new ones over the user's canvas.  The node is a normal
        /// Dynamo Python node: they can see it, open it, edit it and keep it.
        /// </summary>
        /// <param name="code">Python source.  Assigning to OUT is the contract - that is
        /// what a Python node evaluates to.  clr / RevitAPI imports work inside it, so it
        /// can reach anything the Revit API exposes.</param>
        /// <param name="engine">Python engine: CPython3 (Dynamo 2.x/3.x) or PythonNet3
        /// (Dynamo 4.x).  Either name is accepted and translated to whatever this
        /// Dynamo has, and the returned engineNote says what was used.  Omit to leave an
        /// existing node's engine alone; a newly created node gets CPython3.</param>
        /// <param name="waitSeconds">How long to wait for the run before returning with
        /// whatever is available.  Revit is NOT blocked while waiting.  Default 60.</param>
        /// <param name="nodeId">Optional - write into this existing Python node instead of
        /// creating or reusing the scratch node.  A GUID from dynamo_graph.  When set,
        /// the existing node's own code is what gets rewritten, so read it first with
        /// dynamo_graph nodeId=... and work from what is actually there.</param>
        /// <param name="inputFrom">Optional - feed the script's IN[0] from this node's
        /// output, so the Python operates on what an existing graph already produces
        /// rather than re-fetching it.  A GUID from dynamo_graph or dynamo_selection.
        /// Any wire already on that input is replaced.</param>
        /// <param name="inputFromPort">Output port of inputFrom to take.  Default 0.</param>
        /// <param name="removeAfter">Delete the scratch node once its value has been read,
        /// leaving the graph exactly as it was.  Ignored when nodeId is given - an
        /// existing node is part of the user's graph and is never removed.  Default false.</param>
        [PilotTool("dynamo_python",
            "Runs Python inside the open Dynamo graph and returns what it produced - write, run and read in one call. Assign your result to OUT, exactly as in a normal Python node: e.g. OUT = len(UnwrapElement(IN[0])). Pass inputFrom (a node guid) to feed IN[0] from that node's output - that is how you run a script against what an existing graph produces instead of re-fetching it. clr / RevitAPI imports work the same way they do in any Dynamo Python node, so this can do anything the Revit API can do. The script goes into a reusable node named 'VELMETIX Pilot Scratch' on the user's canvas - they can see it, edit it and keep it. Pass nodeId to run an EXISTING Python node's code instead (read it first with dynamo_graph nodeId=... so you rewrite what is actually there). Use this for a one-off answer or a quick probe. To build something the user KEEPS, author a real graph with dynamo_author instead - a graph is the deliverable, a scratch node is a calculator. Requires Dynamo to be running (call dynamo_status first). WARNING: this executes code against the live Revit model.",
            ReadOnly = false,
            Category = "Dynamo",
            Summary = "Run Python in the open graph and return its OUT value, in one call.")]
        public static async Task<object> Execute(
            [PilotParam("Python source. Assign the result to OUT.", Required = true)] string code,
            [PilotParam("Python engine: CPython3 (Dynamo 2.x/3.x) or PythonNet3 (Dynamo 4.x). Either name is accepted and translated to whatever this Dynamo has. Omit to leave an existing node's engine alone; a newly created node gets the modern engine.", Required = false)] string engine = null,
            [PilotParam("How long to wait for the run before returning without a value, in seconds. Revit is NOT blocked while waiting. Default: 60.", Required = false)] int waitSeconds = 60,
            [PilotParam("Write into this existing Python node instead of the scratch node. Guid from dynamo_graph. Optional.", Required = false)] string nodeId = null,
            [PilotParam("Feed the script's IN[0] from this node's output. Guid from dynamo_graph or dynamo_selection. Any wire already on that input is replaced. Optional.", Required = false)] string inputFrom = null,
            [PilotParam("Which output port of inputFrom to take. Default: 0.", Required = false)] int inputFromPort = 0,
            [PilotParam("Delete the scratch node once its value has been read, leaving the graph as it was. Ignored when nodeId is given. Default: false.", Required = false)] bool removeAfter = false)
        {
            // ---- 1. Set up on the Revit thread ----
            object prepared = await RevitApiBridge.InvokeAsync(
                app => Prepare(code, engine, nodeId, inputFrom, inputFromPort),
                "dynamo_python:start",
                timeout: null).ConfigureAwait(false);

            // A success payload from Prepare carries keys prefixed "__" for this method only. They
            // are read and removed below, so they never reach the caller.
            var setup = prepared as Dictionary<string, object>;
            if (setup == null) return Fail("dynamo_python could not start and gave no reason.");
            if (!setup.ContainsKey("success") || !Convert.ToBoolean(setup["success"]))
                return setup;     // already a complete error payload

            // This cast holds because Prepare sets "__nodeGuid" on every path that sets success to
            // true.
            Guid nodeGuid = (Guid)setup["__nodeGuid"];
            setup.Remove("__nodeGuid");

            // Holds the original run mode only when Prepare switched the graph from Automatic to
            // Manual. Otherwise it is null and nothing is restored.
            string restoreRunType = setup.ContainsKey("__restoreRunType")
                ? Convert.ToString(setup["__restoreRunType"]) : null;
            setup.Remove("__restoreRunType");

            // The node's message block as it stood before this run, to attribute messages to it.
            string priorMessages = setup.ContainsKey("__priorMessages")
                ? Convert.ToString(setup["__priorMessages"]) : "";
            setup.Remove("__priorMessages");

            // This may be empty, in which case runId is simply left out of the replies.
            string runId = Convert.ToString(setup.ContainsKey("runId") ? setup["runId"] : null);

            // ---- 2. Poll until idle or until the budget runs out ----
            // Each poll is a small read-only call; the wait between them is plain .NET so
            // the Revit thread is never held hostage to Dynamo's idle time.
            if (waitSeconds < 0) waitSeconds = 0;
            DateTime deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            // An idle reading inside this window may only mean Dynamo has not started evaluating
            // yet. It is not taken as the end of the run until SettleMs has passed or a busy
            // reading has been seen.
            DateTime settleUntil = DateTime.UtcNow.AddMilliseconds(SettleMs);

            // True only when an idle reading was accepted before the deadline. Collect uses it to
            // decide whether to restore the run mode, remove the node and mark the result as
            // stale.
            bool landed = false;
            int pollMs = PollStartMs;

            while (DateTime.UtcNow < deadline)
            {
                // The delay comes before the first probe, so a run that was just fired is never
                // checked the same instant. With waitSeconds 0 the loop body never runs and landed
                // stays false.
                await Task.Delay(pollMs).ConfigureAwait(false);
                // The gap grows by 100 ms per poll and is capped at PollMaxMs. The sequence is
                // 300, 400, …, 1000, reaching the cap on the eighth wait and staying there.
                if (pollMs < PollMaxMs) pollMs = Math.Min(PollMaxMs, pollMs + 100);

                if (await PollIsBusyAsync().ConfigureAwait(false))
                {
                    // Dynamo is evaluating: the next idle reading ends the wait.
                    settleUntil = DateTime.MinValue;
                }
                else if (DateTime.UtcNow >= settleUntil)
                {
                    landed = true;
                    break;
                }
            }

            // ---- 3. Read the value on the Revit thread and wrap up ----
            Dictionary<string, object> payload;
            try
            {
                // The scratch node is only removed when no nodeId was given, so a caller's own
                // node is never deleted. The 60 s limit turns a Revit thread held by a long
                // evaluation into the TimeoutException handled below.
                payload = await RevitApiBridge.InvokeAsync(
                    app => Collect(nodeGuid, runId, landed, removeAfter && string.IsNullOrWhiteSpace(nodeId), restoreRunType, priorMessages),
                    "dynamo_python:read",
                    timeout: TimeSpan.FromSeconds(60)).ConfigureAwait(false) as Dictionary<string, object>;
            }
            catch (TimeoutException)
            {
                // Dynamo is still busy and Revit could not take a snapshot this instant.
                // The run itself was started and is still evaluating on its own - a
                // second call (or dynamo_graph for this node) picks the result up.
                var still = new Dictionary<string, object>
                {
                    ["success"] = true,
                    ["stillRunning"] = true,
                    ["nodeId"] = nodeGuid.ToString()
                };
                // On this path the run mode is never restored, because Collect did not run. The
                // warning below tells the caller to set it back by hand.
                if (!string.IsNullOrEmpty(runId)) still["runId"] = runId;
                still["note"] = "The script was written and the run was started, but Dynamo is still busy and the result could not be read yet. Call dynamo_graph with nodeId=" + nodeGuid.ToString() + " in a moment.";
                if (!string.IsNullOrEmpty(restoreRunType))
                    still["runModeWarning"] = "The graph was switched to Manual to run this script and could not be switched back to " + restoreRunType + " - set it yourself once Dynamo settles.";
                still["summary"] = "Started, still running";
                return still;
            }

            // A null here means the Revit call returned something other than a dictionary, for
            // example the plain Fail payload shape.
            if (payload == null)
                return Fail("The script was run but its result could not be read back.");

            // Surface the node's create and engine outcome (computed in Prepare).
            if (setup.ContainsKey("createdNode")) payload["createdNode"] = setup["createdNode"];
            if (setup.ContainsKey("engineNote")) payload["engineNote"] = setup["engineNote"];
            // A run-mode warning from Collect is more recent than the one from Prepare, so it
            // takes precedence.
            if (setup.ContainsKey("runModeWarning") && !payload.ContainsKey("runModeWarning"))
                payload["runModeWarning"] = setup["runModeWarning"];
            return payload;
        }

        /// <summary>
        /// Ask Dynamo whether it is evaluating, on the Revit thread, without taking a
        /// model snapshot.  Used by the poll loop, which would otherwise run a full
        /// graph walk twice a second over a large graph.
        /// </summary>
        private static async Task<bool> PollIsBusyAsync()
        {
            try
            {
                return await RevitApiBridge.InvokeAsync<bool>(
                    app => DynamoBridge.IsEvaluating(),
                    "dynamo_python:poll",
                    timeout: TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // If the Revit thread could not answer in time, the run is assumed to still be
                // going. The loop then keeps waiting instead of reporting a finish it never saw.
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("dynamo_python poll failed: " + ex.Message);
                // Any other failure counts as idle. Once the settle window has passed, the loop
                // ends instead of polling a broken call until the deadline.
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Setup on the Revit thread
        // ---------------------------------------------------------------------

        private static object Prepare(string code, string engine, string nodeId, string inputFrom, int inputFromPort)
        {
            var payload = new Dictionary<string, object>();

            // Whitespace-only code is rejected before Dynamo is touched. Nothing is created, wired
            // or switched.
            if (string.IsNullOrWhiteSpace(code))
                return Fail("code is empty - there is nothing to run.");

            DynamoBridge.DynamoStatus status = DynamoBridge.GetStatus();
            if (!status.Installed || !status.Running)
            {
                payload["success"] = false;
                payload["reason"] = status.Reason;
                payload["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
                return payload;
            }

            object model = status.Model;
            object ws = DynamoReflect.Get(model, "CurrentWorkspace");
            if (ws == null) return Fail("Dynamo has no open workspace.");

            PilotConfiguration cfg = PilotAppHost.Configuration;
            // A missing configuration does not block execution; only an explicit setting of false
            // does.
            if (cfg != null && !cfg.ExecuteCodeEnabled)
                return Fail("Running code is disabled in Pilot AI settings (Security > execute code).");

            // The deny-list check runs before any node is chosen or created. A rejected script
            // therefore leaves the graph untouched.
            PythonSecurityValidator.ValidationResult validation = PythonSecurityValidator.Validate(code);
            if (!validation.IsAllowed)
            {
                payload["success"] = false;
                payload["reason"] = "Python rejected: " + validation.RejectionReason;
                payload["matchedPattern"] = validation.MatchedPattern;
                payload["summary"] = "Rejected by the Python deny-list";
                return payload;
            }

            // ---- Choose the node to write into ----
            Guid target;
            bool createdNode = false;

            if (!string.IsNullOrWhiteSpace(nodeId))
            {
                // A node explicitly named by the caller always wins - even over the
                // scratch node - so an existing Python node's code can be modified
                // and re-run in place without creating another node in the graph.
                if (!Guid.TryParse(nodeId.Trim(), out target))
                    return Fail("nodeId '" + nodeId + "' is not a GUID. Node ids come from dynamo_graph.");
                // The named node only has to exist here. Whether it is a Python node is settled
                // later, by whether the script write succeeds.
                if (DynamoBridge.FindNode(ws, target) == null)
                    return Fail("No node with id " + target.ToString() + " in the open graph.");
            }
            else if (TryFindScratchNode(ws, out target))
            {
                // reuse it
            }
            else
            {
                // The GUID is chosen here and handed to CreateNode, so the node's id is known
                // without reading it back.
                target = Guid.NewGuid();
                double x, y;
                PickFreeSpot(ws, out x, out y);

                string createError;
                if (!DynamoBridge.CreateNode(model, target, PythonCreationName, x, y, out createError))
                {
                    payload["success"] = false;
                    payload["reason"] = "Could not place a Python node: " + createError;
                    payload["hint"] = "Check that 'PythonNodeModels.PythonNode' exists in this Dynamo (dynamo_nodes search='python').";
                    return payload;
                }

                createdNode = true;
                string nameErr;
                // A naming failure is ignored. The node still runs, but the next call will not
                // recognise it as the scratch node and will place another one.
                DynamoBridge.SetNodeValue(model, target, "Name", ScratchNodeName, out nameErr);
            }

            string run = DynamoBridge.GetRunType(ws);
            bool forcedManual = false;
            // Only Automatic is switched. In Automatic, writing the script and wiring IN[0] would
            // each start a run of their own before FireRun.
            if (string.Equals(run, "Automatic", StringComparison.OrdinalIgnoreCase))
            {
                string runErr;
                if (DynamoBridge.TrySetRunType(ws, "Manual", out runErr)) forcedManual = true;
                else payload["runModeWarning"] = "Graph is in Automatic mode and could not be switched to Manual (" + runErr + "); the value read back may be from an earlier run.";
            }

            // This becomes true only after FireRun succeeds. Until then, the finally block puts
            // the run mode back.
            bool armed = false;

            // The node's message block as it stands BEFORE this run.  Dynamo keeps a
            // node's messages until the user dismisses them, so snapshotting it lets the
            // messages read back be judged against THIS run rather than an earlier one.
            string priorMessages = DynamoBridge.ReadNodeMessageSignature(ws, target);

            try
            {
                // ---- Optional: feed IN[0] from another node's output ----
                // Done before the run so the script sees the connected value.  Any incoming
                // wire is severed first - Dynamo allows only one wire per input port.
                if (!string.IsNullOrWhiteSpace(inputFrom))
                {
                    Guid srcId;
                    if (!Guid.TryParse(inputFrom.Trim(), out srcId))
                    {
                        payload["success"] = false;
                        payload["reason"] = "inputFrom '" + inputFrom + "' is not a GUID. Node ids come from dynamo_graph.";
                        return payload;
                    }
                    if (DynamoBridge.FindNode(ws, srcId) == null)
                    {
                        payload["success"] = false;
                        payload["reason"] = "No node with id " + srcId.ToString() + " in the open graph.";
                        return payload;
                    }

                    string disconnectErr;
                    // The disconnect error is ignored because an input with no wire has nothing to
                    // sever. Only the connect result decides success.
                    DynamoBridge.Disconnect(model, ws, null, null, target, 0, out disconnectErr);

                    string connectErr;
                    if (!DynamoBridge.Connect(model, srcId, inputFromPort, target, 0, out connectErr))
                    {
                        payload["success"] = false;
                        payload["reason"] = "Could not wire IN[0] from " + srcId.ToString() + ": " + connectErr;
                        return payload;
                    }
                    // This records which port was wired, e.g. "…guid out[1] -> IN[0]" for
                    // inputFromPort 1.
                    payload["inputWired"] = srcId.ToString() + " out[" + inputFromPort.ToString() + "] -> IN[0]";
                }

                string writeNote, writeError;
                if (!DynamoBridge.SetPythonScript(model, ws, target, code, out writeNote, out writeError))
                {
                    // A failed write is still audited, with its own status, before the error is
                    // returned.
                    PilotAuditLog.RecordExecution(code, "DYNAMO_PYTHON_WRITE_FAILED", TimeSpan.Zero, null);
                    payload["success"] = false;
                    payload["reason"] = "Could not write the script: " + writeError;
                    return payload;
                }

                // The run is audited once the script is in place and before the engine is set or
                // the run is fired.
                PilotAuditLog.RecordExecution(code, "DYNAMO_PYTHON_RUN", TimeSpan.Zero, null);

                // ---- Engine ----
                // An explicit engine is always applied; a node the tool just created gets
                // CPython3; an existing node's engine is otherwise left alone.
                string wantedEngine = !string.IsNullOrWhiteSpace(engine)
                    ? engine
                    : (createdNode ? "CPython3" : (string)null);

                // A Dynamo that predates selectable engines exposes no EngineName.
                object nodeObj = DynamoBridge.FindNode(ws, target);
                // The EngineName property is looked up by reflection on the node instance,
                // including non-public members. Its absence marks a Dynamo without engine
                // selection.
                bool hasEngineSwitch = nodeObj != null
                    && nodeObj.GetType().GetProperty("EngineName",
                           System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null;
                if (!hasEngineSwitch)
                {
                    if (!string.IsNullOrWhiteSpace(engine))
                        payload["engineNote"] = "This Dynamo predates selectable Python engines, so '" + engine + "' was ignored - the node runs on the only engine it has.";
                    // Clearing the wanted engine here skips the resolve and set steps below, even
                    // for a newly created node.
                    wantedEngine = null;
                }

                // Translate the requested name onto whatever this Dynamo offers.
                if (!string.IsNullOrWhiteSpace(wantedEngine))
                {
                    string resolved = DynamoBridge.ResolveEngineName(wantedEngine);
                    // When the requested name has no exact match, the substitute is reported. If
                    // SetPythonEngine then fails, its error replaces this note.
                    if (!string.Equals(resolved, wantedEngine, StringComparison.OrdinalIgnoreCase))
                        payload["engineNote"] = "'" + wantedEngine + "' does not exist on this Dynamo; used '" + resolved + "'.";

                    string engineErr;
                    if (!DynamoBridge.SetPythonEngine(model, ws, target, resolved, out engineErr))
                        payload["engineNote"] = engineErr;
                }

                // Brought to front before the evaluation starts.
                DynamoBridge.EnsureWorkspaceVisible();

                // ---- Arm and fire ----
                DynamoRunTracker.Arm(model);

                string forceError;
                if (!DynamoBridge.FireRun(model, out forceError))
                {
                    payload["success"] = false;
                    payload["reason"] = "Could not start the run: " + forceError;
                    return payload;
                }
                armed = true;

                // The run record is opened only after a successful fire, so a failed start leaves
                // no run behind. The node count is capped at 100000 by Items.
                var runRec = DynamoRunTracker.BeginRun(DynamoReflect.Str(ws, "Name"),
                    DynamoReflect.Items(DynamoReflect.Get(ws, "Nodes"), 100000).Count);

                payload["success"] = true;
                payload["runId"] = runRec.RunId;
                payload["__nodeGuid"] = target;
                payload["__priorMessages"] = priorMessages;
                // The graph's run mode as it stood before this tool touched it - restored
                // by Collect once the run has landed.  Null when the mode was never touched.
                payload["__restoreRunType"] = forcedManual ? run : (string)null;
                if (createdNode) payload["createdNode"] = "Added a Python node named '" + ScratchNodeName + "' to the graph.";
                return payload;
            }
            finally
            {
                // Put the run mode back if anything above failed, so a bad write or a
                // failed kickoff never leaves the user's graph stuck in Manual.  Once the
                // run has fired nothing is restored here - Collect restores the mode only
                // after the run has landed, because switching Dynamo back to Automatic
                // re-evaluates the graph.
                if (forcedManual && !armed)
                {
                    string restoreError;
                    // The restore error is dropped because the reply already carries the reason
                    // for the earlier failure.
                    DynamoBridge.TrySetRunType(ws, run, out restoreError);
                }
            }
        }

        /// <summary>
        /// Read the result once the run has been idle, or once the wait budget ran out and
        /// a partial result is the best that can be had.
        /// </summary>
        private static object Collect(Guid nodeGuid, string runId, bool landed, bool removeNode, string restoreRunType, string priorMessages)
        {
            var payload = new Dictionary<string, object>();

            DynamoBridge.DynamoStatus status = DynamoBridge.GetStatus();
            // Dynamo may have closed during the wait. In that case nothing is read, restored or
            // removed.
            if (!status.Installed || !status.Running)
                return Fail("Dynamo stopped running while the script was in flight.");

            // The graph goes back to the user's run mode only once the run has landed:
            // switching Automatic back on mid-run would kick a second run in.
            if (landed && !string.IsNullOrEmpty(restoreRunType))
            {
                string restoreErr;
                // The workspace is fetched again instead of reused from Prepare, so the current
                // one is the one switched back.
                if (!DynamoBridge.TrySetRunType(DynamoReflect.Get(status.Model, "CurrentWorkspace"),
                                               restoreRunType, out restoreErr))
                    payload["runModeWarning"] = "Could not put the graph back into " + restoreRunType + " mode (" + restoreErr + "); it is still on Manual.";
            }
            else if (!landed && !string.IsNullOrEmpty(restoreRunType))
            {
                payload["runModeWarning"] =
                    "The graph was switched to Manual to run this script and is still evaluating, so it has been left there " +
                    "rather than restarted by switching back. Set it to " + restoreRunType + " yourself when it settles.";
            }

            // One node, outputs included.
            Dictionary<string, object> graph = DynamoBridge.ReadGraph(
                status.Model,
                1,
                true,
                nodeGuid.ToString());

            // A missing graph or a missing "node" entry leaves nodeInfo null. The reply then
            // reports success with only the node id and run id.
            var nodeInfo = graph != null && graph.ContainsKey("node")
                ? graph["node"] as Dictionary<string, object> : null;

            payload["success"] = true;
            payload["nodeId"] = nodeGuid.ToString();
            if (!string.IsNullOrEmpty(runId)) payload["runId"] = runId;

            if (nodeInfo != null)
            {
                // "output" is the first OUT value. "outputs" carries every output the node
                // exposes.
                if (nodeInfo.ContainsKey("value")) payload["output"] = nodeInfo["value"];
                if (nodeInfo.ContainsKey("values")) payload["outputs"] = nodeInfo["values"];
                if (nodeInfo.ContainsKey("state")) payload["state"] = nodeInfo["state"];
                if (nodeInfo.ContainsKey("pythonEngine")) payload["engine"] = nodeInfo["pythonEngine"];

                // ---- Attribute the messages to THIS run ----
                // The node's message block was snapshotted before the run, so what the
                // graph holds now can be judged against that snapshot.
                string runSignature = DynamoBridge.ReadNodeMessageSignature(
                    DynamoReflect.Get(status.Model, "CurrentWorkspace"), nodeGuid);
                // An empty signature is never treated as left over, so its messages are reported
                // as belonging to this run. Only an exact, ordinal match with the pre-run snapshot
                // marks them as earlier ones.
                bool messagesPredateRun = !string.IsNullOrEmpty(runSignature)
                    && string.Equals(runSignature, priorMessages, StringComparison.Ordinal);

                if (nodeInfo.ContainsKey("messages"))
                {
                    if (messagesPredateRun)
                    {
                        // Unchanged across the run: these are left over from an earlier
                        // evaluation and say nothing about this run.
                        payload["previousMessages"] = nodeInfo["messages"];
                        payload["previousMessagesNote"] = "Left over from an earlier run of this node - Dynamo keeps a warning until the user dismisses it, and it cannot be cleared from here. NOT caused by this run.";
                    }
                    else
                    {
                        payload["messages"] = nodeInfo["messages"];
                        // What the run added, when the prior snapshot is a prefix of what
                        // is there now.
                        if (!string.IsNullOrEmpty(priorMessages)
                            && runSignature.StartsWith(priorMessages, StringComparison.Ordinal))
                        {
                            // For example, a prior snapshot "W1" and a current "W1 W2" give a
                            // newMessage of "W2". When the two are equal, this branch is not
                            // reached.
                            string added = runSignature.Substring(priorMessages.Length).Trim();
                            if (added.Length > 0) payload["newMessage"] = added;
                        }
                    }
                }

                // An Error state is a failure.  Dynamo reports a Python exception as a
                // Warning, so a Warning with messages from this run counts as a failure
                // only when no value came out with it.
                bool failed =
                    string.Equals(Convert.ToString(nodeInfo.ContainsKey("state") ? nodeInfo["state"] : null),
                                  "Error", StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(Convert.ToString(nodeInfo.ContainsKey("state") ? nodeInfo["state"] : null),
                                  "Warning", StringComparison.OrdinalIgnoreCase) &&
                     payload.ContainsKey("messages") &&
                     (!payload.ContainsKey("output") || payload["output"] == null ||
                      string.Equals(Convert.ToString(payload["output"]), "null", StringComparison.OrdinalIgnoreCase)));

                // This failure test reads "output" from the payload, so it depends on the copies
                // made above. A Warning with a non-null value still counts as success.
                if (failed)
                {
                    payload["success"] = false;
                    payload["reason"] = "The script did not produce a value - see messages for what Dynamo reported (a Python exception appears here as a Warning, with the traceback).";
                }
            }

            // When the run has not landed, any value read above may come from the previous
            // evaluation. The flag makes BuildSummary report "Still running" whatever else is set.
            if (!landed)
            {
                payload["stillRunning"] = true;
                payload["note"] = "The run had not finished within the wait budget, so any value above is from an earlier evaluation. Call dynamo_graph with nodeId=" + nodeGuid.ToString() + " in a moment.";
            }

            // The node is removed only after a landed run. Deleting it mid-evaluation would
            // discard the result the caller may still fetch with dynamo_graph.
            if (removeNode && landed)
            {
                string removeError;
                if (DynamoBridge.DeleteNode(status.Model, nodeGuid, out removeError))
                    payload["nodeRemoved"] = true;
                else
                    payload["nodeRemoveError"] = removeError;
            }

            payload["summary"] = BuildSummary(payload);
            return payload;
        }

        // ---------------------------------------------------------------------
        // Placement & identity
        // ---------------------------------------------------------------------

        /// <summary>Put a new node below the existing ones rather than on top of one.
        /// Scans the whole graph for the leftmost and lowest points reached and places
        /// the node just beneath them; empty graphs get (80, 80).</summary>
        private static void PickFreeSpot(object workspace, out double x, out double y)
        {
            x = 80;
            y = 80;
            System.Collections.Generic.List<object> all = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            // If the graph is empty, the default of (80, 80) stands.
            if (all.Count == 0) return;

            // For example, nodes at (100, 50) and (300, 400) give minX 100 and maxY 400, so the
            // new node lands at (100, 620).
            double minX = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < all.Count; i++)
            {
                object nx = DynamoReflect.Get(all[i], "X");
                object ny = DynamoReflect.Get(all[i], "Y");
                try
                {
                    // A coordinate that cannot be converted is skipped by the empty catch below
                    // rather than failing placement. The pair is still split: x may update while y
                    // does not.
                    if (nx != null) minX = Math.Min(minX, Convert.ToDouble(nx));
                    if (ny != null) maxY = Math.Max(maxY, Convert.ToDouble(ny));
                }
                catch { }
            }

            // The sentinels survive only when no node had a readable coordinate, and then the
            // default stands for that axis.
            if (minX != double.MaxValue) x = minX;
            if (maxY != double.MinValue) y = maxY + 220;
        }

        private static bool TryFindScratchNode(object workspace, out Guid id)
        {
            id = Guid.Empty;
            System.Collections.Generic.List<object> nodes = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            for (int i = 0; i < nodes.Count; i++)
            {
                // Only Python nodes expose an engine name; the scratch node is
                // recognised by its name.
                if (string.IsNullOrEmpty(DynamoReflect.Str(nodes[i], "EngineName"))) continue;
                // Names are compared case-insensitively, so a user renaming the node with
                // different letter case keeps it reusable. The first match is taken.
                if (!string.Equals(DynamoReflect.Str(nodes[i], "Name"), ScratchNodeName, StringComparison.OrdinalIgnoreCase)) continue;

                object g = DynamoReflect.Get(nodes[i], "GUID");
                // A node whose GUID does not read back as a Guid is skipped, and the scan goes on
                // to the next one.
                if (g is Guid) { id = (Guid)g; return true; }
            }

            return false;
        }

        private static string BuildSummary(Dictionary<string, object> payload)
        {
            // This check comes first, so an unfinished run is never summarised as a failure or as
            // an earlier value.
            if (payload.ContainsKey("stillRunning")) return "Still running";
            if (payload.ContainsKey("reason"))
            {
                // On a failure the node's message is the most useful thing to say, and
                // the message that appeared during this run comes first.
                if (payload.ContainsKey("newMessage"))
                {
                    // Line breaks are flattened so the summary stays on one line. It is cut at 90
                    // characters plus "…".
                    string fresh = Convert.ToString(payload["newMessage"]).Replace('\r', ' ').Replace('\n', ' ').Trim();
                    if (fresh.Length > 0)
                        return fresh.Length > 90 ? fresh.Substring(0, 90) + "…" : fresh;
                }

                // Only the first non-blank message is used. When there is none, the generic line
                // below is returned.
                if (payload.ContainsKey("messages") && payload["messages"] is System.Collections.IEnumerable msgs)
                foreach (object m in msgs)
                {
                    string text = Convert.ToString(m);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                    return text.Length > 90 ? text.Substring(0, 90) + "…" : text;
                }
                return "Script produced no value";
            }

            object value = payload.ContainsKey("output") ? payload["output"] : null;
            string text2 = value == null ? "" : Convert.ToString(value);
            if (string.IsNullOrEmpty(text2)) return "Ran, no output";
            // A value is cut at 80 characters plus "…". An empty string is reported the same way
            // as no value.
            return text2.Length <= 80 ? text2 : text2.Substring(0, 80) + "…";
        }

        private static Dictionary<string, object> Fail(string reason)
        {
            // The reason doubles as the summary, so a failure reads the same in both fields.
            return new Dictionary<string, object>
            {
                ["success"] = false,
                ["reason"] = reason,
                ["summary"] = reason
            };
        }
    }
}
