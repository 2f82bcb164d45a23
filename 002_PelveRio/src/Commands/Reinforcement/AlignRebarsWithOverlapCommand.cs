/*
 * Entry point for the rebar overlap align tool. After the license check it either brings an open
 * dialog forward or builds a new one wired to the application-wide pick and align handlers and
 * events. A static field keeps at most one loaded dialog. The handlers are reset before each new
 * dialog so picks, requests and callbacks from an earlier run do not carry over.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Commands.Reinforcement
{
    [Transaction(TransactionMode.Manual)]
    public class AlignRebarsWithOverlapCommand : IExternalCommand
    {
        private static AlignRebarsSettingsWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;
            try
            {
                // A closed window reports IsLoaded false, so a new dialog is built instead of
                // activating the old one.
                if (_window != null && _window.IsLoaded) { _window.Activate(); return Result.Succeeded; }

                var doc = commandData.Application.ActiveUIDocument.Document;
                var pickHandler = App.RebarPickHandler;
                var pickEvent = App.RebarPickEvent;
                var alignHandler = App.RebarAlignHandler;
                var alignEvent = App.RebarAlignEvent;

                // Only the handlers are checked here; the two events are passed on as they are.
                if (pickHandler == null || alignHandler == null)
                {
                    PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo("Rebar Overlap Align", "Initialization error", "Please restart Revit.", PelveRio.Common.UI.VelmetixConfirmIntent.Warning, PelveRio.Common.UI.RevitWindowOwner.Handle);
                    return Result.Failed;
                }

                // Clearing the request and callback here matters because the constructor installs
                // its own callback on the same shared handler.
                pickHandler.Reset();
                alignHandler.Request = null;
                alignHandler.OnAlignFinished = null;

                _window = new AlignRebarsSettingsWindow(doc, pickEvent, pickHandler, alignEvent, alignHandler);
                new System.Windows.Interop.WindowInteropHelper(_window).Owner =
                    PelveRio.Common.UI.RevitWindowOwner.Resolve(commandData.Application);
                PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, commandData.Application);
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}
