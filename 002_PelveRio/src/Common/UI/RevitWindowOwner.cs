using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;

namespace PelveRio.Common.UI
{
    /// <summary>
    /// Revit's main window handle, for owning WPF windows and dialogs. It is remembered once the
    /// application is initialised; before that the process's main window is used.
    /// </summary>
    public static class RevitWindowOwner
    {
        private static IntPtr _handle;

        public static IntPtr Handle
        {
            get
            {
                if (_handle != IntPtr.Zero) return _handle;
                try { return Process.GetCurrentProcess().MainWindowHandle; } catch { return IntPtr.Zero; }
            }
        }

        public static void Remember(UIApplication uiApp)
        {
            try { if (uiApp != null && uiApp.MainWindowHandle != IntPtr.Zero) _handle = uiApp.MainWindowHandle; } catch { }
        }

        /// <summary>The handle of the given session's main window, or the remembered one.</summary>
        public static IntPtr Resolve(UIApplication uiApp)
        {
            Remember(uiApp);
            return Handle;
        }

        /// <summary>Gives the focus back to Revit after a tool window closes.</summary>
        public static void RestoreForeground()
        {
            var h = Handle;
            if (h != IntPtr.Zero) SetForegroundWindow(h);
        }

        /// <summary>
        /// Stops Windows from replacing a busy Revit window with a "Not responding" ghost while a
        /// long transaction runs on the UI thread.
        /// </summary>
        public static void DisableWindowGhosting() => DisableProcessWindowsGhosting();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void DisableProcessWindowsGhosting();
    }
}
