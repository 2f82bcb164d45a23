using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Core;

/// <summary>
/// Turns an agent-supplied element reference into an <see cref="Element"/>. Handles the two
/// practical forms: a numeric id and a human <c>Name</c> / <c>Mark</c> scoped to a category.
/// </summary>
internal static class ElementResolver {

    /// <summary>Up to this many candidate ids/names are listed when a lookup fails or is ambiguous.</summary>
    private const int MaxCandidates = 25;

    /// <summary>
    /// Binds an element by its integer id. Returns null when the document is missing or the id
    /// does not resolve.
    /// </summary>
    public static Element ById(Document doc, long id) {
        if (doc == null) return null;
        // Any exception from id conversion or lookup is reported the same as a missing element.
        try { return doc.GetElement(IdUtil.FromLong(id)); }
        catch { return null; }
    }

    /// <summary>
    /// Resolves <paramref name="reference"/> (an integer id or a Name/Mark string) for a
    /// <paramref name="category"/>. Returns the element and a null error on success; on failure
    /// returns a null element plus a populated <see cref="ToolError"/> so the caller can just
    /// <c>return error;</c>.
    /// </summary>
    public static (Element element, object error) Resolve(Document doc, string reference, string category = null) {
        if (doc == null) return (null, ToolError.NoActiveDocument());
        if (string.IsNullOrWhiteSpace(reference)) {
            return (null, ToolError.Fail("Element reference is empty.",
                "Pass an element id, Name, or Mark value."));
        }
        string trimmed = reference.Trim();

        // 1) Direct id lookup.
        if (long.TryParse(trimmed, out var id)) {
            var byId = ById(doc, id);
            return byId != null ? (byId, null) : (null, ToolError.ElementNotFound(id, doc));
        }

        // 2) Name / Mark lookup — needs a category.
        var cats = CategoryResolver.ResolveAliases(category);
        if (cats == null || cats.Count == 0) {
            return (null, ToolError.Fail(
                $"Cannot resolve '{reference}' by name without a category.",
                "Provide a category (e.g. 'Walls', 'Doors') so the name/Mark lookup is scoped."));
        }

        var matches = new List<Element>();
        // Candidates are collected deduplicated + sorted (case-insensitive) so the list is stable,
        // and capped at 25 names.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var bic in cats) {
            foreach (var el in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()) {
                string n = SafeName(el), mark = SafeMark(el);
                // The name list fills from the first elements scanned, in collector order, and
                // stops growing at 25 even though matching continues; the SortedSet only orders
                // and dedupes that capped subset.
                if (names.Count < MaxCandidates && !string.IsNullOrWhiteSpace(n)) names.Add(n);
                // Name and Mark both count, so one element matching on both is added once, but two
                // elements sharing a Mark yield an ambiguity even if their names differ.
                if (Equalsish(n, trimmed) || Equalsish(mark, trimmed)) matches.Add(el);
            }
        }

        if (matches.Count == 1) return (matches[0], null);
        if (matches.Count == 0) {
            return (null, ToolError.NotFound("Element named/marked", reference, names,
                $"No {category} has Name or Mark = '{reference}'. Existing names are listed; " +
                $"use find_elements_by_parameter for a parameter-based search."));
        }

        // Ambiguous — same name/mark on several elements, so surface every candidate rather than guessing.
        var candidates = matches.Take(MaxCandidates)
            .Select(e => $"{SafeName(e)} (id {e.Id.ToLong()}, Mark {SafeMark(e) ?? "-"})").ToList();
        return (null, ToolError.Fail(
            $"'{reference}' is ambiguous — {matches.Count} {category} match.",
            "Pass the specific element id from the candidates below.", candidates));
    }

    /// <summary>
    /// Resolves a level by <c>Name</c> for <c>set_element_level</c>. A null/blank
    /// <paramref name="name"/> resolves to the project's LOWEST level by Elevation. Returns the
    /// level and a null error on success, or a null level plus a <see cref="ToolError"/> listing the
    /// available level names so the agent can self-correct.
    /// </summary>
    public static (Level level, object error) ResolveLevel(Document doc, string name) {
        if (doc == null) return (null, ToolError.NoActiveDocument());
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        if (levels.Count == 0) {
            return (null, ToolError.Fail("Project has no levels.", "Create a level first (create_level)."));
        }
        if (string.IsNullOrWhiteSpace(name)) {
            // Ties in Elevation resolve to whichever level the collector returned first, since
            // OrderBy is stable.
            return (levels.OrderBy(l => l.Elevation).First(), null);
        }
        // Only the first case-insensitive match is taken; two levels differing only by case
        // resolve to the earlier one without an ambiguity error.
        var match = levels.FirstOrDefault(l => string.Equals(l.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        return match != null
            ? (match, null)
            : (null, ToolError.NotFound("Level", name, levels.Select(l => l.Name),
                "Pick an existing level below or omit levelName to use the lowest level."));
    }

    /// <summary>A compact element descriptor.</summary>
    public static object Describe(Document doc, Element el) {
        if (el == null) return null;
        string levelName = null;
        // Level and type lookups are guarded separately so a failure reading one still lets the
        // other and the rest of the descriptor come back.
        try {
            var lvl = el.LevelId;
            if (doc != null && lvl != null && lvl != ElementId.InvalidElementId) {
                levelName = (doc.GetElement(lvl) as Level)?.Name;
            }
        } catch { }
        string typeName = null;
        try {
            var typeId = el.GetTypeId();
            if (doc != null && typeId != null && typeId != ElementId.InvalidElementId) {
                typeName = doc.GetElement(typeId)?.Name;
            }
        } catch { }
        return new { revitElementId = el.Id.ToLong(), name = SafeName(el), category = SafeCat(el), levelName, typeName };
    }

    private static string SafeCat(Element el) { try { return el.Category?.Name; } catch { return null; } }
    /// <summary>
    /// An empty or null left side never matches, so elements without a Name or Mark cannot be
    /// picked up by an empty reference.
    /// </summary>
    private static bool Equalsish(string a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string SafeName(Element el) { try { return el.Name; } catch { return null; } }

    /// <summary>The Mark (ALL_MODEL_MARK / "Mark") string of an element, or null.</summary>
    private static string SafeMark(Element el) {
        try {
            // The built-in parameter is tried first; the "Mark" lookup by name covers elements
            // where that built-in is absent.
            var p = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? el.LookupParameter("Mark");
            return p?.AsString();
        } catch { return null; }
    }
}
