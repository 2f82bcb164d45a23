/*
 * Finds or creates user worksets by a cleaned name and reads or switches the active workset, only
 * on workshared documents. Non-workshared documents, empty names and caught exceptions yield null
 * or false rather than throwing, so callers must check the result. EnsureWorkset opens and commits
 * its own transaction; if that fails, null is returned.
 */
using Autodesk.Revit.DB;

namespace PelveRio.LinkHub.Core;

internal static class WorksetHelper
{
    public static WorksetId EnsureWorkset(Document doc, string rawName)
    {
        if (doc == null || !doc.IsWorkshared) return null!;
        string name = Sanitize(rawName);
        if (string.IsNullOrEmpty(name))
            return null!;
        // Case-insensitive match, so asking for "Links" reuses an existing "links" instead of
        // creating a second workset.
        var existing = new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .ToWorksets()
            .FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing.Id;
        try
        {
            using var t = new Transaction(doc, "LinkHub: create workset");
            t.Start();
            var ws = Workset.Create(doc, name);
            t.Commit();
            return ws.Id;
        }
        catch { return null!; }
    }

    public static WorksetId GetActiveWorksetId(Document doc)
    {
        try { return doc != null && doc.IsWorkshared ? doc.GetWorksetTable().GetActiveWorksetId() : null!; }
        catch { return null!; }
    }

    public static bool SetActiveWorksetId(Document doc, WorksetId id)
    {
        if (doc == null || id == null || !doc.IsWorkshared) return false;
        try { doc.GetWorksetTable().SetActiveWorksetId(id); return true; }
        catch { return false; }
    }

    // keep workset names Revit-valid: no {}[]|;<>?`~:\/" or control chars, <= 90 chars.
    public static string Sanitize(string? raw)
    {
        // Trims, replaces each listed or control character with an underscore, then trims again;
        // e.g. "  A/B:C  " becomes "A_B_C".
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new System.Text.StringBuilder(raw.Length);
        const string bad = "{}[]|;<>?`~:\\/\"\n\r\t";
        foreach (char c in raw.Trim())
            sb.Append(bad.IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
        var n = sb.ToString().Trim();
        // Trimmed again after cutting so a cut that lands on a space leaves no trailing blank.
        if (n.Length > 90) n = n[..90].Trim();
        return n;
    }
}
