/*
 * Turns free-text category names into Revit BuiltInCategory values. Resolve tries three steps in
 * order: a case-insensitive enum parse of the trimmed text, then the same parse with "OST_"
 * prefixed and spaces removed, then a fixed table of lowercase English words. It returns INVALID
 * when none of these match. ResolveAliases first checks the column words and a few Turkish words,
 * where the column words yield two categories, and otherwise wraps Resolve's single result. It
 * returns an empty list instead of INVALID when nothing matches. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Resolves a user/LLM-provided category string to an Autodesk.Revit.DB.BuiltInCategory.
    /// Accepts: "OST_Walls", "Walls", "wall", "structural columns", etc.
    /// </summary>
    internal static class CategoryResolver
    {
        /// <summary>
        /// Returns the first match from the parse steps and the alias table, or INVALID as the
        /// no-match result that callers test for.
        /// </summary>
        public static BuiltInCategory Resolve(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return BuiltInCategory.INVALID;

            // Only outer whitespace is removed, so inner spaces survive into step 1 and into the
            // alias switch.
            string s = input.Trim();

            // 1) Direct enum name (OST_Walls or Walls)
            if (Enum.TryParse(s, true, out BuiltInCategory direct))
                return direct;

            // 2) With OST_ prefix
            if (!s.StartsWith("OST_", StringComparison.OrdinalIgnoreCase))
            {
                // Spaces are dropped so multi-word names reach the enum spelling, e.g. "Structural
                // Columns" becomes "OST_StructuralColumns" and parses case-insensitively.
                string prefixed = "OST_" + s.Replace(" ", "");
                if (Enum.TryParse(prefixed, true, out BuiltInCategory pref))
                    return pref;
            }

            // 3) Friendly English aliases
            switch (s.ToLowerInvariant())
            {
                case "wall":
                case "walls":
                    return BuiltInCategory.OST_Walls;
                case "door":
                case "doors":
                    return BuiltInCategory.OST_Doors;
                case "window":
                case "windows":
                    return BuiltInCategory.OST_Windows;
                case "floor":
                case "floors":
                    return BuiltInCategory.OST_Floors;
                case "ceiling":
                case "ceilings":
                    return BuiltInCategory.OST_Ceilings;
                case "roof":
                case "roofs":
                    return BuiltInCategory.OST_Roofs;
                case "stair":
                case "stairs":
                    return BuiltInCategory.OST_Stairs;
                case "railing":
                case "railings":
                    // "railing" maps to the stair railing category, not to a separate railing
                    // member.
                    return BuiltInCategory.OST_StairsRailing;
                case "room":
                case "rooms":
                    return BuiltInCategory.OST_Rooms;
                case "area":
                case "areas":
                    return BuiltInCategory.OST_Areas;
                // A single column word gives only architectural columns here; ResolveAliases
                // returns structural columns as well for the same word.
                case "column":
                    return BuiltInCategory.OST_Columns; // architectural columns

                case "columns":
                    return BuiltInCategory.OST_Columns; // architectural columns
                case "structural column":
                case "structural columns":
                    return BuiltInCategory.OST_StructuralColumns;
                // "beam" and "beams" are folded into the structural framing category alongside its
                // own name.
                case "beam":
                case "beams":
                case "structural framing":
                    return BuiltInCategory.OST_StructuralFraming;
                case "structural foundation":
                case "structural foundations":
                // The bare word "foundation" is treated as structural foundation.
                case "foundation":
                case "foundations":
                    return BuiltInCategory.OST_StructuralFoundation;
                case "rebar":
                case "structural rebar":
                    return BuiltInCategory.OST_Rebar;
                case "pipe":
                case "pipes":
                    return BuiltInCategory.OST_PipeCurves;
                case "duct":
                case "ducts":
                    return BuiltInCategory.OST_DuctCurves;
                case "cable tray":
                case "cable trays":
                    return BuiltInCategory.OST_CableTray;
                case "conduit":
                case "conduits":
                    return BuiltInCategory.OST_Conduit;
                case "lighting fixtures":
                case "lighting fixture":
                    return BuiltInCategory.OST_LightingFixtures;
                case "electrical equipment":
                    return BuiltInCategory.OST_ElectricalEquipment;
                case "mechanical equipment":
                    return BuiltInCategory.OST_MechanicalEquipment;
                case "plumbing fixtures":
                case "plumbing fixture":
                    return BuiltInCategory.OST_PlumbingFixtures;
                case "furniture":
                    return BuiltInCategory.OST_Furniture;
                case "casework":
                    return BuiltInCategory.OST_Casework;
                case "generic model":
                case "generic models":
                    return BuiltInCategory.OST_GenericModel;
                case "specialty equipment":
                    // The usual English spelling maps onto the enum member spelled "Speciality".
                    return BuiltInCategory.OST_SpecialityEquipment;
                case "topography":
                    return BuiltInCategory.OST_Topography;
                case "site":
                    return BuiltInCategory.OST_Site;
                case "grid":
                case "grids":
                    return BuiltInCategory.OST_Grids;
                case "level":
                case "levels":
                    return BuiltInCategory.OST_Levels;
                case "sheet":
                case "sheets":
                    return BuiltInCategory.OST_Sheets;
                case "view":
                case "views":
                    return BuiltInCategory.OST_Views;
            }

            // Every case above returns, so falling out of the switch means no step matched.
            return BuiltInCategory.INVALID;
        }

        /// <summary>
        /// Resolves an LLM-provided category input to MULTIPLE aliases when the input
        /// is ambiguous. Critical for tools like category_summary where the user asks
        /// "kolon" and means BOTH architectural columns and structural columns.
        /// Turkish category words are handled here as well.
        /// </summary>
        public static System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> ResolveAliases(string input)
        {
            // The list is always returned, never null, so callers can test Count instead of
            // checking for null.
            var results = new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>();
            // Null or blank input gives an empty list, matching the no-match result at the end.
            if (string.IsNullOrWhiteSpace(input)) return results;

            // Inputs are compared after trimming and invariant lowercasing, so "KOLON " matches
            // "kolon".
            string lower = input.Trim().ToLowerInvariant();

            // Column words → return BOTH architectural and structural
            if (lower == "column" || lower == "columns" || lower == "kolon" || lower == "kolonlar")
            {
                // Architectural columns come first, then structural. The early return keeps
                // Resolve from narrowing the result to OST_Columns alone.
                results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Columns);
                results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns);
                return results;
            }

            // Walls
            if (lower == "duvar" || lower == "duvarlar")
            {
                results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Walls);
                return results;
            }

            // Beams
            if (lower == "kiriş" || lower == "kiris" || lower == "kirisler" || lower == "kirişler")
            {
                results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming);
                return results;
            }

            // Doors / Windows / Floors
            if (lower == "kapı" || lower == "kapi" || lower == "kapilar" || lower == "kapılar")
            { results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Doors); return results; }
            if (lower == "pencere" || lower == "pencereler")
            { results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Windows); return results; }
            // Several spellings are listed, so input typed with partial or no Turkish letters,
            // e.g. "doseme" or "doşeme", still maps to floors.
            if (lower == "döşeme" || lower == "doseme" || lower == "doşeme" || lower == "döşemeler" || lower == "dosemeler")
            { results.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Floors); return results; }

            // Default: resolve single
            var single = Resolve(input);
            // INVALID is never added, so an unmatched input yields an empty list rather than a
            // one-item list holding the sentinel.
            if (single != Autodesk.Revit.DB.BuiltInCategory.INVALID)
                results.Add(single);
            // This path returns at most one category; only the column words above return two.
            return results;
        }
    }
}
