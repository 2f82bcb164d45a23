/*
 * Implements a Revit external command that opens a modeless options window, with RunEngine doing
 * the work of turning each picked element's outline in a view into filled regions, optionally
 * traced with detail lines. Execute checks the document, gathers filled region types and line
 * styles, creates the ExternalEvent and handler, and keeps at most one window open through a
 * static field. RunEngine wraps the batch in one transaction and each element in a subtransaction,
 * and tries three outline builders in turn: the extrusion base found along the view direction,
 * faces that face the viewer, then silhouette edges chained into loops. Each builder projects
 * points onto the view plane, stores them in a 2D (U,V) basis as Loop2 objects, and passes them to
 * BuildProfileGroupsFromLoops, which nests loops by containment into outer boundaries with holes.
 * Per-element successes and failures are recorded in the CreateRegionsResult passed in.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using PelveRio.Common.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Interop;

namespace PelveRio.Commands.Geometry
{
    /// <summary>
    /// Manual mode means Revit does not wrap the command in a transaction, so the code can start
    /// its own Transaction and SubTransaction objects, as RunEngine does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateRegionsFromSelectionCommand : IExternalCommand
    {
        /// <summary>
        /// Initial selections handed to the options window each time one is created: indexes into
        /// the name-sorted region type and line style lists built in Execute, and whether
        /// boundaries are drawn. Being static, they keep their values for as long as the class
        /// stays loaded.
        /// </summary>
        internal static int LastRegionIndex = 0;
        internal static int LastLineIndex = 0;
        internal static bool LastDrawBoundary = true;

        // static reference to currently-open options window (single-instance enforcement)
        private static CreateRegionsOptionsWindow _openOptionsWindow = null;

        // Tunables
        private const double PT_TOL = 0.0001;
        /// <summary>
        /// Segments and point gaps shorter than this, in Revit internal units (feet), are dropped
        /// when points are projected and when CurveLoops or detail lines are built. PT_TOL above is
        /// the much finer tolerance for matching 2D points, and it also sets the grid cell size in
        /// BuildLoopsFromSegments.
        /// </summary>
        private const double MIN_SEG_LEN = 0.0005;
        /// <summary>
        /// Loops whose absolute 2D area does not exceed this (square feet) are treated as slivers.
        /// ConvertCurveLoopToLoop2 rejects areas below it, and BuildLoopsFromSegments rejects areas
        /// at or below it.
        /// </summary>
        private const double MIN_LOOP_AREA = 1e-5;
        /// <summary>
        /// 0.999 accepts a face whose normal is within about 2.6 degrees of the view direction,
        /// facing towards the viewer.
        /// </summary>
        private const double FACE_DOT_TOL = 0.999;   // FaceNormal·viewDir threshold for "face-on" faces
        /// <summary>
        /// If either face's dot product is within this distance of zero, the face is taken as
        /// edge-on to the view. Its sign is then not trusted, and IsSilhouetteEdge rejects the
        /// edge.
        /// </summary>
        private const double SIL_DOT_EPS = 1e-6;     // tiny epsilon for sign flip detection on silhouettes
        /// <summary>
        /// Tessellations with more points than this are thinned by SafeTessellate with a fixed
        /// integer stride.
        /// </summary>
        private const int TESS_MAX_PTS = 200;


        /// <summary>
        /// Performs only checks and window setup: no model change happens here, and the region
        /// building runs later through the external event and handler.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed activation check ends the command as Cancelled before anything else runs.
            // The ?. passes null when commandData itself is null.
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;

            UIApplication uiApp = commandData.Application;


            // If a modeless Options window is already open, focus it and return
            if (_openOptionsWindow != null)
            {
                // Activate can throw if the window has already been torn down. The catch then
                // clears the stale reference, and the code below creates a new window.
                try
                {
                    _openOptionsWindow.Activate();
                    _openOptionsWindow.Focus();
                    return Result.Succeeded;
                }
                catch
                {
                    // ignore; we'll create a new window below if needed
                    _openOptionsWindow = null;
                }
            }

            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // With no open project, ActiveUIDocument is null and the ?. above leaves doc null. The
            // user is shown a warning instead of an exception.
            if (doc == null)
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Create Regions", "No project document is open", "Please open a project document first.", VelmetixConfirmIntent.Warning, RevitWindowOwner.Handle);
                return Result.Cancelled;
            }

            if (doc.IsFamilyDocument)
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Create Regions", "Not available in family documents", "This tool works only in project documents.", VelmetixConfirmIntent.Warning, RevitWindowOwner.Handle);
                return Result.Cancelled;
            }

            // Prepare type/style lists for UI
            var regions = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().OrderBy(x => x.Name).ToList();
            // Both lists are sorted by name, so the stored LastRegionIndex and LastLineIndex
            // positions refer to this order.
            var lines = GetAllLineStyles(doc).OrderBy(x => x.Name).ToList();

            // The window needs at least one entry from each list to make a selection. If either
            // list is empty, the command stops here with a warning.
            if (regions.Count == 0 || lines.Count == 0)
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Create Regions", "Nothing to draw with", "No Filled Region Types or Line Styles found in this project.", VelmetixConfirmIntent.Warning, RevitWindowOwner.Handle);
                return Result.Cancelled;
            }

            // ExternalEvent / handler for modeless
            var handler = new CreateRegionsEventHandler();
            // Creating the ExternalEvent here, inside the command's API context, lets the modeless
            // window later ask Revit to run the handler at a point where model changes are
            // allowed.
            ExternalEvent extEvent = ExternalEvent.Create(handler);

            // Create the modeless WPF window and wire the engine
            var win = new CreateRegionsOptionsWindow(regions, lines, LastRegionIndex, LastLineIndex, LastDrawBoundary, extEvent, handler);
            try
            {
                // The WPF window gets Revit's main window as its Win32 owner, so it stays above
                // Revit. Any failure in this block is ignored, and the window is then shown
                // unowned.
                var wih = new WindowInteropHelper(win);
                IntPtr owner = IntPtr.Zero;
                try { owner = uiApp.MainWindowHandle; } catch { owner = System.IntPtr.Zero; }
                if (owner == System.IntPtr.Zero)
                {
                    // Used when the Revit API returns no handle or throws: the handle of the
                    // current process's main window is used instead.
                    owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
                wih.Owner = owner;
            }
            catch { }

            // register open instance and handle closed
            _openOptionsWindow = win;
            // On close, the static field is cleared only if it still points at this window, so a
            // newer window is not forgotten. The ExternalEvent is disposed together with the
            // window that owns it.
            win.Closed += (s,e) =>
            {
                if (_openOptionsWindow == win) _openOptionsWindow = null;
                try { extEvent?.Dispose(); } catch { }
            };

            PelveRio.Common.UI.RevitWindowDocGuard.Attach(win, commandData.Application);
            // Show is non-modal and returns at once, so the command reports success while the
            // window stays open.
            win.Show();

            return Result.Succeeded;
        }

        // ------------------------------------------
        // Engine
        // ------------------------------------------
        internal static void RunEngine(Document doc, View view, IList<Reference> pickedRefs, FilledRegionType regionType, GraphicsStyle lineStyle, bool drawBoundary, CreateRegionsResult resultData)
        {
            // Any null input makes the method return without recording anything in resultData, so
            // the caller gets no success or error items in that case.
            if (doc == null || view == null || pickedRefs == null || resultData == null) return;
            if (regionType == null || lineStyle == null) return;

            // The view plane and its 2D basis are computed once and shared by every element and
            // every builder. This keeps all loops in one coordinate system.
            Plane viewPlane = GetViewPlane(view);
            var basis = GetPlaneBasis(viewPlane);

            // The profile builders are instance methods, so an instance is created only to call
            // them. They read no instance state.
            var cmd = new CreateRegionsFromSelectionCommand();

            using (Transaction t = new Transaction(doc, "VELMETIX Tools - Create Regions"))
            {
                t.Start();

                // Only plan views have a sketch plane set to the view plane here. A failure is
                // ignored and the element loop runs anyway.
                if (view is ViewPlan)
                {
                    try
                    {
                        var sp = SketchPlane.Create(doc, viewPlane);
                        view.SketchPlane = sp;
                    }
                    catch { }
                }

                foreach (var r in pickedRefs)
                {
                    Element el = doc.GetElement(r);
                    if (el == null) continue;

                    // Example: an element with Id 123 in category Walls gives "ID 123 · Walls".
                    // With no category, the text "ID 123 · " is trimmed to "ID 123".
                    string name = el.Name ?? el.Category?.Name ?? "Unknown";
                    string idText = $"ID {GetElementIdValue(el.Id)} · {(el.Category?.Name ?? "")}".TrimEnd(' ', '·');

                    // Each element gets its own subtransaction. Its regions and lines are either
                    // kept together or rolled back together, and one element failing does not undo
                    // the others.
                    using (SubTransaction tx = new SubTransaction(doc))
                    {
                        tx.Start();
                        try
                        {
                            // PRIMARY: extrusion analysis along the view direction.
                            // FALLBACKS: view-facing-face edges, then silhouette edges.
                            var groupsWithHoles = cmd.BuildProfilesByProjection(el, view, viewPlane, basis);
                            // A null or empty result from a builder means "try the next method".
                            // Only when all three come back empty is the element reported as
                            // failed.
                            if (groupsWithHoles == null || groupsWithHoles.Count == 0)
                            {
                                groupsWithHoles = cmd.BuildProfilesFromViewFacingFaces(el, view, viewPlane, basis);
                            }
                            if (groupsWithHoles == null || groupsWithHoles.Count == 0)
                            {
                                groupsWithHoles = cmd.BuildProfilesFromSilhouetteEdges(el, view, viewPlane, basis);
                            }

                            if (groupsWithHoles == null || groupsWithHoles.Count == 0)
                            {
                                resultData.ErrorItems.Add(new ErrorItem { Name = name, IdText = idText, Reason = "Could not extract a usable outline in this view." });
                                tx.RollBack();
                                continue;
                            }

                            int createdForElement = 0;
                            int linesDrawnForElement = 0;

                            // Build filled regions — one per disjoint profile group, with holes inside.
                            foreach (var group in groupsWithHoles)
                            {
                                // Groups with a null, open, or under-three-curve loop are skipped
                                // silently. They count neither as created nor as errors.
                                if (!IsValidProfile(group.Profile)) continue;

                                FilledRegion rgn = null;
                                try
                                {
                                    // The full profile is tried first: the outer loop followed by
                                    // its holes.
                                    rgn = FilledRegion.Create(doc, regionType.Id, view.Id, group.Profile);
                                }
                                catch
                                {
                                    // Retry with outer only in case holes confused the call
                                    try
                                    {
                                        // The retry uses Profile[0], which
                                        // BuildProfileGroupsFromLoops always sets to the outer
                                        // loop. The holes are dropped, so the region fills them
                                        // in.
                                        var outerOnly = new System.Collections.Generic.List<CurveLoop> { group.Profile[0] };
                                        if (IsValidProfile(outerOnly))
                                            rgn = FilledRegion.Create(doc, regionType.Id, view.Id, outerOnly);
                                    }
                                    catch { rgn = null; }
                                }

                                if (rgn != null)
                                {
                                    createdForElement++;

                                    // Boundary lines are drawn only for groups whose region was
                                    // actually created, so no lines appear for rejected profiles.
                                    if (drawBoundary)
                                    {
                                        // Outer loop first, then each hole, so each closed ring is drawn in turn.
                                        foreach (var cl in group.Profile)
                                            linesDrawnForElement += cmd.DrawCurveLoopAsDetailCurves(doc, view, lineStyle, cl);
                                    }
                                }
                            }

                            // The subtransaction is committed only if at least one region was
                            // created. Otherwise everything made for this element, including any
                            // lines, is rolled back.
                            if (createdForElement > 0)
                            {
                                tx.Commit();
                                resultData.TotalRegions += createdForElement;
                                // Example: three regions with 12 boundary lines give "3 regions ·
                                // 12 lines". When drawBoundary is on but no line succeeded, only
                                // "3 regions" is shown.
                                string regionText = createdForElement == 1 ? "1 region" : $"{createdForElement} regions";
                                if (drawBoundary && linesDrawnForElement > 0) regionText += $" · {linesDrawnForElement} lines";
                                resultData.SuccessItems.Add(new SuccessItem { Name = name, IdText = idText, RegionText = regionText });
                                continue;
                            }

                            // Reached when groups existed but every one was invalid or refused by
                            // FilledRegion.Create.
                            tx.RollBack();
                            resultData.ErrorItems.Add(new ErrorItem { Name = name, IdText = idText, Reason = "Outline extracted but Revit rejected all profiles." });
                            continue;
                        }
                        catch (Exception ex)
                        {
                            try { tx.RollBack(); } catch { }
                            // The exception message becomes the error reason. Messages longer than
                            // 140 characters are cut to 140 and end with an ellipsis.
                            resultData.ErrorItems.Add(new ErrorItem { Name = name, IdText = idText, Reason = ex.Message.Length > 140 ? ex.Message.Substring(0, 140) + "…" : ex.Message });
                        }
                    }
                }

                // The outer transaction is committed even when every element failed. Rolled-back
                // subtransactions leave nothing behind, so only the successful elements' work
                // stays.
                t.Commit();
            }
        }


        // ------------------------------------------
        // Helpers: styles, viewplane, basis
        // ------------------------------------------
        private static IList<GraphicsStyle> GetAllLineStyles(Document doc)
        {
            // Collects the Lines category's own projection style followed by those of its
            // subcategories. A failure on any single style is skipped rather than aborting the
            // list.
            var list = new List<GraphicsStyle>();
            Category lineCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // If the Lines category is missing, an empty list is returned, and Execute then stops
            // with its "Nothing to draw with" warning.
            if (lineCat == null) return list;

            try
            {
                var gs = lineCat.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) list.Add(gs);
            }
            catch { }

            try
            {
                if (lineCat.SubCategories != null)
                {
                    foreach (Category sub in lineCat.SubCategories)
                    {
                        try
                        {
                            var gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                            if (gs != null) list.Add(gs);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Styles are deduplicated by Id text, keeping the first occurrence, so the same style
            // never shows twice in the window's list.
            return list.GroupBy(x => x.Id.ToString()).Select(g => g.First()).ToList();
        }

        private static Plane GetViewPlane(View view)
        {
            try
            {
                // The plane passes through the view origin, with its normal along the view
                // direction. Every point the builders produce is projected onto this plane.
                return Plane.CreateByNormalAndOrigin(view.ViewDirection.Normalize(), view.Origin);
            }
            catch
            {
                return Plane.CreateByNormalAndOrigin(view.ViewDirection.Normalize(), view.Origin);
            }
        }

        private static (XYZ origin, XYZ xv, XYZ yv, XYZ n) GetPlaneBasis(Plane p)
        {
            // Builds an orthonormal frame (xv, yv, n) on the plane. Its first two axes define the
            // U and V coordinates used by all of the 2D loop math.
            var n = p.Normal.Normalize();
            var xv = p.XVec;
            if (xv == null || xv.GetLength() < 1e-9)
            {
                // BasisZ is used unless the normal is near vertical (|n.Z| >= 0.9), where crossing
                // with Z would give a tiny vector. Example: a plan view with n = (0,0,1) uses
                // BasisX, so xv = (0,0,1)×(1,0,0) = (0,1,0).
                XYZ refVec = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                xv = n.CrossProduct(refVec).Normalize();
            }
            else xv = xv.Normalize();

            // Taking yv = n × xv makes the frame right-handed, with xv × yv = n. In the plan
            // example, yv = (0,0,1)×(0,1,0) = (-1,0,0).
            var yv = n.CrossProduct(xv).Normalize();
            return (p.Origin, xv, yv, n);
        }

        // ------------------------------------------
        // Extract loops from the extrusion base of each solid, analysed along the view direction.
        private List<ProfileGroup> BuildProfilesByProjection(Element el,
                                                             View view,
                                                             Plane viewPlane,
                                                             (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            // This primary builder returns null rather than an empty list when nothing is usable,
            // which tells RunEngine to fall back to the face-based builder.
            var solids = GatherViewSolids(el, view);

            if (solids.Count == 0) return null;

            XYZ viewDir = view.ViewDirection.Normalize();

            var allLoops = new List<Loop2>();

            foreach (Solid s in solids)
            {
                // Solids with zero or negligible volume have no meaningful extrusion and are
                // skipped.
                if (s == null || s.Volume <= 1e-12) continue;

                ExtrusionAnalyzer analyzer = null;
                try
                {
                    // The analyzer treats the solid as an extrusion along the view direction,
                    // projected onto the view plane. Solids it cannot analyse throw and are
                    // skipped, without affecting other solids of the same element.
                    analyzer = ExtrusionAnalyzer.Create(s, viewPlane, viewDir);
                }
                catch
                {
                    continue;
                }

                if (analyzer == null) continue;

                Face baseFace = null;
                try { baseFace = analyzer.GetExtrusionBase(); } catch { baseFace = null; }
                if (baseFace == null) continue;

                IList<CurveLoop> loops;
                // The base face's edge loops, both outer boundary and inner openings, become the
                // candidate outlines.
                try { loops = baseFace.GetEdgesAsCurveLoops(); }
                catch { continue; }

                if (loops == null || loops.Count == 0) continue;

                foreach (CurveLoop cl in loops)
                {
                    // Each loop is flattened into 2D. Loops with fewer than three distinct points
                    // or too little area come back null and are dropped.
                    var loop2 = ConvertCurveLoopToLoop2(cl, viewPlane, basis);
                    if (loop2 != null) allLoops.Add(loop2);
                }
            }

            if (allLoops.Count == 0) return null;

            // Loops from all solids are pooled before grouping, so a loop from one solid can end
            // up as a hole or island inside another solid's loop.
            return BuildProfileGroupsFromLoops(allLoops, viewPlane);
        }


        private List<Solid> GatherViewSolids(Element el, View view)
        {
            // Solids are gathered in two passes. The second pass runs only when the first finds
            // none.
            var results = new List<Solid>();

            // Pass 1: official per-view geometry (cheapest path)
            var opt = new Options
            {
                View = view,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };

            // Geometry is read for this view, so the view's detail level and visibility settings
            // shape what is returned.
            GeometryElement geom = null;
            try { geom = el.get_Geometry(opt); }
            catch { geom = null; }

            if (geom != null) CollectSolidsDeep(geom, results);

            // Pass 2: if the view-specific pass gave nothing, try a bigger detail level
            if (results.Count == 0)
            {
                // The fallback pass has no view attached and asks for Fine detail. It can pick up
                // solids that the view-specific pass does not return.
                var opt2 = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Fine
                };
                try
                {
                    var g2 = el.get_Geometry(opt2);
                    if (g2 != null) CollectSolidsDeep(g2, results);
                }
                catch { }
            }

            return results;
        }

        private static void CollectSolidsDeep(GeometryElement geom, List<Solid> acc)
        {
            // Recurses into family instances. A solid is kept only if it has volume above 1e-12
            // and at least one face.
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid sol)
                {
                    if (sol != null && sol.Volume > 1e-12 && sol.Faces != null && sol.Faces.Size > 0) acc.Add(sol);
                    continue;
                }
                if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the instance's geometry already transformed into
                    // model coordinates, so nested solids share one coordinate system with the
                    // view plane.
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null) CollectSolidsDeep(inst, acc);
                }
            }
        }

        private List<ProfileGroup> BuildProfilesFromViewFacingFaces(Element el, View view, Plane viewPlane,
                                                     (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            var opt = new Options
            {
                View = view,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };

            GeometryElement geom;
            try { geom = el.get_Geometry(opt); }
            catch { return null; }

            if (geom == null) return null;

            var viewFaces = new List<Face>();
            // Only faces turned toward the viewer are collected, so each visible flat area
            // contributes its loops once.
            CollectViewFacingFaces(geom, view, viewFaces);
            if (viewFaces.Count == 0) return null;

            var cand = new List<Loop2>();
            foreach (var face in viewFaces)
            {
                IList<CurveLoop> loops;
                // A face's edge loops hold its outer boundary and any inner openings. All of them
                // go into the candidate pool, and nesting later sorts out which are holes.
                try { loops = face.GetEdgesAsCurveLoops(); }
                catch { continue; }
                if (loops == null) continue;

                foreach (var rl in loops)
                {
                    var loop = ConvertCurveLoopToLoop2(rl, viewPlane, basis);
                    if (loop != null) cand.Add(loop);
                }
            }

            if (cand.Count == 0) return null;

            // Candidates from all faces are grouped together. A face lying inside a larger face's
            // outline therefore becomes a hole or island, depending on its nesting depth.
            return BuildProfileGroupsFromLoops(cand, viewPlane);
        }

        // Depth-first collection of faces whose normal is parallel to the view direction.
        private void CollectViewFacingFaces(GeometryElement geom, View view, List<Face> acc)
        {
            // The view direction is normalised once per call, including once per recursion level,
            // because nested instances are handled by calling this method again.
            XYZ viewDir = view.ViewDirection.Normalize();

            foreach (GeometryObject obj in geom)
            {
                if (obj is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null) CollectViewFacingFaces(inst, view, acc);
                    continue;
                }

                // Only solids carry faces, so curves, meshes and other geometry objects are
                // skipped here.
                if (!(obj is Solid sol) || sol == null) continue;
                if (sol.Faces == null || sol.Faces.Size == 0) continue;

                foreach (Face face in sol.Faces)
                {
                    try
                    {
                        // The dot test uses a single normal per face. For curved faces, that
                        // normal is sampled at the centre of the UV box.
                        XYZ n = GetFaceNormalAtCenter(face);
                        if (n == null) continue;

                        n = n.Normalize();
                        // Only front-facing faces are accepted, so the opposite side of the
                        // solid does not add duplicate loops.
                        if (n.DotProduct(viewDir) >= FACE_DOT_TOL)
                            acc.Add(face);
                    }
                    catch { }
                }
            }
        }

        // Normal of a planar face, or the normal at the centre of the face's UV bounding box.
        private static XYZ GetFaceNormalAtCenter(Face face)
        {
            try
            {
                // A planar face has one normal everywhere. For any other face, the normal is taken
                // at the centre of its UV bounding box, and a failure returns null so the face is
                // skipped.
                if (face is PlanarFace pf) return pf.FaceNormal;

                BoundingBoxUV bb = face.GetBoundingBox();
                if (bb == null) return null;

                var center = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
                return face.ComputeNormal(center);
            }
            catch { return null; }
        }

        private List<ProfileGroup> BuildProfilesFromSilhouetteEdges(Element el, View view, Plane viewPlane,
                                                     (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            var opt = new Options
            {
                View = view,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };

            GeometryElement geom;
            try { geom = el.get_Geometry(opt); }
            catch { return null; }

            if (geom == null) return null;

            XYZ viewDir = view.ViewDirection.Normalize();
            // Each segment is a pair of points already projected onto the view plane. Silhouette
            // edges are cut into these pieces before chaining.
            var segs = new List<(XYZ a, XYZ b)>();

            foreach (var solid in EnumerateSolidsDeep(geom))
            {
                if (solid == null) continue;
                if (solid.Edges == null || solid.Edges.Size == 0) continue;

                foreach (Edge e in solid.Edges)
                {
                    // Only edges where one adjacent face points toward the viewer and the other
                    // away are kept. These edges trace the visible outline of curved or slanted
                    // solids.
                    if (!IsSilhouetteEdge(e, viewDir)) continue;

                    // Curved edges become polylines. Each consecutive pair of points is projected
                    // onto the view plane as a single segment.
                    var poly = SafeTessellate(e.AsCurve());
                    if (poly == null || poly.Count < 2) continue;

                    for (int i = 0; i < poly.Count - 1; i++)
                    {
                        var p0 = ProjectPointToPlane(poly[i], viewPlane);
                        var p1 = ProjectPointToPlane(poly[i + 1], viewPlane);
                        // Pieces shorter than MIN_SEG_LEN after projection are dropped. This
                        // includes edges running straight along the view direction, which collapse
                        // to almost nothing.
                        if (p0.DistanceTo(p1) < MIN_SEG_LEN) continue;
                        segs.Add((p0, p1));
                    }
                }
            }

            if (segs.Count == 0) return null;

            // Loose segments are chained into closed 2D loops. Chains that never return to their
            // start are discarded.
            var loops = BuildLoopsFromSegments(segs, basis);

            if (loops == null || loops.Count == 0) return null;

            return BuildProfileGroupsFromLoops(loops, viewPlane);
        }

        /// <summary>
        /// Yields solids lazily, descending into instance geometry. Unlike CollectSolidsDeep, it
        /// checks only volume, not faces.
        /// </summary>
        private IEnumerable<Solid> EnumerateSolidsDeep(GeometryElement geom)
        {
            foreach (var obj in geom)
            {
                if (obj is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst == null) continue;

                    foreach (var s in EnumerateSolidsDeep(inst))
                        yield return s;

                    continue;
                }

                var solid = obj as Solid;
                if (solid != null && solid.Volume > 1e-12)
                    yield return solid;
            }
        }

        private bool IsSilhouetteEdge(Edge edge, XYZ viewDir)
        {
            try
            {
                // An edge whose second face cannot be found, or whose face lookup throws, is not
                // treated as a silhouette.
                Face f0 = edge.GetFace(0);
                Face f1 = edge.GetFace(1);
                if (f0 == null || f1 == null) return false;

                // The normalised parameter 0.5 is the midpoint of the edge curve, where both face
                // normals are compared.
                XYZ mid = edge.AsCurve().Evaluate(0.5, true);

                double dot0 = FaceDotToView(f0, mid, viewDir);
                double dot1 = FaceDotToView(f1, mid, viewDir);

                // If either face is nearly edge-on to the view, the sign of its dot product is
                // unreliable. Such edges are rejected instead of risking a false silhouette.
                if (Math.Abs(dot0) < SIL_DOT_EPS || Math.Abs(dot1) < SIL_DOT_EPS)
                    return false;

                // Opposite signs mean one face looks toward the viewer and one away. Example: dot0
                // = 0.6 and dot1 = -0.3 give -0.18, so the edge is a silhouette.
                return (dot0 * dot1) < 0.0;
            }
            catch { return false; }
        }

        private double FaceDotToView(Face face, XYZ pointOnFaceNear, XYZ viewDir)
        {
            try
            {
                // The edge midpoint is projected onto the face to get UV coordinates for the
                // normal. Any failure returns 0, which the epsilon check in IsSilhouetteEdge turns
                // into a rejection.
                IntersectionResult ir = face.Project(pointOnFaceNear);
                if (ir == null) return 0.0;

                UV uv = ir.UVPoint;
                XYZ n = face.ComputeNormal(uv).Normalize();
                return n.DotProduct(viewDir);
            }
            catch { return 0.0; }
        }

        private IList<XYZ> SafeTessellate(Curve curve)
        {
            try
            {
                // Returns Revit's own tessellation unchanged when it has 200 points or fewer. A
                // failure returns null, and callers skip that curve.
                var pts = curve.Tessellate();
                if (pts == null) return null;

                if (pts.Count > TESS_MAX_PTS)
                {
                    var reduced = new List<XYZ>();
                    // Example: 450 points give step 450/200 = 2, keeping indexes 0, 2, …, 448 (225
                    // points). Index 449 is then appended as the true endpoint, for 226 in total.
                    int step = Math.Max(1, pts.Count / TESS_MAX_PTS);
                    for (int i = 0; i < pts.Count; i += step)
                        reduced.Add(pts[i]);

                    // The stride can miss the final point, so it is appended to keep the polyline
                    // ending where the curve ends and connected to the next curve.
                    if (!reduced.Last().IsAlmostEqualTo(pts.Last()))
                        reduced.Add(pts.Last());

                    return reduced;
                }

                return pts;
            }
            catch { return null; }
        }

        // ----- validate a profile before handing it to FilledRegion.Create -----
        // Returns false if any loop is null, open or has fewer than three curves.
        private static bool IsValidProfile(List<CurveLoop> profile)
        {
            // An empty profile, or any loop that is null, has fewer than three curves, or is open,
            // makes the whole profile invalid.
            if (profile == null || profile.Count == 0) return false;
            foreach (var cl in profile)
            {
                if (cl == null) return false;
                // Exceptions thrown while checking a loop are treated as invalid, so
                // FilledRegion.Create is never called with that profile.
                try
                {
                    // Need enough segments to form a closed polygon
                    if (cl.NumberOfCurves() < 3) return false;

                    // It must be a closed loop
                    if (cl.IsOpen()) return false;
                }
                catch { return false; }
            }
            return true;
        }


        // Chain segments into MULTIPLE closed loops in (U,V), largest area first.
        private List<Loop2> BuildLoopsFromSegments(List<(XYZ a, XYZ b)> segs,
                                           (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            // 2D projection once per segment
            P2 To2(XYZ p3)
            {
                // Expresses a point in the basis's U and V coordinates. This is the same math as
                // To2D.
                var v = p3 - basis.origin;
                return new P2(v.DotProduct(basis.xv), v.DotProduct(basis.yv));
            }

            // Lifts a 2D point back onto the plane. Segments were already projected onto it, so
            // the round trip gives back the projected 3D point.
            XYZ P3(P2 p2) => basis.origin + basis.xv * p2.U + basis.yv * p2.V;

            // Coordinates are bucketed into grid cells of size PT_TOL. Example: U = 1.23456 gives
            // 12345.6, which rounds to cell 12346.
            int Key(double cy) => (int)Math.Round(cy / PT_TOL);
            (int, int) Key2(P2 dc) => (Key(dc.U), Key(dc.V));

            // Maps each grid cell to the indexes of segments with an endpoint in it. A segment
            // whose two ends fall in the same cell is listed there twice.
            var adj = new Dictionary<(int, int), List<int>>();

            var a2d = new List<P2>(segs.Count);
            var b2d = new List<P2>(segs.Count);

            for (int i = 0; i < segs.Count; i++)
            {
                var A = To2(segs[i].a);
                var B = To2(segs[i].b);

                a2d.Add(A);
                b2d.Add(B);

                var ka = Key2(A);
                var kb = Key2(B);

                List<int> lst;
                if (!adj.TryGetValue(ka, out lst)) { lst = new List<int>(); adj[ka] = lst; }

                List<int> lst2;
                if (!adj.TryGetValue(kb, out lst2)) { lst2 = new List<int>(); adj[kb] = lst2; }

                lst.Add(i);
                lst2.Add(i);
            }

            // Once a segment is marked used, it can belong to only one chain, whether or not that
            // chain closes into a loop.
            bool[] used = new bool[segs.Count];

            var loops = new List<Loop2>();

            // Every unused segment seeds a new walk. Segments consumed by a walk that fails to
            // close are not reused for later seeds.
            for (int seed = 0; seed < segs.Count; seed++)
            {
                if (used[seed]) continue;

                var startA = a2d[seed];
                var startB = b2d[seed];

                // The walk starts at the seed's A end, travels to its B end, and keeps extending
                // from the current point until it returns to start or gets stuck.
                var start = startA;
                var prev = start;
                var cur = startB;

                var pts = new List<P2> { startA, startB };
                used[seed] = true;

                int guard = 0;

                // The guard and the 20000-point cap below bound the walk in case of malformed
                // input.
                while (guard++ < 50000)
                {
                    // The loop closes when the current point is within PT_TOL of the start.
                    if (Dist2(cur, start) <= PT_TOL)
                    {
                        // The last point added is the return to start, so it is removed to avoid a
                        // duplicate vertex.
                        if (pts.Count > 2) pts.RemoveAt(pts.Count - 1);
                        if (pts.Count < 3) break;

                        // Closed chains with fewer than three vertices, or with area at or below
                        // MIN_LOOP_AREA, are discarded rather than returned.
                        var areaAbs = Math.Abs(PolygonAreaSigned(pts));
                        if (areaAbs <= MIN_LOOP_AREA) break;

                        var pts3 = pts.Select(P3).ToList();
                        loops.Add(new Loop2
                        {
                            Pts = pts,
                            Pts3 = pts3,
                            AreaAbs = areaAbs,
                            Sample = PolygonCentroid(pts)
                        });

                        break;
                    }

                    (int, int) k = Key2(cur);

                    List<int> cand;
                    // With no segment in the current cell, the chain is a dead end and is
                    // abandoned.
                    if (!adj.TryGetValue(k, out cand)) break;

                    int nextIdx = -1;
                    bool nextIsA = false;

                    // The incoming direction is the last step taken. For the first step it is the
                    // seed segment itself.
                    var inVec = new P2(cur.U - prev.U, cur.V - prev.V);
                    double best = double.NegativeInfinity;

                    foreach (var ci in cand)
                    {
                        if (used[ci]) continue;

                        var AA = a2d[ci];
                        var BB = b2d[ci];

                        // The grid cell only narrows the search, so the actual distance to each
                        // end is checked against PT_TOL.
                        bool matchesA = Dist2(AA, cur) <= PT_TOL;
                        bool matchesB = Dist2(BB, cur) <= PT_TOL;
                        if (!matchesA && !matchesB) continue;

                        var other = matchesA ? BB : AA;
                        var outVec = new P2(other.U - cur.U, other.V - cur.V);

                        // The score is the cosine between incoming and outgoing directions, so the
                        // straightest continuation wins. Going straight ahead scores 1, a right
                        // angle 0, and doubling back -1.
                        var score = Dot2(Normalize2(inVec), Normalize2(outVec));

                        if (score > best)
                        {
                            best = score;
                            nextIdx = ci;
                            // When the segment's A end touches the current point, the walk moves
                            // to its B end, and the other way round.
                            nextIsA = !matchesA;
                        }
                    }

                    if (nextIdx < 0) break;

                    used[nextIdx] = true;

                    var next = nextIsA ? a2d[nextIdx] : b2d[nextIdx];

                    // A segment whose far end is the current point would add no length, so the
                    // walk stops there.
                    if (Dist2(cur, next) <= PT_TOL) break;

                    prev = cur;
                    cur = next;

                    pts.Add(cur);

                    if (pts.Count > 20000) break;
                }
            }

            // Largest-area loop first; outer/hole grouping happens in BuildProfileGroupsFromLoops.
            return loops.OrderByDescending(l => l.AreaAbs).ToList();
        }

        // ------------------------------------------
        // Group Loop2s into profile groups: each outer loop + its contained holes.
        private List<ProfileGroup> BuildProfileGroupsFromLoops(List<Loop2> loops, Plane snapPlane)
        {
            // Nests loops by containment. Even-depth loops become outer boundaries, and each
            // odd-depth loop becomes a hole in the outer loop that directly contains it.
            if (loops == null || loops.Count == 0) return null;

            var ordered = loops.OrderByDescending(l => l.AreaAbs).ToList();
            int n = ordered.Count;

            int[] parent = Enumerable.Repeat(-1, n).ToArray();
            // A loop's parent is the smallest strictly larger loop that contains its centroid.
            // Loops with no such container get parent -1.
            for (int i = 0; i < n; i++)
            {
                int best = -1;
                double bestArea = double.PositiveInfinity;

                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    if (ordered[j].AreaAbs <= ordered[i].AreaAbs) continue;
                    // Containment is tested with one sample point, the centroid, rather than the
                    // whole outline.
                    if (!PointInPoly(ordered[j].Pts, ordered[i].Sample)) continue;

                    if (ordered[j].AreaAbs < bestArea)
                    {
                        bestArea = ordered[j].AreaAbs;
                        best = j;
                    }
                }

                parent[i] = best;
            }

            // Depth is the number of containers above a loop, found by walking up the parent
            // chain.
            int Depth(int idx)
            {
                int d = 0;
                int p = parent[idx];
                while (p >= 0) { d++; p = parent[p]; }
                return d;
            }

            var groupOuterByIndex = new Dictionary<int, List<int>>();

            for (int i = 0; i < n; i++)
            {
                int depth = Depth(i);
                // Example: A (area 100) contains B (40), which contains C (10). Depths are 0, 1
                // and 2, so A is an outer loop with hole B, and C is a separate island inside that
                // hole.
                if (depth % 2 == 0)
                {
                    if (!groupOuterByIndex.ContainsKey(i)) groupOuterByIndex[i] = new List<int>();
                }
                else
                {
                    // A parent always sits exactly one level above its child, so for an odd-depth
                    // loop the walk stops at the direct parent, which has even depth.
                    int p = parent[i];
                    while (p >= 0 && Depth(p) % 2 != 0) p = parent[p];
                    if (p >= 0)
                    {
                        if (!groupOuterByIndex.ContainsKey(p)) groupOuterByIndex[p] = new List<int>();
                        groupOuterByIndex[p].Add(i);
                    }
                }
            }

            var groups = new List<ProfileGroup>();

            // Groups are emitted largest outer loop first. Within a group, holes follow the outer
            // loop in descending area order.
            foreach (var kv in groupOuterByIndex.OrderByDescending(k => ordered[k.Key].AreaAbs))
            {
                int outerIdx = kv.Key;

                // If the outer loop cannot become a valid CurveLoop, the whole group is dropped,
                // holes included.
                var outerLoop = ToCurveLoop(ordered[outerIdx].Pts3, snapPlane);
                if (outerLoop == null) continue;

                var loops3D = new List<CurveLoop> { outerLoop };

                foreach (var holeIdx in kv.Value.OrderByDescending(x => ordered[x].AreaAbs))
                {
                    var holeLoop = ToCurveLoop(ordered[holeIdx].Pts3, snapPlane);
                    if (holeLoop != null) loops3D.Add(holeLoop);
                }

                groups.Add(new ProfileGroup { Profile = loops3D });
            }

            // Returns null rather than an empty list, so RunEngine moves on to the next builder.
            return groups.Count > 0 ? groups : null;
        }


        /// <summary>
        /// Flattens a Revit CurveLoop into a 2D polygon plus matching 3D points on the view plane.
        /// Returns null when fewer than three distinct points remain or the area is below
        /// MIN_LOOP_AREA.
        /// </summary>
        private Loop2 ConvertCurveLoopToLoop2(CurveLoop rl, Plane plane,
                                              (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            var pts2 = new List<P2>();
            var pts3 = new List<XYZ>();

            foreach (var c in rl)
            {
                var pts = SafeTessellate(c);
                if (pts == null || pts.Count < 2) continue;

                for (int i = 0; i < pts.Count; i++)
                {
                    var p3 = ProjectPointToPlane(pts[i], plane);
                    var p2 = To2D(p3, basis);

                    // Consecutive curves share endpoints, so the repeated start point of each
                    // following curve is skipped. Any other point within PT_TOL of the previous
                    // one is skipped too.
                    if (pts2.Count > 0 && Dist2(p2, pts2.Last()) <= PT_TOL) continue;

                    pts2.Add(p2);
                    pts3.Add(p3);
                }
            }

            if (pts2.Count < 3) return null;
            // A loop that ends back at its first point loses that closing duplicate. The 2D and 3D
            // lists are trimmed together so they stay aligned index for index.
            if (Dist2(pts2[0], pts2.Last()) <= PT_TOL)
            {
                pts2.RemoveAt(pts2.Count - 1);
                pts3.RemoveAt(pts3.Count - 1);
            }

            if (pts2.Count < 3) return null;

            var areaAbs = Math.Abs(PolygonAreaSigned(pts2));
            if (areaAbs < MIN_LOOP_AREA) return null;

            return new Loop2
            {
                Pts = pts2,
                Pts3 = pts3,
                AreaAbs = areaAbs,
                Sample = PolygonCentroid(pts2)
            };
        }

        // ------------------------------------------
        // Profile group: outer loop + zero or more contained holes that become openings in the FilledRegion.
        private class ProfileGroup
        {
            /// <summary>
            /// The order matters: RunEngine's retry uses Profile[0] as the outer boundary alone.
            /// </summary>
            public List<CurveLoop> Profile; // first = outer boundary, rest = holes
        }

        // Shoelace centroid of a planar polygon. Handles both CW and CCW winding.
        private P2 PolygonCentroid(List<P2> poly)
        {
            // Standard shoelace centroid. Example: the square (0,0), (2,0), (2,2), (0,2) sums
            // cross terms to 8, giving area 4; the cx terms sum to 24, and 24 / (6·4) = 1, so the
            // centroid is (1,1).
            double area = 0.0, cx = 0.0, cy = 0.0;
            int n = poly.Count;

            for (int i = 0; i < n; i++)
            {
                var pi = poly[i];
                var pj = poly[(i + 1) % n];
                double cross = pi.U * pj.V - pj.U * pi.V;
                area += cross;
                cx += (pi.U + pj.U) * cross;
                cy += (pi.V + pj.V) * cross;
            }

            area *= 0.5;
            // Near-zero area would divide by almost nothing, so the vertex average is used
            // instead.
            if (Math.Abs(area) < 1e-20)
            {
                // Degenerate — fall back to plain average
                return new P2(poly.Average(x => x.U), poly.Average(x => x.V));
            }

            // Dividing by the signed area cancels the sign of the sums, giving the same centroid
            // for clockwise and counter-clockwise winding.
            cx /= (6.0 * area);
            cy /= (6.0 * area);
            return new P2(cx, cy);
        }


        private XYZ ProjectPointToPlane(XYZ p, Plane plane)
        {
            // Plane.Normal is a unit vector, so d is the signed distance to the plane, and
            // subtracting d·normal drops the point onto it.
            double d = (p - plane.Origin).DotProduct(plane.Normal);
            return p - d * plane.Normal;
        }

        // convert a 3D point to 2D coords in basis
        private P2 To2D(XYZ p, (XYZ origin, XYZ xv, XYZ yv, XYZ n) basis)
        {
            // Coordinates are offsets from the basis origin measured along xv and yv, so every 2D
            // loop shares one frame.
            var pt = p - basis.origin;
            return new P2(pt.DotProduct(basis.xv), pt.DotProduct(basis.yv));
        }

        /// <summary>
        /// Returns the Euclidean distance between two 2D points. This value is compared against
        /// PT_TOL throughout.
        /// </summary>
        private double Dist2(P2 a, P2 b)
        {
            double du = a.U - b.U;
            double dv = a.V - b.V;
            return Math.Sqrt(du * du + dv * dv);
        }

        private double Dot2(P2 a, P2 b) => a.U * b.U + a.V * b.V;

        private P2 Normalize2(P2 v)
        {
            // Near-zero vectors become (0,0), which gives a score of 0 in the direction test.
            double l = Math.Sqrt(v.U * v.U + v.V * v.V);
            if (l < 1e-12) return new P2(0, 0);
            return new P2(v.U / l, v.V / l);
        }

        private double PolygonAreaSigned(List<P2> poly)
        {
            // Shoelace sum: positive for counter-clockwise order in (U,V), negative for clockwise.
            // Callers use only the absolute value.
            double a = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % poly.Count];
                a += p1.U * p2.V - p2.U * p1.V;
            }
            return 0.5 * a;
        }

        private bool PointInPoly(List<P2> poly, P2 pt)
        {
            // Even-odd ray cast toward +U: each edge crossed by the horizontal line through the
            // point flips the inside flag.
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = poly[i];
                var pj = poly[j];

                // The straddle test comes first, so the division runs only for edges that cross
                // the point's V level. The 1e-20 keeps the denominator from being exactly zero.
                bool intersect = ((pi.V > pt.V) != (pj.V > pt.V)) &&
                                 (pt.U < (pj.U - pi.U) * (pt.V - pi.V) / (pj.V - pi.V + 1e-20) + pi.U);

                if (intersect) inside = !inside;
            }
            return inside;
        }

        // Build a Revit CurveLoop from 3D points trusting the caller's plane.
        // Points are snapped to the supplied plane first to kill any residual drift.
        private CurveLoop ToCurveLoop(List<XYZ> pts3, Plane snapPlane)
        {
            // Builds a closed CurveLoop of straight lines through the points. Returns null when
            // fewer than three distinct points remain or the loop cannot be built or closed.
            if (pts3 == null || pts3.Count < 3) return null;

            // Snap every point to the view plane and dedupe near-duplicates (less than MIN_SEG_LEN apart).
            var snapped = new List<XYZ>(pts3.Count);
            for (int i = 0; i < pts3.Count; i++)
            {
                var p = snapPlane != null ? SnapToPlane(pts3[i], snapPlane) : pts3[i];
                // A point within MIN_SEG_LEN of the last kept point is dropped. Example: points
                // 0.0002 ft apart collapse into one.
                if (snapped.Count == 0 || snapped[snapped.Count - 1].DistanceTo(p) >= MIN_SEG_LEN)
                    snapped.Add(p);
            }

            // Drop closing duplicate if the loop self-closes
            if (snapped.Count >= 2 && snapped[0].DistanceTo(snapped[snapped.Count - 1]) < MIN_SEG_LEN)
                snapped.RemoveAt(snapped.Count - 1);

            if (snapped.Count < 3) return null;

            // CurveLoop.Append needs each curve to start where the previous one ends. Lines
            // between consecutive kept points meet that requirement.
            var cl = new CurveLoop();
            try
            {
                for (int i = 0; i < snapped.Count - 1; i++)
                {
                    var a = snapped[i];
                    var b = snapped[i + 1];
                    if (a.DistanceTo(b) < MIN_SEG_LEN) continue;
                    cl.Append(Line.CreateBound(a, b));
                }

                var lastp = snapped[snapped.Count - 1];
                var first = snapped[0];
                // The closing line from the last point back to the first completes the ring.
                if (lastp.DistanceTo(first) >= MIN_SEG_LEN)
                    cl.Append(Line.CreateBound(lastp, first));
            }
            catch { return null; }

            try
            {
                // This repeats the IsValidProfile rules, so a loop that passes here also passes
                // that check.
                if (cl.NumberOfCurves() < 3) return null;
                if (cl.IsOpen()) return null;
            }
            catch { return null; }

            return cl;
        }

        // Snap a 3D point onto the provided view plane (removes any off-plane drift)
        private static XYZ SnapToPlane(XYZ p, Plane plane)
        {
            // Same math as ProjectPointToPlane: subtract the signed distance times the unit
            // normal.
            var n = plane.Normal;
            var d = (p - plane.Origin).DotProduct(n);
            return p - d * n;
        }

        // Create detail lines from a CurveLoop using the chosen GraphicsStyle
        private int DrawCurveLoopAsDetailCurves(Document doc, View view, GraphicsStyle style, CurveLoop loop)
        {
            // Each curve becomes a straight detail line between its endpoints. Failures are
            // skipped, and the count returned feeds the "· N lines" summary text.
            int created = 0;
            foreach (Curve c in loop)
            {
                if (c == null) continue;

                var a = c.GetEndPoint(0);
                var b = c.GetEndPoint(1);
                if (a.DistanceTo(b) < MIN_SEG_LEN) continue;

                try
                {
                    var line = Autodesk.Revit.DB.Line.CreateBound(a, b);
                    var dc = doc.Create.NewDetailCurve(view, line);
                    if (style != null) dc.LineStyle = style;
                    created++;
                }
                catch { }
            }
            return created;
        }

        /// <summary>
        /// Converts the id to a long for the "ID n" text in result items.
        /// </summary>
        private static long GetElementIdValue(ElementId id) => PelveRio.Core.Utils.IdUtil.ToLong(id);

        /// <summary>
        /// Immutable 2D point in the view-plane basis.
        /// </summary>
        private readonly struct P2
        {
            public readonly double U;
            public readonly double V;
            public P2(double u, double v) { U = u; V = v; }
        }

        /// <summary>
        /// Pts is the 2D polygon without a closing duplicate, and Pts3 holds the matching 3D points
        /// on the view plane. AreaAbs is used for ordering and nesting, and Sample, the centroid,
        /// is used for containment tests.
        /// </summary>
        private class Loop2
        {
            public List<P2> Pts;
            public List<XYZ> Pts3;
            public double AreaAbs;
            public P2 Sample;
        }
    }
}
