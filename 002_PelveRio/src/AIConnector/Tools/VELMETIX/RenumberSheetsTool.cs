/*
 * Renumbers a set of Revit sheets to prefix + (startNumber + i * step) in a chosen order and
 * returns a mapping from old to new numbers. Argument checks and scope selection happen first,
 * outside Revit: explicit ids win over a subset reference, and an empty scope is refused unless
 * scopeAllSheets is set. Inside the RevitApiBridge delegate the sheets are gathered, capped at
 * MaxBatchSize, sorted, and renumbered in one transaction in two passes. Pass one moves each sheet
 * to a temporary number and pass two writes the final numbers, so two sheets trading numbers never
 * meet a number still held by the other. Per-sheet failures are collected rather than thrown, and
 * the transaction commits whatever succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// renumber_sheets — bulk sheet renumbering driven by sort key + step.
/// This tool sorts the scope deterministically (document order, alphabetical
/// name, or natural alphanumeric) and writes a clean incremental batch.
///
/// Two-pass write to avoid any Revit collision in case sheet numbers
/// swap inside the batch (e.g. A-101 ↔ A-102 exchange).
/// </summary>
internal static class RenumberSheetsTool
{
    /// <summary>
    /// Caps only the change and failure lists echoed in the result; the count fields still report
    /// the full totals.
    /// </summary>
    private const int MaxRowsReturned = 100;
    /// <summary>
    /// Checked after the working set is gathered, so it applies to explicit ids and to the whole
    /// project alike.
    /// </summary>
    private const int MaxBatchSize    = 500;   // spec hard cap

    [PilotTool(
      "renumber_sheets",
      "Bulk-renumbers ViewSheets in deterministic order. Scope is REQUIRED — pass `sheetIds`, a `subsetId`, OR `scopeAllSheets=true` (explicit opt-in for the whole project). Sort modes: 'currentNumber' (default, natural alphanumeric), 'name', 'creationOrder' (id). Two-pass write so swaps like A-101 ↔ A-102 work without collisions. Use for 'renumber every sheet starting at A-101', 'renumber these sheets', 'fix the sheet order'. Capped at MaxBatchSize (500) per call. Returns per-sheet old→new mapping. Ctrl+Z undoable.",
      ReadOnly = false,
      Category = "VELMETIX",
      Summary = "Bulk-renumber sheets in a chosen order (two-pass, collision-safe).")]
    public static async Task<object> Execute(
        [PilotParam("Prefix to prepend (e.g. 'A-', 'STR-'). Default: empty (numbers only).", Required = false)]                                             string prefix  = "",
        [PilotParam("First number to assign. Default: 100.", Required = false)]                                                                            int    startNumber = 100,
        [PilotParam("Step between consecutive sheets. Default: 1.", Required = false)]                                                                    int    step        = 1,
        [PilotParam("Sort key: 'currentNumber' (natural alphanumeric, default), 'name', or 'creationOrder' (by id).", Required = false)]                  string? sortBy      = "currentNumber",
        [PilotParam("Sheet ids to renumber. Use this OR subsetId OR scopeAllSheets.", Required = false)]                                                   long[]? sheetIds    = null,
        [PilotParam("Subset reference from a prior listing tool. Use this OR sheetIds OR scopeAllSheets.", Required = false)]                               string? subsetId    = null,
        [PilotParam("Explicit opt-in to scope ALL sheets in the project. Default: false. Required when sheetIds/subsetId both empty.", Required = false)]    bool   scopeAllSheets = false)
    {
        // A null prefix becomes empty so the concatenation yields plain numbers such as '100'.
        if (prefix is null) prefix = "";
        // Zero or negative steps become 1, so generated numbers ascend from startNumber in sorted
        // order.
        if (step <= 0) step = 1;
        // Trimmed and lowercased so that 'CurrentNumber' or ' name ' match the switch below; a
        // null sortBy falls back to the default key.
        var sortKey = (sortBy ?? "currentNumber").Trim().ToLowerInvariant();
        if (sortKey != "currentnumber" && sortKey != "name" && sortKey != "creationorder")
            return new { success = false, error = $"Unknown sortBy '{sortBy}'. Use 'currentNumber', 'name', or 'creationOrder'." };

        // Null means whole-project scope; it stays null only when scopeAllSheets is true and no
        // ids or subset were given.
        List<long>? requestedIds = null;
        // Explicit ids take precedence, so a subsetId passed alongside them is ignored.
        if (sheetIds is { Length: > 0 })
            requestedIds = new List<long>(sheetIds);
        else if (!string.IsNullOrWhiteSpace(subsetId))
        {
            // A null result from SubsetStore is reported as an unknown or expired subset.
            requestedIds = SubsetStore.Resolve(subsetId);
            if (requestedIds is null)
                return new { success = false, error = $"subset_id '{subsetId}' not found or expired." };
        }
        else if (!scopeAllSheets)
        {
            return new
            {
                success = false,
                error   = "Provide one of: sheetIds, subsetId, or scopeAllSheets=true. Refusing to renumber every sheet in the project without explicit opt-in."
            };
        }

        return await RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return (object)new { success = false, error = "No active Revit document." };

            // Gather the working set.
            List<ViewSheet> working;
            // Each requested id is looked up individually; their order does not matter because the
            // list is sorted afterwards.
            if (requestedIds is not null && requestedIds.Count > 0)
            {
                working = new List<ViewSheet>(requestedIds.Count);
                var unresolved = new List<long>();
                foreach (var id in requestedIds)
                {
                    // An element that exists but is not a sheet is listed as unresolved; an id
                    // with no element at all goes into neither list.
                    var el = doc.GetElement(IdUtil.FromLong(id));
                    if (el is ViewSheet vs) working.Add(vs);
                    else if (el is not null) unresolved.Add(id);
                }
                // Fails only when no sheet was found; a partial match proceeds with the sheets
                // that did resolve.
                if (working.Count == 0)
                    return (object)new { success = false, error = "None of the supplied ids are ViewSheets.", unresolved };
            }
            else
            {
                working = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .ToList();
                if (working.Count == 0)
                    return (object)new { success = false, error = "Project has no sheets." };
            }

            // A scope of 501 sheets is refused outright rather than processed in part.
            if (working.Count > MaxBatchSize)
                return (object)new
                {
                    success   = false,
                    actualSize= working.Count,
                    cap       = MaxBatchSize,
                    error     = $"Batch size {working.Count} exceeds the {MaxBatchSize}-sheet cap. Pass sheetIds / subsetId to narrow."
                };

            // Sort.
            IOrderedEnumerable<ViewSheet> ordered = sortKey switch
            {
                "name"          => working.OrderBy(s => s.Name ?? "", StringComparer.OrdinalIgnoreCase),
                "creationorder" => working.OrderBy(s => IdUtil.ToLong(s.Id)),
                _               => working.OrderBy(s => s.SheetNumber ?? "", NaturalAlphanumericComparer.Instance)
            };
            // 'name' compares sheet names ignoring case, 'creationorder' compares numeric element
            // ids, and the fallback branch, which only 'currentnumber' reaches after validation,
            // uses the natural comparer with null numbers treated as empty. Materializing the
            // order lets both passes address the same sheet at position i.
            var sorted = ordered.ToList();

            // Two-pass write to avoid transient collisions.
            var changes = new List<object>(sorted.Count);
            // Failures from both passes share this list and are told apart by their phase field.
            var failures = new List<object>();
            // Both passes share one transaction, so the whole renumbering is a single undo step.
            using (var t = new Transaction(doc, "Renumber sheets"))
            {
                // Temporary numbers join a fixed marker, six hex characters from a new GUID and
                // the sorted index, such as '__VELMETIX_TMP_3fa2c1_0'. They differ from one
                // another and are unlikely to match an existing number.
                t.Start();

                // Pass 1: park every sheet on a guaranteed-unique temp slot.
                var tempTag = "__VELMETIX_TMP_" + Guid.NewGuid().ToString("N").Substring(0, 6) + "_";
                // Filled before each sheet is parked and indexed by sorted position, so pass two
                // and the failure records can report or restore each sheet's original number.
                var oldNumbers = new List<string>(sorted.Count);
                for (int i = 0; i < sorted.Count; i++)
                {
                    var s = sorted[i];
                    oldNumbers.Add(s.SheetNumber);
                    // A parking failure is recorded and the loop continues; that sheet keeps its
                    // old number, and pass two still attempts its final number.
                    try { s.SheetNumber = tempTag + i.ToString(); }
                    catch (Exception ex)
                    {
                        failures.Add(new { sheetId = IdUtil.ToLong(s.Id), oldNumber = oldNumbers[i], phase = "park", error = ex.Message });
                    }
                }

                // Pass 2: write the final numbers in the chosen order.
                for (int i = 0; i < sorted.Count; i++)
                {
                    var s       = sorted[i];
                    // With prefix 'A-', startNumber 101 and step 1, the third sorted sheet (i = 2)
                    // gets 'A-103'; with step 10 it gets 'A-121'.
                    var newNum  = prefix + (startNumber + i * step).ToString();
                    try
                    {
                        // The newNumber recorded in the change is read back from the sheet after
                        // assignment rather than copied from newNum.
                        s.SheetNumber = newNum;
                        changes.Add(new
                        {
                            sheetId   = IdUtil.ToLong(s.Id),
                            name      = s.Name,
                            oldNumber = oldNumbers[i],
                            newNumber = s.SheetNumber
                        });
                    }
                    catch (Exception ex)
                    {
                        // If the final write fails, try to restore the old number;
                        // if that fails too, the sheet stays on its temp slot.
                        var current = s.SheetNumber;
                        // The restore can work because other sheets left their old numbers in pass
                        // one; if it throws too, leftAt keeps the temporary number the sheet still
                        // carries.
                        try { s.SheetNumber = oldNumbers[i]; current = oldNumbers[i]; } catch { /* leave on temp */ }
                        failures.Add(new
                        {
                            sheetId   = IdUtil.ToLong(s.Id),
                            oldNumber = oldNumbers[i],
                            attempted = newNum,
                            phase     = "assign",
                            error     = ex.Message,
                            leftAt    = current
                        });
                    }
                }
                // Commits even when some sheets failed, so the successful renumbers persist
                // alongside the failure report.
                t.Commit();
            }

            return (object)new
            {
                // success becomes true as soon as one sheet is renumbered, so callers must check
                // failureCount to spot a partial result.
                success          = changes.Count > 0,
                requested        = working.Count,
                renumbered       = changes.Count,
                failureCount     = failures.Count,
                sortBy           = sortKey,
                prefix           = prefix,
                startNumber      = startNumber,
                step             = step,
                changes          = changes.Take(MaxRowsReturned).ToList(),
                changesTruncated = changes.Count > MaxRowsReturned,
                failures         = failures.Take(MaxRowsReturned).ToList(),
                failuresTruncated= failures.Count > MaxRowsReturned,
                summary          = failures.Count == 0
                    ? $"Renumbered {changes.Count} sheet(s). Undo with Ctrl+Z."
                    : $"Renumbered {changes.Count} sheet(s); {failures.Count} failed (see failures)."
            };
        }, "renumber_sheets");
    }

    /// <summary>
    /// Sort sheet numbers using natural alphanumeric ordering: numeric runs
    /// compare by value, non-numeric runs compare case-insensitively. So
    /// "A-10" sorts after "A-2" — the way humans expect.
    /// </summary>
    private sealed class NaturalAlphanumericComparer : IComparer<string>
    {
        /// <summary>
        /// A single shared instance is enough because Compare keeps no state between calls.
        /// </summary>
        public static readonly NaturalAlphanumericComparer Instance = new();
        /// <summary>
        /// Each match is either a run of digits or a run of non-digits, so 'A-101' splits into 'A-'
        /// and '101'.
        /// </summary>
        private static readonly Regex Splitter = new Regex(@"(\d+)|(\D+)", RegexOptions.Compiled);

        public int Compare(string? x, string? y)
        {
            // Null sorts before any string, and two nulls or the same reference compare equal.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            var xs = Splitter.Matches(x);
            var ys = Splitter.Matches(y);
            // Runs are compared in pairs, up to the length of the shorter list.
            int n = Math.Min(xs.Count, ys.Count);
            for (int i = 0; i < n; i++)
            {
                var sx = xs[i].Value;
                var sy = ys[i].Value;
                // A digit run too long for int fails TryParse, and that pair then falls back to
                // the case-insensitive text comparison, as does a digit run set against a
                // non-digit run.
                bool xn = int.TryParse(sx, out int xv);
                bool yn = int.TryParse(sy, out int yv);
                // For 'A-2' against 'A-10', the runs 'A-' tie, then 2 < 10 puts 'A-2' first,
                // whereas plain text comparison would put 'A-10' first.
                int cmp = (xn && yn) ? xv.CompareTo(yv) : string.Compare(sx, sy, StringComparison.OrdinalIgnoreCase);
                // Values such as '07' and '7' tie here, and because OrderBy is stable, sheets that
                // tie keep the order the collector gave them.
                if (cmp != 0) return cmp;
            }
            // When every shared run ties, the string with fewer runs sorts first, so 'A-1'
            // precedes 'A-1a'.
            return xs.Count.CompareTo(ys.Count);
        }
    }
}
