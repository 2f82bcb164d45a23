/*
 * Deletes the elements Revit names as the source of document warnings, or previews that deletion,
 * for a Pilot tool call. Execute checks its arguments without touching the model. Then, inside the
 * delegate passed to RevitApiBridge.InvokeAsync, it reads the document warnings, keeps those whose
 * description and severity match, and gathers their failing element ids into one deduplicated set
 * according to the strategy. That set is checked against MaxDeletionsPerCall before anything else
 * happens, so an oversized plan is refused even in reportOnly mode. Only the apply path changes
 * the model: it deletes the ids that still exist inside one transaction and reports how many
 * elements Revit actually removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Resolve warnings by DELETING the elements that are the source of the
    /// warning. This is the "actual resolution" path — unlike move_elements,
    /// it produces a permanent change in the model.
    ///
    /// Strategies:
    ///   - "reportOnly" (default): dry run, nothing is deleted.
    ///   - "deleteOnePerWarning": delete the first failing element of each matched
    ///     warning and keep the rest. Suited to "X is a duplicate of Y" pairs.
    ///   - "deleteAllFailing": delete every element flagged by a matching warning.
    ///     Aggressive — use only when the warning is "element should not exist".
    ///
    /// Filtering: at least one of messageContains / severity must be non-empty,
    /// otherwise the tool refuses to run (avoids matching every warning).
    ///
    /// One transaction wraps the whole operation → Ctrl+Z undoes the deletion.
    /// </summary>
    internal static class ResolveWarningTool
    {
        /// <summary>
        /// Upper bound on the size of the deduplicated id set, checked before the transaction
        /// opens. Elements Revit removes as dependents are not counted against it, so the final
        /// deletedCount can be larger than this.
        /// </summary>
        private const int MaxDeletionsPerCall = 500;

        [PilotTool(
            "resolve_warning",
            "Acts on warnings from get_warnings to actually clear them. " +
            "Filter by message substring and/or severity, then choose a strategy: " +
            "'reportOnly' (dry run — no mutation), 'deleteOnePerWarning' (good for " +
            "duplicate-mark / same-point pairs), or 'deleteAllFailing' (nuke every " +
            "flagged element — aggressive). Always wraps in a single transaction " +
            "(Ctrl+Z undoable). Capped at MaxDeletionsPerCall(500) deletions/call. " +
            "Triggers: 'fix the duplicate instance warnings', 'preview what would be deleted'.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Filters Revit warnings and deletes failing elements per strategy.")]
        public static async Task<object> Execute(
            [PilotParam("Substring (case-insensitive) of the warning description to match. " +
                        "E.g. 'duplicate mark' to act on all duplicate-mark warnings. " +
                        "Required unless severity is set.", Required = false)]
            string messageContains = null,
            [PilotParam("Severity filter: 'Warning' | 'DocumentCorruption' | 'Error'. " +
                        "Default: any.", Required = false)]
            string severity = null,
            [PilotParam("Strategy: 'reportOnly' (default — dry run), 'deleteOnePerWarning', " +
                        "or 'deleteAllFailing'.", Required = false)]
            string strategy = "reportOnly")
        {
            // Arguments are trimmed before use. A messageContains of only spaces therefore counts
            // as empty and cannot satisfy the filter requirement on its own, and a null strategy
            // becomes reportOnly, the same as leaving it out.
            string filter = messageContains?.Trim();
            string sev    = severity?.Trim();
            string strat  = (strategy ?? "reportOnly").Trim();

            if (string.IsNullOrEmpty(filter) && string.IsNullOrEmpty(sev))
            {
                return new { success = false,
                             error = "Provide either messageContains or severity. " +
                                     "Refusing to match every warning in the model." };
            }
            // Validation ignores case, so 'DELETEALLFAILING' passes here. strat keeps the caller's
            // casing and is compared without regard to case again wherever it is used; the
            // response echoes it as given.
            if (!StrategyIsValid(strat))
            {
                return new { success = false, error = $"Unknown strategy '{strat}'. Valid: reportOnly, deleteOnePerWarning, deleteAllFailing." };
            }
            FailureSeverity? sevFilter = null;
            if (!string.IsNullOrEmpty(sev))
            {
                // The severity text is parsed without regard to case into Revit's FailureSeverity
                // enum, so 'warning' and 'Warning' select the same value. Text that does not parse
                // stops the call before the document is touched.
                if (Enum.TryParse(sev, ignoreCase: true, out FailureSeverity parsed))
                    sevFilter = parsed;
                else
                    return new { success = false, error = $"Unknown severity '{sev}'. Valid: Warning, DocumentCorruption, Error." };
            }

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };

                IList<FailureMessage> all;
                try
                {
                    // A failure while reading the warnings is reported in the response instead of
                    // being thrown out of the delegate.
                    all = doc.GetWarnings();
                }
                catch (Exception ex)
                {
                    return new { success = true, foundWarnings = false,
                                 error = "Could not read warnings: " + ex.Message };
                }

                if (all == null || all.Count == 0)
                {
                    return new { success = true, foundWarnings = true, totalDocumentWarnings = 0,
                                 matched = 0, message = "Model has no warnings — nothing to resolve." };
                }

                // ---- Filter warnings ----
                var matched = new List<FailureMessage>();
                // A warning is kept only when both tests pass. An unset filter accepts every
                // description. With a filter set, a description that could not be read (SafeStr
                // gives null) never matches. With a severity set, a GetSeverity call that throws
                // counts as a mismatch. Example: filter 'duplicate' with no severity keeps a
                // warning reading 'Duplicate mark value' at any severity.
                foreach (var fm in all)
                {
                    string desc = SafeStr(() => fm.GetDescriptionText());
                    bool matchText = string.IsNullOrEmpty(filter) ||
                                     (desc != null && desc.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                    bool matchSev = true;
                    if (sevFilter.HasValue)
                    {
                        try { matchSev = fm.GetSeverity() == sevFilter.Value; }
                        catch { matchSev = false; }
                    }
                    if (matchText && matchSev) matched.Add(fm);
                }

                if (matched.Count == 0)
                {
                    return new { success = true, foundWarnings = true,
                                 totalDocumentWarnings = all.Count, matched = 0,
                                 filter, severity = sev,
                                 message = "No warnings matched the filter." };
                }

                // ---- Build the set of elements to delete ----
                var idsToDelete = new HashSet<ElementId>(new ElementIdComparer());
                var perWarning = new List<object>();
                // The set uses ElementIdComparer, so an element flagged by several warnings is
                // planned only once. Example: under deleteAllFailing, two warnings that both flag
                // elements 10 and 11 leave idsToDelete with a count of 2, while perWarning lists
                // both ids under each warning.
                foreach (var fm in matched)
                {
                    ICollection<ElementId> failing;
                    try { failing = fm.GetFailingElements(); }
                    catch { failing = null; }

                    // A warning whose failing elements cannot be read, or that has none, still
                    // gets a perWarning entry with zero counts. The report thus accounts for every
                    // matched warning, but such a warning adds nothing to the plan.
                    if (failing == null || failing.Count == 0)
                    {
                        perWarning.Add(new {
                            description = SafeStr(() => fm.GetDescriptionText()),
                            failingCount = 0,
                            deletedIds = new long[0]
                        });
                        continue;
                    }

                    List<ElementId> chosen;
                    // reportOnly has no case of its own and lands in default, so a dry run plans
                    // every failing element: the same set deleteAllFailing would delete.
                    // deleteOnePerWarning takes whichever id the collection enumerates first.
                    switch ((strat ?? "").ToLowerInvariant())
                    {
                        case "deleteoneperwarning":
                            // Delete the first failing element; the others stay.
                            // For "duplicate mark" / "identical instance" pairs this
                            // leaves one instance in place.
                            chosen = new List<ElementId> { failing.First() };
                            break;
                        case "deleteallfailing":
                        default:
                            chosen = failing.ToList();
                            break;
                    }
                    // Null and invalid ids are dropped from the plan here. They still appear in
                    // this warning's perWarning deletedIds, which is built from chosen.
                    foreach (var id in chosen)
                    {
                        if (id != null && id != ElementId.InvalidElementId)
                            idsToDelete.Add(id);
                    }
                    perWarning.Add(new {
                        description = SafeStr(() => fm.GetDescriptionText()),
                        failingCount = failing.Count,
                        deletedIds = chosen.Select(IdUtil.ToLong).ToList()
                    });
                }

                // ---- Cap ----
                if (idsToDelete.Count > MaxDeletionsPerCall)
                {
                    // The cap is checked before the dry-run branch, so a preview of more than
                    // MaxDeletionsPerCall ids is refused as well, and nothing is deleted.
                    return new { success = true, foundWarnings = false,
                                 matchedWarnings = matched.Count,
                                 totalDeletions = idsToDelete.Count, maxBatchSize = MaxDeletionsPerCall,
                                 message = $"Planned deletion set ({idsToDelete.Count}) exceeds the {MaxDeletionsPerCall}-element cap. " +
                                           "Narrow the filter (more specific messageContains) or split the call." };
                }

                // ---- Dry run ----
                if (strat.Equals("reportOnly", StringComparison.OrdinalIgnoreCase))
                {
                    // The dry run returns after the plan is built and before any transaction
                    // opens, so the model stays unchanged. perWarning shows which ids each warning
                    // contributed.
                    return new {
                        success = true,
                        foundWarnings = true,
                        strategy = "reportOnly",
                        totalDocumentWarnings = all.Count,
                        matchedWarnings = matched.Count,
                        plannedDeletions = idsToDelete.Count,
                        plannedIds = idsToDelete.Select(IdUtil.ToLong).Take(MaxDeletionsPerCall).ToList(),
                        perWarning = perWarning,
                        message = "Dry run — no elements were deleted. Re-issue with " +
                                  "strategy='deleteOnePerWarning' or 'deleteAllFailing' to apply."
                    };
                }

                // ---- Apply: single transaction ----
                ICollection<ElementId> deleted = null;
                // If Delete throws, control leaves the using block without Commit. Disposing a
                // started Revit transaction then rolls it back, so no partial deletion survives
                // and the catch reports the failure.
                try
                {
                    using (var t = new Transaction(doc, "Resolve warnings"))
                    {
                        _ = t.Start();
                        // doc.Delete handles cascading (e.g. hosted children) and
                        // accepts a collection. Filter out ids that have become
                        // invalid since the warning was raised (Revit auto-deleted
                        // them, etc.).
                        var live = idsToDelete.Where(id => doc.GetElement(id) != null).ToList();
                        // Delete is called only when at least one planned id still resolves to an
                        // element. Otherwise deleted is set to an empty list, so the counts below
                        // read zero.
                        deleted = live.Count > 0 ? doc.Delete(live) : (ICollection<ElementId>)new List<ElementId>();
                        _ = t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return new { success = false, foundWarnings = false,
                                 matchedWarnings = matched.Count, plannedDeletions = idsToDelete.Count,
                                 error = "Resolve transaction failed: " + ex.Message };
                }

                // Example: 3 ids are planned and Revit returns 5, two of them hosted dependents,
                // so extra is 2. If some planned ids had vanished before the transaction,
                // actualCount can fall below plannedCount; the clamp in the response then reports
                // zero additional dependents rather than a negative number.
                int actualCount = deleted?.Count ?? 0;
                int plannedCount = idsToDelete.Count;
                int extra = actualCount - plannedCount;   // dependents Revit removed too

                return new {
                    success = true,
                    foundWarnings = true,
                    strategy = strat,
                    totalDocumentWarnings = all.Count,
                    matchedWarnings = matched.Count,
                    plannedDeletions = plannedCount,
                    deletedCount = actualCount,
                    additionalDependentsRemoved = extra > 0 ? extra : 0,
                    deletedIds = deleted?.Select(IdUtil.ToLong).ToList() ?? new List<long>(),
                    message = extra > 0
                        ? $"Deleted {actualCount} elements ({extra} were dependents Revit removed automatically). Undo with Ctrl+Z."
                        : $"Deleted {actualCount} elements. Undo with Ctrl+Z."
                };
            }, "resolve_warning");
        }

        /// <summary>
        /// Accepts exactly the three strategy names, ignoring case, and rejects null or empty
        /// input. Execute defaults the strategy before calling this, so it never passes null.
        /// </summary>
        private static bool StrategyIsValid(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            return s.Equals("reportOnly",           StringComparison.OrdinalIgnoreCase)
                || s.Equals("deleteOnePerWarning",  StringComparison.OrdinalIgnoreCase)
                || s.Equals("deleteAllFailing",     StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs a Revit getter and turns any exception into null, so one unreadable warning
        /// description does not abort the filtering or report loops.
        /// </summary>
        private static string SafeStr(Func<string> f)
        {
            try { return f(); }
            catch { return null; }
        }

        /// <summary>Set comparer: dedupe ElementIds by long value.</summary>
        private sealed class ElementIdComparer : IEqualityComparer<ElementId>
        {
            /// <summary>
            /// Two ids are equal when they are the same object or map to the same long through
            /// IdUtil.ToLong; a null equals only another null.
            /// </summary>
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return IdUtil.ToLong(x) == IdUtil.ToLong(y);
            }

            /// <summary>
            /// Hashes the same long value that Equals compares, so equal ids land in the same
            /// bucket; null hashes to zero.
            /// </summary>
            public int GetHashCode(ElementId obj)
            {
                return obj == null ? 0 : IdUtil.ToLong(obj).GetHashCode();
            }
        }
    }
}
