using System.Windows;
using System.Windows.Interop;
using PelveRio.Common.UI;

namespace PelveRio.PilotChat.UI
{
    /// <summary>Owns a chat dialog by Revit's main window so it stays above Revit.</summary>
    internal static class RevitWindowHelper
    {
        public static void AttachToRevit(Window window)
        {
            if (window == null) return;
            var owner = RevitWindowOwner.Handle;
            if (owner != System.IntPtr.Zero) new WindowInteropHelper(window).Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
