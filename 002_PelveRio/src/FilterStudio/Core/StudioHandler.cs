/*
 * Carries out Filter Studio's requests on the active Revit document: deleting, removing, applying
 * and selecting by view filters, rule-based searches and selection sets, and heatmap colours,
 * filters and legends. Execute reads the one stored request, together with whatever view models
 * are in ActiveFilterManagerVM, ActiveSmartSelectVM and ActiveVisualsVM at the moment Revit runs
 * it. Model changes made here go through InTx transactions; heatmap colouring and reset are left
 * to ColorEngine. An exception from any branch is caught once in Execute and shown as an error
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Models;
using PelveRio.FilterStudio.ViewModels;

namespace PelveRio.FilterStudio.Core
{
    /// <summary>
    /// Does Filter Studio's model work on Revit's API thread. A view model records itself and sets
    /// <see cref="Request"/>; setting a request raises the window's external event, and Revit then
    /// calls <see cref="Execute"/>.
    /// </summary>
    public class StudioHandler : IExternalEventHandler
    {
        public enum RequestType
        {
            EditFilterRules, DeleteFilters, RemoveFiltersFromView, SelectFilterElements, ApplyFilterChanges,
            SaveSelectionSet, SmartSelect, IsolateSelection, ApplyHeatmap, ResetColor, CreateFiltersFromHeatmap, CreateLegend
        }

        /// <summary>Set by the window that owns the external event.</summary>
        public ExternalEvent Event { get; set; }

        /// <summary>
        /// Only the latest value is stored, so if two requests are set before Revit calls Execute,
        /// only the later one is handled.
        /// </summary>
        private RequestType _request;
        public RequestType Request
        {
            get => _request;
            // The event is raised on every assignment, even when the same value is set again. With
            // no event attached, the value is stored but nothing runs.
            set { _request = value; Event?.Raise(); }
        }

        public FilterManagerVM ActiveFilterManagerVM { get; set; }
        public SmartSelectVM ActiveSmartSelectVM { get; set; }
        public VisualsVM ActiveVisualsVM { get; set; }

        public string GetName() => "VELMETIX Filter Studio";

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // With no open document, nothing runs and no dialog is shown.
            if (doc == null) return;
            View view = doc.ActiveView;
            try
            {
                switch (Request)
                {
                    case RequestType.EditFilterRules:
                        // PostCommand only queues Revit's own Filters command; the dialog opens
                        // after Execute returns.
                        app.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Filters));
                        break;
                    case RequestType.DeleteFilters:
                        // All marked filters are deleted in one call inside one transaction, so a
                        // single undo brings them back.
                        InTx(doc, "Delete Filters", () => doc.Delete(Filters().Select(f => f.Id).ToList()));
                        break;
                    case RequestType.RemoveFiltersFromView:
                        // Filters that are not applied to the active view are skipped.
                        InTx(doc, "Remove Filters from View", () => { foreach (var f in Filters()) if (view.IsFilterApplied(f.Id)) view.RemoveFilter(f.Id); });
                        break;
                    case RequestType.SelectFilterElements:
                        uidoc.Selection.SetElementIds(ElementsPassing(doc, view, Filters()));
                        break;
                    case RequestType.ApplyFilterChanges:
                        InTx(doc, "Apply Filter Changes", () => ApplyFilterChanges(view));
                        break;
                    case RequestType.SaveSelectionSet:
                        SaveSelectionSet(doc, uidoc);
                        break;
                    case RequestType.SmartSelect:
                        uidoc.Selection.SetElementIds(SmartSearch(doc, uidoc));
                        break;
                    case RequestType.IsolateSelection:
                        var ids = SmartSearch(doc, uidoc);
                        if (ids.Count > 0)
                            InTx(doc, "Isolate Selection", () => view.IsolateElementsTemporary(ids));
                        break;
                    case RequestType.ApplyHeatmap:
                        ApplyHeatmap(doc, view);
                        break;
                    case RequestType.ResetColor:
                        ResetColors(doc, view);
                        break;
                    case RequestType.CreateFiltersFromHeatmap:
                        InTx(doc, "Create Filters from Colors", () => CreateFiltersFromHeatmap(doc, view));
                        break;
                    case RequestType.CreateLegend:
                        CreateLegend(doc, uidoc);
                        break;
                }
            }
            catch (Exception ex)
            {
                // When a body throws inside InTx, Commit is skipped and the undisposed transaction
                // is rolled back as the using block disposes it. Only the message is shown.
                StudioDialog.Show("VELMETIX Filter Studio", "The action failed", ex.Message, DialogKind.Error);
            }
        }

        private void ApplyHeatmap(Document doc, View view)
        {
            var vm = ActiveVisualsVM;
            // SelectedParameter may be null, and then a null name is passed on. A non-empty
            // LastApplyNote left by the call is shown as information.
            ColorEngine.ApplyHeatmap(doc, view, vm.HeatmapData.ToList(), vm.GetHeatmapElements(), vm.SelectedParameter?.Name, vm.GetHeatmapValueMap());
            if (!string.IsNullOrEmpty(ColorEngine.LastApplyNote))
                StudioDialog.Show("VELMETIX Filter Studio", "Colors applied", ColorEngine.LastApplyNote, DialogKind.Info);
        }

        private void ResetColors(Document doc, View view) => ColorEngine.ResetColors(doc, view, ActiveVisualsVM.GetCurrentTargetElements());

        /// <summary>
        /// Runs Start, then the body, then Commit. If the body throws, the changes are not
        /// committed. Each name gets the "Filter Studio - " prefix, which is what shows in Revit's
        /// undo list.
        /// </summary>
        private static void InTx(Document doc, string name, Action body)
        {
            using (var t = new Transaction(doc, "Filter Studio - " + name))
            {
                t.Start();
                body();
                t.Commit();
            }
        }

        /// <summary>
        /// With no filter manager attached, an empty list is used, so the filter requests act on no
        /// filters.
        /// </summary>
        private List<FilterWrapper> Filters() => ActiveFilterManagerVM?.FiltersToProcess ?? new List<FilterWrapper>();

        /// <summary>
        /// Brings the view in line with the check boxes of every listed filter, not only the marked
        /// ones. An unticked Applied removes the filter and skips its other flags. A ticked one
        /// adds the filter if needed, then sets its visibility and enabled state.
        /// </summary>
        private void ApplyFilterChanges(View view)
        {
            foreach (var f in ActiveFilterManagerVM.Filters)
            {
                bool applied = view.IsFilterApplied(f.Id);
                if (!f.IsAppliedInView)
                {
                    if (applied) view.RemoveFilter(f.Id);
                    continue;
                }
                if (!applied) view.AddFilter(f.Id);
                view.SetFilterVisibility(f.Id, f.IsVisibleInView);
                view.SetIsFilterEnabled(f.Id, f.IsEnabledInView);
            }
        }

        /// <summary>Elements of the view that pass any of the given filters' rules.</summary>
        private static List<ElementId> ElementsPassing(Document doc, View view, List<FilterWrapper> filters)
        {
            var ids = new List<ElementId>();
            foreach (var f in filters)
            {
                // Ids that don't resolve to a parameter filter, such as selection filters, are
                // skipped.
                if (!(doc.GetElement(f.Id) is ParameterFilterElement pfe)) continue;
                var cats = pfe.GetCategories();
                ElementFilter rules = pfe.GetElementFilter();
                foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
                {
                    // An element must belong to one of the filter's categories; a filter with no
                    // rules then accepts every such element.
                    if (e.Category == null || !cats.Contains(e.Category.Id)) continue;
                    if (rules == null || rules.PassesFilter(e)) ids.Add(e.Id);
                }
            }
            // An element that passes two filters is added twice, and Distinct removes the repeat.
            return ids.Distinct().ToList();
        }

        /// <summary>Host matches of the rule set; matches in links are counted and reported, since linked elements can't be selected.</summary>
        private List<ElementId> SmartSearch(Document doc, UIDocument uidoc)
        {
            var vm = ActiveSmartSelectVM;
            var cats = vm.GetSelectedCategories();
            var rules = vm.BuildEffectiveRules();
            var ids = SelectionEngine.SearchElementsMultiRule(doc, uidoc, vm.SelectedScope, cats, rules, vm.MatchAll);
            if (vm.IncludeLinks)
            {
                // Link matches are only counted. The dialog appears only when at least one is
                // found, and the host ids are returned either way.
                int inLinks = SelectionEngine.SearchLinksMultiRule(doc, cats, rules, vm.MatchAll).Count;
                if (inLinks > 0)
                    StudioDialog.Show("VELMETIX Filter Studio", ids.Count + " found in this model, " + inLinks + " in links",
                        "Elements in linked models can't be selected from the host; only this model's matches are selected.", DialogKind.Info);
            }
            return ids;
        }

        private void SaveSelectionSet(Document doc, UIDocument uidoc)
        {
            string name = ActiveSmartSelectVM.PendingSetName;
            var ids = uidoc.Selection.GetElementIds();
            // The current selection takes priority; only an empty selection falls back to running
            // the current Smart Select rules.
            if (ids.Count == 0) ids = SmartSearch(doc, uidoc);
            InTx(doc, "Save Selection Set", () =>
            {
                // A selection filter whose name matches exactly is reused and its members are
                // replaced, so saving under an existing name overwrites that set.
                var existing = new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement))
                    .Cast<SelectionFilterElement>().FirstOrDefault(s => s.Name == name);
                var set = existing ?? SelectionFilterElement.Create(doc, name);
                set.SetElementIds(ids);
            });
        }

        /// <summary>One filter per heatmap value ("Parameter = value"), added to the view in the value's colour.</summary>
        private void CreateFiltersFromHeatmap(Document doc, View view)
        {
            var vm = ActiveVisualsVM;
            string paramName = vm.SelectedParameter?.Name;
            Element sample = vm.GetHeatmapElements().FirstOrDefault();
            Parameter p = sample?.LookupParameter(paramName ?? "");
            // The parameter is looked up on the first heatmap element only. Without such an
            // element carrying it, or without a selected category, no filters are made.
            if (p == null || vm.SelectedCategory == null) return;
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Select(e => e.Name).ToList();
            ElementId solid = SolidFill(doc);
            foreach (HeatmapItem item in vm.HeatmapData)
            {
                // Braces become parentheses, since Revit does not allow them in element names. For
                // example, Walls, Mark and value {A} give "Walls - Mark = (A)".
                string name = (vm.SelectedCategory.Name + " - " + paramName + " = " + item.ValueName).Replace("{", "(").Replace("}", ")");
                // Names are read once before the loop, and those already in the document are
                // skipped, so a rerun adds filters only for new values.
                if (existing.Contains(name)) continue;
                var rule = ParameterFilterRuleFactory.CreateEqualsRule(p.Id, item.ValueName ?? "");
                var filter = ParameterFilterElement.Create(doc, name, new[] { vm.SelectedCategory.Id }, new ElementParameterFilter(rule));
                view.AddFilter(filter.Id);
                view.SetFilterOverrides(filter.Id, Override(item, solid));
            }
        }

        private static OverrideGraphicSettings Override(HeatmapItem item, ElementId solid)
        {
            // Only R, G and B are copied; Revit colours have no alpha.
            var c = item.ColorBrush.Color;
            var color = new Color(c.R, c.G, c.B);
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternColor(color);
            // With no solid fill pattern in the document, only the colours are set.
            if (solid != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solid);
                ogs.SetCutForegroundPatternId(solid);
            }
            return ogs;
        }

        private static ElementId SolidFill(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

        /// <summary>
        /// Legend views can't be made from nothing, so an existing legend is duplicated, renamed,
        /// and given one coloured swatch and label per heatmap value, in columns of
        /// LegendMaxRows when LegendSplit is on.
        /// </summary>
        private void CreateLegend(Document doc, UIDocument uidoc)
        {
            var vm = ActiveVisualsVM;
            // The first non-template legend view the collector finds becomes the copy source.
            View source = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);
            if (source == null)
            {
                StudioDialog.Show("VELMETIX Filter Studio", "No legend view to start from",
                    "Revit can only copy legends. Create one legend view (View > Legends), then try again.", DialogKind.Warning);
                return;
            }
            var regionType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).FirstElementId();
            var textType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            ElementId solid = SolidFill(doc);
            View legend = null;
            InTx(doc, "Create Legend", () =>
            {
                legend = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as View;
                // Setting Name throws if another view already has that name; the exception ends
                // the transaction and reaches Execute's error dialog.
                legend.Name = vm.LegendName;
                legend.Scale = Math.Max(1, vm.LegendScale);
                // Sizes grow with the view scale so swatches keep their printed size. At scale
                // 100, a swatch is 2 feet wide, the gap is 1 foot and a column is 24 feet.
                double size = 0.02 * legend.Scale, gap = size * 0.5, colWidth = size * 12;
                // Without splitting, rows is int.MaxValue, so every item stays in column 0.
                int rows = vm.LegendSplit ? Math.Max(1, vm.LegendMaxRows) : int.MaxValue;
                int i = 0;
                foreach (HeatmapItem item in vm.HeatmapData)
                {
                    // Integer division picks the column and the remainder picks the row. With 25
                    // rows, item 30 goes to column 1, row 5, so x = colWidth and y = -5 × (size +
                    // gap).
                    double x = (i / rows) * colWidth, y = -(i % rows) * (size + gap);
                    var loop = new CurveLoop();
                    var a = new XYZ(x, y, 0); var b = new XYZ(x + size, y, 0);
                    var c = new XYZ(x + size, y + size, 0); var d = new XYZ(x, y + size, 0);
                    loop.Append(Line.CreateBound(a, b)); loop.Append(Line.CreateBound(b, c));
                    loop.Append(Line.CreateBound(c, d)); loop.Append(Line.CreateBound(d, a));
                    var region = FilledRegion.Create(doc, regionType, legend.Id, new List<CurveLoop> { loop });
                    legend.SetElementOverrides(region.Id, Override(item, solid));
                    // The label starts one gap to the right of the swatch's top-right corner and
                    // shows the value with its count, such as "Concrete (12)".
                    TextNote.Create(doc, legend.Id, new XYZ(x + size + gap, y + size, 0), item.ValueName + " (" + item.Count + ")", textType);
                    i++;
                }
            });
            // This line is reached only after the transaction commits; the view is activated
            // outside it.
            if (legend != null) uidoc.ActiveView = legend;
        }
    }
}
