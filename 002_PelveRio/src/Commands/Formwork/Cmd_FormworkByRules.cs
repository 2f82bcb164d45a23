using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Opens the modeless Formwork options window; on OK the calculation runs through
    /// <see cref="FormworkExternalEventHandler"/> in Revit's API context.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Cmd_FormworkByRules : IExternalCommand
    {
        private static FormworkOptionsWindow _window;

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
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
                {
                    message = "Formwork needs an open project document.";
                    return Result.Cancelled;
                }

                IntPtr mainHandle = uiApp.MainWindowHandle;
                var runHandler = new FormworkExternalEventHandler { RevitMainHandle = mainHandle };
                var runEvent = ExternalEvent.Create(runHandler);
                var pickerHandler = new FormworkPickerEventHandler();
                var pickerEvent = ExternalEvent.Create(pickerHandler);

                var win = new FormworkOptionsWindow(uiDoc.Document, uiDoc.ActiveView);
                win.WirePickerEvent(pickerHandler, pickerEvent);
                win.Confirmed += () =>
                {
                    runHandler.Categories         = win.SelectedCategories;
                    runHandler.AreaParamName      = win.SelectedAreaParamName;
                    runHandler.MaterialId         = win.SelectedMaterialId;
                    runHandler.CreateDirectShapes = win.CreateDirectShapes;
                    runHandler.SkipNonConcrete    = win.SkipNonConcrete;
                    runHandler.ScopeIsSelection   = win.Scope == FormworkOptionsWindow.ScopeMode.Selection;
                    runHandler.PickedElementIds   = win.PickedElementIds;
                    runEvent.Raise();
                };
                win.Closed += (s, e) => { if (_window == win) _window = null; };
                _window = win;

                new WindowInteropHelper(win) { Owner = mainHandle };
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
