/*
 * Opens one modeless filter studio window per session. A still-loaded window is brought to the
 * front instead of a second one being built. Otherwise the command wires a new StudioHandler to a
 * Revit ExternalEvent and hands both, with the active documents, to the window. The license check
 * runs before anything else, and a failed check cancels the command.
 */
using System;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelveRio.FilterStudio.Core;
using PelveRio.FilterStudio.UI;
using PelveRio.FilterStudio.ViewModels;

namespace PelveRio.FilterStudio
{
    [Transaction(TransactionMode.Manual)]
    public class Cmd_FilterStudio : IExternalCommand
    {
        private static UI.FilterStudioWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;

            try
            {
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                var uiDoc = commandData.Application.ActiveUIDocument;
                var doc = uiDoc.Document;

                var handler = new StudioHandler();
                // A modeless window cannot edit the model directly, so document work runs through
                // this handler when the ExternalEvent is raised.
                var externalEvent = ExternalEvent.Create(handler);

                _window = new UI.FilterStudioWindow(handler, externalEvent, doc, uiDoc);
                PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, commandData.Application);
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text goes back to Revit through the ref message parameter along
                // with the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
