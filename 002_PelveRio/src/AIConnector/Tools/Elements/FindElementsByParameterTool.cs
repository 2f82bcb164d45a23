/*
 * Scans the instances of one or more categories and returns those whose named parameter satisfies
 * an operator against a given value. Execute checks the operator and the cap before the Revit
 * call, expands category aliases, then walks each category's instances. It finds the parameter
 * through a tolerant resolver that also records whether the name matched anywhere. Compare reads
 * the value back through SafeRead and decides the match: text is compared case-insensitively,
 * numbers in display units. When the name matched no element at all, SuggestParameterNames samples
 * the same elements and returns the closest real names instead of an empty result.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Parameter-value query — the "which X have Y set to Z" lookup.
    /// </summary>
    internal static class FindElementsByParameterTool
    {
        /// <summary>
        /// DefaultMax replaces a zero or negative maxResults, and HardCapMax clamps anything above
        /// 1000.
        /// </summary>
        private const int DefaultMax = 200;
        private const int HardCapMax = 1000;

        /// <summary>
        /// MaxSuggestions is the limit passed to the name ranker, and SuggestionSampleSize is how
        /// many instances are read per category.
        /// </summary>
        private const int MaxSuggestions = 6;
        private const int SuggestionSampleSize = 40;

        [PilotTool("find_elements_by_parameter",
            "Finds elements in a category whose named parameter matches a value. Operators: 'equals' (default), 'contains', 'notequals', 'greater', 'less' (last two: numeric/length only). Param match is case-insensitive; instance params tried first, then type. Use for 'find walls where Comments contains beton', 'rooms where Phase = New Construction'.",
            ReadOnly = true,
            Category = "Elements",
            Summary = "Finds elements in a category by parameter value (with operator).")]
        public static async Task<object> Execute(
            [PilotParam("Category to scan (e.g. 'Walls', 'Rooms'). Alias-aware.", Required = true)] string category,
            [PilotParam("Parameter name to compare against (case-insensitive). Instance params first, then type params.", Required = true)] string parameterName,
            [PilotParam("Value to match. For lengths/numbers, pass plain number ('25', '0.5'). Strings compared case-insensitive.", Required = true)] string value,
            [PilotParam("Match operator: 'equals' (default), 'contains', 'notequals', 'greater', 'less'.", Required = false)] string op = "equals",
            [PilotParam("If true, only scan elements visible in the active view. Default: false.", Required = false)] bool scopeToActiveView = false,
            [PilotParam("Maximum matches to return. Default: 200. Hard cap: 1000.", Required = false)] int maxResults = 200)
        {
            if (maxResults <= 0) maxResults = DefaultMax;
            if (maxResults > HardCapMax) maxResults = HardCapMax;

            // The operator is trimmed and lower-cased, so " Contains " works, and a null op means
            // equals.
            var operatorName = (op ?? "equals").Trim().ToLowerInvariant();
            if (operatorName != "equals" && operatorName != "contains" && operatorName != "notequals"
                && operatorName != "greater" && operatorName != "less")
                return new { ok = false, error = $"Unknown operator '{op}'. Use equals|contains|notequals|greater|less." };

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                if (string.IsNullOrWhiteSpace(parameterName))
                    return ToolError.Fail("Parameter name is required.");

                // One alias can map to several built-in categories; each is scanned in turn, and
                // they all share the one match cap.
                var bics = CategoryResolver.ResolveAliases(category);
                if (bics == null || bics.Count == 0)
                    return ToolError.CategoryNotFound(category);

                // greater/less only make sense for numbers — refuse anything else up front
                // so the caller doesn't get silent-empty results from a doomed comparison.
                bool numericOnly = operatorName == "greater" || operatorName == "less";
                double numTarget = 0;
                // The value is parsed with the invariant culture, so "0.5" is accepted and "0,5"
                // is refused; for the string operators numTarget stays 0 and goes unused.
                if (numericOnly && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out numTarget))
                    return new { ok = false, error = $"Cannot parse '{value}' as a number for '{op}' operator." };

                var matches = new List<object>();
                int scanned = 0;

                // Tolerant name lookup — casing and spacing slips still hit.
                var resolver = new ParameterNameResolver(parameterName);

                foreach (var bic in bics)
                {
                    FilteredElementCollector col;
                    if (scopeToActiveView && doc.ActiveView != null)
                        col = new FilteredElementCollector(doc, doc.ActiveView.Id);
                    else
                        col = new FilteredElementCollector(doc);

                    col = col.OfCategory(bic).WhereElementIsNotElementType();

                    foreach (var el in col)
                    {
                        // scanned is counted before the cap check, so the element that triggers
                        // the break is counted without being examined.
                        scanned++;
                        if (matches.Count >= maxResults) break;

                        var param = resolver.Lookup(el, doc);
                        // Elements without the parameter are skipped for every operator, so
                        // notequals matches only elements that have the parameter with a different
                        // value.
                        if (param == null) continue;

                        string readBack;
                        if (Compare(param, value, numTarget, operatorName, out readBack))
                        {
                            matches.Add(new
                            {
                                id = IdUtil.ToLong(el.Id),
                                name = SafeName(el),
                                category = SafeCategoryName(el),
                                parameterValue = readBack,
                            });
                        }
                    }

                    // Once the cap is reached this also leaves the category loop, and later
                    // categories are not scanned.
                    if (matches.Count >= maxResults) break;
                }

                // When the resolver reports that the name matched no scanned element, the reply
                // becomes a name diagnosis instead of a plain empty match list.
                if (!resolver.FoundAnywhere)
                {
                    // The name resolved on no element at all. Hand the caller the nearest
                    // real names so the next call can succeed.
                    var suggestions = SuggestParameterNames(doc, bics, scopeToActiveView, parameterName!);
                    return new
                    {
                        ok = true,
                        parameterFound = false,
                        scannedTruncated = false,
                        category,
                        parameterName,
                        scope = scopeToActiveView ? "activeView" : "wholeProject",
                        scanned,
                        matchCount = 0,
                        message = $"No parameter named '{parameterName}' exists on any of the {scanned} " +
                                  $"scanned '{category}' element(s), so nothing could match. " +
                                  "This is a parameter-name problem, not an empty result.",
                        hint = suggestions.Count > 0
                            ? "Closest parameter names found on these elements — retry with one of them " +
                              "(names are matched case-insensitively):"
                            : "None of the scanned elements carry any parameter with a similar name. Check the " +
                              "category and the scope (activeView vs whole project), or call get_element_parameters " +
                              "on one element to list its real parameter names.",
                        availableParameterNames = suggestions,
                    };
                }

                // scannedTruncated is true whenever the cap was reached, including the case where
                // exactly maxResults elements matched.
                return new
                {
                    ok = true,
                    parameterFound = true,
                    category,
                    parameterName,
                    // Populated only when the stored name differs — i.e. the caller's
                    // spelling was corrected. Omitted on an exact hit to keep replies lean.
                    resolvedParameterName = resolver.CasingCorrected ? resolver.ResolvedName : null,
                    @operator = operatorName,
                    comparedAgainst = value,
                    scope = scopeToActiveView ? "activeView" : "wholeProject",
                    scanned,
                    matchCount = matches.Count,
                    scannedTruncated = matches.Count >= maxResults,
                    matches,
                };
            }, "find_elements_by_parameter");
        }

        // ----------------------------------------------------------------
        // Gathers the distinct parameter names present on a sample of the scanned category
        // and returns the closest of them. Samples the SAME elements the caller just scanned
        // (honouring scopeToActiveView) so the suggestions are names the caller could actually
        // have matched with a corrected spelling.
        // ----------------------------------------------------------------
        private static List<string> SuggestParameterNames(
            Document doc, List<BuiltInCategory> bics, bool scopeToActiveView, string wanted)
        {
            // Ordinal comparison keeps names that differ only in case as separate entries for the
            // ranker.
            var all = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var bic in bics)
                {
                    // Uses the same scope rule as the main scan, so the sample comes from the
                    // elements the caller searched.
                    FilteredElementCollector col = (scopeToActiveView && doc.ActiveView != null)
                        ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                        : new FilteredElementCollector(doc);

                    col = col.OfCategory(bic).WhereElementIsNotElementType();

                    // Only a sample of instances — the goal is the vocabulary these elements
                    // use, not an exhaustive census. Families share their parameter set.
                    int taken = 0;
                    foreach (var el in col)
                    {
                        // The post-increment lets the first 40 instances through and stops on the
                        // 41st.
                        if (taken++ >= SuggestionSampleSize) break;
                        ParamUtil.CollectParameterNames(el, doc, all);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while sampling is only logged, and the names gathered so far are still
                // ranked.
                PilotLog.Debug("SuggestParameterNames: " + ex.Message);
            }
            // An empty result leads Execute to give the hint that no similar names exist.
            return ParamUtil.RankSimilarNames(all, wanted, MaxSuggestions);
        }

        // ----------------------------------------------------------------
        // Reads the parameter's value back in whatever shape the caller asked for —
        // string compare on the value-string Revit displays, numeric on the double (in
        // display units) or the integer. Different StorageTypes diverge between value-string and
        // raw, so we honour the param's storage type.
        // ----------------------------------------------------------------
        private static bool Compare(Parameter p, string strTarget, double numTarget, string op, out string readBack)
        {
            // readBack is filled for every operator so that a match can report the value as
            // displayed.
            readBack = SafeRead(p);

            // String operators
            switch (op)
            {
                case "equals":
                    // Equality is tested on the display string, ignoring case, with null on either
                    // side treated as empty.
                    return string.Equals(readBack ?? "", strTarget ?? "", StringComparison.OrdinalIgnoreCase);
                case "notequals":
                    return !string.Equals(readBack ?? "", strTarget ?? "", StringComparison.OrdinalIgnoreCase);
                case "contains":
                    // An empty target string is contained in every value, so contains "" matches
                    // every element that has the parameter.
                    return (readBack ?? "").IndexOf(strTarget ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "greater":
                case "less":
                    double val;
                    // Example: in a document showing lengths in millimetres, an internal 1.0 ft
                    // becomes 304.8, so greater 300 matches; if the conversion throws, the
                    // internal value is compared unchanged.
                    if (p.StorageType == StorageType.Double)
                    {
                        val = p.AsDouble();
                        // Compare in the units shown to the user, not Revit's internal units.
                        try { val = UnitUtils.ConvertFromInternalUnits(val, p.GetUnitTypeId()); } catch { }
                    }
                    else if (p.StorageType == StorageType.Integer)
                        val = p.AsInteger();
                    else if (!double.TryParse(readBack, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                        return false;
                    return op == "greater" ? val > numTarget : val < numTarget;
            }
            // Reached only for an operator outside the five handled above, and gives no match.
            return false;
        }

        /// <summary>
        /// Same rule as the copy tool's reader: the non-empty formatted value first, then a raw
        /// rendering by storage type, else an empty string and never null.
        /// </summary>
        private static string SafeRead(Parameter p)
        {
            try
            {
                var s = p.AsValueString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double: return p.AsDouble().ToString("0.######", CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return IdUtil.ToLong(p.AsElementId()).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return "";
        }

        private static string SafeName(Element el)
        {
            // Any exception or null name yields "", so the match is still listed.
            try { return el.Name ?? ""; } catch { return ""; }
        }

        private static string SafeCategoryName(Element el)
        {
            // A missing category or a throwing getter yields "".
            try { return el.Category?.Name ?? ""; } catch { return ""; }
        }
    }
}
