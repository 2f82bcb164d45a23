/*
 * Deletes the elements the document reports as unused. GetUnusedElements is looked up by
 * reflection, and Apply returns a message when the host lacks it. The unused set is capped at
 * MaxPurge per call, filtered through WorksharingGuard to drop elements owned by other users, and
 * deleted in one transaction. BuildPreview warns in advance when the diagnostic count exceeds the
 * cap, and Apply reports both the capped and the non-editable remainders as skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    // Purge Unused via the Revit 2024 API: Document.GetUnusedElements(ISet<ElementId>) -> ICollection<ElementId>.
    // Bound via reflection so this still compiles against older Revit builds; on a host older than 2024
    // the method is absent and we report unsupported. Deleting the set is exactly PurgeUnused.
    public sealed class PurgeFix : IFixAction
    {
        /// <summary>
        /// Upper bound on elements deleted per Apply; a larger set is finished by running the fix
        /// again.
        /// </summary>
        private const int MaxPurge = 10000; // Purge is repeatable

        public string DiagnosticId { get { return "unused"; } }
        public string Title        { get { return "Purge unused elements"; } }
        public string ButtonText   { get { return "Purge"; } }

        public bool IsAvailable(Diagnostic d)
        {
            return d != null && d.Supported && !d.HasError && d.Count > 0;
        }

        public FixPreview BuildPreview(Diagnostic d)
        {
            int n = d != null ? d.Count : 0;
            var p = new FixPreview
            {
                Title = "Purge Unused",
                AffectedCount = n,
                IsDestructive = true,
                SafetyNote = "Safe - removes only elements Revit reports as unused. Undo with Ctrl+Z." +
                             (n > MaxPurge ? " At most " + MaxPurge + " are purged per pass, so run this again afterwards." : ""),
                ApplyButtonText = "Purge & Re-scan",
                Summary = n > MaxPurge
                    ? MaxPurge + " of " + n + " unused element(s) will be purged in this pass."
                    : n + " unused element(s) will be purged."
            };
            if (d != null && d.Breakdown != null)
                foreach (var b in d.Breakdown.Take(20))
                    p.Lines.Add(b.Label + "    " + b.Count);
            return p;
        }

        public FixResult Apply(ScanContext ctx)
        {
            var r = new FixResult();
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { r.Message = "No active document."; return r; }

            MethodInfo m = null;
            try { m = typeof(Document).GetMethod("GetUnusedElements", new[] { typeof(System.Collections.Generic.ISet<ElementId>) }); }
            catch { }
            if (m == null)
            {
                // Name-only fallback. When several public overloads share the name, GetMethod
                // throws; that exception is swallowed and m stays null.
                try { m = typeof(Document).GetMethod("GetUnusedElements", BindingFlags.Public | BindingFlags.Instance); }
                catch { }
            }
            if (m == null) { r.Message = "Purge Unused via the API requires Revit 2024+."; return r; }

            ICollection<ElementId> unused;
            // An empty set is passed as the argument. A return value that is not a collection of
            // ids leaves unused null, which is treated as nothing to purge.
            try { unused = m.Invoke(doc, new object[] { new HashSet<ElementId>() }) as ICollection<ElementId>; }
            catch (Exception ex) { r.Message = "GetUnusedElements failed: " + ex.Message; return r; }

            if (unused == null || unused.Count == 0) { r.Success = true; r.Message = "Nothing to purge."; return r; }

            // Cap per pass so Undo stays reliable; this fix is repeatable, so anything left over is picked
            // up by a re-scan + Purge again.
            var all = unused.Count > MaxPurge ? unused.Take(MaxPurge).ToList() : unused.ToList();

            // Never delete other users' elements on a workshared model; purge only what we can edit.
            int notEditable;
            // For example, with 12,500 unused elements the first 10,000 are kept above, and any of
            // those owned by another user are removed here and counted in notEditable.
            var editable = WorksharingGuard.FilterEditable(doc, all, out notEditable);

            int deleted = 0;
            try
            {
                using (var tx = new Transaction(doc, "Model Doctor - Purge Unused"))
                {
                    tx.Start();
                    if (editable.Count > 0)
                    {
                        // deleted is the size of the id collection Delete returns, which can
                        // include dependent elements removed along with the requested ones, so it
                        // may differ from editable.Count.
                        var del = doc.Delete(editable);
                        deleted = del != null ? del.Count : 0;
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                r.Message = "Purge transaction failed: " + ex.Message;
                return r;
            }

            // Continuing the example, capped is 2,500, and SkippedCount adds that to the
            // non-editable count.
            int capped = unused.Count - all.Count;
            r.Success = true;
            r.AffectedCount = deleted;
            r.SkippedCount = capped + notEditable;
            r.Message = "Purged " + deleted + " unused element(s)" +
                        (notEditable > 0 ? "; " + notEditable + " owned by other users were skipped" : "") +
                        (capped > 0 ? "; " + capped + " left over the " + MaxPurge + "-per-pass safety cap - run Purge again to clear them" : "") + ".";
            return r;
        }
    }
}
