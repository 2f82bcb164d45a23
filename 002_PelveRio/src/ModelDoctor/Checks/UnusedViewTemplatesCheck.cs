/*
 * Finds view templates that are referenced neither by a view nor by a view family type's default
 * template, and reports them as a manual cleanup finding. A first pass over all views separates
 * the templates from the template ids that ordinary views use. A second pass adds the default
 * template ids of view family types. Templates whose id is missing from that set are counted, with
 * at most 300 listed; per-element errors are swallowed, cancellation is rethrown and other
 * failures go to ErrorMessage.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>View templates that no view (and no view-family-type default) references — dead weight in
    /// the Views browser. Flag-only: this stays manual.</summary>
    public sealed class UnusedViewTemplatesCheck : IDiagnosticCheck
    {
        public string Id { get { return "unused_view_templates"; } }
        public string Title { get { return "Unused view templates"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            Diagnostic d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Cleanup, FixKind = FixKind.ManualOnly };
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            try
            {
                HashSet<long> used = new HashSet<long>();
                // Templates are held back until every reference is known, because a template can
                // come out of the collector before the view that uses it.
                List<View> templates = new List<View>();

                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    View v = e as View;
                    if (v == null) { continue; }
                    bool isTmpl = false;
                    // If IsTemplate throws, the view is treated as an ordinary view and its
                    // template id is read.
                    try { isTmpl = v.IsTemplate; } catch { }
                    if (isTmpl) { templates.Add(v); continue; }
                    try
                    {
                        ElementId tid = v.ViewTemplateId;
                        // A view with no template reports InvalidElementId and adds nothing to the
                        // set.
                        if (tid != null && tid != ElementId.InvalidElementId) { used.Add(IdUtil.ToLong(tid)); }
                    }
                    catch { }
                }

                // Default templates assigned on view family types also mark a template as in use.
                try
                {
                    // If this pass fails, the set holds only references from views, so a template
                    // used only as a default would be listed as unused.
                    foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                    {
                        ViewFamilyType vft = e as ViewFamilyType;
                        if (vft == null) { continue; }
                        try
                        {
                            ElementId tid = vft.DefaultTemplateId;
                            if (tid != null && tid != ElementId.InvalidElementId) { used.Add(IdUtil.ToLong(tid)); }
                        }
                        catch { }
                    }
                }
                catch { }

                int count = 0;
                foreach (View t in templates)
                {
                    // Ids are compared as longs through IdUtil, the same form used when the set
                    // was filled.
                    if (used.Contains(IdUtil.ToLong(t.Id))) { continue; }
                    count++;
                    // The item list stops at MaxItems while the count continues; for example, 320
                    // unused templates give a Count of 320 and 300 items.
                    if (d.Items.Count < MaxItems)
                    {
                        d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(t.Id), Label = ViewSheetUtil.SafeName(t), Category = "View Template" });
                    }
                }

                if (count > 0) { d.Breakdown.Add(new Breakdown("Templates with no assigned view", count)); }
                d.Count = count;
                d.Description = count == 0
                    ? "Every view template is in use."
                    : count.ToString() + " view template(s) are not assigned to any view.";
                return d;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }
        }

        private const int MaxItems = 300;
    }
}
