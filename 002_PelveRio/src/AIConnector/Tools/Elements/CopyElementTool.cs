// Bulk copy with a delta vector. Pass an explicit `elementIds` array OR a
// `subsetId` from a previous listing tool — never make the LLM type 50+ ints
// into a tool call.

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements;

/// <summary>
/// Copies elements by a fixed offset. It first validates the ids outside Revit, then copies every
/// resolvable element with one ElementTransformUtils call inside one transaction.
/// </summary>
internal static class CopyElementTool
{
    /// <summary>
    /// The cap is tested on the resolved id count, so a large subset is refused before any Revit
    /// work starts.
    /// </summary>
    private const int MaxBatchSize = 500;

    [PilotTool("copy_element",
        "Duplicates elements at an (dx, dy, dz) offset from the originals, in feet. " +
        "Pass either `elementIds` OR `subsetId` (from a prior listing tool). " +
        "Use for 'array these columns 5 ft apart'. Returns the ids of the newly-created copies. " +
        "Handles up to 500 per call.",
        ReadOnly = false, Category = "Elements", Summary = "Copies elements by an offset vector.")]
    public static async Task<object?> Execute(
        [PilotParam("Offset along X axis, in feet.", Required = true)] double dx,
        [PilotParam("Offset along Y axis, in feet.", Required = true)] double dy,
        [PilotParam("Offset along Z axis (vertical), in feet. Default: 0.", Required = false)] double dz = 0,
        [PilotParam("Element ids to copy. Use this OR subsetId.", Required = false)] long[]? elementIds = null,
        [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a prior listing tool. Use this OR elementIds.", Required = false)] string? subsetId = null)
    {
        // Resolve the target list first, off the API thread.
        List<long>? idList = null;
        // A non-empty elementIds takes precedence over subsetId. An empty array falls through to
        // the subset lookup.
        if (elementIds is not null && elementIds.Length > 0)
        {
            idList = [.. elementIds];
        }
        else if (!string.IsNullOrWhiteSpace(subsetId))
        {
            // A null result means the subset is unknown or expired. An empty resolved list is
            // rejected by the count check below instead.
            idList = SubsetStore.Resolve(subsetId);
            if (idList is null)
                return new { ok = false, message = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
        }

        if (idList is null || idList.Count == 0)
            return new { ok = false, message = "Provide either elementIds or subsetId." };
        if (idList.Count > MaxBatchSize)
            return new
            {
                ok = false,
                received = idList.Count,
                maxBatchSize = MaxBatchSize,
                message = $"Batch size {idList.Count} exceeds the {MaxBatchSize}-element cap. Split the subset into smaller calls.",
            };

        // The document is read and modified only inside this callback, which is labelled with the
        // tool name.
        return await RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return (object?)new { ok = false, message = "No active Revit document." };

            var translation = new XYZ(dx, dy, dz);
            // Offsets shorter than 1e-9 ft count as zero. For example, (0, 0, 0) is refused, while
            // (0.5, 0, 0) has length 0.5 and proceeds.
            if (translation.GetLength() < 1e-9)
                return (object?)new { ok = false, message = "Copy offset is zero — would overlay originals." };

            // Probe which ids resolve so we can report failures up-front.
            var resolved = new List<ElementId>();
            var failed = new List<long>();
            // Ids are split into those that resolve and those that do not. Unresolved ids do not
            // stop the copy; they are returned as skippedInvalid.
            foreach (var id in idList)
            {
                var eid = IdUtil.FromLong(id);
                if (eid is null || eid == ElementId.InvalidElementId || doc.GetElement(eid) is null)
                    failed.Add(id);
                else
                    resolved.Add(eid);
            }

            // When nothing resolves, no transaction is opened and the whole input list is returned
            // as unresolved.
            if (resolved.Count == 0)
                return (object?)new { ok = false, message = "None of the supplied ids resolved to elements.", unresolvedIds = failed };

            ICollection<ElementId>? newIds;
            try
            {
                // All resolved elements are copied in one call within one transaction. An
                // exception aborts the transaction uncommitted, so no copies are kept.
                using var t = new Transaction(doc, "Copy elements");
                t.Start();
                newIds = ElementTransformUtils.CopyElements(doc, resolved, translation);
                t.Commit();
            }
            catch (System.Exception ex)
            {
                return (object?)new { ok = false, message = "Copy failed: " + ex.Message };
            }

            // A null result from CopyElements becomes an empty list, so copiedCount and copiedIds
            // are always present in the response.
            var copiedIds = newIds?.Select(IdUtil.ToLong).ToList() ?? new List<long>();
            return (object?)new
            {
                // ok stays true even when some ids were skipped; callers should check
                // skippedInvalid.
                ok = true,
                offset = new { dx, dy, dz },
                requested = idList.Count,
                skippedInvalid = failed,
                copiedCount = copiedIds.Count,
                copiedIds,
            };
        }, "copy_element");
    }
}
