using System.Windows;
using System.Windows.Input;

namespace PelveRio.Common.UI
{
    /// <summary>Title-bar handling for the chrome-less VELMETIX windows: drag, and double-click to maximise.</summary>
    public static class VelmetixTitleBarBehavior
    {
        public static void HandleMouseDown(Window window, MouseButtonEventArgs e)
        {
            if (window == null || e == null || e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2 && window.ResizeMode != ResizeMode.NoResize)
            {
                ToggleMaximize(window);
                return;
            }
            try { window.DragMove(); } catch { /* mouse already released */ }
        }

        public static void ToggleMaximize(Window window)
        {
            if (window == null) return;
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
