using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Fixes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelveRio.ModelDoctor.Warnings
{
    /// <summary>
    /// Recipe order matters: a warning goes to the first recipe that matches, so moving an entry
    /// can change which fix, and whether a destructive one, handles it.
    /// </summary>
    internal static class WarningFixEngine
    {
        // The first recipe whose Matches() returns true wins.
        private static readonly IWarningRecipe[] Recipes = new IWarningRecipe[]
        {
            new DeleteOrphanedTagsRecipe(),
            new RenumberDuplicateTypeMarksRecipe(),
            new DeleteUnplacedRoomsRecipe(),
            new RenumberDuplicateRoomNumbersRecipe(),
            new RenumberDuplicateMarksRecipe(),
            new UnjoinElementsRecipe(),
            new DeleteCoincidentDuplicatesRecipe(),
        };

        // Read-only. Buckets the model's warnings by recipe so the card can show the user exactly which
        // "Fix" options apply and how many warnings each one covers. No transaction is opened here.
        public static WarningAnalysis Analyze(Document doc, Action<int, int> progress = null, CancellationToken token = default(CancellationToken))
        {
            var analysis = new WarningAnalysis();
            if (doc == null) return analysis;

            IList<FailureMessage> warnings;
            try { warnings = doc.GetWarnings(); } catch { return analysis; }
            if (warnings == null) return analysis;

            // TotalCount is set before the loop, so a cancelled analysis still reports the full
            // count while Options stays empty.
            analysis.TotalCount = warnings.Count;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);

            int done = 0;
            foreach (var fm in warnings)
            {
                if (token.IsCancellationRequested) { analysis.Cancelled = true; return analysis; }
                done++;
                if (progress != null && (done % 25 == 0 || done == warnings.Count)) { try { progress(done, warnings.Count); } catch { } }

                var recipe = Match(fm, doc);
                // Warnings no recipe claims are counted as manual; matched ones are only tallied
                // here, nothing is changed.
                if (recipe == null) { analysis.ManualCount++; continue; }

                int c;
                counts.TryGetValue(recipe.Key, out c);
                counts[recipe.Key] = c + 1;
            }

            // Options are emitted in recipe order, not by count, and only for recipes with at
            // least one match.
            foreach (var r in Recipes)
            {
                int n;
                if (counts.TryGetValue(r.Key, out n) && n > 0)
                {
                    analysis.Options.Add(new WarningFixOption
                    {
                        Key = r.Key,
                        DisplayName = r.DisplayName,
                        FixDescription = r.FixDescription,
                        IsDestructive = r.IsDestructive,
                        DefaultChecked = r.DefaultChecked,
                        Count = n,
                    });
                }
            }
            return analysis;
        }

        public static FixResult Apply(Document doc, IList<string> selectedKeys)
        {
            var r = new FixResult();
            if (doc == null) { r.Message = "No active document."; return r; }

            // Keys compare ordinally and case-sensitively, so they must equal recipe Keys exactly;
            // duplicate keys collapse.
            var keep = new HashSet<string>(selectedKeys ?? new List<string>(), StringComparer.Ordinal);
            // An empty selection counts as success with no transaction opened.
            if (keep.Count == 0) { r.Success = true; r.Message = "Nothing selected."; return r; }

            IList<FailureMessage> warnings;
            try { warnings = doc.GetWarnings(); }
            catch (Exception ex) { r.Message = ex.Message; return r; }
            if (warnings == null) { r.Success = true; r.Message = "No warnings."; return r; }

            // Only warnings that match a recipe the user actually ticked are handed over. Everything else is
            // left for Revit's own review dialog.
            var grouped = new Dictionary<string, List<FailureMessage>>(StringComparer.Ordinal);
            foreach (var fm in warnings)
            {
                // Warnings are re-read and re-matched here rather than reusing Analyze, so the
                // buckets reflect the model at apply time.
                var recipe = Match(fm, doc);
                if (recipe == null || !keep.Contains(recipe.Key)) continue;
                if (!grouped.ContainsKey(recipe.Key)) grouped[recipe.Key] = new List<FailureMessage>();
                grouped[recipe.Key].Add(fm);
            }

            if (grouped.Count == 0) { r.Success = true; r.Message = "Nothing to fix."; return r; }

            int total = 0;
            try
            {
                using (var t = new Transaction(doc, "Model Doctor - Fix Warnings"))
                {
                    t.Start();
                    // Recipes run in array order inside the one transaction, so an earlier
                    // recipe's edits are visible to later ones.
                    foreach (var recipe in Recipes)
                    {
                        List<FailureMessage> bucket;
                        if (!grouped.TryGetValue(recipe.Key, out bucket) || bucket.Count == 0) continue;
                        // A recipe's return value is added as its affected count; a throwing
                        // recipe adds nothing.
                        try { total += recipe.Apply(doc, bucket); }
                        catch
                        {
                            // One recipe failing (e.g. a type Revit refuses to renumber) must not abort the rest of
                            // the batch or sink the whole transaction. Keep the partial work; the warning stays.
                        }
                    }
                    // A throw from Commit or Start lands in the outer catch and reports failure;
                    // per-recipe throws never reach it.
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                r.Message = "Fix failed: " + ex.Message;
                return r;
            }

            r.Success = true;
            r.AffectedCount = total;
            r.Message = "Resolved warnings affecting " + total + " element(s).";
            return r;
        }

        internal static bool IsDestructiveKey(string key)
        {
            foreach (var r in Recipes) if (r.Key == key) return r.IsDestructive;
            // An unrecognised key is reported as destructive, so the caller errs towards
            // confirmation.
            return true; // unknown key - treat as destructive
        }

        // Answers "would Apply() be able to fix this one?" for the warning explorer's per-type Fix column.
        internal static string MatchRecipeKey(FailureMessage fm, Document doc)
        {
            var r = Match(fm, doc);
            return r == null ? null : r.Key;
        }

        private static IWarningRecipe Match(FailureMessage fm, Document doc)
        {
            foreach (var r in Recipes)
            {
                // A recipe whose Matches throws is treated as not matching and the next recipe is
                // tried.
                try { if (r.Matches(fm, doc)) return r; } catch { }
            }
            return null;
        }
    }

    // One "Fix" option in the card. A checkbox bound to one of these is what the user ticks.
    public sealed class WarningFixOption
    {
        public string Key;
        public string DisplayName;
        public string FixDescription;
        public bool IsDestructive;
        public int Count;
        public bool DefaultChecked;
    }

    // A per-recipe breakdown plus a count of warnings no recipe claims.
    public sealed class WarningAnalysis
    {
        public List<WarningFixOption> Options = new List<WarningFixOption>();
        public int ManualCount;
        public int TotalCount;
        public bool Cancelled;
        public bool HasFixable { get { return Options != null && Options.Count > 0; } }
    }
}
