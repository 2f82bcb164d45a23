using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Commands.Coordination.WallProfileCutter;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Wall Cutter: only walls the source touches are analysed; curved walls are skipped.</summary>
    public class WallCutterTests
    {
        private static Wall WallAt(Document doc, Curve axis, XYZ min, XYZ max)
        {
            var w = Wall.Create(doc, axis, ElementId.InvalidElementId, false);
            w.BoundingBox = new BoundingBoxXYZ { Min = min, Max = max };
            return w;
        }

        [Fact]
        public void Run_AnalysesOnlyTouchedWalls_AndSkipsCurvedOnes()
        {
            var doc = new Document();
            var beam = doc.AddElement(new FamilyInstance
            {
                Category = Category.Of(BuiltInCategory.OST_StructuralFraming),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -1, 8), Max = new XYZ(10, 1, 9) },
                Geometry = new GeometryElement(new[] { new Solid(new Outline(new XYZ(0, -1, 8), new XYZ(10, 1, 9))) }),
            });
            WallAt(doc, Arc.Create(new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(5, 0.5, 0)), new XYZ(0, -0.5, 0), new XYZ(10, 1, 10));
            WallAt(doc, Line.CreateBound(new XYZ(0, 50, 0), new XYZ(10, 50, 0)), new XYZ(0, 49.5, 0), new XYZ(10, 50.5, 10));

            var sum = WallProfileCutterRunner.Run(doc, new List<Element> { beam }, null);

            Assert.Equal(1, sum.SourcesProcessed);
            Assert.Equal(1, sum.WallsAnalyzed);
            Assert.Equal(1, sum.SkippedCurvedWall);
            Assert.Equal(0, sum.OpeningsCreated);
        }
    }
}
