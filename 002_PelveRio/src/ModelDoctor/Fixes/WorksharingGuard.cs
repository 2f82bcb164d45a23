using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.ModelDoctor.Fixes
{
    // On a workshared model, never modify elements another user owns. Destructive fixes
    // (purge / delete) should run only on elements this session can
    // edit (owned by us, or not checked out to anyone).
    public static class WorksharingGuard
    {
        // Returns the subset of `ids` that are safe to modify now (this session owns them
        // or they are free). `skipped` = how many we left alone. Non-workshared models pass through.
        public static List<ElementId> FilterEditable(Document doc, IEnumerable<ElementId> ids, out int skipped)
        {
            skipped = 0;
            var safe = new List<ElementId>();
            if (doc == null || ids == null) return safe;

            bool ws = false;
            try { ws = doc.IsWorkshared; } catch { }

            foreach (var id in ids)
            {
                // Invalid or null ids are neither returned nor counted as skipped.
                if (id == null || id == ElementId.InvalidElementId) continue;
                if (!ws) { safe.Add(id); continue; }

                try
                {
                    // Only OwnedByOtherUser is excluded. Elements that are free or owned by this
                    // session pass through.
                    if (WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
                    { skipped++; continue; }
                }
                catch { /* can't tell - allow, Revit will refuse if it is not owned */ }
                safe.Add(id);
            }
            return safe;
        }
    }
}
