using System;
using System.Threading;
using System.Threading.Tasks;
using PelveRio.AcadConnector.Core;
using PelveRio.Core.Infrastructure;

namespace PelveRio.AcadConnector.Licensing
{
    /// <summary>
    /// The AutoCAD side's "may the tools run" gate. It shares the machine's saved licence
    /// (LicenseManager) and the server check (LicenseChecker) with the Revit add-in:
    ///   Active      → open.
    ///   Unreachable → open only within the 3-day offline grace of the last good check.
    ///   Invalid     → saved credentials cleared, locked.
    ///   otherwise   → locked.
    /// </summary>
    internal static class LicenseGate
    {
        private static int _state; // 0 unknown, 1 open, 2 locked
        private static long _lastCheckTicks;
        private static int _refreshing;
        private static readonly object _checkLock = new object();
        private static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(1);

        public static bool IsActivated => Volatile.Read(ref _state) == 1;
        public static bool IsChecked => Volatile.Read(ref _state) != 0;

        public static void BeginInitialCheck() => Task.Run(() => { try { RunCheck(); } catch { } });

        public static void RunCheck()
        {
            lock (_checkLock)
            {
                try
                {
                    var key = LicenseManager.GetSavedKey();
                    if (string.IsNullOrEmpty(key)) { Set(false); return; }
                    LicenseChecker.Status outcome;
                    try { outcome = LicenseChecker.CheckAsync(key, null).GetAwaiter().GetResult(); }
                    catch { outcome = LicenseChecker.Status.Unreachable; }
                    PocLog.Info("[License] Gate check result: " + outcome);
                    if (outcome == LicenseChecker.Status.Active) { Set(true); return; }
                    if (outcome == LicenseChecker.Status.Unreachable) { Set(LicenseManager.IsLastCheckValid(3)); return; }
                    if (outcome == LicenseChecker.Status.Invalid) LicenseManager.ClearCredentials();
                    Set(false);
                }
                finally { Interlocked.Exchange(ref _lastCheckTicks, DateTime.UtcNow.Ticks); }
            }
        }

        /// <summary>Re-runs the check in the background at most once per hour after a first check.</summary>
        public static void RefreshIfStale()
        {
            if (Volatile.Read(ref _state) == 0) return;
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastCheckTicks) < RecheckAfter.Ticks) return;
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            Task.Run(() => { try { RunCheck(); } catch { } finally { Interlocked.Exchange(ref _refreshing, 0); } });
        }

        /// <summary>Checks once if needed; when locked, shows the sign-in window and returns its answer.</summary>
        public static bool EnsureActivated()
        {
            if (!IsChecked) { try { RunCheck(); } catch { Set(false); } }
            if (IsActivated) return true;
            var login = new UI.LoginWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(login);
            if (login.IsActivated) Set(true);
            return IsActivated;
        }

        public static void SignOut()
        {
            LicenseManager.ClearCredentials();
            Set(false);
        }

        private static void Set(bool open) => Volatile.Write(ref _state, open ? 1 : 2);
    }
}
