/*
 * Reports type groups that DuplicateTypeRules confirms as real duplicates. The rules class groups
 * every type in the document, reporting progress through ctx.SubProgress and honouring ctx.Token.
 * This check keeps only the confirmed groups, adds one breakdown line per group and itemises each
 * member type. Count is the number of confirmed groups, not the number of types.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Core;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Checks
{
    public sealed class DuplicateTypesCheck : IDiagnosticCheck
    {
        public string Id => "duplicate_types";
        public string Title => "Duplicate Types";

        /// <summary>
        /// The two caps limit breakdown lines and itemised types independently; groups past either
        /// cap still add to the group count.
        /// </summary>
        private const int MaxBreakdown = 100;
        private const int MaxItems = 300;

        public Diagnostic Run(ScanContext ctx)
        {
            var diag = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Warning, FixKind = FixKind.ReviewRequired };
            var doc = ctx?.Doc;
            if (doc == null)
            {
                diag.ErrorMessage = "No active document.";
                return diag;
            }

            Dictionary<string, List<Element>> groups;
            try
            {
                groups = DuplicateTypeRules.GroupAllTypes(doc, (done, total) =>
                {
                    // Errors from the progress sink are swallowed so a UI problem cannot stop
                    // grouping; the text looks like "Types 40/120".
                    if (ctx.SubProgress != null) { try { ctx.SubProgress("Types " + done + "/" + total); } catch { } }
                }, ctx.Token);
            }
            catch (System.OperationCanceledException) { throw; }     // engine records partial
            catch (System.Exception ex)
            {
                diag.ErrorMessage = ex.Message;
                return diag;
            }

            int dupGroups = 0;
            foreach (var kv in groups)
            {
                // The reason from the rules class is used verbatim as the breakdown label,
                // followed for example by "  (x3)" for a three-type group.
                if (!DuplicateTypeRules.IsRealDuplicateGroup(kv.Value, out string reason)) continue;
                dupGroups++;
                if (diag.Breakdown.Count < MaxBreakdown)
                    diag.Breakdown.Add(new Breakdown(reason + "  (x" + kv.Value.Count + ")", kv.Value.Count));

                // Itemised: every type in the confirmed group, so a bulk delete can target them.
                foreach (var t in kv.Value)
                {
                    // This break leaves only the inner loop, so later groups still increment
                    // dupGroups and may still add breakdown lines.
                    if (diag.Items.Count >= MaxItems) break;
                    diag.Items.Add(new DiagnosticItem
                    {
                        PrimaryId = t.Id.ToLong(),
                        Label = SafeStr(() => t.Name),
                        Category = SafeStr(() => t.Category?.Name)
                    });
                }
            }
            diag.Count = dupGroups;
            diag.Description = dupGroups == 0
                ? "No numbered-suffix duplicate types found."
                : dupGroups + " duplicate-type group(s) (numbered-suffix variants).";
            return diag;
        }

        private static string SafeStr(System.Func<string> f) { try { return f(); } catch { return null; } }
    }
}
