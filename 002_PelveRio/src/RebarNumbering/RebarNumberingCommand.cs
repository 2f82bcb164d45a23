/*
 * Opens the rebar numbering window as a single modeless window from a Revit command, and brings
 * the window to the front if it is already open. After the activation check and a check for an
 * active document, it builds a handler and an ExternalEvent so the window can ask Revit to run
 * model changes. The static field holds the open window until it closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.RebarNumbering.Core;
using PelveRio.RebarNumbering.UI;
using System;
using System.Windows.Interop;

namespace PelveRio.RebarNumbering
{
    [Transaction(TransactionMode.Manual)]
    public class RebarNumberingCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so it outlives each command call; this is how a later run finds the window that
        /// is already open.
        /// </summary>
        private static RebarNumberingWindow _window;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // License gate: block at the entry gate.
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(data?.Application))
                return Result.Cancelled;

            try
            {
                // A reference to a window that is not loaded is not reused, and a new window
                // replaces it.
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                UIDocument uidoc = data?.Application?.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                {
                    message = "No active Revit document.";
                    return Result.Cancelled;
                }

                var handler = new RebarNumberingHandler();
                ExternalEvent externalEvent = ExternalEvent.Create(handler);

                _window = new RebarNumberingWindow(uidoc, handler, externalEvent);
                // Clearing the field on close lets the next run create a new window, since a
                // closed WPF window cannot be shown again.
                _window.Closed += (s, e) => { _window = null; };
                // Makes the Revit main window the owner, so the modeless window stays above Revit
                // and is minimized with it.
                new WindowInteropHelper(_window) { Owner = PelveRio.Common.UI.RevitWindowOwner.Resolve(data.Application) };

                PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, data.Application);

                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message to the user when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
