using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using PelveRio.ModelDoctor.UI;

namespace PelveRio.FilterStudio.Core
{
    /// <summary>
    /// Shared progress/cancel helpers for Filter Studio's long-running Revit refreshes, so
    /// a long-running pass shows the ScanProgressWindow banner with a Cancel button.
    /// </summary>
    internal static class FsProgress
    {
        // Element count above which a refresh gets a progress banner.
        public const int HeavyThreshold = 15000;

        /// <summary>
        /// Runs <paramref name="work"/> under Filter Studio's owner window with a cancellable
        /// banner, and returns its result.
        /// </summary>
        public static T Run<T>(IntPtr ownerHwnd, string banner, string stepTitle, Func<CancellationToken, T> work)
        {
            // A null job yields the type's default and shows no banner.
            if (work == null) return default(T);

            ScanProgressWindow wnd = null;
            CancellationTokenSource cts = new CancellationTokenSource();
            try
            {
                // The banner runs on its own thread so it keeps drawing and taking Cancel clicks
                // while this thread stays busy.
                wnd = ScanProgressWindow.ShowOnSeparateThread(ownerHwnd, cts, banner,
                    new List<MdProgressStep> { new MdProgressStep("scan", stepTitle) }, "steps");
                // The work still runs if the banner fails to open or start its step.
                try { if (wnd != null) wnd.BeginStep("scan", stepTitle); } catch { }
            }
            catch { /* progress window is decoration - never blocks the work */ }

            try
            {
                // Cancellation is cooperative: the job must watch the token, and this method
                // returns whatever it gives back.
                return work(cts.Token);
            }
            finally
            {
                // Closes the banner before the token is disposed, and also when the job throws.
                try { if (wnd != null) wnd.RequestClose(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }
    }
}
