/*
 * Opens the SheetBridge links window after the license check, keeping one window per process. The
 * first call, or any call after the window has closed, creates a new window. That window is owned
 * by Revit's main window, has the document guard attached and is shown. Otherwise the existing
 * window is restored if minimized and activated.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.SheetBridge.UI;

namespace PelveRio.SheetBridge
{
    /// <summary>
    /// SheetBridge — opens the links window (Excel / CSV / Word / PDF / images into views).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SheetBridgeCommand : IExternalCommand
    {
        /// <summary>One window per process; null once it has closed.</summary>
        private static SheetBridgeWindow? _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            try
            {
                var uiapp = commandData!.Application;
                if (_window == null || !_window.IsLoaded)
                {
                    _window = new SheetBridgeWindow(uiapp);
                    // Clearing the static field on close makes the next run build a fresh window.
                    _window.Closed += (_, _) => _window = null;
                    new System.Windows.Interop.WindowInteropHelper(_window)
                    {
                        Owner = PelveRio.Common.UI.RevitWindowOwner.Resolve(uiapp),
                    };
                    PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, uiapp);
                    _window.Show();
                }
                else
                {
                    // A minimized window is set back to Normal first so that activating it brings
                    // it into view.
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // ToString includes the exception type and stack trace, not only the message.
                message = ex.ToString();
                return Result.Failed;
            }
        }
    }
}
