using System;
using System.Collections.Generic;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Creates the Formwork area parameter. It is one project-wide, instance-bound,
    /// Area-typed parameter, bound to every category Formwork can target.
    /// </summary>
    internal static class FormworkParamCreator
    {
        /// <summary>The default name of the Formwork area parameter.</summary>
        public const string DefaultParamName = "FW_FormworkArea";

        /// <summary>Fixed GUID used when the parameter is created under
        /// <see cref="DefaultParamName"/>.</summary>
        private static readonly System.Guid DefaultParamGuid =
            new System.Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F9B11");

        /// <summary>Human-readable list of the categories the parameter is bound to.</summary>
        public const string ScopeSummary =
            "Walls, Floors, Structural Framing, Structural Columns, Structural Foundations, "
            + "Stairs, Ramps and Generic Models - every category Formwork can target, plus "
            + "the DirectShapes it creates.";

        private static List<BuiltInCategory> FormworkCategories()
        {
            // Every category Formwork can write to.
            return new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFoundation,
                BuiltInCategory.OST_Stairs,
                BuiltInCategory.OST_Ramps,
                BuiltInCategory.OST_GenericModel,
            };
        }

        /// <summary>True when the project already binds a parameter of this name.
        /// The name is compared case-insensitively.</summary>
        public static bool IsBound(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return false;

            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    // Names match case-insensitively, so a binding named 'fw_formworkarea' also
                    // blocks 'FW_FormworkArea'.
                    if (def != null && string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }

            // Any API failure during the scan also gives false, so this cannot be used to prove
            // that a name is absent.
            return false;
        }

        /// <summary>True when a binding of this name exists *and* is an instance
        /// binding of data type Area. A same-named binding of another kind is bound,
        /// but Formwork cannot use it.</summary>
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
                    if (def == null
                        || !string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A type binding with the matching name is skipped. Only instance bindings
                    // count.
                    if (!(it.Current is InstanceBinding)) continue;
                    try
                    {
                        // GetDataType can throw for some definitions. The failure is caught here
                        // per binding, so the scan carries on with the rest.
                        if (def.GetDataType() == SpecTypeId.Area)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>A non-empty error when <paramref name="name"/> cannot be created,
        /// null when it is acceptable. The dialog uses it to say which rule was broken.</summary>
        public static string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Enter a name for the parameter.";

            // The length and character checks apply to the trimmed name, so padding spaces do not
            // count towards the 255 limit.
            name = name.Trim();
            if (name.Length > 255)
                return "Parameter names are limited to 255 characters.";

            // Only the first illegal character found is reported; others may still remain in the
            // name.
            int bad = name.IndexOfAny(IllegalNameChars);
            if (bad >= 0)
                return $"Revit does not allow '{name[bad]}' in a parameter name. Avoid  \\ : {{ }} [ ] | ; < > ? ` ~";

            foreach (string reserved in ReservedNames)
            {
                if (string.Equals(name, reserved, StringComparison.OrdinalIgnoreCase))
                    return $"'{name}' is a built-in Revit parameter on these categories, and Revit will not "
                         + "create a project parameter that shadows it. Pick a distinct name such as 'FW_FormworkArea'.";
            }

            return null;
        }

        // Characters refused in a parameter name.
        private static readonly char[] IllegalNameChars =
            "\\:{}[]|;<>?`~".ToCharArray();

        // Built-in Revit parameter names that a new parameter must not shadow.
        private static readonly string[] ReservedNames = new[]
        {
            "Area", "Volume", "Length", "Width", "Height", "Thickness", "Perimeter",
            "Mark", "Comments", "Level", "Family", "Type", "Family and Type",
            "Phase Created", "Phase Demolished",
        };

        /// <summary>
        /// Returns true only if the transaction committed. The error is null on success, and may
        /// also be null when the call is refused.
        /// </summary>
        public static bool Create(Document doc, string name, out string error)
        {
            error = null;
            if (doc == null) { error = "No active document."; return false; }
            if (string.IsNullOrWhiteSpace(name)) { error = "Parameter name is empty."; return false; }
            // The name is trimmed here too, so the GUID comparison and the transaction name use
            // the same text that the handler checks.
            name = name.Trim();

            try
            {
                List<ElementId> cats = ResolveCategories(doc);
                // If no category is left, no transaction is opened at all. This happens when every
                // category is missing or refuses bound parameters.
                if (cats.Count == 0)
                {
                    error = "None of the Formwork categories (Walls, Floors, Structural Framing, ...) accept bound parameters in this document.";
                    return false;
                }

                ParameterEntry entry = new ParameterEntry
                {
                    Name          = name,
                    // Only the default name gets the fixed GUID; any other name gets none.
                    Guid          = string.Equals(name, DefaultParamName, StringComparison.OrdinalIgnoreCase)
                                        ? DefaultParamGuid
                                        : (Guid?)null,
                    ParameterType = "Area",
                    IsInstance    = true,                       // InstanceBinding, never TypeBinding
                    GroupUnder    = "Dimensions",
                    Visible       = true,
                    UserModifiable = true,
                    Description   = "Formwork contact area written by VELMETIX Tools Formwork",
                };

                using (Transaction t = new Transaction(doc, $"VELMETIX Create {name}"))
                {
                    t.Start();
                    // Callers re-check IsAreaInstanceParam, since a commit alone does not
                    // show that the binding exists.
                    bool committed = ProjectParamService.CreateProjectParameter(doc, entry, cats, out error);
                    // If the service reports a refusal, the transaction is rolled back, so a
                    // failed call leaves no partial changes in the document.
                    if (committed) t.Commit(); else t.RollBack();
                    return committed;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the stack trace is lost. The handler's outer catch
                // is the path that keeps the full exception.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Resolves <see cref="FormworkCategories"/> to the document's Category ids.
        /// Only the categories that can be a binding target are kept.</summary>
        private static List<ElementId> ResolveCategories(Document doc)
        {
            var inserts = new List<ElementId>();
            var seen = new HashSet<ElementId>();
            foreach (BuiltInCategory bic in FormworkCategories())
            {
                Category cat = null;
                // GetCategory failures are swallowed, and a null category is then dropped by
                // Accepts.
                try { cat = Category.GetCategory(doc, bic); } catch { }
                // The seen set keeps duplicate Category ids out of the list if two built-in
                // categories resolve to the same category.
                if (Accepts(cat))
                    if (seen.Add(cat.Id)) inserts.Add(cat.Id);
            }
            return inserts;
        }

        /// <summary>True for model categories that allow bound parameters.</summary>
        private static bool Accepts(Category cat)
        {
            if (cat == null) return false;
            try
            {
                if (!cat.AllowsBoundParameters) return false;
                // Only model categories are accepted; annotation and analytical categories are
                // left out.
                return cat.CategoryType == CategoryType.Model;
            }
            catch { return false; }
        }
    }
}
