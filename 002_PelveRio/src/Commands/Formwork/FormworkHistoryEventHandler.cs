/*
 * Performs one history change on the active document each time its external event is raised. The
 * caller sets Operation and its inputs, then raises the event. Afterwards LastSucceeded, LastError
 * and LastAddedCount can be read, and OnCompleted is called at the end of every run. The storage
 * work itself is done by FormworkHistoryStorage.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Formwork
{
    public class FormworkHistoryEventHandler : IExternalEventHandler
    {
        public enum Op { None, DeleteOne, ClearAll, Import }

        public Op Operation { get; set; } = Op.None;
        public string TargetEntryId { get; set; }
        public IList<FormworkHistoryEntry> ImportEntries { get; set; }
        public bool ImportReplaceAll { get; set; }

        public bool LastSucceeded { get; private set; }
        public string LastError { get; private set; }
        public int LastAddedCount { get; private set; }

        public Action OnCompleted { get; set; }

        public void Execute(UIApplication app)
        {
            // Results are reset first, so values from a previous run never carry over into this
            // one.
            LastSucceeded = false;
            LastError = null;
            LastAddedCount = 0;

            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    LastError = "No active document";
                    return;
                }

                // Op.None, which is the state after every run, falls to the default case and is
                // reported as "Unknown operation".
                switch (Operation)
                {
                    case Op.DeleteOne:
                        LastSucceeded = FormworkHistoryStorage.Delete(doc, TargetEntryId);
                        break;

                    case Op.ClearAll:
                        LastSucceeded = FormworkHistoryStorage.ClearAll(doc);
                        break;

                    case Op.Import:
                        LastAddedCount = FormworkHistoryStorage.ImportEntries(
                            doc, ImportEntries, ImportReplaceAll,
                            50);
                        // A negative count from ImportEntries is treated as failure. Zero added
                        // entries still counts as success.
                        LastSucceeded = LastAddedCount >= 0;
                        break;

                    default:
                        LastError = "Unknown operation";
                        break;
                }
            }
            catch (Exception ex)
            {
                LastSucceeded = false;
                LastError = ex.Message;
            }
            finally
            {
                // Inputs are cleared, so raising the event again without new setup only reports an
                // unknown operation. ImportReplaceAll is not cleared and keeps its last value.
                Operation = Op.None;
                TargetEntryId = null;
                ImportEntries = null;
                // The callback runs after success, failure and exceptions alike. Any exception it
                // throws is swallowed.
                try { OnCompleted?.Invoke(); } catch { }
            }
        }

        public string GetName() => "PelveRio.Formwork.HistoryHandler";
    }
}
