using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Select / isolate / reveal elements from the addin UI. Reuses the same
    /// IdUtil parsing the selection utilities use so stored ids round-trip.
    /// </summary>
    internal static class RevitSelectionUtil
    {
        /// <summary>Parses ids and keeps only those that still resolve in the document.</summary>
        public static List<ElementId> ToValidIds(Document? doc, IEnumerable<long> ids)
        {
            var valid = new List<ElementId>();
            if (doc is null || ids is null) return valid;
            foreach (long raw in ids)
            {
                // An id of 0 is treated as "no id", the same as in the CSV export.
                if (raw == 0) continue;
                ElementId id = IdUtil.FromLong(raw);
                if (id == null || id == ElementId.InvalidElementId) continue;
                // Ids of deleted elements resolve to null and are dropped. Exceptions from lookup
                // skip that single id only.
                try { if (doc.GetElement(id) is not null) valid.Add(id); }
                catch { /* id gone / not supported by doc */ }
            }
            return valid;
        }

        /// <summary>Selects the elements and frames their bounding box in the active view.</summary>
        public static void Select(UIDocument? uidoc, Document? doc, IEnumerable<long> ids)
        {
            if (uidoc is null) return;
            var valid = ToValidIds(doc, ids);
            try
            {
                uidoc.Selection.SetElementIds(valid);
                uidoc.ShowElements(valid);
                uidoc.RefreshActiveView();
            }
            catch { /* zoom best-effort */
                try { uidoc.Selection.SetElementIds(valid); uidoc.RefreshActiveView(); }
                catch { /* even plain selection failed */ }
            }
        }

        /// <summary>
        /// Temporarily isolates the given elements in the ACTIVE view (a reversible
        /// view-level op — no model change). Then refreshes the selection so the
        /// user sees the same elements highlighted.
        /// </summary>
        public static void Isolate(UIDocument? uidoc, Document? doc, IEnumerable<long> ids)
        {
            if (doc is null) return;
            var valid = ToValidIds(doc, ids);
            // An empty list returns before any transaction starts, so the view is left untouched.
            if (valid.Count == 0) return;

            var view = doc.ActiveView;
            if (view is null) return;

            try
            {
                // Changing the view's temporary mode needs an open transaction. Disposing without
                // Commit rolls it back.
                using var t = new Transaction(doc, "Model Doctor - Isolate");
                t.Start();
                view.IsolateElementsTemporary(valid);
                t.Commit();

                // The selection is set only after a successful commit. A null uidoc still isolates
                // but skips the highlight.
                uidoc?.Selection.SetElementIds(valid);
                uidoc?.RefreshActiveView();
            }
            catch { /* best-effort */ }
        }

        /// <summary>Clears a prior temporary isolate on the active view.</summary>
        public static void ResetIsolate(Document? doc)
        {
            var view = doc?.ActiveView;
            if (view is null) return;
            try
            {
                using var t = new Transaction(doc!, "Model Doctor - Reset Isolate");
                t.Start();
                // Only the temporary hide/isolate mode is cleared. Other temporary view modes stay
                // as they are.
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                t.Commit();
            }
            catch { /* best-effort */ }
        }
    }
}
