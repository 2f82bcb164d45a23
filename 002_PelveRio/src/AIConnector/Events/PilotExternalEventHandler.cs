/*
 * Queues work items and runs them when Revit calls Execute in its API context. Enqueue only adds
 * to a thread-safe queue. Execute drains every pending item, claims each one through
 * TryBeginExecution, and completes its task with the result or the exception.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Events
{
    internal sealed class PilotExternalEventHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<PilotWorkItem> _queue = new ConcurrentQueue<PilotWorkItem>();

        public void Enqueue(PilotWorkItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            _queue.Enqueue(item);
        }

        public string GetName()
        {
            return "VELMETIX Pilot AI External Event Handler";
        }

        /// <summary>
        /// One call runs every item queued so far, including items added while the drain is
        /// running.
        /// </summary>
        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out PilotWorkItem item))
            {
                if (item == null)
                {
                    continue;
                }

                // Race: caller's await may have timed out and called TryCancel while
                // we were still on the marshal stack. If cancel won, drop this item
                // rather than running a write nobody is waiting for.
                if (!item.TryBeginExecution())
                {
                    PilotLog.Warn($"Skipped work item '{item.Description}' — the caller timed out before it ran; the model was not touched.");
                    continue;
                }

                // Each item's exception is caught and passed to its task, so one failing item does
                // not stop the rest of the queue.
                try
                {
                    PilotLog.Debug($"Executing work item: {item.Description}");
                    object result = item.Work(app);
                    item.SetResult(result);
                }
                catch (Exception ex)
                {
                    PilotLog.Error($"Work item failed: {item.Description}", ex);
                    item.SetException(ex);
                }
            }
        }
    }
}
