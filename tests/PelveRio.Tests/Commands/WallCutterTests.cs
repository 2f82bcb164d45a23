/*
 * Checks that the wall profile cutter opens only straight walls that a duct crosses. The test
 * builds four walls (three straight, one arc) and two ducts, each with a box outline and a
 * matching solid. It runs the cutter inside one transaction, then checks the summary counts, which
 * walls host the openings, and each opening's extents. Each expected opening keeps the duct's X
 * and Z ranges and flattens Y onto the wall's axis line.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using PelveRio.Commands.Coordination.WallProfileCutter;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Wall Cutter: each source crossing a straight wall cuts one opening of the overlap; curved walls are skipped.</summary>
    public class WallCutterTests
    {
        /// <summary>
        /// Gives the element a bounding box and a single box-shaped solid from the same corners, so
        /// its extents and its geometry agree whichever one the cutter reads.
        /// </summary>
        private static T Box<T>(Document doc, T e, XYZ min, XYZ max) where T : Element
        {
            e.BoundingBox = new BoundingBoxXYZ { Min = min, Max = max };
            e.Geometry = new GeometryElement(new[] { new Solid(new Outline(min, max)) });
            return e;
        }

        /// <summary>
        /// Creates the wall along the given axis curve with no level and non-structural, then gives
        /// it box extents.
        /// </summary>
        private static Wall WallAt(Document doc, Curve axis, XYZ min, XYZ max) => Box(doc, Wall.Create(doc, axis, ElementId.InvalidElementId, false), min, max);

        [Fact]
        public void Run_CutsOneOpeningPerCrossedWall_AndSkipsCurvedOnes()
        {
            var doc = new Document();
            var wall1 = WallAt(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), new XYZ(0, -0.5, 0), new XYZ(10, 0.5, 10));
            var wall2 = WallAt(doc, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(10, 20, 0)), new XYZ(0, 19.5, 0), new XYZ(10, 20.5, 10));
            // The arc wall's box (y 22.5 to 24, x 0 to 10) overlaps duct2 (y 15 to 25, x 6 to
            // 7.5), so it counts as analysed and then as skipped for being curved.
            WallAt(doc, Arc.Create(new XYZ(0, 23, 0), new XYZ(10, 23, 0), new XYZ(5, 23.5, 0)), new XYZ(0, 22.5, 0), new XYZ(10, 24, 10));
            // This wall at y 50 lies outside both ducts' Y ranges, which leaves three walls
            // analysed rather than four.
            WallAt(doc, Line.CreateBound(new XYZ(0, 50, 0), new XYZ(10, 50, 0)), new XYZ(0, 49.5, 0), new XYZ(10, 50.5, 10));
            var duct1 = doc.AddElement(Box(doc, new Duct { Category = Category.Of(BuiltInCategory.OST_DuctCurves) }, new XYZ(2, -5, 4), new XYZ(3, 5, 5)));
            var duct2 = doc.AddElement(Box(doc, new Duct { Category = Category.Of(BuiltInCategory.OST_DuctCurves) }, new XYZ(6, 15, 4), new XYZ(7.5, 25, 6)));

            WallProfileCutterRunner.Summary sum;
            // The cutter is run while the transaction is open, and the transaction is committed
            // only after it returns.
            using (var t = new Transaction(doc, "Wall Cutter")) { t.Start(); sum = WallProfileCutterRunner.Run(doc, new List<Element> { duct1, duct2 }, null); t.Commit(); }
            var openings = new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>().ToList();

            Assert.Equal((2, 3, 1, 2, 2), (sum.SourcesProcessed, sum.WallsAnalyzed, sum.SkippedCurvedWall, sum.OpeningsCreated, sum.WallsAffected));
            // Openings come back in the order wall1 then wall2, and no opening is hosted by the
            // curved wall or the far wall.
            Assert.Equal(new[] { wall1.Id, wall2.Id }, openings.Select(o => o.Host.Id));
            // Worked case: duct1 spans x 2 to 3 and z 4 to 5, and wall1's axis is at y 0, so the
            // opening runs from (2,0,4) to (3,0,5).
            Assert.True(openings[0].BoundingBox.Min.IsAlmostEqualTo(new XYZ(2, 0, 4), 1e-9) && openings[0].BoundingBox.Max.IsAlmostEqualTo(new XYZ(3, 0, 5), 1e-9));
            Assert.True(openings[1].BoundingBox.Min.IsAlmostEqualTo(new XYZ(6, 20, 4), 1e-9) && openings[1].BoundingBox.Max.IsAlmostEqualTo(new XYZ(7.5, 20, 6), 1e-9));
        }
    }
}
