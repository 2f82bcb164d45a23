using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.ModelDoctor.Warnings
{
    /// <summary>
    /// One automatic fix for one kind of Revit warning. Apply runs inside the engine's
    /// transaction and returns the number of elements it changed or deleted.
    /// </summary>
    internal interface IWarningRecipe
    {
        string Key { get; }
        string DisplayName { get; }
        string FixDescription { get; }
        bool IsDestructive { get; }
        bool DefaultChecked { get; }
        bool Matches(FailureMessage fm, Document doc);
        int Apply(Document doc, List<FailureMessage> warnings);
    }

    internal static class RecipeUtil
    {
        public static bool Has(FailureMessage fm, params string[] parts)
        {
            // Every part must appear, ignoring case. Missing description text is treated as an
            // empty string.
            string s = fm.GetDescriptionText() ?? "";
            return parts.All(p => s.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Ids that no longer resolve to an element are dropped.
        /// </summary>
        public static IEnumerable<Element> Failing(Document doc, FailureMessage fm)
            => fm.GetFailingElements().Select(doc.GetElement).Where(e => e != null);

        public static int Delete(Document doc, IEnumerable<ElementId> ids)
        {
            // n counts only deletions that succeed, and repeated ids across warnings are collapsed
            // first.
            int n = 0;
            // Each id is deleted on its own so one that is already gone (deleted with an earlier
            // element) doesn't stop the rest.
            foreach (var id in ids.Distinct().ToList())
            {
                if (doc.GetElement(id) == null) continue;
                try { doc.Delete(id); n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// Within each warning the first element keeps its value; the others get "value-2",
        /// "value-3"…, skipping values that any element of the model already holds.
        /// </summary>
        public static int Renumber(Document doc, List<FailureMessage> warnings, string param, bool types)
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Values are gathered from every type, or every instance, in the model, not just the
            // failing ones, so a new suffix never collides with a value held elsewhere.
            var all = types ? new FilteredElementCollector(doc).WhereElementIsElementType()
                            : new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (Element e in all)
            {
                string v = e.LookupParameter(param)?.AsString();
                if (!string.IsNullOrEmpty(v)) used.Add(v);
            }
            // This stops an element named in several warnings from being renumbered twice.
            var done = new HashSet<long>();
            int n = 0;
            foreach (var fm in warnings)
            {
                // The lowest id keeps its value. For example, if Mark "A" is on 101, 205 and 307,
                // then 205 becomes "A-2" and 307 becomes "A-3", unless those values are already in
                // use.
                var els = Failing(doc, fm).OrderBy(e => e.Id.Value).ToList();
                foreach (var e in els.Skip(1))
                {
                    if (!done.Add(e.Id.Value)) continue;
                    Parameter p = e.LookupParameter(param);
                    if (p == null || p.IsReadOnly) continue;
                    // An empty value produces "-2", "-3" and so on.
                    string baseVal = p.AsString() ?? "";
                    int k = 2;
                    while (used.Contains(baseVal + "-" + k)) k++;
                    string next = baseVal + "-" + k;
                    // A value is reserved and counted only when Set succeeds.
                    if (p.Set(next)) { used.Add(next); n++; }
                }
            }
            return n;
        }
    }

    internal sealed class DeleteOrphanedTagsRecipe : IWarningRecipe
    {
        public string Key => "orphaned_tags";
        public string DisplayName => "Orphaned tags";
        public string FixDescription => "Delete tags that no longer point at an element.";
        public bool IsDestructive => true;
        public bool DefaultChecked => true;
        /// <summary>
        /// The two words are checked separately, so their order in the text does not matter. The
        /// failing elements must also include a tag.
        /// </summary>
        public bool Matches(FailureMessage fm, Document doc)
            => RecipeUtil.Has(fm, "tag") && RecipeUtil.Has(fm, "orphan") && RecipeUtil.Failing(doc, fm).Any(e => e is IndependentTag);
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Delete(doc, warnings.SelectMany(fm => RecipeUtil.Failing(doc, fm)).OfType<IndependentTag>().Select(t => t.Id));
    }

    internal sealed class RenumberDuplicateTypeMarksRecipe : IWarningRecipe
    {
        public string Key => "dup_type_marks";
        public string DisplayName => "Duplicate Type Mark values";
        public string FixDescription => "Give each repeated Type Mark a unique suffix (-2, -3…).";
        public bool IsDestructive => false;
        public bool DefaultChecked => true;
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "duplicate", "Type Mark");
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Renumber(doc, warnings, "Type Mark", true);
    }

    internal sealed class DeleteUnplacedRoomsRecipe : IWarningRecipe
    {
        public string Key => "unenclosed_rooms";
        public string DisplayName => "Rooms not in an enclosed region";
        public string FixDescription => "Delete rooms that have no area (not placed or not enclosed).";
        public bool IsDestructive => true;
        public bool DefaultChecked => false;
        /// <summary>
        /// Apply also requires zero area, so a room named in the warning that now has area is left
        /// in place.
        /// </summary>
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "Room", "enclosed");
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Delete(doc, warnings.SelectMany(fm => RecipeUtil.Failing(doc, fm))
                .OfType<SpatialElement>().Where(r => r.Area <= 0).Select(r => r.Id));
    }

    internal sealed class RenumberDuplicateRoomNumbersRecipe : IWarningRecipe
    {
        public string Key => "dup_room_numbers";
        public string DisplayName => "Rooms with the same Number";
        public string FixDescription => "Give each repeated room number a unique suffix (-2, -3…).";
        public bool IsDestructive => false;
        public bool DefaultChecked => true;
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "Rooms", "same Number");
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Renumber(doc, warnings, "Number", false);
    }

    internal sealed class RenumberDuplicateMarksRecipe : IWarningRecipe
    {
        public string Key => "dup_marks";
        public string DisplayName => "Duplicate Mark values";
        public string FixDescription => "Give each repeated Mark a unique suffix (-2, -3…).";
        public bool IsDestructive => false;
        public bool DefaultChecked => true;
        /// <summary>
        /// Type Mark warnings also contain "Mark", so they are excluded here and handled by the
        /// Type Mark recipe.
        /// </summary>
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "duplicate", "Mark") && !RecipeUtil.Has(fm, "Type Mark");
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Renumber(doc, warnings, "Mark", false);
    }

    internal sealed class UnjoinElementsRecipe : IWarningRecipe
    {
        public string Key => "joined_not_intersecting";
        public string DisplayName => "Joined elements that don't intersect";
        public string FixDescription => "Unjoin the highlighted pairs.";
        public bool IsDestructive => false;
        public bool DefaultChecked => true;
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "joined", "do not intersect");
        public int Apply(Document doc, List<FailureMessage> warnings)
        {
            int n = 0;
            foreach (var fm in warnings)
            {
                var els = RecipeUtil.Failing(doc, fm).ToList();
                // Every pair of failing elements is tried; only pairs that are still joined are
                // unjoined and counted.
                for (int i = 0; i < els.Count; i++)
                    for (int j = i + 1; j < els.Count; j++)
                    {
                        if (!JoinGeometryUtils.AreElementsJoined(doc, els[i], els[j])) continue;
                        JoinGeometryUtils.UnjoinGeometry(doc, els[i], els[j]);
                        n++;
                    }
            }
            return n;
        }
    }

    internal sealed class DeleteCoincidentDuplicatesRecipe : IWarningRecipe
    {
        public string Key => "identical_instances";
        public string DisplayName => "Identical instances in the same place";
        public string FixDescription => "Keep the oldest instance of each stack and delete the copies.";
        public bool IsDestructive => true;
        public bool DefaultChecked => false;
        public bool Matches(FailureMessage fm, Document doc) => RecipeUtil.Has(fm, "identical instances", "same place");
        /// <summary>
        /// In each warning the lowest id is kept and the rest are deleted. An id repeated across
        /// warnings is deleted only once.
        /// </summary>
        public int Apply(Document doc, List<FailureMessage> warnings)
            => RecipeUtil.Delete(doc, warnings.SelectMany(fm => fm.GetFailingElements().OrderBy(id => id.Value).Skip(1)));
    }
}
