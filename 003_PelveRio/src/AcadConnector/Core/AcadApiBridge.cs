using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>
    /// MCP-thread → AutoCAD 메인 스레드 동기화.
    /// Application.Idle 이벤트에 펌프를 걸어 큐 처리.
    ///
    /// Application.Idle은 AutoCAD가 사용자 입력을 처리하지 않을 때 발생하므로
    /// 명령 실행 중에는 밀릴 수 있다(=AutoCAD 정상 동작).
    /// </summary>
    internal static class AcadApiBridge
    {
        /// <summary>
        /// Shared by all callers. Items stay queued while the pump is unhooked and run only once
        /// Initialize hooks it, unless their timeout ends them first.
        /// </summary>
        private static readonly ConcurrentQueue<WorkItem> _queue = new ConcurrentQueue<WorkItem>();
        private static volatile bool _hooked;

        public static void Initialize()
        {
            // Repeated Initialize or Shutdown calls are no-ops, so the handler is never attached
            // twice and no Idle event pumps the queue twice.
            if (_hooked) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            _hooked = true;
            PocLog.Info("AcadApiBridge: Idle pump hooked.");
        }

        public static void Shutdown()
        {
            if (!_hooked) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _hooked = false;
        }

        /// <param name="work">AutoCAD 메인 스레드에서 호출될 함수.</param>
        /// <param name="timeoutMs">
        /// A request is never left hanging — if it has not completed in this window the caller
        /// gets an <see cref="TimeoutException"/> reporting whether AutoCAD had yet CANCELLED the
        /// request or had already started it:
        ///  • cancelled  — the main thread skips it (see <see cref="OnIdle"/>), so the drawing was
        ///    NOT modified and the request is safe to retry.
        ///  • still running — AutoCAD had already dequeued it and may still modify the drawing
        ///    after the caller moves on; the caller must not retry blindly or it may replay a
        ///    possibly-completed change.
        /// </param>
        public static Task<object> InvokeAsync(Func<Document, object> work, int timeoutMs = 30000)
        {
            var tcs = new TaskCompletionSource<object>();
            var item = new WorkItem { Work = work, Tcs = tcs };
            _queue.Enqueue(item);

            // With a timeoutMs of zero or less no timer is armed, and the caller waits until the
            // pump runs the item, however long that takes.
            if (timeoutMs > 0)
            {
                // A running command or a modal dialog can keep the main thread busy indefinitely.
                // Never leave a caller hanging forever: on timeout report whether we had already
                // cancelled the request or AutoCAD had begun it, so the caller can decide whether
                // a retry is safe.
                var cts = new CancellationTokenSource(timeoutMs);
                cts.Token.Register(() =>
                {
                    // WorkItem.TryCancel atomically races the main thread: if AutoCAD already
                    // claimed the request (TryBeginExecution) we must say so.
                    bool cancelled = item.TryCancel();
                    string outcome = cancelled
                        ? "It was cancelled before AutoCAD started it, so the drawing was NOT modified — it is safe to retry."
                        : "AutoCAD had already started it, so it may still complete and modify the drawing. " +
                          "Re-read the drawing before retrying, or you may duplicate the change.";
                    // If the work finished just before the timer fired, the result is already set
                    // and this call changes nothing. Once the timeout is set, a late result from
                    // the main thread is dropped instead.
                    tcs.TrySetException(new TimeoutException(
                        $"AutoCAD did not process the request within {timeoutMs} ms (a command or " +
                        $"modal dialog may be blocking the main thread). {outcome}"));
                });
                // Disposing the source when the task ends by any path releases its timer, so a
                // completed request leaves no timeout pending.
                tcs.Task.ContinueWith(_ => cts.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            }

            return tcs.Task;
        }

        /// <summary>Typed form of <see cref="InvokeAsync(Func{Document, object}, int)"/>.</summary>
        public static async Task<T> InvokeAsync<T>(Func<Document, object> work, int timeoutMs = 30000) =>
            (T)await InvokeAsync(work, timeoutMs).ConfigureAwait(false);

        private static void OnIdle(object sender, EventArgs e)
        {
            // One Idle event drains the whole queue, including items enqueued while earlier items
            // were running.
            while (_queue.TryDequeue(out var item))
            {
                // Skip a request that already timed out, so the work never runs after the caller
                // moved on. WorkItem.TryBeginExecution / TryCancel form the lock-free handshake
                // against the timeout callback: exactly one side claims the item.
                if (!item.TryBeginExecution())
                {
                    PocLog.Warn("Skipped a work item — the caller timed out before it ran; the drawing was not touched.");
                    continue;
                }
                try
                {
                    // The active document is read when the item runs, not when it was queued, so
                    // it can differ from the one the caller saw.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        item.Tcs.TrySetException(new InvalidOperationException("No active AutoCAD document. [NO_ACTIVE_DOCUMENT]"));
                        continue;
                    }
                    object result;
                    // The lock is released before the result is published, so the caller's
                    // continuation never runs while the document is locked.
                    using (doc.LockDocument())
                    {
                        result = item.Work(doc);
                    }
                    item.Tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    PocLog.Error("Work item threw.", ex);
                    // A failing item faults only its own task; the loop goes on with the next
                    // item.
                    item.Tcs.TrySetException(ex);
                }
            }
        }

        private sealed class WorkItem
        {
            // Exactly one of {TryBeginExecution, TryCancel} wins this handshake per item, so a
            // timeout and the main-thread pump can never both run or both "lose".
            private const int StatePending = 0;
            private const int StateCanceled = 1;
            private const int StateRunning = 2;

            /// <summary>
            /// Starts at StatePending. Each transition is a single compare-exchange from Pending,
            /// so the state changes at most once.
            /// </summary>
            private int _state;

            public Func<Document, object> Work;
            public TaskCompletionSource<object> Tcs;

            /// <summary>Main-thread pump claims the item. False if the caller already cancelled it
            /// (timed out) — the work must then be skipped so it can never run late.</summary>
            public bool TryBeginExecution() =>
                Interlocked.CompareExchange(ref _state, StateRunning, StatePending) == StatePending;

            /// <summary>Caller cancels the item. False if the main thread already claimed it — the
            /// request may still be running in AutoCAD, so the caller must not claim "not modified".</summary>
            public bool TryCancel() =>
                Interlocked.CompareExchange(ref _state, StateCanceled, StatePending) == StatePending;
        }
    }
}
