/*
 * Saves, recalls, lists and deletes Revit SelectionFilterElement objects by name. Before entering
 * RevitApiBridge, the action is trimmed, lowercased and validated. The ids to save are resolved
 * from elementIds or subsetId, and a name is required for every action except list. Inside the
 * bridge call, all selection sets in the document are collected once, and each action works from
 * that list. Recall selects the set's members that still exist, delete and save each run in their
 * own transaction, and save either overwrites a same-named set or creates a new one. Names are
 * compared case-insensitively.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements;

/// Named selection sets (Revit SelectionFilterElement) — save/recall/list/delete.
static class SelectionSetTool
{
    [PilotTool("selection_set",
        "Manage named selection sets (Revit's saved selections). action='save' stores a selection under `name` (from elementIds, subsetId, or the current UI selection if neither given); action='recall' selects a saved set's elements in the UI; action='list' returns all saved set names + counts; action='delete' removes a set. Use for 'recall the Level 2 columns set', 'list selection sets'. save/delete are transaction-wrapped (undoable); recall/list don't modify the model.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Save / recall / list / delete named selection sets.")]
    public static async Task<object> Execute(
        [PilotParam("Action: 'save', 'recall', 'list', or 'delete'.", Required = true)] string action,
        [PilotParam("Selection set name. Required for save/recall/delete.", Required = false)] string? name = null,
        [PilotParam("Element ids for 'save'. If omitted (and no subsetId), uses the current UI selection.", Required = false)] long[]? elementIds = null,
        [PilotParam("Subset reference for 'save'. Alternative to elementIds.", Required = false)] string? subsetId = null)
    {
        // A null action becomes an empty string and fails validation. An input such as " Save "
        // normalises to "save".
        string act = (action ?? "").Trim().ToLowerInvariant();
        if (act != "save" && act != "recall" && act != "list" && act != "delete")
            return new { success = false, error = "action must be 'save', 'recall', 'list', or 'delete'." };

        List<long>? saveIds = null;
        if (act == "save")
        {
            // elementIds takes priority over subsetId. When neither is given, saveIds stays null
            // and the save branch later falls back to the current UI selection.
            if (elementIds is { Length: > 0 }) saveIds = new List<long>(elementIds);
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                saveIds = SubsetStore.Resolve(subsetId);
                // Only a null result is an error here. An empty resolved list stays non-null and
                // later produces the "Nothing to save" reply.
                if (saveIds is null)
                    return new { success = false, error = $"subset_id '{subsetId}' not found or expired." };
            }
        }
        // The list action ignores name, so it is the only action allowed without one.
        if ((act == "save" || act == "recall" || act == "delete") && string.IsNullOrWhiteSpace(name))
            return new { success = false, error = $"name is required for action '{act}'." };

        return await RevitApiBridge.InvokeAsync(uiapp =>
        {
            UIDocument? uidoc = uiapp.ActiveUIDocument;
            Document? doc = uidoc?.Document;
            if (doc is null)
                return (object)new { success = false, error = "No active Revit document." };

            // The sets are collected before branching so that recall, delete and save's
            // existing-name lookup all search the same list.
            var sets = new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement))
                .Cast<SelectionFilterElement>().ToList();

            if (act == "list")
            {
                return (object)new
                {
                    success = true,
                    count = sets.Count,
                    sets = sets.Select(s => new { name = s.Name, elements = s.GetElementIds()?.Count ?? 0 })
                               .OrderBy(s => s.name).ToList()
                };
            }

            if (act == "recall")
            {
                // If two sets differ only in letter case, the first one in collector order is the
                // one recalled.
                SelectionFilterElement? set = sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (set is null)
                    return new { success = false, error = $"Selection set '{name}' not found.",
                                 available = sets.Select(s => s.Name).OrderBy(n => n).ToList() };
                ICollection<ElementId> all = set.GetElementIds() ?? new List<ElementId>();
                // Stored ids whose elements no longer exist are dropped. For example, a set of 10
                // ids with 3 deleted elements selects 7 and reports missingCount 3. An empty live
                // list is still passed to SetElementIds.
                List<ElementId> live = all.Where(id => doc.GetElement(id) != null).ToList();
                try { uidoc!.Selection.SetElementIds(live); }
                catch (Exception ex) { return new { success = false, error = $"Could not set selection: {ex.Message}" }; }
                return (object)new
                {
                    success = true,
                    name = set.Name,
                    selectedCount = live.Count,
                    missingCount = all.Count - live.Count,
                    message = $"Selected {live.Count} element(s) from set '{set.Name}'."
                };
            }

            if (act == "delete")
            {
                SelectionFilterElement? set = sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (set is null)
                    return new { success = false, error = $"Selection set '{name}' not found." };
                // The delete runs in its own named transaction, so it appears as a single undo
                // step. If an exception occurs, it is caught and returned as an error.
                try { using var tx = new Transaction(doc, "Delete selection set"); tx.Start(); doc.Delete(set.Id); tx.Commit(); }
                catch (Exception ex) { return new { success = false, error = $"Delete failed: {ex.Message}" }; }
                return (object)new { success = true, deleted = name, message = $"Deleted selection set '{name}'. Undo with Ctrl+Z." };
            }

            // save
            ICollection<ElementId> ids;
            // Supplied ids that are invalid or that no longer resolve to an element are dropped
            // without being counted, so the saved set may be smaller than the input.
            if (saveIds != null)
                ids = saveIds.Select(IdUtil.FromLong).Where(id => id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null).ToList();
            else
                ids = uidoc!.Selection.GetElementIds();
            // This rejects an empty result from any source: filtered ids, an empty subset, or an
            // empty UI selection.
            if (ids is null || ids.Count == 0)
                return new { success = false, error = "Nothing to save — supply elementIds/subsetId or select elements in Revit first." };

            try
            {
                using var tx = new Transaction(doc, "Save selection set");
                tx.Start();
                // A case-insensitive match is overwritten in place and keeps its stored name. For
                // example, saving "level 2" when "Level 2" exists replaces the members of "Level
                // 2".
                SelectionFilterElement? existing = sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.SetElementIds(ids);
                else
                {
                    // name is non-null here because of the earlier name check for save.
                    SelectionFilterElement created = SelectionFilterElement.Create(doc, name!);
                    created.SetElementIds(ids);
                }
                tx.Commit();
            }
            catch (Exception ex) { return new { success = false, error = $"Save failed: {ex.Message}" }; }

            // The reported element count is the count after filtering, not the number of ids the
            // caller supplied.
            return (object)new { success = true, name, elements = ids.Count, message = $"Saved {ids.Count} element(s) as selection set '{name}'. Undo with Ctrl+Z." };
        }, "selection_set");
    }
}
