using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
#if !ACAD
using Autodesk.Revit.UI;
#endif

namespace PelveRio.AIConnector.Core
{
    // Reads and drives Autodesk Dynamo WITHOUT compiling against any Dynamo assembly.
    //
    // Everything here is reached by reflection, so every probe degrades
    // silently when a member is missing from the running Dynamo build.
    internal static class DynamoBridge
    {
#if ACAD
        private const string Host = "Civil 3D";
#else
        private const string Host = "Revit";
#endif
        // ── Engine ─────────────────────────────────────────────────────────────

        public static DynamoStatus GetStatus()
        {
            DynamoStatus status = new DynamoStatus();
            status.Installed = DynamoReflect.Ensure();
            if (!status.Installed)
            {
                status.Reason = "Dynamo is not loaded in this " + Host + " session. Install Dynamo for " + Host + ", or restart " + Host + " if it was installed after " + Host + " started.";
                return status;
            }
            status.DynamoRevitVersion = DynamoReflect.DynamoRevitVersion;
            status.DynamoCoreVersion = DynamoReflect.DynamoCoreVersion;
            status.Location = DynamoReflect.InstallLocation;

            Type revitType = DynamoReflect.DynamoRevitType;
            status.ModelStateAvailable = DynamoReflect.HasStatic(revitType, "ModelState");
            if (status.ModelStateAvailable)
            {
                object state = DynamoReflect.GetStatic(revitType, "ModelState");
                // ModelState is reported as text and only when that static exists. A null state
                // stays null.
                status.ModelState = state == null ? null : state.ToString();
            }

            // Install details are filled in before this point, so they are reported even when
            // Dynamo was never opened.
            object model = DynamoReflect.GetModel();
            if (model == null)
            {
                status.Reason = "Dynamo has not been opened yet in this " + Host + " session.";
                return status;
            }
            bool? shutdownRequested = DynamoReflect.Bool(model, "ShutdownRequested");
            object engine = DynamoReflect.Get(model, "EngineController");
            object scheduler = DynamoReflect.Get(model, "Scheduler");
            // The shutdown flag is checked before the engine and scheduler. A closed model can
            // still hold both, and it must not be reported as running.
            if (shutdownRequested.HasValue && shutdownRequested.Value)
            {
                status.Reason = "Dynamo was opened and then closed in this " + Host + " session. It can be started again.";
                return status;
            }
            if (engine == null || scheduler == null)
            {
                status.Reason = "Dynamo is present but not fully initialised (no engine or scheduler). It may still be starting up, or it shut down.";
                return status;
            }
            // Model is set only when Running is true. Every other path returns it as null.
            status.Running = true;
            status.Model = model;
            status.Headless = DynamoReflect.GetViewModel() == null;
            return status;
        }

        // ── Model run / shutdown ───────────────────────────────────────────────

#if !ACAD
        public static bool Start(UIApplication app, bool showUi, out string result, out long elapsedMs)
        {
            result = null;
            elapsedMs = 0;
            if (app == null) { result = "No Revit UIApplication available."; return false; }

            if (!DynamoReflect.Ensure())
            {
                result = "Dynamo is not installed in this Revit session.";
                return false;
            }

            Type commandDataType = DynamoReflect.CommandDataType;
            if (commandDataType == null) { result = "DynamoRevitCommandData not found in this Dynamo build."; return false; }
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Application and JournalData must both be present before anything is set, so a
                // half-built command is never executed.
                object commandData = Activator.CreateInstance(commandDataType);
                PropertyInfo appProp = commandDataType.GetProperty("Application");
                PropertyInfo journalProp = commandDataType.GetProperty("JournalData");
                if (appProp == null || journalProp == null)
                {
                    result = "DynamoRevitCommandData is missing Application/JournalData in this Dynamo build.";
                    return false;
                }
                appProp.SetValue(commandData, app);
                // showUI is the one flag that decides whether the host raises
                // its window.
                Dictionary<string, string> journal = new Dictionary<string, string>();
                // The journal flag must be the string "true" or "false", not a bool.
                journal["dynShowUI"] = showUi ? "true" : "false";
                journalProp.SetValue(commandData, journal);

                Type runner = DynamoReflect.DynamoRevitType;
                object dynamoRevit = Activator.CreateInstance(runner);
                MethodInfo execute = runner.GetMethod("ExecuteCommand");
                if (execute == null) { result = "DynamoRevit.ExecuteCommand not found in this Dynamo build."; return false; }
                // A fresh DynamoRevit instance is created for each start. Only its command result
                // is kept.
                object status = execute.Invoke(dynamoRevit, new object[] { commandData });
                sw.Stop();
                elapsedMs = sw.ElapsedMilliseconds;

                result = status == null ? "null" : status.ToString();
                // Only a result whose text is "Succeeded", compared case-insensitively, counts as
                // success. Anything else, including a null result reported as "null", is a
                // failure, and its text is returned in result.
                return string.Equals(result, "Succeeded", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                sw.Stop();
                elapsedMs = sw.ElapsedMilliseconds;
                // Methods called through reflection wrap their throws, so the inner exception
                // carries the real message.
                Exception inner = ex.InnerException ?? ex;
                result = inner.GetType().Name + ": " + inner.Message;
                PilotLog.Error("DynamoBridge.Start failed", inner);
                return false;
            }
        }
#else
        private static bool _weStartedIt;

        // Starts Dynamo for Civil 3D in this session through the host's Dynamo application, found
        // by reflection like the rest of this class.
        public static bool Start(bool showUi, out string result, out long elapsedMs, out string uiLessNote)
        {
            result = null;
            elapsedMs = 0;
            uiLessNote = null;
            if (!DynamoReflect.Ensure()) { result = "Dynamo is not installed in this " + Host + " session."; return false; }
            // Below Dynamo 3.0 a UI-less session crashes Civil 3D on exit, so the window is shown.
            if (!showUi && new Version(DynamoReflect.DynamoCoreVersion).Major < 3)
            {
                uiLessNote = "Dynamo " + DynamoReflect.DynamoCoreVersion + " cannot run UI-less in " + Host + " (it crashes on exit); the window is shown.";
                showUi = true;
            }
            Type runner = DynamoReflect.DynamoRevitType;
            MethodInfo execute = runner.GetMethod("ExecuteCommand", new[] { typeof(bool) });
            if (execute == null) { result = runner.FullName + ".ExecuteCommand(bool) not found in this Dynamo build."; return false; }
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                object status = execute.Invoke(Activator.CreateInstance(runner), new object[] { showUi });
                result = status == null ? "null" : status.ToString();
                _weStartedIt = GetStatus().Running;
                return _weStartedIt;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                result = inner.GetType().Name + ": " + inner.Message;
                PilotLog.Error("DynamoBridge.Start failed", inner);
                return false;
            }
            finally { elapsedMs = sw.ElapsedMilliseconds; }
        }

        // Closes Dynamo at quit when this plug-in started it.
        public static void ShutdownIfWeStartedIt()
        {
            if (!_weStartedIt) return;
            _weStartedIt = false;
            Shutdown(out _);
        }
#endif

        // Shuts the live model down so <see cref="Start"/> can open Dynamo again.
        //
        // Dynamo's own window is closed first when it is up; DynamoModel.ShutDown(bool)
        // is the fallback. Either way the status is read back afterwards rather
        // than trusting the call.
        public static bool Shutdown(out string error)
        {
            error = null;
            if (!DynamoReflect.Ensure())
            {
                error = "Dynamo is not available in this " + Host + " session.";
                return false;
            }
            object model = DynamoReflect.GetModel();
            // With no model there is nothing to close, so this counts as success.
            if (model == null) { return true; }   // nothing to close

            // If Dynamo's own editing window is up, close it the way a person
            // would.
            object window = DynamoReflect.GetViewModel() != null ? FindDynamoWindow() : null;
            if (window != null)
            {
                try
                {
                    ((System.Windows.Window)window).Close();
                    // Closing the window is trusted only if the status then reads not running.
                    // Otherwise the call falls through to ShutDown.
                    if (!GetStatus().Running) { return true; }
                    PilotLog.Warn("DynamoBridge.Shutdown: closed the Dynamo window but it still reports as running; falling back to ShutDown.");
                }
                catch (Exception ex)
                {
                    Exception inner = ex.InnerException ?? ex;
                    PilotLog.Warn("DynamoBridge.Shutdown: window close failed (" + inner.Message + "); falling back to ShutDown.");
                }
            }

            try
            {
                MethodInfo shutDown = model.GetType().GetMethod("ShutDown",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(bool) },
                    null);
                if (shutDown == null) { error = "DynamoModel.ShutDown(bool) not present in this Dynamo build."; return false; }
                // ShutDown is called with false.
                shutDown.Invoke(model, new object[] { false });
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                error = inner.GetType().Name + ": " + inner.Message;
                PilotLog.Error("DynamoBridge.Shutdown failed", inner);
                return false;
            }

            // The status is re-read after ShutDown, because a call that returns normally does not
            // prove the model stopped.
            if (!GetStatus().Running) { return true; }
            error = "Dynamo reported no error but is still running.";
            return false;
        }

        // Dynamo's editing window, when it is up.
        //
        // The window is matched by type name because DynamoView lives in an
        // assembly this product does not compile against.
        public static object FindDynamoWindow()
        {
            try
            {
                System.Windows.Application wpfApp = System.Windows.Application.Current;
                if (wpfApp == null) { return null; }
                {
                    foreach (System.Windows.Window window in wpfApp.Windows)
                    {
                        if (window == null) { continue; }
                        // The match is by exact, case-sensitive full type name. A subclass or
                        // renamed view is not found.
                        if (string.Equals(window.GetType().FullName, "Dynamo.Controls.DynamoView", StringComparison.Ordinal))
                        { return window; }
                    }
                }
            }
            catch (Exception ex) { PilotLog.Debug("FindDynamoWindow failed: " + ex.Message); }
            return null;
        }

        public static string GetRunType(object workspace)
        {
            return DynamoReflect.Str(DynamoReflect.Get(workspace, "RunSettings"), "RunType");
        }

        public static bool TrySetRunType(object workspace, string runType, out string error)
        {
            error = null;
            object rs = DynamoReflect.Get(workspace, "RunSettings");
            if (rs == null) { error = "RunSettings not reachable."; return false; }
            try
            {
                PropertyInfo pi = rs.GetType().GetProperty("RunType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // RunSettings must expose a writable RunType. A read-only property is reported
                // rather than forced.
                if (pi == null || !pi.CanWrite) { error = "RunType is not writable in this Dynamo build."; return false; }
                // The run type name is parsed case-insensitively. An unknown name throws and comes
                // back as the error text.
                object enumVal = Enum.Parse(pi.PropertyType, runType, true);
                pi.SetValue(rs, enumVal);
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        // ── Node mutation ──────────────────────────────────────────────────────

        public static bool SetNodeValue(object model, Guid nodeId, string property, string value, out string error)
        {
            error = null;
            List<Guid> ids = new List<Guid>();
            ids.Add(nodeId);
            // The first argument is Guid.Empty, and the target node travels in the id list.
            object cmd = DynamoReflect.NewCommand("UpdateModelValueCommand",
                new Type[] { typeof(Guid), typeof(IEnumerable<Guid>), typeof(string), typeof(string) },
                new object[] { Guid.Empty, ids, property, value }, out error);
            if (cmd == null) return false;
            if (!DynamoReflect.ExecuteCommand(model, cmd, out error)) return false;
            // Tell the node it changed, or the downstream graph keeps the old
            // value until something else touches it.
            MarkModified(model, nodeId);
            return true;
        }

        private static void MarkModified(object model, Guid nodeId)
        {
            try
            {
                object workspace = DynamoReflect.Get(model, "CurrentWorkspace");
                object node = FindNode(workspace, nodeId);
                if (node == null) return;
                MethodInfo mark = node.GetType().GetMethod("MarkNodeAsModified",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(bool) }, null);
                // MarkNodeAsModified(true) is preferred. OnNodeModified(false) is used only when
                // the first is absent.
                if (mark != null) { mark.Invoke(node, new object[] { true }); return; }
                MethodInfo onMod = node.GetType().GetMethod("OnNodeModified",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(bool) }, null);
                if (onMod != null) onMod.Invoke(node, new object[] { false });
            }
            catch { }
        }

        public static bool FireRun(object model, out string error)
        {
            object cmd = DynamoReflect.NewCommand("RunCancelCommand",
                new Type[] { typeof(bool), typeof(bool) }, new object[] { false, false }, out error);
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        public static bool CreateNode(object model, Guid nodeId, string creationName, double x, double y, out string error)
        {
            object cmd = DynamoReflect.NewCommand("CreateNodeCommand",
                new Type[] { typeof(string), typeof(string), typeof(double), typeof(double), typeof(bool), typeof(bool) },
                new object[] { nodeId.ToString(), creationName, x, y, false, false }, out error);
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        public static bool CreateAndConnectNode(
            object model,
            Guid newNodeId,
            Guid existingNodeId,
            string creationName,
            int outPortIndex,
            int inPortIndex,
            double x,
            double y,
            bool createAsDownstream,
            out string error)
        {
            object cmd = DynamoReflect.NewCommand("CreateAndConnectNodeCommand",
                new Type[] {
                    typeof(Guid),
                    typeof(Guid),
                    typeof(string),
                    typeof(int),
                    typeof(int),
                    typeof(double),
                    typeof(double),
                    typeof(bool),
                    typeof(bool)
                },
                new object[] {
                    newNodeId,
                    existingNodeId,
                    creationName,
                    outPortIndex,
                    inPortIndex,
                    x,
                    y,
                    createAsDownstream,
                    false
                },
                out error);
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        // MakeConnectionCommand takes enum types that live in the running Dynamo
        // build, so the values are resolved out of its constructor's own
        // parameter types rather than named here.
        public static bool Connect(object model, Guid fromNode, int outPortIndex, Guid toNode, int inPortIndex, out string error)
        {
            error = null;
            Type t = DynamoReflect.CommandType("MakeConnectionCommand");
            if (t == null)
            {
                error = "This Dynamo build has no MakeConnectionCommand.";
                return false;
            }
            ConstructorInfo ctor;
            Type portTypeEnum;
            Type modeEnum;
            try
            {
                // The exact signature is tried first. If either enum type cannot be resolved, the
                // lookup is skipped here, and the scan below picks any (Guid, int, enum, enum)
                // constructor instead.
                Type exactPortType = t.Assembly.GetType("Dynamo.Graph.Nodes.PortType");
                Type exactMode = t.GetNestedType("Mode", BindingFlags.Public);
                ctor = (exactPortType == null || exactMode == null) ? null : t.GetConstructor(new Type[] {
                    typeof(Guid), typeof(int),
                    exactPortType,
                    exactMode
                });
                if (ctor == null)
                {
                    ConstructorInfo[] all = t.GetConstructors();
                    ctor = null;
                    for (int i = 0; i < all.Length; i++)
                    {
                        ParameterInfo[] p = all[i].GetParameters();
                        if (p.Length == 4 && p[0].ParameterType == typeof(Guid) && p[1].ParameterType == typeof(int)
                            && p[2].ParameterType.IsEnum && p[3].ParameterType.IsEnum)
                        { ctor = all[i]; break; }
                    }
                }
                if (ctor == null) { error = "MakeConnectionCommand has no (Guid, int, PortType, Mode) constructor."; return false; }
                ParameterInfo[] pr = ctor.GetParameters();
                // The enum types are taken from the chosen constructor itself. The values parsed
                // below therefore always match what that constructor expects.
                portTypeEnum = pr[2].ParameterType;
                modeEnum = pr[3].ParameterType;
            }
            catch (Exception ex)
            {
                error = "Could not resolve MakeConnectionCommand: " + ex.Message;
                return false;
            }

            try
            {
                // Enum names are parsed case-insensitively. A build lacking one of these names
                // throws, and that is reported through the catch below.
                object output = Enum.Parse(portTypeEnum, "Output", true);
                object input = Enum.Parse(portTypeEnum, "Input", true);
                object begin = Enum.Parse(modeEnum, "Begin", true);
                object end = Enum.Parse(modeEnum, "End", true);

                // Begin must run before End. Begin starts the wire at the output port, and End
                // completes it at the input port.
                object beginCmd = ctor.Invoke(new object[] { fromNode, outPortIndex, output, begin });
                if (!DynamoReflect.ExecuteCommand(model, beginCmd, out error)) return false;
                object endCmd = ctor.Invoke(new object[] { toNode, inPortIndex, input, end });
                if (!DynamoReflect.ExecuteCommand(model, endCmd, out error))
                {
                    // Roll back the dangling Begin so we never leave a half
                    // connection in the graph.
                    try
                    {
                        // Cancel is sent on the input side with the same port as the failed End.
                        // Any failure here is swallowed, so the original End error is what the
                        // caller sees.
                        object cancelCmd = ctor.Invoke(new object[] { toNode, inPortIndex, input, Enum.Parse(modeEnum, "Cancel", true) });
                        string ignore; DynamoReflect.ExecuteCommand(model, cancelCmd, out ignore);
                    }
                    catch { }
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        // ConnectorModel.Start/.End are port models. A port matches on its owner
        // node's GUID and its index; an unset filter matches anything.
        public static List<object> FindConnectors(object workspace, Guid? fromNode, int? fromPort, Guid? toNode, int? toPort)
        {
            List<object> matched = new List<object>();
            // Connectors are read up to 100000. A filter left null matches any port on that side.
            List<object> items = DynamoReflect.Items(DynamoReflect.Get(workspace, "Connectors"), 100000);
            for (int i = 0; i < items.Count; i++)
            {
                object start = DynamoReflect.Get(items[i], "Start");
                object end = DynamoReflect.Get(items[i], "End");
                if (start == null || end == null) continue;
                if (!PortMatches(start, fromNode, fromPort)) continue;
                if (!PortMatches(end, toNode, toPort)) continue;
                matched.Add(items[i]);
            }
            return matched;
        }

        private static bool PortMatches(object port, Guid? nodeId, int? index)
        {
            if (nodeId.HasValue)
            {
                object owner = DynamoReflect.Get(DynamoReflect.Get(port, "Owner"), "GUID");
                // The owner's GUID must come back as a real Guid to match. An unreadable owner
                // therefore never matches a given node id.
                if (!(owner is Guid) || (Guid)owner != nodeId.Value) return false;
            }
            if (index.HasValue)
            {
                object got = DynamoReflect.Get(port, "Index");
                if (got == null) return false;
                // The index may come back as any numeric type, so it is converted. A value that
                // cannot be converted counts as no match.
                try { if (Convert.ToInt32(got) != index.Value) return false; }
                catch { return false; }
            }
            return true;
        }

        // The matching wires are removed with one DeleteModelCommand first
        // (collection overload, then the single-Guid one for a lone wire).
        // Whatever is still there afterwards is deleted per connector, and the
        // count returned is what was actually removed.
        public static int Disconnect(object model, object workspace, Guid? fromNode, int? fromPort, Guid? toNode, int? toPort, out string error)
        {
            error = null;
            List<object> matches = FindConnectors(workspace, fromNode, fromPort, toNode, toPort);
            if (matches.Count == 0) return 0;
            int wanted = matches.Count;

            List<Guid> guids = new List<Guid>();
            for (int i = 0; i < matches.Count; i++)
            {
                // Connectors without a readable GUID cannot go into the command, but they are
                // still caught by the per-connector pass.
                object g = DynamoReflect.Get(matches[i], "GUID");
                if (g is Guid) guids.Add((Guid)g);
            }

            if (guids.Count > 0)
            {
                string scratch;
                object cmd = DynamoReflect.NewCommand("DeleteModelCommand",
                    new Type[] { typeof(IEnumerable<Guid>) }, new object[] { guids }, out scratch);
                // The single-Guid constructor is only a fallback when exactly one wire matched.
                // With several wires and no collection constructor, removal is left to the
                // per-connector pass.
                if (cmd == null && guids.Count == 1)
                    cmd = DynamoReflect.NewCommand("DeleteModelCommand",
                        new Type[] { typeof(Guid) }, new object[] { guids[0] }, out scratch);
                // The command result is deliberately ignored. Success is judged by re-querying the
                // connectors.
                if (cmd != null) DynamoReflect.ExecuteCommand(model, cmd, out scratch);
            }

            // Verify rather than trust.
            List<object> left = FindConnectors(workspace, fromNode, fromPort, toNode, toPort);
            // When nothing matching is left, every originally matched wire is reported as removed.
            if (left.Count == 0) return wanted;

            for (int i = 0; i < left.Count; i++)
            {
                try
                {
                    MethodInfo del = left[i].GetType().GetMethod("Delete",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                    if (del != null) del.Invoke(left[i], null);
                }
                catch (Exception ex) { PilotLog.Warn("ConnectorModel.Delete failed: " + (ex.InnerException ?? ex).Message); }
            }

            int remaining = FindConnectors(workspace, fromNode, fromPort, toNode, toPort).Count;
            if (remaining > 0) error = remaining.ToString() + " of " + wanted.ToString() + " wire(s) could not be removed on this Dynamo build.";
            // The return is the number actually gone. For example, if 3 matched and 1 remains, the
            // result is 2 and error names 1 of 3.
            return wanted - remaining;
        }

        public static bool MoveNode(object model, Guid nodeId, double x, double y, out string error)
        {
            List<Guid> ids = new List<Guid>{ nodeId };
            object cmd = DynamoReflect.NewCommand("UpdateModelValueCommand",
                new Type[] { typeof(Guid), typeof(IEnumerable<Guid>), typeof(string), typeof(string) },
                new object[] { Guid.Empty, ids, "Position", x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + y.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                out error);
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        public static bool SetFrozen(object model, Guid nodeId, bool frozen, out string error)
        {
            List<Guid> ids = new List<Guid>{ nodeId };
            object cmd = DynamoReflect.NewCommand("UpdateModelValueCommand",
                new Type[] { typeof(Guid), typeof(IEnumerable<Guid>), typeof(string), typeof(string) },
                new object[] { Guid.Empty, ids, "IsFrozen", frozen ? "true" : "false" },
                out error);
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        public static bool DeleteNode(object model, Guid nodeId, out string error)
        {
            List<Guid> ids = new List<Guid>();
            ids.Add(nodeId);
            object cmd = DynamoReflect.NewCommand("DeleteModelCommand",
                new Type[] { typeof(IEnumerable<Guid>) }, new object[] { ids }, out error);
            // When the collection constructor is missing, the single-Guid one is tried. The error
            // then describes the second attempt.
            if (cmd == null)
            {
                cmd = DynamoReflect.NewCommand("DeleteModelCommand",
                    new Type[] { typeof(Guid) }, new object[] { nodeId }, out error);
            }
            if (cmd == null) return false;
            return DynamoReflect.ExecuteCommand(model, cmd, out error);
        }

        // Saves through the ViewModel's SaveAs when there is one, which keeps the
        // canvas layout; otherwise falls back to WorkspaceModel.Save, which does not.
        public static bool SaveWorkspace(object model, object workspace, string path, out bool layoutPreserved, out string error)
        {
            error = null;
            layoutPreserved = false;
            // A blank path is rejected before either save route is tried.
            if (string.IsNullOrWhiteSpace(path)) { error = "No file path given."; return false; }

            List<string> tried = new List<string>();
            object viewModel = DynamoReflect.GetViewModel();
            if (viewModel != null)
            {
                try
                {
                    MethodInfo saveAs = viewModel.GetType().GetMethod("SaveAs", new Type[] { typeof(string), typeof(bool) });
                    if (saveAs != null)
                    {
                        // SaveAs is called with false as its flag. Reaching the return means the
                        // save path was taken, not that the file was checked on disk.
                        saveAs.Invoke(viewModel, new object[] { path, false });
                        layoutPreserved = true;
                        return true;
                    }
                    tried.Add("ViewModel.SaveAs(string,bool) not present");
                }
                catch (Exception ex) { tried.Add("ViewModel.SaveAs: " + (ex.InnerException ?? ex).Message); }
            }
            else
            {
                tried.Add("no DynamoViewModel (headless session?)");
            }

            try
            {
                object engine = DynamoReflect.Get(model, "EngineController");
                MethodInfo save = null;
                MethodInfo[] methods = workspace.GetType().GetMethods();
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "Save") continue;
                    ParameterInfo[] p = methods[i].GetParameters();
                    // Save is matched by name and shape, with three parameters where the first two
                    // are string and bool. The third receives the model's engine controller, which
                    // may be null.
                    if (p.Length == 3 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(bool))
                    { save = methods[i]; break; }
                }
                if (save == null)
                {
                    tried.Add("WorkspaceModel.Save(string,bool,EngineController) not present");
                    // The error lists every route tried, so the caller sees why the layout-keeping
                    // route was skipped.
                    error = "Could not save. Tried: " + string.Join("; ", tried.ToArray());
                    return false;
                }
                save.Invoke(workspace, new object[] { path, false, engine });
                layoutPreserved = false;
                return true;
            }
            catch (Exception ex)
            {
                tried.Add("WorkspaceModel.Save: " + (ex.InnerException ?? ex).Message);
                error = "Could not save. Tried: " + string.Join("; ", tried.ToArray());
                return false;
            }
        }

        // ── Python nodes ───────────────────────────────────────────────────────

        // Writes the script through UpdateModelValueCommand under each candidate
        // property name in turn, and only counts a write as done when the node
        // reads back the new code.
        public static bool SetPythonScript(object model, object workspace, Guid nodeId, string code, out string usedCommandName, out string error)
        {
            usedCommandName = null;
            error = null;
            object node = FindNode(workspace, nodeId);
            if (node == null)
            {
                error = "No node with id " + nodeId.ToString() + " in the open graph.";
                return false;
            }
            // The source property differs between Dynamo versions, so the first
            // one this node has is the one read back.
            string property = null;
            // The first of these names the node actually has becomes the read-back property,
            // whatever name the write succeeds under.
            string[] candidates = new string[] { "Script", "Code", "Text", "ScriptContent" };
            for (int c = 0; c < candidates.Length; c++)
            {
                if (node.GetType().GetProperty(candidates[c], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                { property = candidates[c]; break; }
            }
            if (property == null)
            {
                error = "This node does not look like a Python node - it has no Script/Code/Text property.";
                return false;
            }
            // The write order differs from the read order above on purpose. The write is tried
            // under every name, but success is always judged by the single property found on the
            // node.
            string[] order = new string[] { "ScriptContent", "Script", "Code", "Text" };
            List<string> attempts = new List<string>();
            for (int i = 0; i < order.Length; i++)
            {
                string attemptError;
                if (!SetNodeValue(model, nodeId, order[i], code, out attemptError))
                {
                    attempts.Add(order[i] + ": " + attemptError);
                    continue;
                }
                // Dynamo can accept the command while the node still holds the
                // old text, so only a node now holding the new code counts.
                if (string.Equals(DynamoReflect.Str(node, property), code, StringComparison.Ordinal))
                {
                    usedCommandName = order[i];
                    return true;
                }
                // A command that is accepted without changing the node does not stop the loop. The
                // next name is still tried, and every outcome is collected into the error.
                attempts.Add(order[i] + ": accepted but " + property + " did not change.");
            }
            error = "Could not write the script. Tried: " + string.Join("; ", attempts.ToArray());
            return false;
        }

        // ── Discovery and read ─────────────────────────────────────────────────

        // Hides Dynamo's start page so the graph is on screen.
        //
        // ShowStartPage is a writable property on DynamoViewModel, so this is
        // one reflective write.
        public static bool EnsureWorkspaceVisible()
        {
            try
            {
                object viewModel = DynamoReflect.GetViewModel();
                if (viewModel == null) { return false; }

                PropertyInfo startPage = viewModel.GetType().GetProperty("ShowStartPage",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (startPage == null || !startPage.CanWrite) { return false; }

                object current = startPage.GetValue(viewModel);
                // When the start page is already hidden, nothing is written.
                if (current is bool && !(bool)current) { return true; }
                startPage.SetValue(viewModel, false);
                return true;
            }
            catch { return false; }
        }

        // Whether Dynamo's start page is up, or null when there is no ViewModel.
        public static bool? IsStartPageVisible()
        {
            object viewModel = DynamoReflect.GetViewModel();
            if (viewModel == null) return null;
            return DynamoReflect.Bool(viewModel, "ShowStartPage");
        }

        // ── Open ───────────────────────────────────────────────────────────────

        // Opens a .dyn through the ViewModel's OpenCommand, falling back to
        // OpenFileCommand when there is no ViewModel or the command fails.
        public static bool OpenFile(object model, string path, out string error)
        {
            error = null;
            object viewModel = DynamoReflect.GetViewModel();
            if (viewModel != null)
            {
                try
                {
                    PropertyInfo openCommandProp = viewModel.GetType().GetProperty("OpenCommand",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object openCommand = openCommandProp == null ? null : openCommandProp.GetValue(viewModel);
                    if (openCommand != null)
                    {
                        MethodInfo executeOpen = openCommand.GetType().GetMethod("Execute", new Type[] { typeof(object) });
                        if (executeOpen != null)
                        {
                            executeOpen.Invoke(openCommand, new object[] { path });
                            // Success means the command ran without throwing. Whether the file
                            // actually loaded is not checked.
                            return true;
                        }
                    }
                }
                catch (Exception ex) { PilotLog.Debug("DynamoBridge: ViewModel OpenCommand failed, falling back - " + (ex.InnerException ?? ex).Message); }
            }
            // The string-command fallback also runs when the ViewModel route threw or found no
            // command.
            return OpenViaStringCommand(model, "OpenFileCommand", path, out error);
        }

        // Drops the graph's unsaved-changes flag.
        public static void MarkGraphSaved(object workspace)
        {
            try
            {
                PropertyInfo dirty = workspace.GetType().GetProperty("HasUnsavedChanges",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A read-only HasUnsavedChanges is left untouched without error.
                if (dirty != null && dirty.CanWrite) dirty.SetValue(workspace, false);
            }
            catch { }
        }

        // Zooms the canvas to the graph through the ViewModel's FitViewCommand,
        // or ResetFitViewToggleCommand when the first is missing.
        public static void FitView()
        {
            try
            {
                object viewModel = DynamoReflect.GetViewModel();
                if (viewModel == null) return;
                string[] names = new string[] { "FitViewCommand", "ResetFitViewToggleCommand" };
                for (int n = 0; n < names.Length; n++)
                {
                    PropertyInfo p = viewModel.GetType().GetProperty(names[n],
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object cmd = p == null ? null : p.GetValue(viewModel);
                    if (cmd == null) continue;
                    MethodInfo exec = cmd.GetType().GetMethod("Execute", new Type[] { typeof(object) });
                    if (exec == null) continue;
                    // Only the first command found runs. Execute is given null.
                    exec.Invoke(cmd, new object[] { null });
                    return;
                }
            }
            catch { }
        }

        // Opens a self-contained graph carried as text.
        public static bool OpenFromJson(object model, string json, out string error)
        {
            return OpenViaStringCommand(model, "OpenFileFromJsonCommand", json, out error);
        }

        // Builds the named command from its widest constructor whose first
        // parameter is a string, and executes it.
        private static bool OpenViaStringCommand(object model, string commandName, string payload, out string error)
        {
            error = null;
            Type cmdType = DynamoReflect.CommandType(commandName);
            if (cmdType == null) { error = "This Dynamo build has no " + commandName + "."; return false; }
            try
            {
                // The string goes first; any bool after it is set true, anything
                // else takes its default.
                ConstructorInfo best = null;
                ConstructorInfo[] ctors = cmdType.GetConstructors();
                for (int c = 0; c < ctors.Length; c++)
                {
                    ParameterInfo[] p = ctors[c].GetParameters();
                    if (p.Length == 0 || p[0].ParameterType != typeof(string)) continue;
                    // Among string-first constructors, the widest wins. The first one seen wins
                    // ties.
                    if (best == null || p.Length > best.GetParameters().Length) best = ctors[c];
                }
                if (best == null) { error = commandName + " has no constructor taking a string."; return false; }
                ParameterInfo[] pp = best.GetParameters();
                object[] args = new object[pp.Length];
                args[0] = payload;
                for (int i = 1; i < pp.Length; i++)
                {
                    // Every bool after the payload is set to true. Other parameters take their
                    // declared default, or else the type's zero value or null.
                    if (pp[i].ParameterType == typeof(bool)) args[i] = true;
                    else if (pp[i].HasDefaultValue) args[i] = pp[i].DefaultValue;
                    else args[i] = pp[i].ParameterType.IsValueType ? Activator.CreateInstance(pp[i].ParameterType) : null;
                }
                object cmd = best.Invoke(args);
                return DynamoReflect.ExecuteCommand(model, cmd, out error);
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        // Blank canvas for every graph build.
        //
        // Tries DynamoModel.ClearCurrentWorkspace, then the ViewModel's
        // MakeNewHomeWorkspace, and finally deletes every node.
        public static bool NewGraph(object model, out string error)
        {
            error = null;
            List<string> tried = new List<string>();

            try
            {
                MethodInfo clear = model.GetType().GetMethod("ClearCurrentWorkspace",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (clear != null)
                {
                    clear.Invoke(model, null);
                    // Success from ClearCurrentWorkspace returns at once, and the later fallbacks
                    // never run.
                    return true;
                }
                tried.Add("ClearCurrentWorkspace: not present");
            }
            catch (Exception ex) { tried.Add("ClearCurrentWorkspace: " + (ex.InnerException ?? ex).Message); }

            try
            {
                object viewModel = DynamoReflect.GetViewModel();
                if (viewModel != null)
                {
                    MethodInfo make = viewModel.GetType().GetMethod("MakeNewHomeWorkspace",
                        new Type[] { typeof(object) });
                    if (make != null)
                    {
                        make.Invoke(viewModel, new object[] { null });
                        return true;
                    }
                    tried.Add("MakeNewHomeWorkspace: not present");
                }
            }
            catch (Exception ex) { tried.Add("MakeNewHomeWorkspace: " + (ex.InnerException ?? ex).Message); }

            // Delete every node, then clear the file name so a later Save cannot
            // write the new build back over the previous graph's file.
            object workspace = DynamoReflect.Get(model, "CurrentWorkspace");
            List<object> nodeItems = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            // A workspace with no nodes is already blank, so this counts as success without
            // touching FileName.
            if (nodeItems.Count == 0) return true;
            List<Guid> all = new List<Guid>();
            for (int i = 0; i < nodeItems.Count; i++)
            {
                // 'GUID' not 'Guid' - NodeModel exposes the identifier in upper case.
                object g = DynamoReflect.Get(nodeItems[i], "GUID");
                if (g is Guid) all.Add((Guid)g);
            }
            string deleteError;
            object cmd = DynamoReflect.NewCommand("DeleteModelCommand",
                new Type[] { typeof(IEnumerable<Guid>) }, new object[] { all }, out deleteError);
            if (cmd != null && DynamoReflect.ExecuteCommand(model, cmd, out deleteError))
            {
                try
                {
                    PropertyInfo fn = workspace.GetType().GetProperty("FileName",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // FileName is cleared only after the delete succeeded.
                    if (fn != null && fn.CanWrite) fn.SetValue(workspace, string.Empty);
                }
                catch { }
                return true;
            }
            // Only when the delete-all fallback also fails is every attempt reported.
            tried.Add("delete-all fallback: " + deleteError);

            error = "Could not start a blank graph. Tried: " + string.Join("; ", tried.ToArray());
            return false;
        }

        public static string GetPythonEngine(object workspace, Guid nodeId)
        {
            object node = FindNode(workspace, nodeId);
            return node == null ? null : DynamoReflect.Str(node, "EngineName");
        }

        // Maps a requested Python engine name onto the one this Dynamo core ships:
        // 4.x and later name it PythonNet3, earlier versions CPython3.
        public static string ResolveEngineName(string requested)
        {
            // A blank or null request is returned as given rather than mapped.
            if (string.IsNullOrWhiteSpace(requested)) return requested;
            int major = 0;
            string version = DynamoReflect.DynamoCoreVersion;
            if (!string.IsNullOrEmpty(version))
            {
                string[] parts = version.Split('.');
                if (parts.Length > 0) int.TryParse(parts[0], out major);
            }
            // The major version comes from the first dotted part of the core version. For example,
            // "3.2.1" gives 3 and "4.0" gives 4. When the version is missing or not numeric, major
            // stays 0 and neither rewrite applies, so the requested name passes through unchanged.
            if (major >= 4 && string.Equals(requested, "CPython3", StringComparison.OrdinalIgnoreCase)) return "PythonNet3";
            // The lower bound major > 0 keeps an unknown version from rewriting PythonNet3 to
            // CPython3.
            if (major > 0 && major < 4 && string.Equals(requested, "PythonNet3", StringComparison.OrdinalIgnoreCase)) return "CPython3";
            return requested;
        }

        public static bool SetPythonEngine(object model, object workspace, Guid nodeId, string engine, out string error)
        {
            error = null;
            object node = FindNode(workspace, nodeId);
            if (node == null) { error = "No node with id " + nodeId.ToString() + " in the open graph."; return false; }
            // Only a node exposing EngineName is treated as a Python node here.
            if (node.GetType().GetProperty("EngineName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) == null)
            {
                error = "This node has no EngineName - it does not look like a Python node.";
                return false;
            }
            string setError;
            if (!SetNodeValue(model, nodeId, "EngineName", engine, out setError)) { error = setError; return false; }
            string now = DynamoReflect.Str(node, "EngineName");
            // The engine name is compared case-insensitively on read-back.
            if (string.Equals(now, engine, StringComparison.OrdinalIgnoreCase)) return true;
            error = "Dynamo accepted the engine change but the node still reports '" + now + "'. That engine may not be installed.";
            return false;
        }

        // True while the scheduler has work in progress or pending, or the
        // workspace has an evaluation pending.
        public static bool IsEvaluating()
        {
            object model = DynamoReflect.GetModel();
            if (model == null) return false;
            object scheduler = DynamoReflect.Get(model, "Scheduler");
            bool? inProgress = DynamoReflect.Bool(scheduler, "HasTaskInProgress");
            bool? pending = DynamoReflect.Bool(scheduler, "HasPendingTasks");
            // A scheduler flag that cannot be read counts as false, and so does a missing
            // scheduler.
            if (inProgress.GetValueOrDefault() || pending.GetValueOrDefault()) return true;
            // With the scheduler idle, the workspace's pending-evaluation flag decides. Missing
            // means false.
            return DynamoReflect.Bool(DynamoReflect.Get(model, "CurrentWorkspace"), "IsEvaluationPending").GetValueOrDefault();
        }

        // Every message the node is holding at this instant, joined, for
        // comparing before and after a change.
        //
        // Must never throw out: a throw from here would turn a successful run
        // into a reported failure.
        public static string ReadNodeMessageSignature(object workspace, Guid nodeId)
        {
            try
            {
                object node = FindNode(workspace, nodeId);
                // An unknown node gives an empty signature, never null, so comparisons stay plain
                // string equality.
                if (node == null) return "";
                List<object> infos = DynamoReflect.Items(DynamoReflect.Get(node, "NodeInfos"), 20);
                if (infos.Count == 0) { infos = DynamoReflect.Items(DynamoReflect.Get(node, "Infos"), 20); }
                // With no info entries, the tooltip stands in as the whole signature.
                if (infos.Count == 0) return DynamoReflect.Str(node, "ToolTipText") ?? "";
                StringBuilder sb = new StringBuilder();
                for (int m = 0; m < infos.Count; m++)
                {
                    string message = DynamoReflect.Str(infos[m], "Message");
                    if (string.IsNullOrEmpty(message)) { try { message = infos[m].ToString(); } catch { message = null; } }
                    // Each message ends with a newline. Empty messages are dropped so they cannot
                    // change the signature.
                    if (!string.IsNullOrEmpty(message)) sb.Append(message).Append('\n');
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        public static bool IsDropDown(object node)
        {
            if (node == null) return false;
            // A node counts as a dropdown when it has both SelectedIndex and Items. This test
            // decides both the read output and whether SetDropDown will act.
            return node.GetType().GetProperty("SelectedIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
                   && node.GetType().GetProperty("Items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null;
        }

        // Sets a dropdown by ENTRY INDEX or by entry NAME.
        //
        // nameOrIndex is an integer when it parses as one, otherwise an entry
        // NAME. Exact match wins, then case-insensitive, then the single entry
        // containing the text - 'containing' fails when it is ambiguous rather
        // than guessing.
        public static bool SetDropDown(object model, object workspace, Guid nodeId, string nameOrIndex, out string resolved, out string error)
        {
            resolved = null;
            error = null;
            object node = FindNode(workspace, nodeId);
            if (node == null) { error = "No node with id " + nodeId.ToString() + " in the open graph."; return false; }
            if (!IsDropDown(node)) { error = "That node is not a dropdown."; return false; }

            List<object> items = DynamoReflect.Items(DynamoReflect.Get(node, "Items"), 5000);
            if (items.Count == 0) { error = "The dropdown has no entries to choose from."; return false; }

            int index;
            // Text that parses as an integer is always taken as an index, even when an entry has
            // that number as its name. "-1" parses, so it reaches the range check and fails there.
            if (!int.TryParse((nameOrIndex ?? "").Trim(), out index))
            {
                // Name resolution returns -1 on every failure and has already filled error, so it
                // is returned as is.
                index = ResolveDropDownIndex(items, nameOrIndex, out error);
                if (index < 0) return false;
            }
            // Valid indices run from 0 to Count - 1. For example, with 5 entries, 5 is rejected.
            if (index < 0 || index >= items.Count)
            {
                error = "Index " + index.ToString() + " is outside the dropdown's " + items.Count.ToString() + " entries.";
                return false;
            }

            List<Guid> ids = new List<Guid> { nodeId };
            object cmd = DynamoReflect.NewCommand("UpdateModelValueCommand",
                new Type[] { typeof(Guid), typeof(IEnumerable<Guid>), typeof(string), typeof(string) },
                new object[] { Guid.Empty, ids, "Value", index.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                out error);
            if (cmd == null) return false;
            if (!DynamoReflect.ExecuteCommand(model, cmd, out error)) return false;

            // Read back rather than trusting the return: a command Dynamo accepts
            // and then ignores is otherwise indistinguishable from a good one.
            object selected = DynamoReflect.Get(node, "SelectedIndex");
            int got = -1;
            // The default of -1 means an unreadable SelectedIndex always fails the comparison
            // below.
            try { if (selected != null) got = Convert.ToInt32(selected); } catch { }
            // resolved is filled even when the read-back fails, so the caller can report what the
            // node actually holds.
            resolved = DynamoReflect.Str(node, "SelectedString");
            if (got != index)
            {
                error = "Dynamo accepted the selection but the dropdown still reports index " + got.ToString() + ".";
                return false;
            }
            return true;
        }

        private static int ResolveDropDownIndex(List<object> items, string name, out string error)
        {
            error = null;
            string wanted = (name ?? "").Trim();
            // Whitespace-only input is treated as no name at all.
            if (wanted.Length == 0) { error = "No dropdown entry name given."; return -1; }

            List<string> names = new List<string>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                string n = DynamoReflect.Str(items[i], "Name");
                // An item without a Name falls back to its ToString, and a null item becomes an
                // empty string. The name list therefore stays aligned index for index with items.
                if (string.IsNullOrEmpty(n)) { try { n = items[i] == null ? "" : items[i].ToString(); } catch { n = ""; } }
                names.Add(n ?? "");
            }
            // Matching rules run in this order: exact ordinal match, then case-insensitive
            // equality, then substring. The first hit in each rule wins, so duplicate names
            // resolve to the lowest index.
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], wanted, StringComparison.Ordinal)) return i;
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], wanted, StringComparison.OrdinalIgnoreCase)) return i;
            }
            List<int> matches = new List<int>();
            for (int i = 0; i < names.Count; i++)
            {
                if (names[i].IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(i);
            }
            // A substring match is accepted only when exactly one entry contains the text. Two or
            // more matches are reported back instead of guessed.
            if (matches.Count == 1) return matches[0];
            if (matches.Count > 1)
            {
                List<string> found = new List<string>();
                // At most six matching names are listed, and an ellipsis marks that more exist.
                for (int i = 0; i < matches.Count && i < 6; i++) found.Add(names[matches[i]]);
                error = "'" + wanted + "' matches " + matches.Count.ToString() + " entries (" + string.Join(", ", found.ToArray()) + (matches.Count > 6 ? ", …" : "") + "). Give the exact one.";
                return -1;
            }
            error = "No dropdown entry matching '" + wanted + "'.";
            return -1;
        }

        private static void AddNumber(Dictionary<string, object> target, string key, object value)
        {
            if (value == null) { return; }
            // Numbers are rounded to whole values using Math.Round's default to-even rule. For
            // example, 12.6 becomes 13 and 12.5 becomes 12. Values that are null or cannot be
            // converted leave the key absent.
            try { target[key] = Math.Round(Convert.ToDouble(value)); }
            catch { }
        }

        // WorkspaceModel.Annotations — the canvas groups. Member nodes are read
        // as GUIDs and bounds as rounded numbers. Everything is read by name and
        // defaulted, so a miss is never fatal.
        public static List<Dictionary<string, object>> ReadGroups(object workspace)
        {
            List<Dictionary<string, object>> groups = new List<Dictionary<string, object>>();
            List<object> annotations = DynamoReflect.Items(DynamoReflect.Get(workspace, "Annotations"), 200);
            for (int i = 0; i < annotations.Count; i++)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                object id = DynamoReflect.Get(annotations[i], "GUID");
                // A group id is kept as text, so its entry can be serialised without a Guid type.
                entry["id"] = id == null ? null : id.ToString();
                entry["text"] = DynamoReflect.Str(annotations[i], "AnnotationText");

                List<string> members = new List<string>();
                List<object> memberNodes = DynamoReflect.Items(DynamoReflect.Get(annotations[i], "Nodes"), 200);
                for (int m = 0; m < memberNodes.Count; m++)
                {
                    object gid = DynamoReflect.Get(memberNodes[m], "GUID");
                    if (gid != null) { members.Add(gid.ToString()); }
                }
                entry["nodeCount"] = members.Count;
                // nodeCount is always set. The nodes list appears only when at least one member
                // had a GUID.
                if (members.Count > 0) { entry["nodes"] = members; }

                AddNumber(entry, "x", DynamoReflect.Get(annotations[i], "X"));
                AddNumber(entry, "y", DynamoReflect.Get(annotations[i], "Y"));
                AddNumber(entry, "width", DynamoReflect.Get(annotations[i], "Width"));
                AddNumber(entry, "height", DynamoReflect.Get(annotations[i], "Height"));
                groups.Add(entry);
            }
            return groups;
        }

        // Dynamo groups what is selected, so the given nodes are selected, a
        // CreateAnnotationCommand is executed, and the prior selection is put
        // back afterwards.
        public static bool CreateGroup(object model, object workspace, List<Guid> nodeIds, string text, out string error)
        {
            error = null;
            if (nodeIds == null || nodeIds.Count == 0) { error = "No nodes given to group."; return false; }

            // Resolve everything BEFORE touching the selection, so a bad id
            // cannot strand the canvas with a half-set selection.
            List<object> members = new List<object>();
            for (int i = 0; i < nodeIds.Count; i++)
            {
                object n = FindNode(workspace, nodeIds[i]);
                if (n == null) { error = "No node with id " + nodeIds[i].ToString() + " in the open graph."; return false; }
                members.Add(n);
            }

            object selection = GetSelectionCollection();
            if (selection == null)
            {
                error = "Dynamo's selection is not reachable on this build.";
                return false;
            }

            // The prior selection is restored even on failure.
            List<object> priorSelection = DynamoReflect.Items(selection, 500);
            try
            {
                // Dynamo groups whatever is selected, so the selection must hold exactly the
                // members when the command runs.
                if (!SelectOnly(selection, members, out error)) return false;
                object cmd = DynamoReflect.NewCommand("CreateAnnotationCommand",
                    new Type[] { typeof(Guid), typeof(string), typeof(double), typeof(double), typeof(bool) },
                    new object[] { Guid.NewGuid(), text ?? "Group", 0.0, 0.0, true },
                    out error);
                if (cmd == null) return false;
                if (!DynamoReflect.ExecuteCommand(model, cmd, out error)) return false;
            }
            finally
            {
                string scratch;
                // The restore runs on every exit from the try, including the early returns. Its
                // own error is discarded so it cannot mask the real one.
                SelectOnly(selection, priorSelection, out scratch);
            }
            // Verify: a group must exist that carries the requested text and
            // holds as many nodes as were selected.
            List<Dictionary<string, object>> after = ReadGroups(workspace);
            for (int i = 0; i < after.Count; i++)
            {
                // A group counts as created when its text matches exactly and its member count
                // equals the number of nodes requested. No group id is compared.
                object count = after[i].ContainsKey("nodeCount") ? after[i]["nodeCount"] : 0;
                if (string.Equals(Convert.ToString(after[i]["text"]), text ?? "Group", StringComparison.Ordinal)
                    && Convert.ToInt32(count) == members.Count)
                    return true;
            }
            error = "Dynamo accepted the group command but no group holding those " + members.Count.ToString() + " nodes appeared.";
            return false;
        }

        // Nodes whose bounds overlap a group they do not belong to. Members of a
        // group are skipped on purpose: they overlap it by definition.
        public static List<string> FindNodesInsideForeignGroups(object workspace)
        {
            List<string> offenders = new List<string>();
            List<object> groups = DynamoReflect.Items(DynamoReflect.Get(workspace, "Annotations"), 200);
            if (groups.Count == 0) return offenders;
            List<object> nodes = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);

            for (int g = 0; g < groups.Count; g++)
            {
                double gx, gy, gw, gh;
                // A group without readable bounds, or with zero or negative width or height, is
                // skipped, because it cannot contain anything.
                if (!Rect(groups[g], out gx, out gy, out gw, out gh) || (gw <= 0) || (gh <= 0)) continue;

                HashSet<string> mine = new HashSet<string>(StringComparer.Ordinal);
                List<object> members = DynamoReflect.Items(DynamoReflect.Get(groups[g], "Nodes"), 200);
                for (int m = 0; m < members.Count; m++)
                {
                    object gid = DynamoReflect.Get(members[m], "GUID");
                    if (gid != null) mine.Add(gid.ToString());
                }

                string groupText = DynamoReflect.Str(groups[g], "AnnotationText");
                for (int n = 0; n < nodes.Count; n++)
                {
                    object nid = DynamoReflect.Get(nodes[n], "GUID");
                    // A node is only tested against groups it is not a member of. Membership is
                    // compared as GUID strings.
                    if (nid == null || mine.Contains(nid.ToString())) continue;
                    double nx, ny, nw, nh;
                    if (!Rect(nodes[n], out nx, out ny, out nw, out nh)) continue;
                    // Overlap uses strict inequalities, so rectangles that only share an edge do
                    // not count. For example, a node spanning x 0..100 and a group starting at x
                    // 100 do not overlap.
                    bool overlaps = nx < gx + gw && nx + nw > gx && ny < gy + gh && ny + nh > gy;
                    if (overlaps)
                    {
                        // Each offender line uses the node's Name, or its GUID when the node has
                        // no Name. A node overlapping two foreign groups appears twice.
                        string nm = DynamoReflect.Str(nodes[n], "Name") ?? nid.ToString();
                        offenders.Add(nm + " overlaps group '" + (groupText ?? "?") + "' without being in it");
                    }
                }
            }
            return offenders;
        }

        private static bool Rect(object model, out double x, out double y, out double w, out double h)
        {
            x = y = w = h = 0;
            try
            {
                object ox = DynamoReflect.Get(model, "X"), oy = DynamoReflect.Get(model, "Y");
                object ow = DynamoReflect.Get(model, "Width"), oh = DynamoReflect.Get(model, "Height");
                if (ox == null || oy == null || ow == null || oh == null) return false;
                x = Convert.ToDouble(ox); y = Convert.ToDouble(oy);
                w = Convert.ToDouble(ow); h = Convert.ToDouble(oh);
                return true;
            }
            catch { return false; }
        }

        // Removes a group through WorkspaceModel.RemoveGroup.
        public static bool DeleteGroup(object workspace, Guid groupId, out string error)
        {
            error = null;
            List<object> groups = DynamoReflect.Items(DynamoReflect.Get(workspace, "Annotations"), 200);
            for (int i = 0; i < groups.Count; i++)
            {
                object gid = DynamoReflect.Get(groups[i], "GUID");
                if (!(gid is Guid) || (Guid)gid != groupId) continue;
                try
                {
                    MethodInfo remove = workspace.GetType().GetMethod("RemoveGroup",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new Type[] { groups[i].GetType() }, null);
                    if (remove == null)
                    {
                        MethodInfo[] all = workspace.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        for (int m = 0; m < all.Length; m++)
                        {
                            if (all[m].Name == "RemoveGroup" && all[m].GetParameters().Length == 1) { remove = all[m]; break; }
                        }
                    }
                    if (remove == null) { error = "WorkspaceModel.RemoveGroup not present on this Dynamo build."; return false; }
                    // Only the first group with the matching id is removed, and the call returns
                    // at once.
                    remove.Invoke(workspace, new object[] { groups[i] });
                    return true;
                }
                catch (Exception ex)
                {
                    Exception inner = ex.InnerException ?? ex;
                    error = inner.GetType().Name + ": " + inner.Message;
                    return false;
                }
            }
            error = "No group with id " + groupId.ToString() + " on the canvas.";
            return false;
        }

        // DynamoSelection.Instance.Selection - the collection of selected items.
        private static object GetSelectionCollection()
        {
            try
            {
                // The type is looked up by its assembly-qualified name in DynamoCore. A null
                // return means that assembly or type is not loaded.
                Type t = Type.GetType("Dynamo.Selection.DynamoSelection, DynamoCore", false);
                if (t == null) return null;
                return DynamoReflect.Get(DynamoReflect.GetStatic(t, "Instance"), "Selection");
            }
            catch { return null; }
        }

        private static bool SelectOnly(object selection, List<object> items, out string error)
        {
            error = null;
            try
            {
                // Plain collection operations on the selection, reached by
                // reflection.
                MethodInfo clear = selection.GetType().GetMethod("Clear",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                // Clear runs before the empty check, so passing an empty list leaves the selection
                // empty. CreateGroup relies on that when restoring an empty prior selection.
                if (clear != null) clear.Invoke(selection, null);

                if (items == null || items.Count == 0) return true;

                MethodInfo[] all = selection.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo add = null;
                for (int m = 0; m < all.Length; m++)
                {
                    // Add is taken as the first single-argument overload found, and every item
                    // goes through that one method.
                    if (all[m].Name == "Add" && all[m].GetParameters().Length == 1) { add = all[m]; break; }
                }
                if (add == null) { error = "Dynamo's selection has no single-argument Add on this build."; return false; }
                for (int i = 0; i < items.Count; i++) add.Invoke(selection, new object[] { items[i] });
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        public static object FindNode(object workspace, Guid id)
        {
            // Lookup is a linear scan over at most 100000 nodes. A duplicate GUID returns the
            // first node.
            List<object> nodes = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            for (int i = 0; i < nodes.Count; i++)
            {
                object guid = DynamoReflect.Get(nodes[i], "GUID");
                if (guid is Guid && (Guid)guid == id) { return nodes[i]; }
            }
            return null;
        }

        // The open graph: workspace settings, counts, groups and nodes, or a
        // single node when nodeId is given.
        public static Dictionary<string, object> ReadGraph(object model, int maxNodes, bool includeValues, string nodeId = null)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            object workspace = DynamoReflect.Get(model, "CurrentWorkspace");
            if (workspace == null) { result["error"] = "Dynamo has no current workspace."; return result; }

            // Single-node mode, addressed by id.
            if (!string.IsNullOrWhiteSpace(nodeId))
            {
                Guid one;
                // The id must parse as a GUID. Surrounding whitespace is trimmed first.
                if (!Guid.TryParse(nodeId.Trim(), out one))
                {
                    result["error"] = "nodeId '" + nodeId + "' is not a GUID. Node ids come from a full dynamo_graph read.";
                    return result;
                }
                object found = FindNode(workspace, one);
                if (found == null) { result["error"] = "No node with id " + one.ToString() + " in the open graph."; return result; }

                // The workspace's own engine controller is preferred. The model's is used only
                // when the workspace has none.
                object engine = DynamoReflect.Get(workspace, "EngineController") ?? DynamoReflect.Get(model, "EngineController");
                // nodeCount still reports the whole graph in single-node mode.
                result["nodeCount"] = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000).Count;
                result["nodesReturned"] = 1;
                // Single-node mode passes a cap of 0, so the whole Python script is returned. The
                // truncation note in ReadNode points callers here for that reason.
                result["node"] = ReadNode(found, includeValues, engine, 0);
                return result;
            }

            object runSettings = DynamoReflect.Get(workspace, "RunSettings");
            Dictionary<string, object> ws = new Dictionary<string, object>();
            ws["name"] = DynamoReflect.Str(workspace, "Name");
            ws["filePath"] = DynamoReflect.Str(workspace, "FileName");
            ws["hasUnsavedChanges"] = DynamoReflect.Bool(workspace, "HasUnsavedChanges");
            ws["isReadOnly"] = DynamoReflect.Bool(workspace, "IsReadOnly");
            ws["runType"] = DynamoReflect.Str(runSettings, "RunType");
            ws["runEnabled"] = DynamoReflect.Bool(runSettings, "RunEnabled");
            result["workspace"] = ws;

            // Every node is READ; only the RETURNED list is capped, and erroring
            // nodes are carried first so a capped read never hides them.
            List<object> items = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            List<object> links = DynamoReflect.Items(DynamoReflect.Get(workspace, "Connectors"), 100000);
            object enginePer = DynamoReflect.Get(workspace, "EngineController") ?? DynamoReflect.Get(model, "EngineController");
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
            int errorCount = 0, warnCount = 0;
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> entry = ReadNode(items[i], includeValues, enginePer, GRAPH_SCRIPT_CAP);
                string state = entry.ContainsKey("state") ? entry["state"] as string : null;
                bool inError = string.Equals(state, "Error", StringComparison.OrdinalIgnoreCase);
                bool inWarn = string.Equals(state, "Warning", StringComparison.OrdinalIgnoreCase);
                object frozenErr = entry.ContainsKey("isInErrorState") ? entry["isInErrorState"] : null;
                // A node whose IsInErrorState reads true counts as an error even when its State
                // text says otherwise. It is then not also counted as a warning.
                if (frozenErr is bool && (bool)frozenErr) inError = true;
                if (inError) errorCount++;
                else if (inWarn) warnCount++;
                // Priority 0 marks nodes with an error or warning, and 1 marks all others. This
                // key exists only for the capping passes below and is stripped before the list is
                // returned.
                entry["__priority"] = (inError || inWarn) ? 0 : 1;
                all.Add(entry);
            }
            // A maxNodes of zero or below is raised to 1, so a read always returns at least one
            // node when the graph has any.
            if (maxNodes < 1) { maxNodes = 1; }
            List<Dictionary<string, object>> capped = new List<Dictionary<string, object>>();
            // Two passes keep the cap from hiding problems. Pass 0 takes the error and warning
            // nodes, and pass 1 fills whatever room is left with the rest. Each pass keeps the
            // workspace order. For example, with maxNodes 3 and nodes [ok A, error B, ok C,
            // warning D, ok E], the result is B, D, A.
            for (int pass = 0; pass <= 1 && capped.Count < maxNodes; pass++)
            {
                for (int i = 0; i < all.Count && capped.Count < maxNodes; i++)
                {
                    if ((int)all[i]["__priority"] == pass) capped.Add(all[i]);
                }
            }
            // The temporary key is removed only from the returned entries. Entries dropped by the
            // cap are discarded anyway.
            for (int i = 0; i < capped.Count; i++) { capped[i].Remove("__priority"); }

            result["nodeCount"] = items.Count;
            result["connectorCount"] = links.Count;
            result["errorCount"] = errorCount;
            result["warningCount"] = warnCount;
            result["nodesReturned"] = capped.Count;

            // Groups are read in the same call as the nodes they wrap.
            List<Dictionary<string, object>> groups = ReadGroups(workspace);
            if (groups.Count > 0) { result["groups"] = groups; }

            // Truncation is judged against every node read, not just the returned ones. A graph of
            // exactly maxNodes nodes is therefore not flagged.
            if (capped.Count < items.Count)
            {
                result["truncated"] = true;
                result["truncationNote"] = "Showing " + capped.Count.ToString() + " of " + items.Count.ToString()
                    + " nodes; every node with an error or warning is included. Raise maxNodes to see more.";
            }
            result["nodes"] = capped;
            return result;
        }

        // The nodes currently selected on the Dynamo canvas.
        //
        // It shares ReadNode with the whole-graph read, so a selected node
        // carries exactly the same fields a graph read would give it. Selection
        // is read per node through its IsSelected property.
        public static Dictionary<string, object> ReadSelection(object model, int maxNodes, bool includeValues)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            object workspace = DynamoReflect.Get(model, "CurrentWorkspace");
            if (workspace == null) { result["error"] = "Dynamo has no current workspace."; return result; }

            List<object> items = DynamoReflect.Items(DynamoReflect.Get(workspace, "Nodes"), 100000);
            List<object> selected = new List<object>();
            for (int i = 0; i < items.Count; i++)
            {
                // A node whose IsSelected cannot be read counts as not selected.
                bool? sel = DynamoReflect.Bool(items[i], "IsSelected");
                if (sel.HasValue && sel.Value) selected.Add(items[i]);
            }

            result["graphNodeCount"] = items.Count;
            result["selectedCount"] = selected.Count;

            if (selected.Count == 0)
            {
                result["nodes"] = new List<Dictionary<string, object>>();
                result["note"] = "Nothing is selected on the Dynamo canvas. Ask the user to click the node(s) they mean, or read the whole graph with dynamo_graph.";
                return result;
            }

            if (maxNodes < 1) { maxNodes = 1; }
            // A single selected node gets the full script; with several selected the
            // cap applies each, or the response stops being readable.
            int scriptCap = selected.Count == 1 ? 0 : GRAPH_SCRIPT_CAP;

            object engine = DynamoReflect.Get(workspace, "EngineController") ?? DynamoReflect.Get(model, "EngineController");
            List<Dictionary<string, object>> nodes = new List<Dictionary<string, object>>();
            // The cap stops reading once maxNodes entries are built, keeping the workspace order
            // of the nodes.
            for (int i = 0; i < selected.Count && nodes.Count < maxNodes; i++)
            {
                nodes.Add(ReadNode(selected[i], includeValues, engine, scriptCap));
            }
            result["nodes"] = nodes;

            if (nodes.Count < selected.Count)
            {
                result["truncated"] = true;
                result["truncationNote"] = "Showing " + nodes.Count.ToString() + " of " + selected.Count.ToString() + " selected nodes. Raise maxNodes to see more.";
            }
            return result;
        }

        // The value mirrored on each output port, keyed by output port name.
        //
        // Each port's AST identifier is looked up in the engine's mirror; ports
        // with nothing to show are skipped, and null comes back when none had a
        // value.
        private static List<KeyValuePair<string, string>> ReadPortValues(object node, object engine)
        {
            if (node == null || engine == null) return null;
            // At most 8 output ports are read.
            List<object> outPorts = DynamoReflect.Items(DynamoReflect.Get(node, "OutPorts"), MAX_PORTS_READ);
            if (outPorts.Count == 0) return null;

            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < outPorts.Count; i++)
            {
                // A port with no AST identifier has nothing to look up and is skipped.
                string astId = DynamoReflect.Str(DynamoReflect.Call(node, "GetAstIdentifierForOutputIndex", i), "Value");
                if (string.IsNullOrEmpty(astId)) continue;
                object mirror = DynamoReflect.Call(engine, "GetMirror", astId);
                if (mirror == null) continue;
                object mdata = DynamoReflect.Call(mirror, "GetData");
                string text = DynamoReflect.MirrorText(mdata);
                if (string.IsNullOrEmpty(text)) continue;
                string name = DynamoReflect.Str(outPorts[i], "Name");
                // A port without a name is keyed by position. For example, the third port becomes
                // "out2".
                if (string.IsNullOrEmpty(name)) { name = "out" + i.ToString(); }
                // Each port value is cut to 400 characters.
                values.Add(new KeyValuePair<string, string>(name, DynamoReflect.Truncate(text, 400)));
            }
            return values.Count > 0 ? values : null;
        }

        // The body of a Python node: the first non-empty of Script, Text and
        // ScriptContent.
        private static string ReadPythonSource(object node)
        {
            string[] names = new string[] { "Script", "Text", "ScriptContent" };
            for (int i = 0; i < names.Length; i++)
            {
                string value = DynamoReflect.Str(node, names[i]);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return null;
        }

        private static Dictionary<string, object> ReadNode(object node, bool includeValues, object engine, int scriptCap)
        {
            Dictionary<string, object> entry = new Dictionary<string, object>();
            object guid = DynamoReflect.Get(node, "GUID");
            entry["id"] = guid == null ? null : guid.ToString();
            entry["type"] = node == null ? null : node.GetType().Name;
            string nodeName = DynamoReflect.Str(node, "Name");
            // NickName is used only when Name is empty.
            if (string.IsNullOrEmpty(nodeName)) { nodeName = DynamoReflect.Str(node, "NickName"); }
            entry["name"] = nodeName;
            entry["state"] = DynamoReflect.Str(node, "State");
            bool? inError = DynamoReflect.Bool(node, "IsInErrorState");
            if (inError.HasValue) { entry["isInErrorState"] = inError.Value; }
            bool? frozen = DynamoReflect.Bool(node, "IsFrozen");
            // isFrozen is written only when true, so an absent key means not frozen or unknown.
            if (frozen.HasValue && frozen.Value) { entry["isFrozen"] = true; }

            AddNumber(entry, "x", DynamoReflect.Get(node, "X"));
            AddNumber(entry, "y", DynamoReflect.Get(node, "Y"));
            AddNumber(entry, "width", DynamoReflect.Get(node, "Width"));
            AddNumber(entry, "height", DynamoReflect.Get(node, "Height"));

            if (IsDropDown(node))
            {
                entry["isDropDown"] = true;
                // SelectedString is the entry the node is currently holding.
                string selectedName = DynamoReflect.Str(node, "SelectedString");
                if (!string.IsNullOrEmpty(selectedName)) { entry["selected"] = selectedName; }
                else { entry["selected"] = null; }
                // An index below zero means nothing is selected.
                object dropIndex = DynamoReflect.Get(node, "SelectedIndex");
                bool unselected = true;
                // SelectedIndex defaults to unselected when it cannot be read.
                try { unselected = dropIndex == null || Convert.ToInt32(dropIndex) < 0; }
                catch { }
                if (unselected)
                {
                    entry["dropDownNote"] = "Nothing is selected, so everything downstream of this node evaluates to null. Choose one with set_value (property 'Value') using the entry's NAME.";
                }
            }

            string pyCode = DynamoReflect.Str(node, "Code");
            // Code is reported whenever the node has it, whether or not it looks like Python.
            if (!string.IsNullOrEmpty(pyCode)) { entry["code"] = pyCode; }
            string engineName = DynamoReflect.Str(node, "EngineName");
            string typeName = node == null ? "" : node.GetType().Name;
            // A node counts as Python when it reports an engine name or its type name contains
            // "Python" in any case.
            if (!string.IsNullOrEmpty(engineName) || typeName.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!string.IsNullOrEmpty(engineName)) { entry["pythonEngine"] = engineName; }
                string script = ReadPythonSource(node);
                if (!string.IsNullOrEmpty(script))
                {
                    // When cut, the entry carries the full length and a note pointing to the
                    // single-node read.
                    if (scriptCap > 0 && script.Length > scriptCap)
                    {
                        entry["script"] = script.Substring(0, scriptCap);
                        entry["scriptTruncated"] = true;
                        entry["scriptLength"] = script.Length;
                        entry["scriptNote"] = "Truncated. Call dynamo_graph with nodeId=\"" + (entry.ContainsKey("id") ? entry["id"] as string : "") + "\" to read the whole script.";
                    }
                    else { entry["script"] = script; }
                }
            }

            if (includeValues)
            {
                // Read per output port - see ReadPortValues.
                List<KeyValuePair<string, string>> portValues = ReadPortValues(node, engine);
                if (portValues != null)
                {
                    // value always holds the first port's text. The values map is added only when
                    // two or more ports had something to show.
                    entry["value"] = portValues[0].Value;
                    if (portValues.Count > 1)
                    {
                        Dictionary<string, object> byName = new Dictionary<string, object>();
                        for (int p = 0; p < portValues.Count; p++) { byName[portValues[p].Key] = portValues[p].Value; }
                        entry["values"] = byName;
                    }
                }
                else
                {
                    // With no port values, the node's cached value is used instead, capped at 400
                    // characters.
                    string value = DynamoReflect.MirrorText(DynamoReflect.Get(node, "CachedValue"));
                    if (!string.IsNullOrEmpty(value)) { entry["value"] = DynamoReflect.Truncate(value, 400); }
                }
            }
            List<object> infos = DynamoReflect.Items(DynamoReflect.Get(node, "NodeInfos"), 20);
            if (infos.Count == 0) { infos = DynamoReflect.Items(DynamoReflect.Get(node, "Infos"), 20); }
            // The tooltip is used only when there are no info entries, and then as the single
            // message.
            if (infos.Count == 0)
            {
                string tip = DynamoReflect.Str(node, "ToolTipText");
                if (!string.IsNullOrWhiteSpace(tip)) { entry["messages"] = new List<string>{ tip }; }
            }
            if (infos.Count > 0)
            {
                List<string> messages = new List<string>();
                for (int m = 0; m < infos.Count; m++)
                {
                    string message = DynamoReflect.Str(infos[m], "Message");
                    if (string.IsNullOrEmpty(message)) { try { message = infos[m].ToString(); } catch { message = null; } }
                    string severity = DynamoReflect.Str(infos[m], "State");
                    // Each message is prefixed by its severity when one is readable.
                    if (!string.IsNullOrEmpty(message)) { messages.Add(string.IsNullOrEmpty(severity) ? message : severity + ": " + message); }
                }
                if (messages.Count > 0) { entry["messages"] = messages; }
            }
            return entry;
        }

        // Hard cap on how many output ports are walked per node; each one is a
        // synchronous mirror round-trip.
        private const int MAX_PORTS_READ = 8;
        // Python scripts up to this length ride along fully; beyond it the entry
        // is cut and says so.
        private const int GRAPH_SCRIPT_CAP = 1200;

        /// <summary>
        /// Snapshot returned by GetStatus. Reason explains why Running is false, and Model is only
        /// set when Running is true.
        /// </summary>
        internal sealed class DynamoStatus
        {
            public bool Installed;
            public bool Running;
            public string ModelState;
            public bool ModelStateAvailable;
            public string Reason;
            public object Model;
            public string DynamoRevitVersion;
            public string DynamoCoreVersion;
            public string Location;
            public bool Headless;
        }
    }
}
