#nullable enable
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// External-event handler that lets the user pick elements in Revit, limited
    /// to the categories in <see cref="CategoryFilter"/>. In append mode the
    /// existing selection is kept and new picks are added. The prompt names the
    /// categories and tells the user to press Finish or Esc when done.
    /// </summary>
    public class FormworkPickerEventHandler : IExternalEventHandler
    {
        public IList<ElementId> Result { get; private set; } = new List<ElementId>();
        public IList<ElementId> ExistingSelection { get; set; } = new List<ElementId>();
        public IList<BuiltInCategory>? CategoryFilter { get; set; }
        public bool AppendMode { get; set; }

        /// <summary>True when the pick was cancelled
        /// (<see cref="Autodesk.Revit.Exceptions.OperationCanceledException"/>) or there was no
        /// active document. In append mode the prior selection is kept.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>Non-null when <see cref="Execute"/> caught an error.</summary>
        public string? ErrorMessage { get; private set; }

        /// <summary>
        /// Invoked on every return path of <see cref="Execute"/>: normal
        /// completion, cancel, or exception. Exceptions it throws are swallowed.
        /// </summary>
        public Action? OnCompleted { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                // Both flags are reset on every run, because the handler instance is reused
                // between raises.
                Cancelled = false;
                ErrorMessage = null;

                UIDocument? uidoc = app?.ActiveUIDocument;
                if (uidoc == null)
                {
                    // With no active UI document the run counts as a cancel, and Result is left as
                    // it was from the previous run.
                    Cancelled = true;
                    return;
                }

                CategorySelectionFilter filter = new CategorySelectionFilter(CategoryFilter);
                IList<Reference>? refs;
                try
                {
                    refs = uidoc.Selection.PickObjects(
                        Autodesk.Revit.UI.Selection.ObjectType.Element,
                        filter,
                        BuildPrompt(CategoryFilter));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Cancelled = true;
                    // In append mode Esc keeps the earlier selection, so cancelling never loses
                    // ids the user already had. Outside append mode the result is empty.
                    Result = AppendMode
                        ? ExistingSelection?.ToList() ?? new List<ElementId>()
                        : new List<ElementId>();
                    return;
                }

                // Merge: append-mode keeps previously-picked ids.
                HashSet<ElementId> idSet = new HashSet<ElementId>();
                if (AppendMode && ExistingSelection != null)
                    foreach (ElementId id in ExistingSelection) idSet.Add(id);

                if (refs != null)
                    foreach (Reference? r in refs)
                        if (r?.ElementId != null)
                            idSet.Add(r.ElementId);

                Result = idSet.ToList();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // After an error Result is emptied, even in append mode.
                Result = new List<ElementId>();
            }
            finally
            {
                try { OnCompleted?.Invoke(); }
                catch { }
            }
        }

        public string GetName() => "PelveRio.Formwork.Picker";

        // ─── Filters / prompts / helpers ─────────────────────────────────────

        private class CategorySelectionFilter : ISelectionFilter
        {
            private readonly HashSet<int> _allowedCategoryIds;

            public CategorySelectionFilter(IList<BuiltInCategory>? cats)
            {
                _allowedCategoryIds = new HashSet<int>();
                // A null filter leaves the set empty, so no element can be picked, even though the
                // prompt then says "Select elements".
                if (cats == null) return;
                foreach (BuiltInCategory cat in cats)
                    _allowedCategoryIds.Add((int)cat);
            }

            public bool AllowElement(Element elem)
            {
                if (elem == null) return false;
                Category? cat = elem.Category;
                if (cat == null) return false;
                int catId;
                // The id is narrowed to int to match the BuiltInCategory values, which are
                // negative ints. If conversion fails the element is rejected.
                try { catId = (int)IdUtil.ToLong(cat.Id); }
                catch { return false; }
                return _allowedCategoryIds.Contains(catId);
            }

            /// <summary>
            /// Returning false rejects sub-element references, so only whole elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private static string BuildPrompt(IList<BuiltInCategory>? cats)
        {
            if (cats == null || cats.Count == 0) return "Select elements for formwork calculation";
            if (cats.Count == 1)
                return "Select " + CategoryLabel(cats[0]) + " — press Finish or Esc when done";
            return "Select " + string.Join(", ", cats.Select(CategoryLabel)) + " — press Finish or Esc when done";
        }

        private static string CategoryLabel(BuiltInCategory bic)
        {
            switch (bic)
            {
                case BuiltInCategory.OST_Walls: return "Walls";
                case BuiltInCategory.OST_Floors: return "Floors";
                case BuiltInCategory.OST_StructuralFraming: return "Framing";
                case BuiltInCategory.OST_StructuralColumns: return "Columns";
                case BuiltInCategory.OST_StructuralFoundation: return "Foundations";
                case BuiltInCategory.OST_Stairs: return "Stairs";
                case BuiltInCategory.OST_Ramps: return "Ramps";
                // Categories without a label fall back to the enum name, so OST_GenericModel shows
                // as "GenericModel".
                default: return bic.ToString().Replace("OST_", "");
            }
        }
    }
}
