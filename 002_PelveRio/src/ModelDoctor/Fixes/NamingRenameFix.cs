/*
 * Renames non-template views whose names carry a copy artifact, either a leading "Copy of " or a
 * trailing " Copy" with an optional number, to the base name, adding " 2", " 3" and so on when
 * that name is taken. BaseNameFor is the single test shared by the live preview and Apply, so the
 * preview's count and list come from the same rule the transaction uses. BuildPreview instead
 * echoes the diagnostic's own count and labels. Apply gathers every view name into a
 * case-insensitive set, then renames inside one transaction, keeping that set current so later
 * targets avoid names just assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    // Strips the "Copy of " prefix from views/sheets that were copy-pasted in Revit
    // ("Copy of Floor Plan" -> "Floor Plan"), which collides with the original name.
    // Collision-safe: if the stripped name is already taken it appends " 2", " 3"…
    // Other default names (Level 1, "1 - Default", SHEET-A_101 …) are NOT auto-renamed —
    // for a level or a sheet number the engineer has to choose the real name.
    public sealed class NamingRenameFix : IFixAction, IFixPreviewProbe
    {
        private const string Prefix = "Copy of ";

        public string DiagnosticId { get { return "naming"; } }
        public string Title        { get { return "Strip 'Copy of' prefixes"; } }
        public string ButtonText   { get { return "Rename"; } }

        public bool IsAvailable(Diagnostic d)
        {
            return d != null && d.Supported && !d.HasError && d.Count > 0;
        }

        public FixPreview BuildPreview(Diagnostic d)
        {
            var p = new FixPreview
            {
                Title          = "Rename Views/Sheets",
                AffectedCount  = d != null ? d.Count : 0,
                IsDestructive  = false,
                SafetyNote     = "Removes 'Copy of ' prefixes and ' Copy N' suffixes from view/sheet names (collision-safe). Other default names are left for you to rename. Undo with Ctrl+Z.",
                ApplyButtonText = "Rename & Re-scan",
                Summary        = "Views/sheets named 'Copy of ...' or '... Copy 1' will be renamed to strip the copy artifact."
            };
            // At most the first 20 scan items are used, and items with an empty label are skipped,
            // so fewer than 20 lines can appear.
            if (d != null && d.Items != null)
                foreach (var it in d.Items.Take(20))
                    if (!string.IsNullOrEmpty(it.Label)) p.Lines.Add(it.Label);
            return p;
        }

        // Exact count + examples, from the live document (so the number matches what apply does).
        public FixPreview BuildLivePreview(Diagnostic d, ScanContext ctx)
        {
            var examples = new List<string>();
            var doc = ctx != null ? ctx.Doc : null;
            if (doc != null)
            {
                // Walks every View element, skipping templates and any view whose Name throws, and
                // keeps only the names that BaseNameFor would change.
                foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    var v = o as View;
                    if (v == null || v.IsTemplate) continue;
                    string name = null;
                    try { name = v.Name; } catch { }
                    if (!string.IsNullOrEmpty(name) && BaseNameFor(name) != null) examples.Add(name);
                }
            }
            int total = d != null ? d.Count : 0;
            // Diagnostic issues that are not copy artifacts are reported as the remainder. For
            // example, a count of 12 with 5 strippable names leaves 7. The value is clamped at
            // zero when the live scan finds more names than the diagnostic counted.
            int other = Math.Max(0, total - examples.Count); // naming status also counts blank/spacing/default names we don't auto-rename
            var p = new FixPreview
            {
                Title           = "Rename Views/Sheets",
                AffectedCount   = examples.Count,
                IsDestructive   = false,
                SafetyNote      = "Removes 'Copy of ' prefixes and ' Copy N' suffixes from view/sheet names (collision-safe). Undo with Ctrl+Z.",
                ApplyButtonText = "Rename & Re-scan",
                Summary         = examples.Count == 0
                    ? "No copy-artifact names to strip."
                    : examples.Count + " view(s)/sheet(s) will be renamed." +
                      (other > 0 ? " The other " + other + " naming issue(s) - blank, default or spacing - need a name only you can choose." : "")
            };
            foreach (var e in examples.Take(30)) p.Lines.Add(e);
            // Only the first 30 names are listed; for example, 45 matches give 30 lines plus "+ 15
            // more...".
            if (examples.Count > 30) p.Lines.Add("+ " + (examples.Count - 30) + " more...");
            return p;
        }

        // Given "Copy of Floor Plan" -> "Floor Plan"; "Plan copy" -> "Plan"; null for other names.
        private static readonly Regex CopySuffix = new Regex(@"\sCopy(\s*\d+)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the name without its copy artifact, or null when there is none or when stripping
        /// leaves nothing, so a bare "Copy of " yields null rather than an empty target.
        /// </summary>
        private static string BaseNameFor(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // "Copy of X" (Revit) → "X"
            if (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                string stripped = name.Substring(Prefix.Length).Trim();
                return string.IsNullOrEmpty(stripped) ? null : stripped;
            }
            // "X copy" / "X Copy 1" (Revit duplicate-Copy artifact) → "X". Trim first so a
            // trailing-space name still matches. Collision-safety below keeps it unique.
            if (CopySuffix.IsMatch(name.TrimEnd()))
            {
                // The pattern needs whitespace, then "Copy" in any case, then optional digits at
                // the very end. So "Level 1 copy 3" gives "Level 1", while "Photocopy" does not
                // match.
                string stripped = CopySuffix.Replace(name.TrimEnd(), "").Trim();
                return string.IsNullOrEmpty(stripped) ? null : stripped;
            }
            return null;
        }

        public FixResult Apply(ScanContext ctx)
        {
            var r = new FixResult();
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { r.Message = "No active document."; return r; }

            List<View> views;
            HashSet<string> taken;
            try
            {
                views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => v != null && !v.IsTemplate).ToList();
            }
            catch (Exception ex) { r.Message = ex.Message; return r; }

            // Seeded with every current name, including the view about to be renamed, and compared
            // case-insensitively; a view whose name throws is left out.
            taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in views) { try { taken.Add(v.Name); } catch { } }

            int renamed = 0, skipped = 0;
            try
            {
                using (var tx = new Transaction(doc, "Model Doctor - Strip Name Prefixes"))
                {
                    tx.Start();
                    foreach (var v in views)
                    {
                        string name = null;
                        try { name = v.Name; } catch { }
                        if (string.IsNullOrEmpty(name)) continue;

                        string baseName = BaseNameFor(name);
                        if (baseName == null) continue;

                        string target = baseName;
                        int n = 1;
                        // Probing starts at 2: if "Floor Plan" is taken the target becomes "Floor
                        // Plan 2", and if that is also taken, "Floor Plan 3".
                        while (taken.Contains(target)) { n++; target = baseName + " " + n; }

                        try
                        {
                            // The old name is released and the new one recorded, so later views in
                            // this pass neither collide with the new name nor are blocked by the
                            // old one. A rename that throws counts as skipped without ending the
                            // loop.
                            taken.Remove(name);
                            v.Name = target;
                            taken.Add(target);
                            renamed++;
                        }
                        catch { skipped++; }
                    }
                    // Successful renames are committed together even when some were skipped. An
                    // exception outside the per-view catch leaves the transaction uncommitted, so
                    // Revit rolls it back on dispose, and the result is returned without Success.
                    tx.Commit();
                }
            }
            catch (Exception ex) { r.Message = "Rename failed: " + ex.Message; return r; }

            r.Success = true;
            r.AffectedCount = renamed;
            r.SkippedCount = skipped;
            r.Message = renamed == 0
                ? "No copy-artifact names to rename."
                : "Renamed " + renamed + " view(s)/sheet(s)" + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".";
            return r;
        }
    }
}
