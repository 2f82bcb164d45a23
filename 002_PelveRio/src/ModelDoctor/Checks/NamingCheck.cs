/*
 * Several model checks, each of which scans the open document and fills one Diagnostic with a
 * total count, a breakdown sorted by descending count and a capped list of items. NamingCheck
 * gives each view, sheet or template name at most one rule label. ParameterHealthCheck hands the
 * work to the parameter audit scan and groups the results that are not healthy. UnplacedViewsCheck
 * uses ViewSheetUtil to compare the views a user could place against the ids already shown on
 * sheets. UnplacedRoomsCheck flags rooms with no area or no location, and UntaggedCheck compares
 * elements of fixed categories in the active view with the ids that tags there reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>Sheets / views / templates whose name breaks basic naming hygiene.</summary>
    public sealed class NamingCheck : IDiagnosticCheck
    {
        /// <summary>
        /// Caps only the listed items; Count and the breakdown still include every violation, so
        /// 450 bad names give Count 450 but 300 items.
        /// </summary>
        private const int MaxItems = 300;

        /// <summary>
        /// These strings serve both as breakdown keys and as item categories, so editing one
        /// renames its group in the output.
        /// </summary>
        private const string RuleCopy = "Copy artifact ('Copy of ...' / '... Copy 1')";
        private const string RuleBlank = "Blank name";
        private const string RuleDefault = "Unrenamed Revit default";
        private const string RuleWhitespace = "Leading / trailing whitespace";
        private const string RuleDoubleSpace = "Double space in the name";
        private const string RuleSheetNumber = "Sheet has no number";

        /// <summary>
        /// Matches a trailing whitespace plus "Copy" with an optional number, ignoring case: "Level
        /// 1 Copy" and "Level 1 copy 2" match, but "Photocopy" does not, because it has no
        /// whitespace before the word.
        /// </summary>
        private static readonly Regex CopySuffix = new Regex(@"\sCopy(\s*\d+)?$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// A trimmed name counts as an unrenamed default when it equals a stem, or is a stem
        /// followed only by digits. "Unnamed Sheet" fails the "Unnamed" stem because its rest is
        /// "Sheet", and is then caught by its own stem.
        /// </summary>
        private static readonly string[] DefaultStems =
        {
            "Unnamed", "New Construction", "Working View", "Drafting View", "Elevation",
            "Section", "Callout", "Legend", "Schedule", "3D View", "Unnamed Sheet"
        };

        public string Id { get { return "naming"; } }
        public string Title { get { return "Naming violations"; } }

        /// <summary>
        /// Walks every View, including sheets and templates, because ViewSheet derives from View.
        /// Each one gets at most one rule, which is counted per rule and listed until the cap is
        /// reached. Cancellation is rethrown; any other exception is returned as ErrorMessage with
        /// partial results discarded from Count.
        /// </summary>
        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly };
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }

            int total = 0;
            var byRule = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                var col = new FilteredElementCollector(doc).OfClass(typeof(View));
                foreach (Element el in col)
                {
                    ctx.Token.ThrowIfCancellationRequested();
                    var v = el as View;
                    if (v == null) continue;
                    // A Name getter that throws yields null, which RuleFor then reports as a blank
                    // name.
                    string name = SafeStr(() => el.Name);
                    var sheet = v as ViewSheet;

                    // The sheet-number rule runs only when the name passes every name rule, so a
                    // sheet with a blank name and no number is reported once, as "Blank name".
                    string rule = RuleFor(name, v.IsTemplate);
                    if (rule == null && sheet != null && string.IsNullOrWhiteSpace(SafeStr(() => sheet.SheetNumber)))
                        rule = RuleSheetNumber;
                    if (rule == null) continue;

                    total++;
                    // TryGetValue leaves c at 0 for a rule seen for the first time, so the first
                    // hit stores 1.
                    int c; byRule.TryGetValue(rule, out c); byRule[rule] = c + 1;
                    // The label prefix tells sheets and templates apart from plain views; blank
                    // names are shown as "(blank)" so the row is not empty.
                    if (d.Items.Count < MaxItems)
                        d.Items.Add(new DiagnosticItem
                        {
                            PrimaryId = IdUtil.ToLong(el.Id),
                            Label = (sheet != null ? "Sheet: " : (v.IsTemplate ? "Template: " : "")) + (string.IsNullOrWhiteSpace(name) ? "(blank)" : name),
                            Category = rule
                        });
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }

            // OrderByDescending is stable, so rules with equal counts keep the order in which they
            // were first met.
            foreach (var kv in byRule.OrderByDescending(k => k.Value))
                d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));
            d.Count = total;
            d.Description = total == 0
                ? "Views, sheets and templates all pass the naming rules."
                : total + " view(s)/sheet(s)/template(s) break a naming rule - see the breakdown for which.";
            return d;
        }

        /// <summary>
        /// Returns the first rule that matches, so order decides the label. "Copy of Level 1 " is a
        /// copy artifact, not a whitespace fault, and " Section 3" is a whitespace fault before the
        /// default rule is tried. Returns null when the name passes.
        /// </summary>
        private static string RuleFor(string name, bool isTemplate)
        {
            if (string.IsNullOrWhiteSpace(name)) return RuleBlank;
            if (name.StartsWith("Copy of ", StringComparison.OrdinalIgnoreCase)) return RuleCopy;
            // The name is trimmed at the end before matching, so "Plan Copy 2 " is still a copy
            // artifact rather than a whitespace fault.
            if (CopySuffix.IsMatch(name.TrimEnd())) return RuleCopy;
            // Comparing the name with its trimmed form ordinally detects leading or trailing
            // whitespace of any kind.
            if (!string.Equals(name, name.Trim(), StringComparison.Ordinal)) return RuleWhitespace;
            if (name.IndexOf("  ", StringComparison.Ordinal) >= 0) return RuleDoubleSpace;
            // Templates are exempt from the default-name rule; every other rule applies to them.
            if (!isTemplate && IsUnrenamedDefault(name)) return RuleDefault;
            return null;
        }

        private static bool IsUnrenamedDefault(string name)
        {
            // Trims again so the method does not depend on RuleFor's earlier whitespace check.
            string n = name.Trim();
            foreach (string stem in DefaultStems)
            {
                // The prefix match ignores case and needs no separator. "Section12" and "section
                // 3" pass, while "Sections" leaves rest "s" and is rejected.
                if (n.Length < stem.Length || !n.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = n.Substring(stem.Length).Trim();
                if (rest.Length == 0) return true;                       // "Section"
                // rest.All on digits accepts "3" or "12"; the empty case has already returned
                // above.
                if (rest.All(char.IsDigit)) return true;                 // "Section 3"
            }
            return false;
        }

        /// <summary>
        /// Any exception from the getter becomes null, so one unreadable element does not abort the
        /// scan.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f(); } catch { return null; } }
    }

    /// <summary>Bound project/shared parameters graded orphan / underused / inconsistent, by reusing the shared
    /// ParameterAuditService scan.</summary>
    public sealed class ParameterHealthCheck : IDiagnosticCheck
    {
        private const int MaxItems = 200;

        public string Id { get { return "parameter_health"; } }
        public string Title { get { return "Parameter Health"; } }

        /// <summary>
        /// Runs the project parameter audit once, then counts every stat whose health level is
        /// neither empty nor "Healthy", grouping by that level.
        /// </summary>
        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly };
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }

            List<DataBuild.Models.ParameterUsageStat> stats;
            try
            {
                // A progress adapter is built only when the caller asked for progress; otherwise
                // null is passed to the scan.
                Action<DataBuild.Core.ParameterAuditService.ScanProgress> sub = null;
                if (ctx.SubProgress != null)
                    sub = p =>
                    {
                        // Errors thrown by the progress callback are swallowed so that they cannot
                        // abort the scan.
                        try
                        {
                            string msg = string.IsNullOrEmpty(p.Message) ? "Scanning" : p.Message;
                            // A message "Reading" with Current 40 and Total 120 becomes "Reading
                            // 40/120"; when Total is 0, only the message is sent.
                            ctx.SubProgress(p.Total > 0 ? (msg + "  " + p.Current + "/" + p.Total) : msg);
                        }
                        catch { }
                    };
                stats = DataBuild.Core.ParameterAuditService.ScanProject(doc, sub, ctx.Token, true);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }

            // No stats and an empty list give the same result: Count 0 with its own description.
            if (stats == null || stats.Count == 0)
            {
                d.Count = 0;
                d.Description = "No project/shared parameters bound in this model.";
                return d;
            }

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            foreach (var s in stats)
            {
                string hl = s != null ? s.HealthLevel : null;
                // Null entries and empty levels are skipped; any level string other than "Healthy"
                // is counted and becomes its own breakdown key.
                if (string.IsNullOrEmpty(hl) || hl == "Healthy") continue;
                total++;
                int c; counts.TryGetValue(hl, out c); counts[hl] = c + 1;
                // These items carry no PrimaryId; only the label and the level identify the
                // parameter.
                if (d.Items.Count < MaxItems)
                    d.Items.Add(new DiagnosticItem { Label = s.Name + " (" + hl + ", " + s.CoverageDisplay + ")", Category = hl });
            }
            foreach (var kv in counts.OrderByDescending(k => k.Value))
                d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));

            d.Count = total;
            d.Description = total == 0
                ? stats.Count + " parameter(s) scanned; all healthy."
                : total + " of " + stats.Count + " parameter(s) need attention (orphan / underused / inconsistent).";
            return d;
        }
    }

    /// <summary>Shared view-on-sheet detection used by the views / unplaced-views checks.</summary>
    internal static class ViewSheetUtil
    {
        /// <summary>Viewport.ViewId AND ScheduleSheetInstance.ScheduleId for every element placed on a sheet.</summary>
        public static HashSet<long> PlacedViewIds(Document doc)
        {
            // View ids are stored as longs so callers can test membership against
            // IdUtil.ToLong(view.Id).
            var s = new HashSet<long>();
            // Each collector pass and each element has its own try, so a failing viewport pass
            // still lets schedule instances be added. The set may then be partial rather than the
            // call throwing.
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Viewport)))
                {
                    try { s.Add(IdUtil.ToLong(((Viewport)e).ViewId)); } catch { }
                }
            }
            catch { }
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                {
                    try { s.Add(IdUtil.ToLong(((ScheduleSheetInstance)e).ScheduleId)); } catch { }
                }
            }
            catch { }
            return s;
        }

        /// <summary>True for non-template, non-sheet views a user could place on a sheet.</summary>
        public static bool IsUserView(View v)
        {
            // Null, templates, sheets and any view whose properties throw all return false.
            if (v == null) return false;
            try
            {
                if (v.IsTemplate || v is ViewSheet) return false;
                ViewType t = v.ViewType;
                // Plans, elevations, 3D views, schedules, drafting views, legends, sections and details.
                if (t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.Section
                    || t == ViewType.Detail || t == ViewType.Elevation
                    || t == ViewType.Legend || t == ViewType.DraftingView
                    || t == ViewType.ThreeD || t == ViewType.Schedule
                    || t == ViewType.EngineeringPlan || t == ViewType.AreaPlan) return true;
                // Other types, such as rendering, walkthrough and report views, are not counted as
                // placeable here.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null instead of throwing when Name cannot be read.
        /// </summary>
        public static string SafeName(View v) { try { return v != null ? v.Name : null; } catch { return null; } }

        /// <summary>Friendly view-family label for grouping.</summary>
        public static string FriendlyViewType(View v) { try { return v != null ? FriendlyViewType(v.ViewType) : ""; } catch { return ""; } }

        /// <summary>
        /// Gives readable labels for known types (EngineeringPlan shows as "Structural Plan"); any
        /// other enum value falls back to its name split at case changes.
        /// </summary>
        public static string FriendlyViewType(ViewType t)
        {
            switch (t)
            {
                case ViewType.ThreeD: return "3D View";
                case ViewType.FloorPlan: return "Floor Plan";
                case ViewType.CeilingPlan: return "Ceiling Plan";
                case ViewType.EngineeringPlan: return "Structural Plan";
                case ViewType.AreaPlan: return "Area Plan";
                case ViewType.Legend: return "Legend";
                case ViewType.DraftingView: return "Drafting View";
                case ViewType.Detail: return "Detail View";
                case ViewType.Rendering: return "Rendering";
                case ViewType.Walkthrough: return "Walkthrough";
                case ViewType.Elevation: return "Elevation";
                case ViewType.Section: return "Section";
                case ViewType.Schedule: return "Schedule";
                case ViewType.DrawingSheet: return "Sheet";
                case ViewType.Report: return "Report";
                case ViewType.ProjectBrowser: return "Project Browser";
                case ViewType.SystemBrowser: return "System Browser";
                case ViewType.Undefined: return "Undefined";
                default: return SplitCamelCase(t.ToString());
            }
        }

        /// <summary>
        /// Inserts a space before each uppercase letter that follows a non-uppercase one:
        /// "CostReport" becomes "Cost Report" and "ThreeD" becomes "Three D". Runs of capitals stay
        /// joined, and null becomes "".
        /// </summary>
        private static string SplitCamelCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length + 6);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (i > 0 && char.IsUpper(ch) && !char.IsUpper(s[i - 1])) sb.Append(' ');
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    /// <summary>Project views that aren't placed on any sheet (probable leftovers; working views also land here).</summary>
    public sealed class UnplacedViewsCheck : IDiagnosticCheck
    {
        private const int MaxItems = 300;
        public string Id { get { return "views_unplaced"; } }
        public string Title { get { return "Views not on sheets"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            // This check is rated Cleanup and needs review, unlike the info-only checks in this
            // file.
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Cleanup, FixKind = FixKind.ReviewRequired };
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            try
            {
                // The placed-id set is built once before the loop, so each view costs one hash
                // lookup.
                HashSet<long> placed = ViewSheetUtil.PlacedViewIds(doc);
                int total = 0;
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    ctx.Token.ThrowIfCancellationRequested();
                    var v = e as View;
                    // IsUserView also returns false for a null cast, so non-View elements are
                    // skipped here.
                    if (!ViewSheetUtil.IsUserView(v)) continue;
                    if (placed.Contains(IdUtil.ToLong(v.Id))) continue;
                    total++;
                    // Breakdown keys are the friendly type labels, for example "Floor Plan" or
                    // "Drafting View".
                    string type = ViewSheetUtil.FriendlyViewType(v);
                    int c; counts.TryGetValue(type, out c); counts[type] = c + 1;
                    // A view whose name cannot be read is listed with a null label.
                    if (d.Items.Count < MaxItems)
                        d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(v.Id), Label = ViewSheetUtil.SafeName(v), Category = type });
                }
                foreach (var kv in counts.OrderByDescending(k => k.Value)) d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));
                d.Count = total;
                d.Description = total == 0
                    ? "Every view is placed on a sheet."
                    : total + " view(s) are not placed on any sheet (working views, legends, schedules).";
                return d;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }
        }
    }

    /// <summary>Rooms that are unplaced or not enclosed (area = 0).</summary>
    public sealed class UnplacedRoomsCheck : IDiagnosticCheck
    {
        private const int MaxItems = 200;
        public string Id { get { return "unplaced_rooms"; } }
        public string Title { get { return "Unplaced / unbounded rooms"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly };
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            List<Autodesk.Revit.DB.Architecture.Room> list;
            try
            {
                // Only this collection step is guarded; this check reads no cancellation token.
                list = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Architecture.Room>().ToList();
            }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }
            if (list.Count == 0) { d.Count = 0; d.Description = "No rooms in the model."; return d; }

            int total = 0;
            foreach (var rm in list)
            {
                // If Area throws, it stays 0 and the room is flagged; if Location throws, noLoc
                // stays false.
                double area = 0; try { area = rm.Area; } catch { }
                bool noLoc = false; try { noLoc = rm.Location == null; } catch { }
                // A room is flagged when its area is not positive or it has no location. A placed
                // but unenclosed room has area 0, and an unplaced room has no location.
                if (area > 0 && !noLoc) continue;   // placed and enclosed
                total++;
                if (d.Items.Count < MaxItems)
                    d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(rm.Id), Category = "Rooms", Label = SafeStr(() => rm.Name) });
            }
            d.Count = total;
            // All flagged rooms share one breakdown row.
            if (total > 0) d.Breakdown.Add(new Breakdown("Unplaced / not enclosed", total));
            d.Description = total == 0 ? list.Count + " room(s); all placed and enclosed."
                : total + " of " + list.Count + " room(s) are unplaced or not enclosed (area = 0).";
            return d;
        }

        private static string SafeStr(Func<string> f) { try { return f(); } catch { return null; } }
    }

    /// <summary>Elements visible in the active view (elements only - annotations/text/dimensions are ignored)
    /// that no tag references. Scoped to the active view via a view-specific FilteredElementCollector.
    /// Unsupported when the active view is not a taggable view.</summary>
    public sealed class UntaggedCheck : IDiagnosticCheck
    {
        private const int MaxItems = 300;
        public string Id { get { return "untagged"; } }
        public string Title { get { return "Untagged (active view)"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            // ScoreExempt marks this result as excluded from scoring, since it depends on the
            // active view rather than the whole model.
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Info, FixKind = FixKind.ManualOnly, ScoreExempt = true };
            var doc = ctx != null ? ctx.Doc : null;
            View view = ctx != null ? ctx.ActiveView : null;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            // Missing views, templates and view types outside IsTaggableViewType are reported as
            // unsupported instead of as errors.
            if (view == null || view.IsTemplate || !IsTaggableViewType(view))
            {
                d.Supported = false;
                d.UnsupportedReason = "Open a plan, section, elevation, detail or 3D view to check untagged elements.";
                d.Description = d.UnsupportedReason;
                return d;
            }
            try
            {
                // Core taggable families.
                var categories = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Furniture
                };
                // Everything any tag in this view reports as tagged.
                var tagged = new HashSet<long>();
                // The view-scoped collector limits the search to tags in the active view, so a tag
                // placed in another view does not count.
                foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    ICollection<ElementId> ids;
                    // A tag whose tagged ids cannot be read is skipped, so its elements may be
                    // reported as untagged.
                    try { ids = tag.GetTaggedLocalElementIds(); } catch { continue; }
                    if (ids == null) continue;
                    foreach (var id in ids)
                        if (id != null && id != ElementId.InvalidElementId) tagged.Add(IdUtil.ToLong(id));
                }
                int total = 0;
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Only the six listed categories are checked, each with its own view-scoped
                // collector.
                foreach (var bic in categories)
                {
                    foreach (Element el in new FilteredElementCollector(doc, view.Id)
                        .OfCategory(bic).WhereElementIsNotElementType())
                    {
                        long lid = IdUtil.ToLong(el.Id);
                        if (tagged.Contains(lid)) continue;
                        total++;
                        // Falls back to the enum name when the element has no category or reading
                        // its name throws.
                        string catName = SafeStr(() => el.Category != null ? el.Category.Name : bic.ToString()) ?? bic.ToString();
                        int c;
                        counts.TryGetValue(catName, out c);
                        counts[catName] = c + 1;
                        if (d.Items.Count < MaxItems)
                            d.Items.Add(new DiagnosticItem { PrimaryId = lid, Category = catName,
                                Label = SafeStr(() => el.Name) });
                    }
                }
                foreach (var kv in counts.OrderByDescending(k => k.Value))
                    d.Breakdown.Add(new Breakdown(kv.Key, kv.Value));
                d.Count = total;
                d.Description = total == 0
                    ? "All taggable elements in the active view are tagged."
                    : total + " untagged element(s) in '" + (SafeStr(() => view.Name) ?? "active view") + "'.";
                return d;
            }
            catch (Exception ex)
            {
                // Any exception in the scan, cancellation included, turns the result into
                // "unsupported" rather than setting ErrorMessage.
                d.Supported = false;
                d.UnsupportedReason = "Untagged check is not available in this view (" + ex.Message + ").";
                d.Description = d.UnsupportedReason;
                return d;
            }
        }

        /// <summary>
        /// Plan, elevation, section, detail and drafting types pass; 3D, schedule and legend views
        /// return false.
        /// </summary>
        private static bool IsTaggableViewType(View v)
        {
            ViewType t = v.ViewType;
            return t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.Elevation
                || t == ViewType.DraftingView || t == ViewType.Section || t == ViewType.Detail
                || t == ViewType.EngineeringPlan || t == ViewType.AreaPlan;
        }

        /// <summary>
        /// Any exception from the getter becomes null.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f(); } catch { return null; } }
    }
}
