/*
 * Opens the Sequencer window, or brings the existing one forward, after the license check passes.
 * One window is kept in a static field and cleared when it closes. A new window gets its own
 * handler and an external event built on that handler. It is owned by Revit's main window and has
 * the document guard attached.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Sequencer.UI
{
    [Transaction(TransactionMode.Manual)]
    public class SequencerCommand : IExternalCommand
    {
        private static SequencerWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            try
            {
                // IsLoaded is false once the window has closed.
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    message = "No active Revit document.";
                    return Result.Cancelled;
                }

                var handler = new SequencerHandler();
                var exEvent = ExternalEvent.Create(handler);
                _window = new SequencerWindow(uiDoc, handler, exEvent);
                _window.Closed += (s, e) => _window = null;
                // The helper object is created only to set the native owner and is not kept.
                new System.Windows.Interop.WindowInteropHelper(_window) { Owner = RevitWindowOwner.Resolve(uiApp) };
                RevitWindowDocGuard.Attach(_window, uiApp);
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception becomes Result.Failed, and its message goes back to Revit.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
