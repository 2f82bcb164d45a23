/*
 * Opens the parameter-sync tool window from a Revit ribbon command, and defines the request object
 * handed to the export, import and live-edit work. Execute checks licence activation first. It
 * then either builds, owns and shows a new non-modal window, or restores and focuses the one
 * already open. The static window field is the only state shared between calls. ParamSyncRequest
 * carries the chosen categories, parameters, scope, file and live sheets, plus callbacks for
 * messages, progress and completion.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace PelveRio.ParaFlow
{
    [Transaction(TransactionMode.Manual)]
    public class ParamSyncCommand : IExternalCommand
    {
        // Non-modal Param Flow window. Kept as a static so repeat
        // invocations of the ribbon button re-focus the existing window
        // instead of spawning a second one.
        private static ParamSyncWindow? _window;

        /// <summary>
        /// A failed licence check returns Cancelled without touching the window. Any exception
        /// while building or showing the window returns Failed, with the full exception text, stack
        /// trace included, placed in message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;

            SyncfusionLicenseRegistrar.EnsureRegistered();

            try
            {
                var uiApp = commandData.Application;

                if (_window == null || !_window.IsLoaded)
                {
                    _window = new ParamSyncWindow(uiApp);
                    // Clearing the field on Closed makes the next invocation build a new window,
                    // since a closed WPF window cannot be shown again.
                    _window.Closed += (s, e) => _window = null;
                    var interopHelper = new WindowInteropHelper(_window);
                    // The owner is set through the interop helper because it is a native window
                    // handle rather than a WPF Window; this ties the tool window to the Revit main
                    // window.
                    interopHelper.Owner = RevitWindowOwner.Resolve(uiApp);
                    RevitWindowDocGuard.Attach(_window, commandData.Application);
                    _window.Show();
                }
                else
                {
                    // A minimized window is restored before activation so that it ends up visible.
                    if (_window.WindowState == WindowState.Minimized)
                        _window.WindowState = WindowState.Normal;
                    _window.Activate();
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return Result.Failed;
            }
        }
    }

    public enum ParamSyncRequestType { None, Export, Import, LiveEditApply }

    public class ParamSyncRequest
    {
        public ParamSyncRequestType Type { get; set; }
        public List<ElementId> CategoryIds { get; set; } = new List<ElementId>();
        public List<BuiltInCategory> Categories { get; set; } = new List<BuiltInCategory>();
        public List<Core.ParamDescriptor> Parameters { get; set; } = new List<Core.ParamDescriptor>();
        public Core.ScopeMode Scope { get; set; }
        public string? FilePath { get; set; }
        public bool OpenExcelAfterExport { get; set; }
        public bool CleanExport { get; set; } = false;
        /// <summary>The preset the file belongs to; its snapshot is refreshed after an export or import.</summary>
        public string? ProfileName { get; set; }

        public System.Collections.Generic.List<PelveRio.ParaFlow.LiveEdit.LiveGridSheet>? LiveSheets { get; set; }
        public Action<PelveRio.ParaFlow.LiveEdit.LiveApplyResult>? LiveApplyCompleted { get; set; }

        public Action<string, string>? ShowMessage { get; set; }
        public Action<int, string>? ReportProgress { get; set; }
        public Action<bool, string>? OperationFinished { get; set; }
    }
}
