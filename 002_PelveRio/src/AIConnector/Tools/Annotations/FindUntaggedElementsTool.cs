using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// <c>find_untagged_elements</c> — returns the element ids of a given category in the active view
/// that DON'T have a tag attached. A QA tool for "have I tagged everything I should've" before
/// issuing drawings. Companion to <see cref="TagAllInViewTool"/>.
/// </summary>
/// <remarks>
/// <b>Method.</b> Walk every <see cref="IndependentTag"/> in the view and collect every tagged local
/// element id into a hash set. Then collect all non-type elements of each category resolved from
/// <c>category</c> that are visible in the view: anything whose id isn't in that set is "untagged".
///
/// <para><b>Limitation.</b> Only checks local (same-doc) tags. Tags on linked-model elements
/// are not surfaced.</para>
///
/// <para><b>Output size.</b> When more than 10 elements are untagged, the response carries a
/// subset (via <see cref="SubsetStore"/>) covering all untagged ids, alongside a compact slice of
/// <c>untagged[]</c> (up to 25) so the model can show a representative slice without flooding
/// the context.</para>
///
/// <para><b>Token.</b> Headless-callable — pure Revit-API + read-only LINQ over the FilteredElementCollector.</para>
/// </remarks>
internal static class FindUntaggedElementsTool
{
    /// <summary>Max number of untagged ids returned inline.</summary>
    private const int InlinePreview = 25;

    [PilotTool("find_untagged_elements",
        "Finds elements of a category in the active view that have NO tag — a QA check before "
            + "issuing drawings. Pass a category ('Doors', 'Walls', 'Structural Framing'). Scans "
            + "the active view's tags and returns the untagged element ids + count. Use for 'which "
            + "columns aren't tagged', 'find untagged elements in this view'. Large results return "
            + "a subset_id you can pass to tag_all_in_view or select_elements_by_category. Read-only.",
        ReadOnly = true, Category = "Annotations",
        Summary = "Lists elements of a category in the active view that have no tag.")]
    public static async Task<object?> Execute(
        [PilotParam("Category to check (e.g. 'Doors', 'Walls', 'Structural Columns', 'Structural Framing').", Required = true)]
        string category)
    {
        // This check runs before the bridge call, so an empty category never queues any work on
        // the Revit side.
        if (string.IsNullOrWhiteSpace(category)) return new { ok = false, error = "category is required." };

        return await RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null) return new { ok = false, error = "No active Revit document." };

            View? view = doc.ActiveView;
            // A missing active view reports ok = true with activeView = false instead of an error,
            // unlike the missing-document case above.
            if (view is null) return new { ok = true, activeView = false, error = "No active view." };

            // One name can resolve to several built-in categories; each one is scanned, and all
            // their results go into a single list.
            List<BuiltInCategory> targets = CategoryResolver.ResolveAliases(category);
            if (targets is null || targets.Count == 0) return new { ok = false, error = $"Unknown category '{category}'." };

            // Index existing tags by the local elements they tag.
            HashSet<long> taggedIds = new();
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                ICollection<ElementId>? tagged;
                // A tag that throws while being read is skipped, so the elements it tags can show
                // up as untagged.
                try { tagged = tag.GetTaggedLocalElementIds(); }
                catch { continue; }

                if (tagged is null) continue;
                // Only local ids are indexed, so elements tagged through linked models never count
                // as tagged here.
                foreach (ElementId eid in tagged)
                    if (eid != null && eid != ElementId.InvalidElementId)
                        taggedIds.Add(IdUtil.ToLong(eid));
            }

            // Collect the non-type elements of each requested category visible in the view.
            List<long> untagged = new();
            int inspected = 0;
            // An element found under more than one resolved category would be counted and listed
            // once for each.
            foreach (BuiltInCategory bic in targets)
            {
                // Scoping to the view id limits the check to elements visible in that view, and
                // WhereElementIsNotElementType drops the type definitions.
                foreach (Element el in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(bic).WhereElementIsNotElementType())
                {
                    inspected++;
                    long id = IdUtil.ToLong(el.Id);
                    if (!taggedIds.Contains(id)) untagged.Add(id);
                }
            }

            object? subset = null;
            // Up to 10 untagged ids, the inline list is complete. From 11 on, the full list is
            // also stored as a subset, while the inline list is still cut at 25.
            if (untagged.Count > 10)
                subset = new
                {
                    subsetId = SubsetStore.Store(untagged, $"untagged {category} in {view.Name}"),
                    count = untagged.Count,
                    hint = "Pass subset_id to tag_all_in_view (to tag them) or select_elements_by_category.",
                };

            return new
            {
                ok = true,
                category,
                targetCategories = targets.Select(b => b.ToString()).ToList(),
                viewName = view.Name,
                totalInspected = inspected,
                alreadyTagged = inspected - untagged.Count,
                untaggedCount = untagged.Count,
                untagged = untagged.Take(InlinePreview).ToList(),
                subset,
                message = untagged.Count == 0
                    ? $"All {inspected} '{category}' element(s) in '{view.Name}' are tagged."
                    : $"{untagged.Count} of {inspected} '{category}' element(s) in '{view.Name}' are untagged.",
            };
        }, "find_untagged_elements");
    }
}
