using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Events
{
    internal sealed class PilotWorkItem
    {
        private const int StatePending = 0;
        private const int StateCanceled = 1;
        private const int StateRunning = 2;

        /// <summary>
        /// State only moves from Pending to Canceled or from Pending to Running, each by a single
        /// CAS, so exactly one of TryBeginExecution and TryCancel can succeed.
        /// </summary>
        private int _state;
        private readonly TaskCompletionSource<object> _tcs;

        public string Description { get; }
        public Func<UIApplication, object> Work { get; }
        public Task<object> Task => _tcs.Task;

        public PilotWorkItem(string description, Func<UIApplication, object> work)
        {
            Work = work ?? throw new ArgumentNullException(nameof(work));
            Description = description ?? "<unnamed>";
            // Continuations run asynchronously, so the awaiter doesn't resume inline on Revit's
            // thread inside Execute.
            _tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void SetResult(object result)
        {
            // The Try forms make a late second completion a no-op instead of throwing.
            _tcs.TrySetResult(result);
        }

        public void SetException(Exception ex)
        {
            _tcs.TrySetException(ex ?? new InvalidOperationException("Unknown error"));
        }

        /// <summary>
        /// Atomically claim this item for execution. The handler must call this
        /// before invoking <see cref="Work"/>. Returns false if the caller already
        /// canceled (typically because its await timed out) — in which case the
        /// handler must NOT run the write.
        /// </summary>
        public bool TryBeginExecution()
        {
            return Interlocked.CompareExchange(ref _state, StateRunning, StatePending) == StatePending;
        }

        /// <summary>
        /// Atomically cancel this item before execution begins. Returns true if
        /// the caller won the race and execution will not happen. Returns false
        /// if the handler already started — in that case the caller should wait
        /// for <see cref="Task"/> to settle (the write is in flight).
        /// </summary>
        public bool TryCancel()
        {
            bool won = Interlocked.CompareExchange(ref _state, StateCanceled, StatePending) == StatePending;
            if (won)
            {
                _tcs.TrySetCanceled();
            }
            return won;
        }
    }
}
