/*
 * Builds or edits the Dynamo graph open in Revit from a JSON batch of operations. All of the work
 * runs inside a delegate passed to RevitApiBridge.InvokeAsync. The batch is read twice. The first
 * pass only reads the workspace and collects every problem. The second pass applies the ops, and
 * it runs only when the first pass found none. Aliases get their GUIDs during validation, so later
 * ops can refer to nodes that do not exist yet, and the apply pass creates the nodes with those
 * same ids. While the ops apply, a graph in Automatic mode is switched to Manual and then restored
 * in a finally block. Afterwards the tool reports counts and failures, can run the graph, and can
 * save it to a .dyn file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json.Linq;

namespace PelveRio.AIConnector.Tools.Dynamo
{
    /// <summary>
    /// Creates and edits nodes in the Dynamo graph that is open in the session.
    ///
    /// Operations are batched, and the whole batch is checked before anything is
    /// changed - an invalid op never leaves a half-built graph behind.
    /// </summary>
    internal static class DynamoAuthorTool
    {
        /// <summary>
        /// The op shapes in this description are the same ten kinds that both loops below handle.
        /// Any other "op" value is rejected during validation.
        /// </summary>
        [PilotTool(
            "dynamo_author",
            "Builds or edits the open Dynamo graph from a batch of operations, then optionally runs and saves it. " +
            "operations is a JSON array; supported ops:\n" +
            "  {\"op\":\"add_node\",\"creationName\":\"DSRevitNodesUI.Categories\",\"alias\":\"cats\",\"x\":100,\"y\":100}\n" +
            "  {\"op\":\"add_node\",\"creationName\":\"...\",\"alias\":\"els\",\"connectFrom\":\"cats\",\"fromPort\":0,\"toPort\":0,\"x\":400,\"y\":100}\n" +
            "  {\"op\":\"connect\",\"from\":\"cats\",\"fromPort\":0,\"to\":\"els\",\"toPort\":0}\n" +
            "  {\"op\":\"disconnect\",\"to\":\"els\",\"toPort\":0}   (removes whatever wire feeds that input; add \"from\"/\"fromPort\" to narrow it)\n" +
            "  {\"op\":\"move\",\"node\":\"els\",\"x\":400,\"y\":260}\n" +
            "  {\"op\":\"freeze\",\"node\":\"els\",\"frozen\":true}   (Dynamo's own do-not-evaluate switch - use it to build a graph whose WRITE nodes stay inert until the user says go; frozen:false thaws)\n" +
            "  {\"op\":\"group\",\"nodes\":[\"cats\",\"els\"],\"text\":\"Inputs\"}   (a real Dynamo group, sized around what it holds - only group nodes that SIT TOGETHER, or the box swallows whatever lies between them)\n" +
            "  {\"op\":\"ungroup\",\"group\":\"<group id from dynamo_graph>\"}   (removes the group, keeps the nodes)\n" +
            "  {\"op\":\"set_value\",\"node\":\"cb1\",\"property\":\"Code\",\"value\":\"a = 1..10;\"}\n" +
            "  {\"op\":\"set_python\",\"node\":\"py1\",\"code\":\"OUT = 1 + 1\",\"engine\":\"CPython3\"}\n" +
            "    (engine is optional and version-dependent: CPython3 on Dynamo 2.x/3.x, PythonNet3 on Dynamo 4.x / Revit 2027. Ask for either - it is translated to whatever this Dynamo actually has.)\n" +
            "  {\"op\":\"delete\",\"node\":\"<alias or guid>\"}\n" +
            "'alias' names a node you create so later ops can refer to it; anywhere a node is referenced you may use an alias from this batch or a real node guid from dynamo_graph. " +
            "creationName MUST come from dynamo_nodes - it is not the name shown in Dynamo's UI ('All Elements of Category' is created as 'DSRevitNodesUI.ElementsOfCategory'). " +
            "For a Code Block use creationName 'Code Block' and then set_value with property 'Code'. " +
            "The whole batch is validated before anything is applied, applies as ONE undo step, and the graph's run mode is protected while it applies. " +
            "Requires Dynamo to be running (call dynamo_status first).",
            ReadOnly = false,
            Category = "Dynamo",
            Summary = "Build/edit the open Dynamo graph from a batch of operations; optionally run and save it.")]
        public static Task<object> Execute(
            [PilotParam("JSON array of operations. See the tool description for the op shapes.", Required = true)] string operations,
            [PilotParam("Run the graph once after the batch is applied. Default: false.", Required = false)] bool run = false,
            [PilotParam("Full path to save the graph to as a .dyn file after the batch, e.g. C:\\\\Graphs\\\\MyGraph.dyn. Optional.",
                Required = false)] string savePath = null)
        {
            // The dictionary this delegate returns is the tool's result. Each early return below
            // sets success=false and gives a reason.
            return RevitApiBridge.InvokeAsync<object>(_ =>
            {
                var result = new Dictionary<string, object>();

                // Dynamo must be both installed and running. The status also carries the model
                // object that every later bridge and reflection call is given.
                var status = DynamoBridge.GetStatus();
                if (!status.Installed || !status.Running)
                {
                    result["success"] = false;
                    result["reason"] = status.Reason;
                    result["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
                    return result;
                }

                object model = status.Model;
                // The workspace is read by reflection from the model. Validation uses it to check
                // that guid references name nodes in the open graph.
                object ws = DynamoReflect.Get(model, "CurrentWorkspace");
                if (ws == null)
                {
                    result["success"] = false;
                    result["reason"] = "Dynamo has no open workspace.";
                    return result;
                }

                // ---- 1. Parse + validate, touching nothing yet ----
                JArray ops;
                // Text that is not a JSON array, for example a single object, fails here, and the
                // parser's message is passed back.
                try
                {
                    ops = JArray.Parse(operations);
                }
                catch (Exception ex)
                {
                    result["success"] = false;
                    result["reason"] = "operations is not a valid JSON array: " + ex.Message;
                    return result;
                }
                // An empty array is rejected, so a successful result always reports at least one
                // applied op.
                if (ops.Count == 0)
                {
                    result["success"] = false;
                    result["reason"] = "operations is empty.";
                    return result;
                }

                // Alias lookup ignores case, so "Cats" and "cats" are one alias, and defining both
                // is a duplicate. Each alias maps to a Guid created during validation, and that
                // Guid becomes the node id at apply time.
                var aliases = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                var problems = new List<string>();

                // Validate against the node library when it is reachable; if it is not,
                // an unknown name is rejected at apply time instead.
                var rawCatalog = DynamoCatalog.GetRawEntries(model, out string catalogWhy);
                // libraryNames is null when the catalog could not be read or held no creation
                // names. In that case add_node only checks that a creationName is present.
                HashSet<string> libraryNames = BuildCreationNameSet(rawCatalog);

                // Validation does not stop at the first bad op. Every problem is collected, so the
                // caller sees all of them in one reply.
                for (int i = 0; i < ops.Count; i++)
                {
                    JToken op = ops[i];
                    // Lower trims and lowercases, so " Add_Node " matches "add_node". A missing
                    // "op" gives null, which falls through to the unknown-op branch. The label
                    // reads like "op[3] 'connect'".
                    string kind = Lower((string)op["op"]);
                    string where = "op[" + i.ToString() + "] '" + (kind ?? "?") + "'";

                    if (kind == "add_node")
                    {
                        string creationName = (string)op["creationName"];
                        if (string.IsNullOrWhiteSpace(creationName))
                        {
                            problems.Add(where + ": creationName is required.");
                        }
                        else if (libraryNames != null && !libraryNames.Contains(creationName))
                        {
                            problems.Add(where + ": no node with creationName '" + creationName +
                                "' exists in this Dynamo's library. Look it up with dynamo_nodes " +
                                "(the UI name is not the creationName).");
                        }

                        string alias = (string)op["alias"];
                        if (!string.IsNullOrWhiteSpace(alias))
                        {
                            // When an alias repeats, the first mapping stays and the repeat is
                            // reported as a problem.
                            if (aliases.ContainsKey(alias))
                            {
                                problems.Add(where + ": alias '" + alias + "' is already used.");
                            }
                            else
                            {
                                // Aliases are recorded in op order, so an op can refer only to an
                                // alias made by an earlier add_node. A reference to a later alias
                                // fails CheckRef because it is not yet in the dictionary.
                                aliases[alias] = Guid.NewGuid();
                            }
                        }

                        string connectFrom = (string)op["connectFrom"];
                        if (!string.IsNullOrWhiteSpace(connectFrom))
                        {
                            // connectFrom is optional. When it is given, it must resolve like any
                            // other node reference.
                            CheckRef(connectFrom, aliases, ws, problems, where + " connectFrom");
                        }
                    }
                    else if (kind == "connect")
                    {
                        CheckRef((string)op["from"], aliases, ws, problems, where + " from");
                        CheckRef((string)op["to"], aliases, ws, problems, where + " to");
                    }
                    else if (kind == "set_value")
                    {
                        CheckRef((string)op["node"], aliases, ws, problems, where + " node");
                        // Only the presence of "value" is checked. The property name is optional
                        // and defaults to "Value" at apply time.
                        if (op["value"] == null)
                        {
                            problems.Add(where + ": value is required.");
                        }
                    }
                    else if (kind == "set_python")
                    {
                        CheckRef((string)op["node"], aliases, ws, problems, where + " node");
                        string code = (string)op["code"];
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            problems.Add(where + ": code is required.");
                        }
                        else
                        {
                            // Python written into the graph needs the same switch and must pass
                            // the same validator as any other Python the assistant runs.
                            var configuration = PilotAppHost.Configuration;
                            // When no configuration is available this switch is not checked, but
                            // the validator below still runs.
                            if (configuration != null && !configuration.ExecuteCodeEnabled)
                            {
                                problems.Add(where + ": writing Python is disabled in Pilot AI settings (Security > execute code).");
                            }
                            // The validator runs even when execution is disabled, so one op can
                            // list both problems.
                            PythonSecurityValidator.ValidationResult check =
                                PythonSecurityValidator.Validate(code);
                            if (!check.IsAllowed)
                            {
                                problems.Add(where + ": Python rejected - " + check.RejectionReason +
                                    " (matched '" + check.MatchedPattern + "')");
                            }
                        }
                    }
                    else if (kind == "disconnect")
                    {
                        CheckRef((string)op["to"], aliases, ws, problems, where + " to");
                        // disconnect removes the wires into one input port, so the consuming node
                        // and its port are required. "from" only narrows which wire is removed.
                        if (op["toPort"] == null)
                        {
                            problems.Add(where + ": toPort is required.");
                        }
                        string disconnectFrom = (string)op["from"];
                        if (!string.IsNullOrWhiteSpace(disconnectFrom))
                        {
                            CheckRef(disconnectFrom, aliases, ws, problems, where + " from");
                        }
                    }
                    else if (kind == "move")
                    {
                        CheckRef((string)op["node"], aliases, ws, problems, where + " node");
                        // move needs both coordinates. add_node does not, because it falls back to
                        // staggered positions.
                        if (op["x"] == null || op["y"] == null)
                        {
                            problems.Add(where + ": x and y are both required.");
                        }
                    }
                    else if (kind == "freeze")
                    {
                        CheckRef((string)op["node"], aliases, ws, problems, where + " node");
                    }
                    else if (kind == "group")
                    {
                        // The "as JArray" cast turns a non-array "nodes" value into null, so it is
                        // reported the same way as a missing one.
                        var members = op["nodes"] as JArray;
                        if (members == null || members.Count == 0)
                        {
                            problems.Add(where + ": nodes is required - an array of aliases or guids to enclose.");
                        }
                        else if (members.Count < 2)
                        {
                            // Fewer than 2 members is rejected up front, because the branch
                            // message says Dynamo declines to build such a group.
                            problems.Add(where + ": a group needs at least 2 nodes - Dynamo silently declines to make one from a single node.");
                        }
                        else
                        {
                            for (int m = 0; m < members.Count; m++)
                            {
                                CheckRef((string)members[m], aliases, ws, problems, where + " nodes[" + m.ToString() + "]");
                            }
                        }
                        // text is checked even when "nodes" was invalid, so both problems can
                        // appear together.
                        if (string.IsNullOrWhiteSpace((string)op["text"]))
                        {
                            problems.Add(where + ": text is required - a group nobody named is a coloured box.");
                        }
                    }
                    else if (kind == "ungroup")
                    {
                        // Only presence is checked here. Whether the value is a GUID is tested at
                        // apply time, and whether the group exists is never checked up front.
                        if (string.IsNullOrWhiteSpace((string)op["group"]))
                        {
                            problems.Add(where + ": group is required - the group id from dynamo_graph.");
                        }
                    }
                    else if (kind == "delete")
                    {
                        CheckRef((string)op["node"], aliases, ws, problems, where + " node");
                    }
                    else
                    {
                        // Any op kind outside the ten handled here is reported as a problem, so
                        // the whole batch is rejected.
                        problems.Add(where + ": unknown op. Supported: add_node, connect, disconnect, move, freeze, group, ungroup, set_value, set_python, delete.");
                    }
                }

                // A single problem rejects the whole batch before any change is made. catalogNote
                // explains why the library check was skipped when the catalog could not be read.
                if (problems.Count > 0)
                {
                    result["success"] = false;
                    result["reason"] = "The batch was rejected before anything was changed - the graph is untouched.";
                    result["problems"] = problems;
                    if (rawCatalog == null && !string.IsNullOrEmpty(catalogWhy))
                    {
                        result["catalogNote"] = catalogWhy;
                    }
                    return result;
                }

                // ---- 2. Make sure this batch cannot evaluate anything by itself ----
                // A graph left in Automatic mode re-runs on every connection or value
                // change, so it is switched to Manual while the batch applies; the
                // previous mode is restored afterwards.
                string originalRunType = DynamoBridge.GetRunType(ws);
                bool switchedRunMode = false;
                if (string.Equals(originalRunType, "Automatic", StringComparison.OrdinalIgnoreCase))
                {
                    if (DynamoBridge.TrySetRunType(ws, "Manual", out string runWhy))
                    {
                        switchedRunMode = true;
                    }
                    else
                    {
                        result["runModeWarning"] = "Graph is in Automatic mode and could not be switched to Manual (" + runWhy + "). Every operation below triggers its own evaluation.";
                    }
                }

                // ---- 2b. Make the canvas show the work before anything moves ----
                DynamoBridge.EnsureWorkspaceVisible();

                // ---- 3. Apply ----
                var created = new Dictionary<string, string>();
                // created maps alias to guid text. It holds only nodes that were created
                // successfully and had an alias.
                var dropDownSelections = new List<string>();
                var pythonWritten = new List<string>();
                var pythonEngineNotes = new List<string>();
                var failures = new List<Dictionary<string, object>>();
                int applied = 0;
                // The try/finally makes sure the run mode is restored even if an op throws partway
                // through the loop.
                try
                {
                    // Each op sets ok or err. A failed op is recorded with its index, and the loop
                    // moves on, so later ops still apply.
                    for (int i = 0; i < ops.Count; i++)
                {
                    JToken op = ops[i];
                    string kind = Lower((string)op["op"]);
                    string err = null;
                    bool ok = false;

                    if (kind == "add_node")
                    {
                        string creationName = (string)op["creationName"];
                        string alias = (string)op["alias"];
                        // A node with an alias reuses the Guid minted during validation. A node
                        // without one gets a fresh id.
                        Guid id = !string.IsNullOrWhiteSpace(alias) ? aliases[alias] : Guid.NewGuid();
                        // Missing or non-numeric coordinates fall back to a stagger based on the
                        // op index. For example, op 2 lands at x=100+2*60=220 and y=100+2*40=180.
                        double x = Dbl(op["x"], 100 + i * 60);
                        double y = Dbl(op["y"], 100 + i * 40);

                        string connectFrom = (string)op["connectFrom"];
                        if (!string.IsNullOrWhiteSpace(connectFrom))
                        {
                            // Resolve does not check that the node exists. Existence was already
                            // checked by CheckRef during validation.
                            if (Resolve(connectFrom, aliases, out Guid src))
                            {
                                // fromPort and toPort default to 0 when absent or not integers.
                                ok = DynamoBridge.CreateAndConnectNode(model, id, src,
                                    creationName, Int(op["fromPort"], 0), Int(op["toPort"], 0),
                                    x, y, true, out err);
                            }
                            else
                            {
                                err = "connectFrom '" + connectFrom + "' could not be resolved.";
                            }
                        }
                        else
                        {
                            ok = DynamoBridge.CreateNode(model, id, creationName, x, y, out err);
                        }

                        if (ok && !string.IsNullOrWhiteSpace(alias))
                        {
                            created[alias] = id.ToString();
                        }
                    }
                    else if (kind == "connect")
                    {
                        // Both ends must resolve. Otherwise the op fails with a generic reference
                        // error.
                        if (Resolve((string)op["from"], aliases, out Guid src)
                            && Resolve((string)op["to"], aliases, out Guid dst))
                        {
                            ok = DynamoBridge.Connect(model, src, Int(op["fromPort"], 0),
                                dst, Int(op["toPort"], 0), out err);
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "set_value")
                    {
                        if (Resolve((string)op["node"], aliases, out Guid target))
                        {
                            string property = (string)op["property"];
                            // A missing or empty "property" means the node's "Value".
                            if (string.IsNullOrEmpty(property)) property = "Value";
                            // The value is passed on as a string, whatever its JSON type.
                            string value = Convert.ToString(op["value"]);

                            // A DropDown's Value is an index into the items it has at that
                            // moment, so a dropdown is set through SetDropDown, which reports
                            // the item it actually landed on.
                            object node = DynamoBridge.FindNode(ws, target);
                            if (string.Equals(property, "Value", StringComparison.OrdinalIgnoreCase)
                                && DynamoBridge.IsDropDown(node))
                            {
                                ok = DynamoBridge.SetDropDown(model, ws, target, value,
                                    out string landed, out err);
                                // The item the dropdown actually landed on is reported, because it
                                // can differ from the value that was asked for.
                                if (ok && !string.IsNullOrEmpty(landed))
                                    dropDownSelections.Add(target.ToString() + " -> " + landed);
                            }
                            else
                            {
                                ok = DynamoBridge.SetNodeValue(model, target, property, value, out err);
                            }
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "set_python")
                    {
                        if (Resolve((string)op["node"], aliases, out Guid target))
                        {
                            string code = (string)op["code"];
                            // set_python writes a script into the graph, which is saved and
                            // run later, so every write is audited.
                            bool wrote = DynamoBridge.SetPythonScript(model, ws, target, code,
                                out string python, out err);
                            // The audit entry is written whether or not the write succeeded. It
                            // carries the code, a status tag and a zero duration.
                            PilotAuditLog.RecordExecution(code,
                                wrote ? "DYNAMO_PYTHON_WRITE" : "DYNAMO_PYTHON_WRITE_FAILED",
                                TimeSpan.Zero, null);
                            if (wrote)
                            {
                                ok = true;
                                string engine = (string)op["engine"];
                                if (!string.IsNullOrWhiteSpace(engine))
                                {
                                    // ResolveEngineName maps the requested engine to a name this
                                    // Dynamo has, for example CPython3 to PythonNet3. Any mismatch
                                    // is noted.
                                    string resolved = DynamoBridge.ResolveEngineName(engine);
                                    if (!string.Equals(resolved, engine, StringComparison.OrdinalIgnoreCase))
                                        pythonEngineNotes.Add(target.ToString() + ": '" + engine +
                                            "' does not exist on this Dynamo; used '" + resolved + "' instead.");
                                    // If setting the engine fails, only a warning is added. The op
                                    // still counts as applied because the script was written.
                                    if (!DynamoBridge.SetPythonEngine(model, ws, target, resolved, out string engineWhy))
                                        pythonEngineNotes.Add(target.ToString() + ": " + engineWhy);
                                }
                                // The engine is read back after any change, so the report shows
                                // the engine the node actually ended up with.
                                string actualEngine = DynamoBridge.GetPythonEngine(ws, target);
                                pythonWritten.Add(target.ToString() + " (" + python +
                                    (string.IsNullOrEmpty(actualEngine) ? "" : ", " + actualEngine) + ")");
                            }
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "disconnect")
                    {
                        if (Resolve((string)op["to"], aliases, out Guid consumer))
                        {
                            // When "from" is missing or does not resolve, producer is null.
                            // fromPort is passed only when it is present. Null values leave that
                            // side unconstrained, so any matching wire into the port is removed.
                            Guid? producer = Resolve((string)op["from"], aliases, out Guid src) ? (Guid?)src : null;
                            int removed = DynamoBridge.Disconnect(model, ws,
                                producer,
                                op["fromPort"] != null ? (int?)Int(op["fromPort"], 0) : null,
                                consumer,
                                Int(op["toPort"], 0), out err);
                            // The op succeeds only if at least one wire was removed. Zero removals
                            // with no error from the bridge gets a clear message instead.
                            ok = removed > 0;
                            if (removed == 0 && string.IsNullOrEmpty(err))
                            {
                                err = "No wire found into that input port.";
                            }
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "move")
                    {
                        if (Resolve((string)op["node"], aliases, out Guid target))
                        {
                            // x and y were required during validation. The 0 fallback applies only
                            // when a value is not numeric.
                            ok = DynamoBridge.MoveNode(model, target,
                                Dbl(op["x"], 0), Dbl(op["y"], 0), out err);
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "freeze")
                    {
                        if (Resolve((string)op["node"], aliases, out Guid target))
                        {
                            // "frozen" defaults to true: the common intent is to stop a
                            // node firing while something else is worked on, and thawing
                            // is the explicit act.
                            bool frozen = op["frozen"] == null
                                || op["frozen"].Type == JTokenType.Null
                                || op["frozen"].Value<bool>();
                            ok = DynamoBridge.SetFrozen(model, target, frozen, out err);
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }
                    else if (kind == "group")
                    {
                        var arr = op["nodes"] as JArray;
                        var ids = new List<Guid>();
                        for (int m = 0; arr != null && m < arr.Count; m++)
                        {
                            // References that do not resolve are skipped without a message, and
                            // the group is built from whichever members did resolve.
                            if (Resolve((string)arr[m], aliases, out Guid id)) ids.Add(id);
                        }
                        if (ids.Count == 0)
                        {
                            err = "No node reference could be resolved.";
                        }
                        else
                        {
                            // Not gated on run mode: a group is editor-side bookkeeping,
                            // it cannot run or be run, so it needs no Manual switch.
                            ok = DynamoBridge.CreateGroup(model, ws, ids, (string)op["text"], out err);
                        }
                    }
                    else if (kind == "ungroup")
                    {
                        // The id is trimmed before parsing, so surrounding spaces do not cause a
                        // failure. A missing value becomes an empty string and fails to parse.
                        if (Guid.TryParse(((string)op["group"] ?? "").Trim(), out Guid gid))
                        {
                            ok = DynamoBridge.DeleteGroup(ws, gid, out err);
                        }
                        else
                        {
                            err = "group is not a GUID. Group ids come from dynamo_graph.";
                        }
                    }
                    else if (kind == "delete")
                    {
                        if (Resolve((string)op["node"], aliases, out Guid target))
                        {
                            ok = DynamoBridge.DeleteNode(model, target, out err);
                        }
                        else
                        {
                            err = "Node reference could not be resolved.";
                        }
                    }

                        // applied counts successes. failures holds an index, op kind and reason
                        // for every op that did not succeed.
                        if (ok)
                        {
                            applied++;
                        }
                        else
                        {
                            failures.Add(new Dictionary<string, object>
                            {
                                ["index"] = i,
                                ["op"] = kind,
                                ["reason"] = err
                            });
                        }
                    }
                }
                finally
                {
                    // Restore the graph's run mode even if an op threw - leaving a
                    // user's graph switched to Manual by us would be a surprise.
                    if (switchedRunMode)
                    {
                        // The restore's outcome and its reason are discarded, so a failed restore
                        // is not reported.
                        DynamoBridge.TrySetRunType(ws, originalRunType, out string _);
                    }
                }

                // success is true only when every op applied. A partly applied batch still returns
                // its counts, createdNodes and failures.
                result["success"] = failures.Count == 0;
                result["operations"] = ops.Count;
                result["applied"] = applied;
                if (created.Count > 0) result["createdNodes"] = created;
                if (dropDownSelections.Count > 0) result["dropDownSelections"] = dropDownSelections;

                // A group is a box drawn around its members, so a node left inside one
                // looks grouped while Dynamo counts it as outside. Such nodes are
                // reported every time, whoever placed them.
                List<string> boxed = DynamoBridge.FindNodesInsideForeignGroups(ws);
                if (boxed.Count > 0)
                {
                    result["groupOverlaps"] = boxed;
                    result["groupOverlapNote"] =
                        "A group is drawn as a box around its members, so these nodes LOOK grouped but are not. Move them clear, or add them to the group.";
                }
                if (pythonWritten.Count > 0) result["pythonNodesWritten"] = pythonWritten;
                if (pythonEngineNotes.Count > 0) result["pythonEngineWarnings"] = pythonEngineNotes;
                if (failures.Count > 0)
                {
                    result["failed"] = failures.Count;
                    result["failures"] = failures;
                }

                // The current workspace is read again after the ops run, and its node count is
                // reported as nodeCountAfter.
                object wsAfter = DynamoReflect.Get(model, "CurrentWorkspace");
                result["nodeCountAfter"] = DynamoReflect.Items(
                    DynamoReflect.Get(wsAfter, "Nodes"), 100000).Count;

                // ---- 4. Fit the canvas ----
                // Without this, nodes placed by coordinate sit outside the visible
                // viewport on a reused canvas.
                DynamoBridge.FitView();

                if (run)
                {
                    // Arm BEFORE queueing the run, so a small graph that finishes
                    // quickly is still observed.
                    DynamoRunTracker.Arm(model);
                    // A run that cannot be started sets runError, but it does not change success,
                    // which reflects only the batch.
                    if (DynamoBridge.FireRun(model, out string runError))
                    {
                        // The record is keyed to the workspace name and node count. Its RunId is
                        // returned so the asynchronous run can be followed up with dynamo_graph.
                        DynamoRunTracker.RunRecord record = DynamoRunTracker.BeginRun(
                            DynamoReflect.Str(wsAfter, "Name"),
                            DynamoReflect.Items(DynamoReflect.Get(wsAfter, "Nodes"), 100000).Count);
                        result["runId"] = record.RunId;
                        result["runStatus"] = "started";
                        result["next"] = "Call dynamo_graph to read results - the run is asynchronous.";
                    }
                    else
                    {
                        result["runError"] = runError;
                    }
                }

                if (!string.IsNullOrWhiteSpace(savePath))
                {
                    // A successful save can still lose layout data. In that case positionsKept is
                    // false and the warning below explains what is missing.
                    if (DynamoBridge.SaveWorkspace(model, wsAfter, savePath, out bool positionsKept, out string saveError))
                    {
                        result["savedTo"] = savePath;
                        if (!positionsKept)
                        {
                            result["saveWarning"] =
                                "Saved through the workspace model, so the file has no View section: node positions, custom node names, notes and groups are NOT in it. Reopening will stack every node at the origin.";
                        }
                    }
                    else
                    {
                        // A failed save also leaves success unchanged. Only saveError is added.
                        result["saveError"] = saveError;
                    }
                }

                // For example, 8 ops with 7 applied, 3 created and 1 failure give "7/8 operations
                // applied, 3 nodes created, 1 failed".
                result["summary"] = applied.ToString() + "/" + ops.Count.ToString() +
                    " operations applied" +
                    (created.Count > 0 ? ", " + created.Count.ToString() + " nodes created" : "") +
                    (failures.Count > 0 ? ", " + failures.Count.ToString() + " failed" : "");
                return result;
            }, "dynamo_author", null);
        }

        /// <summary>
        /// Returns null when there is no catalog or when no entry has a CreationName, and null
        /// tells validation to skip the library check. The set ignores case, like the alias
        /// dictionary.
        /// </summary>
        private static HashSet<string> BuildCreationNameSet(List<object> rawCatalog)
        {
            if (rawCatalog == null) return null;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rawCatalog.Count; i++)
            {
                string cn = DynamoReflect.Str(rawCatalog[i], "CreationName");
                if (!string.IsNullOrEmpty(cn)) names.Add(cn);
            }
            return names.Count > 0 ? names : null;
        }

        /// <summary>
        /// A node reference is either an alias defined earlier in this batch or a
        /// real guid. Resolved at apply time, so it must be knowable now.
        /// </summary>
        private static void CheckRef(string reference, Dictionary<string, Guid> aliases,
            object workspace, List<string> problems, string where)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                problems.Add(where + " is required.");
                return;
            }
            // An alias returns at once without a workspace lookup, because its node is only
            // created at apply time.
            if (aliases.ContainsKey(reference))
            {
                return;
            }
            if (!Guid.TryParse(reference, out Guid id))
            {
                problems.Add(where + ": '" + reference + "' is neither an alias defined earlier in this batch nor a node guid.");
                return;
            }
            // A guid must name a node that is in the graph now. A node deleted by an earlier op in
            // the same batch still passes here.
            if (DynamoBridge.FindNode(workspace, id) == null)
            {
                problems.Add(where + ": no node with guid " + reference + " in the open graph.");
            }
        }

        /// <summary>
        /// Tries an alias first, then a guid in text form. It never checks that the node exists. On
        /// failure id is Guid.Empty.
        /// </summary>
        private static bool Resolve(string reference, Dictionary<string, Guid> aliases, out Guid id)
        {
            id = Guid.Empty;
            if (string.IsNullOrWhiteSpace(reference)) return false;
            if (aliases.TryGetValue(reference, out id)) return true;
            return Guid.TryParse(reference, out id);
        }

        /// <summary>
        /// Null stays null. Anything else is trimmed and lowercased with the invariant culture.
        /// </summary>
        private static string Lower(string s) => s == null ? null : s.Trim().ToLowerInvariant();

        /// <summary>
        /// A missing token gives the fallback, and so does a value that cannot be read as a double,
        /// because that exception is swallowed.
        /// </summary>
        private static double Dbl(JToken t, double fallback)
        {
            if (t == null) return fallback;
            try { return t.Value<double>(); } catch { return fallback; }
        }

        /// <summary>
        /// Same rule as Dbl. A missing token or a value that cannot be read as an int gives the
        /// fallback.
        /// </summary>
        private static int Int(JToken t, int fallback)
        {
            if (t == null) return fallback;
            try { return t.Value<int>(); } catch { return fallback; }
        }
    }
}
