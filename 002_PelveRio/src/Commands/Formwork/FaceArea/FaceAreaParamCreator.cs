using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.Commands.Formwork.FaceArea
{
    /// <summary>
    /// Creates the shared parameter that Surface Area writes, directly from inside the command so a
    /// fresh model can be prepared without opening the Manage tool first.
    /// </summary>
    internal static class FaceAreaParamCreator
    {
        public const string DefaultParamName = "SA_SurfaceArea";

        /// <summary>Pinned GUID for the default parameter.</summary>
        private static readonly Guid DefaultParamGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F9A11");

        /// <summary>
        /// Each of these characters makes ValidateName reject the whole name; the check runs on the
        /// trimmed name, so leading or trailing spaces are never the reason.
        /// </summary>
        private static readonly char[] IllegalNameChars = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        /// <summary>
        /// Compared case-insensitively against the trimmed name, so "area" and " Area " are both
        /// rejected.
        /// </summary>
        private static readonly string[] ReservedNames =
        {
            "Area", "Volume", "Length", "Width", "Height", "Thickness", "Perimeter", "Mark", "Comments",
            "Level", "Family", "Type", "Family and Type", "Phase Created", "Phase Demolished",
        };

        /// <summary>Surface elements the parameter must bind to. Categories the document does not know
        /// or that do not accept bound parameters are skipped, so a model containing no roofs still
        /// succeeds.</summary>
        private static List<BuiltInCategory> BaselineCategories() => new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_GenericModel,
        };

        /// <summary>True when a parameter with this name is already bound in the model, in either
        /// form — project parameter or shared parameter.</summary>
        public static bool IsBound(Document doc, string name)
        {
            // A missing document or a blank name counts as not bound rather than throwing.
            if (doc == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    // Matching ignores case, so "sa_surfacearea" counts as bound when
                    // "SA_SurfaceArea" exists.
                    if (def != null && string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Stricter than IsBound: the parameter exists AND is an instance parameter carrying
        /// the Area spec. A parameter that exists but fails either condition is not reusable as-is and
        /// must not be offered as a candidate.</summary>
        public static bool IsAreaInstanceParam(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null || !string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only instance bindings qualify; a type binding with the same name and the
                    // Area spec is passed over and the loop moves on to later entries.
                    if (it.Current is InstanceBinding)
                    {
                        // GetDataType can throw on some definitions; that one entry is skipped and
                        // the search continues.
                        try { if (def.GetDataType() == SpecTypeId.Area) return true; }
                        catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>Revit's own parameter-name rules. Returns an English reason, or null when valid.</summary>
        public static string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Enter a name for the parameter.";
            // Trimming happens after the blank check, so every later rule, including the 255
            // limit, measures the trimmed text.
            name = name.Trim();
            if (name.Length > 255) return "Parameter names are limited to 255 characters.";

            int bad = name.IndexOfAny(IllegalNameChars);
            // Only the first illegal character found is named, even when the name has several.
            if (bad >= 0) return $"Revit does not allow '{name[bad]}' in a parameter name. Avoid  \\ : {{ }} [ ] | ; < > ? ` ~";

            foreach (string reserved in ReservedNames)
                if (string.Equals(name, reserved, StringComparison.OrdinalIgnoreCase))
                    return $"'{name}' is a built-in Revit parameter on these categories, and Revit will not create a project parameter that shadows it. Pick a distinct name such as '{DefaultParamName}'.";

            return null;
        }

        /// <summary>Never pre-check for a duplicate name; the caller decides what an existing parameter
        /// means. A failed creation surfaces the real provider error instead of a generic message.</summary>
        public static bool Create(Document doc, string name, IEnumerable<ElementId> extraCategoryIds, out string error)
        {
            error = null;
            if (doc == null) { error = "No active document."; return false; }
            if (string.IsNullOrWhiteSpace(name)) { error = "Parameter name is empty."; return false; }
            // The trimmed name is what gets created and what the default-name GUID test compares
            // against.
            name = name.Trim();

            try
            {
                List<ElementId> catIds = ResolveCategories(doc, extraCategoryIds);
                // An empty list means no baseline or extra category exists here as a model
                // category that takes bound parameters, so nothing would be bound.
                if (catIds.Count == 0)
                {
                    error = "None of the surface categories (Walls, Floors, Roofs, Structural Framing, ...) accept bound parameters in this document.";
                    return false;
                }

                ParameterEntry entry = new ParameterEntry
                {
                    Name = name,
                    // Pinned GUID only for the default name.
                    Guid = string.Equals(name, DefaultParamName, StringComparison.OrdinalIgnoreCase)
                        ? DefaultParamGuid : (Guid?)null,
                    ParameterType = "Area",
                    IsInstance = true,
                    GroupUnder = "Dimensions",
                    Visible = true,
                    UserModifiable = true,
                    Description = "Total picked face area written by VELMETIX Tools Surface Area",
                };

                bool ok;
                using (Transaction t = new Transaction(doc, "VELMETIX Create " + name))
                {
                    t.Start();
                    // The service fills error itself; a false result rolls back so no half-bound
                    // parameter stays in the model.
                    ok = ProjectParamService.CreateProjectParameter(doc, entry, catIds, out error);
                    if (ok) t.Commit(); else t.RollBack();
                }
                return ok;
            }
            catch (Exception ex)
            {
                // Exceptions from resolving categories or from the transaction become the returned
                // message instead of escaping to the caller.
                error = ex.Message;
                return false;
            }
        }

        private static List<ElementId> ResolveCategories(Document doc, IEnumerable<ElementId> extraCategoryIds)
        {
            List<ElementId> list = new List<ElementId>();
            HashSet<ElementId> seen = new HashSet<ElementId>();

            // Baseline categories come first and extras follow, so the order of ids is stable and
            // the HashSet drops any extra that repeats a baseline category.
            foreach (BuiltInCategory bic in BaselineCategories())
            {
                Category cat = null;
                try { cat = Category.GetCategory(doc, bic); }
                catch { }
                if (Accepts(cat) && seen.Add(cat.Id)) list.Add(cat.Id);
            }

            if (extraCategoryIds != null)
            {
                foreach (ElementId cid in extraCategoryIds)
                {
                    // Null and invalid ids are skipped without error, so callers can pass
                    // unfiltered selections.
                    if (cid == null || cid == ElementId.InvalidElementId) continue;
                    Category cat = null;
                    try { cat = Category.GetCategory(doc, cid); }
                    catch { }
                    if (Accepts(cat) && seen.Add(cat.Id)) list.Add(cat.Id);
                }
            }

            return list;
        }

        private static bool Accepts(Category cat)
        {
            if (cat == null) return false;
            // Annotation and analytical categories are refused even when they allow bound
            // parameters.
            try { return cat.AllowsBoundParameters && cat.CategoryType == CategoryType.Model; }
            catch { return false; }
        }
    }
}
