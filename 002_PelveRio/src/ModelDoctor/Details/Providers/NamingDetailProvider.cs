/*
 * Scans every View element, sheets included, and reports those whose name breaks a rule, with a
 * suggested new name where one can be derived. Build first loads every current name into a
 * case-insensitive set. For each view it asks NamingRuleFor for the first failing rule; only for a
 * sheet whose name passes does it then check for a missing number. Each non-empty suggestion from
 * SuggestName is added to that set, so later rows cannot receive the same proposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// Names of views and sheets that break the naming conventions: blank names, copy artifacts,
    /// leading/trailing whitespace, doubled spaces, Revit's unrenamed defaults, sheets without a number.
    /// Each row says which rule broke, and - where one is computable - proposes a fixed name to apply as an action.
    /// </summary>
    public sealed class NamingDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "naming"; } }
        /// <summary>
        /// Matches " Copy", " Copy 1" or " copy12" at the end of a name. The leading \s means a
        /// name that is just "Copy" does not match.
        /// </summary>
        private static readonly Regex CopySuffix = new Regex(@"\sCopy(\s*\d+)?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Checked in order by IsUnrenamedDefault. "Unnamed Sheet" still matches after "Unnamed",
        /// because a remainder that is not all digits just moves on to the next stem.
        /// </summary>
        private static readonly string[] DefaultStems =
        {
            "Unnamed", "New Construction", "Working View", "Drafting View", "Elevation", "Section",
            "Callout", "Legend", "Schedule", "3D View", "Unnamed Sheet"
        };

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "Naming violations",
                Description = "Only rows with a suggested name can be renamed automatically. The rest need a name only you can choose." };
            t.Columns.Add(new DetailColumn("Name", "Current name", 0, false));
            t.Columns.Add(new DetailColumn("Kind", "Kind", 110));
            t.Columns.Add(new DetailColumn("Rule", "Rule broken", 250));
            t.Columns.Add(new DetailColumn("Suggested", "Suggested name", 220));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("Rule");
            t.GroupByKeys.Add("Kind");
            t.Actions.Add(new DetailAction("rename_checked", "Rename checked", false,
                "Applies the suggested name to the ticked rows. Rows with no suggestion are skipped."));

            Document doc = ctx.Doc;
            try
            {
                List<View> names = new FilteredElementCollector(doc).OfClass(typeof(View))
                    .Cast<View>().ToList();
                // The set is seeded with every existing view name, so a suggestion cannot clash
                // with a name already in the model, whatever its case.
                HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (View v in names)
                {
                    try { taken.Add(v.Name); } catch { }
                }

                int i = 0;
                foreach (View v in names)
                {
                    if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; break; }
                    ctx.Beat(++i, names.Count);
                    if (v == null) continue;

                    string name = DetailUtil.SafeStr(delegate { return v.Name; });
                    ViewSheet sheet = v as ViewSheet;
                    bool template = false;
                    try { template = v.IsTemplate; } catch { }

                    string rule = NamingRuleFor(name, template);
                    // The sheet-number test runs only when the name passed every rule, so each row
                    // reports exactly one rule.
                    if (rule == null && sheet != null)
                    {
                        string num = DetailUtil.SafeStr(delegate { return sheet.SheetNumber; });
                        if (string.IsNullOrWhiteSpace(num)) rule = "Sheet has no number";
                    }
                    if (rule == null) continue;

                    long id = v.Id.ToLong();
                    DetailRow r = t.AddRow(id);
                    r.Set("Name", string.IsNullOrWhiteSpace(name) ? "(blank)" : name);
                    r.Set("Kind", sheet != null ? "Sheet" : (template ? "Template" : "View"));
                    r.Set("Rule", rule);
                    // SuggestName works on the raw name, so rows flagged only as unrenamed
                    // defaults or sheets without a number get an empty suggestion.
                    string suggested = SuggestName(name, taken);
                    // Example: with "Plan" already taken, "Plan Copy 1" is offered "Plan 2".
                    // Because "Plan 2" is then reserved, "Plan Copy 2" is offered "Plan 3".
                    if (suggested.Length > 0) taken.Add(suggested);
                    r.Set("Suggested", suggested);
                    r.Set("Id", id.ToString());
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }
            return t;
        }

        /// <summary>Null when the name is unremarkable.</summary>
        internal static string NamingRuleFor(string name, bool isTemplate)
        {
            // Rules are tested in this order and only the first match is returned, so "Copy of X "
            // is reported as a copy artifact, not as whitespace.
            if (string.IsNullOrWhiteSpace(name)) return "Blank name";
            if (name.StartsWith("Copy of ", StringComparison.OrdinalIgnoreCase) ||
                CopySuffix.IsMatch(name.TrimEnd())) return "Copy artifact ('Copy of ...' / '... Copy 1')";
            if (!string.Equals(name, name.Trim(), StringComparison.Ordinal)) return "Leading / trailing whitespace";
            if (name.IndexOf("  ", StringComparison.Ordinal) >= 0) return "Double space in the name";
            // Templates are exempt only from the default-name rule.
            if (!isTemplate && IsUnrenamedDefault(name)) return "Unrenamed Revit default";
            return null;
        }

        /// <summary>"Elevation 1" and "Drafting View 4" are defaults; "Level 2 Survey" is not.</summary>
        private static bool IsUnrenamedDefault(string name)
        {
            string n = name.Trim();
            foreach (string stem in DefaultStems)
            {
                if (n.Length < stem.Length || !n.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = n.Substring(stem.Length).Trim();
                if (rest.Length == 0) return true;
                // Example: for "Drafting View 4", the stem "Drafting View" leaves "4", which is
                // all digits, so the name is a default. A remainder such as "2A" fails, and "Level
                // 2 Survey" starts with no stem.
                if (rest.All(char.IsDigit)) return true;
            }
            return false;
        }

        /// <summary>
        /// A rename proposal, or "" when the problem has no mechanical fix ("Copy 1" cannot be
        /// un-suffixed to its true original by just deleting " Copy 1", but in practice that IS the
        /// most useful suggestion - the alternative is renaming by hand for every duplicate).
        /// Names already taken get a numeric suffix.
        /// </summary>
        internal static string SuggestName(string name, HashSet<string> taken)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string basis = null;
            // The branches follow NamingRuleFor's order, so the suggestion fixes the rule that was
            // reported. A default name falls through with basis still null and gets no suggestion.
            if (name.StartsWith("Copy of ", StringComparison.OrdinalIgnoreCase))
                basis = name.Substring("Copy of ".Length).Trim();
            else if (CopySuffix.IsMatch(name.TrimEnd()))
                basis = CopySuffix.Replace(name.TrimEnd(), "").Trim();
            else if (!string.Equals(name, name.Trim(), StringComparison.Ordinal))
                basis = name.Trim();
            else if (name.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                basis = name;
                while (basis.IndexOf("  ", StringComparison.Ordinal) >= 0) basis = basis.Replace("  ", " ");
                basis = basis.Trim();
            }
            // An empty basis, such as "Copy of " with nothing after it, gives no suggestion.
            if (string.IsNullOrEmpty(basis)) return "";
            // If no branch changed the name, nothing is offered.
            if (string.Equals(basis, name, StringComparison.Ordinal)) return "";

            string candidate = basis;
            int n = 1;
            // Numbering starts at 2, and a null set skips the clash check.
            while (taken != null && taken.Contains(candidate)) { n++; candidate = basis + " " + n; }
            return candidate;
        }
    }
}
