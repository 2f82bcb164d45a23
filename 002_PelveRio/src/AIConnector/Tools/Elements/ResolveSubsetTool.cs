/*
 * Looks up a stored subset reference and returns its label, its id count and at most the first 200
 * ids, without touching the Revit document. The lookup and paging run synchronously, and the
 * result is wrapped in an already-completed task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Elements
{
    internal static class ResolveSubsetTool
    {
        [PilotTool(
            "resolve_subset",
            "Returns the full element id list behind a subset_id (the short reference like 'set_a4f2b1c8' returned by tools like " +
            "get_elements_by_category when their result exceeds 10 ids). " +
            "Most tools accept subset_id directly — call this ONLY when you need to inspect the ids before deciding. " +
            "For element detail (name/type/level) call get_element_parameters per id or use execute_revit_code.",
            ReadOnly = true,
            Category = "Elements",
            Summary = "Look up the full id list for a subset reference.")]
        public static Task<object> Execute(
            [PilotParam("The subset id to resolve (e.g. 'set_a4f2b1c8').", Required = true)] string subsetId)
        {
            if (string.IsNullOrWhiteSpace(subsetId))
                return Task.FromResult<object>(new { success = false, error = "subset_id is required." });

            // A null entry is reported as not found, and the caller is pointed back to the tool
            // that produced the reference.
            SubsetEntry? e = SubsetStore.GetInfo(subsetId);
            if (e == null)
                return Task.FromResult<object>(new { success = false, error = $"subset_id '{subsetId}' not found — it may have expired (30-minute TTL) or been cleared by '+ New chat'. Re-query the source tool (get_elements_by_category, get_selected_elements, etc.) to get a fresh id." });

            List<long> ids = e.Ids;
            const int Page = 200;
            // Lists of 200 or fewer ids are returned whole, while longer ones are cut; for
            // example, 350 ids gives the first 200, count 350, truncated true and a hint to pass
            // the subset_id back.
            bool truncated = ids.Count > Page;
            List<long> page = truncated ? ids.GetRange(0, Page) : ids;
            return Task.FromResult<object>(new {
                success = true,
                subsetId,
                label = e.Label,
                count = ids.Count,
                idsPreview = page,
                truncated,
                hint = truncated ? $"Showing first {Page} of {ids.Count} ids. For mutating ops pass the subset_id back instead of the id list." : null
            });
        }
    }
}
