/*
 * Implements the dynamo_open tool, which replaces Dynamo's current workspace with a .dyn file or a
 * blank graph. The steps run in a fixed order: the Dynamo status check, a check that exactly one
 * of filePath and newBlankGraph is given, the unsaved-changes guard (the current graph is marked
 * saved when discarding is allowed), file checks, then DynamoBridge.OpenFile or NewGraph. An
 * opened file, but not a blank graph, is then forced into Manual run mode. The workspace is made
 * visible and fitted, and its name, path, node count, run type and Python nodes are reported. Each
 * failure sets success false with a reason and returns before any later step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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

internal static class DynamoOpenTool
{
    [PilotTool("dynamo_open", "Opens a .dyn graph file in Dynamo, or starts a new blank graph. Pass filePath to open an existing graph, or newBlankGraph=true to clear to an empty one. Use this before dynamo_run when the user wants to run a graph they already have. The graph is opened in MANUAL run mode so it does not evaluate on arrival - call dynamo_run when you actually want it to execute. This REPLACES whatever is currently open: if that graph has unsaved changes the call is refused unless discardUnsavedChanges=true. Requires Dynamo to be running (call dynamo_status first).", ReadOnly = false, Category = "Dynamo", Summary = "Open a .dyn file in Dynamo, or start a blank graph.")]
	public static async Task<object> Execute(
		[PilotParam("Full path to the .dyn file to open, e.g. C:\\\\Graphs\\\\Sheets.dyn.", Required = false)] string filePath = null,
		[PilotParam("Start an empty graph instead of opening a file. Default: false.", Required = false)] bool newBlankGraph = false,
		[PilotParam("Permit discarding unsaved changes in the graph that is currently open. Default: false.", Required = false)] bool discardUnsavedChanges = false)
	{
		return await global::PelveRio.AIConnector.Core.RevitApiBridge.InvokeAsync(app =>
		{
			var result = new Dictionary<string, object>();
			var status = global::PelveRio.AIConnector.Core.DynamoBridge.GetStatus();
			if (!status.Installed || !status.Running)
			{
				result["success"] = false;
				result["reason"] = status.Reason;
				result["hint"] = "Call dynamo_status with autoStart=true to launch Dynamo first.";
				return result;
			}

			var hasPath = !string.IsNullOrWhiteSpace(filePath);
			// One comparison covers both invalid cases. Both set (true == true) and neither set
			// (false == false) are refused, and the message is chosen by newBlankGraph.
			if (hasPath == newBlankGraph)
			{
				result["success"] = false;
				result["reason"] = newBlankGraph
					? "Pass either filePath or newBlankGraph, not both."
					: "Nothing to do - pass filePath to open a graph, or newBlankGraph=true for an empty one.";
				return result;
			}

			var model = status.Model;

			// Opening replaces the current workspace outright, so refuse before
			// doing anything to a graph that has work the operator has not saved.
			// A just-saved graph reads false here, so a Save followed by an open
			// is unaffected.
			var current = global::PelveRio.AIConnector.Core.DynamoReflect.Get(model, "CurrentWorkspace");
			// Bool yields a nullable result. Only a definite true blocks the open; an unknown
			// value lets it go ahead.
			var uncommitted = global::PelveRio.AIConnector.Core.DynamoReflect.Bool(current, "HasUnsavedChanges");
			if (uncommitted == true && !discardUnsavedChanges)
			{
				result["success"] = false;
				result["reason"] = "The graph currently open in Dynamo has unsaved changes, and opening would discard them.";
				// The refusal names the open graph, so the operator can tell which work would be
				// lost.
				result["currentGraph"] = global::PelveRio.AIConnector.Core.DynamoReflect.Str(current, "Name");
				result["hint"] = "Save it first (dynamo_author with savePath), or call again with discardUnsavedChanges=true if the user confirms it can be thrown away.";
				return result;
			}

			// The caller agreed to discard the changes, so mark the graph saved
			// and Dynamo does not prompt to save it when the next one is opened.
			if (uncommitted == true && discardUnsavedChanges)
			{
				global::PelveRio.AIConnector.Core.DynamoBridge.MarkGraphSaved(current);
			}

			string reason;
			bool opened;
			if (newBlankGraph)
			{
				opened = global::PelveRio.AIConnector.Core.DynamoBridge.NewGraph(model, out reason);
				result["action"] = "new";
			}
			else
			{
				// Existence is checked before the extension, so a missing file always reports the
				// missing-file reason, whatever its extension.
				if (!File.Exists(filePath))
				{
					result["success"] = false;
					result["reason"] = "No file at '" + filePath + "'.";
					return result;
				}
				var ext = Path.GetExtension(filePath);
				// The comparison ignores case, so "Sheets.DYN" is accepted. A path with no
				// extension gives an empty ext, shown as ''.
				if (!string.Equals(ext, ".dyn", StringComparison.OrdinalIgnoreCase))
				{
					result["success"] = false;
					result["reason"] = "Expected a .dyn graph file, got '" + ext + "'. Custom nodes (.dyf) cannot be opened as graphs.";
					return result;
				}
				// reason is only read when opened is false, and it is copied into the result just
				// below.
				opened = global::PelveRio.AIConnector.Core.DynamoBridge.OpenFile(model, filePath, out reason);
				result["action"] = "open";
				result["filePath"] = filePath;
			}

			// Success is set from the open call alone. The run-mode and note steps that follow add
			// keys but never set it back to false.
			result["success"] = opened;
			if (!opened)
			{
				result["reason"] = reason;
				return result;
			}

			// A graph saved with engine "CPython3" is switched to PythonNet3 by
			// this Dynamo when it loads, so report the engines the Python nodes
			// actually use, and make sure the graph does not evaluate the moment
			// it appears: a [*] Python node would re-run against Revit on open.
			var graph = global::PelveRio.AIConnector.Core.DynamoReflect.Get(model, "CurrentWorkspace");
			// Blank graphs and a missing workspace skip the run-mode change. Only opened files can
			// arrive in a mode that runs on its own.
			if (!newBlankGraph && graph != null)
			{
				var runMode = global::PelveRio.AIConnector.Core.DynamoBridge.GetRunType(graph);
				// Any mode other than Manual, compared without regard to case, triggers the
				// switch, and the original mode is quoted in the note.
				if (!string.Equals(runMode, "Manual", StringComparison.OrdinalIgnoreCase))
				{
					string runErr;
					// A successful switch adds runModeForcedManual. A failed switch adds
					// runModeWarning with the error, and the open is still reported as successful.
					if (global::PelveRio.AIConnector.Core.DynamoBridge.TrySetRunType(graph, "Manual", out runErr))
					{
						result["runModeForcedManual"] = "Graph was saved in " + runMode
							+ " mode; switched to Manual so it does not run on open. Call dynamo_run when you want it to execute.";
					}
					else
					{
						result["runModeWarning"] = "Graph is in " + runMode + " mode and could not be switched to Manual (" + runErr + "). It may evaluate on its own.";
					}
				}
			}

			global::PelveRio.AIConnector.Core.DynamoBridge.EnsureWorkspaceVisible();
			global::PelveRio.AIConnector.Core.DynamoBridge.FitView();

			// The workspace is read again after the visibility and fit calls, and everything
			// reported below comes from this reference.
			var active = global::PelveRio.AIConnector.Core.DynamoReflect.Get(model, "CurrentWorkspace");
			var gi = new Dictionary<string, object>();
			gi["name"] = global::PelveRio.AIConnector.Core.DynamoReflect.Str(active, "Name");
			gi["filePath"] = global::PelveRio.AIConnector.Core.DynamoReflect.Str(active, "FileName");
			// nodeCount is the count that Items returns with the 100000 argument, and the same
			// call is repeated for the Python scan below.
			gi["nodeCount"] = global::PelveRio.AIConnector.Core.DynamoReflect.Items(global::PelveRio.AIConnector.Core.DynamoReflect.Get(active, "Nodes"), 100000).Count;
			gi["runType"] = global::PelveRio.AIConnector.Core.DynamoBridge.GetRunType(active);
			result["graph"] = gi;

			var pythonNodes = new List<Dictionary<string, object>>();
			var nodes = global::PelveRio.AIConnector.Core.DynamoReflect.Items(global::PelveRio.AIConnector.Core.DynamoReflect.Get(active, "Nodes"), 100000);
			for (int i = 0; i < nodes.Count; i++)
			{
				// A node counts as a Python node only if it exposes a non-empty EngineName. All
				// other nodes are skipped.
				var engineName = global::PelveRio.AIConnector.Core.DynamoReflect.Str(nodes[i], "EngineName");
				if (string.IsNullOrEmpty(engineName)) continue;
				var row = new Dictionary<string, object>();
				var gid = global::PelveRio.AIConnector.Core.DynamoReflect.Get(nodes[i], "GUID");
				// A node with no GUID is listed with a null id rather than being dropped.
				row["id"] = gid == null ? null : gid.ToString();
				row["name"] = global::PelveRio.AIConnector.Core.DynamoReflect.Str(nodes[i], "Name");
				row["engine"] = engineName;
				pythonNodes.Add(row);
			}
			if (pythonNodes.Count > 0)
			{
				result["pythonNodes"] = pythonNodes;
				// The conversion note is added only when there are Python nodes and
				// ResolveEngineName maps "CPython3" to "PythonNet3".
				if (string.Equals(global::PelveRio.AIConnector.Core.DynamoBridge.ResolveEngineName("CPython3"), "PythonNet3", StringComparison.OrdinalIgnoreCase))
				{
					result["pythonEngineNote"] = "This Dynamo (4.x) has no CPython3. A graph saved with CPython3 nodes is converted to PythonNet3 on open, and Dynamo writes a backup of the original alongside it. Save the graph to keep the converted version.";
				}
			}
			result["next"] = "Call dynamo_graph to inspect it, or dynamo_run to execute it.";
			// A blank graph gets a fixed summary. An opened file gets its file name and node
			// count, for example "Opened 'Sheets.dyn' - 42 nodes".
			result["summary"] = newBlankGraph
				? "New blank graph"
				: "Opened '" + Path.GetFileName(filePath) + "' - " + gi["nodeCount"] + " nodes";
			return result;
		}, "dynamo_open");
	}
}
