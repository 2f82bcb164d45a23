using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Uniform failure payloads of the tools: {success:false, error, hint, ...}, serialized to text
    /// by the router. NoActiveDocument carries the NO_ACTIVE_DOCUMENT marker the bridge looks for.
    /// </summary>
    internal static class ToolError
    {
        public const string NoActiveDocumentMarker = "NO_ACTIVE_DOCUMENT";
        private const int MaxListed = 30;

        public static object Fail(string message, string? hint = null, object? details = null)
            => new { success = false, error = message, hint, details };

        public static object NoActiveDocument()
            => new
            {
                success = false,
                code = NoActiveDocumentMarker,
                error = NoActiveDocumentMarker + ": no document is open in Revit.",
                hint = "Ask the user to open a project in Revit, then try again."
            };

        /// <summary>A named thing that does not exist, listing (up to 30 of) the names that do.</summary>
        public static object NotFound(string what, string name, IEnumerable<string> available, string? hint = null)
        {
            var names = (available ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).ToList();
            return new
            {
                success = false,
                error = $"{what} '{name}' not found.",
                hint = hint ?? $"Use one of the available {what.ToLowerInvariant()} names.",
                available = names.Take(MaxListed).ToList(),
                availableCount = names.Count
            };
        }

        public static object CategoryNotFound(string category)
            => Fail($"Category '{category}' not recognised.",
                    "Use a Revit category name such as 'Walls', 'Doors' or 'Structural Columns', or a BuiltInCategory like 'OST_Walls'.");

        public static object ElementNotFound(long elementId, Document doc)
            => Fail($"Element {elementId} not found in '{doc?.Title}'.",
                    "Check the id with get_selected_elements or get_elements_by_category.");

        public static object ParameterNotFound(Element element, string parameterName, Document doc)
        {
            var names = element == null ? new List<string>()
                : element.Parameters.Cast<Parameter>().Select(p => p.Definition?.Name).ToList();
            return NotFound("Parameter", parameterName, names,
                $"Element {element?.Id} has no parameter named '{parameterName}'. Pick one of the names below.");
        }

        public static object ParameterReadOnly(string parameterName, Element element, Document doc)
            => Fail($"Parameter '{parameterName}' on element {element?.Id} is read-only.",
                    "Read-only parameters are computed by Revit or driven by the type; change the type or another parameter instead.");
    }
}
