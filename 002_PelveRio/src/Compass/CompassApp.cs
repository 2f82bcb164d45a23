using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.AIConnector;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Catalog;
using PelveRio.Compass.Hotkey;
using PelveRio.Compass.Persistence;
using PelveRio.Compass.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Compass
{
    /// <summary>
    /// Compass lifecycle.
    ///
    /// • Application-scope: initialized once, shut down with the add-in.
    /// • The global hotkey listener raises its event off the UI thread; we marshal to the UI
    ///   dispatcher before touching WPF.
    /// • The command index and the document navigation entries are kept fresh from
    ///   application, document and view events.
    /// </summary>
    internal static class CompassApp
    {
        /// <summary>
        /// Guards _initialized only; the handler fields are read from Revit events and the hotkey
        /// thread without taking this lock.
        /// </summary>
        private static readonly object _lock = new();
        private static bool _initialized;
        private static CompassHotkeyListener? _hotkey;
        private static CompassWindow? _palette;
        private static System.Windows.Threading.Dispatcher? _uiDispatcher;
        /// <summary>
        /// PathName of the document whose navigation entries are loaded; "" stands for an unsaved
        /// document, null for none loaded since the last close.
        /// </summary>
        private static string? _lastNavDocPath;
        private static UIControlledApplication? _ctrlApp;
        /// <summary>
        /// Stays 0 until ApplicationInitialized resolves it; an index build that runs before then
        /// is passed 0.
        /// </summary>
        private static int _revitVersion;
        /// <summary>
        /// Set once a capture returns at least one add-in command; until then every Idling tick
        /// retries the build.
        /// </summary>
        private static bool _addinsCaptured;

        public static UIApplication? UiApp { get; private set; }
        public static bool IsInitialized { get { lock (_lock) return _initialized; } }

        public static void Initialize(UIControlledApplication app)
        {
            lock (_lock)
            {
                // A second call is a no-op, so events are never subscribed twice.
                if (_initialized) return;
                try
                {
                    _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    _ctrlApp = app;

                    // Touch persistence so the tables/config file exist before palette use.
                    try
                    {
                        // Only the side effect of loading the config matters; the value is
                        // discarded.
                        var _cfg = CompassConfig.Current;
                        CompassRecentStore.Instance.GetRecent(1);
                    }
                    catch { }

                    // Global hotkey listener.
                    _hotkey = new CompassHotkeyListener();
                    // Subscribe before Start so a press arriving right after start-up is not lost.
                    _hotkey.Triggered += OnHotkeyTriggered;
                    _hotkey.Start();

                    // Document navigation: captured per document, kept fresh on
                    // document/view switches.
                    try { app.ViewActivated += OnViewActivated; }
                    catch (Exception ex) { PilotLog.Warn("Compass: ViewActivated subscribe failed: " + ex.Message); }
                    // Each subscription is tried separately so one failure does not stop the
                    // others.
                    try { app.ControlledApplication.DocumentOpened += OnDocumentOpened; } catch { }
                    try { app.ControlledApplication.DocumentClosed += OnDocumentClosed; } catch { }

                    // Build the command index before the palette is ever opened.
                    // ApplicationInitialized captures the UIApplication and refreshes the doc
                    // nav once Revit is up; Idling retries the build until the live add-in
                    // commands have been captured.
                    try { app.ControlledApplication.ApplicationInitialized += OnApplicationInitialized; } catch { }
                    try { app.Idling += OnCompassIdling; } catch { }

                    // Set only after every step above ran; an exception leaves Compass
                    // uninitialized and a later Initialize call retries.
                    _initialized = true;
                    PilotLog.Info("Compass initialized.");
                }
                catch (Exception ex)
                {
                    PilotLog.Error("Compass initialization failed; continuing without it.", ex);
                    _initialized = false;
                }
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (!_initialized) return;
                // The Idling handler may already have removed itself; removing it again does
                // nothing.
                try { if (_ctrlApp != null) _ctrlApp.Idling -= OnCompassIdling; } catch { }
                try
                {
                    if (_hotkey != null)
                    {
                        _hotkey.Triggered -= OnHotkeyTriggered;
                        _hotkey.Stop();
                    }
                }
                catch { }
                // Closing raises the palette's Closed handler, which also clears _palette.
                try { _palette?.Close(); } catch { }
                _hotkey = null;
                _palette = null;
                _initialized = false;
            }
        }

        // ------------------------------------------------------------------
        // Live source provider / navigation provider hooks
        // ------------------------------------------------------------------

        /// <summary>
        /// Captures the UIApplication and the Revit version, refreshes the navigation
        /// entries for the active document and builds the command index.
        /// </summary>
        private static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                // The palette, the command executor and the license gate read CompassApp.UiApp.
                if (sender is Autodesk.Revit.ApplicationServices.Application app)
                    UiApp = new UIApplication(app);

                // A failure here leaves the version at 0 but still lets the nav refresh and index
                // build run.
                try { if (UiApp != null) _revitVersion = RevitVersionHelper.GetRevitVersionNumber(UiApp); } catch { }

                try
                {
                    if (UiApp?.ActiveUIDocument is UIDocument doc)
                        RefreshNav(doc.Document);
                }
                catch { }

                TryBuildIndex();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass: ApplicationInitialized failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-idling safety net: retries the index build until the live add-in commands have
        /// been captured, then unsubscribes itself, so steady-state idling costs nothing.
        /// </summary>
        private static void OnCompassIdling(object sender, IdlingEventArgs e)
        {
            try
            {
                // Before ApplicationInitialized, UiApp is still null but the build still runs; it
                // is repeated until add-ins are seen.
                if (!_addinsCaptured)
                    TryBuildIndex();

                // Removing itself here is why steady-state idling has no cost; if no add-in
                // commands are ever captured, this handler keeps running on every tick.
                if (_addinsCaptured && _ctrlApp != null)
                    _ctrlApp.Idling -= OnCompassIdling;
            }
            catch { }
        }

        /// <summary>Captures the live add-in commands, then rebuilds the command index off
        /// the UI thread.</summary>
        private static void TryBuildIndex()
        {
            try
            {
                // Captured on the UI thread because it reads the live ribbon; only the rebuild
                // below is moved off this thread.
                var velmetix = LiveRibbonProvider.CaptureLiveAddins();
                CompassIndex.Instance.SetLiveAddins(velmetix);
                // An empty or null result leaves the flag false so Idling tries again.
                if (velmetix != null && velmetix.Count > 0) _addinsCaptured = true;

                // Copied into a local so the background task uses the version from the moment it
                // was queued.
                int version = _revitVersion;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { CompassIndex.Instance.RebuildCommands(version); }
                    catch (Exception ex) { PilotLog.Warn("Compass: command index build failed: " + ex.Message); }
                });
            }
            catch (Exception ex) { PilotLog.Warn("Compass: build index failed: " + ex.Message); }
        }

        private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
        {
            try { RefreshNav(e.Document); }
            catch (Exception ex) { PilotLog.Debug("Compass nav (open) failed: " + ex.Message); }
        }

        private static void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
        {
            // Only one document's navigation is kept, so any close clears it even when another
            // document stays open; the next view activation rebuilds it because the path no longer
            // matches.
            try { CompassIndex.Instance.ClearNav(); _lastNavDocPath = null; } catch { }
        }

        private static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            try
            {
                var doc = e.Document;
                // Unsaved documents share the "" path, so switching between two of them does not
                // re-scan.
                var path = doc?.PathName ?? "";
                // Re-scan only on document switch.
                if (_lastNavDocPath != null && string.Equals(path, _lastNavDocPath, StringComparison.OrdinalIgnoreCase)) return;
                RefreshNav(doc!);
            }
            catch (Exception ex) { PilotLog.Debug("Compass nav (view) failed: " + ex.Message); }
        }

        private static void RefreshNav(Document doc)
        {
            var actions = NavigationProvider.Capture(doc);
            CompassIndex.Instance.SetNav(actions);
            // Recorded after SetNav, so a capture that throws leaves the old path and the next
            // activation tries again.
            _lastNavDocPath = doc?.PathName ?? "";
        }

        private static void OnHotkeyTriggered()
        {
            try
            {
                // The listener fires on its own thread; WPF must be touched on the UI thread.
                if (_uiDispatcher != null && !_uiDispatcher.CheckAccess())
                {
                    // BeginInvoke queues the toggle and returns at once, so the listener thread is
                    // never blocked by the UI.
                    _uiDispatcher.BeginInvoke(new Action(TogglePalette));
                    return;
                }
                TogglePalette();
            }
            catch (Exception ex) { PilotLog.Warn("Compass hotkey handler failed: " + ex.Message); }
        }

        /// <summary>Shows or hides the floating command bar. Must run on the UI thread.</summary>
        public static void TogglePalette()
        {
            try
            {
                // A non-null _palette means it is open, because the Closed handler clears it.
                if (_palette != null)
                {
                    try { _palette.Close(); } catch { }
                    return;
                }
                OpenPalette();
            }
            catch (Exception ex) { PilotLog.Warn("Compass toggle failed: " + ex.Message); }
        }

        public static void OpenPalette()
        {
            try
            {
                // When the config is disabled, both the hotkey and the Open button do nothing.
                if (!CompassConfig.Current.Enabled) return;
                if (!LicenseGate.EnsureActivated(UiApp)) return;
                if (_palette != null) { try { _palette.Activate(); } catch { } return; }

                // Capture the document context (selection, active view) before the palette
                // takes focus.
                CompassDocContext.Capture(UiApp);

                _palette = new CompassWindow();
                // Clearing the field here keeps the toggle and reopen logic correct however the
                // window closes.
                _palette.Closed += (s, e) => _palette = null;
                _palette.ShowPalette(RevitMainWindowHandle());
            }
            catch (Exception ex) { PilotLog.Error("Compass open failed.", ex); }
        }

        /// <summary>
        /// Handle of the Revit main window, falling back to the current process's main window,
        /// or IntPtr.Zero when neither can be resolved.
        /// </summary>
        public static IntPtr RevitMainWindowHandle()
        {
            try { if (UiApp != null) return UiApp.MainWindowHandle; }
            catch { }
            try { return Process.GetCurrentProcess().MainWindowHandle; } catch { }
            return IntPtr.Zero;
        }
    }
}
