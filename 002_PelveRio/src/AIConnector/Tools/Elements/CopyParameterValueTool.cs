/*
 * Copies one parameter value from a source element onto many target elements inside a single Revit
 * transaction, and reports the result for each target. Execute checks the inputs, finds the source
 * parameter with a tolerant name lookup, and captures its value once: as a display string from
 * SafeRead, and as the raw typed value for its storage type. A bulk-change gate can stop the call
 * before any write and return a preview of the current target values. Otherwise each target finds
 * its parameter through one shared resolver, and TryAssign writes the value. It copies the raw
 * value when the storage types agree and coerces the display string when they differ.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    internal static class CopyParameterValueTool
    {
        [PilotTool("copy_parameter_value",
            "Reads a parameter from one source element and writes it to a target parameter on a list of elements (single transaction). Use for 'apply this wall's Mark to the selected walls', 'copy the Comments from this room to those rooms'. By default target parameter name = source parameter name; pass targetParameterName to override. Returns per-element results.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Copies one parameter value from a source element to many target elements.")]
        public static async Task<object> Execute(
            [PilotParam("Id of the source element to read from.", Required = true)] long sourceId,
            [PilotParam("Parameter name on the source element.", Required = true)] string sourceParameterName,
            [PilotParam("Ids of target elements to write to.", Required = true)] long[] targetIds,
            [PilotParam("Parameter name on targets. Default: same as sourceParameterName.", Required = false)] string targetParameterName = null,
            [PilotParam("Required to write to 25 or more targets. Without it the tool returns a preview of the values that would be overwritten and changes nothing.", Required = false)] bool confirm = false)
        {
            // All Revit access happens inside this delegate, which RevitApiBridge runs; the object
            // it returns becomes the tool result, and every early exit returns an error object
            // instead of throwing.
            return await RevitApiBridge.InvokeAsync(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                if (string.IsNullOrWhiteSpace(sourceParameterName))
                    return (object)new { ok = false, error = "Source parameter name is required." };
                if (targetIds == null || targetIds.Length == 0)
                    return (object)new { ok = false, error = "At least one target id is required." };

                // A blank or whitespace override falls back to the source name, so copying Mark
                // onto Mark needs only sourceParameterName.
                var effectiveTarget = string.IsNullOrWhiteSpace(targetParameterName)
                    ? sourceParameterName
                    : targetParameterName;

                var sourceEl = doc.GetElement(IdUtil.FromLong(sourceId));
                if (sourceEl == null)
                    return (object)new { ok = false, error = $"Source element {sourceId} not found." };

                // Tolerant source lookup — a casing/spacing slip falls back to the closest
                // real parameter on this element.
                var sourceResolver = new ParameterNameResolver(sourceParameterName);
                // A null result means even the tolerant lookup found nothing, and the call stops
                // before any transaction is opened.
                var sourceParam = sourceResolver.Lookup(sourceEl, doc);
                if (sourceParam == null)
                    return (object)new { ok = false, error = $"Source has no parameter '{sourceParameterName}'." };

                // Resolve the target name once up front so a casing slip does not turn
                // every target into a failure.
                var targetResolver = new ParameterNameResolver(effectiveTarget);

                var storage = sourceParam.StorageType;
                // The display string is read before any write, so every target gets the same value
                // and the mismatch path in TryAssign has text to coerce; SafeRead gives an empty
                // string rather than null when nothing can be read.
                var sourceValueStr = SafeRead(sourceParam);
                // These raw copies are used only when a target shares the source storage type;
                // String storage has no raw slot because that path uses sourceValueStr, and if a
                // read throws the defaults 0, 0 and null remain.
                double sourceValueD = 0; int sourceValueI = 0; ElementId sourceValueEid = null;
                try
                {
                    switch (storage)
                    {
                        case StorageType.Double: sourceValueD = sourceParam.AsDouble(); break;
                        case StorageType.Integer: sourceValueI = sourceParam.AsInteger(); break;
                        case StorageType.ElementId: sourceValueEid = sourceParam.AsElementId(); break;
                    }
                }
                catch { /* sourceValueStr already captured */ }

                // Collects per-target successes and failures during the loop below; the returned
                // counts, success ids, subset id and grouped failure reasons all come from it.
                var outcome = new BulkOutcome();

                // N3 gate, applied before the transaction opens: overwriting a parameter on
                // 25+ elements is irreversible to eyeball afterwards, so it needs a confirm.
                if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(targetIds.Length, confirm))
                {
                    // The preview holds the present value of the target parameter under the name
                    // as given, one entry per existing target; missing elements are skipped, and a
                    // null entry stands for a missing or unreadable parameter.
                    var previews = new System.Collections.Generic.List<string>(targetIds.Length);
                    foreach (var tid0 in targetIds)
                    {
                        var tel0 = doc.GetElement(IdUtil.FromLong(tid0));
                        if (tel0 == null) continue;
                        string before = null;
                        try
                        {
                            var p0 = tel0.LookupParameter(effectiveTarget);
                            if (p0 != null)
                            {
                                // The formatted value with units is preferred; the raw string is
                                // used when that is null or empty.
                                before = p0.AsValueString();
                                if (string.IsNullOrEmpty(before)) before = p0.AsString();
                            }
                        }
                        catch { }
                        previews.Add(before);
                    }
                    // The gate's refusal object is returned instead of writing anything, so the
                    // caller must re-issue the call with confirm=true to apply it.
                    return DrareRa.Safety.BulkChangeGate.Refuse("copy_parameter_value", targetIds.Length,
                        $"overwrite '{effectiveTarget}' on every target with the value from element {sourceId}",
                        DrareRa.Safety.BulkChangeGate.Summarise(previews));
                }

                try
                {
                    // The transaction name is built from the source parameter name, and that is
                    // the label Revit shows for the undo step.
                    using var tx = new Transaction(doc, $"Copy {sourceParameterName}");
                    tx.Start();

                    // A missing element, an unresolved name or a read-only parameter fails only
                    // that target and the loop moves on, so one bad id never blocks the rest.
                    foreach (var tid in targetIds)
                    {
                        var tel = doc.GetElement(IdUtil.FromLong(tid));
                        if (tel == null) { outcome.Failed(tid, "Element not found"); continue; }

                        var tParam = targetResolver.Lookup(tel, doc);
                        if (tParam == null) { outcome.Failed(tid, $"Parameter '{effectiveTarget}' not found"); continue; }
                        if (tParam.IsReadOnly) { outcome.Failed(tid, "Target parameter is read-only"); continue; }

                        var (ok, err) = TryAssign(tParam, storage, sourceValueStr, sourceValueD, sourceValueI, sourceValueEid);
                        if (ok) outcome.Succeeded(tid);
                        else outcome.Failed(tid, err ?? "Set returned false");
                    }

                    // Commits even when every target failed; ok and message below then tell the
                    // caller that nothing changed.
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    // An exception anywhere in the loop abandons all writes: the using declaration
                    // disposes the uncommitted transaction, which Revit rolls back, so no partial
                    // copy remains.
                    return new { ok = false, error = "Copy transaction failed: " + ex.Message };
                }

                // A partial success still returns ok = true with the failures listed; ok is false
                // only when the outcome says nothing among the targets changed.
                bool changedNothing = outcome.ChangedNothing(targetIds.Length);
                string message = null;
                if (changedNothing)
                    message = $"Nothing was copied — all {outcome.FailureCount} target(s) failed. " +
                              "Nothing in the model changed.";
                // resolvedTargetParameterName appears only when the resolver corrected the
                // caller's spelling; warning appears only when nothing changed and the target name
                // matched on no target at all, which points to a name problem rather than
                // per-element failures.
                return new
                {
                    ok = !changedNothing,
                    sourceId,
                    sourceParameter = sourceParameterName,
                    sourceValue = sourceValueStr,
                    targetParameter = effectiveTarget,
                    resolvedTargetParameterName = targetResolver.CasingCorrected ? targetResolver.ResolvedName : null,
                    touched = targetIds.Length,
                    succeeded = outcome.SuccessCount,
                    failed = outcome.FailureCount,
                    message,
                    warning = changedNothing && !targetResolver.FoundAnywhere
                        ? $"'{effectiveTarget}' was not found on any target. Check the name with " +
                          "get_element_parameters on one of them."
                        : null,
                    successIds = outcome.IdsOrNull(),
                    successFilterId = outcome.SubsetIdOrNull("copy_param_success"),
                    failureReasons = outcome.FailureGroups()
                };
            }, "copy_parameter_value");
        }

        // Returns (ok, errorMessage). Tries same-storage set first, then string coercion fallback.
        private static (bool ok, string error) TryAssign(
            Parameter target, StorageType sourceStorage,
            string sourceString, double sourceDouble, int sourceInt, ElementId sourceEid)
        {
            try
            {
                // With equal storage types the raw value is written unchanged, so a Double copies
                // internal units exactly and an ElementId copies the reference, with no round trip
                // through formatted text.
                if (target.StorageType == sourceStorage)
                {
                    switch (sourceStorage)
                    {
                        case StorageType.String:
                            return (target.Set(sourceString ?? ""), null);
                        case StorageType.Integer:
                            return (target.Set(sourceInt), null);
                        case StorageType.Double:
                            return (target.Set(sourceDouble), null);
                        case StorageType.ElementId:
                            // A source ElementId that could not be read arrives here as null and
                            // is written as InvalidElementId.
                            return (target.Set(sourceEid ?? ElementId.InvalidElementId), null);
                    }
                }

                // Storage type mismatch → coerce to target's storage. Lossy by design,
                // since Revit's parameter typing is strict and we don't know intent.
                switch (target.StorageType)
                {
                    // A String target takes the source display text as it stands, units included.
                    case StorageType.String:
                        return (target.Set(sourceString ?? ""), null);
                    case StorageType.Double:
                        // Try value string first (handles units like "120mm"), then parse number
                        try { if (target.SetValueString(sourceString ?? "")) return (true, null); } catch { }
                        if (double.TryParse(sourceString, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                            return (target.Set(d), null);
                        return (false, $"Cannot interpret '{sourceString}' as length/number");
                    case StorageType.Integer:
                        // int.TryParse here uses the current culture, unlike the invariant-culture
                        // double parse above.
                        if (int.TryParse(sourceString, out var i))
                            return (target.Set(i), null);
                        return (false, $"Cannot interpret '{sourceString}' as integer");
                    case StorageType.ElementId:
                        // The text is read as a numeric id and converted through IdUtil.FromLong;
                        // no check is made that such an element exists before Set.
                        if (long.TryParse(sourceString, out var l))
                            return (target.Set(IdUtil.FromLong(l)), null);
                        return (false, $"Cannot interpret '{sourceString}' as element id");
                    // Also reached when both sides share a storage type outside the four handled
                    // cases, because the first switch then falls through to this one.
                    default:
                        return (false, $"Unsupported storage {target.StorageType}");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from Set or from parsing becomes this target's failure message
                // rather than stopping the loop in Execute.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the formatted value string when Revit gives a non-empty one, then a raw
        /// rendering by storage type, and otherwise an empty string; it never returns null and
        /// swallows read exceptions.
        /// </summary>
        private static string SafeRead(Parameter p)
        {
            try
            {
                var s = p.AsValueString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    // Up to six decimals with trailing zeros dropped: 2.5 gives "2.5" and 1/3
                    // gives "0.333333".
                    case StorageType.Double: return p.AsDouble().ToString("0.######", CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return IdUtil.ToLong(p.AsElementId()).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return "";
        }
    }
}
