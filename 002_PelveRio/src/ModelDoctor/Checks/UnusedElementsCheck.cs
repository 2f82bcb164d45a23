/*
 * Lists the elements the document reports as unused by calling GetUnusedElements through
 * reflection, without deleting anything. When no such method is found, the result is marked
 * unsupported; when the call throws, its message becomes the ErrorMessage. The returned ids are
 * grouped by category name into a breakdown of at most 60 rows and listed up to 500 items.
 * Cancellation and progress are checked every 1024 ids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;
using Autodesk.Revit.DB;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>Detects purgeable (unused) elements via Document.GetUnusedElements (Revit 2024+, reflection-bound -> degrades to Unsupported on older versions).
    /// Read-only: count + category breakdown only.</summary>
    public sealed class UnusedElementsCheck : IDiagnosticCheck
    {
        /// <summary>
        /// Only the 60 largest categories appear in the breakdown, while Count and the description
        /// still cover every id.
        /// </summary>
        private const int MaxBreakdown = 60;
        private const int MaxItems = 500;

        public string Id { get { return "unused"; } }
        public string Title { get { return "Unused / Purgeable"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Cleanup, FixKind = FixKind.SafeAuto };
            Document doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }

            // GetUnusedElements(ISet<ElementId>) is the documented Revit 2024+ signature; exact-parameter lookup so an
            // unrelated same-named overload can't be mis-selected.
            MethodInfo m = null;
            try { m = typeof(Document).GetMethod("GetUnusedElements", new Type[] { typeof(ISet<ElementId>) }); } catch { }
            // Otherwise fall back to a lookup by name only.
            if (m == null)
            {
                // If several public instance overloads share the name, GetMethod throws
                // AmbiguousMatchException; this is swallowed, m stays null and the check reports
                // unsupported.
                try { m = typeof(Document).GetMethod("GetUnusedElements", BindingFlags.Public | BindingFlags.Instance); } catch { }
            }
            if (m == null)
            {
                d.Supported = false;
                d.UnsupportedReason = "Purge Unused via the API requires Revit 2024+. On Revit 2023, open Details on this card and click Open Purge Unused.";
                d.Description = d.UnsupportedReason;
                return d;
            }

            ICollection<ElementId> unused;
            try
            {
                // Query only, with an empty set; nothing is deleted here.
                var emptySet = new HashSet<ElementId>();
                // A method whose return value is not an ICollection<ElementId> yields null through
                // "as", which is treated as no unused elements.
                unused = m.Invoke(doc, new object[] { emptySet }) as ICollection<ElementId>;
            }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }

            if (unused == null || unused.Count == 0)
            {
                d.Count = 0;
                d.Description = "No unused elements to purge.";
                return d;
            }

            // Count is the full number of unused ids; the item cap does not apply to it.
            d.Count = unused.Count;
            var byCat = new Dictionary<string, int>(StringComparer.Ordinal);
            int processed = 0;
            int totalToScan = unused.Count;
            foreach (var id in unused)
            {
                // Check cancellation and report progress every 1024 elements.
                if ((++processed & 0x3FF) == 0)
                {
                    // The mask 0x3FF makes the test true when processed reaches 1024, 2048 and so
                    // on. Cancellation is not caught here and reaches the caller.
                    ctx.Token.ThrowIfCancellationRequested();
                    if (ctx.SubProgress != null)
                    {
                        try { ctx.SubProgress("Purgeable " + processed + "/" + totalToScan); } catch { }
                    }
                }

                // This label stays in place if GetElement or reading the category throws.
                string cat = "(uncategorized)";
                try
                {
                    Element e = doc.GetElement(id);
                    // Elements without a category are grouped by their .NET type name; a null
                    // element gives "(unknown)".
                    cat = (e != null && e.Category != null) ? e.Category.Name : SafeTypeName(e);
                }
                catch { }
                int c;
                byCat.TryGetValue(cat, out c);
                byCat[cat] = c + 1;
                if (d.Items.Count < MaxItems)
                    d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(id), Category = cat });
            }
            foreach (var kv in byCat.OrderByDescending(k => k.Value).Take(MaxBreakdown))
                d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));
            // One category reads "category"; zero or more than one reads "categories".
            d.Description = unused.Count + " unused element(s) across " + byCat.Count + " categor" + (byCat.Count == 1 ? "y" : "ies") + ".";
            return d;
        }

        /// <summary>
        /// Returns "(unknown)" for null or on any exception.
        /// </summary>
        private static string SafeTypeName(Element el) { try { return el != null ? el.GetType().Name : "(unknown)"; } catch { return "(unknown)"; } }
    }
}
