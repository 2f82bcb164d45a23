// Bulk-set one parameter across many elements in a single transaction.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements;

/// <summary>
/// Holds one tool entry point, Execute, and its value converter, TryAssign. Execute does its
/// argument checks before any Revit call. It then either returns a read-only preview or writes
/// every element inside one transaction. The 25-element threshold is not stored in this class; the
/// decision is made by DrareRa.Safety.BulkChangeGate.NeedsConfirmation.
/// </summary>
internal static class BulkSetParameterTool
{
    /// <summary>
    /// The cap is checked after a subset is resolved, so it applies to the real id count, whichever
    /// source the ids came from.
    /// </summary>
    private const int MaxBatchSize = 1000;

    [PilotTool("bulk_set_parameter",
        "Sets the SAME parameter to the SAME value on many elements in a single transaction. " +
        "Pass either explicit `elementIds` OR a `subsetId` from a prior get_elements_by_category / get_selected_elements / select_elements_by_category call. " +
        "Use for 'mark all rooms with Phase = Existing'. " +
        "Param match is case-insensitive; instance params tried first, then type params. " +
        "Length values accept units ('250mm', '1 m'). " +
        "Returns per-element success/failure. Handles up to 1000 elements in one call. " +
        "At 25 elements or more the tool first returns a preview of what would be overwritten and changes nothing; re-issue with confirm=true to apply.",
        ReadOnly = false, Category = "Elements", Summary = "Sets one parameter to one value on many elements (one transaction).")]
    public static async Task<object?> Execute(
        [PilotParam("Parameter name (case-insensitive). Instance params tried first, then type params.", Required = true)] string parameterName,
        [PilotParam("Value to write. For lengths include units ('250mm'). For yes/no use 'true'/'false'. For ElementId, pass the target id as a string.", Required = true)] string value,
        [PilotParam("Element ids to update. Use this OR subsetId.", Required = false)] long[]? elementIds = null,
        [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a previous listing tool. Use this OR elementIds.", Required = false)] string? subsetId = null,
        [PilotParam("Required to apply a change affecting 25 or more elements. Without it the tool returns a preview of the values that would be overwritten and changes nothing.", Required = false)] bool confirm = false)
    {
        // A whitespace-only name is rejected here, before any work is queued for Revit.
        if (string.IsNullOrWhiteSpace(parameterName))
            return new { ok = false, message = "Parameter name is required." };

        // Resolve the target id list. Accept explicit ids OR a subsetId — never
        // make the LLM paste 50+ ints into the call payload.
        List<long>? idList = null;
        // When both sources are supplied, a non-empty elementIds wins and subsetId is ignored. An
        // empty array falls through to the subset branch.
        if (elementIds is not null && elementIds.Length > 0)
        {
            idList = new List<long>(elementIds);
        }
        else if (!string.IsNullOrWhiteSpace(subsetId))
        {
            // A null result means the subset is unknown or expired and gets its own message. An
            // empty list passes here and is rejected by the count check below.
            idList = SubsetStore.Resolve(subsetId);
            if (idList is null)
                return new { ok = false, message = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
        }

        // This catches three cases: neither argument given, an empty elementIds with no subset,
        // and a subset that resolved to zero ids.
        if (idList is null || idList.Count == 0)
            return new { ok = false, message = "Provide either elementIds or subsetId." };
        // Example: a subset of 1200 ids returns received=1200 and maxBatchSize=1000 without
        // reading the model.
        if (idList.Count > MaxBatchSize)
            return new
            {
                ok = false,
                received = idList.Count,
                maxBatchSize = MaxBatchSize,
                message = $"Batch size {idList.Count} exceeds the {MaxBatchSize}-element cap. Split the subset into smaller calls.",
            };

        // All document access from here on happens inside the callback passed to
        // RevitApiBridge.InvokeAsync, which is labelled with the tool name.
        return await RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            // The cast to object? gives every branch of the lambda one common return type,
            // although each branch builds a different anonymous object.
            if (doc is null) return (object?)new { ok = false, message = "No active Revit document." };

            // The outcome is filled during the write loop and read only after the transaction
            // commits, to build the response.
            var outcome = new BulkOutcome();
            // The caller's name is resolved per element — one wrong casing must
            // not abort the batch.
            var resolver = new ParameterNameResolver(parameterName);

            // Effect gate: refuse to enact a bulk change that would touch 25 or more
            // elements without an explicit confirmation. The preview lists what
            // would be overwritten.
            if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(idList.Count, confirm))
            {
                // The preview pass opens no transaction and only reads values.
                var beforeValues = new List<string?>(idList.Count);
                foreach (var bid in idList)
                {
                    // In the preview, invalid ids, missing elements and elements lacking the
                    // parameter are skipped silently. So beforeValues can be shorter than
                    // idList.Count, which is still the count passed to Refuse.
                    var bElemId = IdUtil.FromLong(bid);
                    var bElem = (bElemId is null || bElemId == ElementId.InvalidElementId) ? null : doc.GetElement(bElemId);
                    if (bElem is null) continue;
                    var bParam = resolver.Lookup(bElem, doc);
                    if (bParam is null) continue;
                    string? bVal = null;
                    // The display form with units is tried first. If it throws or comes back
                    // empty, the raw string form is used. If both fail, the entry is added as
                    // null.
                    try { bVal = bParam.AsValueString(); } catch { }
                    if (string.IsNullOrEmpty(bVal)) { try { bVal = bParam.AsString(); } catch { } }
                    beforeValues.Add(bVal);
                }

                // The call returns here without writing anything. The caller has to issue the same
                // call again with confirm=true to apply it.
                return DrareRa.Safety.BulkChangeGate.Refuse(
                    "bulk_set_parameter",
                    idList.Count,
                    "set " + parameterName + " to '" + value + "'",
                    DrareRa.Safety.BulkChangeGate.Summarise(beforeValues, 5));
            }

            // An exception anywhere in the loop leaves the transaction disposed without Commit.
            // Revit then rolls back every write already made in this call, so no partial batch
            // survives.
            try
            {
                // One transaction for the whole batch means the change appears as a single undo
                // step.
                using var t = new Transaction(doc, "Bulk set " + parameterName);
                t.Start();
                // Per-element problems are recorded and the loop moves on. They never abort or
                // roll back writes already made to other elements.
                foreach (var id in idList)
                {
                    var eid = IdUtil.FromLong(id);
                    var el = (eid is null || eid == ElementId.InvalidElementId) ? null : doc.GetElement(eid);
                    if (el is null) { outcome.Failed(id, "Element not found"); continue; }

                    var param = resolver.Lookup(el, doc);
                    if (param is null) { outcome.Failed(id, "Parameter '" + parameterName + "' not found"); continue; }
                    // Read-only is checked before TryAssign so that it is reported with its own
                    // message rather than as a failed Set.
                    if (param.IsReadOnly) { outcome.Failed(id, "Parameter is read-only"); continue; }
                    var (ok, failure) = TryAssign(param, value);
                    // Successes are recorded from the element's own id, while failures keep the id
                    // exactly as the caller supplied it.
                    if (ok) outcome.Succeeded(IdUtil.ToLong(el.Id));
                    else outcome.Failed(id, failure ?? "Set returned false");
                }
                // The commit runs even when every element failed; in that case the committed
                // transaction contains no changes.
                t.Commit();
            }
            catch (Exception ex)
            {
                return (object?)new { ok = false, message = "Bulk update transaction failed: " + ex.Message };
            }

            // changedNothing means NO element was actually written — most often
            // because no element had the parameter.
            var changedNothing = outcome.ChangedNothing(idList.Count);
            // resolvedParameterName is filled only when the resolver had to correct the casing.
            // nextStepHint appears only when nothing changed and no element had the parameter at
            // all.
            return (object?)new
            {
                // ok is false only when no element was written. A partial batch still reports
                // ok=true, with the failures listed in failureGroups.
                ok = !changedNothing,
                parameterName,
                resolvedParameterName = resolver.CasingCorrected ? resolver.ResolvedName : null,
                attempted = idList.Count,
                succeeded = outcome.SuccessCount,
                failed = outcome.FailureCount,
                message = changedNothing
                    ? $"No element was updated — all {outcome.FailureCount} attempt(s) failed. " +
                      "Nothing in the model changed."
                    : null,
                nextStepHint = changedNothing && !resolver.FoundAnywhere
                    ? $"'{parameterName}' was not found on any of these elements. Check the name " +
                      "with get_element_parameters on one of them, or find_elements_by_parameter " +
                      "which suggests close matches."
                    : null,
                succeededIds = outcome.IdsOrNull(),
                    // Durable reference over the exact elements that were updated — run
                    // a list or another bulk call on these instead of re-listing them.
                    succeededSubsetId = outcome.SubsetIdOrNull("bulk_set_success"),
                failureGroups = outcome.FailureGroups(),
            };
        }, "bulk_set_parameter");
    }

    /// <summary>
    /// Converts the text to the parameter's storage type and calls the matching Set overload. A
    /// null failure means the Set result is the answer; Execute reports a false result with a null
    /// failure as "Set returned false".
    /// </summary>
    private static (bool ok, string? failure) TryAssign(Parameter param, string value)
    {
        // A null value becomes an empty string, so the Trim and Set calls below never receive
        // null.
        value ??= "";
        switch (param.StorageType)
        {
            case StorageType.String:
                // String parameters get the value verbatim, without trimming.
                return (param.Set(value), null);

            case StorageType.Integer:
            {
                // Yes/no words are matched after trimming and lowercasing, so " Yes " becomes 1
                // and "OFF" becomes 0. Any other text must parse as an integer: "3" gives 3, and
                // "abc" gives a failure message.
                var trimmed = value.Trim().ToLowerInvariant();
                int asInt;
                if (trimmed == "true" || trimmed == "yes" || trimmed == "1" || trimmed == "on") asInt = 1;
                else if (trimmed == "false" || trimmed == "no" || trimmed == "0" || trimmed == "off") asInt = 0;
                else if (!int.TryParse(value, out asInt)) return (false, "Cannot parse '" + value + "' as integer");
                return (param.Set(asInt), null);
            }

            case StorageType.Double:
            {
                try
                {
                    // SetValueString parses the text the way Revit displays the parameter, with
                    // units, which is how "250mm" is accepted. A false result or an exception
                    // falls through to the plain-number attempt.
                    if (param.SetValueString(value)) return (true, null);
                }
                catch { }
                // The fallback writes the number unconverted in Revit's internal units, which are
                // feet for lengths, using invariant culture. For example, "2.5" sets 2.5 ft.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return (param.Set(d), null);
                return (false, "Cannot interpret '" + value + "' as length/number");
            }

            case StorageType.ElementId:
                // The id is parsed as a long and converted by IdUtil.FromLong before Set. Text
                // that does not parse is refused without touching the parameter.
                if (!long.TryParse(value, out var lid)) return (false, "Cannot parse '" + value + "' as element id");
                return (param.Set(IdUtil.FromLong(lid)), null);

            default:
                // Any storage type not handled above is refused, and its name is included in the
                // message.
                return (false, "Unsupported storage type " + param.StorageType);
        }
    }
}
