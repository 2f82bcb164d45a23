using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.InstantClash.Core;
using PelveRio.InstantClash.Models;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class InstantClashTests
    {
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

        [Fact]
        public void Bounding_boxes_overlap_within_the_tolerance_gap()
        {
            var a = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(1, 1, 1) };
            var b = new BoundingBoxXYZ { Min = new XYZ(1.01, 0, 0), Max = new XYZ(2, 1, 1) };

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

            using (var t = new Transaction(doc, "place")) { t.Start(); marker.PlaceForHits(doc, view,
                new[] { new PelveRio.InstantClash.Visual.ClashHitVisualInput { Centroid = new XYZ(1, 2, 3), PenetrationMm = 50, HostAId = wall.Id } },
                red, red, red); t.Commit(); }
            int placed = Markers();
            Color overridden = view.GetElementOverrides(wall.Id).ProjectionLineColor;
            using (var t = new Transaction(doc, "clear")) { t.Start(); marker.Clear(doc); t.Commit(); }

            Assert.Equal(1, placed);
            Assert.Equal(255, overridden.Red);
            Assert.Equal(0, Markers());
            Assert.True(marker.IsEmpty);
        }

        [Fact]
        public void Settings_round_trip_and_reset()
        {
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
