/*
 * Reads one Revit element by numeric id and returns its instance parameters and, optionally, its
 * type's parameters as display-ready records. Execute parses the optional comma-separated name
 * filter on the calling thread. Inside RevitApiBridge.InvokeAsync it looks up the element with
 * TryGetElementById, serializes each parameter with SerializeParameter and adds identity fields
 * such as name, category, family and type. SerializeParameter relies on
 * ParameterValueAsFriendlyString for the value text, and parameters that throw or have no name are
 * dropped instead of failing the call.
 */
using PelveRio.Core.Utils;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Elements;

/// <summary>
/// Returns all parameters of a specific element (instance + type), formatted for display.
/// Useful when Claude needs to answer questions or make changes based on a known element's
/// properties. Pair with get_elements_by_category or get_selected_elements to obtain ElementIds.
/// </summary>
internal static class GetElementParametersTool
{
    /// <summary>
    /// Marked ReadOnly; nothing below opens a transaction or sets a value.
    /// </summary>
    [PilotTool(
        name: "get_element_parameters",
        description:
            "Returns all parameters (instance and type) for a specific Revit element identified by its ElementId. " +
            "Values are formatted with units where applicable (e.g. '3000 mm', '45 °'). " +
            "Use this when the user asks about specific properties, dimensions, materials, or any detailed info about an element they've identified (typically after get_selected_elements). " +
            "The 'elementId' must be a numeric ID — get IDs from get_selected_elements or get_elements_by_category first.",
        ReadOnly = true,
        Category = "Elements",
        Summary = "All parameters (instance and type) of a specific element by ID.")]
    public static Task<object> Execute(
        [PilotParam("Numeric ElementId of the element to inspect.", Required = true)] long elementId,
        [PilotParam("Whether to include type parameters (in addition to instance parameters). Default: true.", Required = false)] bool includeTypeParameters = true,
        [PilotParam("Comma-separated parameter names to return, e.g. \"Volume,Area,Comments\". Omit to return ALL parameters. Pass this whenever you only need specific parameters — it sharply cuts the response size (and token cost).", Required = false)] string? parameterNames = null)
    {
        // Optional filter: only these parameters are serialized. Empty/omitted = all params.
        System.Collections.Generic.HashSet<string>? wanted = null;
        // Names are matched case-insensitively; 'Volume, ,area' yields {Volume, area}, and a
        // string of only commas and spaces leaves wanted null, which means all parameters.
        if (!string.IsNullOrWhiteSpace(parameterNames))
        {
            wanted = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (var n in parameterNames.Split(','))
            {
                var t = n.Trim();
                if (t.Length > 0) wanted.Add(t);
            }
            if (wanted.Count == 0) wanted = null;
        }
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return (object)new { success = false, error = "No active Revit document." };

            // A failed lookup returns a normal result with success true and foundElement false
            // rather than an error.
            var el = TryGetElementById(doc, elementId);
            if (el is null)
                return (object)new
                {
                    success = true,
                    foundElement = false,
                    reason = $"No element with id {elementId} in the active document."
                };

            var instanceParams = new List<object>();
            foreach (Parameter p in el.Parameters)
            {
                // Parameters without a definition name compare as the empty string, so they are
                // excluded whenever a filter is set.
                if (wanted is not null && !wanted.Contains(p.Definition?.Name ?? "")) continue;
                var serialized = SerializeParameter(doc, p);
                if (serialized is not null) instanceParams.Add(serialized);
            }

            var typeParams = new List<object>();
            if (includeTypeParameters)
            {
                Element? typeElement = null;
                try
                {
                    // Elements without a type report InvalidElementId here, and any exception
                    // leaves typeElement null, so typeParameters stays empty.
                    ElementId tid = el.GetTypeId();
                    if (tid is not null && tid != ElementId.InvalidElementId)
                        typeElement = doc.GetElement(tid);
                }
                catch { /* element type lookup can fail on system family instances */ }

                if (typeElement is not null)
                    foreach (Parameter p in typeElement.Parameters)
                    {
                        // The same name filter applies to type parameters, so a name present on
                        // both the instance and the type appears in both lists.
                        if (wanted is not null && !wanted.Contains(p.Definition?.Name ?? "")) continue;
                        var serialized = SerializeParameter(doc, p);
                        if (serialized is not null) typeParams.Add(serialized);
                    }
            }

            string? family = null, type = null;
            try
            {
                // family is filled only for FamilyInstance elements; type is looked up from the
                // type id whatever includeTypeParameters is, and an exception keeps whichever
                // value was already set.
                if (el is FamilyInstance fi)
                {
                    family = fi.Symbol?.Family?.Name;
                }
                type = doc.GetElement(el.GetTypeId())?.Name;
            }
            catch { /* non-essential */ }

            return new
            {
                success = true,
                foundElement = true,
                element = new
                {
                    id = PelveRio.Core.Utils.IdUtil.ToLong(el.Id),
                    name = TrySafe(() => el.Name),
                    category = el.Category?.Name,
                    family,
                    type
                },
                instanceParameterCount = instanceParams.Count,
                typeParameterCount = typeParams.Count,
                instanceParameters = instanceParams,
                typeParameters = typeParams
            };
        }, "get_element_parameters");
    }

    private static Element? TryGetElementById(Document doc, long id)
    {
        try
        {
            // ElementId constructors are found by reflection: the long constructor is used when
            // present, otherwise the int constructor with the id cast to int; if neither exists or
            // a call throws, null is returned.
            ConstructorInfo? ctor64 = typeof(ElementId).GetConstructor(new[] { typeof(long) });
            if (ctor64 is not null)
            {
                var elId = (ElementId)ctor64.Invoke(new object[] { id });
                return doc.GetElement(elId);
            }

            ConstructorInfo? ctor32 = typeof(ElementId).GetConstructor(new[] { typeof(int) });
            if (ctor32 is not null)
            {
                int idInt = (int)id;
                var elId = (ElementId)ctor32.Invoke(new object[] { idInt });
                return doc.GetElement(elId);
            }
        }
        catch
        {
            // Fallthrough
        }

        return null;
    }

    private static object? SerializeParameter(Document doc, Parameter p)
    {
        if (p is null) return null;
        try
        {
            var name = p.Definition?.Name;
            // Unnamed parameters are dropped, and any exception while reading yields null, so the
            // caller skips that parameter.
            if (string.IsNullOrEmpty(name)) return null;

            // value may be null when the parameter has no value or no formatting path below
            // produces text.
            string formatted = ParameterValueAsFriendlyString(doc, p);
            string storageType = p.StorageType.ToString();

            return new
            {
                name,
                value = formatted,
                storageType,
                readOnly = p.IsReadOnly,
                shared = p.IsShared,
                hasValue = p.HasValue
            };
        }
        catch { return null; }
    }

    private static string? ParameterValueAsFriendlyString(Document doc, Parameter p)
    {
        try
        {
            if (!p.HasValue) return null;

            // Prefer Revit's own formatted string when possible — handles units, enums, etc.
            string valueString = p.AsValueString();
            // Revit's AsValueString is tried first; a null or empty result falls through to
            // formatting by storage type.
            if (!string.IsNullOrEmpty(valueString)) return valueString;

            // Fallbacks by storage type
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();
                case StorageType.Integer:
                    return p.AsInteger().ToString();
                case StorageType.Double:
                    // Raw stored double with up to six decimals and no unit conversion, e.g.
                    // 3.14159265 becomes '3.141593'.
                    return p.AsDouble().ToString("0.######");
                case StorageType.ElementId:
                    ElementId id = p.AsElementId();
                    if (id is null || id == ElementId.InvalidElementId) return null;
                    Element? refEl = doc.GetElement(id);
                    // A referenced element is shown as 'Name (id 123)'; if the id no longer
                    // resolves, only 'id 123' is returned.
                    return refEl is not null ? $"{refEl.Name} (id {PelveRio.Core.Utils.IdUtil.ToLong(id)})" : $"id {PelveRio.Core.Utils.IdUtil.ToLong(id)}";
                default:
                    return null;
            }
        }
        catch { return null; }
    }

    private static string? TrySafe(System.Func<string?> accessor)
    {
        // Unlike the TrySafe in FindReplaceParameterTool, a null result becomes the empty string
        // here, and only a thrown exception gives null.
        try { return accessor() ?? ""; }
        catch { return null; }
    }
}
