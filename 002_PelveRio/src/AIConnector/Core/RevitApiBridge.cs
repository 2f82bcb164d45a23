#nullable enable
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Events;
using PelveRio.Common.UI;

namespace PelveRio.AIConnector.Core
{
    public static class RevitApiBridge
    {
        private static PilotExternalEventHandler? _handler;
        private static ExternalEvent? _externalEvent;
        private static readonly object _initLock = new object();

        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        // WM_NULL is Windows' ordinary no-op message: posting it wakes the thread's message loop
        // so the pending external event gets picked up even when nothing else is pumping the UI thread.
        private const uint WM_NULL = 0x0000;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // The parent window's enabled state is what actually decides whether a modal dialog is
        // blocking Revit — modeless dialogs leave it enabled.
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        public static bool IsInitialized { get; private set; }

        /// <summary>Must be called from the Revit UI thread, typically from IExternalApplication.OnStartup.</summary>
        public static void Initialize()
        {
            // Idempotent: a second call keeps the existing handler and event.
            lock (_initLock)
            {
                if (IsInitialized) return;
                try
                {
                    _handler = new PilotExternalEventHandler();
                    _externalEvent = ExternalEvent.Create(_handler);
                    IsInitialized = true;
                    PilotLog.Info("RevitApiBridge initialized.");
                }
                catch (Exception ex)
                {
                    PilotLog.Error("RevitApiBridge initialization failed.", ex);
                    // Rethrown after logging so start-up sees the failure; IsInitialized stays
                    // false.
                    throw;
                }
            }
        }

        public static void Shutdown()
        {
            lock (_initLock)
            {
                if (!IsInitialized) return;
                try
                {
                    _externalEvent?.Dispose();
                }
                catch (Exception ex)
                {
                    PilotLog.Warn($"RevitApiBridge shutdown warning: {ex.Message}");
                }
                finally
                {
                    _externalEvent = null;
                    _handler = null;
                    IsInitialized = false;
                    PilotLog.Info("RevitApiBridge shut down.");
                }
            }
        }

        /// <summary>
        /// Marshal a function to the Revit UI thread and return its result. Thread-safe.
        /// The timeout defaults to 30s so a busy or modal-blocked main thread cannot hang the
        /// calling tool forever.
        /// </summary>
        public static async Task<T> InvokeAsync<T>(
            Func<UIApplication, T> work,
            string? description = null,
            TimeSpan? timeout = null)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            EnsureInitialized();

            var item = new PilotWorkItem(
                description ?? "InvokeAsync<T>",
                app => work(app));

            // The item is queued before Raise so the handler finds it when the event fires.
            _handler!.Enqueue(item);
            _externalEvent!.Raise();
            // Raise alone can sit unprocessed while Revit is idle; a posted message makes the loop
            // run.
            NudgeRevitMessagePump();

            var effectiveTimeout = timeout ?? DefaultTimeout;
            using var cts = new System.Threading.CancellationTokenSource(effectiveTimeout);
            // An infinite delay tied to the token turns the timeout into a task that completes
            // only on cancellation.
            var delayTask = Task.Delay(System.Threading.Timeout.Infinite, cts.Token);

            // If the work has not finished after 1 s, the pump is nudged once more in case the
            // first nudge came too early.
            var pumpNudge = Task.Delay(1000);
            var firstWinner = await Task.WhenAny(item.Task, pumpNudge).ConfigureAwait(false);
            if (firstWinner != item.Task)
                NudgeRevitMessagePump();

            var winner = await Task.WhenAny(item.Task, delayTask).ConfigureAwait(false);
            if (winner != item.Task)
            {
                // TryCancel reports whether the item was withdrawn before it ran, which decides
                // whether the model can have changed.
                bool cancelled = item.TryCancel();
                PilotLog.Warn($"Work item timed out after {effectiveTimeout.TotalSeconds:0.0}s: {item.Description} (cancelled before it ran: {cancelled})");
                string outcome = cancelled
                    ? "It was cancelled before Revit started it, so the model was NOT modified — it is safe to retry."
                    : "Revit had already started it, so it may still complete and modify the model. Re-read the model before retrying, or you may duplicate the change.";
                string blocker = IsRevitBlockedByModalDialog()
                    ? "A modal dialog is open in Revit and blocks all tool execution — ask the user to close the dialog in Revit, then retry."
                    : "Revit may be busy or showing a modal dialog.";
                throw new TimeoutException(
                    $"Pilot tool '{item.Description}' did not complete within {effectiveTimeout.TotalSeconds:0.0} seconds. " +
                    $"{blocker} {outcome}");
            }

            // Cancelling stops the pending timeout delay once the work has won.
            cts.Cancel();
            // The cast is unchecked at compile time; a result of another type throws
            // InvalidCastException here.
            return (T)(await item.Task.ConfigureAwait(false))!;
        }

        /// <summary>Non-generic variant for tools that have nothing to return back to the caller.</summary>
        public static Task<object?> InvokeAsync(
            Func<UIApplication, object?> work,
            string? description = null,
            TimeSpan? timeout = null)
            => InvokeAsync<object?>(work, description, timeout);

        private static void EnsureInitialized()
        {
            // All three must be set; calls after Shutdown fail here rather than hitting a null
            // event.
            if (!IsInitialized || _handler == null || _externalEvent == null)
                throw new InvalidOperationException("RevitApiBridge is not initialized. Call Initialize() from IExternalApplication.OnStartup.");
        }

        // "Is Revit waiting on a modal dialog?" — NOT "is the main window active". A modeless
        // window can take focus while Revit keeps processing; a modal dialog disables its owner
        // window, so the owner's enabled state is the signal checked here.
        private static bool IsRevitBlockedByModalDialog()
        {
            try
            {
                var hwnd = RevitWindowOwner.Handle;
                // A zero handle means no owner window, which is not treated as blocked.
                return hwnd != IntPtr.Zero && !IsWindowEnabled(hwnd);
            }
            catch
            {
                // Can't tell — don't assert a specific blocker in the error message.
                return false;
            }
        }

        private static void NudgeRevitMessagePump()
        {
            try
            {
                var hwnd = RevitWindowOwner.Handle;
                if (hwnd != IntPtr.Zero)
                    PostMessage(hwnd, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // Best effort only — safe to fail silently.
            }
        }
    }
}
