/*
 * Creates a project parameter and binds it to the named categories. Name, categories and data type
 * are checked before Revit is touched. Inside the RevitApiBridge callback, each category name is
 * resolved through CategoryResolver aliases to category ids that accept bound parameters. A
 * ParameterEntry is then built and handed to ProjectParamService.CreateProjectParameter in a
 * transaction, which is committed only when the service reports success. Names that did not
 * resolve or cannot be bound are returned next to the bound ones, so a partial bind is visible to
 * the caller.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Creates a new project parameter and binds it to the requested categories, by reusing
    /// ProjectParamService.CreateProjectParameter.
    /// </summary>
    internal static class CreateProjectParameterTool
    {
        /// <summary>
        /// The accepted data types are whatever NormalizeDataType maps. The error message lists
        /// KnownDataTypes, which also includes MassDensity, Force and Slope.
        /// </summary>
        [PilotTool("create_project_parameter",
            "Creates a PROJECT parameter and binds it to one or more categories. Use for " +
            "'Sheets, 'add a Yes/No instance parameter to Walls', 'create a Length parameter " +
            "on doors'. dataType is one of: Text, Integer, Number, Length, Area, Volume, Angle, " +
            "YesNo, URL, MultilineText, Material, Image, Currency. categories accepts Revit " +
            "category names (English or TR aliases — 'Sheets', 'Walls'). instance=true binds " +
            "per-instance (default), false binds per-type. group is the 'Group parameter under' " +
            "bucket (default 'Identity Data'). Wrapped in a transaction (Ctrl+Z undoable). This " +
            "is a SHARED-parameter-file-backed project parameter; the temp file is managed " +
            "internally and never shown to the user.",
            ReadOnly = false, Category = "Project",
            Summary = "Creates a project parameter bound to chosen categories (version-safe, undoable).")]
        public static async Task<object> Execute(
            [PilotParam("Parameter name (e.g. 'Drawing Code').", Required = true)] string name,
            [PilotParam("Category names to bind to: 'Sheets', 'Walls', etc. Common non-English names work too.",
                Required = true)] string[] categories,
            [PilotParam("Data type: Text (default), Integer, Number, Length, Area, Volume, Angle, YesNo, URL, MultilineText, Material, Image, Currency.",
                Required = false)] string dataType = "Text",
            [PilotParam("If true (default) the parameter is per-instance; if false it is per-type.",
                Required = false)] bool instance = true,
            [PilotParam("'Group parameter under' bucket (e.g. 'Identity Data', 'Dimensions', 'Data', 'Text'). Default 'Identity Data'.",
                Required = false)] string group = "Identity Data")
        {
            // These checks return before any call into Revit, so bad input never reaches the
            // bridge.
            if (string.IsNullOrWhiteSpace(name))
                return new { ok = false, error = "Parameter name is required." };

            if (categories == null || categories.Length == 0)
                return new { ok = false, error = "At least one category is required to bind the parameter." };

            // A blank dataType becomes "Text". An unrecognised value yields null and stops here
            // with the list of known types.
            var normalizedType = NormalizeDataType(dataType);
            if (normalizedType == null)
                return new
                {
                    ok    = false,
                    error = $"Unknown dataType '{dataType}'. Use one of: {string.Join(", ", KnownDataTypes)}."
                };

            // The group falls back to "Identity Data" when it is blank. It is only trimmed here
            // and is passed to the service as GroupUnder without further checking.
            var groupName = string.IsNullOrWhiteSpace(group) ? "Identity Data" : group.Trim();

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                // Resolve category names via the shared aliases (English + TR). Collect resolved
                // category ids; skip ones that aren't bindable as project-param hosts and report them.
                var resolvedIds = new System.Collections.Generic.List<ElementId>();
                // boundNames stays parallel to resolvedIds, with one display name per unique bound
                // category id.
                var boundNames = new System.Collections.Generic.List<string>();
                // unresolved holds raw input names for which the alias resolver returned nothing.
                var unresolved = new System.Collections.Generic.List<string>();
                // notBindable holds names of categories that exist in the document but refuse
                // bound parameters. It is not de-duplicated, so one category reached through
                // several aliases can appear more than once.
                var notBindable = new System.Collections.Generic.List<string>();

                foreach (var raw in categories)
                {
                    // Blank entries are skipped silently and appear in neither report list.
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    // One input name can resolve to several built-in categories, and each of them
                    // is tried.
                    var builtIns = CategoryResolver.ResolveAliases(raw);
                    if (builtIns == null || builtIns.Count == 0)
                    {
                        unresolved.Add(raw);
                        continue;
                    }

                    foreach (var bic in builtIns)
                    {
                        Category? cat = null;
                        // A category that throws or is absent from this document is dropped
                        // without being reported in any list.
                        try { cat = Category.GetCategory(doc, bic); } catch { }
                        if (cat == null) continue;

                        if (!cat.AllowsBoundParameters)
                        {
                            notBindable.Add(cat.Name);
                            continue;
                        }

                        // Two requested names that resolve to the same category bind it only once.
                        if (!resolvedIds.Contains(cat.Id))
                        {
                            resolvedIds.Add(cat.Id);
                            boundNames.Add(cat.Name);
                        }
                    }
                }

                // The call fails only when nothing at all can be bound. Partly resolved input
                // carries on and reports the leftovers in the success result.
                if (resolvedIds.Count == 0)
                    return (object)new
                    {
                        ok               = false,
                        error            = "None of the requested categories are bindable in this document.",
                        unresolvedNames  = unresolved,
                        notBindableNames = notBindable,
                    };

                // Build the entry and let the shared service do the work.
                var entry = new ParameterEntry
                {
                    Name              = name.Trim(),
                    ParameterType     = normalizedType,
                    GroupUnder        = groupName,
                    IsInstance        = instance,
                    IsShared          = false,
                    Visible           = true,
                    UserModifiable    = true,
                    IsExisting        = false,
                };

                // The entry is a new (IsExisting=false), non-shared, visible, user-editable
                // parameter. Its name is trimmed, and its type is the canonical token from
                // NormalizeDataType.
                bool created;
                string error;
                try
                {
                    // The transaction name carries the parameter name. The using declaration
                    // disposes the transaction when the try block exits, including by exception.
                    using var tx = new Transaction(doc, "Create project parameter: " + entry.Name);
                    tx.Start();
                    created = ProjectParamService.CreateProjectParameter(doc, entry, resolvedIds, out error);
                    // Committing only on success means that a refused creation rolls back whatever
                    // the service had changed inside this transaction.
                    if (created) tx.Commit(); else tx.RollBack();
                }
                catch (Exception ex)
                {
                    // Exceptions from Start, the service or Commit are reported as a failed
                    // transaction rather than thrown out of the bridge.
                    return (object)new { ok = false, error = "Create transaction failed: " + ex.Message };
                }

                // The service's out error text is passed through, and "unknown error" replaces it
                // when it is null.
                if (!created)
                    return (object)new
                    {
                        ok      = false,
                        name    = entry.Name,
                        error   = "Revit refused to create the parameter: " + (error ?? "unknown error")
                    };

                // The success result still carries the unresolved and unbindable names. The
                // message picks "category" for a count of 1 and "categories" otherwise, for
                // example "bound to 3 categories".
                return (object)new
                {
                    ok              = true,
                    name            = entry.Name,
                    dataType        = normalizedType,
                    scope           = instance ? "instance" : "type",
                    group           = groupName,
                    boundCategories = boundNames,
                    boundCount      = boundNames.Count,
                    unresolvedNames = unresolved,
                    notBindableNames = notBindable,
                    message         = $"Created project parameter '{entry.Name}' ({normalizedType}, {(instance ? "instance" : "type")}) " +
                                      $"bound to {boundNames.Count} categor{(boundNames.Count == 1 ? "y" : "ies")}. Undo with Ctrl+Z.",
                };
            }, "create_project_parameter");
        }

        // ------------------------------------------------------------------ helpers

        private static readonly string[] KnownDataTypes =
        {
            "Text", "Integer", "Number", "Length", "Area", "Volume", "Angle",
            "YesNo", "URL", "MultilineText", "Material", "Image", "Currency",
            "MassDensity", "Force", "Slope"
        };

        /// <summary>
        /// Normalizes the user's spelling into one of the canonical data-type tokens.
        /// Returns null on garbage.
        /// </summary>
        private static string? NormalizeDataType(string? input)
        {
            // Null or whitespace input maps to "Text", which matches the parameter's default.
            if (string.IsNullOrWhiteSpace(input)) return "Text";

            // Before matching, the input is trimmed, lower-cased, and stripped of spaces and
            // slashes. "Yes/No" becomes "yesno" and maps to YesNo, and "Multi Line" becomes
            // "multiline" and maps to MultilineText. Several synonyms are accepted, such as int,
            // double, real and bool.
            return input.Trim().ToLowerInvariant().Replace(" ", "").Replace("/", "") switch
            {
                "text"        => "Text",
                "integer" or "int"        => "Integer",
                "real" or "number" or "double" => "Number",
                "length"      => "Length",
                "area"        => "Area",
                "volume"      => "Volume",
                "angle"       => "Angle",
                "bool" or "boolean" or "yesno" => "YesNo",
                "url"         => "URL",
                "multilinetext" or "multiline" => "MultilineText",
                "material"    => "Material",
                "image"       => "Image",
                "currency"    => "Currency",
                "massdensity" => "MassDensity",
                "force"       => "Force",
                "slope"       => "Slope",
                _             => null
            };
        }
    }
}
