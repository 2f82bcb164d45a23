/*
 * Builds the purge table from the elements Revit reports as unused, one row per id, grouped by
 * category, then family, then runtime type. When the unused-elements call is unavailable, the
 * table is marked unsupported and offers only a button that opens the native dialog.
 */
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// Purge candidates (Revit 2024 GetUnusedElements). The table lists what Revit reports as
    /// unused, and Purge acts on ticked rows only.
    ///
    /// Purge-checked goes through the detail action engine, which adds the workshared
    /// ownership guard.
    /// </summary>
    public sealed class UnusedDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "unused"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable
            {
                CheckId = CheckId,
                Title = "Unused / Purgeable",
                Description = "Everything Revit reports as unused. Tick the rows you want gone and purge just those."
            };

            t.Columns.Add(new DetailColumn("Name", "Name"));
            t.Columns.Add(new DetailColumn("Category", "Category", 180));
            t.Columns.Add(new DetailColumn("Family", "Family", 170));
            t.Columns.Add(new DetailColumn("Kind", "Kind", 130));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));

            t.GroupByKeys.Add("Category");
            t.GroupByKeys.Add("Family");
            t.GroupByKeys.Add("Kind");

            t.Actions.Add(new DetailAction("purge_checked", "Purge checked", true, "Deletes only the ticked rows. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            ICollection<ElementId> unused = GetUnused(doc);
            if (unused == null)
            {
                t.Supported = false;
                t.UnsupportedReason = "Listing purgeable elements needs Revit 2024+. On Revit 2023, Revit's own Purge Unused dialog does the job.";
                // No rows can be ticked, so the purge action is swapped for one that needs no
                // selection.
                t.Actions.Clear();
                t.Actions.Add(new DetailAction("open_native_purge", "Open Purge Unused", false, "Opens Revit's built-in Purge Unused dialog.") { NeedsSelection = false });
                return t;
            }

            int done = 0, total = unused.Count;
            foreach (ElementId id in unused)
            {
                // True every 256 elements (256, 512, ...), so cancellation is polled and progress
                // reported at that pace, not per element.
                if ((++done & 255) == 0)
                {
                    // A cancelled build returns the rows gathered so far with Cancelled set.
                    if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; return t; }
                    ctx.Beat(done, total);
                }

                // A row is still added when the element cannot be fetched; its cells read
                // "(deleted)", blank and "(unknown)".
                Element el = null;
                try { el = doc.GetElement(id); } catch { }

                DetailRow r = t.AddRow(global::PelveRio.Core.Utils.IdUtil.ToLong(id));
                r.Set("Name", DetailUtil.NameOf(el));
                r.Set("Category", DetailUtil.CategoryOf(el));
                r.Set("Family", DetailUtil.FamilyOf(el));
                r.Set("Kind", el != null ? el.GetType().Name : "(unknown)");
                r.Set("Id", global::PelveRio.Core.Utils.IdUtil.ToLong(id).ToString());
            }

            // Reports completion, which the loop reports only on multiples of 256.
            ctx.Beat(total, total);
            return t;
        }

        /// <summary>
        /// Document.GetUnusedElements(ISet&lt;ElementId&gt;) exists on 2024+. Resolved by reflection
        /// so a Revit version without it yields null instead of failing.
        /// </summary>
        internal static ICollection<ElementId> GetUnused(Document doc)
        {
            // The exact ISet<ElementId> overload is looked up first. The name-only fallback throws
            // when several public overloads exist, and the catch turns that into null.
            MethodInfo m = null;
            try { m = typeof(Document).GetMethod("GetUnusedElements", new System.Type[] { typeof(System.Collections.Generic.ISet<ElementId>) }); }
            catch { }
            if (m == null)
            {
                try { m = typeof(Document).GetMethod("GetUnusedElements", BindingFlags.Public | BindingFlags.Instance); }
                catch { }
            }
            if (m == null) return null;
            // An empty set is the single argument; a failure in the call also reads as
            // unsupported.
            try { return m.Invoke(doc, new object[] { new HashSet<ElementId>() }) as ICollection<ElementId>; }
            catch { return null; }
        }
    }
}
