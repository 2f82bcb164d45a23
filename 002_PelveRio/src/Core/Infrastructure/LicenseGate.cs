using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Process-wide "is this user allowed to use the tools right now" gate, used
    /// by both the VELMETIX Tools and Pilot AI launchers.
    ///
    /// The source of truth is the server's answer to "is this license still
    /// active?" (LicenseChecker), backed by the last-check cache on disk
    /// (LicenseManager). When the server is unreachable, the gate stays usable
    /// only within the 3-day offline grace window. RefreshIfStale() re-runs the
    /// check at most once per RecheckAfter. StateChanged fires whenever the
    /// outcome flips, so callers can react to a mid-session change without a
    /// restart.
    /// </summary>
    internal static class LicenseGate
    {
        /// <summary>
        /// The value is only ever moved by Set(), which stores 1 or 2; nothing returns it to 0, so
        /// once any check has finished the gate never again reports "not checked".
        /// </summary>
        private static int _state; // 0 unknown, 1 authorized, 2 blocked

        /// <summary>
        /// Unknown (0) counts as not activated, so a caller that reads this before the first check
        /// finishes sees a locked gate.
        /// </summary>
        public static bool IsActivated => Volatile.Read(ref _state) == 1;

        public static bool IsChecked => Volatile.Read(ref _state) != 0;

        /// <summary>
        /// Message shown when the server reports this build as too old
        /// (LicenseChecker.Status.Outdated).
        /// </summary>
        internal const string OutdatedMessage = "This version of VELMETIX Tools is too old to run. Please install the latest version from product-updates.example — your license key stays valid.";

        /// <summary>
        /// Raised only when the state actually changes, with true for authorized; it can fire on a
        /// thread-pool thread when the check runs from BeginInitialCheck or RefreshIfStale.
        /// </summary>
        public static event Action<bool> StateChanged;

        /// <summary>
        /// Failure reason worth showing to the user. It is set to
        /// OutdatedMessage when the build is outdated and cleared when a check
        /// succeeds.
        /// </summary>
        public static string BlockReason { get; private set; }

        /// <summary>
        /// Starts a check of this process on a background thread, without waiting for it.
        /// </summary>
        public static void BeginInitialCheck()
        {
            // The check blocks on network I/O, so it runs off the caller's thread; any exception
            // is swallowed and the state simply stays 0 until something else runs a check.
            Task.Run(() => { try { RunCheck(); } catch { /* never break either launcher at load */ } });
        }

        /// <summary>
        /// Re-entrant guard for RunCheck(). A second concurrent call waits for
        /// the first one to finish.
        /// </summary>
        private static readonly object _checkLock = new object();
        /// <summary>
        /// Zero means no check has completed yet, and RefreshIfStale treats that as stale.
        /// </summary>
        private static long _lastCheckTicks; // DateTime.UtcNow.Ticks of the most recent completed check
        /// <summary>
        /// Set to 1 while a background refresh is queued or running, so repeated calls cannot stack
        /// up several refreshes.
        /// </summary>
        private static int _refreshing; // 0/1 interlocked — see RefreshIfStale()

        /// <summary>
        /// Reads the saved key, asks the server and applies the result:
        ///   Active        → gate opens.
        ///   Outdated      → gate locks and BlockReason is set.
        ///   Unreachable   → gate stays open only within the 3-day offline grace window.
        ///   Invalid       → saved credentials are cleared and the gate locks.
        ///   anything else → gate locks.
        /// </summary>
        public static void RunCheck()
        {
            // Serializes checks, so a synchronous call from EnsureActivated and a background
            // refresh never interleave their reads, clears and Set calls.
            lock (_checkLock)
            {
                try
                {
                    var key = LicenseManager.GetSavedKey();
                    // An empty or missing key file and an undecryptable one both come back as null
                    // from GetSavedKey, so they all lock the gate here without contacting the
                    // server.
                    if (string.IsNullOrEmpty(key))
                    {
                        AIConnector.Core.PilotLog.Info("[License] No saved key — locked until the user activates.");
                        Set(false);
                        return;
                    }

                    LicenseChecker.Status outcome;
                    // Blocks synchronously on the async call; this is acceptable only because the
                    // lock already makes callers wait in turn.
                    try { outcome = LicenseChecker.CheckAsync(key, null).GetAwaiter().GetResult(); }
                    catch (Exception ex)
                    {
                        // An unexpected failure is treated like any other offline
                        // blip, but it is logged separately.
                        AIConnector.Core.PilotLog.Warn("[License] Gate check threw → Unreachable: " + ex.Message);
                        outcome = LicenseChecker.Status.Unreachable;
                    }
                    AIConnector.Core.PilotLog.Info($"[License] Gate check result: {outcome}");

                    if (outcome == LicenseChecker.Status.Active)
                    {
                        BlockReason = null;
                        Set(true);
                        return;
                    }
                    // Outdated is checked before Unreachable, so a too-old build never falls into
                    // the offline grace window even when a recent check.dat exists.
                    if (outcome == LicenseChecker.Status.Outdated)
                    {
                        // A strict outcome, never an offline blip: lock, and
                        // surface OutdatedMessage through BlockReason.
                        BlockReason = OutdatedMessage;
                        AIConnector.Core.PilotLog.Warn("[License] Locked: this build is older than the server accepts. Update VELMETIX Tools.");
                        Set(false);
                        return;
                    }
                    if (outcome == LicenseChecker.Status.Unreachable)
                    {
                        // Only the age of check.dat is consulted here. When no check.dat exists,
                        // or it is more than 3 days old or dated in the future, the gate locks.
                        bool withinGrace = LicenseManager.IsLastCheckValid(3);
                        AIConnector.Core.PilotLog.Info($"[License] Unreachable → offline grace (<=3 days) valid? {withinGrace}");
                        Set(withinGrace);
                        return;
                    }
                    // Only Invalid wipes the stored key, user and check.dat; Unreachable and
                    // unknown statuses keep them, so a later check can still succeed.
                    if (outcome == LicenseChecker.Status.Invalid)
                    {
                        LicenseManager.ClearCredentials();
                    }
                    Set(false);
                }
                finally
                {
                    // Runs in the finally block, so early returns and exceptions also reset the
                    // one-hour throttle; a failing check is not retried before RecheckAfter.
                    Interlocked.Exchange(ref _lastCheckTicks, DateTime.UtcNow.Ticks);
                }
            }
        }

        /// <summary>
        /// In-session freshness hook. After a check has run, it re-runs
        /// RunCheck() on a background thread, at most once per RecheckAfter.
        /// </summary>
        public static void RefreshIfStale()
        {
            // Does nothing before any check has completed, so the first check stays with
            // BeginInitialCheck or EnsureActivated.
            if (Volatile.Read(ref _state) == 0) return;
            var last = Interlocked.Read(ref _lastCheckTicks);
            // For example, with a check that completed 59 minutes ago nothing happens, and at 61
            // minutes a new background check is started.
            if (last != 0 && DateTime.UtcNow.Ticks - last < RecheckAfter.Ticks) return;
            // Only the caller that moves _refreshing from 0 to 1 queues the check; the finally
            // block below releases it even when RunCheck throws.
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            Task.Run(() => { try { RunCheck(); } catch { /* best-effort */ } finally { Interlocked.Exchange(ref _refreshing, 0); } });
        }
        private static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(1);

        /// <summary>
        /// Gate for launcher actions that need a license. If no check has run
        /// yet, it runs one synchronously. If the gate is locked with a block
        /// reason, it shows that reason. Otherwise it shows the modal
        /// LoginWindow and returns the user's final answer.
        /// </summary>
        public static bool EnsureActivated(Autodesk.Revit.UI.UIApplication uiApp = null)
        {
            // Runs the check on the calling thread, normally the UI thread, so the first use can
            // wait for the server's answer.
            if (Volatile.Read(ref _state) == 0)
            {
                try { RunCheck(); }
                catch { Set(false); }
            }
            if (IsActivated)
                return true;

            // BlockReason is only cleared by an Active result, so a build once reported as
            // Outdated keeps getting this message instead of the login window, even after a later
            // Unreachable result.
            if (!string.IsNullOrEmpty(BlockReason))
            {
                try
                {
                    PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo(
                        "VELMETIX Tools", "Update required", BlockReason,
                        PelveRio.Common.UI.VelmetixConfirmIntent.Warning,
                        PelveRio.Common.UI.RevitWindowOwner.Handle);
                }
                catch (Exception ex)
                {
                    AIConnector.Core.PilotLog.Warn("Update-required dialog failed: " + ex.Message);
                }
                return false;
            }

            try
            {
                var win = new PelveRio.Core.UI.LoginWindow();
                TryParentToRevit(win, uiApp);
                win.ShowDialog();
                // Opening the gate here skips a fresh network check; the window's own IsActivated
                // flag is taken as the answer.
                if (win.IsActivated)
                {
                    MarkActivated();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Never break a tool on activation-UI failure.
                AIConnector.Core.PilotLog.Warn("[License] Activation dialog failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the Revit main window as the owner of the activation WPF window,
        /// when a handle is available.
        /// </summary>
        public static void TryParentToRevit(System.Windows.Window win, Autodesk.Revit.UI.UIApplication uiApp)
        {
            try
            {
                // A null uiApp or a zero handle leaves the window without an owner.
                var hwnd = uiApp != null ? uiApp.MainWindowHandle : IntPtr.Zero;
                if (hwnd != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(win).Owner = hwnd;
                    win.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                }
            }
            catch { /* fall back to whatever default dialog centering WPF picks */ }
        }

        /// <summary>Opens the gate directly, without another network check.</summary>
        public static void MarkActivated() { Set(true); }

        /// <summary>
        /// Sign out. Clears the saved credentials and the last-check cache, then
        /// closes the gate. Setting state 2 fires StateChanged, so every
        /// subscriber resets.
        /// </summary>
        public static void SignOut()
        {
            try { LicenseManager.ClearCredentials(); } catch { /* gate still closes */ }
            // Set(false) stores state 2, so after a sign-out EnsureActivated goes straight to the
            // login window without re-running a check.
            Set(false);
            try { AIConnector.Core.PilotLog.Info("[License] User signed out — local credentials cleared."); } catch { }
        }
        private static void Set(bool activated)
        {
            int newState = activated ? 1 : 2;
            // The swap happens before the comparison, so two threads that set the same value raise
            // StateChanged only once; a repeated Set with the same value raises nothing.
            if (Interlocked.Exchange(ref _state, newState) != newState)
            {
                // An exception thrown by a subscriber is swallowed here, and any subscribers after
                // it in the invocation list are not called.
                try { StateChanged?.Invoke(activated); } catch { /* handled at the event source */ }
            }
        }
    }
}
