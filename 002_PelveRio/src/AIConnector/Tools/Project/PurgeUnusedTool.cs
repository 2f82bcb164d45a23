/*
 * Lists, and optionally deletes, the elements Revit reports as unused in the active document.
 * Inside one RevitApiBridge callback, Execute finds Document.GetUnusedElements through reflection,
 * invokes it, and groups the returned ids by category name into a report of at most MaxReportRows
 * rows. Without apply it stops there. With apply it first enforces MaxPurgePerCall and then
 * deletes all unused ids in one transaction. Each failure point, from a missing API method to a
 * failing transaction, returns success=false with a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// purge_unused — wraps Revit 2024+'s Document.GetUnusedElements + Document.Delete.
    /// Default mode is a DRY RUN that reports what would be purged grouped by
    /// category. Pass apply:true to actually delete inside a single named
    /// transaction (undoable with Ctrl+Z). Capped at 2000 per call. The
    /// API method is bound via reflection so the add-in still loads on
    /// Revit 2023 (which has no GetUnusedElements) with a clear message.
    /// </summary>
    internal static class PurgeUnusedTool
    {
        /// <summary>
        /// Enforced only on the apply path; a dry run reports any number of unused elements.
        /// </summary>
        private const int MaxPurgePerCall = 2000;
        /// <summary>
        /// Caps the category rows in the report, not the ids counted or deleted.
        /// </summary>
        private const int MaxReportRows   = 60;

        [PilotTool("purge_unused",
            "Finds (and optionally deletes) unused elements — unused types, families, materials, groups, view templates, etc. — like Revit's Purge Unused. Default is a DRY RUN: reports what would be purged grouped by category, deletes nothing. Pass apply=true to actually purge. Use for 'purge the model', 'what unused families do I have'. Requires Revit 2024+ (older versions get a clear message). Capped atMaxPurgePerCall per call. When apply=true it's transaction-wrapped (Ctrl+Z undoable).",
            ReadOnly = false, Category = "Project",
            Summary  = "Reports or deletes unused elements (Purge Unused; Revit 2024+).")]
        public static async Task<object> Execute(
            [PilotParam("If true, actually delete the unused elements. Default false (dry run — report only).", Required = false)]
            bool apply = false)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, message = "No active Revit document." };

                // Bind GetUnusedElements via reflection (Revit 2024+ only).
                MethodInfo? getUnused = null;
                try
                {
                    // Looked up by name with public-instance flags. If the lookup throws,
                    // getUnused stays null and the unsupported message is returned.
                    getUnused = typeof(Document).GetMethod(
                        "GetUnusedElements",
                        BindingFlags.Public | BindingFlags.Instance);
                }
                catch { }
                if (getUnused == null)
                    return new
                    {
                        success = false,
                        supported = false,
                        message = "Purge Unused via the API requires Revit 2024 or newer. On Revit 2023, use Manage → Purge Unused in the UI."
                    };

                ICollection<ElementId>? unused;
                Dictionary<string, int> byCategory;
                List<object> topRows;
                try
                {
                    // Called with an empty set as its only argument.
                    var nextPass = new HashSet<ElementId>();
                    // A result that is not an ICollection<ElementId> becomes null and is handled
                    // the same as nothing to purge.
                    unused = getUnused.Invoke(doc, new object[] { nextPass }) as ICollection<ElementId>;
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown by the invoked method, so ex.Message here
                    // may be the wrapper's generic message rather than Revit's.
                    return new { success = false, message = "GetUnusedElements failed: " + ex.Message };
                }

                if (unused == null || unused.Count == 0)
                    return new
                    {
                        success = true,
                        unusedFound = 0,
                        applied = false,
                        message = "Nothing to purge — the model has no unused elements Revit can remove."
                    };

                // Group by category name for a human-readable report.
                byCategory = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var id in unused)
                {
                    string catName = "(uncategorized)";
                    try
                    {
                        var el = doc.GetElement(id);
                        // Elements without a category fall back to their .NET type name. A lookup
                        // that throws keeps '(uncategorized)'.
                        catName = el?.Category?.Name ?? SafeTypeName(el);
                    }
                    catch { }
                    // Keys are compared ordinally, so names differing only in case form separate
                    // rows.
                    if (!byCategory.ContainsKey(catName)) byCategory[catName] = 0;
                    byCategory[catName]++;
                }

                // The same topRows feed the dry-run, over-cap and applied responses.
                topRows = byCategory
                    .OrderByDescending(kv => kv.Value)
                    .Take(MaxReportRows)
                    .Select(kv => (object)new { category = kv.Key, count = kv.Value })
                    .ToList();

                // The dry run returns before any transaction is opened, so the document is
                // untouched.
                if (!apply)
                    return new
                    {
                        success = true,
                        applied = false,
                        dryRun = true,
                        unusedFound = unused.Count,
                        topCategories = topRows,
                        message = $"Dry run — {unused.Count} unused element(s) found across " +
                                  $"{byCategory.Count} categor{(byCategory.Count == 1 ? "y" : "ies")}. " +
                                  "Re-issue with apply=true to purge."
                    };

                // Over the cap nothing is deleted; e.g. 2500 unused ids stop here while 2000
                // proceed.
                if (unused.Count > MaxPurgePerCall)
                    return new
                    {
                        success = false,
                        applied = false,
                        unusedFound = unused.Count,
                        cap = MaxPurgePerCall,
                        topCategories = topRows,
                        message = $"{unused.Count} unused elements exceed the {MaxPurgePerCall} per-call cap. " +
                                  "Run Revit's native Purge Unused for a model this size, or purge in stages."
                    };

                int deleted = 0;
                try
                {
                    using (var t = new Transaction(doc, "Purge unused"))
                    {
                        t.Start();
                        // Delete receives the whole collection at once. The returned ids also
                        // include dependent elements Revit removes with them, so deleted can
                        // exceed unusedFound.
                        var deletedIds = doc.Delete(unused);
                        deleted = deletedIds?.Count ?? 0;
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // If Delete or Commit throws, disposing the started transaction rolls it back,
                    // so a failed purge leaves the model unchanged.
                    return new { success = false, message = "Purge transaction failed: " + ex.Message };
                }

                return new
                {
                    success = true,
                    applied = true,
                    unusedFound = unused.Count,
                    alsoDeletedCascade = deleted,
                    topCategories = topRows,
                    message = $"Purged {deleted} unused element(s). Undo with Ctrl+Z."
                };
            }, "purge_unused");
        }

        /// <summary>
        /// Gives a category-less element a readable label; a null element yields '(unknown)'.
        /// </summary>
        private static string SafeTypeName(Element? el)
        {
            try { return el?.GetType().Name ?? "(unknown)"; }
            catch { return "(unknown)"; }
        }
    }
}
