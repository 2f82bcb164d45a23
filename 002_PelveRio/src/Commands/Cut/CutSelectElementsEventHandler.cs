using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Cut
{
    /// <summary>
    /// ExternalEvent handler that selects a set of elements by ElementId inside Revit.
    /// Used by the result card so the user can locate the elements that were successfully
    /// cut (or that failed) after closing the modeless window.
    ///
    /// Must run on the Revit main thread, so it is driven through ExternalEvent.Raise().
    /// </summary>
    public class CutSelectElementsEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// The ElementIds to select. Set by the caller just before raising the event.
        /// </summary>
        public ICollection<ElementId>? IdsToSelect { get; set; }

        /// <summary>
        /// Called by Revit on the main thread when the ExternalEvent fires.
        /// Sets the active selection to the IDs found in IdsToSelect (those still present in the model).
        /// </summary>
        public void Execute(UIApplication app)
        {
            // The handler runs inside Revit, so every failure is caught and shown rather than let
            // out.
            try
            {
                var uiDoc = app.ActiveUIDocument;
                // No active document or nothing requested is a silent no-op.
                if (uiDoc == null || IdsToSelect == null || IdsToSelect.Count == 0)
                    return;

                var doc = uiDoc.Document;

                // Filter to IDs that still exist in the model
                var validIds = new List<ElementId>();
                foreach (var id in IdsToSelect)
                {
                    // Elements deleted or undone since the run give null from GetElement and are
                    // skipped.
                    if (id == null) continue;
                    if (doc.GetElement(id) != null)
                        validIds.Add(id);
                }

                // Avoids clearing the user's selection when none of the IDs still exist.
                if (validIds.Count == 0) return;

                uiDoc.Selection.SetElementIds(validIds);
                uiDoc.ShowElements(validIds); // scroll/zoom the active view onto the selection
            }
            catch (Exception ex)
            {
                PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo(
                "Batch Cut",
                    "Could not select elements",
                     "Unable to select the processed elements: " + ex.Message,
                     PelveRio.Common.UI.VelmetixConfirmIntent.Danger,
                     app.MainWindowHandle);
            }
        }

        public string GetName() => "VELMETIX Cut - Select Processed Elements";
    }
}
