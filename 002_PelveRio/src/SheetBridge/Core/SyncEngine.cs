using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Pure data layer: classifies link status based on linked-file timestamps and view presence.
    /// </summary>
    public static class SyncEngine
    {
        /// <summary>
        /// Refresh the status of every link in the collection.
        /// </summary>
        public static void RefreshStatuses(IEnumerable<BridgeLink> links)
        {
            // A null collection is a no-op; only a document-less path check runs per link.
            if (links == null) return;
            foreach (var link in links) RefreshStatus(link, null);
        }

        /// <summary>
        /// Refresh the status of every link in the collection, also validating every
        /// link's anchor view still exists in the document. Use this overload whenever
        /// a Document is available (i.e. from a Revit command) — path-only overload is
        /// kept for callers that don't have a document.
        /// </summary>
        public static void RefreshStatuses(IEnumerable<BridgeLink> links, Document doc)
        {
            if (links == null) return;
            foreach (var link in links) RefreshStatus(link, doc);
        }

        /// <summary>
        /// Status classification rules (path-only, no Revit document):
        ///   - File missing       → Broken
        ///   - LastSyncUtc empty  → Outdated (never synced)
        ///   - File newer than SourceLastModifiedUtc+2s → Outdated (modified since last sync)
        ///   - Otherwise          → Synced
        /// </summary>
        public static LinkStatus RefreshStatus(BridgeLink link)
        {
            return RefreshStatus(link, null);
        }

        /// <summary>
        /// As <see cref="RefreshStatus(BridgeLink)"/>, but when a Document is supplied
        /// also checks whether the link's anchor view still exists in the document.
        /// A deleted anchor view yields LinkStatus.Broken even when the source file
        /// is still on disk.
        /// </summary>
        public static LinkStatus RefreshStatus(BridgeLink link, Document doc)
        {
            // A null link is reported as Unknown and nothing is written, since there is no object
            // to hold a status.
            if (link == null) return LinkStatus.Unknown;
            try
            {
                // Anchor-view check first: a missing host view is the strongest signal
                // that a link needs re-anchoring, even before file timestamps are
                // considered. Only runs when a Document is provided and a ViewId was
                // persisted.
                if (doc != null && link.ViewId != 0)
                {
                    try
                    {
                        // An id that cannot be converted, is invalid, or no longer resolves to an
                        // element all count as a deleted anchor view.
                        var viewElemId = IdUtil.FromLong(link.ViewId);
                        if (viewElemId == null || viewElemId == ElementId.InvalidElementId
                         || doc.GetElement(viewElemId) == null)
                        {
                            link.Status = LinkStatus.Broken;
                            return link.Status;
                        }
                    }
                    catch { /* never fail status refresh over a Revit API hiccup */ }
                }

                // The file check comes before the LastSyncUtc check, so a missing source reads as
                // Broken even when the link was never synced.
                if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
                {
                    link.Status = LinkStatus.Broken;
                    return link.Status;
                }

                // Read before the never-synced check so that an unreadable timestamp falls into
                // the outer catch and yields Unknown.
                var sourceMtime = File.GetLastWriteTimeUtc(link.SourcePath);

                // DateTime.MinValue marks a link that has never been synced; it is Outdated
                // whatever the source timestamp says.
                if (link.LastSyncUtc == DateTime.MinValue)
                {
                    link.Status = LinkStatus.Outdated;
                    return link.Status;
                }

                // 2s tolerance for filesystem timestamp skew / FAT granularity.
                if (sourceMtime > link.SourceLastModifiedUtc.AddSeconds(2))
                {
                    link.Status = LinkStatus.Outdated;
                    return link.Status;
                }

                link.Status = LinkStatus.Synced;
                return link.Status;
            }
            catch
            {
                // Any unexpected failure leaves the link as Unknown instead of throwing out of the
                // batch refresh.
                link.Status = LinkStatus.Unknown;
                return link.Status;
            }
        }
    }
}
