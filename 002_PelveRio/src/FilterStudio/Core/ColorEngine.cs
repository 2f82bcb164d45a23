using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.FilterStudio.Models;
using PelveRio.Core.Utils;
using System.Windows.Media;

namespace PelveRio.FilterStudio.Core
{
    /// <summary>
    /// Every apply and reset runs in its own transaction, so the document must not have one already
    /// open.
    /// </summary>
    public static class ColorEngine
    {
        // Set by ApplyHeatmap when there is a caveat worth telling the user
        // about (currently only the family path).
        // Null when the apply was completely straightforward.
        public static string LastApplyNote { get; private set; }

        /// <summary>
        /// Dispatches heatmap coloring to the right mechanism for the host document:
        ///  - In a project model, colors each element individually.
        ///  - In a family document, colors by category instead.
        /// </summary>
        public static void ApplyHeatmap(Document doc, View view, List<HeatmapItem> data, List<Element> elements, string paramName, Dictionary<long, string> valueMap = null)
        {
            LastApplyNote = null;
            // A missing view, list or parameter name ends the call with no transaction and a
            // cleared note.
            if (view == null || data == null || elements == null || string.IsNullOrEmpty(paramName)) return;

            // In the family editor colouring is done per category - one colour per
            // category = the colour of the value that appears most often among that
            // category's elements.
            bool isFamily = false;
            // If the document type cannot be read, colouring goes per element as in a project.
            try { isFamily = doc != null && doc.IsFamilyDocument; } catch { /* fall through to model path */ }
            if (isFamily)
            {
                ApplyHeatmapFamily(doc, view, data, elements, paramName);
                return;
            }

            // Value name -> Revit colour.
            Dictionary<string, Autodesk.Revit.DB.Color> valueColor = new Dictionary<string, Autodesk.Revit.DB.Color>();
            foreach (HeatmapItem h in data)
            {
                // The first legend row for a value sets its colour; later duplicates are ignored.
                if (!valueColor.ContainsKey(h.ValueName))
                {
                    // Every legend row must carry a brush, or this throws before any transaction
                    // starts.
                    System.Windows.Media.Color mc = h.ColorBrush.Color;
                    valueColor.Add(h.ValueName, new Autodesk.Revit.DB.Color(mc.R, mc.G, mc.B));
                }
            }

            using (Transaction t = new Transaction(doc, "Apply Heatmap"))
            {
                t.Start();
                // Any solid fill is taken here, drafting or model; with none, overrides are still
                // written but empty, which clears that element's colour.
                FillPatternElement solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().
                    FirstOrDefault(p => p.GetFillPattern().IsSolidFill);

                foreach (Element el in elements)
                {
                    if (el == null || !el.IsValidObject) continue;

                    // Use the precomputed value when the caller supplies one (keyed by
                    // element id), otherwise resolve it from the element directly.
                    string val;
                    // Ids absent from the supplied map fall back to reading the parameter live.
                    if (valueMap == null || !valueMap.TryGetValue(IdUtil.ToLong(el.Id), out val))
                        val = SelectionEngine.GetValueForColorize(el, paramName);
                    // Values with no legend row are skipped, leaving whatever override the element
                    // already had.
                    if (!valueColor.ContainsKey(val)) continue;

                    Autodesk.Revit.DB.Color col = valueColor[val];
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    if (solidFill != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(solidFill.Id);
                        ogs.SetSurfaceForegroundPatternColor(col);
                        ogs.SetCutForegroundPatternId(solidFill.Id);
                        ogs.SetCutForegroundPatternColor(col);
                    }

                    view.SetElementOverrides(el.Id, ogs);
                }

                t.Commit();
            }
        }

        /// <summary>
        /// Family-editor path: colours the CATEGORY of each element, using the
        /// colour of the value that is the majority within that category.
        /// </summary>
        // One colour per CATEGORY. Without a solid model fill pattern the
        // surfaces cannot be coloured - then only the edges are, and the note says so.
        private static void ApplyHeatmapFamily(Document doc, View view, List<HeatmapItem> data, List<Element> elements, string paramName)
        {
            Dictionary<string, Autodesk.Revit.DB.Color> valueColor = new Dictionary<string, Autodesk.Revit.DB.Color>();
            foreach (HeatmapItem h in data)
            {
                if (!valueColor.ContainsKey(h.ValueName))
                {
                    System.Windows.Media.Color mc = h.ColorBrush.Color;
                    valueColor.Add(h.ValueName, new Autodesk.Revit.DB.Color(mc.R, mc.G, mc.B));
                }
            }

            // Tally value counts per effective CATEGORY across the colorize set.
            Dictionary<ElementId, Dictionary<string, int>> perCategory = new Dictionary<ElementId, Dictionary<string, int>>();
            foreach (Element el in elements)
            {
                // Unlike the project path, deleted elements are not screened out here.
                if (el == null) continue;
                ElementId cat = FamilyGeometryUtil.GetEffectiveCategoryId(doc, el);
                if (cat == null) continue;

                string val = SelectionEngine.GetValueForColorize(el, paramName);
                // A null value is tested first because a dictionary lookup on a null key throws.
                if (val == null || !valueColor.ContainsKey(val)) continue;

                Dictionary<string, int> counts;
                if (!perCategory.TryGetValue(cat, out counts))
                {
                    counts = new Dictionary<string, int>();
                    perCategory.Add(cat, counts);
                }
                counts[val] = counts.ContainsKey(val) ? counts[val] + 1 : 1;
            }

            // With nothing counted no transaction is opened, and the note says why.
            if (perCategory.Count == 0)
            {
                LastApplyNote = "Nothing to color in this family view.";
                return;
            }

            int mixed = 0, colored = 0;
            bool surfaceFilled = false;
            using (Transaction t = new Transaction(doc, "Apply Heatmap (Family)"))
            {
                t.Start();

                // Only a model-target solid fill can tint 3D surfaces, so drafting fills are not
                // accepted here.
                FillPatternElement solidFill = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(p => p.GetFillPattern().IsSolidFill && p.GetFillPattern().Target == FillPatternTarget.Model);

                surfaceFilled = solidFill != null;

                foreach (KeyValuePair<ElementId, Dictionary<string, int>> kv in perCategory)
                {
                    Dictionary<string, int> counts = kv.Value;
                    if (counts.Count == 0) continue;
                    // A category is counted as mixed when its elements carry two or more distinct
                    // values.
                    if (counts.Count > 1) mixed++;

                    // Majority value wins for this category's single colour slot.
                    string bestVal = counts.OrderByDescending(x => x.Value).First().Key;
                    Autodesk.Revit.DB.Color col = valueColor[bestVal];

                    // Fills the surface when a solid fill exists and always colours
                    // the projection lines.
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    if (solidFill != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(solidFill.Id);
                        ogs.SetSurfaceForegroundPatternColor(col);
                        ogs.SetSurfaceForegroundPatternVisible(true);
                        ogs.SetCutForegroundPatternId(solidFill.Id);
                        ogs.SetCutForegroundPatternColor(col);
                        ogs.SetCutForegroundPatternVisible(true);
                    }
                    ogs.SetProjectionLineColor(col);
                    // Without a surface fill, thicker edges make the colour readable.
                    if (!surfaceFilled)
                    {
                        // Weight 5 widens the edges; if it is rejected the edges keep their colour
                        // at normal weight.
                        try { ogs.SetProjectionLineWeight(5); } catch { /* unsupported -> ignored */ }
                    }

                    try
                    {
                        // Only categories the view accepts are counted as coloured, so the note
                        // may report fewer than were tallied.
                        view.SetCategoryOverrides(kv.Key, ogs);
                        colored++;
                    }
                    catch { /* category not overridable in this view */ }
                }

                t.Commit();
            }

            // Families have no per-element colour, so if a category holds more than
            // one value the user is told which colour was chosen.
            LastApplyNote = mixed > 0
                ? string.Format("Family Editor: Revit allows per-CATEGORY colors only here, not per-element. {0} categor{1} colored. {2} of them {3} more than one '{4}' value — each was given the color of its most common value.{5}",
                    colored, colored == 1 ? "y" : "ies",
                    mixed, mixed == 1 ? "contains" : "contain", paramName,
                    surfaceFilled ? "" : " Colors are applied to element EDGES — a family has no model fill pattern, so Revit cannot tint the surfaces themselves.")
                : string.Format("Family Editor: colored {0} categor{1} by '{2}'. Revit allows per-category colors only in a family, not per-element.{3}",
                    colored, colored == 1 ? "y" : "ies", paramName,
                    surfaceFilled ? "" : " Colors are applied to element EDGES — a family has no model fill pattern, so Revit cannot tint the surfaces themselves.");
        }

        /// <summary>
        /// Removes all graphic overrides - per element in a model, per category in a family.
        /// </summary>
        public static void ResetColors(Document doc, View view, List<Element> elements)
        {
            if (doc == null || view == null || elements == null) return;

            bool isFamily = false;
            // If the document type cannot be read, overrides are cleared per element.
            try { isFamily = doc.IsFamilyDocument; } catch { /* assume model */ }

            // One empty settings object is shared; writing it removes every override on the
            // target.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            using (Transaction t = new Transaction(doc, "Reset Colors"))
            {
                t.Start();
                if (isFamily)
                {
                    HashSet<ElementId> cats = new HashSet<ElementId>();
                    foreach (Element el in elements)
                    {
                        // Unlike the apply path, a null element here is passed straight to the
                        // category lookup.
                        ElementId cat = FamilyGeometryUtil.GetEffectiveCategoryId(doc, el);
                        if (cat == null) continue;
                        // Each category is cleared once even when many elements share it.
                        if (!cats.Add(cat)) continue;
                        try { view.SetCategoryOverrides(cat, ogs); }
                        catch { /* category not overridable in this view */ }
                    }
                }
                else
                {
                    foreach (Element el in elements)
                    {
                        // Null elements and ids the view refuses are passed over; the rest are
                        // still cleared.
                        try { view.SetElementOverrides(el.Id, ogs); }
                        catch { /* ignore per-element failures */ }
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Resolves the coloring key for an element, via SelectionEngine.GetValueForColorize.
        /// </summary>
        public static string GetParamValue(Element e, string paramName)
        {
            return SelectionEngine.GetValueForColorize(e, paramName);
        }
    }
}
