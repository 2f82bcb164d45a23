/*
 * Moves a batch of Revit elements by a fixed offset, taking ids either directly or through a
 * stored subset reference. The id source, empty list and 1000-id cap are checked before any Revit
 * work. The rest runs inside RevitApiBridge.InvokeAsync against the active document. Each id is
 * screened for existence and pinning, and the survivors are moved in one transaction. If that
 * throws, the tool retries them one by one in separate transactions, while a BulkOutcome collects
 * successes and failures on both paths and shapes the returned ids, subset reference and failure
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    internal static class MoveElementTool
    {
        /// <summary>
        /// Checked against the resolved id count before Revit is touched, so 1001 ids are refused
        /// outright rather than partly moved.
        /// </summary>
        private const int MaxBatchSize = 1000;

        [PilotTool(
            "move_element",
            "Translates elements by an (dx, dy, dz) offset vector in Revit internal feet. " +
            "Pass either `elementIds` OR `subsetId` (from a prior listing tool). " +
            "Coords are model-space offsets, not absolute positions. " +
            "Returns moved ids + any that refused (pinned/locked/joined). Capped at 1000 per call.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Translates elements by a vector (dx, dy, dz) in feet.")]
        public static async Task<object> Execute(
            [PilotParam("Offset along X axis, in feet.", Required = true)] double dx,
            [PilotParam("Offset along Y axis, in feet.", Required = true)] double dy,
            [PilotParam("Offset along Z axis (vertical), in feet. Default: 0.", Required = false)] double dz = 0.0,
            [PilotParam("Element ids to move. Use this OR subsetId.", Required = false)] long[]? elementIds = null,
            [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a prior listing tool. Use this OR elementIds.", Required = false)] string? subsetId = null)
        {
            List<long>? idList = null;
            // A non-empty elementIds array wins, and subsetId is only consulted when elementIds is
            // null or empty, so passing both uses the explicit ids.
            if (elementIds != null && elementIds.Length > 0)
            {
                idList = new List<long>(elementIds);
            }
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                idList = SubsetStore.Resolve(subsetId!);
                // A null result from SubsetStore.Resolve is reported as missing or expired, while
                // an empty list falls through to the generic error below.
                if (idList == null)
                    return new { success = false, error = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
            }

            if (idList == null || idList.Count == 0)
                return new { success = false, error = "Provide either elementIds or subsetId." };
            if (idList.Count > MaxBatchSize)
                return new { success = false, batchSize = idList.Count, maxBatchSize = MaxBatchSize, error = $"Batch size {idList.Count} exceeds the {MaxBatchSize}-element cap. Split the subset into smaller calls." };

            return await RevitApiBridge.InvokeAsync(app =>
            {
                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { success = false, error = "No active Revit document." };

                XYZ moveVec = new XYZ(dx, dy, dz);
                // Offsets whose total length is under 1e-9 feet count as zero, so a call with dx =
                // dy = dz = 0 returns before any transaction is opened.
                if (moveVec.GetLength() < 1e-9)
                    return (object)new { success = false, error = "Move vector is zero — nothing to do." };

                BulkOutcome outcome = new BulkOutcome();
                List<ElementId> toMove = new List<ElementId>();
                foreach (long rawId in idList!)
                {
                    ElementId id = IdUtil.FromLong(rawId);
                    // Ids that convert to null or to the invalid id are treated like ids with no
                    // element: both record a failure and are skipped.
                    Element? el = id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id);
                    if (el == null) { outcome.Failed(rawId, "Element not found"); continue; }
                    // Pinned elements are filtered out here and reported, rather than left for the
                    // move to reject.
                    if (el.Pinned) { outcome.Failed(rawId, "Element is pinned"); continue; }
                    toMove.Add(id!);
                }

                if (toMove.Count == 0)
                    return (object)new { success = false, error = "No movable elements supplied.", failureGroups = outcome.FailureGroups() };

                try
                {
                    using (Transaction tx = new Transaction(doc, "Move elements"))
                    {
                        tx.Start();
                        // All screened ids move together in one transaction, so this path either
                        // moves the whole list or throws into the fallback.
                        ElementTransformUtils.MoveElements(doc, toMove, moveVec);
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Bulk failed — fall back to per-element so we know which ones refused.
                    foreach (ElementId id in toMove)
                    {
                        try
                        {
                            // Each element gets its own transaction, so one refusal does not undo
                            // moves that already committed.
                            using (Transaction tx = new Transaction(doc, "Move element"))
                            {
                                tx.Start();
                                ElementTransformUtils.MoveElement(doc, id, moveVec);
                                tx.Commit();
                                // Success is recorded only after Commit returns, so a failing
                                // commit lands in the catch below as a failure for that id.
                                outcome.Succeeded(IdUtil.ToLong(id));
                            }
                        }
                        catch (Exception inner)
                        {
                            outcome.Failed(IdUtil.ToLong(id), inner.Message);
                        }
                    }
                    return (object)new {
                        // success is true when at least one element moved in the fallback, and
                        // fallback = true with the initial bulk error tells the caller which path
                        // ran.
                        success = outcome.SuccessCount > 0, fallback = true,
                        note = $"Bulk move failed, fell back to per-element. Initial error: {ex.Message}",
                        movedIds = outcome.IdsOrNull(),
                        subsetId = outcome.SubsetIdOrNull("move_success"),
                        failureGroups = outcome.FailureGroups()
                    };
                }

                // Reaching here means the bulk move committed, so every screened id counts as
                // moved.
                foreach (ElementId id in toMove) outcome.Succeeded(IdUtil.ToLong(id));

                return (object)new {
                    // requestedCount counts every supplied id, while failedCount also includes ids
                    // dropped during screening; for example, 10 requested with 2 pinned gives
                    // movedCount 8 and failedCount 2.
                    success = outcome.SuccessCount > 0,
                    movedBy = new { dx, dy, dz },
                    requestedCount = idList.Count,
                    movedCount = outcome.SuccessCount,
                    failedCount = outcome.FailureCount,
                    movedIds = outcome.IdsOrNull(),
                    subsetId = outcome.SubsetIdOrNull("move_success"),
                    failureGroups = outcome.FailureGroups()
                };
            }, "move_element");
        }
    }
}
