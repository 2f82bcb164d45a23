using System;
using System.Threading;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Runs an action on a dedicated background STA thread. Exceptions from the action are
    /// swallowed.
    /// </summary>
    public static class StaWorker
    {
        public static void Run(Action work)
        {
            if (work == null) return;
            // Background threads do not keep the process alive, so the work is abandoned if the
            // host exits first.
            Thread t = new Thread(() =>
            {
                // Every exception from the work is swallowed, so the work must report its own
                // failures.
                try { work(); } catch { }
            })
            {
                IsBackground = true,
            };
            // ApartmentState must be set BEFORE Start().
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Fire-and-forget: the caller does not wait for the work to finish.
        }
    }
}
