/*
 * Opens the Model Doctor window from a Revit command and keeps at most one window through a static
 * reference. It first checks the license and an open document. It then either brings the existing
 * window forward or builds a new one with an idle view model, an external event and its handler. A
 * new window is parented to Revit's main window and clears the reference when it closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.UI;

namespace PelveRio.ModelDoctor.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public class ModelDoctorCommand : IExternalCommand
    {
        // MVP: one window instance; reopening focuses the existing one.
        private static ModelDoctorWindow _instance;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData?.Application;
            // The license gate runs before the document check, so an unactivated session cancels
            // even with a project open.
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(uiApp)) return Result.Cancelled;
            var uiDoc = uiApp?.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                message = "Open a Revit project before running Model Doctor.";
                return Result.Cancelled;
            }

            // Single-window guard
            if (_instance != null)
            {
                try
                {
                    if (_instance.WindowState == System.Windows.WindowState.Minimized)
                        _instance.WindowState = System.Windows.WindowState.Normal;
                    _instance.Activate();
                    return Result.Succeeded;
                }
                catch
                {
                    // If restoring or activating the old window throws, the reference is dropped
                    // and a new window is built below.
                    _instance = null;   // stale ref → create a fresh one
                }
            }

            try
            {
                var handler = new ModelDoctorEventHandler();
                var exEvent = ExternalEvent.Create(handler);
                var vm      = ModelDoctorViewModel.Idle();
                var win     = new ModelDoctorWindow(vm, exEvent, handler);
                // Failures in these two calls are ignored, so the window still opens without
                // change watching or tabs.
                try { win.AttachChangeWatch(uiApp.Application); } catch { }
                try { win.InitTabs(uiApp); } catch { }

                // Parent the window to Revit's main window
                var rh = uiApp.MainWindowHandle;
                // A zero handle leaves the window unowned.
                if (rh != System.IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(win).Owner = rh;

                // Clears the field only if it still points at this window, so a newer instance is
                // not forgotten.
                win.Closed += (s, e) => { if (ReferenceEquals(_instance, win)) _instance = null; };
                win.Show();
                _instance = win;
            }
            catch (System.Exception ex)
            {
                message = "Model Doctor window failed: " + ex.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
