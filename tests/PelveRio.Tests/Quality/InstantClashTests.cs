/*
 * Tests the clash checker between host elements and elements of linked models: direct ClashEngine
 * calls, the request queue run through an external event, bounding-box tolerance, marker placement
 * and clearing, and saved settings. In the event-driven test each step enqueues a ClashRequest on
 * ClashRequestHandler and then calls ExternalEvent.RunPending. The result only comes back through
 * the request's callback, so local functions capture it into a variable. Box builds axis-aligned
 * solids that match each element's bounding box, which keeps penetration depths and centroids easy
 * to work out by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PelveRio.InstantClash.Events;
using PelveRio.InstantClash.Core;
using PelveRio.InstantClash.Models;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class InstantClashTests
    {
        /// <summary>
        /// Passing the host wall as both A and B breaks the rule that B must come from a link, so
        /// the engine returns NotRun with an explanatory message instead of checking.
        /// </summary>
        [Fact]
        public void Pair_check_needs_a_host_element_and_a_linked_one()
        {
            var host = new Document();
            var wall = host.AddElement(new Element { Category = Category.Of(BuiltInCategory.OST_Walls) });
            var a = new PickedElement { ElementIdValue = wall.Id.Value, IsEmpty = false };

            ClashCheckResult r = ClashEngine.CheckPair(new UIDocument(host), a, a, 10);

            Assert.Equal(ClashCheckOutcome.NotRun, r.Outcome);
            Assert.Equal("Element A must belong to the host model, and Element B to a linked model.", r.Message);
        }

        /// <summary>
        /// Sets the category, a bounding box, and one solid spanning the same min and max, so
        /// box-level and solid-level tests see the same extents for each element.
        /// </summary>
        private static T Box<T>(Document doc, T e, BuiltInCategory cat, XYZ min, XYZ max) where T : Element
        {
            e.Category = Category.Of(cat);
            e.BoundingBox = new BoundingBoxXYZ { Min = min, Max = max };
            e.Geometry = new GeometryElement(new[] { new Solid(new Outline(min, max)) });
            return doc.AddElement(e);
        }

        [Fact]
        public void Quick_check_finds_link_elements_in_host_walls_through_the_external_event()
        {
            var host = new Document();
            host.ActiveView = host.AddElement(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            var wall1 = Box(host, new Wall(), BuiltInCategory.OST_Walls, new XYZ(0, 0, 0), new XYZ(10, 1, 10));
            var wall2 = Box(host, new Wall(), BuiltInCategory.OST_Walls, new XYZ(3.5, -3, 0), new XYZ(5.5, -2, 10));
            // The link is moved 1 ft along Y: in host coordinates duct A ends 0.5 ft, duct B 0.02 ft and the pipe 0.75 ft into wall 1; wall 2 crosses duct B only.
            var linked = new Document();
            var link = host.AddElement(new RevitLinkInstance { LinkDocument = linked, Name = "MEP.rvt", Transform = Transform.CreateTranslation(new XYZ(0, 1, 0)) });
            // Depth here depends on Y: duct A spans y -6..-0.5, which is -5..0.5 once shifted, so
            // it overlaps wall 1 (y 0..1) by 0.5 ft; far sits at x 50..51, beyond wall 1's x
            // 0..10.
            var ductA = Box(linked, new Duct(), BuiltInCategory.OST_DuctCurves, new XYZ(2, -6, 2), new XYZ(3, -0.5, 3));
            var ductB = Box(linked, new Duct(), BuiltInCategory.OST_DuctCurves, new XYZ(4, -6, 2), new XYZ(5, -0.98, 3));
            var pipe = Box(linked, new Pipe(), BuiltInCategory.OST_PipeCurves, new XYZ(6, -6, 2), new XYZ(7, -0.25, 3));
            var far = Box(linked, new Duct(), BuiltInCategory.OST_DuctCurves, new XYZ(50, -6, 2), new XYZ(51, -0.5, 3));
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(host) };
            var handler = new ClashRequestHandler();
            // Hands the handler the external event created for it; each Enqueue below is followed
            // by RunPending to process the request.
            handler.SetExternalEvent(ExternalEvent.Create(handler));
            // A linked reference carries the link instance plus the element id inside the linked
            // document, which is how PickLinkB and the selection request reach link elements.
            Reference Linked(Element e) => new Reference(link) { LinkedElementId = e.Id };
            PickedElement Pick(ClashRequestType type, Reference r)
            {
                PickedElement got = null;
                // The pick queue is filled before the request runs, so the handler's pick receives
                // these references.
                ui.ActiveUIDocument.Selection.Picks.Enqueue(new List<Reference> { r });
                handler.Enqueue(new ClashRequest { Type = type, OnPicked = (p, _) => got = p });
                ExternalEvent.RunPending(ui);
                return got;
            }
            ClashCheckResult Check(ClashRequest req)
            {
                ClashCheckResult got = null;
                // Every check uses a 10 mm tolerance, and the result is caught in the
                // OnCheckFinished callback because that is the only place the handler delivers it.
                req.ToleranceMm = 10;
                req.OnCheckFinished = (r, _) => got = r;
                handler.Enqueue(req);
                ExternalEvent.RunPending(ui);
                return got;
            }

            var a = Pick(ClashRequestType.PickHostA, new Reference(wall1));
            var pair = Check(new ClashRequest { Type = ClashRequestType.CheckPair, A = a, B = Pick(ClashRequestType.PickLinkB, Linked(ductA)) });
            // Counted right after the pair check and before the one-to-many checks, so only what
            // the pair check placed is seen.
            int markers = new FilteredElementCollector(host).OfClass(typeof(DirectShape)).Count();
            var whole = Check(new ClashRequest { Type = ClashRequestType.CheckOneToMany, A = a, OneToManyScope = OneToManyScope.WholeModel });
            List<SelectedLinkElement> picked = null;
            ui.ActiveUIDocument.Selection.Picks.Enqueue(new List<Reference> { Linked(ductB), Linked(pipe), Linked(far) });
            handler.Enqueue(new ClashRequest { Type = ClashRequestType.PickLinkElementsForSelection, OnSelectionPicked = (l, _) => picked = l });
            ExternalEvent.RunPending(ui);
            var selection = Check(new ClashRequest { Type = ClashRequestType.CheckOneToMany, A = Pick(ClashRequestType.PickHostA, new Reference(wall2)),
                OneToManyScope = OneToManyScope.Selection, SelectedLinkElements = picked });

            Assert.Equal(wall1.Id.Value, a.ElementIdValue);
            // 152.4 mm is duct A's 0.5 ft into wall 1 (0.5 × 304.8); the centroid is the middle of
            // the overlap box x 2..3, y 0..0.5, z 2..3.
            Assert.Equal("Interference detected — 152.4 mm of penetration.", pair.Message);
            Assert.Equal(152.4, pair.Hits[0].PenetrationMm, 6);
            Assert.True(pair.Hits[0].IntersectionCentroid.IsAlmostEqualTo(new XYZ(2.5, 0.25, 2.5), 1e-9));
            Assert.Equal(2, markers);   // the marker sphere and the ghost of duct A
            // The pipe (0.75 ft deep) comes ahead of duct A (0.5 ft); duct B's 0.02 ft, about 6.1
            // mm, is not reported at the 10 mm tolerance, and far never meets wall 1.
            Assert.Equal(new[] { pipe.Id, ductA.Id }, whole.Hits.Select(h => h.ElementBId));
            Assert.Equal(3, picked.Count);
            // Only the three picked elements are checked against wall 2, and only duct B crosses
            // it: the pipe at x 6..7 and far at x 50..51 lie outside wall 2's x 3.5..5.5.
            Assert.Equal(new[] { ductB.Id }, selection.Hits.Select(h => h.ElementBId));
        }

        [Fact]
        public void Bounding_boxes_overlap_within_the_tolerance_gap()
        {
            var a = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(1, 1, 1) };
            var b = new BoundingBoxXYZ { Min = new XYZ(1.01, 0, 0), Max = new XYZ(2, 1, 1) };

            // The boxes are 0.01 ft apart, so with zero tolerance they don't overlap, but a 0.02
            // ft tolerance bridges the gap.
            Assert.False(GeometryHelper.BoundingBoxOverlaps(a, b, 0));
            Assert.True(GeometryHelper.BoundingBoxOverlaps(a, b, 0.02));
        }

        [Fact]
        public void Markers_are_placed_at_hits_and_cleared_with_their_overrides()
        {
            var doc = new Document();
            var view = doc.AddElement(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            var wall = doc.AddElement(new Element { Category = Category.Of(BuiltInCategory.OST_Walls) });
            var marker = new PelveRio.InstantClash.Visual.ClashMarker();
            var red = new Color(255, 0, 0);
            int Markers() => new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Count();

            // A hit with HostAId makes the marker both place one shape and override the wall's
            // projection line colour in the view; all three colours are red so that override can
            // be read back.
            using (var t = new Transaction(doc, "place")) { t.Start(); marker.PlaceForHits(doc, view,
                new[] { new PelveRio.InstantClash.Visual.ClashHitVisualInput { Centroid = new XYZ(1, 2, 3), PenetrationMm = 50, HostAId = wall.Id } },
                red, red, red); t.Commit(); }
            int placed = Markers();
            // Read before Clear, so the asserts see the state while the marker is placed.
            Color overridden = view.GetElementOverrides(wall.Id).ProjectionLineColor;
            using (var t = new Transaction(doc, "clear")) { t.Start(); marker.Clear(doc); t.Commit(); }

            Assert.Equal(1, placed);
            Assert.Equal(255, overridden.Red);
            Assert.Equal(0, Markers());
            Assert.True(marker.IsEmpty);
        }

        [Fact]
        public void Clashing_rebar_is_shown_through_its_host_until_cleared()
        {
            var doc = new Document();
            var view = doc.AddElement(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            var barA = doc.AddElement(new Autodesk.Revit.DB.Structure.Rebar());
            var barB = doc.AddElement(new Autodesk.Revit.DB.Structure.Rebar());
            var marker = new PelveRio.InstantClash.Visual.ClashMarker();
            var red = new Color(255, 0, 0);

            using (var t = new Transaction(doc, "place")) { t.Start(); marker.PlaceForHits(doc, view,
                new[] { new PelveRio.InstantClash.Visual.ClashHitVisualInput { Centroid = new XYZ(1, 2, 3), PenetrationMm = 50, HostAId = barA.Id, HostBId = barB.Id } },
                red, red, red); t.Commit(); }
            // Both clashing bars are made unobscured in the view while the marker exists; after
            // Clear, barA is no longer unobscured, as the last assert shows.
            bool shownA = barA.IsUnobscuredInView(view), shownB = barB.IsUnobscuredInView(view);
            using (var t = new Transaction(doc, "clear")) { t.Start(); marker.Clear(doc); t.Commit(); }

            Assert.True(shownA);
            Assert.True(shownB);
            Assert.False(barA.IsUnobscuredInView(view));
        }

        [Fact]
        public void Settings_round_trip_and_reset()
        {
            // Save writes the settings where Load reads them back, so the test restores defaults
            // with a second Save to leave no custom values behind.
            var s = new InstantClashSettings { MarkerColorHex = "#00FF00", MaxMarkerSizeMm = 87.5 };
            s.Save();
            InstantClashSettings back = InstantClashSettings.Load();
            (string color, double size) = (back.MarkerColorHex, back.MaxMarkerSizeMm);
            back.ResetDefaults();
            back.Save();

            Assert.Equal("#00FF00", color);
            Assert.Equal(87.5, size);
            Assert.Equal(InstantClashSettings.DefaultMaxMarkerSizeMm, InstantClashSettings.Load().MaxMarkerSizeMm);
        }
    }
}
