/*
 * Links a batch of chosen model files into an open Revit host document, one item after another,
 * and reports how each item went. Run picks a source kind for each model from its extension and
 * can switch the active workset first. It then takes one of three paths: a point cloud, a CAD link
 * into the active view, or a native Revit link loaded from a model path or from an RVT cache
 * converted from IFC. Each path makes its element changes inside its own transaction, and CommitOk
 * decides whether the item counts as linked. The placement helpers move or rotate an instance that
 * already exists, inside that same open transaction. A dialog handler and the host's original
 * active workset are shared across the whole loop and put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Deliver.Batch;

namespace PelveRio.LinkHub.Core
{
    /// <summary>
    /// Links the included models into the host: Revit models (local or cloud) and IFC as native
    /// Revit links, CAD files and point clouds directly. Per item it handles worksets, positioning,
    /// pinning, attachment, commit status with rollback on failure, cloud retry and progress reporting.
    /// </summary>
    internal static class LinkEngine
    {
        /// <summary>
        /// Models are processed in their listed order. Each item's outcome is recorded in its own
        /// LinkItemResult, so a failure on one item never stops the ones after it.
        /// </summary>
        public static LinkRunResult Run(UIApplication uiapp, Document doc, LinkRequest req,
                                        Action<LinkProgress> progress, System.Threading.CancellationToken cancel)
        {
            var result = new LinkRunResult();
            // A null UI application, document or request gives back an empty result with no items,
            // not an exception.
            if (uiapp == null || doc == null || req == null) return result;

            // The included models are copied into a list, so the count and the indexing stay fixed
            // for the whole loop.
            var models = req.IncludedModels.ToList();
            int total = models.Count;
            // With nothing to link, the dialog handler is never subscribed and the active workset
            // is never touched.
            if (total == 0) return result;

            // Missing options fall back to a default LinkOptions. The RevitLinkOptions built from
            // them are created once and reused for every native and IFC link in the batch.
            var opts = req.Options ?? new LinkOptions();
            var linkOptions = BuildLinkOptions(opts);

            // Dialog suppression: dismiss Revit's own interruptions while a link is in flight,
            // and log what was swallowed.
            var dialogIds = new List<string>();
            // Each distinct dialog id is recorded once. For task dialogs the message is appended,
            // so the same id with different messages is recorded as separate entries. Each dialog
            // is then answered with Ok. The lock guards the shared list, and any exception is
            // swallowed so that the handler itself cannot interrupt Revit.
            EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> dialogHandler = (s, e) =>
            {
                try
                {
                    string id = e.DialogId ?? "(no id)";
                    if (e is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs td && !string.IsNullOrEmpty(td.Message))
                        id += " — " + td.Message;
                    lock (dialogIds) { if (!dialogIds.Contains(id)) dialogIds.Add(id); }
                    e.OverrideResult((int)Autodesk.Revit.UI.TaskDialogResult.Ok);
                }
                catch { }
            };

            // The link worksets ensured here are session-active — remember the host's active
            // workset and restore it on exit (normal and cancel) so linking can't leave the
            // user working on a fresh link workset.
            var wksRestore = WorksetHelper.GetActiveWorksetId(doc);

            // The handler is only attached around the loop and is detached in the finally block,
            // so dialogs shown outside linking are left alone.
            uiapp.DialogBoxShowing += dialogHandler;
            try
            {
                for (int i = 0; i < total; i++)
                {
                    // Cancellation is checked only before an item starts. An item already in
                    // progress runs to completion, and the items after it are never added to the
                    // result.
                    if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
                    var info = models[i];
                    string name = CleanName(info);
                    // Beat captures this iteration's index, total and name, so every progress
                    // event names the item it belongs to. A null progress callback simply turns
                    // reporting off.
                    void Beat(LinkPhase ph, string detail) => progress?.Invoke(new LinkProgress
                    {
                        Index = i, Total = total, Name = name, Phase = ph, Detail = detail
                    });

                    // The item result is added before any work starts, so items that fail early or
                    // leave through continue still appear in the report.
                    var ires = new LinkItemResult { Name = name, Path = info.Path, IsCloud = info.IsCloud };
                    result.Items.Add(ires);

                    try
                    {
                        var kind = KindOf(info);
                        ires.Kind = kind;
                        Beat(LinkPhase.Resolving, info.IsCloud ? "Resolving (cloud)…" : "Resolving…");

                        // The name is null when the host is not workshared or the workset mode
                        // asks for no dedicated workset. In that case the link lands on whatever
                        // workset is already active.
                        string wsName = WorksetNameFor(doc, info, opts);
                        if (wsName != null)
                        {
                            var wsId = WorksetHelper.EnsureWorkset(doc, wsName);
                            if (wsId != null && WorksetHelper.SetActiveWorksetId(doc, wsId))
                                ires.WorksetName = WorksetHelper.Sanitize(wsName);
                            else
                            {
                                // When the workset can't be created or activated, the host's
                                // original workset is activated again, so the link goes onto the
                                // workset the user had before the run.
                                ires.Warnings.Add($"Couldn't create or activate workset \"{wsName}\" — the link was placed on the active workset instead.");
                                WorksetHelper.SetActiveWorksetId(doc, wksRestore);
                            }
                        }

                        // ── Point cloud / CAD: non-RVT sources, handled directly ──
                        if (kind == SourceKind.PointCloud)
                        {
                            Beat(LinkPhase.Creating, "Loading point cloud…");
                            // The file is checked before any transaction opens, so a missing scan
                            // fails fast with nothing to roll back.
                            if (!System.IO.File.Exists(info.Path))
                            {
                                ires.Errors.Add("Point cloud file not found.");
                                ires.FinalPhase = LinkPhase.Failed;
                                Beat(LinkPhase.Failed, "Not found");
                                continue;
                            }
                            // Point clouds are always created with Transform.Identity, so any
                            // positioning option other than origin-to-origin only produces a
                            // warning.
                            if (opts.Positioning != LinkPositioning.OriginToOrigin)
                                ires.Warnings.Add("Point clouds are placed at the internal origin — positioning option ignored.");

                            using (var t = new Transaction(doc, "LinkHub: link point cloud " + name))
                            {
                                t.Start();
                                // This gives the extension without its dot, in lower case: for
                                // example "C:\scans\Site.RCP" gives "rcp". That value is passed to
                                // PointCloudType.Create together with the path.
                                string ext = (System.IO.Path.GetExtension(info.Path) ?? "").TrimStart('.').ToLowerInvariant();
                                var pcType = PointCloudType.Create(doc, ext, info.Path);
                                var pci = PointCloudInstance.Create(doc, pcType.Id, Transform.Identity);
                                // Rolling back also discards the point cloud type created just
                                // above, so a failed item leaves no orphan type behind.
                                if (pci == null)
                                {
                                    t.RollBack();
                                    ires.Errors.Add("Revit created no point cloud instance.");
                                    ires.FinalPhase = LinkPhase.Failed;
                                    Beat(LinkPhase.Failed, "Placement failed");
                                    continue;
                                }
                                // Pinning happens before the commit, so the pin is part of the
                                // same undoable change as the placement.
                                Pin(pci, opts, ires);
                                if (!CommitOk(t, ires)) { ires.FinalPhase = LinkPhase.Failed; Beat(LinkPhase.Failed, "Rolled back"); continue; }
                            }
                        }
                        else if (kind == SourceKind.Cad)
                        {
                            Beat(LinkPhase.Creating, "Linking CAD…");
                            // Like point clouds, a missing CAD file is rejected before a
                            // transaction is opened.
                            if (!System.IO.File.Exists(info.Path))
                            {
                                ires.Errors.Add("CAD file not found.");
                                ires.FinalPhase = LinkPhase.Failed;
                                Beat(LinkPhase.Failed, "Not found");
                                continue;
                            }
                            View? place = null;
                            // A CAD link needs a view to be placed into. Reading ActiveView is
                            // guarded, so a document with no usable view fails this item instead
                            // of the whole run.
                            try { place = doc.ActiveView; } catch { place = null; }
                            if (place == null)
                            {
                                ires.Errors.Add("No active view to place the CAD link into.");
                                ires.FinalPhase = LinkPhase.Failed;
                                Beat(LinkPhase.Failed, "No view");
                                continue;
                            }

                            using (var t = new Transaction(doc, "LinkHub: link CAD " + name))
                            {
                                t.Start();
                                // LinkCad records its own specific error, so this path only marks
                                // the item failed and rolls back.
                                ElementId made = LinkCad(doc, info.Path, place, opts, ires);
                                if (made == null || made == ElementId.InvalidElementId)
                                {
                                    t.RollBack();
                                    ires.FinalPhase = LinkPhase.Failed;
                                    Beat(LinkPhase.Failed, "Link failed");
                                    continue;
                                }
                                // GetElement may not find the new id; Pin ignores a null element.
                                Pin(doc.GetElement(made), opts, ires);
                                if (!CommitOk(t, ires)) { ires.FinalPhase = LinkPhase.Failed; Beat(LinkPhase.Failed, "Rolled back"); continue; }
                            }
                        }
                        else
                        {
                            // ── Native revit link (.rvt/.rfa or an IFC-derived .rvt cache) ──
                            ModelPath mp = null;
                            // Only the IFC branch fills ifcCache and only the other branch fills
                            // mp; the link-type creation below reads whichever one its kind uses.
                            string ifcCache = null;
                            if (kind == SourceKind.Ifc)
                            {
                                Beat(LinkPhase.Creating, "Converting IFC…");
                                // The IFC conversion runs before the link transaction starts,
                                // because it opens and saves a separate document of its own.
                                ifcCache = PrepareIfcCache(uiapp, info.Path, ires);
                                if (ifcCache == null)
                                {
                                    ires.FinalPhase = LinkPhase.Failed;
                                    Beat(LinkPhase.Failed, "IFC conversion failed");
                                    continue;
                                }
                            }
                            else
                            {
                                // ResolvePath returns null for a local file that doesn't exist,
                                // for a malformed cloud GUID, or when the conversion to a path
                                // throws.
                                mp = ResolvePath(info);
                                if (mp == null)
                                {
                                    ires.Errors.Add("Could not resolve the model path.");
                                    ires.FinalPhase = LinkPhase.Failed;
                                    Beat(LinkPhase.Failed, "Path failed");
                                    continue;
                                }
                            }

                            // ok stays false on every route that leaves the using block without a
                            // successful commit, and the check after the block turns that into a
                            // failed item.
                            bool ok = false;
                            using (var t = new Transaction(doc, "LinkHub: link " + name))
                            {
                                t.Start();
                                ElementId linkTypeId;
                                if (kind == SourceKind.Ifc)
                                {
                                    Beat(LinkPhase.Creating, "Linking IFC…");
                                    linkTypeId = CreateLinkTypeFromIfc(doc, info.Path, ifcCache, linkOptions, ires);
                                }
                                else
                                {
                                    Beat(LinkPhase.Creating, info.IsCloud ? "Loading (cloud)…" : "Loading…");
                                    // Beat is passed in so that cloud retries can report each new
                                    // attempt as progress.
                                    linkTypeId = CreateLinkType(doc, mp, info.IsCloud, linkOptions, ires, Beat);
                                }
                                // Rolling back here also removes anything partly created during
                                // the failed load.
                                if (linkTypeId == null || linkTypeId == ElementId.InvalidElementId)
                                {
                                    t.RollBack();
                                    ires.FinalPhase = LinkPhase.Failed;
                                    Beat(LinkPhase.Failed, "Load failed");
                                    continue;
                                }

                                Beat(LinkPhase.Placing, "Placing…");
                                // Shared-coordinate positioning splits in two. With the Ask policy
                                // Revit places the link itself and may show its site dialog. With
                                // any other policy the code takes a quiet path and aligns the link
                                // itself when needed.
                                bool wantShared = opts.Positioning == LinkPositioning.SharedCoordinates;
                                bool sharedAsk = wantShared && opts.SharedSite == SharedSitePolicy.Ask;
                                bool sharedManual = wantShared && opts.SharedSite != SharedSitePolicy.Ask;
                                // sharedPlaced marks an instance that was placed origin-to-origin
                                // as a fallback and still has to be aligned by PlaceOnSharedSite
                                // after creation.
                                bool sharedPlaced = false;

                                // An instance left null by any branch below leads to a rollback
                                // and a failed item.
                                RevitLinkInstance? inst = null;
                                if (sharedAsk)
                                {
                                    // Let Revit do its own shared-coordinates placement, with its
                                    // site dialog allowed to show.
                                    uiapp.DialogBoxShowing -= dialogHandler;
                                    // The handler is detached only for this one Create call, so
                                    // Revit's site dialog can reach the user. The finally block
                                    // re-attaches it even if Create throws, and that exception
                                    // then reaches the per-item catch.
                                    try { inst = RevitLinkInstance.Create(doc, linkTypeId, ImportPlacement.Shared); }
                                    finally { uiapp.DialogBoxShowing += dialogHandler; }
                                }
                                else if (sharedManual)
                                {
                                    // Quiet path: with a single site Revit places it directly; otherwise
                                    // place origin-to-origin and align to the chosen site below.
                                    if (LinkSiteCount(uiapp, doc, linkTypeId) == 1)
                                    {
                                        // This is reached only when the link reports exactly one
                                        // site. A count of 0, of more than one, or -1 for a link
                                        // document that couldn't be resolved skips straight to the
                                        // origin fallback below, as does a Create that throws
                                        // here.
                                        try { inst = RevitLinkInstance.Create(doc, linkTypeId, ImportPlacement.Shared); }
                                        catch { inst = null; }
                                        if (inst != null)
                                        {
                                            // The site name is recorded for the report only; if it
                                            // can't be read, that does not affect the placement.
                                            try { ires.SharedSiteName = LinkActiveSiteName(uiapp, doc, linkTypeId); } catch { }
                                        }
                                    }
                                    if (inst == null)
                                    {
                                        // sharedPlaced is set even when Create returns null. In
                                        // that case the instance check below rolls back first, so
                                        // the alignment never runs.
                                        inst = RevitLinkInstance.Create(doc, linkTypeId, ImportPlacement.Origin);
                                        sharedPlaced = true;
                                    }
                                }
                                else
                                {
                                    var placement = ToPlacement(opts.Positioning);
                                    // For cloud models, centred and site positioning are done by
                                    // the helpers below, which move an instance first placed
                                    // origin-to-origin. Local models, and origin or shared
                                    // placement, pass the placement straight to Revit.
                                    if (info.IsCloud && placement != ImportPlacement.Origin && placement != ImportPlacement.Shared)
                                    {
                                        // Cloud models: place origin-to-origin, then centre or align
                                        // the project base points here.
                                        inst = RevitLinkInstance.Create(doc, linkTypeId, ImportPlacement.Origin);
                                        // The helpers only add warnings when they fail. The
                                        // instance then stays at origin-to-origin and the item can
                                        // still be linked, with warnings.
                                        if (inst != null && placement == ImportPlacement.Centered)
                                            PlaceCenterToCenter(doc, inst, ires);
                                        else if (inst != null && placement == ImportPlacement.Site)
                                            PlaceProjectBasePoint(doc, inst, ires);
                                    }
                                    else
                                    {
                                        inst = RevitLinkInstance.Create(doc, linkTypeId, placement);
                                    }
                                }

                                if (inst == null)
                                {
                                    t.RollBack();
                                    // The generic hint is added only when nothing earlier already
                                    // recorded a more specific error.
                                    if (ires.Errors.Count == 0)
                                        ires.Errors.Add("Revit created no link instance (check the positioning option — e.g. shared coordinates need a shared site in both models).");
                                }
                                else
                                {
                                    // Alignment runs before pinning, so the instance is already in
                                    // its final position when it gets pinned.
                                    if (sharedPlaced) PlaceOnSharedSite(doc, inst, opts.SharedSite, ires);
                                    Pin(inst, opts, ires);
                                    // Attachment is a property of the link type, not of the
                                    // instance. A failure to set it is a warning, and the type
                                    // keeps its overlay setting.
                                    if (opts.Attachment == LinkAttachment.Attachment)
                                    {
                                        try
                                        {
                                            if (doc.GetElement(linkTypeId) is RevitLinkType rlt)
                                                rlt.AttachmentType = AttachmentType.Attachment;
                                        }
                                        catch { ires.Warnings.Add("Couldn't set attachment type — left as Overlay."); }
                                    }
                                    // CommitOk records the reason whenever Revit does not end in
                                    // the Committed state.
                                    ok = CommitOk(t, ires);
                                }
                            }
                            // Reached after a rollback for a missing instance or after a failed
                            // commit. Both leave the item unlinked.
                            if (!ok) { ires.FinalPhase = LinkPhase.Failed; Beat(LinkPhase.Failed, "Placement failed"); continue; }
                        }

                        ires.Linked = true;
                        // Linked is true either way; any warning only changes the final phase from
                        // Done to Warning.
                        ires.FinalPhase = ires.Warnings.Count > 0 ? LinkPhase.Warning : LinkPhase.Done;
                        Beat(ires.FinalPhase, ires.FinalPhase == LinkPhase.Warning ? "Linked (warnings)" : "Linked");
                    }
                    catch (Exception ex)
                    {
                        // This catch-all keeps one unexpected exception from ending the batch. The
                        // loop goes on with the next model.
                        ires.Errors.Add("Link failed: " + Flatten(ex));
                        ires.FinalPhase = LinkPhase.Failed;
                        Beat(LinkPhase.Failed, "Failed");
                    }
                }
            }
            finally
            {
                // This runs on normal completion, on cancellation and on any exception. The
                // handler is detached and the original workset reactivated before the swallowed
                // dialogs are reported.
                uiapp.DialogBoxShowing -= dialogHandler;
                WorksetHelper.SetActiveWorksetId(doc, wksRestore);
                lock (dialogIds)
                {
                    if (dialogIds.Count > 0)
                        result.Diagnostics.Add("Dialogs auto-dismissed while linking: " + string.Join("; ", dialogIds));
                }
            }

            // The result holds one entry per item that started, in order, plus any diagnostics.
            return result;
        }

        /// <summary>
        /// Translate the placed instance so its linked document's extents centre lands on the
        /// host's extents centre. Link, import and point-cloud instances are excluded from both sides.
        /// </summary>
        private static void PlaceCenterToCenter(Document doc, RevitLinkInstance inst, LinkItemResult ires)
        {
            // Any exception becomes a warning, so the link stays placed origin-to-origin instead
            // of failing the item.
            try
            {
                // Regenerating first lets the new instance's link document and transform be read
                // reliably inside the open transaction.
                doc.Regenerate();

                var linkDoc = inst.GetLinkDocument();
                if (linkDoc == null)
                {
                    ires.Warnings.Add("Couldn't centre the link (not loaded) — left at origin-to-origin.");
                    return;
                }

                // Both centres come from ModelExtentCenter, which skips link, import and point
                // cloud instances, so other links in the host don't pull the target.
                XYZ? linkCenter = ModelExtentCenter(linkDoc);
                XYZ? hostCenter = ModelExtentCenter(doc);
                if (linkCenter == null || hostCenter == null)
                {
                    ires.Warnings.Add("Couldn't measure the model extents — left at origin-to-origin.");
                    return;
                }

                // Current link center in host coords, then move by the difference.
                XYZ linkCenterHost = inst.GetTotalTransform().OfPoint(linkCenter);
                // Example: a link centre of (10,0,0) under an identity transform stays at (10,0,0)
                // in host coordinates. With a host centre of (4,2,0) the instance moves by
                // (-6,2,0).
                XYZ delta = hostCenter - linkCenterHost;
                // Moves shorter than 1e-9 are skipped as no real change.
                if (delta.GetLength() > 1e-9)
                    ElementTransformUtils.MoveElement(doc, inst.Id, delta);
            }
            catch (Exception ex)
            {
                ires.Warnings.Add($"Center-to-center failed ({Flatten(ex)}) — left at origin-to-origin.");
            }
        }

        /// <summary>
        /// Project base point alignment: move the instance by the delta between the linked
        /// model's project base point and the host's. The link's base point is in its own
        /// coords; the instance transform carries it into host coords.
        /// </summary>
        private static void PlaceProjectBasePoint(Document doc, RevitLinkInstance inst, LinkItemResult ires)
        {
            try
            {
                doc.Regenerate();
                var linkDoc = inst.GetLinkDocument();
                if (linkDoc == null)
                {
                    ires.Warnings.Add("Couldn't align base points (link not loaded) — left at origin-to-origin.");
                    return;
                }
                // Both base points are read through the same call, one in each document, so their
                // positions can be compared once the link's point is carried into host
                // coordinates.
                var hostBp = BasePoint.GetProjectBasePoint(doc);
                var linkBp = BasePoint.GetProjectBasePoint(linkDoc);
                if (hostBp == null || linkBp == null)
                {
                    ires.Warnings.Add("Couldn't read a project base point — left at origin-to-origin.");
                    return;
                }
                XYZ linkBpHost = inst.GetTotalTransform().OfPoint(linkBp.Position);
                // Example: the link's base point maps to (5,5,0) in the host and the host's base
                // point is at (0,0,0). The instance then moves by (-5,-5,0), which puts the two
                // points on top of each other.
                XYZ delta = hostBp.Position - linkBpHost;
                if (delta.GetLength() > 1e-9)
                    ElementTransformUtils.MoveElement(doc, inst.Id, delta);
            }
            catch (Exception ex)
            {
                ires.Warnings.Add($"Project-base-point placement failed ({Flatten(ex)}) — left at origin-to-origin.");
            }
        }

        /// <summary>Bounds centre over model elements (link, import and point-cloud instances excluded).</summary>
        private static XYZ? ModelExtentCenter(Document d)
        {
            // The result is the centre of one axis-aligned box that grows to enclose every
            // element's bounding box.
            XYZ? min = null, max = null;
            foreach (Element e in new FilteredElementCollector(d).WhereElementIsNotElementType())
            {
                if (e is RevitLinkInstance || e is ImportInstance || e is PointCloudInstance) continue;
                BoundingBoxXYZ bb = null;
                // A null view asks for the model bounding box. Elements whose box throws or is
                // null add nothing.
                try { bb = e.get_BoundingBox(null); } catch { }
                if (bb == null) continue;
                if (min == null)
                {
                    min = bb.Min; max = bb.Max;
                }
                else
                {
                    // Example: boxes (0,0,0)-(2,2,2) and (4,-2,0)-(6,0,1) merge into
                    // (0,-2,0)-(6,2,2), which gives a centre of (3,0,1).
                    min = new XYZ(
                        System.Math.Min(min.X, bb.Min.X),
                        System.Math.Min(min.Y, bb.Min.Y),
                        System.Math.Min(min.Z, bb.Min.Z));
                    max = new XYZ(
                        System.Math.Max(max.X, bb.Max.X),
                        System.Math.Max(max.Y, bb.Max.Y),
                        System.Math.Max(max.Z, bb.Max.Z));
                }
            }
            // A document with no element that has a bounding box gives null, and the caller then
            // leaves the link where it is.
            if (min == null) return null;
            return (min + max) * 0.5;
        }

        /// <summary>
        /// The loaded link's own Document from a RevitLinkType id — matched by file path
        /// against uiapp.Application.Documents.
        /// </summary>
        private static Document? LinkDocFor(UIApplication uiapp, Document host, ElementId typeId)
        {
            // The link type's absolute path is turned into a user-visible path and compared
            // without regard to case with the PathName of each open linked document. Any failure
            // along the way returns null.
            try
            {
                if (!(host.GetElement(typeId) is RevitLinkType rlt)) return null;
                string path = null;
                try
                {
                    var erf = rlt.GetExternalFileReference();
                    var mp = erf?.GetAbsolutePath();
                    if (mp != null) path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                }
                catch { }
                if (string.IsNullOrEmpty(path)) return null;
                foreach (Document d in uiapp.Application.Documents)
                {
                    // Only documents opened as links are considered, so a host or a separately
                    // opened copy of the same file can't match.
                    if (!d.IsLinked) continue;
                    string p = null;
                    try { p = d.PathName; } catch { }
                    if (!string.IsNullOrEmpty(p) && string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Count of the linked model's shared sites (project locations).</summary>
        private static int LinkSiteCount(UIApplication uiapp, Document host, ElementId typeId)
        {
            // -1 means the link document could not be found or read, which keeps it apart from a
            // model that really has zero sites.
            var linkDoc = LinkDocFor(uiapp, host, typeId);
            if (linkDoc == null) return -1; // not resolvable
            try { return linkDoc.ProjectLocations.Cast<ProjectLocation>().Count(); }
            catch { return -1; }
        }

        /// <summary>The linked model's active (current) shared-site name, when readable.</summary>
        private static string LinkActiveSiteName(UIApplication uiapp, Document host, ElementId typeId)
        {
            // Gives an empty string when the link document or its active site can't be read, never
            // null from a thrown exception.
            var linkDoc = LinkDocFor(uiapp, host, typeId);
            try { return linkDoc != null && linkDoc.ActiveProjectLocation != null ? linkDoc.ActiveProjectLocation.Name : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Align a shared-positioned link through a real reference point: pick one of the
        /// linked model's shared sites (per policy) and rotate/move the instance by the map
        /// from that site's frame to the host's active site frame. Rotation only applies when
        /// it is not negligible. Failures leave the placement at origin-to-origin.
        /// </summary>
        private static void PlaceOnSharedSite(Document doc, RevitLinkInstance inst,
                                              SharedSitePolicy policy, LinkItemResult ires)
        {
            try
            {
                // Every exit before the transforms leaves the instance where it is and records a
                // warning, never an error.
                doc.Regenerate();
                var linkDoc = inst.GetLinkDocument();
                if (linkDoc == null)
                {
                    ires.Warnings.Add("Couldn't read the linked model's sites (the link may not be loaded) — left at origin-to-origin.");
                    return;
                }
                // Only live, non-null project locations are candidates. Their order decides the
                // fallback to sites[0] below.
                var sites = linkDoc.ProjectLocations.Cast<ProjectLocation>().Where(p => p != null && p.IsValidObject).ToList();
                if (sites.Count == 0)
                {
                    ires.Warnings.Add("The linked model defines no shared site — left at origin-to-origin.");
                    return;
                }
                var linkSite = linkDoc.ActiveProjectLocation;
                // With the match-host-name policy, a site named like the host's active site is
                // preferred, ignoring case. If none matches, the link's own active site is used,
                // with a warning only when the link has more than one site.
                if (policy == SharedSitePolicy.MatchHostSiteName)
                {
                    string hostSite = doc.ActiveProjectLocation?.Name;
                    var match = sites.FirstOrDefault(p =>
                        string.Equals(((Element)p).Name, hostSite, StringComparison.OrdinalIgnoreCase));
                    if (match != null) linkSite = match;
                    else if (sites.Count > 1)
                        ires.Warnings.Add($"No site named \"{hostSite}\" in this model — aligned to its current site \"{(linkSite != null ? linkSite.Name : "?")}\" instead.");
                }
                // sites[0] is used only when the link reports no active site at all.
                if (linkSite == null) linkSite = sites[0];
                ires.SharedSiteName = ((Element)linkSite).Name;

                // Map of link-site point → host coords: host site frame ∘ inv(link site frame)
                Transform mapSiteToHost = doc.ActiveProjectLocation.GetTotalTransform()
                    .Multiply(((Instance)linkSite).GetTotalTransform().Inverse);

                // The map is the host site's total transform applied after the inverse of the
                // chosen link site's transform. Only its turn about the vertical axis is applied,
                // read from BasisX. For example, BasisX (0,1,0) gives atan2(1,0) = π/2. The
                // rotation is about the host origin and comes before the move, which reproduces
                // the map for an instance placed origin-to-origin.
                double a = System.Math.Atan2(mapSiteToHost.BasisX.Y, mapSiteToHost.BasisX.X);
                if (System.Math.Abs(a) > 1e-12)
                    ElementTransformUtils.RotateElement(doc, inst.Id,
                        Line.CreateBound(XYZ.Zero, XYZ.BasisZ), a);
                // The translation is the map's origin; offsets under 1e-9 are skipped.
                if (mapSiteToHost.Origin.GetLength() > 1e-9)
                    ElementTransformUtils.MoveElement(doc, inst.Id, mapSiteToHost.Origin);
            }
            catch (Exception ex)
            {
                ires.Warnings.Add($"Shared-site alignment failed ({Flatten(ex)}) — the link is at origin-to-origin.");
            }
        }

        /// <summary>Commit the transaction; refuse links Revit rolled back on failure-processing.</summary>
        private static bool CommitOk(Transaction t, LinkItemResult ires)
        {
            try
            {
                // Failure processing can make Commit end in a state other than Committed without
                // throwing, so the returned status decides success.
                var status = t.Commit();
                if (status == TransactionStatus.Committed) return true;
                ires.Errors.Add($"Revit rolled the change back ({status}) — nothing was placed.");
                return false;
            }
            catch (Exception ex)
            {
                ires.Errors.Add("Commit failed: " + Flatten(ex));
                return false;
            }
        }

        private static void Pin(Element? el, LinkOptions opts, LinkItemResult ires)
        {
            // Does nothing when pinning is off or there is no element.
            if (!opts.Pin || el == null) return;
            // Pinning can be refused per element type;
            // that's a warning, not a failure — the link itself is in.
            try { el.Pinned = true; }
            catch (Exception ex) { ires.Warnings.Add($"Couldn't pin the link: {ex.Message}"); }
        }

        // ---------- source kind ----------

        public static readonly string[] CadExtensions = { ".dwg", ".dxf", ".dgn", ".sat", ".skp", ".obj", ".stl", ".3dm" };

        /// <summary>
        /// A null model or any cloud model counts as a native Revit link, whatever its path says.
        /// Otherwise the extension decides, ignoring case: "Site.DWG" gives ".dwg", which is one of
        /// the CadExtensions, so the item is CAD; ".rcp" and ".rcs" are point clouds; any unknown
        /// extension falls back to Rvt.
        /// </summary>
        public static SourceKind KindOf(BatchModelInfo info)
        {
            if (info == null) return SourceKind.Rvt;
            // Cloud addresses are GUID pairs — always a native RVT load.
            if (info.IsCloud) return SourceKind.Rvt;
            string ext = (System.IO.Path.GetExtension(info.Path) ?? "").ToLowerInvariant();
            if (ext == ".ifc") return SourceKind.Ifc;
            if (ext == ".rcp" || ext == ".rcs") return SourceKind.PointCloud;
            if (Array.IndexOf(CadExtensions, ext) >= 0) return SourceKind.Cad;
            return SourceKind.Rvt;
        }

        /// <summary>
        /// Link a CAD file into the given view with the placement and this-view-only options,
        /// picking the import options type by file extension.
        /// </summary>
        private static ElementId? LinkCad(Document doc, string path, View view, LinkOptions opts, LinkItemResult ires)
        {
            // The same placement mapping as native links is passed to the CAD import options,
            // together with the this-view-only flag from the options.
            var placement = ToPlacement(opts.Positioning);
            bool thisView = opts.CadThisViewOnly;

            string ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            ElementId id = ElementId.InvalidElementId;

            // DWG, DXF and DGN use the Link overload that returns a success flag and an out id; a
            // false flag is turned into an invalid id. The other formats use the overload that
            // returns the id directly.
            switch (ext)
            {
                case ".dwg":
                case ".dxf":
                    {
                        var dwg = new DWGImportOptions { Placement = placement, ThisViewOnly = thisView };
                        if (!doc.Link(path, dwg, view, out id))
                            id = ElementId.InvalidElementId;
                        break;
                    }
                case ".dgn":
                    {
                        var dgn = new DGNImportOptions { Placement = placement, ThisViewOnly = thisView };
                        if (!doc.Link(path, dgn, view, out id))
                            id = ElementId.InvalidElementId;
                        break;
                    }
                case ".sat":
                    id = doc.Link(path, new SATImportOptions { Placement = placement, ThisViewOnly = thisView }, view);
                    break;
                case ".skp":
                    id = doc.Link(path, new SKPImportOptions { Placement = placement, ThisViewOnly = thisView }, view);
                    break;
                case ".obj":
                    id = doc.Link(path, new OBJImportOptions { Placement = placement, ThisViewOnly = thisView }, view);
                    break;
                case ".stl":
                    id = doc.Link(path, new STLImportOptions { Placement = placement, ThisViewOnly = thisView }, view);
                    break;
                case ".3dm":
                    id = doc.Link(path, new ImportOptions3DM { Placement = placement, ThisViewOnly = thisView }, view);
                    break;
                // An extension with no case here is reported as unsupported and returns at once,
                // so it doesn't also get the generic refusal message below.
                default:
                    ires.Errors.Add("Unsupported CAD format: " + ext);
                    return ElementId.InvalidElementId;
            }

            // One generic error covers both a false success flag and an invalid id returned by
            // Revit.
            if (id == null || id == ElementId.InvalidElementId)
                ires.Errors.Add("Revit refused the CAD link (check the active view and the file).");
            return id;
        }

        // ---------- ifc ----------

        /// <summary>
        /// Open the .ifc (Revit converts it in memory), save that as a native .RVT cache and
        /// return the cache path for linking, or null with errors set.
        /// </summary>
        private static string? PrepareIfcCache(UIApplication uiapp, string ifcPath, LinkItemResult ires)
        {
            try
            {
                // Returns null with an error for a missing IFC. Otherwise it returns the path of a
                // cache file that exists.
                if (!System.IO.File.Exists(ifcPath)) { ires.Errors.Add("IFC file not found."); return null; }
                string cache = ResolveIfcCachePath(ifcPath);

                // Reuse the cache only when it's newer than the source IFC.
                try
                {
                    // Example: a cache written at 10:05 UTC for an IFC last written at 10:00 UTC
                    // is reused without opening Revit. If the times are equal, or the IFC is
                    // newer, it is converted again. A failed timestamp read just forces a new
                    // conversion.
                    if (System.IO.File.Exists(cache) &&
                        System.IO.File.GetLastWriteTimeUtc(cache) > System.IO.File.GetLastWriteTimeUtc(ifcPath))
                        return cache;
                }
                catch { }

                Document ifcDoc = null;
                try
                {
                    // Revit opens the IFC as a separate document, which is saved below as the RVT
                    // cache.
                    ifcDoc = uiapp.Application.OpenIFCDocument(ifcPath);
                    if (ifcDoc == null) { ires.Errors.Add("Revit could not read the IFC."); return null; }
                    string dir = System.IO.Path.GetDirectoryName(cache);
                    if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                    // The cache folder is created first and any earlier cache file is overwritten.
                    ifcDoc.SaveAs(ModelPathUtils.ConvertUserVisiblePathToModelPath(cache),
                        new SaveAsOptions { OverwriteExistingFile = true });
                }
                finally
                {
                    // The converted document is closed without saving in every case, including
                    // when SaveAs throws, so it doesn't stay open for the rest of the session.
                    try { ifcDoc?.Close(false); } catch { }
                }

                // The file on disk is checked, not the SaveAs call, to decide whether conversion
                // worked.
                if (!System.IO.File.Exists(cache)) { ires.Errors.Add("IFC cache could not be written."); return null; }
                return cache;
            }
            catch (Exception ex)
            {
                ires.Errors.Add("IFC conversion failed: " + Flatten(ex));
                return null;
            }
        }

        /// <summary>Load the converted .RVT cache as a link type for the IFC.</summary>
        private static ElementId CreateLinkTypeFromIfc(Document doc, string ifcPath, string cache,
                                                      RevitLinkOptions opts, LinkItemResult ires)
        {
            try
            {
                // The link type is created from the original IFC path together with the cache
                // written by PrepareIfcCache.
                LinkLoadResult? result = RevitLinkType.CreateFromIFC(doc, ifcPath, cache, false, opts);
                if (result == null) { ires.Errors.Add("IFC link returned nothing."); return ElementId.InvalidElementId; }
                try
                {
                    string st = result.LoadResult.ToString();
                    // Any load status whose name does not contain "Loaded" becomes a warning, not
                    // a failure, as long as a link type id comes back.
                    if (st.IndexOf("Loaded", StringComparison.OrdinalIgnoreCase) < 0)
                        ires.Warnings.Add($"IFC load status: {st}");
                }
                catch { }
                // An invalid id is an error, and the caller rolls back its transaction.
                if (result.ElementId != null && result.ElementId != ElementId.InvalidElementId) return result.ElementId;
                ires.Errors.Add("IFC link produced no link type id."); return ElementId.InvalidElementId;
            }
            catch (Exception ex)
            {
                ires.Errors.Add("IFC link failed: " + Flatten(ex));
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Cache beside the .ifc when the folder is writable; otherwise in a per-user cache
        /// folder, keyed by the IFC path.
        /// </summary>
        private static string ResolveIfcCachePath(string ifcPath)
        {
            try
            {
                // Example: "D:\proj\a.ifc" in a writable folder caches as "D:\proj\a.ifc.RVT".
                // Otherwise it goes under the user's local application data, as "a.ifc.<8 hex
                // chars>.RVT".
                string dir = System.IO.Path.GetDirectoryName(ifcPath);
                if (!string.IsNullOrEmpty(dir) && IsDirWritable(dir))
                    return ifcPath + ".RVT";
            }
            catch { }
            string cacheDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelveRio", "LinkHub", "IfcCache");
            // A failure to create the cache folder is ignored here; the later SaveAs or existence
            // check reports it.
            try { System.IO.Directory.CreateDirectory(cacheDir); } catch { }
            return System.IO.Path.Combine(cacheDir,
                System.IO.Path.GetFileName(ifcPath) + "." + PathKey(ifcPath) + ".RVT");
        }

        /// <summary>First-4-bytes-of-MD5 key so each distinct IFC path owns its own cache file.</summary>
        private static string PathKey(string fullPath)
        {
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // The path is lower-cased before hashing, so two spellings that differ only in
                    // case share one cache file. The first four bytes become eight hexadecimal
                    // characters.
                    byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes((fullPath ?? "").ToLowerInvariant()));
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "cache"; }
        }

        /// <summary>
        /// A folder counts as writable when a uniquely named empty file can be created in it. The
        /// probe is deleted in every case.
        /// </summary>
        private static bool IsDirWritable(string dir)
        {
            string probe = System.IO.Path.Combine(dir,
                ".velmetix_linkhub_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                using (System.IO.File.Create(probe)) { }
                return true;
            }
            catch { return false; }
            finally
            {
                try { if (System.IO.File.Exists(probe)) System.IO.File.Delete(probe); } catch { }
            }
        }

        // ---------- native rvt path helpers ----------

        private static ModelPath? ResolvePath(BatchModelInfo info)
        {
            try
            {
                if (info.IsCloud)
                {
                    // Only "US" in any case picks the US cloud region; every other value,
                    // including null, picks EMEA.
                    var region = string.Equals(info.Region, "US", StringComparison.OrdinalIgnoreCase)
                        ? ModelPathUtils.CloudRegionUS
                        : ModelPathUtils.CloudRegionEMEA;
                    return ModelPathUtils.ConvertCloudGUIDsToCloudPath(
                        region, new Guid(info.ProjectGuid), new Guid(info.ModelGuid));
                }

                // A local path that is blank or missing returns null, so Run reports a path
                // failure instead of a load error.
                if (string.IsNullOrWhiteSpace(info.Path) || !System.IO.File.Exists(info.Path))
                    return null;
                return ModelPathUtils.ConvertUserVisiblePathToModelPath(info.Path);
            }
            catch { return null; }
        }

        private static RevitLinkOptions BuildLinkOptions(LinkOptions o)
        {
            // Relative path type is on only for the Relative setting. LastViewed opens the link
            // with its last viewed worksets; every other choice opens all worksets.
            bool relative = o.PathType == LinkPathType.Relative;
            var wsCfg = o.Worksets == LinkWorksets.LastViewed
                ? WorksetConfigurationOption.OpenLastViewed
                : WorksetConfigurationOption.OpenAllWorksets;
            return new RevitLinkOptions(relative, new WorksetConfiguration(wsCfg));
        }

        private static ImportPlacement ToPlacement(LinkPositioning p)
        {
            // Any value not listed, including origin-to-origin, maps to origin placement.
            switch (p)
            {
                case LinkPositioning.CenterToCenter:   return ImportPlacement.Centered;
                case LinkPositioning.SharedCoordinates: return ImportPlacement.Shared;
                case LinkPositioning.Site:             return ImportPlacement.Site;
                default:                               return ImportPlacement.Origin;
            }
        }

        /// <summary>
        /// Create the link type, with cloud-only hardening: retry failures and map Revit's
        /// generic exceptions to actionable messages.
        /// </summary>
        private static ElementId CreateLinkType(Document doc, ModelPath mp, bool isCloud,
                                                RevitLinkOptions opts, LinkItemResult ires, Action<LinkPhase, string> beat)
        {
            // Cloud models get 3 attempts and local models 1. Only a thrown exception leads to a
            // retry; a null result or an invalid id ends the loop at once.
            int attempts = isCloud ? 3 : 1;
            Exception last = null;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    LinkLoadResult result = RevitLinkType.Create(doc, mp, opts);
                    if (result == null)
                    {
                        last = new Exception("Revit returned no result for this file.");
                        break;
                    }

                    string status = "";
                    try { status = result.LoadResult.ToString(); } catch { }

                    if (result.ElementId != null && result.ElementId != ElementId.InvalidElementId)
                    {
                        // Created (possibly with an unloaded/partial status).
                        if (status.Length > 0 && status.IndexOf("Loaded", StringComparison.OrdinalIgnoreCase) < 0)
                            ires.Warnings.Add($"Link load status: {status}");
                        // A valid id counts as success even when the status is partial; a status
                        // without "Loaded" in it only adds a warning.
                        return result.ElementId;
                    }

                    // Revit handed back an invalid link id: explain the LoadResult.
                    last = new Exception(ExplainLoadFailure(status));
                }
                catch (Exception ex)
                {
                    last = ex;
                    if (isCloud && attempt < attempts)
                    {
                        // Example: a cloud load that throws on every attempt reports retries 1 and
                        // 2, waiting 2.5 s after each, and the third exception reaches the break
                        // below.
                        beat?.Invoke(LinkPhase.Creating, $"Cloud load failed — retry {attempt}…");
                        try { System.Threading.Thread.Sleep(2500); } catch { }
                        continue;
                    }
                }
                break;
            }

            // The last recorded failure, thrown or explained, becomes the item's single error for
            // this step.
            ires.Errors.Add(ExplainCreateException(last));
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// RevitLinkType.Create throws (rather than returning an invalid LoadResult) for a
        /// few well-known refusals — recognise them so the report explains instead of
        /// echoing the raw framework text.
        /// </summary>
        private static string ExplainCreateException(Exception? ex)
        {
            // A null exception has no message, and Flatten turns it into "unknown error".
            string msg = ex?.Message ?? "";
            if (msg.IndexOf("already contains a linked model", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already linked", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This model is already linked into the project (it may be unloaded — check the Manage links tab). Reload or remove the existing link there instead of adding it again.";
            return Flatten(ex);
        }

        private static string ExplainLoadFailure(string status)
        {
            // The status text is checked in a fixed order and the first substring that matches
            // wins; a status that matches nothing is quoted back in the generic message.
            string s = status ?? "";
            if (s.IndexOf("OpenAsHost", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This model is already open in Revit as a project, so it can't also be linked. Close it (File ▸ Close) and link again. Note Revit keeps a model open for the rest of the session even after you remove its link.";
            if (s.IndexOf("AlreadyLoaded", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This model is already linked into the project — see the Manage links tab.";
            if (s.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Revit couldn't find the file at that path — it may have been moved or renamed.";
            if (s.IndexOf("AccessDenied", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Revit was denied access to the file. Check folder permissions, or whether someone else has it open exclusively.";
            if (s.IndexOf("Unsupported", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Revit doesn't support linking this file type.";
            if (s.IndexOf("NotSaved", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The file has never been saved, so Revit can't link it.";
            if (s.IndexOf("OtherUser", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The central model is currently held by another user — try again shortly.";
            return s.Length > 0 ? ("Revit refused the link (" + s + ").") : "Revit refused the link without giving a reason.";
        }

        // ---------- worksets ----------

        private static string WorksetNameFor(Document doc, BatchModelInfo info, LinkOptions opts)
        {
            // Example: with one workset per link and the prefix "LNK_", a model "Arch.rvt" goes to
            // workset "LNK_Arch". The shared mode uses "Linked Models" when no name is given.
            if (doc == null || !doc.IsWorkshared) return null;
            switch (opts.WorksetMode)
            {
                case WorksetMode.OnePerLink:
                    return opts.WorksetPrefix + ShortName(info);
                case WorksetMode.SharedWorkset:
                    return string.IsNullOrWhiteSpace(opts.SharedWorksetName) ? "Linked Models" : opts.SharedWorksetName;
                default:
                    return null;
            }
        }

        private static string ShortName(BatchModelInfo info)
        {
            // FileName is preferred, then the file name taken from Path, with the extension
            // removed. For example "Tower.rvt" becomes "Tower", and a name that ends up empty
            // becomes "Link".
            string name = info?.FileName;
            if (string.IsNullOrEmpty(name)) name = System.IO.Path.GetFileName(info?.Path ?? "");
            if (string.IsNullOrEmpty(name)) return "Link";
            try { name = System.IO.Path.GetFileNameWithoutExtension(name); } catch { }
            return string.IsNullOrEmpty(name) ? "Link" : name;
        }

        private static string CleanName(BatchModelInfo info)
        {
            // The progress and report name is the same short name used for per-link worksets.
            return ShortName(info);
        }

        /// <summary>Flatten an exception chain to one readable line.</summary>
        private static string Flatten(Exception ex)
        {
            // Each exception in the inner chain adds "TypeName: message", joined by arrows. For
            // example: "InvalidOperationException: outer  ←  IOException: inner".
            if (ex == null) return "unknown error";
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append("  ←  ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }
    }
}
