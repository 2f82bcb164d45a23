/*
 * Applies a detail-table toolbar action to the element ids of the ticked rows and returns a
 * DetailActionResult with a message, counts and a ModelChanged flag. Apply checks its inputs and
 * routes the action key: purge and delete share one deletion path, while rename and tag each have
 * their own. Each path runs one named Revit transaction, so a batch is one undo step. It counts
 * hits and misses per id instead of aborting, and writes an audit entry only when something
 * changed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Fixes;

namespace PelveRio.ModelDoctor.Details
{
    // Executes a detail-table action for selected row ids. Ids are disposable handles: anything
    // already deleted is skipped rather than failing the whole call, and the outcome is reported.
    internal static class DetailActionEngine
    {
        /// <summary>
        /// A null document, an empty key or any key outside the four cases returns with only
        /// Message set.
        /// </summary>
        public static DetailActionResult Apply(UIDocument uidoc, Document doc, string checkId, string actionKey, List<long> ids, List<string> suggestedNames)
        {
            DetailActionResult res = new DetailActionResult();
            if (doc == null) { res.Message = "No active document."; return res; }
            if (string.IsNullOrEmpty(actionKey)) { res.Message = "No action."; return res; }

            switch (actionKey)
            {
                // Purge and delete run the same code; only the transaction name and the verb in
                // the message differ.
                case "purge_checked":
                    return DeleteIds(doc, ids, "Model Doctor - Purge checked", "purged");
                case "delete_checked":
                    return DeleteIds(doc, ids, "Model Doctor - Delete checked", "deleted");
                case "rename_checked":
                    return Rename(doc, ids, suggestedNames);
                case "tag_checked":
                    return TagChecked(uidoc, doc, ids);
            }
            res.Message = "Unknown action.";
            return res;
        }

        /// <summary>
        /// Zero, invalid or already-gone ids are dropped before the transaction starts. When none
        /// remain, the call still succeeds, because the ticked elements are already absent.
        /// </summary>
        private static DetailActionResult DeleteIds(Document doc, List<long> ids, string txName, string verb)
        {
            DetailActionResult res = new DetailActionResult();
            if (ids == null || ids.Count == 0) { res.Message = "Nothing ticked."; return res; }

            List<ElementId> live = new List<ElementId>();
            foreach (long l in ids) {
                if (l == 0) continue;
                ElementId id = IdUtil.FromLong(l);
                if (id == null || id == ElementId.InvalidElementId) continue;
                try { if (doc.GetElement(id) == null) continue; } catch { continue; }
                live.Add(id);
            }
            if (live.Count == 0) { res.Success = true; res.Message = "Nothing left to " + verb + "."; return res; }

            int skipped;
            // skipped gets the number of live ids filtered out here; the message reports them as
            // owned by others, and they are added to Skipped.
            List<ElementId> editable = WorksharingGuard.FilterEditable(doc, live, out skipped);
            if (editable.Count == 0) { res.Success = true; res.Message = "Nothing " + verb + " - all " + skipped + " are owned by other users."; return res; }

            int ok = 0, failed = 0;
            try
            {
                using (Transaction t = new Transaction(doc, txName))
                {
                    t.Start();
                    foreach (ElementId id in editable)
                    {
                        try
                        {
                            // Checked again because deleting one element also removes its
                            // dependents, so a later ticked id may already be gone; it then counts
                            // as neither deleted nor failed.
                            if (doc.GetElement(id) == null) continue;
                            ICollection<ElementId> del = doc.Delete(id);
                            // ok counts ticked ids, not everything removed: a type deleted along
                            // with three dependents still adds 1.
                            if (del != null && del.Count > 0) ok++; else failed++;
                        }
                        catch { failed++; }
                    }
                    // Committed even when some deletes failed, so the successful ones persist. An
                    // exception escaping the loop disposes the transaction uncommitted, Revit
                    // rolls back the batch, and only the error message is returned.
                    t.Commit();
                }
            }
            catch (Exception ex) { res.Message = "Failed: " + ex.Message; return res; }

            try { if (ok > 0) FixAuditLog.Append(doc.Title, txName, ok); } catch { }
            res.Success = true;
            res.ModelChanged = ok > 0;
            res.Affected = ok;
            res.Skipped = skipped + failed;
            // Example: 5 live ids, 1 owned by others and 1 failed delete gives "3 deleted, 1 owned
            // by others, 1 could not be removed." with Skipped = 2.
            res.Message = ok + " " + verb +
                          (skipped > 0 ? ", " + skipped + " owned by others" : "") +
                          (failed > 0 ? ", " + failed + " could not be removed" : "") + ".";
            return res;
        }

        /// <summary>
        /// ids and names are parallel lists, so names[i] is the suggestion for ids[i]. Any of these
        /// counts as skipped: a missing or blank suggestion, an id that is not a view, an identical
        /// current name, or a rejected assignment.
        /// </summary>
        private static DetailActionResult Rename(Document doc, List<long> ids, List<string> names)
        {
            DetailActionResult res = new DetailActionResult();
            if (ids == null || ids.Count == 0) { res.Message = "Nothing ticked."; return res; }

            // All existing view names, compared ignoring case, so a suggestion differing only in
            // letter case from another view's name still gets a suffix.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                FilteredElementCollector vc = new FilteredElementCollector(doc).OfClass(typeof(View));
                foreach (View v in vc)
                {
                    try { taken.Add(v.Name); } catch { }
                }
            }
            catch { }

            int renamed = 0, skipped = 0;

            try
            {
                using (Transaction t = new Transaction(doc, "Model Doctor - Rename checked"))
                {
                    t.Start();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string wanted = (names != null && i < names.Count) ? names[i] : null;
                        if (string.IsNullOrWhiteSpace(wanted)) { skipped++; continue; }

                        ElementId id = IdUtil.FromLong(ids[i]);
                        View v = null;
                        try { v = doc.GetElement(id) as View; } catch { }
                        if (v == null) { skipped++; continue; }

                        string current = null;
                        try { current = v.Name; } catch { }
                        if (string.Equals(current, wanted, StringComparison.Ordinal)) { skipped++; continue; } // nothing to do

                        string candidate = wanted;
                        int suffix = 1;
                        // Suffixes start at 2: with "Level 1" and "Level 1 2" taken, the view
                        // becomes "Level 1 3".
                        while (taken.Contains(candidate))
                        {
                            suffix++;
                            candidate = wanted + " " + suffix;
                        }

                        try
                        {
                            // Freeing the old name and reserving the new one lets later rows in
                            // the batch see earlier renames: two rows suggesting "Plan" end up as
                            // "Plan" and "Plan 2".
                            if (!string.IsNullOrEmpty(current)) taken.Remove(current);
                            v.Name = candidate;
                            taken.Add(candidate);
                            renamed++;
                        }
                        catch { skipped++; }
                    }
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                res.Message = "Rename failed: " + ex.Message;
                return res;
            }

            try { if (renamed > 0) FixAuditLog.Append(doc.Title, "Rename checked", renamed); } catch { }
            res.Success = true;
            res.ModelChanged = renamed > 0;
            res.Affected = renamed;
            res.Skipped = skipped;
            res.Message = renamed + " renamed" + (skipped > 0 ? ", " + skipped + " skipped (no safe suggestion)" : "") + ".";
            return res;
        }

        /// <summary>
        /// Adds one category tag per ticked element in the active view, with no leader and
        /// horizontal text. Elements that are gone, have no usable point, or that Revit refuses to
        /// tag are skipped.
        /// </summary>
        private static DetailActionResult TagChecked(UIDocument uidoc, Document doc, List<long> ids)
        {
            DetailActionResult res = new DetailActionResult();
            if (ids == null || ids.Count == 0) { res.Message = "Nothing ticked."; return res; }

            View active = null;
            try { active = doc.ActiveView; } catch { }
            if (active == null) { res.Message = "No active view."; return res; }

            int tagged = 0, skipped = 0;

            try
            {
                using (Transaction t = new Transaction(doc, "Model Doctor - Tag checked"))
                {
                    t.Start();
                    foreach (long l in ids)
                    {
                        Element el = null;
                        try { el = doc.GetElement(IdUtil.FromLong(l)); } catch { }
                        if (el == null) { skipped++; continue; }

                        try
                        {
                            // Put the tag at the element's own location when it has one, otherwise at its
                            // bounding box centre in the active view.
                            XYZ point = TagPoint(el, active);
                            if (point == null) { skipped++; continue; }

                            // TM_ADDBY_CATEGORY makes Revit pick a loaded tag for the element's
                            // category; Create throws when it cannot tag, which the catch below
                            // counts as skipped.
                            IndependentTag.Create(doc, active.Id, new Reference(el), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                            tagged++;
                        }
                        catch { skipped++; } // no tag family for that category, or the element is not visible in this view
                    }
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                res.Message = "Tagging failed: " + ex.Message;
                return res;
            }

            try { if (tagged > 0) FixAuditLog.Append(doc.Title, "Tag checked", tagged); } catch { }
            res.Success = true;
            res.ModelChanged = tagged > 0;
            res.Affected = tagged;
            res.Skipped = skipped;
            res.Message = tagged + " tagged" + (skipped > 0 ? ", " + skipped + " skipped (no tag family or no place to put it)" : "") + ".";
            return res;
        }

        /// <summary>
        /// Each source is tried in turn, falling through on null or exception: the point location,
        /// then the curve midpoint, then the centre of the view box, then the model box. It returns
        /// null when all of them fail.
        /// </summary>
        private static XYZ TagPoint(Element el, View view)
        {
            try
            {
                LocationPoint lp = el.Location as LocationPoint;
                if (lp != null && lp.Point != null) return lp.Point;
            }
            catch { }
            try
            {
                LocationCurve lc = el.Location as LocationCurve;
                // With normalized set to true, parameter 0.5 is halfway along the curve, whatever
                // its length.
                if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            }
            catch { }
            try
            {
                BoundingBoxXYZ bb = el.get_BoundingBox(view);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            try
            {
                // A null view asks for the model-space box, for elements with no box in the given
                // view.
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }
    }
}
