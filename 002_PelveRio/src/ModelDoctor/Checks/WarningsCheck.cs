using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>Summary of the model's own Revit warnings (Manage → Warnings): total count, a breakdown of the
    /// most common warning texts, plus the elements involved. Flag-only — warnings are reviewed in the Revit
    /// dialog; this pane mirrors that list so it can be triaged (and AI-explained) without leaving the add-in.</summary>
    public sealed class WarningsCheck : IDiagnosticCheck
    {
        public string Id { get { return "warnings"; } }
        public string Title { get { return "Warnings"; } }

        /// <summary>
        /// There is no outer try here. Only GetWarnings is allowed to set ErrorMessage, and every
        /// later per-warning call is guarded on its own.
        /// </summary>
        public Diagnostic Run(ScanContext ctx)
        {
            Diagnostic d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Warning, FixKind = FixKind.ManualOnly };
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            IList<FailureMessage> failures;
            try
            {
                failures = doc.GetWarnings();
            }
            catch (Exception ex)
            {
                d.ErrorMessage = ex.Message;
                return d;
            }
            if (failures == null || failures.Count == 0)
            {
                d.Count = 0;
                d.Description = "No warnings in the model.";
                return d;
            }
            // Count is the full total even though Items keeps at most 200 entries.
            d.Count = failures.Count;

            // Group identical warning texts (the same failure can repeat across many elements).
            Dictionary<string, int> byDesc = new Dictionary<string, int>(StringComparer.Ordinal);
            bool anyError = false;
            foreach (FailureMessage fm in failures)
            {
                // Warnings whose text can't be read are grouped together under "(no description)".
                string desc = SafeStr(delegate { return fm.GetDescriptionText(); }) ?? "(no description)";
                int n;
                byDesc.TryGetValue(desc, out n);
                byDesc[desc] = n + 1;
                // A single DocumentCorruption failure is enough to raise the whole finding to
                // Error.
                try { if (fm.GetSeverity() == FailureSeverity.DocumentCorruption) { anyError = true; } } catch { }
            }
            // The most frequent texts come first, capped at 200 rows.
            foreach (KeyValuePair<string, int> kvp in byDesc.OrderByDescending(delegate (KeyValuePair<string, int> p) { return p.Value; }).Take(MaxBreakdown))
            {
                d.Breakdown.Add(new Breakdown(kvp.Key, kvp.Value));
            }

            // There is one item per failure, in GetWarnings order and not grouped. The label is
            // null if the text can't be read.
            foreach (FailureMessage fm in failures.Take(MaxItems))
            {
                DiagnosticItem it = new DiagnosticItem { Label = SafeStr(delegate { return fm.GetDescriptionText(); }) };
                try
                {
                    ICollection<ElementId> ids = fm.GetFailingElements();
                    if (ids != null)
                    {
                        foreach (ElementId eid in ids)
                        {
                            // At most 50 element ids are kept per item. The first one becomes
                            // PrimaryId.
                            if (it.RelatedIds.Count >= MaxIdsPerItem) { break; }
                            it.RelatedIds.Add(IdUtil.ToLong(eid));
                        }
                        if (it.RelatedIds.Count > 0) { it.PrimaryId = it.RelatedIds[0]; }
                    }
                }
                catch { }
                d.Items.Add(it);
            }

            // Revit treats most model warnings as Warning severity, but if any report document corruption surface that as an error.
            d.Severity = anyError ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning;
            // For example: "12 warning(s) across 3 distinct message(s)."
            d.Description = failures.Count.ToString() + " warning(s) across " + byDesc.Count.ToString() + " distinct message(s).";
            return d;
        }

        /// <summary>
        /// Converts any exception from the getter into null.
        /// </summary>
        private static string SafeStr(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }

        private const int MaxBreakdown = 200;
        private const int MaxItems = 200;
        private const int MaxIdsPerItem = 50;
    }
}
