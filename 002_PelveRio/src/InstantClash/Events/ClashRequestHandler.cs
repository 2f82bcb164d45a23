/*
 * Queues clash requests from the UI and runs them in Revit's API context through an external
 * event. Enqueue stores a request and raises the event, and Execute drains the queue and sends
 * each request to a handler by its Type. Pick handlers prompt the user and return a PickedElement
 * or a list of linked elements. Check handlers run ClashEngine, then redraw markers and zoom the
 * view. One ClashMarker instance serves every request, so clear, place and focus calls act on
 * markers placed by earlier requests. Results and errors go back only through the callbacks on
 * each request, never as return values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelveRio.InstantClash.Core;
using PelveRio.InstantClash.Models;
using PelveRio.InstantClash.Visual;

namespace PelveRio.InstantClash.Events
{
    /// <summary>
    /// One unit of work for the handler. Type selects the handler, and only the fields that handler
    /// reads need to be set, e.g. A, B and ToleranceMm for CheckPair, or TargetHit and
    /// FocusHitIndex for ZoomToHit.
    /// </summary>
    public class ClashRequest
    {
        public ClashRequestType Type { get; set; }
        /// <summary>
        /// Receives the picked element with a null message on success, or null plus a message on
        /// failure ("cancelled" for Esc). Both single-pick types use it.
        /// </summary>
        public Action<PickedElement, string> OnPicked { get; set; }
        public PickedElement A { get; set; }
        public PickedElement B { get; set; }
        public double ToleranceMm { get; set; }
        /// <summary>
        /// Called with the check result. If the check throws, Execute passes a NotRun result
        /// carrying the exception message instead.
        /// </summary>
        public Action<ClashCheckResult, string> OnCheckFinished { get; set; }
        public OneToManyScope OneToManyScope { get; set; }
        /// <summary>
        /// Receives the de-duplicated linked elements on success. On failure it is also invoked,
        /// with an empty or partial list plus a message.
        /// </summary>
        public Action<List<SelectedLinkElement>, string> OnSelectionPicked { get; set; }
        /// <summary>
        /// Starts as an empty list, so a one-to-many check can be requested without setting it.
        /// </summary>
        public List<SelectedLinkElement> SelectedLinkElements { get; set; } = new List<SelectedLinkElement>();
        public ClashHit TargetHit { get; set; }
        // Optional — used by ZoomToHit to mark which hit is currently focused.
        // -1 (default) means "no specific item focused".
        public int FocusHitIndex { get; set; } = -1;
        /// <summary>
        /// Reports success and a message for ClearMarkers as well as for ZoomToHit.
        /// </summary>
        public Action<bool, string> OnZoomCompleted { get; set; }
    }

    /// <summary>
    /// Identifies one element inside a linked document by the link instance's UniqueId plus the
    /// element id value. HandlePickLinkMulti uses that pair to drop repeats.
    /// </summary>
    public class SelectedLinkElement
    {
        public string LinkInstanceUniqueId { get; set; }
        public long ElementIdValue { get; set; }
        public string LinkDisplayName { get; set; }
        public string CategoryName { get; set; }
    }

    public class ClashRequestHandler : IExternalEventHandler
    {
        /// <summary>
        /// A concurrent queue, so requests can be added while Execute is draining it.
        /// </summary>
        private readonly ConcurrentQueue<ClashRequest> _queue = new();
        /// <summary>
        /// The shared marker layer. Checks, clears and focus changes all go through this one
        /// instance, so they act on markers placed by earlier requests.
        /// </summary>
        private readonly ClashMarker _marker = new();

        /// <summary>
        /// Latest user settings, used for marker colors and size.
        /// </summary>
        public InstantClashSettings Settings { get; set; } = InstantClashSettings.Load();

        /// <summary>
        /// HostOnlyFilter admits any model-category element in the HOST
        /// document; link instances are excluded.
        /// </summary>
        private class HostOnlyFilter : ISelectionFilter
        {
            /// <summary>
            /// Link instances are rejected before the category test, so slot A can never be a whole
            /// link. Beyond that, only elements whose category is of Model type pass.
            /// </summary>
            public bool AllowElement(Element elem)
            {
                if (elem == null) return false;
                if (elem is RevitLinkInstance) return false;
                if (elem.Category == null) return false;
                return elem.Category.CategoryType == CategoryType.Model;
            }
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// The ExternalEvent has to be set here before Enqueue can raise anything.
        /// </summary>
        public void SetExternalEvent(ExternalEvent ev) { _externalEvent = ev; }
        private ExternalEvent _externalEvent;

        public void Enqueue(ClashRequest req)
        {
            // Null requests are dropped silently. If no event is set yet, the request waits in the
            // queue and runs on a later Raise, because Execute drains everything queued.
            if (req == null) return;
            _queue.Enqueue(req);
            _externalEvent?.Raise();
        }

        public string GetName() => "VELMETIX Tools - Instant Clash";

        public void Execute(UIApplication app)
        {
            // A single call drains every queued request, including ones added by several Raise
            // calls before Revit ran the handler.
            while (_queue.TryDequeue(out var req))
            {
                try
                {
                    // A type with no matching case falls through the switch and is dropped without
                    // any callback.
                    switch (req.Type)
                    {
                        case ClashRequestType.PickHostA: HandlePickHost(app, req); break;
                        case ClashRequestType.PickLinkB: HandlePickLink(app, req); break;
                        case ClashRequestType.CheckPair: HandlePair(app, req); break;
                        case ClashRequestType.CheckOneToMany: HandleOneToMany(app, req); break;
                        case ClashRequestType.PickLinkElementsForSelection: HandlePickLinkMulti(app, req); break;
                        case ClashRequestType.ClearMarkers: HandleClear(app, req); break;
                        case ClashRequestType.ZoomToHit: HandleZoom(app, req); break;
                        case ClashRequestType.ClearFocus: HandleClearFocus(app, req); break;
                        case ClashRequestType.SweepOrphans: HandleSweepOrphans(app); break;
                    }
                }
                catch (Exception ex)
                {
                    // The catch cannot tell which callback the caller listens to, so the error
                    // goes to every callback the request carries. The loop then moves on to the
                    // next request.
                    req.OnPicked?.Invoke(null, ex.Message);
                    req.OnCheckFinished?.Invoke(new ClashCheckResult { Outcome = ClashCheckOutcome.NotRun, Message = ex.Message }, ex.Message);
                    req.OnSelectionPicked?.Invoke(new List<SelectedLinkElement>(), ex.Message);
                    req.OnZoomCompleted?.Invoke(false, ex.Message);
                }
            }
        }

        private void HandlePickHost(UIApplication app, ClashRequest req)
        {
            // Picking needs an active UI document. Without one, the caller gets null and a message
            // instead of an exception.
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { req.OnPicked?.Invoke(null, "No active document."); return; }
            try
            {
                var filter = new HostOnlyFilter();
                // Blocks until the user picks or presses Esc. Esc raises
                // OperationCanceledException, which is reported below as "cancelled".
                var picked = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    filter,
                    "Pick a HOST element for slot A (Esc to cancel)");
                var hostElement = uidoc.Document.GetElement(picked.ElementId);
                if (hostElement == null) { req.OnPicked?.Invoke(null, "Could not resolve host element."); return; }
                var p = new PickedElement();
                // Host elements carry an empty link UniqueId, which is how later code tells host
                // elements from linked ones.
                p.Populate(
                    category: hostElement.Category?.Name ?? "",
                    family: ResolveFamilyName(hostElement),
                    typeName: ResolveTypeName(hostElement),
                    idValue: ElementIdAccessor.AsLong(hostElement.Id),
                    linkInstanceUniqueId: "",
                    sourceLabel: "Host Model");
                req.OnPicked?.Invoke(p, null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                req.OnPicked?.Invoke(null, "cancelled");
            }
            catch (Exception ex)
            {
                req.OnPicked?.Invoke(null, ex.Message);
            }
        }
        private void HandlePickLink(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { req.OnPicked?.Invoke(null, "No active document."); return; }
            try
            {
                var picked = uidoc.Selection.PickObject(
                    ObjectType.LinkedElement,
                    "Pick a LINKED element for slot B (Esc to cancel)");
                // A pick that does not resolve to an element inside a link is rejected.
                if (picked.LinkedElementId == ElementId.InvalidElementId)
                {
                    req.OnPicked?.Invoke(null, "Not a linked element."); return;
                }
                var linkInstance = uidoc.Document.GetElement(picked.ElementId) as RevitLinkInstance;
                // The element is looked up in the link's own document. GetLinkDocument may return
                // null, so both lookups are null-propagated and checked together below.
                var linkedElement = linkInstance?.GetLinkDocument()?.GetElement(picked.LinkedElementId);
                if (linkInstance == null || linkedElement == null)
                {
                    req.OnPicked?.Invoke(null, "Could not resolve linked element."); return;
                }
                var p = new PickedElement();
                // The link instance's UniqueId is stored so the element can later be found again
                // through its link.
                p.Populate(
                    category: linkedElement.Category?.Name ?? "",
                    family: ResolveFamilyName(linkedElement),
                    typeName: ResolveTypeName(linkedElement),
                    idValue: ElementIdAccessor.AsLong(linkedElement.Id),
                    linkInstanceUniqueId: linkInstance.UniqueId,
                    sourceLabel: "Link: " + linkInstance.Name);
                req.OnPicked?.Invoke(p, null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                req.OnPicked?.Invoke(null, "cancelled");
            }
            catch (Exception ex)
            {
                req.OnPicked?.Invoke(null, ex.Message);
            }
        }

        private void HandlePickLinkMulti(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { req.OnSelectionPicked?.Invoke(new List<SelectedLinkElement>(), "No active document."); return; }
            var accumulated = new List<SelectedLinkElement>();
            // Keys take the form "<link UniqueId>:<element id>". The same element picked twice
            // appears once, while equal ids in two different links stay separate.
            var seen = new HashSet<string>();
            try
            {
                // Returns only after Finish. Esc throws before any item is added, so a cancel
                // reports an empty list.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.LinkedElement,
                    "Pick LINK elements for the Selection scope — click Finish when done (Esc to cancel)");
                foreach (var picked in refs)
                {
                    // Invalid or unresolvable references are skipped rather than failing the whole
                    // selection.
                    if (picked.LinkedElementId == ElementId.InvalidElementId) continue;
                    var linkInstance = uidoc.Document.GetElement(picked.ElementId) as RevitLinkInstance;
                    var linkedElement = linkInstance?.GetLinkDocument()?.GetElement(picked.LinkedElementId);
                    if (linkInstance == null || linkedElement == null) continue;
                    var key = linkInstance.UniqueId + ":" + ElementIdAccessor.AsLong(linkedElement.Id);
                    if (!seen.Add(key)) continue;
                    accumulated.Add(new SelectedLinkElement
                    {
                        LinkInstanceUniqueId = linkInstance.UniqueId,
                        ElementIdValue = ElementIdAccessor.AsLong(linkedElement.Id),
                        LinkDisplayName = linkInstance.Name,
                        CategoryName = linkedElement.Category?.Name ?? ""
                    });
                }
                req.OnSelectionPicked?.Invoke(accumulated, null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                req.OnSelectionPicked?.Invoke(accumulated, "cancelled");
            }
            catch (Exception ex)
            {
                // An error while the list is being built passes along whatever was collected up to
                // that point.
                req.OnSelectionPicked?.Invoke(accumulated, ex.Message);
            }
        }

        /// <summary>
        /// Family instances report their symbol's family, and other elements fall back to their
        /// type's FamilyName. Any failure gives an empty string.
        /// </summary>
        private static string ResolveFamilyName(Element e)
        {
            try
            {
                if (e is FamilyInstance fi && fi.Symbol?.Family != null) return fi.Symbol.Family.Name;
                var typeElem = e.Document.GetElement(e.GetTypeId()) as ElementType;
                return typeElem?.FamilyName ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the type name, else the element's own name, else an empty string. An exception
        /// during the lookup also falls back to the element name.
        /// </summary>
        private static string ResolveTypeName(Element e)
        {
            try
            {
                var typeElem = e.Document.GetElement(e.GetTypeId()) as ElementType;
                return typeElem?.Name ?? e?.Name ?? "";
            }
            catch { return e?.Name ?? ""; }
        }

        /// <summary>
        /// Markers are drawn and the view zoomed before OnCheckFinished runs, so the caller is told
        /// only after the visual feedback has been applied.
        /// </summary>
        private void HandlePair(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            var result = ClashEngine.CheckPair(uidoc, req.A, req.B, req.ToleranceMm);
            ApplyVisualFeedback(uidoc, result);
            req.OnCheckFinished?.Invoke(result, null);
        }

        /// <summary>
        /// Same flow as HandlePair, except the scope and the selected link elements decide what A
        /// is checked against.
        /// </summary>
        private void HandleOneToMany(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            var result = ClashEngine.CheckOneToMany(uidoc, req.A, req.OneToManyScope, req.SelectedLinkElements, req.ToleranceMm);
            ApplyVisualFeedback(uidoc, result);
            req.OnCheckFinished?.Invoke(result, null);
        }

        /// <summary>
        /// Apply visual feedback after a check completes. Always clears any
        /// existing markers first (in a transaction). If the new result
        /// has hits, draws markers at each intersection with severity-scaled
        /// sizes, then zooms the active view to the combined intersection
        /// bounding box.
        /// </summary>
        private void ApplyVisualFeedback(UIDocument uidoc, ClashCheckResult result)
        {
            // Without a view there is nothing to draw into, so the method returns without even
            // clearing old markers.
            if (uidoc == null || result == null) return;
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            if (view == null) return;

            // Resolve color and size settings with safe defaults.
            Color hostColor = HexToColor(Settings?.HostColorHex ?? "#378ADD");
            Color linkColor = HexToColor(Settings?.LinkColorHex ?? "#D85A30");
            Color markerColor = HexToColor(Settings?.MarkerColorHex ?? "#FFC107");
            // A null Settings or a null field falls back to these defaults. An unparsable hex
            // string is handled separately inside HexToColor.
            double maxSize = Settings?.MaxMarkerSizeMm ?? 120.0;

            // Skip transactions entirely when there's nothing user-visible
            // to add AND nothing to clear.
            if (result.Hits.Count == 0 && _marker.IsEmpty) return;

            using (var tx = new Transaction(doc, "VELMETIX InstantClash - Markers"))
            {
                try
                {
                    tx.Start();
                    // The old markers are cleared in the same transaction that places the new
                    // ones. If placing fails, the rollback undoes the clear as well, leaving the
                    // previous markers in the model.
                    _marker.Clear(doc);

                    if (result.Hits.Count > 0)
                    {
                        // This is a deferred LINQ query: the lambda, including the link lookups,
                        // runs only when PlaceForHits enumerates vhits.
                        var vhits = result.Hits.Select(h =>
                        {
                            // Host ids are passed only for sides that are not in a link, because a
                            // linked id means nothing in the host document. Linked sides get
                            // InvalidElementId.
                            var input = new Visual.ClashHitVisualInput
                            {
                                Centroid = h.IntersectionCentroid,
                                PenetrationMm = h.PenetrationMm,
                                HostAId = string.IsNullOrEmpty(h.ElementALinkUniqueId) ? h.ElementAId : ElementId.InvalidElementId,
                                HostBId = string.IsNullOrEmpty(h.ElementBLinkUniqueId) ? h.ElementBId : ElementId.InvalidElementId
                            };
                            // A linked B side needs both the link instance's host id and the
                            // element id inside the link. If the UniqueId no longer resolves to a
                            // link instance, both stay unset.
                            if (!string.IsNullOrEmpty(h.ElementBLinkUniqueId) && h.ElementBId != null)
                            {
                                if (doc.GetElement(h.ElementBLinkUniqueId) is RevitLinkInstance linkInstance)
                                {
                                    input.LinkBInstanceId = linkInstance.Id;
                                    input.LinkBElementId = h.ElementBId;
                                }
                            }
                            return input;
                        });
                        _marker.PlaceForHits(doc, view, vhits, hostColor, linkColor, markerColor, maxSize);
                    }

                    tx.Commit();
                }
                catch
                {
                    // Errors are swallowed after the rollback, so the caller still receives the
                    // result and the zoom below still runs.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                }
            }

            // Zoom runs outside the marker transaction.
            var bb = result.CombinedBoundingBox;
            if (bb != null)
            {
                // When the result has no bounding box, the view is left where it is.
                TryZoomRectangle(uidoc, bb);
            }
        }

        /// <summary>
        /// Zoom the active UIView to a rectangle in WORLD coordinates.
        /// Adds a small margin so markers at the ends aren't clipped.
        /// </summary>
        private static void TryZoomRectangle(UIDocument uidoc, BoundingBoxXYZ bb)
        {
            try
            {
                // Only an open UI view matching the active view can be zoomed. If none matches,
                // nothing happens.
                var uiv = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                if (uiv == null) return;
                // The margin is half the box diagonal, with a floor of 3 internal length units
                // (feet). A box with a diagonal of 10 gets 5 added on each side in x, y and z,
                // while a diagonal of 2 gets 3.
                double margin = Math.Max(3.0, 0.5 * (bb.Max - bb.Min).GetLength());
                var extra = new Autodesk.Revit.DB.XYZ(margin, margin, margin);
                // Any zoom error is ignored, so a failed zoom never fails the request that asked
                // for it.
                uiv.ZoomAndCenterRectangle(bb.Min - extra, bb.Max + extra);
            }
            catch { /* view/zoom may not support this; ignore */ }
        }

        private void HandleClear(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            // The clear reports back through OnZoomCompleted, passing "cleared" on success.
            if (uidoc == null) { req.OnZoomCompleted?.Invoke(false, "No active document."); return; }

            using (var tx = new Transaction(uidoc.Document, "VELMETIX InstantClash - Clear Markers"))
            {
                try
                {
                    tx.Start();
                    _marker.Clear(uidoc.Document);
                    tx.Commit();
                    req.OnZoomCompleted?.Invoke(true, "cleared");
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    req.OnZoomCompleted?.Invoke(false, ex.Message);
                }
            }
        }

        private void HandleZoom(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            var hit = req.TargetHit;
            // Zooming needs an intersection box. A missing document, hit or box is reported as "No
            // target.".
            if (uidoc == null || hit == null || hit.IntersectionBoundingBox == null) { req.OnZoomCompleted?.Invoke(false, "No target."); return; }

            var ids = new List<ElementId>();
            // Only host-side ids are selected, because ids from a linked document cannot be
            // selected in the host. When both sides are linked, the selection is left unchanged.
            if (string.IsNullOrEmpty(hit.ElementALinkUniqueId) && hit.ElementAId != null)
                ids.Add(hit.ElementAId);
            if (string.IsNullOrEmpty(hit.ElementBLinkUniqueId) && hit.ElementBId != null)
                ids.Add(hit.ElementBId);

            try
            {
                if (ids.Count > 0) uidoc.Selection.SetElementIds(ids);
                TryZoomRectangle(uidoc, hit.IntersectionBoundingBox);

                // Mark the focused hit's markers so the user can tell which
                // one belongs to the row they just clicked in the sidebar.
                if (req.FocusHitIndex >= 0)
                {
                    try
                    {
                        // The focus highlight runs in its own transaction and any failure is
                        // ignored, so the zoom still reports success.
                        using (var tx = new Transaction(uidoc.Document, "VELMETIX InstantClash - Focus"))
                        {
                            tx.Start();
                            var hostColor = HexToColor(Settings?.HostColorHex ?? "#378ADD");
                            var linkColor = HexToColor(Settings?.LinkColorHex ?? "#D85A30");
                            var markerColor = HexToColor(Settings?.MarkerColorHex ?? "#FFC107");
                            _marker.SetFocus(uidoc.Document, req.FocusHitIndex, hostColor, linkColor, markerColor);
                            tx.Commit();
                        }
                    }
                    catch { /* marker highlight failure is non-fatal */ }
                }

                req.OnZoomCompleted?.Invoke(true, "zoomed");
            }
            catch (Exception ex)
            {
                req.OnZoomCompleted?.Invoke(false, ex.Message);
            }
        }

        /// <summary>
        /// Reset the focus on every marker using the current settings colors.
        /// </summary>
        private void HandleClearFocus(UIApplication app, ClashRequest req)
        {
            var uidoc = app.ActiveUIDocument;
            // This request type has no callback, so a missing document or any failure ends
            // quietly.
            if (uidoc == null) return;
            try
            {
                using var tx = new Transaction(uidoc.Document, "VELMETIX InstantClash - Clear Focus");
                tx.Start();
                var hostColor = HexToColor(Settings?.HostColorHex ?? "#378ADD");
                var linkColor = HexToColor(Settings?.LinkColorHex ?? "#D85A30");
                var markerColor = HexToColor(Settings?.MarkerColorHex ?? "#FFC107");
                // Use -1 to clear focus on every marker.
                _marker.SetFocus(uidoc.Document, -1, hostColor, linkColor, markerColor);
                tx.Commit();
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Enqueue a clear of our marker layer, so no marker elements
        /// are left behind.
        /// </summary>
        public void EnqueueClearOnClose()
        {
            // Nothing runs until Execute drains the queue, so the clear takes effect only if the
            // external event is still processed after this call.
            Enqueue(new ClashRequest { Type = ClashRequestType.ClearMarkers });
        }

        /// <summary>
        /// Enqueue a one-shot sweep of markers left behind by earlier sessions.
        /// </summary>
        public void EnqueueSweepOnOpen()
        {
            // The request carries no callback, so the sweep's outcome is never reported.
            Enqueue(new ClashRequest { Type = ClashRequestType.SweepOrphans });
        }

        /// <summary>
        /// Sweep handler — deletes leftover markers in the active document.
        /// </summary>
        private void HandleSweepOrphans(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            var doc = uidoc.Document;
            using var tx = new Transaction(doc, "VELMETIX InstantClash - Sweep Orphans");
            try
            {
                tx.Start();
                // A static call on the document, independent of whatever the shared _marker
                // instance is tracking.
                Visual.ClashMarker.DeleteOrphans(doc);
                tx.Commit();
            }
            catch
            {
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            }
        }

        private static Color HexToColor(string hex)
        {
            // Null, empty, wrong-length or non-hex input all return the same fallback color, which
            // matches the default marker hex.
            if (string.IsNullOrEmpty(hex)) return new Color(0xFF, 0xC1, 0x07);
            try
            {
                // Example: "#12AB34" loses its '#', then the pairs 12, AB and 34 parse as base-16
                // bytes 18, 171 and 52. Only exactly six hex digits are accepted, so a form like
                // "#FFF" falls back.
                if (hex.StartsWith("#")) hex = hex.Substring(1);
                if (hex.Length != 6) return new Color(0xFF, 0xC1, 0x07);
                var r = Convert.ToByte(hex.Substring(0, 2), 16);
                var g = Convert.ToByte(hex.Substring(2, 2), 16);
                var b = Convert.ToByte(hex.Substring(4, 2), 16);
                return new Color(r, g, b);
            }
            catch { return new Color(0xFF, 0xC1, 0x07); }
        }
    }
}
