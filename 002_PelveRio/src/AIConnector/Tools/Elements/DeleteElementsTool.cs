/*
 * Deletes a list of Revit elements in one undoable transaction and reports everything that was
 * removed. The ids come either from an explicit array or from a subset stored by an earlier
 * listing call, and they are checked against a batch cap before any Revit work starts. Inside the
 * Revit call, the ids are filtered down to live elements. A bulk-change gate may then return a
 * breakdown by category instead of deleting. Otherwise doc.Delete runs, and the id set it returns,
 * which can be larger than the request, is compared with the request to count dependents.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    internal static class DeleteElementsTool
    {
        /// <summary>
        /// Checked before entering Revit; a larger request is refused outright rather than cut down
        /// to size.
        /// </summary>
        private const int MaxBatchSize = 500;

        [PilotTool("delete_elements",
            "Deletes elements from the active document. Pass either an explicit id list (`elementIds`) OR a subset reference (`subsetId` from a prior get_elements_by_category / get_selected_elements / select_elements_by_category call). Wraps the deletion in a Revit transaction (Ctrl+Z undoable). Revit may remove dependents automatically (e.g. doors hosted on a deleted wall); the result includes the FULL removed set so you can report honestly. Handles up to MaxBatchSize(500) elements per call. At 25 elements or more the tool first returns a breakdown by category and deletes nothing; re-issue with confirm=true to apply. Triggers: 'delete the selected walls'.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Deletes elements by id list or subset reference (transaction, undoable).")]
        public static async Task<object> Execute(
            [PilotParam("Element ids to delete. Use this OR subsetId, not both.", Required = false)] long[] elementIds = null,
            [PilotParam("Subset reference from a prior listing tool (e.g. 'set_a4f2b1c8'). Use this OR elementIds.", Required = false)] string subsetId = null,
            [PilotParam("Required to delete 25 or more elements. Without it the tool returns a breakdown of what would be deleted and removes nothing.", Required = false)] bool confirm = false)
        {
            // --- Resolve which ids to delete before we touch Revit ----------
            List<long> idList = null;
            // A non-empty elementIds wins; subsetId is read only when elementIds is null or empty,
            // so passing both uses the array.
            if (elementIds != null && elementIds.Length > 0)
                idList = new List<long>(elementIds);
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                // A null result means the subset id is unknown or expired; an empty list falls
                // through to the generic error below.
                idList = SubsetStore.Resolve(subsetId);
                if (idList == null)
                    return new { ok = false, error = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
            }
            if (idList == null || idList.Count == 0)
                return new { ok = false, error = "Provide either elementIds or subsetId." };

            // Counts ids before any filtering, so dead ids still count toward the 500 cap.
            if (idList.Count > MaxBatchSize)
                return new
                {
                    ok = false,
                    requestedCount = idList.Count,
                    maxBatchSize = MaxBatchSize,
                    error = $"Batch size {idList.Count} exceeds the {MaxBatchSize}-element cap. Split the subset into smaller calls."
                };

            return await RevitApiBridge.InvokeAsync(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                // --- Filter to ids that actually point at a live element -
                var requestedIds = new List<ElementId>();
                var missingIds = new List<long>();
                foreach (var lid in idList)
                {
                    var eid = IdUtil.FromLong(lid);
                    // Ids that convert to null or to the invalid id, or that name no element, are
                    // gathered and returned as unmatchedIds instead of failing the whole call.
                    if (eid == null || eid == ElementId.InvalidElementId) { missingIds.Add(lid); continue; }
                    if (doc.GetElement(eid) == null) { missingIds.Add(lid); continue; }
                    requestedIds.Add(eid);
                }
                // The call stops only when every id is dead; a mix of live and dead ids deletes
                // the live ones.
                if (requestedIds.Count == 0)
                    return (object)new { ok = false, missingIds, error = "None of the supplied ids point to live elements." };

                // ============================================================
                // N3: destructive-bulk guardrail. Deleting 25+ elements is
                // irreversible to eyeball, so we name what would go and stop
                // until the operator confirms. Placed AFTER the missing-id /
                // nothing-to-delete refusals (those outrank it) and BEFORE
                // the transaction.
                // ============================================================
                if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(requestedIds.Count, confirm))
                {
                    var previews = new List<string>(requestedIds.Count);
                    foreach (var eid in requestedIds)
                    {
                        string what = null;
                        // Each live element adds its category name, or "(no category)", so the
                        // summary breaks the pending deletion down by category.
                        try { what = doc.GetElement(eid)?.Category?.Name; } catch { }
                        previews.Add(string.IsNullOrEmpty(what) ? "(no category)" : what);
                    }
                    return DrareRa.Safety.BulkChangeGate.Refuse("delete_elements", requestedIds.Count,
                        "permanently delete these elements, plus anything that depends on them",
                        DrareRa.Safety.BulkChangeGate.Summarise(previews));
                }

                // --- Single transaction, Revit's own dependency rules apply
                ICollection<ElementId> deletedIds;
                try
                {
                    using (var tx = new Transaction(doc, $"Delete {requestedIds.Count} element(s)"))
                    {
                        tx.Start();
                        // The returned collection holds every id Revit removed, including elements
                        // deleted because they depended on the requested ones.
                        deletedIds = doc.Delete(requestedIds);
                        tx.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    // On failure the using block disposes the uncommitted transaction, so nothing
                    // stays deleted.
                    return new { ok = false, error = "Delete transaction failed: " + ex.Message };
                }

                var deletedLongs = deletedIds.Select(IdUtil.ToLong).ToList();
                int requested = requestedIds.Count;
                int actualCount = deletedLongs.Count;
                // Example: 3 requested ids and 5 returned ids give 2 dependents; a negative
                // difference is reported as 0 below.
                int dependents = actualCount - requested;

                return (object)new
                {
                    ok = true,
                    requestedCount = requested,
                    deletedCount = actualCount,
                    dependentsAlsoDeleted = dependents > 0 ? dependents : 0,
                    deletedIds = deletedLongs,
                    unmatchedIds = missingIds,
                    message = dependents > 0
                        ? $"Deleted {actualCount} elements ({dependents} were dependents Revit removed automatically). Undo with Ctrl+Z."
                        : $"Deleted {actualCount} elements. Undo with Ctrl+Z.",
                };
            }, "delete_elements");
        }
    }
}
