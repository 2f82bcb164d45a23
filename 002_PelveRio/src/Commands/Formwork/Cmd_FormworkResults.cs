using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Opens the Formwork history of the active project; changes to the stored history go
    /// through <see cref="FormworkHistoryEventHandler"/>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Cmd_FormworkResults : IExternalCommand
    {
        private static FormworkHistoryWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            try
            {
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                UIApplication uiApp = commandData.Application;
                Document doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    message = "No active Revit document.";
                    return Result.Cancelled;
                }

                var handler = new FormworkHistoryEventHandler();
                var exEvent = ExternalEvent.Create(handler);
                var win = new FormworkHistoryWindow(doc, Environment.UserName, handler, exEvent);
                win.Closed += (s, e) => { if (_window == win) _window = null; };
                _window = win;

                new WindowInteropHelper(win) { Owner = uiApp.MainWindowHandle };
                PelveRio.Common.UI.RevitWindowDocGuard.Attach(win, uiApp);
                win.Show();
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
