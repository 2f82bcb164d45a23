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
    }
}
