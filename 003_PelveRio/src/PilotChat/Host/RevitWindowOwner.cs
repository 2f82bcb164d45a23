using System;
using System.Diagnostics;

namespace PelveRio.Common.UI
{
    /// <summary>
    /// AutoCAD build's owner window for the shared chat pane's dialogs (the shared code names the
    /// class after the Revit host): the host process's main window.
    /// </summary>
    public static class RevitWindowOwner
    {
        public static IntPtr Handle
        {
            get { try { return Process.GetCurrentProcess().MainWindowHandle; } catch { return IntPtr.Zero; } }
        }
    }
}
