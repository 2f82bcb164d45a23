/*
 * Writes one Project Information parameter of the active document, chosen by name, inside its own
 * transaction, and returns an anonymous object carrying success, an error text or the applied
 * value. The name is first matched against a case-insensitive alias table of built-in parameters.
 * It goes to ParameterNameResolver when no alias matches or when the built-in lookup finds
 * nothing. The text value is converted according to the parameter's storage type, and a parse
 * failure or a refused write rolls the transaction back so the document is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Writes Project Information fields (Project Name, Project Number, Client Name,
    /// Organization, Building Name, Issue Date, Status, etc.). Built-in name lookup
    /// is the fast path; falls back to the shared parameter resolver for custom fields.
    /// </summary>
    internal static class SetProjectInfoTool
    {
        /// <summary>
        /// Validation failures are returned as objects with success = false and an error text
        /// rather than thrown.
        /// </summary>
        [PilotTool("set_project_info",
            "Writes Project Information fields in a single transaction. Built-in names: "
          + "'Project Name', 'Project Number', 'Project Issue Date', 'Project Status', "
          + "'Client Name', 'Project Address', 'Building Name', 'Organization Name', "
          + "'Organization Description', 'Author'. Custom Project Information parameters "
          + "also work — pass them by exact name. Use for 'set client name to X', "
          + "'change project number'.",
            ReadOnly = false, Category = "Project",
            Summary = "Writes one or more Project Information fields.")]
        public static Task<object> Execute(
            [PilotParam("Parameter name to write (e.g. 'Project Name', 'Client Name', 'Project Number').",
                Required = true)] string parameterName,
            [PilotParam("Value to set (string). For all PI fields except Issue Date this is the literal text.",
                Required = true)] string value)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (string.IsNullOrWhiteSpace(parameterName))
                    return new { success = false, error = "Parameter name is required." };

                var pi = doc.ProjectInformation;
                if (pi == null)
                    return new { success = false, error = "ProjectInformation element not available." };

                Parameter param = null;
                // MapBuiltIn returns INVALID for blank or unlisted names, which skips the built-in
                // attempt; for example ' client name ' is trimmed and matches CLIENT_NAME
                // regardless of case.
                var builtin = MapBuiltIn(parameterName);
                if (builtin != BuiltInParameter.INVALID)
                {
                    // An exception from get_Parameter is swallowed so that the resolver below
                    // still gets a chance.
                    try { param = pi.get_Parameter(builtin); } catch { /* fall through */ }
                }
                if (param == null)
                {
                    // Reached both for custom names and for alias hits whose built-in parameter is
                    // absent on the Project Information element.
                    var resolver = new ParameterNameResolver(parameterName);
                    param = resolver.Lookup(pi, doc);
                }
                if (param == null)
                {
                    // On a miss, every parameter name on the element is collected so the error can
                    // carry ranked near matches as suggestions.
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    ParamUtil.CollectParameterNames(pi, doc, names);
                    return new
                    {
                        success = false,
                        error = "Parameter '" + parameterName + "' not found on ProjectInformation.",
                        suggestions = ParamUtil.RankSimilarNames(names, parameterName, 6)
                    };
                }

                // Read-only parameters are rejected before any transaction is opened.
                if (param.IsReadOnly)
                    return new { success = false, error = "Parameter '" + parameterName + "' is read-only." };

                bool ok;
                string appliedDisplay = null;
                try
                {
                    // The transaction name includes the parameter name, so the undo entry shows
                    // which field changed.
                    using (var tx = new Transaction(doc, "Set project info: " + parameterName))
                    {
                        tx.Start();
                        switch (param.StorageType)
                        {
                            case StorageType.String:
                                // A null value is stored as an empty string, which clears the text
                                // field.
                                ok = param.Set(value ?? "");
                                break;
                            case StorageType.Integer:
                                int iv;
                                // int.TryParse uses the current culture: '42' stores 42, while
                                // '4.2' or 'abc' rolls back and returns a parse error.
                                if (int.TryParse(value, out iv))
                                    ok = param.Set(iv);
                                else { tx.RollBack(); return new { success = false, error = "Cannot parse '" + value + "' as integer." }; }
                                break;
                            case StorageType.Double:
                                try
                                {
                                    // SetValueString reads the text the way a user would type it
                                    // in Revit, in display units. If it returns false or throws,
                                    // control falls through to the plain numeric parse below. The
                                    // break here leaves the switch from inside the try.
                                    if (param.SetValueString(value ?? "")) { ok = true; break; }
                                }
                                catch { /* fall through */ }
                                double dv;
                                // The fallback parse uses the invariant culture, so '3.5' works in
                                // any locale. Set(double) then stores the number unchanged as an
                                // internal-unit value.
                                if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out dv))
                                    ok = param.Set(dv);
                                else { tx.RollBack(); return new { success = false, error = "Cannot parse '" + value + "' as number." }; }
                                break;
                            default:
                                // Other storage types, such as ElementId, are not handled by this
                                // tool.
                                tx.RollBack();
                                return new { success = false, error = "Unsupported storage type " + param.StorageType + "." };
                        }
                        // A false return from Set is the non-exception way the write can fail; the
                        // transaction is then rolled back and the refusal is reported at the end.
                        if (ok) tx.Commit(); else tx.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions raised by Start, Set or Commit end up here, and their message is
                    // returned.
                    return new { success = false, error = "Transaction failed: " + ex.Message };
                }

                // Read after the transaction has closed. AsValueString gives formatted text and
                // can be null, in which case the raw string is used; a failed read leaves applied
                // null.
                try { appliedDisplay = param.AsValueString() ?? param.AsString(); } catch { /* ignore */ }

                if (!ok) return new { success = false, error = "Revit refused the new value." };
                return new
                {
                    success = true,
                    parameter = parameterName,
                    storageType = param.StorageType.ToString(),
                    applied = appliedDisplay
                };
            }, "set_project_info");
        }

        /// <summary>Alias map — lets callers say "Client Name" instead of "CLIENT_NAME".</summary>
        private static readonly Dictionary<string, BuiltInParameter> Builtin =
            new Dictionary<string, BuiltInParameter>(StringComparer.OrdinalIgnoreCase)
            {
                { "Project Name",          BuiltInParameter.PROJECT_NAME },
                { "Project Number",        BuiltInParameter.PROJECT_NUMBER },
                { "Project Issue Date",    BuiltInParameter.PROJECT_ISSUE_DATE },
                { "Project Status",        BuiltInParameter.PROJECT_STATUS },
                { "Client Name",           BuiltInParameter.CLIENT_NAME },
                { "Project Address",       BuiltInParameter.PROJECT_ADDRESS },
                { "Building Name",         BuiltInParameter.PROJECT_BUILDING_NAME },
                { "Organization Name",     BuiltInParameter.PROJECT_ORGANIZATION_NAME },
                { "Organization Description", BuiltInParameter.PROJECT_ORGANIZATION_DESCRIPTION },
                { "Author",                BuiltInParameter.PROJECT_AUTHOR },
            };

        /// <summary>
        /// Returns INVALID for blank input or for names missing from the Builtin table; the lookup
        /// trims the name and ignores case.
        /// </summary>
        private static BuiltInParameter MapBuiltIn(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return BuiltInParameter.INVALID;
            BuiltInParameter bip;
            return Builtin.TryGetValue(name.Trim(), out bip) ? bip : BuiltInParameter.INVALID;
        }
    }
}
