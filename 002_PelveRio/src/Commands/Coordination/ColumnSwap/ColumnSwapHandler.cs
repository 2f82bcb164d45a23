/*
 * Carries the options and results of a Column Swap and runs the swap when the window raises its
 * ExternalEvent. Options must be set on the handler before the event is raised. Execute calls
 * DoWork, which checks the document, the target family and the scope, builds a preview, and blocks
 * on a confirm dialog shown through the UI dispatcher. After confirmation it runs
 * ColumnSwapRunner.Run inside one transaction, then hands the result, or null after a cancel, to
 * OnCompleted on the UI dispatcher. Progress and start notifications go through the same
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Coordination.ColumnSwap
{
    /// <summary>
    /// Options the handler reads when it runs the swap.
    /// </summary>
    internal class ColumnSwapOptions
    {
        /// <summary>
        /// Scope has no initializer, so it starts at the enum's default value; the three booleans
        /// below default to true.
        /// </summary>
        public ColumnSwapScope Scope { get; set; }
        public string TargetFamilyName { get; set; }
        public bool AutoCreateMissingTypes { get; set; } = true;
        public bool UnjoinAfterPlacement { get; set; } = true;
        public bool TransferAnnotations { get; set; } = true;
    }

    internal class ColumnSwapSuccessItem
    {
        public string TypeName { get; set; }
        public string IdText { get; set; }
        public long NewElementIdValue { get; set; }
    }

    internal class ColumnSwapErrorItem
    {
        public string TypeName { get; set; }
        public string IdText { get; set; }
        /// <summary>
        /// Stays 0 for the unexpected-error entry, which has no source element.
        /// </summary>
        public long SourceElementIdValue { get; set; }
        public string Reason { get; set; }
    }

    internal class ColumnSwapResult
    {
        public int CreatedCount { get; set; }
        public int DeletedCount { get; set; }
        public int UnjoinCount { get; set; }
        public int ParametersCopied { get; set; }
        public int TagsTransferred { get; set; }
        public int TagsLost { get; set; }
        public int DimensionsTransferred { get; set; }
        public int DimensionsLost { get; set; }
        public System.Collections.Generic.List<string> AutoCreatedTypes { get; set; }
            = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<ColumnSwapSuccessItem> SuccessItems { get; set; }
            = new System.Collections.Generic.List<ColumnSwapSuccessItem>();
        public System.Collections.Generic.List<ColumnSwapErrorItem> ErrorItems { get; set; }
            = new System.Collections.Generic.List<ColumnSwapErrorItem>();
        /// <summary>
        /// Set only on results that describe a run that did not change the model; the counters and
        /// lists stay at their defaults.
        /// </summary>
        public string AbortMessage { get; set; }
    }

    /// <summary>
    /// IExternalEventHandler that runs the Column Swap from Revit's main thread.
    ///
    ///   - Options (scope, family target, auto-create types, unjoin, transfer
    ///     annotations) round-trip through the ColumnSwapOptions POCO.
    ///   - Result carries tag/dim counters plus per-item success/error lists.
    /// </summary>
    internal class ColumnSwapHandler : IExternalEventHandler
    {
        /// <summary>Set before raising. Read on the API thread.</summary>
        public ColumnSwapOptions Options;

        /// <summary>
        /// Its dispatcher carries every UI callback, and its handle parents the confirm dialog.
        /// </summary>
        public Window OwnerWindow;
        public Action<int> OnSwapStarting;
        public Action<int, int, string> OnSwapProgress;
        public Action<ColumnSwapResult> OnCompleted;

        public string GetName()
        {
            return "PelveRio.ColumnSwap.EventHandler";
        }

        /// <summary>
        /// Called by Revit in API context. Any exception becomes a single error item whose reason
        /// is cut to 200 characters plus an ellipsis; a 250-character message keeps its first 200.
        /// OnCompleted is always invoked, with null when the user cancelled.
        /// </summary>
        public void Execute(UIApplication app)
        {
            ColumnSwapResult result = null;
            try
            {
                result = DoWork(app);
            }
            catch (Exception ex)
            {
                result = new ColumnSwapResult();
                result.ErrorItems.Add(new ColumnSwapErrorItem
                {
                    TypeName = "Unexpected error",
                    IdText = "",
                    SourceElementIdValue = 0,
                    Reason = ex.Message.Length > 200 ? ex.Message.Substring(0, 200) + "…" : ex.Message
                });
            }

            DispatchToUi(() => OnCompleted?.Invoke(result));
        }

        /// <summary>
        /// Returns the owner window's dispatcher, falling back to
        /// Application.Current's dispatcher; null when neither exists.
        /// </summary>
        private System.Windows.Threading.Dispatcher GetDispatcher()
        {
            // A Window is already a DispatcherObject, so the cast only turns a null OwnerWindow
            // into a null dispatcher.
            var d = (OwnerWindow as System.Windows.Threading.DispatcherObject)?.Dispatcher;
            if (d == null)
            {
                var app = Application.Current;
                if (app == null) return null;
                d = app.Dispatcher;
            }
            return d;
        }

        // UI dispatch for one-way notifications (swap starting, progress,
        // completed). Runs synchronously on the owner's dispatcher when there
        // is one; otherwise invokes directly.
        private void DispatchToUi(Action a)
        {
            if (a == null) return;
            try
            {
                var disp = GetDispatcher();
                if (disp != null)
                {
                    // Invoke is synchronous, so the API thread waits until the callback finishes.
                    // Exceptions inside the callback are swallowed so they never reach Revit's
                    // event handling.
                    disp.Invoke(() => { try { a(); } catch { } });
                }
                else
                {
                    // Without a dispatcher the callback runs directly on the API thread.
                    a();
                }
            }
            catch { }
        }

        // Blocking UI dispatch — for confirm dialogs whose result DoWork
        // needs. Any failure counts as "not confirmed".
        private bool DispatchConfirm(Func<bool> uiFunc)
        {
            bool result = false;
            try
            {
                var disp = GetDispatcher();
                if (disp != null)
                {
                    // The closure writes the result back before Invoke returns. A throwing dialog
                    // counts as a decline.
                    disp.Invoke(() => { try { result = uiFunc(); } catch { result = false; } });
                }
                else
                {
                    result = uiFunc();
                }
            }
            catch { result = false; }
            return result;
        }

        // ---- Work ------------------------------------------------------------

        private ColumnSwapResult DoWork(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
                return new ColumnSwapResult { AbortMessage = "No active document." };

            if (Options == null || string.IsNullOrEmpty(Options.TargetFamilyName))
                return new ColumnSwapResult { AbortMessage = "Pick a target Architectural Column family first." };

            // The families are collected again at run time, so a target family that is no longer
            // in the document aborts here.
            var allFamilies = ColumnSwapRunner.GetArchColumnFamilies(doc);
            if (!allFamilies.TryGetValue(Options.TargetFamilyName, out var symbolDict)
                || symbolDict == null || symbolDict.Count == 0)
            {
                return new ColumnSwapResult
                {
                    AbortMessage = $"Family \"{Options.TargetFamilyName}\" not found in this document."
                };
            }

            // Selection scope reads the UI selection; any other scope value collects columns from
            // the active view.
            List<FamilyInstance> strCols = Options.Scope == ColumnSwapScope.Selection
                ? ColumnSwapRunner.GetStrColumnsSelected(uidoc)
                : ColumnSwapRunner.GetStrColumnsActiveView(doc, doc.ActiveView);

            if (strCols == null || strCols.Count == 0)
            {
                return new ColumnSwapResult
                {
                    AbortMessage = Options.Scope == ColumnSwapScope.Selection
                        ? "No structural columns in the current selection."
                        : "No structural columns in the active view."
                };
            }

            // Pre-flight confirm — the preview reports what the runner is
            // about to do. Cancelling returns null from DoWork.
            var preview = ColumnSwapRunner.BuildPreview(strCols, symbolDict, doc);
            string scopeLabel = Options.Scope == ColumnSwapScope.Selection
                ? "Current selection" : "Active view";
            // The handle is read before the dialog call so that the dialog gets a native owner.
            System.IntPtr ownerHandle = TryGetOwnerHandle();
            bool confirmed = DispatchConfirm(() =>
                ColumnSwapConfirmDialog.Show(
                    scopeLabel,
                    Options.TargetFamilyName,
                    strCols.Count,
                    preview.Matched,
                    preview.WillCreate,
                    preview.Problematic,
                    Options.AutoCreateMissingTypes,
                    ownerHandle));
            // A declined or failed confirmation returns null before any transaction starts.
            if (!confirmed) return null;

            DispatchToUi(() => OnSwapStarting?.Invoke(strCols.Count));

            // Each progress report blocks the API thread until the UI has handled it.
            Action<int, int, string> progressCb = (cur, tot, typeName) =>
            {
                DispatchToUi(() => OnSwapProgress?.Invoke(cur, tot, typeName));
            };

            ColumnSwapResult result = new ColumnSwapResult();
            // The label, with its minute-level timestamp, is the name that appears in Revit's undo
            // list.
            string txLabel = "VELMETIX - Column Swap " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            // One transaction spans the whole run, so either every swap is committed or none is.
            using (Transaction tx = new Transaction(doc, txLabel))
            {
                tx.Start();
                TransactionStatus txStatus = TransactionStatus.Uninitialized;
                try
                {
                    ColumnSwapRunner.Run(
                        doc, uidoc, strCols, symbolDict, Options, result, progressCb);
                    txStatus = tx.Commit();
                }
                catch
                {
                    // The rollback runs only if the transaction is still open. Rethrowing sends
                    // the exception to Execute, which turns it into an error item.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }

                // Commit can return a status other than Committed without throwing. In that case
                // the runner's counts are discarded and only the abort message is returned.
                if (txStatus != TransactionStatus.Committed)
                {
                    return new ColumnSwapResult
                    {
                        AbortMessage =
                            $"The swap was rolled back by Revit ({txStatus}). " +
                            "No model changes were saved. This usually means a model " +
                            "constraint (joined geometry, locked elements, dimension " +
                            "validation) blocked the commit. Check Revit's warnings and " +
                            "try again with fewer columns or after manually unjoining " +
                            "problem areas."
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// WindowInteropHelper.Handle requires the UI thread, so the owner
        /// window's handle is read on its dispatcher. Falls back to the
        /// process main window handle, or zero when that fails too.
        /// </summary>
        private System.IntPtr TryGetOwnerHandle()
        {
            // Reading a Window handle needs its UI thread, so the read is marshalled there. A null
            // dispatcher or a zero handle falls through to the process main window.
            try
            {
                if (OwnerWindow != null)
                {
                    var h = System.IntPtr.Zero;
                    var disp = GetDispatcher();
                    disp?.Invoke(() =>
                    {
                        try { h = new System.Windows.Interop.WindowInteropHelper(OwnerWindow).Handle; }
                        catch { }
                    });
                    if (h != System.IntPtr.Zero) return h;
                }
            }
            catch { }

            try { return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
            catch { return System.IntPtr.Zero; }
        }
    }
}
