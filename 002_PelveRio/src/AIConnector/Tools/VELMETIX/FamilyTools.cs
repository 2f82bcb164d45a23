/*
 * Lets an agent load loadable families into the active Revit project from disk and place instances
 * of them. load_family loads a .rfa inside a transaction and reports the family and its type
 * names, which place_family can then take as input. place_family resolves the type through
 * FindSymbol, which accepts 'Family: Type' or a bare type name and turns a miss or several matches
 * into an error object. It then activates the symbol and creates the instance in its own
 * transaction. Both tools do their Revit work in the callback given to RevitApiBridge.InvokeAsync
 * and return result objects instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Loadable-family tools: <c>place_family</c>, <c>load_family</c>.
    /// Lets the model load a .rfa from disk and drop an instance anywhere in
    /// the model.
    /// </summary>
    internal static class FamilyTools
    {
        [PilotTool("place_family",
            "Places an instance of a loaded loadable-family type at a point — for doors, windows, furniture, equipment, generic models, etc. familyType matches by 'Family: Type' or just the type name (case-insensitive); if ambiguous the candidates are returned. Smart defaults: omitted point → origin; if levelName given the instance is level-based. Use load_family first if the type isn't loaded yet. Use for 'place a desk', 'add a generic model at 0,0'.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Places an instance of any loaded family type at a point.")]
        public static Task<object> PlaceFamily(
            [PilotParam("Family type to place: 'Family: Type' or just the type name.", Required = true)] string familyType,
            [PilotParam("X (feet). Default 0.", Required = false)] double x = 0,
            [PilotParam("Y (feet). Default 0.", Required = false)] double y = 0,
            [PilotParam("Z (feet). Default 0.", Required = false)] double z = 0,
            [PilotParam("Level name to host on. Default: none (free placement).", Required = false)] string? levelName = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null) return (object)ToolError.NoActiveDocument();

                // FindSymbol returns null only together with a non-null error, so once ambig is
                // null the symbol is non-null, which the later null-forgiving uses rely on.
                var symbol = FindSymbol(doc, familyType, out var ambig);
                if (ambig != null) return ambig;

                Level? level = null;
                if (!string.IsNullOrWhiteSpace(levelName))
                {
                    // A level is looked up only when a name is given; a blank name leaves level
                    // null, which selects the free-placement overload below.
                    var (l, lerr) = ElementResolver.ResolveLevel(doc, levelName!);
                    level = l;
                    if (lerr != null) return lerr;
                }

                const StructuralType st = StructuralType.NonStructural;
                var pt = new XYZ(x, y, z);

                FamilyInstance instance;
                try
                {
                    using var tx = new Transaction(doc, "Place family");
                    tx.Start();
                    // A symbol must be active before instances of it can be created, and
                    // regenerating afterwards lets the creation see the activated type; both
                    // happen inside the transaction because activation changes the document.
                    if (!symbol!.IsActive) symbol!.Activate();
                    doc.Regenerate();
                    // The level-based overload is chosen only when a level was resolved; otherwise
                    // the instance goes at the raw point with no level, and it is always
                    // non-structural.
                    instance = level != null
                        ? doc.Create.NewFamilyInstance(pt, symbol, level, st)
                        : doc.Create.NewFamilyInstance(pt, symbol, st);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception from activation or creation becomes a failed result, and
                    // disposing the uncommitted transaction rolls back any partial change.
                    return ToolError.Fail("Placement failed: " + ex.Message,
                        "This family may require a host (wall/face) — hosted families can't be free-placed. Try a host-based workflow or execute_revit_code.");
                }

                return (object)new
                {
                    success = true,
                    placed = ElementResolver.Describe(doc, instance),
                    type = symbol!.Name,
                    family = SafeFamilyName(symbol!),
                    position = new { x, y, z },
                    levelName = level?.Name,
                    message = $"Placed '{SafeFamilyName(symbol!)}: {symbol!.Name}' at ({x:0.##}, {y:0.##}, {z:0.##}).",
                };
            }, "place_family");
        }

        [PilotTool("load_family",
            "Loads a family (.rfa) file from disk into the active project so its types become available to place_family. Returns the loaded family name and its type names. Use for 'load a family', 'import an rfa'. If the family is already loaded it reports the existing types.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Loads a .rfa family file into the project.")]
        public static Task<object> LoadFamily(
            [PilotParam("Full path to the .rfa family file.", Required = true)] string filePath)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null) return (object)ToolError.NoActiveDocument();

                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return ToolError.Fail($"File not found: {filePath}", "Pass a full, existing path to a .rfa file.");
                // Existence is checked before the case-insensitive extension test, so a missing
                // path is reported as not found rather than as the wrong file type.
                if (!filePath.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                    return ToolError.Fail($"Not a family file: {filePath}", "load_family expects a .rfa file.");

                Family? family = null;
                bool loaded;
                try
                {
                    using var tx = new Transaction(doc, "Load family");
                    tx.Start();
                    // The code treats a false result as "already loaded"; the family out value may
                    // then be null, which the lookup below handles.
                    loaded = doc.LoadFamily(filePath, out family);
                    tx.Commit();
                }
                catch (Exception ex) { return ToolError.Fail("Load failed: " + ex.Message); }

                // With no family handed back, the project is searched for a family whose name
                // equals the file name without extension, ignoring case, so Desk.rfa finds a
                // family named 'desk'.
                if (family == null)
                {
                    var baseName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => string.Equals(f.Name, baseName, StringComparison.OrdinalIgnoreCase));
                }
                if (family == null)
                    return ToolError.Fail("Family did not load and could not be found in the project.");

                var types = new List<string>();
                // Type names are gathered best-effort: an exception stops the loop, keeps the
                // names found so far and still lets the call report success.
                try { foreach (ElementId id in family.GetFamilySymbolIds()) if (doc.GetElement(id) is FamilySymbol s) types.Add(s.Name); }
                catch { /* non-critical */ }

                return (object)new
                {
                    success = true,
                    reloaded = !loaded,
                    family = family.Name,
                    typeCount = types.Count,
                    types = types,
                    message = loaded
                        ? $"Loaded family '{family.Name}' with {types.Count} type(s)."
                        : $"Family '{family.Name}' was already loaded ({types.Count} type(s))."
                };
            }, "load_family", TimeSpan.FromSeconds(120));
        }

        /// <summary>
        /// Resolves a query to exactly one FamilySymbol in the project, returning null with error
        /// set when the project has no symbols, nothing matches or several symbols match.
        /// </summary>
        private static FamilySymbol? FindSymbol(Document doc, string query, out object? error)
        {
            error = null;
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            if (all.Count == 0)
            {
                error = ToolError.Fail("No family types in this project.", "Load a family first with load_family.");
                return null;
            }
            // Only the first colon splits: 'Desk: 60 x 30' gives family 'Desk' and type '60 x 30',
            // while 'Chair' leaves the family open and matches that type name in any family.
            var q = (query ?? "").Trim();
            string? famPart = null, typePart = q;
            var colon = q.IndexOf(':');
            if (colon >= 0) { famPart = q[..colon].Trim(); typePart = q[(colon + 1)..].Trim(); }

            // Both parts compare case-insensitively; a symbol whose family name reads as null
            // never matches a given family part.
            var hits = all.Where(s =>
                string.Equals(s.Name, typePart, StringComparison.OrdinalIgnoreCase) &&
                (famPart == null || string.Equals(SafeFamilyName(s), famPart, StringComparison.OrdinalIgnoreCase))
            ).ToList();

            if (hits.Count == 1) return hits[0];
            if (hits.Count == 0)
            {
                // The not-found error lists every symbol as 'Family: Type' so the caller can pick
                // a valid name.
                error = ToolError.NotFound("Family type", query, all.Select(s => SafeFamilyName(s) + ": " + s.Name),
                    "Use 'Family: Type' format. Load it with load_family if it's not in the list.");
                return null;
            }
            // With several hits, such as two families that each hold a type 'Standard', each
            // candidate carries its element id so the duplicates can be told apart.
            var cands = hits.Select(s => $"{SafeFamilyName(s)}: {s.Name} (id {PelveRio.Core.Utils.IdUtil.ToLong(s.Id)})").ToList();
            error = ToolError.Fail($"'{query}' matches {hits.Count} types.", "Qualify with 'Family: Type'.", cands);
            return null;
        }

        private static string? SafeFamilyName(FamilySymbol s)
        {
            // Any exception while reading the family name yields null, so matching and message
            // formatting carry on instead of failing the whole tool call.
            try { return s.Family?.Name ?? s.FamilyName; } catch { return null; }
        }
    }
}
