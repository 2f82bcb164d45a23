using System.Collections.Generic;
using System.Linq;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Checks;
using PelveRio.ModelDoctor.Core;
using ADB = Autodesk.Revit.DB;

namespace PelveRio.ModelDoctor.Fixes
{
    /// <summary>
    /// Bulk-delete the working views <see cref="UnplacedViewsCheck"/> flags - plans,
    /// sections, elevations, details, drafting views and 3D views that are not on any
    /// sheet. Destructive, so it runs through the shared preview-and-confirm dialog
    /// (<see cref="IFixPreviewProbe"/>).
    ///
    /// Conservative by design:
    ///  - legends and schedules are never touched;
    ///  - the currently active view and any view open in a tab are skipped;
    ///  - a delete that returns nothing, or throws, is counted as skipped, not as a success.
    /// </summary>
    public sealed class DeleteUnplacedViewsFix : IFixAction, IFixPreviewProbe
    {
        public string DiagnosticId { get { return "views_unplaced"; } }
        public string Title { get { return "Delete unplaced working views"; } }
        public string ButtonText { get { return "Delete views..."; } }

        public bool IsAvailable(Diagnostic d)
        {
            // Also false when the diagnostic errored or reported zero, so the action is never
            // offered on unreliable counts.
            return d != null && d.Supported && !d.HasError && d.Count > 0;
        }

        /// <summary>Raw preview: lists the offending labels as reported. The live preview
        /// refines the count + list (it knows about open views), but this is the
        /// diagnostic-only fallback.</summary>
        public FixPreview BuildPreview(Diagnostic d)
        {
            var p = new FixPreview
            {
                Title = "Delete Unplaced Working Views",
                AffectedCount = d != null ? d.Count : 0,
                IsDestructive = true,
                SafetyNote = Note,
                ApplyButtonText = "Delete & Re-scan",
                Summary = "Unplaced working views will be deleted. Review the list before applying."
            };
            // The raw preview lists at most 20 items and leaves out blank labels, so Lines can be
            // shorter than AffectedCount.
            if (d != null && d.Items != null)
                foreach (var it in d.Items.Take(20))
                    if (!string.IsNullOrEmpty(it.Label))
                        p.Lines.Add(it.Category + "    " + it.Label);
            return p;
        }

        public FixPreview BuildLivePreview(Diagnostic d, ScanContext ctx)
        {
            var names = new List<string>();
            var targets = Targets(ctx, names);
            int total = d != null ? d.Count : 0;
            // Clamped at zero because the live count can exceed the earlier diagnostic if views
            // were added since the scan.
            int keep = System.Math.Max(0, total - targets.Count);   // legends/schedules/open views filtered out

            var p = new FixPreview
            {
                Title = "Delete Unplaced Working Views",
                AffectedCount = targets.Count,
                IsDestructive = true,
                SafetyNote = Note,
                ApplyButtonText = "Delete & Re-scan",
                Summary = targets.Count == 0
                    ? "Nothing to delete - every unplaced view is a legend, a schedule, or currently open."
                    : targets.Count + " view(s) will be deleted." + (keep > 0
                        ? " " + keep + " of the " + total + " reported are kept (legend / schedule / open)."
                        : "")
            };
            foreach (var n in names.Take(30))
                p.Lines.Add(n);
            // Example: 45 names show 30 lines plus "+ 15 more...".
            if (names.Count > 30)
                p.Lines.Add("+ " + (names.Count - 30) + " more...");
            return p;
        }

        /// <summary>Resolves the views that are safe to delete, and the display strings
        /// for the preview. Conservative on purpose - see the class summary.</summary>
        private static List<ADB.ElementId> Targets(ScanContext ctx, List<string> namesOut)
        {
            var ids = new List<ADB.ElementId>();
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) return ids;

            var openViewIds = new System.Collections.Generic.HashSet<long>();
            // Each lookup is guarded on its own, so a failure reading the open tabs still keeps
            // the active view protected.
            try { if (ctx.ActiveView != null) openViewIds.Add(IdUtil.ToLong(ctx.ActiveView.Id)); } catch { }
            try
            {
                if (ctx.UiDoc != null)
                    foreach (var v in ctx.UiDoc.GetOpenUIViews())
                        try { openViewIds.Add(IdUtil.ToLong(v.ViewId)); } catch { }
            }
            catch { }

            var placed = ViewSheetUtil.PlacedViewIds(doc);

            foreach (ADB.View v in new ADB.FilteredElementCollector(doc).OfClass(typeof(ADB.View)))
            {
                // Views that IsUserView rejects are never candidates.
                if (!ViewSheetUtil.IsUserView(v)) continue;
                switch (v.ViewType)
                {
                    case ADB.ViewType.Legend:
                    case ADB.ViewType.Schedule:
                        continue;
                }
                long id = IdUtil.ToLong(v.Id);
                if (placed.Contains(id) || openViewIds.Contains(id)) continue;

                ids.Add(v.Id);
                if (namesOut != null)
                    namesOut.Add(v.ViewType + "    " + (ViewSheetUtil.SafeName(v) ?? "(unnamed)"));
            }
            return ids;
        }

        public FixResult Apply(ScanContext ctx)
        {
            var r = new FixResult();
            var doc = ctx != null ? ctx.Doc : null;
            if (doc == null) { r.Message = "No active document."; return r; }

            List<ADB.ElementId> targets;
            int preSkipped;
            // A null names list skips building display strings during apply.
            try { targets = Targets(ctx, null); }
            catch (System.Exception ex) { r.Message = ex.Message; return r; }

            if (targets.Count == 0)
            {
                r.Success = true;
                r.Message = "No deletable unplaced working views (open views and legends/schedules are kept).";
                return r;
            }

            // Skip views the user does not own so one held view cannot abort the run.
            var use = WorksharingGuard.FilterEditable(doc, targets, out preSkipped);
            int deleted = 0, skipped = 0;
            try
            {
                using (var t = new ADB.Transaction(doc, "Model Doctor - Delete Unplaced Views"))
                {
                    t.Start();
                    // Each delete is caught on its own, so one failing view does not roll back the
                    // transaction for the rest.
                    foreach (var vid in use)
                    {
                        try
                        {
                            // An empty delete set means the view was not removed.
                            var gone = doc.Delete(vid);
                            // Deleting a view can also remove dependent elements, so the view is
                            // counted once whatever the size of the returned set.
                            if (gone != null && gone.Count > 0) deleted++;
                            else skipped++;
                        }
                        catch { skipped++; }
                    }
                    t.Commit();
                }
            }
            catch (System.Exception ex) { r.Message = "Delete failed: " + ex.Message; return r; }

            r.Success = true;
            r.AffectedCount = deleted;
            r.SkippedCount = preSkipped + skipped;
            r.Message = "Deleted " + deleted + " unplaced working view(s)"
                      + (preSkipped + skipped > 0 ? " (" + (preSkipped + skipped) + " kept - locked, owned by others, or not deletable)" : "")
                      + ".";
            return r;
        }

        private const string Note = "Deletes working views (plans, sections, elevations, details, drafting, 3D) that are not on any sheet. Legends, schedules, the active view and open views are kept. View-specific annotations are deleted with their view. Undo with Ctrl+Z.";
    }
}
