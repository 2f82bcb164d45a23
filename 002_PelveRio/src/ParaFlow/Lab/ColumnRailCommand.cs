/*
 * Revit external command that opens a single shared column rail window, or restores and focuses it
 * if it is already loaded. It cancels when LicenseGate activation fails, then prepares Syncfusion
 * registration before any window is built. Any exception becomes a failed result carrying the
 * exception text.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.LiveEdit;

namespace PelveRio.ParaFlow.Lab
{
    /// <summary>
    /// PF Col Rail — opens the column rail window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ColumnRailCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so every run of the command shares one window; the Closed handler clears it so
        /// the next run creates a fresh one.
        /// </summary>
        private static ColumnRailWindow? _window;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            // Runs on every invocation, not only the first, and always before the window is
            // constructed.
            SyncfusionLicenseRegistrar.EnsureRegistered();
            try
            {
                var uiapp = commandData!.Application;
                // A window that is no longer loaded is replaced rather than reused.
                if (_window == null || !_window.IsLoaded)
                {
                    _window = new ColumnRailWindow(uiapp);
                    _window.Closed += (_, _) => _window = null;
                    // Revit owns the window, so it closes when Revit exits.
                    var owner = new System.Windows.Interop.WindowInteropHelper(_window)
                    {
                        Owner = PelveRio.Common.UI.RevitWindowOwner.Resolve(uiapp),
                    };
                    // Closes the window when Revit switches document or view.
                    PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, uiapp);
                    _window.Show();
                }
                else
                {
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace, which Revit shows as the failure message.
                message = ex.ToString();
                return Result.Failed;
            }
        }
    }
}
