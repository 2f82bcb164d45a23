/*
 * Copies writable, valued instance parameters from one source element onto a list of targets given
 * as explicit ids or a stored subset. Target validation and the optional name filter run before
 * entering RevitApiBridge.InvokeAsync. Inside it, the source is resolved and BulkChangeGate may
 * refuse large unconfirmed batches with a per-category breakdown. Otherwise the source parameters
 * are collected once and written to each target by name inside one Transaction. A storage-type
 * match is required for each copy, and results are reported per target and as a total value count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Copies INSTANCE parameter values from one source element to a set
    /// of targets — pyRevit's "Match" button as a tool. Matching
    /// semantics: only parameters that exist on BOTH source and
    /// target (by name + storage type) are copied; read-only targets are
    /// skipped.
    ///
    /// One transaction, Ctrl+Z undoes.
    /// </summary>
    internal static class MatchElementPropertiesTool
    {
        /// <summary>
        /// Hard limit checked before any Revit access; larger lists are rejected outright, not
        /// truncated.
        /// </summary>
        private const int MaxTargets = 1000;

        /// <summary>
        /// Snapshot of one copyable source parameter; the live Parameter is kept so CopyValue can
        /// read its raw value later in the transaction.
        /// </summary>
        private sealed class SrcParam
        {
            public string Name;
            public StorageType Storage;
            public Parameter Param;
        }

        [PilotTool(
            "match_element_properties",
            "Copies INSTANCE parameter values from one source element to target elements (like Revit's Match / pyRevit Match). Pass sourceId plus either targetIds OR a subsetId. By default copies all writable shared parameters they have in common; pass parameterNames to restrict to specific ones. Type parameters are NOT changed (that would affect every instance of the type). Use for 'match these doors to that one', 'apply the same Comments/Mark/Fire Rating'. Transaction-wrapped, Ctrl+Z undoable. Capped atMaxTargets targets.",
            ReadOnly = false, Category = "Elements",
            Summary = "Copies instance parameter values from a source element to many targets.")]
        public static async Task<object> Execute(
            [PilotParam("Source element id to copy values FROM.", Required = true)]
            long sourceId,

            [PilotParam("Target element ids to copy values TO. Use this OR subsetId.", Required = false)]
            long[] targetIds = null,

            [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') of targets. Use this OR targetIds.", Required = false)]
            string subsetId = null,

            [PilotParam("Optional: only copy these parameter names. Omit to copy all shared writable instance params.", Required = false)]
            string[] parameterNames = null,

            [PilotParam("Required to write to 25 or more targets. Without it the tool returns a breakdown of the targets and changes nothing.", Required = false)]
            bool confirm = false)
        {
            // targetIds take precedence: if both are given, subsetId is ignored.
            List<long> idList = null;
            if (targetIds != null && targetIds.Length > 0)
                idList = new List<long>(targetIds);
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                // A null result means the subset is unknown or expired, reported separately from
                // an empty target list.
                idList = SubsetStore.Resolve(subsetId);
                if (idList == null) return new { ok = false, error = $"subset_id '{subsetId}' not found or expired." };
            }
            if (idList == null || idList.Count == 0)
                return new { ok = false, error = "Provide either targetIds or subsetId." };
            // Example: 1200 ids are refused with the count and cap, and nothing is written.
            if (idList.Count > MaxTargets)
                return new { ok = false, targetCount = idList.Count, cap = MaxTargets,
                    error = $"Target count {idList.Count} exceeds the {MaxTargets} cap. Split into batches." };

            // Names are trimmed and compared case-insensitively. Blank entries are dropped, so a
            // list of only blanks yields an empty set, which lets no parameter through and ends in
            // the "None of the named parameters" error.
            var onlyThese = (parameterNames != null && parameterNames.Length > 0)
                ? new HashSet<string>(parameterNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                                      StringComparer.OrdinalIgnoreCase)
                : null;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { ok = false, error = "No active Revit document." };

                // The source must exist; it is resolved before the gate so a bad sourceId fails
                // without the category scan.
                var source = doc.GetElement(IdUtil.FromLong(sourceId));
                if (source == null) return new { ok = false, error = $"Source element {sourceId} not found." };

                // Gate check BEFORE Collect: the gate only READS, so it is
                // safe to run ahead of the transaction. It measures what is
                // about to be changed.
                if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(idList.Count, confirm))
                {
                    // One GetElement per id.
                    var changedCats = new List<string>(idList.Count);
                    // Each target's category name goes into the refusal summary; unresolved ids
                    // and elements without a category count as "(no category)".
                    foreach (long tid in idList)
                    {
                        string cat = null;
                        try { cat = doc.GetElement(IdUtil.FromLong(tid))?.Category?.Name; } catch { }
                        changedCats.Add(string.IsNullOrEmpty(cat) ? "(no category)" : cat);
                    }
                    return DrareRa.Safety.BulkChangeGate.Refuse("match_element_properties",
                        idList.Count,
                        onlyThese != null
                            ? "copy " + onlyThese.Count + " named parameter(s) from element " + sourceId + " onto every target"
                            : "copy ALL writable shared parameters from element " + sourceId + " onto every target",
                        DrareRa.Safety.BulkChangeGate.Summarise(changedCats));
                }

                // Collect with the names. StorageType is needed for the
                // type-match check at write time (don't try string → int).
                var srcParams = new List<SrcParam>();
                // Only parameters that are writable, named, allowed by the filter and holding a
                // value are kept, so empty source values never overwrite targets.
                foreach (Parameter p in source.Parameters)
                {
                    if (p == null || p.IsReadOnly) continue;
                    string name = TrySafe(() => p.Definition?.Name);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (onlyThese != null && !onlyThese.Contains(name)) continue;
                    if (!p.HasValue) continue;
                    srcParams.Add(new SrcParam { Name = name, Storage = p.StorageType, Param = p });
                }
                // Nothing to copy ends the call here, before a transaction is opened.
                if (srcParams.Count == 0)
                    return new { ok = false, error = onlyThese != null
                        ? "None of the named parameters are writable/non-empty on the source."
                        : "Source has no writable instance parameters with values to copy." };

                var applied = new List<object>();
                var skipped = new List<object>();
                int totalValuesCopied = 0;
                try
                {
                    // All targets share one transaction, so the whole match is a single undo step.
                    using (var trx = new Transaction(doc, "Match element properties"))
                    {
                        trx.Start();
                        foreach (long tid in idList)
                        {
                            var target = doc.GetElement(IdUtil.FromLong(tid));
                            // Missing targets are recorded and returned as unknownIds, not as
                            // failures.
                            if (target == null) { skipped.Add(new { id = tid, reason = "not found" }); continue; }
                            // The source itself is skipped silently and gets no entry in the
                            // per-target detail.
                            if (target.Id == source.Id) continue; // skip self-match

                            int copiedThisTarget = 0;
                            var unmatched = new List<string>();
                            foreach (var sp in srcParams)
                            {
                                // Matching is by parameter name only; a target lacking the name is
                                // ignored without a note.
                                var dst = target.LookupParameter(sp.Name);
                                if (dst == null) continue;
                                if (dst.IsReadOnly) continue;
                                // Differing storage types are listed, not converted, e.g. a String
                                // source never writes into an Integer target.
                                if (dst.StorageType != sp.Storage)
                                {
                                    unmatched.Add(sp.Name + " (type mismatch)");
                                    continue;
                                }
                                try
                                {
                                    // A Set that returns false counts nothing and adds no note;
                                    // only exceptions are recorded as unmatched.
                                    if (CopyValue(sp.Param, dst)) copiedThisTarget++;
                                }
                                catch
                                {
                                    unmatched.Add(sp.Name);
                                }
                            }
                            totalValuesCopied += copiedThisTarget;
                            applied.Add(new
                            {
                                id = tid,
                                parametersCopied = copiedThisTarget,
                                skipped = unmatched
                            });
                        }
                        // An exception before this point leaves the using block without Commit, so
                        // the outer catch reports failure and no copied values are kept.
                        trx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = "Match transaction failed: " + ex.Message };
                }

                // ok is true only if at least one value was copied. processedCount counts values,
                // not targets: 3 targets sharing 4 parameters give 12. detail holds the first 50
                // targets, and the summary's target count includes missing and self ids.
                return new
                {
                    ok = totalValuesCopied > 0,
                    sourceId,
                    copiedParameterNames = srcParams.Select(s => s.Name).ToList(),
                    requestedTargetCount = idList.Count,
                    processedCount = totalValuesCopied,
                    unknownIds = skipped,
                    // First 50 detailed; totalValuesCopied is the rolled-up answer.
                    detail = applied.Take(50).ToList(),
                    summary = totalValuesCopied > 0
                        ? $"Copied {totalValuesCopied} value(s) across {idList.Count} target(s). Undo with Ctrl+Z."
                        : "No values were copied — targets may not share writable parameters with the source."
                };
            }, "match_element_properties");
        }

        /// <summary>
        /// Direct value copy by storage type — avoids round-tripping
        /// through AsValueString which loses precision for doubles.
        /// </summary>
        private static bool CopyValue(Parameter src, Parameter dst)
        {
            // The copy dispatches on the source's storage type; the caller has already checked
            // that the target's type matches.
            switch (src.StorageType)
            {
                // A null source string is written as "".
                case StorageType.String: return dst.Set(src.AsString() ?? "");
                case StorageType.Integer: return dst.Set(src.AsInteger());
                case StorageType.Double: return dst.Set(src.AsDouble());
                case StorageType.ElementId: return dst.Set(src.AsElementId());
                // Other storage types are not copied and report false.
                default: return false;
            }
        }

        /// <summary>
        /// Any exception from the accessor yields null, which the collection loop treats as an
        /// unnamed parameter and skips.
        /// </summary>
        private static string TrySafe(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }
    }
}
