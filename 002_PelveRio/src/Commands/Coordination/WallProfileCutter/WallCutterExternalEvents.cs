/*
 * Performs the wall cutter's Revit-side work when the window raises its ExternalEvent. The caller
 * sets CurrentMode before raising, and for a run also sets RunSources and RestrictToActiveView.
 * Execute dispatches on the mode and then resets it to None. Pick mode prompts the user to select
 * qualifying family instances. Run mode wraps WallProfileCutterRunner.Run in one transaction with
 * a custom failures preprocessor. Results go back through OnPickComplete or OnRunComplete on the
 * owner window's dispatcher, and WallCutterSourceFilter limits picking to Generic Models and
 * Structural Framing family instances.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Coordination.WallProfileCutter
{
    internal class WallCutterHandler : IExternalEventHandler
    {
        public enum HandlerMode { None, Pick, Run }

        /// <summary>
        /// Read once per Execute and reset to None afterwards, so each Raise needs the mode set
        /// again.
        /// </summary>
        public HandlerMode CurrentMode;

        /// <summary>
        /// Elements used as cutters in Run mode; a null or empty list ends the run with an error
        /// message.
        /// </summary>
        public List<Element>? RunSources;
        public bool RestrictToActiveView;

        // Window whose dispatcher the result callbacks are marshalled onto.
        public Window? OwnerWindow;

        /// <summary>
        /// Receives the picked elements: an empty list when there is no UI document, or null when
        /// picking was cancelled or threw.
        /// </summary>
        public Action<List<Element>?>? OnPickComplete;
        /// <summary>
        /// Arguments are the run summary (null on early exit or exception), whether a view limited
        /// the run, and an error text or null.
        /// </summary>
        public Action<WallProfileCutterRunner.Summary?, bool, string?>? OnRunComplete;

        public string GetName() => "PelveRio.WallCutter.EventHandler";

        public void Execute(UIApplication app)
        {
            try
            {
                switch (CurrentMode)
                {
                    case HandlerMode.Pick:
                        DoPick(app);
                        break;

                    case HandlerMode.Run:
                        DoRun(app);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Last-ditch catch so a run can never crash Revit outright.
                try
                {
                    // Exceptions escaping either mode are reported through OnRunComplete with a
                    // null summary.
                    DispatchToUi(() => OnRunComplete?.Invoke(
                        null, false, "Unexpected error: " + ex.Message));
                }
                catch { }
            }
            finally
            {
                // Resetting in finally means a Raise with no mode set afterwards does nothing.
                CurrentMode = HandlerMode.None;
            }
        }

        private void DoPick(UIApplication app)
        {
            UIDocument? uiDoc = app.ActiveUIDocument;
            List<Element> picked = new List<Element>();

            if (uiDoc == null)
            {
                DispatchToUi(() => OnPickComplete?.Invoke(picked));
                return;
            }

            try
            {
                // PickObjects blocks until the user finishes; pressing Esc surfaces as
                // OperationCanceledException.
                IList<Reference>? refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallCutterSourceFilter(),
                    "Pick beams or generic models to cut walls around. Press Esc or Finish when done.");

                if (refs != null)
                {
                    foreach (Reference r in refs)
                    {
                        // References are resolved in the active document, and any that resolve to
                        // null are skipped.
                        Element? el = uiDoc.Document.GetElement(r);
                        if (el != null) picked.Add(el);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Null tells the window the pick was abandoned, as distinct from an empty pick.
                picked = null!;
            }
            catch (Exception)
            {
                picked = null!;
            }

            DispatchToUi(() => OnPickComplete?.Invoke(picked));
        }

        private void DoRun(UIApplication app)
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null)
            {
                DispatchToUi(() => OnRunComplete?.Invoke(null, false, "No active document."));
                return;
            }

            if (RunSources == null || RunSources.Count == 0)
            {
                DispatchToUi(() => OnRunComplete?.Invoke(null, false, "No cutting elements selected."));
                return;
            }

            View? view = null;
            // Schedules and sheets are not passed on; view then stays null, the runner gets no
            // view, and the callback reports restricted as false.
            if (RestrictToActiveView)
            {
                View av = doc.ActiveView;
                if (av != null
                    && !(av is ViewSchedule)
                    && !(av is ViewSheet))
                {
                    view = av;
                }
            }

            WallProfileCutterRunner.Summary? summary = null;
            string? error = null;

            try
            {
                using (Transaction t = new Transaction(doc, "Wall Cutter"))
                {
                    t.Start();

                    // Failures go through WallProfileCutterFailurePreprocessor, modal handling is
                    // not forced, and failure messages are cleared if the transaction rolls back.
                    FailureHandlingOptions opts = t.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new WallProfileCutterFailurePreprocessor());
                    opts.SetForcedModalHandling(false);
                    opts.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(opts);

                    // The runner makes all its edits inside this open transaction; its summary is
                    // kept even when the commit below does not succeed.
                    summary = WallProfileCutterRunner.Run(doc, RunSources, view);

                    TransactionStatus status = t.Commit();
                    // A status other than Committed, such as RolledBack, becomes an error message
                    // while the summary is still passed back.
                    if (status != TransactionStatus.Committed)
                    {
                        error = "Transaction was rolled back by Revit ("
                              + status.ToString() + "). No model changes were saved.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Disposing a started, uncommitted Transaction rolls it back, so an exception from
                // the runner or commit leaves the model unchanged.
                error = "Run failed: " + ex.Message;
            }

            // restricted reflects the view actually used, not just the RestrictToActiveView flag.
            bool restricted = (view != null);
            DispatchToUi(() => OnRunComplete?.Invoke(summary, restricted, error));
        }

        /// <summary>
        /// Runs the given action on the owner window's (or the application's) dispatcher
        /// when one is available, otherwise directly.
        /// Exceptions from the callback itself are swallowed so they can never reach Revit.
        /// </summary>
        private void DispatchToUi(Action a)
        {
            if (a == null) return;
            try
            {
                // The owner window's dispatcher is preferred, and Invoke is synchronous, so
                // Execute waits for the callback before returning to Revit.
                var d = OwnerWindow?.Dispatcher ?? System.Windows.Application.Current?.Dispatcher;
                if (d != null)
                {
                    d.Invoke(() =>
                    {
                        try { a(); } catch { }
                    });
                }
                else
                {
                    // Without a dispatcher the callback runs on the calling thread, and the outer
                    // catch absorbs its exceptions.
                    a();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Pick filter: only FamilyInstances of the Generic Models or Structural Framing
    /// categories qualify as cutting sources.
    /// </summary>
    internal class WallCutterSourceFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Only FamilyInstance elements with a category pass; other element types and
            // uncategorised instances are rejected.
            if (!(elem is FamilyInstance)) return false;
            Category? cat = elem.Category;
            if (cat == null) return false;
            return IdUtil.EqualsBuiltInCategory(cat.Id, BuiltInCategory.OST_GenericModel)
                || IdUtil.EqualsBuiltInCategory(cat.Id, BuiltInCategory.OST_StructuralFraming);
        }

        /// <summary>
        /// No extra check is made on references beyond the element test.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}
