/*
 * Three read-only tools report Civil 3D sites and parcels as anonymous result objects. list_sites
 * walks the active Civil document's site ids. list_parcels walks either one resolved site or all
 * sites, then each site's parcel ids. get_parcel_info reads a single parcel by handle. Each tool
 * opens objects ForRead in one transaction and wraps each property read in its own try/catch so an
 * unreadable member becomes null. Any other exception becomes { ok = false, error }.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    // Inventory of Civil 3D sites and the parcels they own. Read-only.
    internal static class CivilSiteTools
    {
        /// <summary>
        /// Shared upper bound on the items returned by list_sites and list_parcels; going past it
        /// sets truncated.
        /// </summary>
        private const int MaxResults = 500;

        [PilotTool("list_sites", "List every Civil 3D site in the active drawing. For each site returns its name, hex handle, and parcel count. Sites are the containers that own parcels; use list_parcels to enumerate the parcels of a site. Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "List Civil 3D sites with parcel counts")]
        public static Task<object> ListSites()
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    var db = doc.Database;
                    // Site ids come from CivilApplication.ActiveDocument, while the objects
                    // themselves are opened through the transaction on doc.Database.
                    var civ = CivilApplication.ActiveDocument;
                    if (civ == null) return new { ok = false, error = "No active Civil 3D document." };

                    var items = new List<object>();
                    bool truncated = false;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ids = civ.GetSiteIds();
                        foreach (ObjectId id in ids)
                        {
                            // Null or erased ids, and ids that do not open as a Site, are skipped
                            // without being counted.
                            if (id.IsNull || id.IsErased) continue;
                            var site = tr.GetObject(id, OpenMode.ForRead) as Site;
                            if (site == null) continue;
                            string name = null;
                            try { name = site.Name; } catch { name = null; }
                            int? parcelCount = null;
                            try
                            {
                                var pids = site.GetParcelIds();
                                // parcelCount is 0 when GetParcelIds returns null and null when it
                                // throws, so an empty site can be told apart from one whose
                                // parcels could not be read.
                                parcelCount = pids != null ? pids.Count : 0;
                            }
                            catch { parcelCount = null; }

                            // The cap is checked after the site's properties are read but before
                            // adding. So items never exceeds MaxResults, and truncated is set only
                            // when one more valid site turns up beyond it.
                            if (items.Count >= MaxResults) { truncated = true; break; }
                            items.Add(new
                            {
                                name,
                                handle = site.Handle.ToString(),
                                parcelCount
                            });
                        }
                        tr.Commit();
                    }
                    return new { ok = true, count = items.Count, truncated, items };
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("list_parcels", "List parcels in the active drawing. If siteHandle is given, only that site's parcels are listed; otherwise parcels from every site are listed. For each parcel returns name, hex handle, owning site handle, area and perimeter (drawing units). Capped at 500 (truncated=true if more exist). Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "List parcels (optionally within one site)")]
        public static Task<object> ListParcels(
            [PilotParam("Optional hex handle of a site to restrict to. Empty = parcels from all sites.", Required = false)] string siteHandle = null)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    var db = doc.Database;
                    var civ = CivilApplication.ActiveDocument;
                    if (civ == null) return new { ok = false, error = "No active Civil 3D document." };

                    // A null, empty or whitespace-only siteHandle means no filter, so parcels from
                    // every site are listed.
                    bool filterBySite = !string.IsNullOrWhiteSpace(siteHandle);
                    var items = new List<object>();
                    bool truncated = false;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var siteIds = new List<ObjectId>();
                        if (filterBySite)
                        {
                            var sid = AcadToolHelpers.ResolveHandle(db, siteHandle);
                            // Only null or erased ids are refused here. A handle that resolves to
                            // another object type passes, fails the Site cast below, and yields ok
                            // with no items.
                            if (sid.IsNull || sid.IsErased) return new { ok = false, error = "No site found for handle '" + siteHandle + "'." };
                            siteIds.Add(sid);
                        }
                        else
                        {
                            foreach (ObjectId sid in civ.GetSiteIds())
                                if (!sid.IsNull && !sid.IsErased) siteIds.Add(sid);
                        }

                        foreach (var sid in siteIds)
                        {
                            var site = tr.GetObject(sid, OpenMode.ForRead) as Site;
                            if (site == null) continue;
                            string siteHandleStr = site.Handle.ToString();
                            ObjectIdCollection parcelIds;
                            // A site whose parcel ids throw or come back null contributes nothing
                            // and raises no error.
                            try { parcelIds = site.GetParcelIds(); } catch { parcelIds = null; }
                            if (parcelIds == null) continue;

                            foreach (ObjectId pid in parcelIds)
                            {
                                if (pid.IsNull || pid.IsErased) continue;
                                var parcel = tr.GetObject(pid, OpenMode.ForRead) as Parcel;
                                if (parcel == null) continue;
                                string name = null;
                                try { name = parcel.Name; } catch { name = null; }
                                double? area = null;
                                // area is best-effort and becomes null if the read throws. Each
                                // item carries name, handle, owning site handle and area.
                                try { area = parcel.Area; } catch { area = null; }

                                // The same cap rule as in list_sites applies, counted across all
                                // sites together, not per site.
                                if (items.Count >= MaxResults) { truncated = true; break; }
                                items.Add(new
                                {
                                    name,
                                    handle = parcel.Handle.ToString(),
                                    siteHandle = siteHandleStr,
                                    area
                                });
                            }
                            // The inner break only leaves the parcel loop; this second break also
                            // stops the site loop once the cap is hit.
                            if (truncated) break;
                        }
                        tr.Commit();
                    }
                    // The echoed siteHandle is trimmed, while ResolveHandle above received the
                    // string as given.
                    return new { ok = true, siteHandle = filterBySite ? siteHandle.Trim() : null, count = items.Count, truncated, items };
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("get_parcel_info", "Return details for one parcel addressed by its hex handle: name, area, perimeter (drawing units) and parcel number. Best-effort per property (any member not present on this Civil 3D build is reported as null rather than failing). Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "Read one parcel's name/area/perimeter/number")]
        public static Task<object> GetParcelInfo(
            [PilotParam("Hex handle of the parcel to inspect.")] string handle)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    // An empty or whitespace handle is rejected before a transaction is started.
                    if (string.IsNullOrWhiteSpace(handle)) return new { ok = false, error = "handle is required." };
                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased) return new { ok = false, error = "No object found for handle '" + handle + "'." };

                        var parcel = tr.GetObject(id, OpenMode.ForRead) as Parcel;
                        // Separate errors distinguish a handle that resolves to nothing from one
                        // that resolves to an object that is not a Parcel.
                        if (parcel == null) return new { ok = false, error = "Handle '" + handle + "' does not reference a Civil 3D parcel." };

                        string name = null;
                        try { name = parcel.Name; } catch { name = null; }
                        double? area = null;
                        try { area = parcel.Area; } catch { area = null; }
                        int? number = null;
                        // number is read the same way as name and area: if the member throws, that
                        // field is null and the other values are still returned.
                        try { number = parcel.Number; } catch { number = null; }

                        var result = new
                        {
                            ok = true,
                            handle = parcel.Handle.ToString(),
                            name,
                            area,
                            number
                        };
                        // The result is built before Commit, so every value is read while the
                        // parcel is still open in the transaction.
                        tr.Commit();
                        return (object)result;
                    }
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }
    }
}
