/*
 * Writes sequential text values, such as a prefix plus 1, 2, 3, into one parameter on elements
 * taken from the selection or from a category in the active view. Arguments are normalised and
 * scope is validated before the Revit call. Inside RevitApiBridge.InvokeAsync the elements are
 * resolved, capped and checked against the first element's parameter, then optionally reordered by
 * SortSpatial using positions from Pt. Large runs go through BulkChangeGate, which can stop the
 * write and return the current values instead. The write itself is one transaction with two
 * passes: temporary values first, final numbers second.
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
    /// <summary>Sequentially renumber a parameter (e.g. Mark) across a selection or the active view.</summary>
    internal static class RenumberElementsTool
    {
        /// <summary>
        /// Applied after the elements are resolved, so it covers the whole selection or category
        /// collection.
        /// </summary>
        private const int MaxElements = 2000;

        [PilotTool(
            "renumber_elements",
            "Sequentially renumbers a parameter (default 'Mark') across elements in order. " +
            "Set parameterName, prefix, startNumber, step, and sortBy ('selection', 'leftToRight', 'bottomToTop', 'byLevel'). " +
            "scope: 'selection' (default) or 'activeView' (needs a category). " +
            "Use for den numarala', 'renumber doors by Mark', 'sequential numbering'. " +
            "Two-pass write so existing numbers don't collide. Transaction-wrapped, Ctrl+Z undoable. " +
            "Capped atMaxElements.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Sequentially renumbers a parameter across elements in spatial/selection order.")]
        public static async Task<object> Execute(
            [PilotParam("Parameter to write (default 'Mark').", Required = false)] string? parameterName = "Mark",
            [PilotParam("Prefix before the number (e.g. 'C-', 'D'). Default empty.", Required = false)] string? prefix = "",
            [PilotParam("First number. Default 1.", Required = false)] int startNumber = 1,
            [PilotParam("Step between consecutive elements. Default 1.", Required = false)] int step = 1,
            [PilotParam("Order: 'selection' (default, selection scope), 'leftToRight', 'bottomToTop', 'byLevel'.", Required = false)] string? sortBy = "selection",
            [PilotParam("Scope: 'selection' (default) or 'activeView'.", Required = false)] string? scope = "selection",
            [PilotParam("Category — required when scope='activeView' (e.g. 'Structural Columns', 'Doors').", Required = false)] string? category = null,
            [PilotParam("Required to renumber 25 or more elements. Without it the tool returns the numbers that would be overwritten and changes nothing.", Required = false)] bool confirm = false)
        {
            // A blank name falls back to Mark and a zero or negative step is forced to 1, so
            // numbers always rise; startNumber is kept as given, negatives included.
            if (string.IsNullOrWhiteSpace(parameterName)) parameterName = "Mark";
            if (prefix == null) prefix = "";
            if (step <= 0) step = 1;

            string sc = (scope ?? "selection").Trim().ToLowerInvariant();
            // sortBy is not validated here; an unrecognised value reaches the default branch of
            // SortSpatial and keeps the resolved order.
            string order = (sortBy ?? "selection").Trim().ToLowerInvariant();
            if (sc != "selection" && sc != "activeview")
                return new { success = false, error = "scope must be 'selection' or 'activeView'." };

            return await RevitApiBridge.InvokeAsync(app =>
            {
                UIDocument ui = app.ActiveUIDocument;
                Document? doc = ui?.Document;
                if (doc == null) return (object)new { success = false, error = "No active Revit document." };

                // --- resolve ordered element list ---
                List<Element> elems;
                if (sc == "selection")
                {
                    ICollection<ElementId> selection = ui!.Selection.GetElementIds();
                    if (selection == null || selection.Count == 0)
                        return new { success = false, error = "Nothing selected — select elements or use scope 'activeView' with a category." };
                    // Selected ids whose element cannot be found are dropped, so the element count
                    // can be smaller than the selection.
                    elems = selection.Select(id => doc.GetElement(id)).Where(e => e != null).ToList()!;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(category))
                        return new { success = false, error = "category is required when scope='activeView'." };
                    // One category name may resolve to several built-in categories, and each is
                    // collected from the active view and appended in turn.
                    List<BuiltInCategory> cats = CategoryResolver.ResolveAliases(category!);
                    if (cats.Count == 0) return new { success = false, error = $"Unknown category '{category}'." };

                    elems = new List<Element>();
                    View view = doc.ActiveView!;
                    foreach (BuiltInCategory bic in cats)
                    {
                        // WhereElementIsNotElementType keeps only placed instances, so type
                        // elements of the category are never numbered.
                        foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType())
                            elems.Add(e);
                    }
                }

                if (elems.Count == 0)
                    return (object)new { success = false, error = "No elements resolved for renumbering." };
                if (elems.Count > MaxElements)
                    return new { success = false, count = elems.Count, max = MaxElements, error = $"Element count {elems.Count} exceeds the {MaxElements} cap." };

                ParameterNameResolver resolver = new ParameterNameResolver(parameterName!);

                // verify target param exists + is writable + is text-type
                Parameter? probe = resolver.Lookup(elems[0], doc);
                // Only the first element is probed; a later element missing the parameter or
                // read-only is reported in pass 2 instead of stopping the run.
                if (probe == null) return new { success = false, error = $"Parameter '{parameterName}' not found on the target elements." };
                if (probe.IsReadOnly) return new { success = false, error = $"Parameter '{parameterName}' is read-only." };
                if (probe.StorageType != StorageType.String)
                    return new { success = false, error = $"Parameter '{parameterName}' is not a text parameter (renumber writes text)." };

                // --- spatial / selection order ---
                if (order != "selection") elems = SortSpatial(doc, elems, order);

                // The count, the confirm flag and the threshold 25 go to the gate. When it calls
                // for confirmation, the tool writes nothing and returns the values that would be
                // overwritten.
                if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(elems.Count, confirm, 25))
                {
                    List<string> previews = new List<string>(elems.Count);
                    foreach (Element elem in elems)
                    {
                        string? before = null;
                        // A lookup or read that throws leaves that element's preview entry null
                        // instead of aborting the preview.
                        try { Parameter? p = resolver.Lookup(elem, doc); if (p != null) before = p.AsString(); }
                        catch { }
                        previews.Add(before!);
                    }
                    // Last planned number; for example, 30 elements from 1 with step 2 gives 1 +
                    // 29 × 2 = 59.
                    int last = startNumber + (elems.Count - 1) * step;
                    return DrareRa.Safety.BulkChangeGate.Refuse(
                        "renumber_elements",
                        elems.Count,
                        $"overwrite '{parameterName}' with {(prefix ?? "")}{startNumber} through {(prefix ?? "")}{last}, ordered by '{sortBy}'",
                        DrareRa.Safety.BulkChangeGate.Summarise(previews, 5));
                }

                List<object> results = new List<object>();
                List<object> errors = new List<object>();

                try
                {
                    using (Transaction tx = new Transaction(doc, "Renumber elements"))
                    {
                        tx.Start();

                        // pass 1: temp-prefix to avoid collisions
                        string temp = "__VELMETIX_TMP_" + Guid.NewGuid().ToString("N").Substring(0, 6) + "_";
                        // Each element first gets the temporary prefix plus its list index, so
                        // when pass 2 assigns a number that another listed element held, that
                        // element no longer carries it.
                        for (int i = 0; i < elems.Count; i++)
                        {
                            Parameter? p = resolver.Lookup(elems[i], doc);
                            // Failures in this pass are swallowed, and pass 2 repeats the lookup
                            // and reports the element there.
                            if (p != null && !p.IsReadOnly) { try { p.Set(temp + i.ToString()); } catch { /* ignore */ } }
                        }

                        // pass 2: final numbers
                        for (int i = 0; i < elems.Count; i++)
                        {
                            Element el = elems[i];
                            Parameter? p = resolver.Lookup(el, doc);
                            if (p == null || p.IsReadOnly) { errors.Add(new { elementId = IdUtil.ToLong(el.Id), error = "param missing/readonly" }); continue; }
                            // The number comes from the element's position, not from the success
                            // count; for example, start 10 and step 5 give the fourth element 10 +
                            // 3 × 5 = 25 even if an earlier element failed.
                            string num = (prefix ?? "") + (startNumber + i * step).ToString();
                            try { p.Set(num); results.Add(new { elementId = IdUtil.ToLong(el.Id), number = num }); }
                            catch (Exception ex) { errors.Add(new { elementId = IdUtil.ToLong(el.Id), error = ex.Message }); }
                        }

                        // Both passes share this one transaction, so a single undo reverts
                        // temporary and final values together; an exception escaping it returns
                        // only the error message.
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return new { success = false, error = "Renumber transaction failed: " + ex.Message };
                }

                return (object)new
                {
                    // success needs at least one written number, pass 2 failures are listed in
                    // errors, and sample keeps at most the first 100 results.
                    success = results.Count > 0,
                    parameter = parameterName,
                    sortOrder = order,
                    scope = sc,
                    renumbered = results.Count,
                    failed = errors.Count,
                    first = (prefix ?? "") + startNumber,
                    last = (prefix ?? "") + (startNumber + (results.Count - 1) * step),
                    sample = results.Take(100).ToList(),
                    errors = errors,
                    note = results.Count > 0 ? $"Renumbered {results.Count} element(s) on '{parameterName}' ({prefix}{startNumber}…). Undo with Ctrl+Z." : "No elements were renumbered."
                };
            }, "renumber_elements");
        }

        /// <summary>
        /// Spatial ordering by element location. leftToRight = X then Y; bottomToTop = Y then X;
        /// byLevel = level elevation then X. Falls back to original order when no location.
        /// </summary>
        private static List<Element> SortSpatial(Document doc, List<Element> elements, string order)
        {
            // Keys are recomputed through Pt, and OrderBy is a stable sort, so elements whose
            // rounded keys tie keep their incoming order.
            switch (order)
            {
                case "lefttoright":
                    return elements.OrderBy(e => Round(Pt(e).X)).ThenBy(e => Round(Pt(e).Y)).ToList();
                case "bottomtotop":
                    return elements.OrderBy(e => Round(Pt(e).Y)).ThenBy(e => Round(Pt(e).X)).ToList();
                case "bylevel":
                    // An element with no level, an invalid level id, a non-Level element or a
                    // lookup that throws is keyed at elevation 0, so it sorts among elements on a
                    // level at elevation 0.
                    return elements.OrderBy(e =>
                        {
                            double lvl = 0.0;
                            try
                            {
                                ElementId? lidRaw = e.LevelId;
                                if (lidRaw != null && lidRaw != ElementId.InvalidElementId)
                                {
                                    Element? levelElem = doc.GetElement(lidRaw!);
                                    if (levelElem is Level lv) lvl = lv.Elevation;
                                }
                            }
                            catch { }
                            return Round(lvl);
                        })
                        .ThenBy(e => Round(Pt(e).X)).ToList();
                default: return elements;
            }
        }

        /// <summary>
        /// Rounding to two decimals makes near-equal coordinates tie; for example, X values of
        /// 10.004 and 9.996 both become 10.00, and the secondary key decides.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 2);

        /// <summary>
        /// A point location is used as is and a curve location gives its midpoint; otherwise the
        /// bounding box centre is used. When none exists or one throws, the origin is returned, so
        /// such elements sort as if at (0, 0, 0).
        /// </summary>
        internal static XYZ Pt(Element e)
        {
            try
            {
                if (e.Location is LocationPoint lp && lp.Point != null) return lp.Point;
                if (e.Location is LocationCurve lc && lc.Curve != null) return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return XYZ.Zero;
        }
    }
}
