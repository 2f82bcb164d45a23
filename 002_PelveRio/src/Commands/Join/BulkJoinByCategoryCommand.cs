/*
 * Opens the modeless category-picker window for bulk joining, or brings the existing one forward
 * if it is already open. It first checks activation and needs an active document. It then builds
 * two external events and hands both to the window: a join handler whose event is stored on
 * itself, and a selection handler taken from the Cut commands. When elements are already selected,
 * the window starts with its scope set to that selection.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using PelveRio.Core.Infrastructure;
using System.Collections.Generic;
using System.Windows.Interop;
using WpfWindow = System.Windows.Window;
using WpfWindowState = System.Windows.WindowState;

namespace PelveRio.Commands.Join
{
    [Transaction(TransactionMode.Manual)]
    public class BulkJoinByCategoryCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so one picker is tracked per Revit session; it is reset only by the Closed
        /// handler below.
        /// </summary>
        private static CategoryPickerWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;

            if (doc == null) return Result.Cancelled;

            // Running the command again while the picker is loaded restores it from minimized and
            // focuses it rather than opening a second window.
            if (_window != null && _window.IsLoaded)
            {
                if (_window.WindowState == WpfWindowState.Minimized) _window.WindowState = WpfWindowState.Normal;
                _window.Activate();
                return Result.Succeeded;
            }

            ICollection<ElementId> preselectedIds = uidoc.Selection.GetElementIds();
            var api = commandData.Application;

            var handler = new JoinExternalEventHandler { MainWindowHandle = api.MainWindowHandle };
            var exEvent = ExternalEvent.Create(handler);
            handler.SelfEvent = exEvent;

            var selectHandler = new PelveRio.Commands.Cut.CutSelectElementsEventHandler();
            var selectEvent = ExternalEvent.Create(selectHandler);
            handler.SelectHandler = selectHandler;
            handler.SelectEvent = selectEvent;

            var picker = new CategoryPickerWindow(doc, uidoc, handler, exEvent, preselectedIds);
            _window = picker;
            // The identity check stops a late Closed event from an older picker from clearing the
            // reference to a newer one.
            picker.Closed += (s, e) => { if (_window == picker) _window = null; };
            if (preselectedIds != null && preselectedIds.Count > 0)
                picker.SetScopeToSelection();

            // Owning the WPF window by Revit's main window keeps the modeless picker above Revit
            // and minimizes it with Revit.
            new WindowInteropHelper(picker).Owner = api.MainWindowHandle;
            PelveRio.Common.UI.RevitWindowDocGuard.Attach(picker, api);
            picker.Show();

            return Result.Succeeded;
        }
    }
}
