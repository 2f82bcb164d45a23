using Autodesk.Revit.DB;

namespace PelveRio.InstantClash.Visual;

/// <summary>A single clash hit passed into the visual pass. Wraps just the bits the marker
/// needs.</summary>
internal class ClashHitVisualInput
{
    /// <summary>Centroid of the clash region in project coordinates (feet).</summary>
    public XYZ Centroid { get; set; } = null!;
    /// <summary>
    /// Depth in millimetres. Only used to size the marker sphere.
    /// </summary>
    public double PenetrationMm { get; set; }

    /// <summary>Host element id in the host document. <see cref="ElementId.InvalidElementId"/>
    /// when only a link is involved — caller sets this appropriately.</summary>
    public ElementId HostAId { get; set; } = ElementId.InvalidElementId;
    public ElementId HostBId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Link instance id (host-doc element) when the hit comes from a linked model.
    /// <see cref="ElementId.InvalidElementId"/> for host-vs-host hits.</summary>
    public ElementId LinkBInstanceId { get; set; } = ElementId.InvalidElementId;
    /// <summary>Element id INSIDE the link document. Needed when we need to ghost the link element
    /// (its geometry is transformed by the link instance's transform into host coordinates).</summary>
    public ElementId LinkBElementId { get; set; } = ElementId.InvalidElementId;
}

/// <summary>
/// Owns the visual artefacts placed in the host document:
///   - <b>Marker spheres</b>: <see cref="DirectShape"/> spheres in category
///     <see cref="BuiltInCategory.OST_GenericModel"/>, one per clash, positioned at the overlap
///     centroid and sized from the penetration depth.
///   - <b>Per-element colour overrides</b> in the active view, applying the supplied host colour
///     to host elements and the link colour to link elements that participate in any clash.
///   - <b>Ghosted DirectShapes</b> for link elements: a link's actual geometry is in another
///     document, and overriding link element graphics from host code is not supported by Revit.
///     The workaround is to materialise a ghost copy in the host document — a <see cref="DirectShape"/>
///     built from the link element's geometry, transformed into host coordinates by the link
///     instance's transform, coloured with the link colour.
///
/// All state is per-instance so the UI can place one marker set, browse the hits, and tear the
/// whole visual layer down on command without leaking elements between clash runs.
/// </summary>
internal class ClashMarker
{
    /// <summary>
    /// Every DirectShape this class creates is stamped with this ApplicationId. DeleteOrphans finds
    /// them by this value, so changing it would strand earlier markers.
    /// </summary>
    public const string AppId = "PelveRio.InstantClash";

    /// <summary>Default cap on marker sphere diameter in mm. Hits with deeper penetration get
    /// a marker scaled by 1.5× the penetration depth, but capped here so a deep clash doesn't
    /// produce a 5m-wide marker that blocks the view.</summary>
    public const double DefaultMaxDiameterMm = 120.0;

    readonly List<HitVisuals> _hits = new();
    /// <summary>
    /// SetFocus repaints markers and ghosts in this view only, not in whatever view is current.
    /// </summary>
    ElementId _activeViewIdAtPlacement = ElementId.InvalidElementId;

    /// <summary>Original "Unobscured in View" values for rebars / rebar
    /// systems / path reinforcement we touched during placement, so
    /// <see cref="Clear"/> can restore the user's prior setting. Key is
    /// (viewId, elementId).</summary>
    readonly Dictionary<(ElementId ViewId, ElementId ElemId), bool> _unobscuredOriginal = new();

    /// <summary>Per-hit bookkeeping so we can clear/highlight individual clashes without
    /// disturbing others (e.g. when the UI's selected hit changes, only the two participating
    /// elements + the marker repaint; the rest stay as-is).</summary>
    sealed class HitVisuals
    {
        /// <summary>
        /// Position in the enumeration order of the last PlaceForHits call. SetFocus compares
        /// against it, so the UI must use the same ordering.
        /// </summary>
        public int HitIndex;
        public ElementId MarkerId = ElementId.InvalidElementId;
        /// <summary>Per-element overrides applied for THIS hit (in host doc, can include link
        /// instance element ids). Tracked per-hit so focus toggling restores prior state correctly.</summary>
        public List<(ElementId viewId, ElementId elemId, bool isHostA)> HostOverrides = new();
        /// <summary>Ghost DirectShapes for link elements that don't have a host-doc identity.</summary>
        public List<ElementId> LinkGhostIds = new();
    }

    public bool IsEmpty => _hits.Count == 0;
    public int HitCount => _hits.Count;

    // ===== PLACEMENT ==========================================================

    /// <summary>Apply visual overrides + create markers for the given clash hits inside the
    /// supplied active view. Both the marker DirectShapes and host-element overrides land in
    /// <paramref name="view"/>: host overrides are confined to that view via
    /// <see cref="View.SetElementOverrides"/>, and DirectShapes are intentionally placed there
    /// (they show in any 3D/plan view, but the user gets to see them in the view where they
    /// triggered the check).</summary>
    public void PlaceForHits(Document doc, View view,
                             IEnumerable<ClashHitVisualInput> hits,
                             Color hostAColor,
                             Color linkBColor,
                             Color markerColor,
                             double maxMarkerDiameterMm = DefaultMaxDiameterMm)
    {
        // Placement does not clear earlier hits. Calling this twice without Clear appends, and
        // HitIndex restarts at 0, so two entries can share an index.
        if (doc == null || view == null) return;
        _activeViewIdAtPlacement = view.Id;

        int hitIdx = 0;
        foreach (var hit in hits)
        {
            var v = new HitVisuals { HitIndex = hitIdx++ };

            // 1. Marker sphere at the centroid. Diameter scaled to penetration depth so deep
            //    clashes are visible; capped so a 5-foot penetration doesn't dominate the view.
            double diameterMm = Math.Max(30, Math.Min(maxMarkerDiameterMm, hit.PenetrationMm * 1.5));
            var markerId = PlaceSphere(doc, view, hit.Centroid, markerColor, diameterMm);
            if (markerId != ElementId.InvalidElementId)
                v.MarkerId = markerId;

            // 2. Host element A override; for rebars / rebar systems / path reinforcement the
            //    "Unobscured in View" state is set and its original value recorded for Clear.
            if (hit.HostAId != ElementId.InvalidElementId)
            {
                // Reinforcement is made unobscured, so it shows through its host.
                ToggleUnobscuredIfReinforcement(doc, view, hit.HostAId, makeUnobscured: true);
                if (ApplyElementOverride(doc, view, hit.HostAId, hostAColor, fade: false))
                    v.HostOverrides.Add((view.Id, hit.HostAId, true));
            }

            // 3. Link element B: host-doc identity OR ghost DirectShape, mutually exclusive.
            if (hit.HostBId != ElementId.InvalidElementId)
            {
                ToggleUnobscuredIfReinforcement(doc, view, hit.HostBId, makeUnobscured: true);
                if (ApplyElementOverride(doc, view, hit.HostBId, linkBColor, fade: false))
                    v.HostOverrides.Add((view.Id, hit.HostBId, false));
            }
            else if (hit.LinkBInstanceId != ElementId.InvalidElementId
                  && hit.LinkBElementId != ElementId.InvalidElementId)
            {
                var ghostId = CreateLinkGhost(doc, view, hit.LinkBInstanceId, hit.LinkBElementId, linkBColor);
                if (ghostId != ElementId.InvalidElementId)
                    v.LinkGhostIds.Add(ghostId);
            }

            // The hit is recorded even when nothing was created for it, so indices stay aligned
            // with the input order.
            _hits.Add(v);
        }
    }

    /// <summary>Sets Revit's "Unobscured in View" for rebar-family elements. We snapshot the
    /// original value (once per (view, element) pair) and let <see cref="Clear"/> restore it.
    /// The methods are reached via reflection on <c>Rebar</c>, <c>RebarInSystem</c>,
    /// <c>AreaReinforcement</c> and <c>PathReinforcement</c>.
    /// Silent no-op if the element type or methods aren't available.</summary>
    void ToggleUnobscuredIfReinforcement(Document doc, View view, ElementId elemId,
                                          bool makeUnobscured)
    {
        // These calls change the model, so the caller must have a transaction open.
        if (elemId == null || elemId == ElementId.InvalidElementId) return;
        var el = doc.GetElement(elemId);
        if (el == null) return;

        // The comparison uses the exact runtime type name, so subclasses or renamed types are not
        // treated as reinforcement.
        var t = el.GetType().FullName ?? "";
        bool isReinforcement =
               t == "Autodesk.Revit.DB.Structure.Rebar"
            || t == "Autodesk.Revit.DB.Structure.RebarInSystem"
            || t == "Autodesk.Revit.DB.Structure.AreaReinforcement"
            || t == "Autodesk.Revit.DB.Structure.PathReinforcement";
        if (!isReinforcement) return;

        try
        {
            var type = el.GetType();
            // Reflection resolves the getter and setter by signature. If either one is absent, the
            // element is left untouched and no snapshot is taken.
            var getMi = type.GetMethod("IsUnobscuredInView", new[] { typeof(View) });
            var setMi = type.GetMethod("SetUnobscuredInView", new[] { typeof(View), typeof(bool) });
            if (getMi == null || setMi == null) return;

            var key = (view.Id, elemId);
            // The snapshot is taken before the first change only, so the value Clear restores is
            // the pre-placement value.
            if (!_unobscuredOriginal.ContainsKey(key))
            {
                bool current = (bool)getMi.Invoke(el, new object[] { view })!;
                _unobscuredOriginal[key] = current;
            }
            setMi.Invoke(el, new object[] { view, makeUnobscured });
        }
        catch
        {
            // Method missing or with a different signature. Silently skip — the override
            // colour still works.
        }
    }

    /// <summary>Restore "Unobscured in View" for every reinforcement
    /// element we touched during <see cref="PlaceForHits"/>.</summary>
    void RestoreAllUnobscured(Document doc)
    {
        foreach (var kvp in _unobscuredOriginal)
        {
            try
            {
                // Deleted views or elements are skipped, but their entries are still dropped by
                // the Clear below.
                var v = doc.GetElement(kvp.Key.ViewId) as View;
                var el = doc.GetElement(kvp.Key.ElemId);
                if (v == null || el == null) continue;
                var setMi = el.GetType().GetMethod("SetUnobscuredInView",
                                                    new[] { typeof(View), typeof(bool) });
                setMi?.Invoke(el, new object[] { v, kvp.Value });
            }
            catch { /* element gone, ignore */ }
        }
        _unobscuredOriginal.Clear();
    }

    // ===== MARKERS ============================================================

    ElementId PlaceSphere(Document doc, View view, XYZ centerFt, Color markerColor,
                          double diameterMm)
    {
        if (centerFt == null) return ElementId.InvalidElementId;
        // Converts radius from millimetres to feet, since 1 ft = 304.8 mm. A 120 mm diameter gives
        // r ≈ 0.197 ft.
        double r = diameterMm * 0.5 / 304.8; // mm → ft

        Solid sphereSolid;
        try
        {
            // Revolved solid that sweeps a half-circle profile around the Z axis through the
            // centroid.
            var top  = centerFt + new XYZ(0, 0,  r);
            var bot  = centerFt + new XYZ(0, 0, -r);
            var east = centerFt + new XYZ(r, 0, 0);
            // 0.7071 ≈ cos 45°, so these points sit on each arc's midpoint and fix the arc to the
            // sphere's circle.
            var eastTop = centerFt + new XYZ(r * 0.7071, 0, r * 0.7071);
            var eastBot = centerFt + new XYZ(r * 0.7071, 0, -r * 0.7071);

            // Upper quarter-arc from top to east, then lower quarter-arc from east down to bottom,
            // and close the loop with a line from bottom back to top.
            var arc1 = Arc.Create(top, east, eastTop);
            var arc2 = Arc.Create(east, bot, eastBot);
            // The closing line lies on the Z axis through the centre, which is the revolve axis.
            // Revolving the half-disc through 2π gives a full sphere.
            var spine = Line.CreateBound(bot, top);

            var loop = new CurveLoop();
            loop.Append(arc1);
            loop.Append(arc2);
            loop.Append(spine);

            var frame = new Frame(centerFt, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
            // The frame's origin is the centroid, so the profile is revolved about the vertical
            // line through the marker centre.
            if (!Frame.CanDefineRevitGeometry(frame)) return ElementId.InvalidElementId;
            sphereSolid = GeometryCreationUtilities.CreateRevolvedGeometry(
                frame,
                new System.Collections.Generic.List<CurveLoop> { loop },
                0,
                2 * Math.PI);
        }
        catch
        {
            sphereSolid = null!;
        }

        // A failed or degenerate revolve gives no marker rather than an empty DirectShape.
        if (sphereSolid == null || sphereSolid.Volume < 1e-9)
            return ElementId.InvalidElementId;

        try
        {
            var catId = new ElementId(BuiltInCategory.OST_GenericModel);
            // DirectShape creation needs an open transaction, supplied by the caller.
            var ds = DirectShape.CreateElement(doc, catId);
            if (ds == null) return ElementId.InvalidElementId;
            ds.ApplicationId     = AppId;
            ds.ApplicationDataId = "ClashMarker";
            ds.SetShape(new System.Collections.Generic.List<GeometryObject> { sphereSolid });
            try { ds.Name = "VELMETIX Clash Marker"; } catch { /* param quirks */ }

            // Colour the marker in the active view with the marker colour.
            ApplyElementOverride(doc, view, ds.Id, markerColor, fade: false);
            return ds.Id;
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    // ===== GHOSTS (link elements rendered as DirectShapes in host) ============

    /// <summary>Build a DirectShape ghost of a link element by extracting its solid geometry,
    /// transforming it through the link instance's transform, and materialising it in the host
    /// document. The ghost is then colorised with the link colour.</summary>
    ElementId CreateLinkGhost(Document doc, View view, ElementId linkInstanceId, ElementId linkElementId, Color color)
    {
        try
        {
            var linkInstance = doc.GetElement(linkInstanceId) as RevitLinkInstance;
            if (linkInstance == null) return ElementId.InvalidElementId;

            var linkDoc = linkInstance.GetLinkDocument();
            if (linkDoc == null) return ElementId.InvalidElementId;

            var linkElem = linkDoc.GetElement(linkElementId);
            if (linkElem == null) return ElementId.InvalidElementId;

            // The total transform maps link coordinates into host coordinates, so the ghost lands
            // where the link element appears.
            var xform = linkInstance.GetTotalTransform();

            var allSolids = new List<Solid>();
            var geoOptions = new Options
            {
                DetailLevel = ViewDetailLevel.Medium,
                ComputeReferences = false,
            };

            var geoElem = linkElem.get_Geometry(geoOptions);
            if (geoElem != null)
                CollectSolids(geoElem, allSolids, xform);

            if (allSolids.Count == 0)
                return ElementId.InvalidElementId;

            var catId = new ElementId(BuiltInCategory.OST_GenericModel);
            var ds = DirectShape.CreateElement(doc, catId);
            if (ds == null) return ElementId.InvalidElementId;

            ds.ApplicationId     = AppId;
            ds.ApplicationDataId = "LinkGhost";
            try { ds.Name = "VELMETIX Clash - Link Ghost"; } catch { /* param quirks */ }
            ds.SetShape(allSolids.Cast<GeometryObject>().ToList());

            ApplyElementOverride(doc, view, ds.Id, color, fade: false);
            return ds.Id;
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    /// <summary>Walk the geometry element, collecting Solid primitives (recursing into
    /// GeometryInstances but NOT into nested Solids). Each solid is transformed by xform.</summary>
    static void CollectSolids(GeometryElement geoElem, List<Solid> sink, Transform xform)
    {
        foreach (var geoObj in geoElem)
        {
            if (geoObj is Solid solid && solid.Volume > 1e-9 && solid.Faces.Size > 0)
            {
                try
                {
                    // The identity transform is skipped to avoid copying solids needlessly. Solids
                    // that fail to transform are dropped one by one.
                    var solidTransformed = xform != null && !xform.IsIdentity
                        ? SolidUtils.CreateTransformed(solid, xform)
                        : solid;
                    sink.Add(solidTransformed);
                }
                catch
                {
                    // Skip solids that fail to transform — partial geometry is better than nothing.
                }
            }
            else if (geoObj is GeometryInstance geoInstance)
            {
                // GetInstanceGeometry already applies the instance's own transform, so only the
                // link transform is added on recursion.
                var instGeo = geoInstance.GetInstanceGeometry();
                if (instGeo != null)
                    CollectSolids(instGeo, sink, xform);
            }
        }
    }

    // ===== HOST ELEMENT OVERRIDES =============================================

    bool ApplyElementOverride(Document doc, View view, ElementId id, Color color, bool fade)
    {
        if (id == null || id == ElementId.InvalidElementId) return false;
        // An id from another document, such as a link's internal id, is not found in the view's
        // document and gets no override.
        if (view.Document.GetElement(id) == null) return false;

        try
        {
            var ogs = new OverrideGraphicSettings();

            // Projection line colour + weight.
            ogs.SetProjectionLineColor(color);
            // Weight 5 is used for emphasis and 2 for faded hits.
            ogs.SetProjectionLineWeight(fade ? 2 : 5);  // fade = thinner lines

            // Surface: solid fill pattern in the same colour, when the document has one.
            try
            {
                // The solid fill lookup scans the fill patterns on every override call. With no
                // solid fill pattern, only line colour and weight are overridden.
                var solidFill = GetSolidFillPatternId(doc);
                if (solidFill != ElementId.InvalidElementId)
                {
                    ogs.SetSurfaceForegroundPatternId(solidFill);
                    ogs.SetSurfaceForegroundPatternColor(color);
                    ogs.SetSurfaceForegroundPatternVisible(true);
                }
            }
            catch { /* Api quirk on host fills — line colour is enough */ }

            // Transparency (0 = opaque, 100 = invisible); 60 = visibly ghosted
            try { ogs.SetSurfaceTransparency(fade ? 60 : 0); } catch { /* same quirks */ }

            // This replaces any existing override on the element entirely, and Clear later resets
            // it to default rather than to what it was before.
            view.SetElementOverrides(id, ogs);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>First FillPatternElement whose underlying pattern is a solid fill.</summary>
    static ElementId GetSolidFillPatternId(Document doc)
    {
        var solidFill = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(fp =>
            {
                try { return fp.GetFillPattern()?.IsSolidFill ?? false; }
                catch { return false; }
            });
        return solidFill?.Id ?? ElementId.InvalidElementId;
    }

    // ===== FOCUS TOGGLE =======================================================

    /// <summary>When the user selects a different hit in the UI, fade everything else and
    /// highlight only the focused hit. Done by re-applying overrides: all hits go fade-true
    /// EXCEPT the focused one which goes fade-false (so the user sees the offending pair +
    /// marker bright and the rest dimmed).</summary>
    public void SetFocus(Document doc, int focusHitIndex,
                         Color hostAColor, Color linkBColor, Color markerColor)
    {
        if (doc == null) return;
        var view = doc.GetElement(_activeViewIdAtPlacement) as View;
        if (view == null) return;

        foreach (var hit in _hits)
        {
            // A negative focus index means nothing is faded, so every hit is shown at full
            // strength.
            bool fade = focusHitIndex >= 0 && hit.HitIndex != focusHitIndex;

            // Marker keeps full colour
            if (hit.MarkerId != ElementId.InvalidElementId)
                ApplyElementOverride(doc, view, hit.MarkerId, markerColor, fade: false);

            // Host overrides recorded per-hit may be on a different view than the currently
            // active one — re-apply to wherever the original overrides live.
            foreach (var ov in hit.HostOverrides)
            {
                var ovView = doc.GetElement(ov.viewId) as View;
                if (ovView == null) continue;
                var color = ov.isHostA ? hostAColor : linkBColor;
                ApplyElementOverride(doc, ovView, ov.elemId, color, fade);
            }

            foreach (var ghostId in hit.LinkGhostIds)
            {
                // Ghosts are repainted in the placement view only, unlike host overrides, which
                // carry their own view id.
                ApplyElementOverride(doc, view, ghostId, linkBColor, fade);
            }
        }
    }

    // ===== CLEAR ==============================================================

    /// <summary>Remove all markers placed by this instance and restore host element overrides.
    /// Ghosts are deleted too. Safe to call multiple times (no-op on already-clean state).</summary>
    public void Clear(Document doc)
    {
        if (doc == null) return;

        // Restore "Unobscured in View" flags on any rebar / rebar system / path reinforcement
        // we touched during placement.
        RestoreAllUnobscured(doc);

        // Restore host-element overrides by removing any overrides we added per element.
        // SetElementOverrides(id, default) effectively resets the override.
        foreach (var hit in _hits)
        {
            foreach (var ov in hit.HostOverrides)
            {
                try
                {
                    var view = doc.GetElement(ov.viewId) as View;
                    if (view == null) continue;
                    // A default OverrideGraphicSettings removes all overrides, including any the
                    // user had set before placement.
                    view.SetElementOverrides(ov.elemId, new OverrideGraphicSettings());
                }
                catch { /* element/view may have been deleted by the user */ }
            }
        }

        // Delete markers + ghosts in one batch.
        var toDelete = new List<ElementId>();
        foreach (var hit in _hits)
        {
            if (hit.MarkerId != ElementId.InvalidElementId)
                toDelete.Add(hit.MarkerId);
            toDelete.AddRange(hit.LinkGhostIds);
        }
        // If the batch delete throws, the fallback deletes one by one so a single missing id does
        // not keep the rest.
        if (toDelete.Count > 0)
        {
            try { doc.Delete(toDelete); }
            catch
            {
                // Batch delete failed; fall back to single deletes.
                foreach (var id in toDelete)
                {
                    try { doc.Delete(id); } catch { /* already gone */ }
                }
            }
        }

        // Resetting the view id makes a later SetFocus a no-op until the next placement.
        _hits.Clear();
        _activeViewIdAtPlacement = ElementId.InvalidElementId;
    }

    /// <summary>Static cleanup: sweep every DirectShape in the document tagged with the
    /// <see cref="AppId"/> ApplicationId — even ones from previous sessions or that survived a
    /// Clear() call.</summary>
    public static void DeleteOrphans(Document doc)
    {
        if (doc == null) return;
        var orphans = new List<ElementId>();
        try
        {
            foreach (DirectShape ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)))
            {
                try
                {
                    // The match is on ApplicationId alone, so any DirectShape carrying this id is
                    // removed, markers and ghosts alike.
                    if (ds.ApplicationId == AppId) orphans.Add(ds.Id);
                }
                catch { /* skip unreadable element */ }
            }
        }
        catch { /* collector failed; bail */ }

        if (orphans.Count == 0) return;
        try { doc.Delete(orphans); }
        catch
        {
            foreach (var id in orphans)
            {
                try { doc.Delete(id); } catch { /* skip */ }
            }
        }
    }
}
