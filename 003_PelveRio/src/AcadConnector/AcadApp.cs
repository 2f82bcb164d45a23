/*
 * Bootstraps the connector plug-in inside AutoCAD or Civil 3D and exposes its commands. Initialize
 * loads configuration into ConnectorHost, begins the licence check, prepares the bridges, creates
 * the listener and may start it, then builds the ribbon and attaches quit and document events.
 * Terminate detaches those events and shuts the pieces down. The static _listener is shared by the
 * lifecycle code, the commands and the ribbon status, and two flags stop event subscriptions from
 * being added or removed twice. Document events keep CadDocState set to one open drawing's file
 * name, and quit events release the Dynamo bridge before the process exits.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using PelveRio.AcadConnector.Core;
using DynamoBridge = PelveRio.AIConnector.Core.DynamoBridge;
using PelveRio.AcadConnector.Licensing;
using PelveRio.AcadConnector.Session;
using PelveRio.AcadConnector.UI;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace PelveRio.AcadConnector;

/// <summary>
/// Entry point loaded by AutoCAD / Civil 3D: loads configuration, starts the listener,
/// builds the ribbon and registers the plug-in's commands.
/// </summary>
public sealed class AcadApp : IExtensionApplication
{
    /// <summary>
    /// Held statically so commands, ribbon and lifecycle code share one listener; it stays null if
    /// Initialize failed before creating it, and the connect command then creates one on demand.
    /// </summary>
    private static AcadMcpListener? _listener;
    /// <summary>
    /// True only once all three quit subscriptions have succeeded; it makes HookQuit and UnhookQuit
    /// safe to call repeatedly.
    /// </summary>
    private static bool _quitHooked;
    /// <summary>
    /// Same role as _quitHooked, for the three document-manager events.
    /// </summary>
    private static bool _docHooked;

    public void Initialize()
    {
        // Any exception is logged and ends initialization at that step, so later steps such as the
        // ribbon and the hooks are skipped.
        try
        {
            // Loaded first because AutoStart below and the port note in the connect command both
            // read ConnectorHost.Config.
            ConnectorHost.Config = PilotConfiguration.Load();
            LicenseGate.BeginInitialCheck();
            BridgeInstaller.Ensure();
            AcadApiBridge.Initialize();
            _listener = new AcadMcpListener();
            // Published through ConnectorHost as well as kept in _listener.
            ConnectorHost.Listener = _listener;
            // The listener starts only when AutoStart is set; otherwise it stays stopped until
            // VELMETIX_CADCONNECT starts it.
            if (ConnectorHost.Config.AutoStart) _listener.Start();
            TryBuildRibbon();
            HookDocumentState();
            HookQuit();
            PocLog.Info("VELMETIX CAD Pilot initialized.");
        }
        catch (Exception ex) { PocLog.Error("Initialize failed.", ex); }
    }

    public void Terminate()
    {
        // Errors are swallowed so unloading is never interrupted; a step that throws skips the
        // ones after it.
        try
        {
            UnhookDocumentState();
            UnhookQuit();
            // The quit handlers may already have called this, so it can run more than once during
            // one shutdown.
            DynamoBridge.ShutdownIfWeStartedIt();
            if (_listener != null) _listener.Stop();
            AcadApiBridge.Shutdown();
        }
        catch { }
    }

    // ------------------------------------------------------------- quit ---

    private static void HookQuit()
    {
        if (_quitHooked) return;
        try
        {
            CadApp.BeginQuit += OnBeginQuit;
            CadApp.QuitWillStart += OnQuitWillStart;
            CadApp.QuitAborted += OnQuitAborted;
            // Reached only when all three subscriptions succeeded; otherwise the flag stays false.
            _quitHooked = true;
            PocLog.Info("Quit hooks attached (BeginQuit, QuitWillStart, QuitAborted).");
        }
        catch (Exception ex) { PocLog.Warn("Quit hook failed: " + ex.Message); }
    }

    private static void UnhookQuit()
    {
        if (!_quitHooked) return;
        try
        {
            CadApp.BeginQuit -= OnBeginQuit;
            CadApp.QuitWillStart -= OnQuitWillStart;
            CadApp.QuitAborted -= OnQuitAborted;
        }
        catch { }
        // Cleared even if removal threw, so a later HookQuit subscribes again.
        _quitHooked = false;
    }

    /// <summary>
    /// Logs whether another handler has already vetoed the quit, then releases the Dynamo bridge;
    /// it never vetoes the quit itself.
    /// </summary>
    private static void OnBeginQuit(object sender, BeginQuitEventArgs e)
    {
        try
        {
            PocLog.Info("BeginQuit - releasing anything that would hold the process open."
                        + (e != null && e.IsVetoed ? " (already vetoed by someone else)" : ""));
            DynamoBridge.ShutdownIfWeStartedIt();
        }
        catch (Exception ex) { PocLog.Warn("BeginQuit handler failed: " + ex.Message); }
    }

    /// <summary>
    /// Repeats the release for the later quit stage, so the bridge is freed whichever quit event
    /// fires.
    /// </summary>
    private static void OnQuitWillStart(object sender, EventArgs e)
    {
        try
        {
            PocLog.Info("QuitWillStart - releasing anything that would hold the process open.");
            DynamoBridge.ShutdownIfWeStartedIt();
        }
        catch (Exception ex) { PocLog.Warn("QuitWillStart handler failed: " + ex.Message); }
    }

    /// <summary>
    /// Only logs; nothing released by the earlier handlers is restarted.
    /// </summary>
    private static void OnQuitAborted(object sender, EventArgs e)
    {
        try { PocLog.Info("QuitAborted - something called the shutdown off."); }
        catch { }
    }

    // --------------------------------------------------- document state ---

    private static void HookDocumentState()
    {
        if (_docHooked) return;
        try
        {
            var dm = CadApp.DocumentManager;
            dm.DocumentActivated += OnCadDocumentActivated;
            dm.DocumentCreated += OnCadDocumentCreated;
            dm.DocumentDestroyed += OnCadDocumentDestroyed;
            _docHooked = true;
            // Seeds CadDocState from the documents open at hook time instead of waiting for the
            // next event.
            RefreshDocState();
        }
        catch (Exception ex) { PocLog.Warn("Document state hook failed: " + ex.Message); }
    }

    private static void UnhookDocumentState()
    {
        if (!_docHooked) return;
        try
        {
            var dm = CadApp.DocumentManager;
            dm.DocumentActivated -= OnCadDocumentActivated;
            dm.DocumentCreated -= OnCadDocumentCreated;
            dm.DocumentDestroyed -= OnCadDocumentDestroyed;
        }
        catch { }
        _docHooked = false;
    }

    /// <summary>
    /// Uses the event's document name directly; when it is missing or unreadable, it falls back to
    /// scanning the document manager.
    /// </summary>
    private static void OnCadDocumentActivated(object s, DocumentCollectionEventArgs e)
    {
        try
        {
            string? name = SafeDocName(e != null ? e.Document : null);
            if (!string.IsNullOrEmpty(name)) CadDocState.SetActive(name);
            else RefreshDocState();
        }
        catch { }
    }

    /// <summary>
    /// A newly created drawing becomes the active name, with the same fallback.
    /// </summary>
    private static void OnCadDocumentCreated(object s, DocumentCollectionEventArgs e)
    {
        try
        {
            string? name = SafeDocName(e != null ? e.Document : null);
            if (!string.IsNullOrEmpty(name)) CadDocState.SetActive(name);
            else RefreshDocState();
        }
        catch { }
    }

    /// <summary>
    /// The destroyed document's name is not used; the state is recomputed from what remains, and
    /// RefreshDocState catches its own errors.
    /// </summary>
    private static void OnCadDocumentDestroyed(object s, DocumentDestroyedEventArgs e)
    {
        RefreshDocState();
    }

    /// <summary>
    /// Picks a name in priority order: the MDI active document, then the first open document with a
    /// readable name, otherwise it clears the state. For example, with no active document and A.dwg
    /// then B.dwg in the collection, it sets A.dwg.
    /// </summary>
    private static void RefreshDocState()
    {
        try
        {
            var dm = CadApp.DocumentManager;
            string? active = SafeDocName(dm.MdiActiveDocument);
            if (!string.IsNullOrEmpty(active))
            {
                CadDocState.SetActive(active);
                return;
            }
            foreach (Document d in dm)
            {
                string? name = SafeDocName(d);
                if (!string.IsNullOrEmpty(name))
                {
                    CadDocState.SetActive(name);
                    return;
                }
            }
            CadDocState.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Returns only the file-name part, or null for a null document, a blank name or a Name getter
    /// that throws. For example, "C:\proj\plan.dwg" gives "plan.dwg"; if GetFileName rejects the
    /// string, the full name is returned instead.
    /// </summary>
    private static string? SafeDocName(Document? d)
    {
        if (d == null) return null;
        try
        {
            string name = d.Name;
            if (string.IsNullOrWhiteSpace(name)) return null;
            try { return System.IO.Path.GetFileName(name); }
            catch { return name; }
        }
        catch { return null; }
    }

    // --------------------------------------------------------- commands ---

    [CommandMethod("VELMETIX_CADCONNECT")]
    public void CadConnect()
    {
        var doc = CadApp.DocumentManager.MdiActiveDocument;
        Editor? ed = doc != null ? doc.Editor : null;
        // Covers the case where Initialize failed before the listener was created.
        _listener ??= new AcadMcpListener();
        // Acts as a toggle: stopping needs no licence, starting does.
        if (_listener.IsRunning)
        {
            _listener.Stop();
            ed?.WriteMessage("\nVELMETIX CAD Pilot: listener STOPPED.\n");
        }
        else
        {
            // Without activation it returns before the ribbon status update at the end.
            if (!LicenseGate.EnsureActivated()) return;
            bool started = _listener.Start();
            if (ed != null)
            {
                ed.WriteMessage(started
                    ? "\nVELMETIX CAD Pilot: listener STARTED on http://localhost:" + _listener.Port + "/\n"
                    : "\nVELMETIX CAD Pilot: failed to start listener (see poc.log).\n");
                // A missing configuration gives 0, which turns off the port note below.
                int configuredPort = ConnectorHost.Config != null ? ConnectorHost.Config.Port : 0;
                // A started listener on a port other than the configured one is reported as the
                // configured port being taken; for example, configured 5000 but listening on 5001
                // prints the note.
                if (started && configuredPort > 0 && _listener.Port != configuredPort)
                {
                    ed.WriteMessage("  Note: port " + configuredPort + " is used by another AutoCAD/Civil window. With the default\n"
                        + "  single-server Claude setup, Claude talks to that window while it is open; if it closes,\n"
                        + "  Claude reaches this one automatically within a few seconds. To drive several windows\n"
                        + "  at once, enable Multi-instance in VELMETIX_CADSETTINGS > Setup Guide.\n");
                }
            }
        }
        // Runs after either branch, so the ribbon shows the listener's actual state, including
        // after a failed start.
        PilotRibbon.UpdateStatus(_listener.IsRunning, _listener.Port);
    }

    [CommandMethod("VELMETIX_CADSETTINGS")]
    public void CadSettings()
    {
        if (!LicenseGate.EnsureActivated()) return;
        try { CadApp.ShowModelessWindow(new CadPilotSettingsWindow()); }
        catch (Exception ex) { PocLog.Error("Settings window failed to open.", ex); }
    }

    [CommandMethod("VELMETIX_CADCHAT")]
    public void CadChat()
    {
        if (!LicenseGate.EnsureActivated()) return;
        try { CadChatPalette.Toggle(); }
        catch (Exception ex) { PocLog.Error("Chat palette command failed.", ex); }
    }

    [CommandMethod("VELMETIX_CADSTATUS")]
    public void CadStatus()
    {
        var doc = CadApp.DocumentManager.MdiActiveDocument;
        Editor? ed = doc != null ? doc.Editor : null;
        // Nothing is printed when no active document has an editor.
        if (ed == null) return;
        if (_listener == null || !_listener.IsRunning)
        {
            ed.WriteMessage("\nVELMETIX CAD Pilot: stopped.\n");
            return;
        }
        // An empty ClaimedSlot means the listener runs but holds no connector slot, which is shown
        // as a warning line.
        string slot = string.IsNullOrEmpty(_listener.ClaimedSlot)
            ? "  ** NO FREE CLAUDE SLOT (velmetix-cad-a/b/c all in use by other windows — close one to reach this from Claude) **"
            : "  Claude connector: velmetix-cad-" + _listener.ClaimedSlot;
        ed.WriteMessage("\nVELMETIX CAD Pilot: RUNNING on http://localhost:" + _listener.Port + "/" + slot
                        + "\n   log: " + PocLog.LogPath + "\n");
    }

    [CommandMethod("VELMETIX_ABOUT")]
    public void VelmetixAbout()
    {
        try
        {
            // Activation is attempted only when not yet activated, and its result and errors are
            // ignored, so the info window opens either way.
            if (!LicenseGate.IsActivated)
            {
                try { LicenseGate.EnsureActivated(); } catch { }
            }
            CadApp.ShowModalWindow(new InfoWindow());
        }
        catch (Exception ex) { PocLog.Error("About window failed.", ex); }
    }

    [CommandMethod("VELMETIX_UPDATES")]
    public void VelmetixUpdates()
    {
        try { CadApp.ShowModalWindow(new CheckForUpdatesWindow()); }
        catch (Exception ex) { PocLog.Error("Check For Updates window failed.", ex); }
    }

    [CommandMethod("VELMETIX_SUPPORT")]
    public void VelmetixSupport()
    {
        try
        {
            // UseShellExecute hands the mailto link to the shell's default mail handler instead of
            // trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "mailto:support@vendor.example?subject=VELMETIX%20Tools%20Support&body=Hi%20VELMETIX%20Tools%20Team%2C%0A%0A")
            { UseShellExecute = true });
        }
        catch (Exception ex) { PocLog.Error("Support mailto failed.", ex); }
    }

    [CommandMethod("VELMETIX_CADSIGNOUT")]
    public void CadSignOut()
    {
        // Sign-out happens first; the confirmation is written only when an active document with an
        // editor exists.
        LicenseGate.SignOut();
        var doc = CadApp.DocumentManager.MdiActiveDocument;
        if (doc != null && doc.Editor != null)
            doc.Editor.WriteMessage("\nVELMETIX Tools: signed out on this machine (Revit + AutoCAD + Civil).\n");
    }

    // ----------------------------------------------------------- ribbon ---

    private void TryBuildRibbon()
    {
        // The ribbon may not exist yet when the plug-in loads; in that case building waits for an
        // Idle event.
        if (Autodesk.Windows.ComponentManager.Ribbon != null)
        {
            BuildRibbon();
            return;
        }
        // Declared null first so the lambda can refer to itself when unsubscribing.
        EventHandler? onIdle = null;
        onIdle = (s, e) =>
        {
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            // Unsubscribes before building, so the build runs once, on the first Idle that finds a
            // ribbon.
            CadApp.Idle -= onIdle;
            BuildRibbon();
        };
        CadApp.Idle += onIdle;
    }

    private void BuildRibbon()
    {
        try
        {
            PilotRibbon.Build();
            // Pushes the listener state, which AutoStart may have set before the ribbon existed.
            if (_listener != null) PilotRibbon.UpdateStatus(_listener.IsRunning, _listener.Port);
        }
        catch (Exception ex) { PocLog.Error("Ribbon build failed (non-fatal).", ex); }
    }
}
