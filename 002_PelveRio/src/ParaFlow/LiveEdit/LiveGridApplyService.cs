using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.LiveEdit;

public class LiveApplyResult
{
    public int Applied { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; } = new();
}

/// <summary>
/// Apply batch: write every dirty cell back to its element's Revit parameter
/// in ONE transaction (so the user can Ctrl+Z the whole batch as one step,
/// just like editing in the schedule).
///
/// Two common snags are handled:
/// 1. Swap collisions — two elements ending up with the same name while one
///    of them still holds that name. Phase 1 parks every changed string
///    parameter at a temp string so the final sets can't collide. Fixes cyclic
///    swaps (A→B, B→A) and chain renames.
/// 2. A name that collides with an existing element NOT in this edit (e.g.
///    a View or a Sheet) throws during SaveChanges. A preprocessor downgrades
///    those to rollbacks so the user sees a clean status line and
///    can retry with a unique name, instead of a Revit error dialog.
/// </summary>
public static class LiveGridApplyService
{
    /// <summary>
    /// One queued write; Target is the raw cell text, converted only when set.
    /// </summary>
    private class PendingWrite
    {
        public Parameter Param = null!;
        public string Target = "";
        public string Label = "";
        public string Original = "";
    }

    public static LiveApplyResult Apply(Document doc, IList<LiveGridSheet> sheets)
    {
        var result = new LiveApplyResult();
        // An empty batch returns zero counts without opening a transaction.
        if (doc == null || sheets == null || sheets.Count == 0) return result;

        var numericWrites = new List<PendingWrite>();
        var stringWrites = new List<PendingWrite>();
        int missingElement = 0;
        int preResolveFailures = 0;

        // 1) Queue one PendingWrite per (sheet, row, dirty-cell).
        foreach (var sheet in sheets)
        {
            foreach (var row in sheet.Rows.Where(r => r.IsDirty))
            {
                var el = ResolveElement(doc, row);
                // Missing elements are counted as failures but do not stop the other rows.
                if (el == null) { missingElement++; result.Errors.Add($"Element not found: {row.UniqueId}"); continue; }

                // ToList copies the key set so the row's dirty set is not enumerated while it may
                // change.
                foreach (var dirtyKey in row.DirtyKeys.ToList())
                {
                    var col = sheet.Columns.FirstOrDefault(c => c.ColumnKey == dirtyKey);
                    if (col == null) continue;
                    if (col.IsReadOnly) continue;
                    Parameter? p;
                    try { p = ParamAccess.FindParameter(el, col.Descriptor); }
                    catch { p = null; }
                    // Read-only parameters are skipped silently and are not counted as failures.
                    if (p == null || p.IsReadOnly) continue;

                    var write = new PendingWrite
                    {
                        Param  = p,
                        Target = row[dirtyKey]?.ToString() ?? "",
                        Label  = $"{row.ElementName}.{col.DisplayName}",
                    };
                    // Only string parameters go through the park-then-set pass; every other
                    // storage type is set directly.
                    if (p.StorageType == StorageType.String) stringWrites.Add(write);
                    else                                     numericWrites.Add(write);
                }
            }
        }

        if (numericWrites.Count == 0 && stringWrites.Count == 0)
        {
            // With nothing writable, only missing elements count as failed; skipped read-only
            // cells are not reported.
            result.Failed = missingElement;
            return result;
        }

        using var t = new Transaction(doc, "ParaFlow Live Edit");
        t.Start();

        // Turn failures from Revit errors into rollbacks so the
        // commit below sees a clean status instead of a modal.
        var preprocessor = new QuietFailures();
        // Options are set before any write so failures raised at commit go to the preprocessor
        // instead of a dialog.
        try
        {
            var opts = t.GetFailureHandlingOptions();
            opts.SetClearAfterRollback(true);
            opts.SetForcedModalHandling(false);
            opts.SetFailuresPreprocessor(preprocessor);
            t.SetFailureHandlingOptions(opts);
        }
        catch { /* preprocessor/options not critical on older Revit */ }

        int applied = 0;

        // 2) Phase 1 — park every string write at a unique temp value.
        //    Guarantees no intermediate two-rows-with-same-name state during
        //    the final sets, so any user-visible swap works.
        if (stringWrites.Count > 0)
        {
            foreach (var w in stringWrites)
            {
                // A fresh Guid per write makes each parked value unique, so no two elements
                // briefly hold the same name before the final sets.
                try { w.Original = w.Param.AsString() ?? ""; w.Param.Set("VELMETIX_TMP_" + Guid.NewGuid().ToString("N")); }
                catch { /* the final set will surface any persistent failure */ }
            }

            // The final sets run only after every string is parked; merging the loops would bring
            // back swap collisions.
            foreach (var w in stringWrites)
            {
                try
                {
                    if (SetValueByStorage(w.Param, w.Target)) applied++;
                    else { try { w.Param.Set(w.Original); } catch { } preResolveFailures++; result.Errors.Add($"{w.Label}: could not set '{w.Target}'"); }
                }
                catch (Exception ex)
                {
                    try { w.Param.Set(w.Original); } catch { }
                    preResolveFailures++;
                    result.Errors.Add($"{w.Label}: {ex.Message}");
                }
            }
        }

        // 3) Phase 2 — numeric writes.
        foreach (var w in numericWrites)
        {
            try
            {
                if (SetValueByStorage(w.Param, w.Target)) applied++;
                else { preResolveFailures++; result.Errors.Add($"{w.Label}: could not set '{w.Target}'"); }
            }
            catch (Exception ex)
            {
                preResolveFailures++;
                result.Errors.Add($"{w.Label}: {ex.Message}");
            }
        }

        TransactionStatus commitStatus;
        // A throwing Commit is treated as a rollback, so the count below reports nothing applied.
        try { commitStatus = t.Commit(); }
        catch { try { t.RollBack(); } catch { } commitStatus = TransactionStatus.RolledBack; }

        if (commitStatus == TransactionStatus.Committed)
        {
            result.Applied = applied;
            result.Failed  = missingElement + preResolveFailures;
        }
        else
        {
            result.Applied = 0;
            // On rollback every queued write counts as failed, including those that had succeeded
            // inside the transaction.
            result.Failed  = missingElement + numericWrites.Count + stringWrites.Count;
            // Inserted first so the rollback reason comes before the individual cell errors.
            result.Errors.Insert(0, "Some names collide with existing views/elements not in this edit — nothing was applied. Make them unique and retry.");
        }
        return result;
    }

    /// <summary>
    /// Quiet the error dialog for failures inside this transaction.
    /// Warnings are deleted; any error rolls the transaction back.
    /// </summary>
    private class QuietFailures : IFailuresPreprocessor
    {
        public readonly List<string> Errors = new();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            bool hasError = false;
            foreach (FailureMessageAccessor f in a.GetFailureMessages())
            {
                var sev = f.GetSeverity();
                // Warnings are deleted so they neither block the commit nor raise a dialog.
                if (sev == FailureSeverity.Warning)
                {
                    try { a.DeleteWarning(f); } catch { }
                }
                else if (sev == FailureSeverity.Error)
                {
                    hasError = true;
                    // Capture the error message.
                    try { Errors.Add(f.GetDescriptionText()); } catch { }
                }
            }
            // Any single error rolls back the whole batch; there is no partial commit.
            return hasError
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }

    private static Element? ResolveElement(Document doc, LiveGridRow row)
    {
        // UniqueId is tried first; ElementIdValue is only a fallback when the UniqueId is empty or
        // does not resolve.
        try { if (!string.IsNullOrEmpty(row.UniqueId)) { var e = doc.GetElement(row.UniqueId); if (e != null) return e; } } catch { }
        try { if (row.ElementIdValue > 0) return doc.GetElement(IdUtil.FromLong(row.ElementIdValue)); } catch { }
        return null;
    }

    /// <summary>
    /// Storage-type-faithful setter. Strings are allowed to go in with no
    /// numeric coercion attempt, so a name like "01" is not turned into "1.00".
    /// </summary>
    private static bool SetValueByStorage(Parameter p, string raw)
    {
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.Set(raw ?? "");
                case StorageType.Integer:
                {
                    // Integer storage tries a plain integer, then "true"/"false" as 1/0, then the
                    // display-string parser.
                    if (int.TryParse(raw, out int i)) return p.Set(i);
                    if (bool.TryParse(raw, out bool b)) return p.Set(b ? 1 : 0);
                    return p.SetValueString(raw);
                }
                case StorageType.Double:
                {
                    // Trip through SetValueString first so the project unit
                    // settings are respected; fall back to the raw number.
                    if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                        return p.SetValueString(raw) || p.Set(d);
                    return p.SetValueString(raw);
                }
                case StorageType.ElementId:
                    // ElementId parameters are never written from cell text and always come back
                    // as failed.
                    return false;
                default:
                    return p.SetValueString(raw);
            }
        }
        catch { return false; }
    }
}
