/*
 * Opens a single modeless Deliver window for the active Revit document and turns each request from
 * that window or its view model into an external event, so the Revit work runs later in a valid
 * API context. The window is held in a static field, so running the command again brings the
 * existing window forward instead of opening a second one. Each request handler follows the same
 * order: copy the current view-model state into a handler object, attach a completion callback,
 * and then raise the event. For exports, the command also estimates per-format item counts and
 * opens a progress window on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Transmit;
using PelveRio.Deliver.UI;

namespace PelveRio.Deliver
{
    /// <summary>
    /// Opens (or re-activates) the modeless Deliver window and wires its requests
    /// to external events so that all Revit work runs in a valid API context.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DeliverCommand : IExternalCommand
    {
        /// <summary>
        /// Set on every Execute call. It is the document BuildProgressPlan reads elements from.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Static so it survives between command runs. It is non-null only while the last opened
        /// window has not closed.
        /// </summary>
        private static DeliverWindow _window;

        // ── Progress plan ────────────────────────────────────────────────────

        private DeliverProgressPlan BuildProgressPlan(DeliverRequest req, DeliverViewModel vm)
        {
            // Builds one planned format per ticked export option, with a total used only for
            // progress display.
            var plan = new DeliverProgressPlan();
            int viewCount     = 0;
            int nonSheetCount = 0;
            int threeDCount   = 0;

            try
            {
                // A null SheetIds yields an empty plan total of zero rather than an exception.
                foreach (ElementId id in req.SheetIds ?? new List<ElementId>())
                {
                    var view = _doc?.GetElement(id) as View;
                    // Template views and ids that do not resolve to a view are skipped and count
                    // toward no format.
                    if (view == null || view.IsTemplate) continue;

                    viewCount++;
                    // Sheets count only toward viewCount. Other views also count toward
                    // nonSheetCount, and 3D views count toward threeDCount as well.
                    if (!(view is ViewSheet))
                    {
                        nonSheetCount++;
                        if (view.ViewType == ViewType.ThreeD)
                            threeDCount++;
                    }
                }
            }
            catch
            {
                // Counting is best effort; the plan is only used for progress display.
            }

            // Example: 3 sheets, 2 floor plans and 1 3D view give PDF 6, DWG 6, IFC 3 and NWC 1.
            if (req.ExportPdf)
                plan.Formats.Add(new DeliverProgressPlan.PlannedFormat { Format = "PDF", Total = viewCount });
            if (req.ExportDwg)
                plan.Formats.Add(new DeliverProgressPlan.PlannedFormat { Format = "DWG", Total = viewCount });
            if (req.ExportIfc)
                plan.Formats.Add(new DeliverProgressPlan.PlannedFormat { Format = "IFC", Total = nonSheetCount });
            if (req.ExportNwc)
                plan.Formats.Add(new DeliverProgressPlan.PlannedFormat { Format = "NWC", Total = threeDCount });
            // The package has no per-view count, so its total is fixed at zero.
            if (req.ExportRvtPackage)
                plan.Formats.Add(new DeliverProgressPlan.PlannedFormat { Format = "RVT Package", Total = 0 });

            return plan;
        }

        // ── Entry point ──────────────────────────────────────────────────────

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Returns Cancelled before touching the document when EnsureActivated reports false.
            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;

            UIApplication uiapp = commandData.Application;
            UIDocument uidoc    = uiapp.ActiveUIDocument;
            Document doc        = uidoc.Document;
            _doc = doc;

            try
            {
                // IsLoaded distinguishes a window that is still shown from one that is being torn
                // down.
                if (_window != null && _window.IsLoaded)
                {
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                    return Result.Succeeded;
                }

                var vm  = new DeliverViewModel(doc);
                var win = new DeliverWindow(vm);
                _window = win;
                // The equality check stops a closing older window from clearing the reference to a
                // newer one.
                win.Closed += (s, e) =>
                {
                    if (_window == win)
                        _window = null;
                };

                // Parents the WPF window to the Revit main window, so it stays over Revit and not
                // behind it.
                var helper = new WindowInteropHelper(win);
                helper.Owner = uiapp.MainWindowHandle;

                // Export
                var handler       = new DeliverExportHandler();
                // One handler and one event are created per window. Each click reuses them and
                // overwrites the handler's fields before raising.
                var externalEvent = ExternalEvent.Create(handler);
                win.OnExportRequested += () =>
                {
                    // The request is taken as a snapshot at click time, so later edits in the
                    // window do not change an export that is already queued.
                    DeliverRequest request = vm.BuildRequest();
                    handler.Request      = request;
                    handler.OutputFolder = vm.OutputFolder;

                    DeliverProgressPlan plan = BuildProgressPlan(request, vm);
                    var cts = new CancellationTokenSource();
                    // The progress window gets its own thread, so it can keep updating while
                    // Revit's main thread runs the export. The token source lets it signal
                    // cancellation back to the handler.
                    DeliverProgressWindow progressWin =
                        DeliverProgressWindow.ShowOnSeparateThread(plan, cts, uiapp.MainWindowHandle);

                    handler.ProgressWindow = progressWin;
                    handler.Progress = new SynchronousProgress<DeliverProgress>(p =>
                    {
                        try
                        {
                            // Exceptions from reporting are swallowed, so a closed progress window
                            // cannot abort the export.
                            progressWin?.Report(p);
                        }
                        catch
                        {
                            // Progress window may already be closed.
                        }
                    });
                    handler.Cancel = cts.Token;
                    // Raise only queues the work. The handler runs when Revit next grants an API
                    // context, after this lambda has returned.
                    externalEvent.Raise();
                };

                // Save as new view/sheet set
                var saveSetHandler = new ViewSheetSetCreateHandler();
                // The create and overwrite requests share this handler and event, and differ only
                // in the target name and OverwriteIfExists.
                var saveSetEvent   = ExternalEvent.Create(saveSetHandler);
                win.OnSaveSheetSetRequested += name =>
                {
                    saveSetHandler.Document          = doc;
                    saveSetHandler.Op                = ViewSheetSetOp.Create;
                    saveSetHandler.SetName           = name;
                    saveSetHandler.ViewIds           = vm.GetSelectedElementIds();
                    saveSetHandler.OverwriteIfExists = false;
                    // A null err means success. The set list is then reloaded before the new name
                    // is selected, so the selection can match an entry.
                    saveSetHandler.OnComplete = err =>
                    {
                        if (err == null)
                        {
                            vm.RefreshViewSheetSetList();
                            vm.SelectedViewSheetSet = name;
                            vm.MarkSetSaved(name);
                            return;
                        }
                        DeliverConfirmDialog.Show("Save failed", err, "OK", "VELMETIX Deliver — Save as Set",
                            DeliverDialogIcon.Warning, null);
                    };
                    saveSetEvent.Raise();
                };

                // Overwrite the currently loaded set
                win.OnSaveSheetSetOverwriteRequested += () =>
                {
                    string target = vm.LoadedSetName;
                    // Does nothing when no set is loaded, because there is no name to overwrite.
                    if (string.IsNullOrWhiteSpace(target))
                        return;

                    saveSetHandler.Document          = doc;
                    saveSetHandler.Op                = ViewSheetSetOp.Create;
                    saveSetHandler.SetName           = target;
                    saveSetHandler.ViewIds           = vm.GetSelectedElementIds();
                    saveSetHandler.OverwriteIfExists = true;
                    saveSetHandler.OnComplete = err =>
                    {
                        if (err == null)
                        {
                            vm.RefreshViewSheetSetList();
                            vm.SelectedViewSheetSet = target;
                            vm.MarkSetSaved(target);
                            return;
                        }
                        DeliverConfirmDialog.Show("Save failed", err, "OK", "VELMETIX Deliver — Save Set",
                            DeliverDialogIcon.Warning, null);
                    };
                    saveSetEvent.Raise();
                };

                // Lets the view model's save commands go through the window's request methods,
                // which raise the events wired above.
                vm.WireSaveSetCommands(
                    () => win.RequestSaveSheetSet(),
                    () => win.RequestSaveSetOverwrite());

                // Set manager
                var setManagerHandler = new SetManagerHostHandler();
                var setManagerEvent   = ExternalEvent.Create(setManagerHandler);
                win.OnManageSetsRequested += () =>
                {
                    setManagerHandler.Document = doc;
                    try
                    {
                        // Gives the set manager the Deliver window as its owner. If the handle
                        // lookup throws, it falls back to no owner.
                        setManagerHandler.OwnerHandle = new WindowInteropHelper(win).Handle;
                    }
                    catch
                    {
                        setManagerHandler.OwnerHandle = IntPtr.Zero;
                    }
                    setManagerHandler.GetTickedItemIds = () => vm.GetSelectedElementIds();
                    // Reloads the set list after the manager closes, because sets may have been
                    // added, renamed or removed there.
                    setManagerHandler.OnClosed         = () => vm.RefreshViewSheetSetList();
                    setManagerEvent.Raise();
                };

                // IFC setup persistence
                var ifcPersistHandler = new IfcSetupPersistHandler();
                // Delete and save share one handler. Op selects the action at raise time.
                var ifcPersistEvent   = ExternalEvent.Create(ifcPersistHandler);
                vm.OnPersistIfcDeleteRequested += setupName =>
                {
                    ifcPersistHandler.Document  = doc;
                    ifcPersistHandler.Op        = IfcSetupPersistHandler.IfcSetupOp.DeleteAndPersist;
                    // A null setup name is passed on as an empty string.
                    ifcPersistHandler.SetupName = setupName ?? "";
                    ifcPersistHandler.OnComplete = err =>
                    {
                        // Success is reported silently. Only a non-empty error opens a dialog, and
                        // it is informational because the in-session change has already taken
                        // effect.
                        if (!string.IsNullOrEmpty(err))
                        {
                            DeliverConfirmDialog.Show(
                                "Setup deletion not fully persisted",
                                "The setup was removed from this session, but writing the deletion back to the project schema failed:\n\n"
                                    + err
                                    + "\n\nRevit's native IFC dialog may still show the setup until you close and reopen the project.",
                                "OK", "VELMETIX Deliver — IFC setup", DeliverDialogIcon.Info, null);
                        }
                    };
                    ifcPersistEvent.Raise();
                };
                vm.OnPersistIfcSaveRequested += setupName =>
                {
                    ifcPersistHandler.Document  = doc;
                    ifcPersistHandler.Op        = IfcSetupPersistHandler.IfcSetupOp.SaveAndPersist;
                    ifcPersistHandler.SetupName = setupName ?? "";
                    ifcPersistHandler.OnComplete = err =>
                    {
                        if (!string.IsNullOrEmpty(err))
                        {
                            DeliverConfirmDialog.Show(
                                "Setup not fully saved to project",
                                "The setup is active for this session, but writing it into the project failed:\n\n"
                                    + err
                                    + "\n\nYour change may not persist the next time you open this model.",
                                "OK", "VELMETIX Deliver — IFC setup", DeliverDialogIcon.Info, null);
                        }
                    };
                    ifcPersistEvent.Raise();
                };

                RevitWindowDocGuard.Attach(win, commandData.Application);
                // Show is non-blocking, so Execute returns Succeeded while the window stays open.
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure while building or wiring the window is shown to the user and
                // reported to Revit as Failed.
                DeliverConfirmDialog.Show("Deliver failed to start", ex.Message, "OK", "VELMETIX Deliver",
                    DeliverDialogIcon.Error, null);
                return Result.Failed;
            }
        }
    }
}
