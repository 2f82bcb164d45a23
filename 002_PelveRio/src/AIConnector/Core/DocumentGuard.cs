using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Cross-document guard.
    ///
    /// Every tool call runs on the Revit main thread. The guard binds the connector
    /// to one open project so that a running operation does not mix results from
    /// different projects when the user switches the active project tab.
    ///
    /// Per call:
    ///
    ///   1. First call after the app starts / Reset → bind to that project.
    ///   2. A different project appears active while an operation is in flight
    ///      (last activity within <see cref="IdleRebindSeconds"/>) and the bound
    ///      document is still open in Revit → return an error message telling the
    ///      caller to wait and retry the same call. Nothing is changed or restarted.
    ///   3. The bound project was closed/removed from Revit → switch to the project
    ///      now active and proceed.
    ///   4. The bound project idles (no tool activity for >=
    ///      <see cref="IdleRebindSeconds"/>) → rebind to the project now active and
    ///      proceed, so genuine project switches between operations always work.
    /// </summary>
    internal static class DocumentGuard
    {
        /// <summary>
        /// Guards all bind state; every read and write of the fields below goes through this lock
        /// because calls can come from the main thread and from property readers.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>Path (or title) of the bound document, or null if unbound.</summary>
        private static string? _boundKey;

        /// <summary>Document Title at bind time (for error messages).</summary>
        private static string? _boundTitle;

        /// <summary>
        /// Display label — see <see cref="PilotConfiguration.GetLabelForDoc"/>.
        /// Set at bind time and refreshed on rebind.
        /// </summary>
        private static string? _boundLabel;

        /// <summary>
        /// MinValue makes the first measured idle time huge, so the very first check never counts
        /// as an in-flight operation.
        /// </summary>
        private static DateTime _lastActivityUtc = DateTime.MinValue;

        /// <summary>
        /// Seconds of tool silence after which the bound project is deemed idle
        /// and a request for a *different* project rebinds instead of being
        /// rejected.
        /// </summary>
        private const double IdleRebindSeconds = 8.0;

        /// <summary>Per-tool-call timeout used with <see cref="RevitApiBridge"/>.</summary>
        private static readonly System.TimeSpan CheckTimeout = System.TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Currently bound document Title (or empty). The bind state is
        /// in-memory only.
        /// </summary>
        public static string BoundTitle { get { lock (_lock) return _boundTitle ?? ""; } }

        /// <summary>Currently bound display label (or empty).</summary>
        public static string BoundLabel { get { lock (_lock) return _boundLabel ?? ""; } }

        /// <summary>Forget any binding.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _boundKey = null;
                _boundTitle = null;
                _boundLabel = null;
            }
        }

        /// <summary>
        /// Pre-bind from the active document of <paramref name="uiApp"/>. If the
        /// previously bound project no longer exists in Revit, follow the active
        /// project instead of keeping a stale binding.
        /// </summary>
        public static void TryBindFromActive(UIApplication? uiApp)
        {
            // Exceptions are logged and swallowed so pre-binding never interrupts the caller.
            try { NotifyActiveDocument(uiApp?.ActiveUIDocument?.Document); }
            catch (Exception ex) { PilotLog.Debug("DocumentGuard.TryBindFromActive: " + ex.Message); }
        }

        /// <summary>
        /// Rebinding hook for Revit project/view switches. If nothing is bound yet or
        /// the bound project has been closed/removed from Revit, bind to
        /// <paramref name="doc"/>. Unsaved documents (PathName empty) are identified
        /// by their Title.
        /// </summary>
        public static void NotifyActiveDocument(Document? doc)
        {
            if (doc == null) return;

            bool changed = false;
            string? title = null;
            string? label = null;

            lock (_lock)
            {
                // A binding is kept while its project is still open; only an unbound state or a
                // closed bound project triggers a rebind here. A null application counts as still
                // open.
                if (_boundKey != null && BoundDocStillOpenNoLock(SafeAppOf(doc)))
                    return;

                BindInternalNoLock(doc);
                title = _boundTitle;
                label = _boundLabel;
                changed = true;
            }

            // Registry update runs outside the lock so a slow or failing call there never blocks
            // other guard users.
            if (changed)
            {
                try { InstanceRegistry.UpdateDoc(title, label); }
                catch (Exception ex) { PilotLog.Debug("DocumentGuard.NotifyActiveDocument UpdateDoc: " + ex.Message); }
            }
        }

        // ---- Revit main thread ----

        private static object? CheckOnUiThread(UIApplication? app)
        {
            Document? doc = app?.ActiveUIDocument?.Document;
            string? key = KeyOf(doc);
            Autodesk.Revit.ApplicationServices.Application? appCtx = app?.Application;
            DateTime now = DateTime.UtcNow;

            string? rebindTitle = null;
            string? rebindLabel = null;

            lock (_lock)
            {
                // Idle is measured from the previous accepted call and the timestamp is refreshed at
                // once; a rejected call restores it, so it does not count as activity.
                DateTime prevActivity = _lastActivityUtc;
                double idle = (now - prevActivity).TotalSeconds;
                _lastActivityUtc = now;

                if (_boundKey == null)
                {
                    // First call after start/Reset: adopt whatever project is active.
                    if (doc != null) BindInternalNoLock(doc);
                    // With no active document nothing binds and the call still proceeds.
                    return null;    // proceed
                }

                // Keys are paths, or titles for unsaved projects, compared ignoring case as
                // Windows paths are.
                if (key != null && string.Equals(_boundKey, key, StringComparison.OrdinalIgnoreCase))
                    return null;    // same project — proceed

                bool boundOpen = BoundDocStillOpenNoLock(appCtx);
                // Rejects only when both hold: bound project still open and last activity under 8
                // seconds ago. Example: calls at 0s and 3s on another active project are refused;
                // a call at 12s after 3s passes rebinds.
                if (boundOpen && idle < IdleRebindSeconds)
                {
                    // The in-flight operation's project is still open in Revit but the
                    // ACTIVE project is another one: ask the caller to wait and retry.
                    _lastActivityUtc = prevActivity;
                    string op = _boundTitle ?? "";
                    return "An operation on project '" + op + "' looks like it's still running, but the active project just changed to '" +
                           TitleOf(doc) + "'. Wait a few seconds and retry the SAME call — the Connector follows the active project " +
                           "automatically once the current operation goes idle. Do NOT disconnect/reconnect the Connector; that is " +
                           "never needed for a project switch.";
                }

                // Reached when the bound project is closed or idle for at least 8 seconds.
                if (doc != null)
                {
                    // Bound project CLOSED or idle for >= IdleRebindSeconds:
                    // a genuine project switch. Rebind and proceed.
                    string? prevTitle = _boundTitle;
                    BindInternalNoLock(doc);
                    rebindTitle = _boundTitle;
                    rebindLabel = _boundLabel;
                    PilotLog.Info($"DocumentGuard: active project changed '{prevTitle}' -> '{rebindTitle}' " +
                                  $"(idle {idle:F0}s, bound-open={boundOpen}); auto-followed.");
                }
                else
                {
                    // Clearing lets the next call with an active project bind through the
                    // first-call branch instead of being refused.
                    _boundKey = null;       // No active document - let the next
                    _boundTitle = null;     // project bind on the next call.
                    _boundLabel = null;
                }
            }

            if (rebindTitle != null)
            {
                try { InstanceRegistry.UpdateDoc(rebindTitle, rebindLabel); }
                catch (Exception ex) { PilotLog.Debug("DocumentGuard rebind UpdateDoc: " + ex.Message); }
            }

            return null;    // proceed
        }

        public static async Task<string?> CheckAsync()
        {
            try
            {
                // Runs on the Revit main thread with a 5-second limit; a timeout or error lands in
                // the catch and lets the call proceed.
                object? result = await RevitApiBridge.InvokeAsync(
                    static app => CheckOnUiThread(app),
                    "DocumentGuard.Check",
                    CheckTimeout).ConfigureAwait(false);
                // A string is a refusal message for the caller; null means proceed.
                return result as string;
            }
            catch (Exception ex)
            {
                // If the guard check itself fails we report null (= proceed),
                // because blocking the caller on a Revit hang is worse than letting
                // the underlying tool call hit the same hang.
                PilotLog.Debug($"DocumentGuard.CheckAsync failed open: {ex.Message}");
                return null;
            }
        }

        // ---- internals (lock held) ----

        /// <summary>
        /// Bind to <paramref name="doc"/>. Caller holds <see cref="_lock"/>.
        /// </summary>
        private static void BindInternalNoLock(Document doc)
        {
            _boundKey = KeyOf(doc);
            _boundTitle = TitleOf(doc);
            _boundLabel = ResolveLabel(doc);
            PilotLog.Info($"Connector bound to document '{_boundTitle}' (label '{_boundLabel}').");
        }

        /// <summary>
        /// True when the bound project (by path/title key) is still an open
        /// document in the Revit application. Falls back to true when the application
        /// handle is unavailable, so a transient API hiccup never forces a rebind.
        /// Caller holds <see cref="_lock"/>.
        /// </summary>
        private static bool BoundDocStillOpenNoLock(Autodesk.Revit.ApplicationServices.Application? app)
        {
            // Missing application or binding counts as open, so uncertainty never causes a rebind.
            if (app == null || _boundKey == null) return true;
            try
            {
                foreach (Document d in app.Documents)
                {
                    if (d != null && string.Equals(KeyOf(d), _boundKey, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                PilotLog.Debug("DocumentGuard.BoundDocStillOpen check failed: " + ex.Message);
                // A failing document enumeration also counts as open, for the same reason.
                return true;
            }
        }

        private static Autodesk.Revit.ApplicationServices.Application? SafeAppOf(Document? doc)
        {
            try { return doc?.Application; }
            catch { return null; }
        }

        private static string? KeyOf(Document? doc)
        {
            if (doc == null) return null;
            try
            {
                string? path = doc.PathName;
                // Saved projects use their path; unsaved ones, or a throwing PathName, fall back
                // to the title, so two unsaved projects with the same title share one key.
                if (!string.IsNullOrEmpty(path)) return path;
            }
            catch { /* fall through to title-based identity for unsaved/local projects */ }

            return TitleOf(doc);
        }

        private static string TitleOf(Document? doc)
        {
            if (doc == null) return "";
            // Title failures give an empty string, never null, so messages and keys stay usable.
            try { return doc.Title ?? ""; }
            catch { return ""; }
        }

        /// <summary>Resolve the friendly label using the in-memory config.</summary>
        private static string ResolveLabel(Document doc)
        {
            string title = TitleOf(doc);
            try
            {
                string? pathName = null;
                try { pathName = doc?.PathName; } catch { }
                var config = PilotAppHost.Configuration;
                // With no configuration or on any failure the label is the title.
                if (config != null) return config.GetLabelForDoc(pathName, title);
            }
            catch { }
            return title;
        }
    }
}
