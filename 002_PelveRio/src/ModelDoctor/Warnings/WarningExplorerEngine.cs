/*
 * Reads the document's warnings once and buckets them by failure definition, counting each bucket
 * and keeping the first warning's description, severity and fix-recipe key as the bucket's own.
 * Each bucket also collects up to a fixed number of failing elements, resolved to id, category and
 * name. Progress is reported every 25 warnings and at the last one. Cancellation returns null
 * rather than a partial list. The buckets come back ranked by severity, then by count.
 */
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelveRio.ModelDoctor.Warnings
{
    // Groups the model's warnings by warning type (failure definition), the way Revit's Review Warnings
    // dialog groups them. Read-only; no transaction is opened.
    internal static class WarningExplorerEngine
    {
        /// <summary>
        /// The cap is per group across all of its warnings; once reached, later element ids are
        /// dropped while Count keeps growing.
        /// </summary>
        private const int MaxElementsPerGroup = 500; // a group can hold thousands of refs - only the first 500 are kept

        public static List<WarningTypeGroup> Analyze(Document doc, Action<int, int> progress = null, CancellationToken token = default)
        {
            var groups = new List<WarningTypeGroup>();
            if (doc == null) return groups;

            IList<FailureMessage> raw;
            try { raw = doc.GetWarnings(); } catch { return groups; }
            if (raw == null || raw.Count == 0) return groups;

            var byKey = new Dictionary<string, WarningTypeGroup>(StringComparer.Ordinal);
            int done = 0;
            foreach (var fm in raw)
            {
                // Callers must tell null (cancelled) apart from an empty list (no document or no
                // warnings).
                if (token.IsCancellationRequested) return null;
                done++;
                // With 60 warnings, progress fires at 25, 50 and 60.
                if (progress != null && (done % 25 == 0 || done == raw.Count))
                {
                    try { progress(done, raw.Count); } catch { }
                }

                string key = KeyOf(fm);
                WarningTypeGroup g;
                // Only the first warning of each key sets Description, Severity and RecipeKey;
                // later warnings of that key just add to Count and Elements.
                if (!byKey.TryGetValue(key, out g))
                {
                    g = new WarningTypeGroup
                    {
                        Key = key,
                        Description = Safe(() => fm.GetDescriptionText()) ?? "(warning)",
                        Severity = Safe(() => fm.GetSeverity().ToString()) ?? "Warning",
                        // Reuse the recipe matcher purely to learn whether the actual Fix button could act on this type.
                        RecipeKey = WarningFixEngine.MatchRecipeKey(fm, doc),
                    };
                    byKey[key] = g;
                    groups.Add(g);
                }
                g.Count++;

                try
                {
                    var ids = fm.GetFailingElements();
                    if (ids != null)
                    {
                        foreach (var id in ids)
                        {
                            // The check runs before each add, so Elements never exceeds
                            // MaxElementsPerGroup.
                            if (g.Elements.Count >= MaxElementsPerGroup) break;
                            g.Elements.Add(ResolveRef(doc, id));
                        }
                    }
                }
                catch { }
            }

            // OrderBy is stable, so groups with equal severity and count keep the order in which
            // their key was first seen.
            return groups.OrderByDescending(x => SeverityRank(x.Severity)).ThenByDescending(x => x.Count).ToList();
        }

        private static string KeyOf(FailureMessage fm)
        {
            try
            {
                var id = fm.GetFailureDefinitionId();
                if (id != null) return id.Guid.ToString();
            }
            catch { }
            // Without a usable definition id, warnings group by identical description text, and by
            // the literal "unknown" when that also fails.
            return Safe(() => fm.GetDescriptionText()) ?? "unknown";
        }

        private static WarningElementRef ResolveRef(Document doc, ElementId id)
        {
            // The ref keeps its id even when lookup fails; Category and Name then stay null.
            var r = new WarningElementRef { Id = IdUtil.ToLong(id) };
            try
            {
                var el = doc.GetElement(id);
                if (el != null)
                {
                    r.Category = Safe(() => el.Category == null ? null : el.Category.Name);
                    r.Name = Safe(() => el.Name);
                }
            }
            catch { }
            return r;
        }

        private static int SeverityRank(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Corrupt is tested before Error, so a string containing both ranks 3.
            if (s.IndexOf("Corrupt", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (s.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return 1; // Warning
        }

        private static string Safe(Func<string> f) { try { return f(); } catch { return null; } }
    }

    public sealed class WarningElementRef
    {
        public long Id;
        public string Category;
        public string Name;
    }

    public sealed class WarningTypeGroup
    {
        public string Key;
        public string Description;
        public string Severity;
        public int Count;
        public string RecipeKey;

        /// <summary>
        /// True only when the fix engine matched a recipe for the group's first warning.
        /// </summary>
        public bool IsFixable { get { return !string.IsNullOrEmpty(RecipeKey); } }

        public List<WarningElementRef> Elements = new List<WarningElementRef>();
    }

    // Result of a warning-explorer load or apply: a status message plus the warning groups.
    public sealed class WeApplyResult
    {
        public string Message;
        public List<WarningTypeGroup> Groups;
    }
}
