/*
 * Turns analyzed warning groups into objects the Warning Explorer window binds to. The From method
 * on the window model maps each group through the group-level From method, then derives the header
 * counts from the mapped groups. Each group model copies the group's fields, picks a dot brush
 * from the severity text, shortens the description and builds element rows plus a de-duplicated
 * list of element ids.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.UI
{
    // Snapshot the Warning Explorer window binds to:
    // header count band, collapsible group cards, element sub-rows, click-to-isolate.
    public sealed class WarningExplorerViewModel
    {
        public List<WarningGroupVm> Groups { get; private set; }        // top groups (element cards), WPF thread
        public string HeaderText { get; private set; }          // "152 warnings   |   12 types   |   3 fixable"
        public bool HasGroups { get { return Groups != null && Groups.Count > 0; } }

        // Build from analysis groups (RevitAPI thread data, bound on the WPF thread).
        public static WarningExplorerViewModel From(List<WarningTypeGroup> groups)
        {
            WarningExplorerViewModel vm = new WarningExplorerViewModel();
            // A null group list becomes an empty one, giving the header "0 warnings | 0 types | 0
            // fixable".
            List<WarningGroupVm> gs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(groups ?? new List<WarningTypeGroup>(), WarningGroupVm.From));
            vm.Groups = gs;
            // The total sums each group's own Count, not its element rows. For example, groups of
            // 100 and 52 with one fixable give "152 warnings | 2 types | 1 fixable"; singular
            // words appear only for exactly 1.
            int total = System.Linq.Enumerable.Sum(gs, (System.Func<WarningGroupVm, int>)(g => g.Count));
            int fixable = System.Linq.Enumerable.Count(gs, (System.Func<WarningGroupVm, bool>)(g => g.IsFixable));
            vm.HeaderText = total + (total == 1 ? " warning" : " warnings")
                + "   |   " + gs.Count + (gs.Count == 1 ? " type" : " types")
                + "   |   " + fixable + " fixable";
            return vm;
        }
    }

    // One collapsible warning group (design theme).
    public sealed class WarningGroupVm
    {
        public string Key { get; private set; }
        public string Description { get; private set; }        // full description
        public string ShortDescription { get; private set; }   // truncated for the card row
        public string Severity { get; private set; }
        public string RecipeKey { get; private set; }
        public int Count { get; private set; }
        public string CountText { get { return Count.ToString(); } }
        public bool IsFixable { get; private set; }
        public Brush DotBrush { get; private set; }
        public Visibility FixableBadgeVisibility
        {
            get { return IsFixable ? Visibility.Visible : Visibility.Collapsed; }
        }
        public List<WarningElementVm> Elements { get; private set; }
        public List<long> AllIds { get; private set; } // every element id, for "isolate all"

        public static WarningGroupVm From(WarningTypeGroup g)
        {
            WarningGroupVm vm = new WarningGroupVm();
            vm.Key = g.Key;
            // An empty or null description becomes "(warning)", so Clip and the card text always
            // get a non-empty string.
            vm.Description = string.IsNullOrEmpty(g.Description) ? "(warning)" : g.Description;
            vm.ShortDescription = Clip(vm.Description, 90);
            vm.Severity = g.Severity;
            vm.RecipeKey = g.RecipeKey;
            vm.IsFixable = g.IsFixable;
            // Count is copied from the group and is not recomputed from Elements, so the two can
            // differ.
            vm.Count = g.Count;
            vm.DotBrush = BrushFor(g.Severity);
            vm.Elements = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(g.Elements ?? new List<WarningElementRef>(),
                e => new WarningElementVm {
                    Id = e.Id, IdText = e.Id.ToString(),
                    Category = e.Category ?? "", Name = e.Name ?? "" }));
            // Ids of 0 are dropped and duplicates are removed, with first-seen order kept. For
            // example, element ids 5, 0, 7, 5 give 5, 7.
            vm.AllIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(vm.Elements, e => e.Id), i => i != 0)));
            return vm;
        }

        // Tier-colored dot: Corrupt / Error read loudest (design theme).
        private static Brush BrushFor(string severity)
        {
            // Matching is a case-insensitive substring test. A severity such as "recoverableerror"
            // therefore gets Danger, while null, empty or any other text gets Warning.
            if (!string.IsNullOrEmpty(severity))
            {
                if (severity.IndexOf("Corrupt", System.StringComparison.OrdinalIgnoreCase) >= 0) { return Palette.Danger; }
                if (severity.IndexOf("Error", System.StringComparison.OrdinalIgnoreCase) >= 0) { return Palette.Danger; }
            }
            return Palette.Warning;
        }

        private static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) { return s; }
            // A string of up to n characters is returned unchanged. A longer one keeps n-1
            // characters plus "...": with n = 90, a 120-character description becomes 89
            // characters and "...", 92 in total.
            return s.Length > n ? s.Substring(0, n - 1) + "..." : s;
        }
    }

    public sealed class WarningElementVm
    {
        public long Id { get; set; }
        public string IdText { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
    }
}
