using System.Windows;
using System.Windows.Interop;
#if !ACAD
using PelveRio.Common.UI;
#endif

namespace PelveRio.PilotChat.UI
{
    /// <summary>Owns a chat dialog by the host's main window so it stays above it.</summary>
    internal static class RevitWindowHelper
    {
        public static void AttachToRevit(Window window)
        {
            if (window == null) return;
#if ACAD
            var owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
#else
            var owner = RevitWindowOwner.Handle;
#endif
            if (owner != System.IntPtr.Zero) new WindowInteropHelper(window).Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
