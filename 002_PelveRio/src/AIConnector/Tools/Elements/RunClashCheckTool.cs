/*
 * Finds pairs of elements from two category sets whose solid geometry overlaps, without changing
 * the model. Execute resolves each category name to a list of built-in categories and gathers up
 * to MaxElementsPerSide elements per side with CollectSideElements. Then, for each A element, it
 * runs an ElementIntersectsElementFilter over the B ids. Pairs are deduplicated regardless of
 * order, self-hits are skipped when the sides share a category, and the search stops at
 * MaxPairsReported. Elements whose filter or query throws are counted as skipped rather than
 * failing the call.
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
    /// Read-only geometric clash check: does any element of category A actually
    /// solid-intersect (overlap) any element of category B?
    ///
    /// This is Revit's "interference check" expressed as a tool the Pilot can call
    /// from a prompt. Uses ElementIntersectsElementFilter — actual body
    /// intersection, not bounding boxes.
    ///
    /// Caps: 500 elements per category, 200 clash pairs returned.
    ///
    /// What this is NOT:
    ///   - No tolerance bands (hard vs soft clash classification).
    ///   - No clash-group / clash-set semantics from Navisworks.
    ///   - No rule engine — caller decides categories pairwise.
    /// </summary>
    internal static class RunClashCheckTool
    {
        /// <summary>
        /// Cap on collected elements per side, summed across all of that side's resolved
        /// categories.
        /// </summary>
        private const int MaxElementsPerSide = 500;
        /// <summary>
        /// Cap on reported pairs; the search stops as soon as this many are found.
        /// </summary>
        private const int MaxPairsReported   = 200;

        [PilotTool(
            "run_clash_check",
            "Geometric interference check between two Revit categories — finds element pairs whose " +
            "solid bodies overlap. Use for 'check clashes between MEP and structure', 'run a quick " +
            "clash on this view'. NOT a Navisworks replacement: no tolerance bands, no hard/soft " +
            "classification. Returns up toMaxPairsReported (200) clashing pairs. Each side capped at " +
            "MaxElementsPerSide (500) elements — pass scopeToActiveView=true to focus on a single " +
            "view.",
            ReadOnly = true,
            Category = "Elements",
            Summary = "Finds geometric interferences between two Revit categories.")]
        public static async Task<object> Execute(
            [PilotParam("First category (e.g. 'Walls', 'Structural Framing'). OST_* names also accepted.",
                        Required = true)]
            string categoryA,
            [PilotParam("Second category (e.g. 'Pipes', 'Ducts', 'Floors').", Required = true)]
            string categoryB,
            [PilotParam("If true, limit both sides to elements visible in the active view. Default: false.",
                        Required = false)]
            bool scopeToActiveView = false)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };

                // A name that resolves to no built-in category stops the call before any
                // collection. A is checked first, so when both names are unknown only A is
                // reported.
                var bicsA = CategoryResolver.ResolveAliases(categoryA);
                if (bicsA.Count == 0) return new { success = false, error = $"Unknown category '{categoryA}'." };
                var bicsB = CategoryResolver.ResolveAliases(categoryB);
                if (bicsB.Count == 0) return new { success = false, error = $"Unknown category '{categoryB}'." };

                List<Element> elemsA = CollectSideElements(bicsA, doc, scopeToActiveView);
                List<Element> elemsB = CollectSideElements(bicsB, doc, scopeToActiveView);

                // With either side empty there is nothing to intersect. The message names each
                // empty side, joined by a space when both are empty. Example: no Pipes and no
                // Ducts gives "No 'Pipes' elements found. No 'Ducts' elements found."
                if (elemsA.Count == 0 || elemsB.Count == 0)
                {
                    return new {
                        success = true,
                        countA = elemsA.Count,
                        countB = elemsB.Count,
                        clashCount = 0,
                        message = (elemsA.Count == 0 ? $"No '{categoryA}' elements found." : "") +
                                  (elemsA.Count == 0 && elemsB.Count == 0 ? " " : "") +
                                  (elemsB.Count == 0 ? $"No '{categoryB}' elements found." : "")
                    };
                }

                // When the two sides share a category, an element can hit itself;
                // such self-pairs are skipped below.
                bool sameCategoryBothSides = bicsA.Any(bic => bicsB.Contains(bic));

                // The B ids are gathered once and reused as the candidate set for every per-A
                // query. Each query therefore tests only the B elements already collected, not the
                // whole document.
                var elementIdsB = elemsB.Select(e => e.Id).ToList();
                var pairs = new List<(long aId, string aName, long bId, string bName)>();
                var seenForward = new HashSet<string>(StringComparer.Ordinal);
                int skipped = 0;
                bool truncated = false;

                foreach (var elemA in elemsA)
                {
                    // Checked at the top of each outer pass as well as after each added pair. The
                    // inner break only leaves the hit loop, and this check then ends the outer
                    // loop.
                    if (pairs.Count >= MaxPairsReported) { truncated = true; break; }
                    long aId = IdUtil.ToLong(elemA.Id);

                    ElementIntersectsElementFilter filter;
                    // Building the filter from an element can throw, and so can running it. Either
                    // failure counts the A element as skipped and moves on to the next one.
                    try { filter = new ElementIntersectsElementFilter(elemA); }
                    catch { skipped++; continue; }

                    List<ElementId> hits;
                    try
                    {
                        hits = new FilteredElementCollector(doc, elementIdsB)
                            .WherePasses(filter)
                            .ToElementIds()
                            .ToList();
                    }
                    catch { skipped++; continue; }

                    foreach (var bId in hits)
                    {
                        long b = IdUtil.ToLong(bId);
                        if (sameCategoryBothSides && aId == b) continue;

                        // Dedupe symmetric pairs (A∩B and B∩A) with an
                        // order-independent key.
                        string key = aId < b ? $"{aId}_{b}" : $"{b}_{aId}";
                        // Example: A element 7 hitting B element 12 stores key "7_12". If 12 is
                        // also on side A and later hits 7, it builds the same key, Add returns
                        // false, and the pair is not repeated.
                        if (!seenForward.Add(key)) continue;

                        // GetElement is called only for pairs that will be reported; SafeName
                        // handles a null result.
                        var elemB = doc.GetElement(bId);
                        pairs.Add((aId, SafeName(elemA), b, SafeName(elemB)));
                        if (pairs.Count >= MaxPairsReported) { truncated = true; break; }
                    }
                }

                // elementCapA and elementCapB are set when a side holds exactly MaxElementsPerSide
                // elements, the count at which CollectSideElements stops, and are null otherwise.
                return new {
                    success = true,
                    categoryA,
                    categoryB,
                    scope = scopeToActiveView ? "activeView" : "wholeProject",
                    countA = elemsA.Count,
                    countB = elemsB.Count,
                    elementCapA = elemsA.Count == MaxElementsPerSide ? (int?)MaxElementsPerSide : null,
                    elementCapB = elemsB.Count == MaxElementsPerSide ? (int?)MaxElementsPerSide : null,
                    skippedDueToError = skipped,
                    clashCount = pairs.Count,
                    truncated,
                    clashes = pairs.Select(p => new { elementIdA = p.aId, modelNameA = p.aName,
                                                      elementIdB = p.bId, modelNameB = p.bName }).ToList(),
                    message = truncated
                        ? $"Found {pairs.Count}+ clashes (output capped at {MaxPairsReported}). Narrow scope to see the rest."
                        : pairs.Count == 0
                            ? $"No geometric interference between {categoryA} and {categoryB}."
                            : $"Found {pairs.Count} clashing pair(s)."
                };
            }, "run_clash_check");
        }

        /// <summary>
        /// Collects the non-type elements of each category, in list order, into one list. It stops
        /// once MaxElementsPerSide is reached across all categories together, so later categories
        /// in the list can be cut short or left out. When scopeToActiveView is set but there is no
        /// active view, it collects from the whole document.
        /// </summary>
        private static List<Element> CollectSideElements(
            IList<BuiltInCategory> bics, Autodesk.Revit.DB.Document doc, bool scopeToActiveView)
        {
            var result = new List<Element>();
            foreach (var bic in bics)
            {
                FilteredElementCollector col;
                if (scopeToActiveView && doc.ActiveView != null)
                    col = new FilteredElementCollector(doc, doc.ActiveView.Id);
                else
                    col = new FilteredElementCollector(doc);

                col = col.OfCategory(bic).WhereElementIsNotElementType();

                foreach (var el in col)
                {
                    if (result.Count >= MaxElementsPerSide) break;
                    result.Add(el);
                }
                if (result.Count >= MaxElementsPerSide) break;
            }
            return result;
        }

        /// <summary>
        /// Returns null for a missing element or for one whose Name getter throws, so one bad
        /// element does not fail the whole report.
        /// </summary>
        private static string SafeName(Element el)
        {
            if (el == null) return null;
            try { return el.Name; } catch { return null; }
        }
    }
}
