/*
 * Opens a modeless window for writing element ids into a parameter, and allows only one open at a
 * time. The command creates a WriteIdsHandler and its ExternalEvent, passes both to the window,
 * makes Revit's main window its owner, and shows it. Document edits happen later, when the window
 * raises the event. If the licence check fails, the command returns Cancelled before any of this
 * runs.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;
using System;

namespace PelveRio.Commands.Parameters
{
    [Transaction(TransactionMode.Manual)]
    public class WriteIdsCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so the open window survives between command runs; the Closed handler resets it
        /// to null so the next run builds a fresh window.
        /// </summary>
        static WriteIdsWindow _window;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            try
            {
                // A second run while the window is visible only brings it to the front and creates
                // no second handler or event.
                if (_window != null && _window.IsVisible)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc.Document;

                var handler = new WriteIdsHandler();
                // A modeless window cannot edit the document itself; the window raises this event,
                // and Revit later calls the handler's Execute inside a valid API context.
                var exEvent = ExternalEvent.Create(handler);

                _window = new WriteIdsWindow(doc, handler, exEvent);
                // Clearing the field on close keeps the visibility check above from touching a
                // closed window.
                _window.Closed += (s, e) => _window = null;

                // Setting the native owner to Revit's main window keeps the WPF window tied to
                // Revit for stacking and minimising.
                new System.Windows.Interop.WindowInteropHelper(_window)
                {
                    Owner = uiApp.MainWindowHandle
                };
                RevitWindowDocGuard.Attach(_window, commandData.Application);
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
