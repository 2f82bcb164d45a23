/*
 * Replaces every occurrence of a search string inside writable, string-typed parameter values on a
 * set of Revit elements chosen by scope and an optional category. Execute validates and normalises
 * its inputs on the calling thread, then runs the rest through RevitApiBridge.InvokeAsync. That
 * callback resolves the elements, enforces the element cap, runs a read-only preview pass when
 * confirm is false, and then applies the edits inside one transaction. Both passes share
 * IsTargeted for choosing parameters and ReplaceAll for computing new values, so the preview
 * counts the same values the write pass would change. The result reports per-parameter counts and
 * per-value errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;
using DrareRa.Safety;

namespace PelveRio.AIConnector.Tools.Elements;

/// <summary>
/// Find and replace a string inside parameter VALUES across elements.
/// e.g. replace "IR" with "IR [N/A]" in every value of the "GEN"/"KEY"/"REF"/"GEO" parameters.
///
/// Distinct from the single-parameter set_parameter_value/set_element_parameter: this
/// does a substring find/replace, and lets the caller target many parameters at once
/// (by exact names and/or by name prefixes like GEN, KEY, REF, GEO).
/// </summary>
internal static class FindReplaceParameterTool
{
    // Safety cap on how many elements we'll scan/modify in one call.
    private const int MaxElements = 5000;

    /// <summary>
    /// Registered as a writing tool (ReadOnly = false); the returned anonymous object has success
    /// true only when at least one value was actually set.
    /// </summary>
    [PilotTool(
        name: "find_replace_parameter",
        description:
            "Find-and-replace text inside parameter VALUES across elements. " +
            "e.g. replace 'IR' with 'IR [N/A]' in every value of parameters starting with GEN/KEY/REF/GEO. " +
            "Pass findText + replaceText, and target parameters by parameterNames (exact) and/or parameterPrefixes (name starts-with). " +
            "scope: 'activeView' (default), 'selection', or 'project'; optional category. " +
            "Only text parameters are touched; only values that CONTAIN findText change. " +
            "matchCase=false by default. Use for leri IR [N/A] yap', 'find/replace in Comments'. Transaction-wrapped, Ctrl+Z undoable.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Find/replace text in parameter values across elements (by name or prefix).")]
    public static Task<object> Execute(
        [PilotParam("Text to find inside parameter values.", Required = true)] string findText,
        [PilotParam("Replacement text. Empty string clears the found text.", Required = true)] string replaceText,
        [PilotParam("Exact parameter names to target. Combine with parameterPrefixes or omit both to scan all text params.", Required = false)] string[]? parameterNames = null,
        [PilotParam("Parameter name PREFIXES to target (e.g. ['GEN','KEY','REF','GEO']). Matches any param whose name starts with one of these.", Required = false)] string[]? parameterPrefixes = null,
        [PilotParam("Scope: 'activeView' (default), 'selection', or 'project'.", Required = false)] string scope = "activeView",
        [PilotParam("Optional category filter ('Walls', 'Doors'…).", Required = false)] string? category = null,
        [PilotParam("Case-sensitive match. Default false.", Required = false)] bool matchCase = false,
        [PilotParam("Required when 25 or more values would change. Without it the tool reports exactly what would be replaced and changes nothing.", Required = false)] bool confirm = false)
    {
        // An empty or null find string is rejected before any document access, so every later
        // IndexOf and ReplaceAll call gets a non-empty search string.
        if (string.IsNullOrEmpty(findText))
            return Task.FromResult<object>(new { success = false, error = "findText is required." });
        if (replaceText is null) replaceText = ""; // empty string clears the found text

        // Scope is trimmed and lower-cased before comparison, so ' ActiveView ' becomes
        // 'activeview'; a null scope falls back to the active view.
        var sc = (scope ?? "activeView").Trim().ToLowerInvariant();
        if (sc != "activeview" && sc != "selection" && sc != "project")
            return Task.FromResult<object>(new { success = false, error = "scope must be 'activeView', 'selection', or 'project'." });

        // Blank entries are dropped and the rest trimmed; if both lists end up empty, IsTargeted
        // treats every text parameter as targeted.
        var exactNames = (parameterNames ?? System.Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        var prefixes = (parameterPrefixes ?? System.Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();

        // The same comparison drives value matching and parameter-name matching in IsTargeted, so
        // with matchCase=false the prefix 'gen' also matches a parameter named 'GEN_Code'.
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        // Everything that reads or writes the Revit document runs inside this callback; the
        // validation failures above return without entering it.
        return RevitApiBridge.InvokeAsync(app =>
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc is null) return (object)new { success = false, error = "No active Revit document." };

            // ---- resolve element set by scope ----
            List<Element> elements;
            // Selection scope takes the selected ids as they are, so the category filter is not
            // applied here; ids that no longer resolve to an element are dropped.
            if (sc == "selection")
            {
                var ids = uidoc!.Selection.GetElementIds();
                if (ids == null || ids.Count == 0)
                    return (object)new { success = false, error = "Nothing selected — select elements or use scope 'activeView'/'project'." };
                elements = ids.Select(id => doc.GetElement(id)).Where(e => e != null).ToList()!;
            }
            else
            {
                // With no active view, the activeView scope falls back to collecting from the
                // whole document.
                FilteredElementCollector collector = (sc == "activeview" && doc.ActiveView is not null)
                    ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                    : new FilteredElementCollector(doc);
                // Elements that are themselves types are excluded, so only non-type elements have
                // their parameters edited.
                collector = collector.WhereElementIsNotElementType();
                if (!string.IsNullOrWhiteSpace(category))
                {
                    // With a category, elements come from ResolveByCategory, which builds its own
                    // per-category collectors using the same scope rule; a name that resolves to
                    // no category fails the call.
                    var bics = CategoryResolver.ResolveAliases(category);
                    if (bics.Count == 0)
                        return (object)new { success = false, error = $"Unknown category '{category}'." };
                    elements = ResolveByCategory(doc, bics, sc);
                }
                else
                {
                    elements = collector.ToElements().ToList();
                }
            }

            // The cap is checked before the preview, so an oversized scope gets neither a preview
            // nor any edits.
            if (elements.Count > MaxElements)
                return (object)new
                {
                    success = false,
                    totalCount = elements.Count,
                    cap = MaxElements,
                    suggestion = $"Scope hits {elements.Count} elements (cap {MaxElements}). Narrow by category or selection."
                };

            int elementsChanged = 0;
            int valuesReplaced = 0;
            // Keyed case-insensitively, so counts for parameter names that differ only in case are
            // merged.
            var perParamCounts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var errors = new List<object>();

            // True for parameters the caller has targeted; with no names or prefixes every text parameter is targeted.
            bool IsTargeted(string? pname)
            {
                // A null name, which TrySafe returns when reading the definition throws, makes the
                // parameter untargeted and skipped.
                if (string.IsNullOrEmpty(pname)) return false;
                if (exactNames.Count == 0 && prefixes.Count == 0) return true;
                if (exactNames.Any(n => string.Equals(n, pname, cmp))) return true;
                if (prefixes.Any(pre => pname!.StartsWith(pre, cmp))) return true;
                return false;
            }

            // Preview (no confirm): report what would change without touching anything.
            if (!confirm)
            {
                // The preview applies the same filters as the write pass below but only records
                // the original values that would change.
                var changeValues = new List<string>();
                int elementsWouldChange = 0;
                foreach (var e in elements)
                {
                    bool wouldTouch = false;
                    foreach (Parameter p in e.Parameters)
                    {
                        if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                        var pname = TrySafe(() => p.Definition?.Name);
                        if (!IsTargeted(pname)) continue;
                        var cur = p.AsString();
                        if (string.IsNullOrEmpty(cur) || cur.IndexOf(findText, cmp) < 0) continue;
                        // A value can contain findText and still not change: with matchCase=false,
                        // replacing 'ir' by 'IR' in 'IR' gives 'IR', so it is not counted.
                        if (!string.Equals(ReplaceAll(cur, findText, replaceText, cmp), cur, StringComparison.Ordinal))
                        {
                            changeValues.Add(cur);
                            wouldTouch = true;
                        }
                    }
                    if (wouldTouch) elementsWouldChange++;
                }

                // When BulkChangeGate says the count needs confirmation, the refusal describes the
                // planned change and summarises the affected values; otherwise execution falls
                // through and the write pass runs even though confirm is false.
                if (BulkChangeGate.NeedsConfirmation(changeValues.Count, false))
                    return (object)BulkChangeGate.Refuse("find_replace_parameter", changeValues.Count,
                        $"replace '{findText}' with '{replaceText}' in {changeValues.Count} parameter value(s) across {elementsWouldChange} element(s), scope '{scope}'",
                        BulkChangeGate.Summarise(changeValues));
            }

            // All edits share one transaction, so a single Ctrl+Z undoes the whole run.
            try
            {
                using Transaction tx = new(doc, "Find/replace parameter");
                tx.Start();

                foreach (var e in elements)
                {
                    bool elementTouched = false;
                    foreach (Parameter p in e.Parameters)
                    {
                        if (p is null || p.IsReadOnly) continue;
                        if (p.StorageType != StorageType.String) continue;

                        var pname = TrySafe(() => p.Definition?.Name);
                        if (!IsTargeted(pname)) continue;

                        var current = p.AsString();
                        if (string.IsNullOrEmpty(current)) continue;
                        if (current.IndexOf(findText, cmp) < 0) continue; // find text must appear

                        var updated = ReplaceAll(current, findText, replaceText, cmp);
                        // Same no-op check as the preview, so valuesReplaced counts only values
                        // that really change.
                        if (string.Equals(updated, current, StringComparison.Ordinal)) continue;

                        // A Set that throws is recorded in errors and the loop continues, so one
                        // bad parameter does not abort the transaction; a Set that returns false
                        // is neither counted nor reported.
                        try
                        {
                            if (p.Set(updated))
                            {
                                valuesReplaced++;
                                elementTouched = true;
                                perParamCounts[pname!] = perParamCounts.TryGetValue(pname!, out var c) ? c + 1 : 1;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            errors.Add(new { elementId = PelveRio.Core.Utils.IdUtil.ToLong(e.Id), parameter = pname, error = ex.Message });
                        }
                    }
                    if (elementTouched) elementsChanged++;
                }

                // Commit happens once, after every element; if Start, the loop or Commit throws,
                // the outer catch returns a failure and nothing is committed.
                tx.Commit();
            }
            catch (System.Exception ex)
            {
                return new { success = false, error = $"Find/replace transaction failed: {ex.Message}" };
            }

            // Only the 50 parameters with the most replacements are listed, highest count first.
            var perParam = perParamCounts
                .OrderByDescending(kv => kv.Value)
                .Select(kv => new { parameterName = kv.Key, valuesReplaced = kv.Value })
                .Take(50)
                .ToList();

            // success is false when nothing was replaced, even if the call ran without error.
            return new
            {
                success = valuesReplaced > 0,
                findText,
                replaceText,
                scope = sc,
                elementsScanned = elements.Count,
                elementsChanged,
                valuesReplaced,
                perParameter = perParam,
                errors,
                message = valuesReplaced > 0
                    ? $"Replaced '{findText}' → '{replaceText}' in {valuesReplaced} value(s) across {elementsChanged} element(s). Undo with Ctrl+Z."
                    : $"No values contained '{findText}' in the targeted parameters."
            };
        }, "find_replace_parameter");
    }

    /// <summary>
    /// Resolve elements by category, honoring the scope: activeView restricts to the active view,
    /// otherwise the whole model. Returns a list so we can count/cap before modifying.
    /// </summary>
    private static List<Element> ResolveByCategory(Document doc, IList<BuiltInCategory> bics, string scope)
    {
        // Queries each resolved category with its own collector and concatenates the results in
        // category order, so the caller can count them against the cap before editing.
        var list = new List<Element>();
        foreach (var bic in bics)
        {
            FilteredElementCollector c = (scope == "activeview" && doc.ActiveView is not null)
                ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                : new FilteredElementCollector(doc);
            foreach (var e in c.OfCategory(bic).WhereElementIsNotElementType())
                list.Add(e);
        }
        return list;
    }

    /// <summary>Case-aware all-occurrence replacement of <paramref name="find"/> in <paramref name="input"/>.</summary>
    private static string ReplaceAll(string input, string find, string replace, StringComparison cmp)
    {
        // An empty input or find string returns the input unchanged, which also keeps the loop
        // below from spinning on a zero-length match.
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(find)) return input;
        var sb = new StringBuilder();
        int start = 0;
        // The loop scans the original input, not the output, so replacement text is never
        // rescanned. Example with ignore case, input 'IR-ir', find 'ir', replace 'X': a match at 0
        // appends 'X' and start becomes 2; a match at 3 appends '-' and 'X' and start becomes 5;
        // no further match appends the empty tail, giving 'X-X'.
        while (true)
        {
            int idx = input.IndexOf(find, start, cmp);
            if (idx < 0)
            {
                sb.Append(input, start, input.Length - start);
                break;
            }
            sb.Append(input, start, idx - start);
            sb.Append(replace);
            // Skipping the full match length means overlapping matches are not replaced: in 'aaa'
            // with find 'aa', only the first two characters are replaced.
            start = idx + find.Length;
        }
        return sb.ToString();
    }

    private static string? TrySafe(System.Func<string?> f)
    {
        // Any exception becomes null, which IsTargeted treats as an untargeted parameter.
        try { return f(); } catch { return null; }
    }
}
