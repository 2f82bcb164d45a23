/*
 * Tests rebar numbering in two stages. RebarMarkEngine.Scan groups bars from the chosen scope into
 * rows of identical bars, and RebarMarkWriter.Apply writes one mark per row into each bar's Mark
 * parameter, following the options for order, prefix, digit count and mode.
 * RebarSignature.SamePosition is tested directly on hand-built Info values. RebarSideEngine and
 * RebarSideOptions label wall bars by the face they lie near.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.RebarNumbering.Core;
using PelveRio.RebarNumbering.Models;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Rebar numbering: scan groups identical bars by signature, the writer puts the marks on them.</summary>
    public class RebarNumberingTests
    {
        /// <summary>
        /// Millimetres per foot; sizes are given in mm and stored in feet.
        /// </summary>
        private const double Ft = 304.8;

        /// <summary>
        /// Bar type named "Ø" plus the diameter, e.g. "Ø12", with the diameter stored in feet.
        /// </summary>
        private static RebarBarType BarType(Document doc, double diaMm)
        {
            var t = doc.AddElement(new RebarBarType { Name = "Ø" + diaMm });
            t.AddParameter("Bar Diameter", StorageType.Double, diaMm / Ft, BuiltInParameter.REBAR_BAR_DIAMETER);
            return t;
        }

        /// <summary>
        /// Bar with length, bar count and mark parameters; a null mark leaves the bar unmarked.
        /// </summary>
        private static Rebar Bar(Document doc, RebarBarType type, double lengthMm, int bars = 1, string mark = null)
        {
            var rb = doc.AddElement(new Rebar { Category = Category.Of(BuiltInCategory.OST_Rebar), TypeId = type.Id });
            rb.AddParameter("Bar Length", StorageType.Double, lengthMm / Ft, BuiltInParameter.REBAR_ELEM_LENGTH);
            rb.AddParameter("Quantity", StorageType.Integer, bars, BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
            rb.AddParameter("Mark", StorageType.String, mark, BuiltInParameter.ALL_MODEL_MARK);
            return rb;
        }

        private static string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();

        [Fact]
        public void WholeModel_GroupsIdenticalBarsAndWritesOneMarkPerGroup()
        {
            var doc = new Document();
            var d12 = BarType(doc, 12);
            var d16 = BarType(doc, 16);
            var a = Bar(doc, d12, 3000, bars: 4);
            // 3002 mm is 2 mm off bar a, yet both are expected in one group, so lengths within a
            // tolerance share a signature.
            var b = Bar(doc, d12, 3002, bars: 2);
            // 3500 mm is far enough from 3000 mm to form its own group.
            var longer = Bar(doc, d12, 3500);
            var thick = Bar(doc, d16, 2000, mark: "old");
            var uidoc = new UIDocument(doc);
            // Diameter-then-length order gives P01 to the 12 mm, 3000 mm group, P02 to the 3500 mm
            // bar and P03 to the 16 mm bar; MinDigits 2 pads each number to two digits.
            var opt = new RebarNumberingOptions { Scope = RebarScope.WholeModel, Order = NumberingOrder.DiameterLength, Prefix = "P", MinDigits = 2 };

            var scan = RebarMarkEngine.Scan(uidoc, opt);
            var write = RebarMarkWriter.Apply(doc, scan.Rows, opt, scan.SkippedIds);

            Assert.Equal(3, scan.GroupCount);
            var first = scan.Rows[0];
            Assert.Equal(new[] { a.Id.Value, b.Id.Value }, first.ElementIds.OrderBy(x => x));
            // BarCount sums the grouped bars' Quantity values: 4 + 2 = 6.
            Assert.Equal(6, first.BarCount);
            Assert.Equal("Ø12", first.Diameter);
            // With no Mode set, the existing mark "old" on the 16 mm bar is overwritten with P03.
            Assert.Equal(new[] { "P01", "P01", "P02", "P03" }, new[] { Mark(a), Mark(b), Mark(longer), Mark(thick) });
            Assert.True(write.Ok);
            // Written counts bars, not groups: four bars get marks across three groups.
            Assert.Equal(4, write.Written);
        }

        [Fact]
        public void KeepExisting_KeepsMarksAndFillsTheGaps()
        {
            var doc = new Document();
            var d12 = BarType(doc, 12);
            var kept = Bar(doc, d12, 1000, mark: "B1");
            var fresh = Bar(doc, d12, 2000);
            // KeepExisting leaves B1 in place, and the unmarked second group is expected to get
            // "2" with no prefix.
            var opt = new RebarNumberingOptions { Scope = RebarScope.WholeModel, Mode = NumberingMode.KeepExisting };

            var scan = RebarMarkEngine.Scan(new UIDocument(doc), opt);
            RebarMarkWriter.Apply(doc, scan.Rows, opt, scan.SkippedIds);

            Assert.Equal("B1", Mark(kept));
            Assert.Equal("2", Mark(fresh));
        }

        [Fact]
        public void ElementIdOrder_NumbersGroupsByTheirLowestId()
        {
            var doc = new Document();
            // The 25 mm bar is created first and so has the lower id; in ElementId order it gets
            // 1, although a diameter order would put the 8 mm bar first.
            var thick = Bar(doc, BarType(doc, 25), 1000);
            var thin = Bar(doc, BarType(doc, 8), 1000);
            var opt = new RebarNumberingOptions { Scope = RebarScope.WholeModel, Order = NumberingOrder.ElementId };

            var scan = RebarMarkEngine.Scan(new UIDocument(doc), opt);
            RebarMarkWriter.Apply(doc, scan.Rows, opt, scan.SkippedIds);

            Assert.Equal(new[] { "1", "2" }, new[] { Mark(thick), Mark(thin) });
        }

        [Fact]
        public void RenumberAll_BlanksMarksOfBarsLeftOutOfTheRows()
        {
            var doc = new Document();
            var d12 = BarType(doc, 12);
            var bar = Bar(doc, d12, 1000);
            var stale = Bar(doc, d12, 1500, mark: "X9");
            var opt = new RebarNumberingOptions { Scope = RebarScope.WholeModel };
            var scan = RebarMarkEngine.Scan(new UIDocument(doc), opt);
            // Rows are cut down to the one holding bar, so stale is left out of the rows and
            // passed in the skipped list instead.
            var rows = scan.Rows.Where(r => r.ElementIds.Contains(bar.Id.Value)).ToList();

            var write = RebarMarkWriter.Apply(doc, rows, opt, new List<long> { stale.Id.Value });

            Assert.Equal("1", Mark(bar));
            // Under the default mode, the skipped bar's mark is blanked to "" and counted in
            // Cleared.
            Assert.Equal("", Mark(stale));
            Assert.Equal(1, write.Cleared);
        }

        [Fact]
        public void Signature_SamePositionNeedsTypeLengthWithinToleranceAndMatchingHooks()
        {
            // Reference Info: hooks 0 then 5, segments 1000 then 2000 mm, 3000 mm in all.
            var a = new RebarSignature.Info { CoarseKey = "T1|D12|H0_5", Hook0 = 0, Hook1 = 5, SingleLengthMm = 3000, MinLengthMm = 3000, MaxLengthMm = 3000, GeomSegs = new[] { 1000.0, 2000.0 } };
            // The same bar drawn the other way: hooks swapped, segments reversed and 4 mm longer,
            // inside the 5 mm tolerance, so the same position.
            var reversed = new RebarSignature.Info { CoarseKey = "T1|D12|H0_5", Hook0 = 5, Hook1 = 0, SingleLengthMm = 3004, MinLengthMm = 3004, MaxLengthMm = 3004, GeomSegs = new[] { 2000.0, 1004.0 } };
            // 10 mm longer than a, past the 5 mm tolerance.
            var longer = new RebarSignature.Info { CoarseKey = "T1|D12|H0_5", Hook0 = 0, Hook1 = 5, SingleLengthMm = 3010, MinLengthMm = 3010, MaxLengthMm = 3010, GeomSegs = new[] { 1000.0, 2010.0 } };
            // Segments reversed without swapping the hooks, so the shape does not match a even at
            // equal length.
            var mirrored = new RebarSignature.Info { CoarseKey = "T1|D12|H0_5", Hook0 = 0, Hook1 = 5, SingleLengthMm = 3000, MinLengthMm = 3000, MaxLengthMm = 3000, GeomSegs = new[] { 2000.0, 1000.0 } };

            Assert.True(RebarSignature.SamePosition(a, reversed, 5));
            Assert.False(RebarSignature.SamePosition(a, longer, 5));
            Assert.False(RebarSignature.SamePosition(a, mirrored, 5));
        }

        [Fact]
        public void Sides_WallDrawnOnItsExteriorFaceSplitsBarsAtTheMidPlane()
        {
            var doc = new Document();
            // The wall is 0.8 ft thick and drawn along X with Orientation +Y and its location line
            // on the exterior face, so the body spans y = 0 to y = -0.8 with its mid-plane at y =
            // -0.4; the bar at -0.1 lies on the exterior side, the one at -0.7 on the interior
            // side.
            var type = doc.AddElement(new WallType { Kind = WallKind.Basic, Width = 0.8 });
            var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ElementId.InvalidElementId, 10, 0, false, true);
            wall.Orientation = XYZ.BasisY;
            wall.AddParameter("Location Line", StorageType.Integer, (int)WallLocationLine.FinishFaceExterior, BuiltInParameter.WALL_KEY_REF_PARAM);
            var d12 = BarType(doc, 12);
            // Local helper: a 12 mm bar hosted in the wall, vertical at X = 5 and the given Y, 9
            // ft tall.
            Rebar VerticalBar(double y)
            {
                var rb = Bar(doc, d12, 3000);
                rb.HostId = wall.Id;
                rb.Centerline.Add(Line.CreateBound(new XYZ(5, y, 0), new XYZ(5, y, 9)));
                return rb;
            }
            var outer = VerticalBar(-0.1);
            var inner = VerticalBar(-0.7);
            var opt = new RebarSideOptions { Scope = RebarScope.WholeModel };

            var scan = RebarSideEngine.Scan(new UIDocument(doc), opt);

            Assert.Equal(opt.LabelFor(RebarFace.Exterior, 1), scan.AssignByElem[outer.Id.Value]);
            Assert.Equal(opt.LabelFor(RebarFace.Interior, 1), scan.AssignByElem[inner.Id.Value]);
        }

        [Fact]
        public void Sides_LabelFollowsFaceLayerAndEnabledFlags()
        {
            // With EnWallInt2 off, interior layer 2 has no label and LabelFor returns null; Top
            // layer 1 is "T1" and Bottom layer 2 is "B2".
            var opt = new RebarSideOptions { EnWallInt2 = false };
            Assert.Equal("T1", opt.LabelFor(RebarFace.Top, 1));
            Assert.Equal("B2", opt.LabelFor(RebarFace.Bottom, 2));
            Assert.Null(opt.LabelFor(RebarFace.Interior, 2));
        }
    }
}
