/*
 * Reads every parameter binding in the active document and reports each one's name, instance or
 * type binding, a short data-type name, a derived storage type, the shared-parameter GUID when
 * present, and the bound category names. Execute walks doc.ParameterBindings with a forward
 * iterator inside a RevitApiBridge callback and stops at maxResults. Each field is read in its own
 * try block, so a failing property yields a default ('Unknown', an empty list, null) instead of
 * dropping the entry. ResolveDataTypeName reaches the data type through reflection, while
 * ResolveStorageType calls GetDataType directly and maps the spec onto String, Integer, Double or
 * ElementId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// list_project_parameters — enumerates the model's project and shared
    /// parameters with their type/instance binding, storage type, data
    /// category and bound-category coverage. Complements list_workflow_params
    /// (params used by sheets and tags) — this is the model-wide AEC
    /// parameter catalogue. Read-only.
    /// </summary>
    internal static class ListProjectParametersTool
    {
        [PilotTool("list_project_parameters",
            "Lists project parameters and shared parameters bound to the active document. For each entry: name, type/instance binding, storage type (String/Integer/Double/ElementId), data category (Length, Area, Text, etc.) and the list of categories the parameter is bound to. Use for 'list the project parameters', 'shared parameters', 'what custom parameters does this project have'.",
            ReadOnly = true, Category = "Project",
            Summary  = "All project + shared parameters bound to the document, with bindings.")]
        public static async Task<object> Execute(
            [PilotParam("Maximum number of parameters to return. Default: 200.", Required = false)]
            int maxResults = 200)
        {
            // Zero or negative limits fall back to the default of 200 rather than returning
            // nothing.
            if (maxResults <= 0) maxResults = 200;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, message = "No active Revit document." };

                var bindings = doc.ParameterBindings;
                // A missing binding map yields an empty, successful result rather than an error.
                if (bindings == null)
                    return new { success = true, readOnly = true, found = 0, parameters = new List<object>() };

                var items = new List<object>();
                var iter = bindings.ForwardIterator();
                // The count check ends the walk once maxResults entries are collected; bindings
                // beyond that are never visited.
                while (iter.MoveNext() && items.Count < maxResults)
                {
                    // The iterator's key is the parameter definition and Current is its binding.
                    // Keys that are not a Definition are skipped without counting toward the
                    // limit.
                    var def = iter.Key as Definition;
                    if (def == null) continue;

                    string internalName = SafeGet(() => def.Name);
                    // If Current is some other binding kind, both isInstance and isType are false.
                    bool isInstance = iter.Current is InstanceBinding;
                    bool isType = iter.Current is TypeBinding;

                    var boundCategories = new List<string>();
                    try
                    {
                        // Category names come from the ElementBinding's category set. An exception
                        // part-way leaves the list empty or partly filled.
                        var elementBinding = iter.Current as ElementBinding;
                        if (elementBinding?.Categories != null)
                            foreach (Category c in elementBinding.Categories)
                                if (c != null) boundCategories.Add(c.Name);
                    }
                    catch { }

                    string dataType = ResolveDataTypeName(def);
                    string storageType = "Unknown";
                    // Derived from the definition's data type; failures leave "Unknown".
                    try { storageType = ResolveStorageType(def); }
                    catch { }

                    string? externalGroup = null;
                    try
                    {
                        // ExternalDefinition only — exposes the shared-parameter GUID.
                        if (def is ExternalDefinition ed)
                            externalGroup = ed.GUID.ToString();
                    }
                    catch { }

                    items.Add(new
                    {
                        name              = internalName,
                        isInstance,
                        isType,
                        dataType,
                        storageType,
                        sharedGuid        = externalGroup,
                        boundTo           = boundCategories
                    });
                }

                // found equals the number of entries returned, not the total number of bindings in
                // the document.
                return new
                {
                    success            = true,
                    readOnly           = true,
                    found              = items.Count,
                    totalReturnedClip  = items.Count >= maxResults,
                    parameters         = items
                };
            }, "list_project_parameters");
        }

        /// <summary>Pull the short data-type name off the parameter's data type id (ForgeTypeId model). Falls back to ParameterType.</summary>
        private static string ResolveDataTypeName(Definition def)
        {
            try
            {
                // Looked up by reflection, so when Definition exposes no parameterless GetDataType
                // the method moves on to the ParameterType fallback below.
                var getDataType = def.GetType().GetMethod("GetDataType", Type.EmptyTypes);
                if (getDataType != null)
                {
                    var dt = getDataType.Invoke(def, null);
                    if (dt != null)
                    {
                        // TypeId is the ForgeTypeId's string identifier. A null or empty value
                        // falls through to the ParameterType fallback.
                        var typeId = dt.GetType().GetProperty("TypeId")?.GetValue(dt) as string;
                        if (!string.IsNullOrEmpty(typeId))
                        {
                            // typeId looks like "autodesk.spec.aec:length-2.0.0"; strip version suffix.
                            int colon = typeId.LastIndexOf(':');
                            // For 'autodesk.spec.aec:length-2.0.0' the colon is at index 17 and
                            // the first dash after it is at 24, giving Substring(18, 6) =
                            // 'length'. With no colon, or no dash after it, the whole typeId is
                            // returned.
                            int dash  = colon > 0 ? typeId.IndexOf('-', colon) : -1;
                            return colon >= 0 && dash > colon ? typeId.Substring(colon + 1, dash - colon - 1) : typeId;
                        }
                    }
                }
            }
            catch { }
            try
            {
                // Reads a ParameterType property by reflection and returns its ToString(). If
                // neither path yields a value, the result is 'Unknown'.
                var pt = def.GetType().GetProperty("ParameterType")?.GetValue(def, null);
                return pt != null ? pt.ToString()! : "Unknown";
            }
            catch { }
            return "Unknown";
        }

        /// <summary>Map the definition's data type onto the storage type its values use.</summary>
        private static string ResolveStorageType(Definition def)
        {
            // Unlike ResolveDataTypeName, this calls GetDataType directly. The caller wraps it in
            // try, so an exception leaves storageType as 'Unknown'.
            var dt = def.GetDataType();
            if (dt == null || dt.Empty()) return "Unknown";
            // Every measurable spec, such as length or area, maps to Double.
            if (UnitUtils.IsMeasurableSpec(dt)) return "Double";
            if (dt == SpecTypeId.String.Text || dt == SpecTypeId.String.MultilineText || dt == SpecTypeId.String.Url) return "String";
            // Yes/No values are stored as integers, which is why YesNo is grouped with the integer
            // specs.
            if (dt == SpecTypeId.Boolean.YesNo || dt == SpecTypeId.Int.Integer || dt == SpecTypeId.Int.NumberOfPoles) return "Integer";
            // A data type that identifies a category, and the material, image and
            // load-classification references, all hold element ids.
            if (Category.IsBuiltInCategory(dt) || dt == SpecTypeId.Reference.Material || dt == SpecTypeId.Reference.Image || dt == SpecTypeId.Reference.LoadClassification) return "ElementId";
            return "Unknown";
        }

        /// <summary>
        /// Turns both a null result and any exception into an empty string, so the reported name is
        /// never null.
        /// </summary>
        private static string SafeGet(Func<string?> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
