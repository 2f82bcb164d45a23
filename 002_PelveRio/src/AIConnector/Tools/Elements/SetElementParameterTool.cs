/*
 * Writes one string value onto one parameter of one element, converting the text according to the
 * parameter's storage type. Inside RevitApiBridge, Execute finds the element, resolves the
 * parameter through ParameterNameResolver, and rejects a missing or read-only parameter. It then
 * opens a transaction and delegates conversion to TryAssign, which reports parse and Set failures
 * as an (ok, error) pair instead of throwing. Execute commits only when ok is true and otherwise
 * rolls back. Afterwards it reads the parameter's display string back for the reply.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements;

/// Write a parameter value on a single Revit element. Accepts any parameter name
/// (instance first, then type fallback), any storage type (String / Integer / Double /
/// ElementId), and unit-aware length parsing.
static class SetElementParameterTool
{
    [PilotTool("set_element_parameter",
        "Sets a parameter value on a specific Revit element. The parameter name match is case-insensitive and checks instance parameters first, then type parameters. Length values can include units — '250mm', '1 m', '10 in', '5 ft' all convert correctly to Revit's internal feet. Integer/yes-no parameters accept 'true'/'false'/'1'/'0'. ElementId parameters accept the target element's id as a long. The change is wrapped in a Revit transaction (undo with Ctrl+Z). Use for 'set Mark to A-101', 'change Comments parameter'.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Sets one parameter value on one element (with unit-aware length parsing).")]
    public static async Task<object> Execute(
        [PilotParam("Id of the element to modify (long).", Required = true)] long elementId,
        [PilotParam("Parameter name to write (case-insensitive). Instance parameters are tried first, then the element type's parameters.", Required = true)] string parameterName,
        [PilotParam("New value as a string. Length params accept '250mm', '1 m', etc. Yes/no params accept 'true'/'false'. ElementId params accept the target element id as a string.", Required = true)] string value)
    {
        return await RevitApiBridge.InvokeAsync(uiapp =>
        {
            Document? doc = uiapp.ActiveUIDocument?.Document;
            if (doc is null)
                return ToolError.NoActiveDocument();

            // The converted id goes straight to GetElement, and a null element is reported as not
            // found.
            var id = IdUtil.FromLong(elementId);
            Element? element = doc.GetElement(id);
            if (element is null)
                return ToolError.ElementNotFound(elementId, doc);

            var resolver = new ParameterNameResolver(parameterName);
            Parameter? param = resolver.Lookup(element, doc);
            // LastHitOnType is state from the most recent lookup, so it is read immediately after
            // Lookup and only trusted when a parameter was found.
            bool onType = param is not null && resolver.LastHitOnType;

            if (param is null)
                return ToolError.ParameterNotFound(element, parameterName, doc);

            if (param.IsReadOnly)
                return ToolError.ParameterReadOnly(parameterName, element, doc);

            bool ok;
            string? error = null;
            try
            {
                // The transaction name uses the parameter name as the caller typed it, so setting
                // Mark shows as "Set Mark" in the undo list.
                using var trans = new Transaction(doc, "Set " + parameterName);
                trans.Start();

                (bool good, string? reason) = TryAssign(doc, param, value);
                ok = good;
                error = reason;

                // Rolling back on a failed assignment leaves the element unchanged. An exception
                // from Set or Commit instead reaches the catch block, and the using declaration
                // disposes the transaction.
                if (ok) trans.Commit(); else trans.RollBack();
            }
            catch (Exception ex)
            {
                return new { success = false, error = "Transaction failed: " + ex.Message };
            }

            string? display;
            // The display value is read after the commit or rollback. The formatted, unit-aware
            // string is preferred, then the raw string, and any exception gives null.
            try { display = param.AsValueString() ?? param.AsString(); }
            catch { display = null; }

            // The failure reply uses TryAssign's message when there is one, and a generic
            // explanation otherwise.
            if (!ok)
                return new { success = false, error = error ?? "Revit refused the new value (read-only, locked, or invalid)." };

            return (object)new
            {
                success = true,
                elementId,
                parameter = param.Definition.Name,
                storageType = param.StorageType.ToString(),
                wasTypeLevel = onType,
                newValue = display
            };
        }, "set_element_parameter");
    }

    /// Returns (success, errorMessage). Wraps each storage-type-specific assignment.
    private static (bool ok, string? error) TryAssign(Document doc, Parameter param, string value)
    {
        // Null is treated as an empty string, so a string parameter is cleared rather than the
        // method throwing.
        if (value is null) value = string.Empty;

        switch (param.StorageType)
        {
            case StorageType.String:
            {
                bool ok = param.Set(value);
                return (ok, ok ? null : "Set(string) returned false.");
            }
            case StorageType.Integer:
            {
                // Trimming and lowercasing mean " Yes " and "ON" both become 1. Any other text
                // must parse as an integer, for example "3" becomes 3.
                string low = value.Trim().ToLowerInvariant();
                int intValue;
                if (low == "true" || low == "yes" || low == "1" || low == "on") intValue = 1;
                else if (low == "false" || low == "no" || low == "0" || low == "off") intValue = 0;
                else if (!int.TryParse(value, out intValue))
                    return (false, $"Cannot parse '{value}' as integer.");

                bool ok = param.Set(intValue);
                return (ok, ok ? null : "Set(int) returned false.");
            }
            case StorageType.Double:
            {
                // Try unit-aware SetValueString first.
                try
                {
                    // SetValueString interprets the text with unit awareness, which is how "250mm"
                    // is converted. A false return or an exception falls through to the
                    // plain-number attempt.
                    if (param.SetValueString(value))
                        return (true, null);
                }
                catch { /* fall through */ }

                // This is reached only when SetValueString did not accept the text. The number is
                // stored as a raw internal-unit value with no conversion, and "." is the decimal
                // separator whatever the machine locale.
                if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double dblValue))
                {
                    bool ok = param.Set(dblValue);
                    return (ok, ok ? null : "Set(double) returned false.");
                }

                return (false, $"Cannot interpret '{value}' as a length or number for a Double parameter.");
            }
            case StorageType.ElementId:
            {
                // The parsed id is passed to Set without checking that an element with that id
                // exists, so Revit's return value decides ok.
                if (!long.TryParse(value, out long raw))
                    return (false, $"Cannot parse '{value}' as an element id (long).");

                var id = IdUtil.FromLong(raw);
                bool ok = param.Set(id);
                return (ok, ok ? null : "Set(ElementId) returned false.");
            }
            default:
                // Any other storage type fails, which makes Execute roll back the transaction.
                return (false, $"Unsupported storage type {param.StorageType}.");
        }
    }
}
