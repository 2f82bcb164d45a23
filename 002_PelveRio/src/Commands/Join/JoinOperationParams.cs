/*
 * Read by the handler's Execute; with PreviewOnly set it only counts overlapping pairs, and
 * confirming the preview clears the flag on this same instance and re-raises the event.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// Value object carrying a batch-join / unjoin / switch-join-order request
    /// from the UI thread to JoinExternalEventHandler.Execute.
    /// </summary>
    public class JoinOperationParams
    {
        public ElementId? Cat1Id { get; set; }
        public ElementId? Cat2Id { get; set; }
        public string? Cat1Name { get; set; }
        public string? Cat2Name { get; set; }
        /// <summary>
        /// Null reads as 0, matching every type.
        /// </summary>
        public ElementId? Cat1TypeId { get; set; }
        public ElementId? Cat2TypeId { get; set; }
        public CategoryPickerWindow.BulkJoinAction Action { get; set; }
        public CategoryPickerWindow.JoinScope Scope { get; set; }
        public CategoryPickerWindow.CutDirection CutDirection { get; set; }
        public bool PreviewOnly { get; set; }
        /// <summary>
        /// Must be non-empty when Scope is CurrentSelection.
        /// </summary>
        public ICollection<ElementId>? PreSelectedIds { get; set; }
    }
}
