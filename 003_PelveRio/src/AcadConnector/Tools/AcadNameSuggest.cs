/*
 * Builds the failure answer a tool returns when a requested name does not exist, offering up to
 * five near matches. Also collects candidate names from symbol tables and dictionaries. Miss ranks
 * candidates by case-insensitive edit distance, computed by Distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace PelveRio.AcadConnector.Tools;

/// <summary>"No such name" answers with the closest existing names, so the caller can correct itself.</summary>
internal static class AcadNameSuggest
{
    public static object Miss(string kind, string name, IEnumerable<string> candidates, string listTool, string? where = null)
    {
        var all = candidates.Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A candidate is kept if it is within two edits or if either name contains the other.
        // Closest candidates come first. Example: for "Wall", "Wal" has distance 1, while
        // "A-Wall-Ext" has distance 6 but is still kept because it contains "Wall"; it ranks after
        // "Wal".
        var close = all.Select(c => (c, d: Distance(c.ToLowerInvariant(), (name ?? "").ToLowerInvariant())))
            .Where(x => x.d <= 2 || x.c.IndexOf(name ?? "", StringComparison.OrdinalIgnoreCase) >= 0 || (name ?? "").IndexOf(x.c, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(x => x.d).Take(5).Select(x => x.c).ToList();
        string error = $"No {kind} named '{name}'{(string.IsNullOrEmpty(where) ? "" : " " + where)}."
                       + (close.Count > 0 ? " Did you mean: " + string.Join(", ", close) + "?" : "")
                       + $" Call {listTool} to see the names that exist.";
        // Both success and ok are false, so a caller that checks either field sees a failure.
        // didYouMean holds the same list that appears in the message.
        return new { success = false, ok = false, error, didYouMean = close };
    }

    /// <summary>Record names of a symbol table; anonymous records, and layout blocks unless asked, are skipped.</summary>
    public static List<string> SymbolTableNames(Transaction tr, SymbolTable table, bool includeLayouts = false)
    {
        var names = new List<string>();
        foreach (ObjectId id in table)
        {
            var rec = (SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (rec is BlockTableRecord btr && (btr.IsAnonymous || (btr.IsLayout && !includeLayouts))) continue;
            names.Add(rec.Name);
        }
        return names;
    }

    public static List<string> DictionaryKeys(DBDictionary dict) => dict.Cast<DBDictionaryEntry>().Select(e => e.Key).ToList();

    /// <summary>
    /// Levenshtein table: d[i,j] is the fewest inserts, deletes or substitutions that turn the
    /// first i characters of a into the first j of b. For example, "wal" to "wall" is 1.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }
}
