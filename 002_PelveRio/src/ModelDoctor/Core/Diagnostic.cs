/*
 * Defines the result shapes a check produces and the name rules used to find duplicate Revit
 * element types. A Diagnostic holds its items and breakdown and derives HasError and IsClean from
 * its own fields. DuplicateTypeRules reads names through Safe, so any Revit exception becomes null
 * and a default. GroupAllTypes keys every categorised element type with GroupKey.
 * IsRealDuplicateGroup tests one group for both an original-looking member and a marked copy. The
 * health-score classes hold the per-check lines and the total score.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.ModelDoctor.Core
{
    public sealed class DiagnosticItem
    {
        public long PrimaryId;
        public string Label;
        public string Category;
        public List<long> RelatedIds = new List<long>();
    }

    public sealed class Breakdown
    {
        public string Label;
        public int Count;

        public Breakdown() { }

        public Breakdown(string label, int count)
        {
            Label = label;
            Count = count;
        }
    }

    public sealed class Diagnostic
    {
        public string Id;
        public string Title;
        public string Description;
        public DiagnosticSeverity Severity = DiagnosticSeverity.Info;
        public FixKind FixKind;
        public int Count;
        /// <summary>
        /// Defaults to true, so a check is treated as supported unless it clears this flag.
        /// </summary>
        public bool Supported = true;
        public string UnsupportedReason;
        public bool ScoreExempt;
        public List<DiagnosticItem> Items = new List<DiagnosticItem>();
        public List<Breakdown> Breakdown = new List<Breakdown>();
        public string ErrorMessage;

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(ErrorMessage); }
        }

        /// <summary>
        /// A check that is unsupported or that failed is never clean, even when Count is zero.
        /// </summary>
        public bool IsClean
        {
            get { return Supported && !HasError && Count == 0; }
        }
    }

    /// <summary>
    /// Pure name rules for duplicate-type detection: strips only *recognised* Revit
    /// copy suffixes ("Name 1", "Name (2)"), so it never groups types the user deliberately
    /// distinguished ("Window A" / "Window B", "Door v2", "Pipe 50mm").
    /// </summary>
    public static class DuplicateTypeRules
    {
        /// <summary>Strips " 1" / "_1" / " (2)" markers only - never arbitrary trailing letters or numbers.</summary>
        public static string StripSuffix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            string s = name.TrimEnd();

            int open = s.LastIndexOf('(');
            int close = s.LastIndexOf(')');
            // The closing parenthesis must be the last character, and open > 0 leaves a non-empty
            // base. For "Door (2)": open=5, close=7, inner "2", result "Door". "Door (A)" fails
            // the digit test and falls through to the space/underscore rule.
            if (close == s.Length - 1 && open > 0 && close > open)
            {
                string inner = s.Substring(open + 1, close - open - 1);
                if (inner.Length > 0 && inner.All(char.IsDigit))
                {
                    return s.Substring(0, open).TrimEnd();
                }
            }

            int space = -1;
            // Finds the last space or underscore, which is the only candidate separator for a
            // trailing numeric marker.
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (s[i] == ' ' || s[i] == '_')
                {
                    space = i;
                    break;
                }
            }

            // The separator must not be first or last, and 1 to 3 digits must follow it. "Wall_12"
            // becomes "Wall". "Wall 1234" and "Door v2" are returned unchanged.
            if (space > 0 && space < s.Length - 1)
            {
                string inner = s.Substring(space + 1);
                if (inner.Length > 0 && inner.Length <= 3 && inner.All(char.IsDigit))
                {
                    return s.Substring(0, space).TrimEnd();
                }
            }

            // This returns the original string rather than the trimmed s, so a name whose only
            // change would be trailing spaces counts as having no marker in HasCopySuffix.
            return name;
        }

        /// <summary>
        /// Grouping key: category + family + suffix-stripped name. Returns null for
        /// unnamed types.
        /// </summary>
        public static string GroupKey(Autodesk.Revit.DB.Element t)
        {
            // An unnamed or unreadable type yields null, and GroupAllTypes then skips it. A
            // missing category becomes "?" and a non-ElementType gets an empty family. A type
            // named "Door 2" in family F of category Doors gives "Doors|F|Door".
            string name = Safe(() => t.Name);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string cat = Safe(() => t.Category == null ? null : t.Category.Name) ?? "?";
            string fam = Safe(() => t is Autodesk.Revit.DB.ElementType
                ? ((Autodesk.Revit.DB.ElementType)t).FamilyName : null) ?? "";
            return cat + "|" + fam + "|" + StripSuffix(name).Trim();
        }

        /// <summary>
        /// Base name of a group: the suffix-stripped name of its first member.
        /// </summary>
        public static string BaseNameOf(IList<Autodesk.Revit.DB.Element> group)
        {
            if (group == null || group.Count == 0)
            {
                return "";
            }

            // The base comes from the first member only, so it depends on the order of the list.
            return StripSuffix(Safe(() => group[0].Name) ?? "").Trim();
        }

        /// <summary>
        /// True when <paramref name="group"/> is a genuine duplicate group: at least two
        /// members, the original-looking member present (its name equals the
        /// base), and at least one copy whose name is the base plus a recognised marker.
        /// </summary>
        public static bool IsRealDuplicateGroup(IList<Autodesk.Revit.DB.Element> group, out string baseName)
        {
            // BaseNameOf copes with a null or empty group itself, so it can run before the guard
            // below.
            baseName = BaseNameOf(group);
            if (group == null || group.Count < 2 || string.IsNullOrEmpty(baseName))
            {
                return false;
            }

            string bn = baseName;
            // Requires a member whose trimmed name equals the base, ignoring case. A group of only
            // "Door 2" and "Door 3" has base "Door" but no member named "Door", so it is rejected.
            bool hasOriginal = group.Any(e => string.Equals((Safe(() => e.Name) ?? "").Trim(), bn, System.StringComparison.OrdinalIgnoreCase));
            if (!hasOriginal)
            {
                return false;
            }

            // A copy is a member whose name differs from the base but strips back to it. With
            // "Door" and "Door (2)", the second member qualifies.
            return group.Any(e =>
            {
                string n = (Safe(() => e.Name) ?? "").Trim();
                return !string.Equals(n, bn, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(StripSuffix(n).Trim(), bn, System.StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>True when the name carries a recognised copy marker.</summary>
        public static bool HasCopySuffix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Ordinal comparison against the untrimmed input: any change made by StripSuffix
            // counts as a marker.
            return !string.Equals(StripSuffix(name), name, System.StringComparison.Ordinal);
        }

        /// <summary>Groups every element type in the document by the rule above.</summary>
        public static Dictionary<string, List<Autodesk.Revit.DB.Element>> GroupAllTypes(
            Autodesk.Revit.DB.Document doc,
            System.Action<int, int> progress = null,
            System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            // Keys ignore case, so types whose keys differ only in letter case share one list.
            Dictionary<string, List<Autodesk.Revit.DB.Element>> groups = new Dictionary<string, List<Autodesk.Revit.DB.Element>>(
                System.StringComparer.OrdinalIgnoreCase);
            if (doc == null)
            {
                return groups;
            }

            List<Autodesk.Revit.DB.Element> types;
            try
            {
                // Types without a category are dropped. If collection throws, the result is an
                // empty dictionary rather than an exception.
                types = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .WhereElementIsElementType()
                    .Where(e => e != null && e.Category != null)
                    .ToList();
            }
            catch
            {
                return groups;
            }

            int i = 0;
            foreach (Autodesk.Revit.DB.Element t in types)
            {
                // i & 255 is zero only when i is a multiple of 256 (256, 512, …). Cancellation is
                // checked and progress reported only then, so a list of fewer than 256 types never
                // reports either. Cancellation throws out of the method, while errors raised by
                // the progress callback are ignored.
                if ((++i & 255) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (progress != null)
                    {
                        try { progress(i, types.Count); } catch { }
                    }
                }

                string key = GroupKey(t);
                if (key == null)
                {
                    continue;
                }

                if (!groups.TryGetValue(key, out var list))
                {
                    list = new List<Autodesk.Revit.DB.Element>();
                    groups[key] = list;
                }

                list.Add(t);
            }

            return groups;
        }

        /// <summary>
        /// Converts any exception thrown while reading a property into null, and callers replace
        /// null with defaults via ??.
        /// </summary>
        private static string Safe(System.Func<string> f)
        {
            try { return f(); } catch { return null; }
        }
    }

    public sealed class HealthScoreLine
    {
        public string Id;
        public string Title;
        public int Count;
        public double Weight;
        public int CheckScore;
        public int Impact;
    }

    public sealed class HealthScoreResult
    {
        public int Score = 100;
        public int ContributingChecks;
        public List<HealthScoreLine> Lines = new List<HealthScoreLine>();
    }
}
