/*
 * Tests FormworkRunner in two steps. CollectHosts gathers hosts of the given categories, or only
 * the picked ids when the selection flag is set. Calculate measures each host's formed faces,
 * writes the area into the named parameter and returns an Outcome with host, skip, write and
 * failure counts, per-category totals and a skip breakdown. Hosts are 1 x 1 x 3 ft boxes, so every
 * expected area can be checked by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Commands.Formwork;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Formwork by rules: the calculation below the options and result windows.</summary>
    public class FormworkTests
    {
        /// <summary>
        /// Builds a box host of the given category with one material; withParam false leaves out
        /// the area parameter so the host is skipped.
        /// </summary>
        private static Element Host(Document doc, BuiltInCategory cat, Material mat, bool withParam = true)
        {
            var solid = new Solid(new Outline(XYZ.Zero, new XYZ(1, 1, 3)));   // four 3 sq ft sides, 1 sq ft top and soffit
            var e = doc.AddElement(new Element { Category = Category.Of(cat), Geometry = new GeometryElement(new[] { solid }) });
            e.MaterialIds.Add(mat.Id);
            if (withParam) e.AddParameter("FW_FormworkArea", StorageType.Double, 0.0);
            return e;
        }

        [Fact]
        public void ActiveView_WritesFormedAreaPerHostAndCategory()
        {
            var doc = new Document();
            var concrete = doc.AddElement(new Material { Name = "C30/37", MaterialClass = "Concrete" });
            var steel = doc.AddElement(new Material { Name = "S355", MaterialClass = "Metal" });
            var column = Host(doc, BuiltInCategory.OST_StructuralColumns, concrete);
            var footing = Host(doc, BuiltInCategory.OST_StructuralFoundation, concrete);
            var steelColumn = Host(doc, BuiltInCategory.OST_StructuralColumns, steel);
            var noParam = Host(doc, BuiltInCategory.OST_StructuralColumns, concrete, withParam: false);
            var wall = Host(doc, BuiltInCategory.OST_Walls, concrete);

            // Only columns and foundations are asked for, so the wall is never collected; with the
            // selection flag false, no pick list is given.
            var hosts = FormworkRunner.CollectHosts(doc, null,
                new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFoundation }, false, null);
            FormworkRunner.Outcome o;
            // Calculate writes parameters, so it runs inside a started transaction.
            using (var t = new Transaction(doc, "test")) { t.Start(); o = FormworkRunner.Calculate(doc, hosts, "FW_FormworkArea", concrete.Id, true, true); t.Commit(); }

            Assert.DoesNotContain(wall, hosts);
            Assert.Equal(13.0, column.LookupParameter("FW_FormworkArea").AsDouble(), 6);   // four sides and the soffit; top is poured
            Assert.Equal(12.0, footing.LookupParameter("FW_FormworkArea").AsDouble(), 6);  // a foundation rests on soil
            Assert.Equal(0.0, steelColumn.LookupParameter("FW_FormworkArea").AsDouble());
            // The column and footing are measured (HostOk 2); the steel column and the host
            // without the parameter are skipped (HostSkip 2), each named in SkipBreakdown.
            Assert.Equal(2, o.HostOk);
            Assert.Equal(2, o.HostSkip);
            Assert.Equal(2, o.Wrote);
            Assert.Equal(2, o.DirectShapes);
            // 25 = 13 for the column plus 12 for the footing.
            Assert.Equal(25.0, o.TotalSqFt, 6);
            Assert.Equal(13.0, o.CategoryTotals[column.Category.Name], 6);
            Assert.Contains("Not concrete: 1", o.SkipBreakdown);
            Assert.Contains("Area parameter missing: 1", o.SkipBreakdown);
        }

        [Fact]
        public void SelectionScope_TakesOnlyPickedElements_AndNothingWhenNonePicked()
        {
            var doc = new Document();
            var concrete = doc.AddElement(new Material { MaterialClass = "Concrete" });
            var a = Host(doc, BuiltInCategory.OST_Walls, concrete);
            Host(doc, BuiltInCategory.OST_Walls, concrete);
            var cats = new List<BuiltInCategory> { BuiltInCategory.OST_Walls };

            // With the selection flag on, only the picked wall is returned, and an empty pick list
            // yields no hosts rather than every wall.
            Assert.Equal(new[] { a }, FormworkRunner.CollectHosts(doc, null, cats, true, new List<ElementId> { a.Id }));
            Assert.Empty(FormworkRunner.CollectHosts(doc, null, cats, true, new List<ElementId>()));
        }

        [Fact]
        public void ReadOnlyAreaParameter_CountsAsFailedWrite()
        {
            var doc = new Document();
            var concrete = doc.AddElement(new Material { MaterialClass = "Concrete" });
            var wall = doc.AddElement(new Element { Category = Category.Of(BuiltInCategory.OST_Walls),
                Geometry = new GeometryElement(new[] { new Solid(new Outline(XYZ.Zero, XYZ.BasisX + XYZ.BasisY + XYZ.BasisZ)) }) });
            wall.MaterialIds.Add(concrete.Id);
            // A read-only area parameter still lets the area be measured, but the write counts as
            // Failed, not Wrote.
            wall.AddParameter("FW_FormworkArea", StorageType.Double, 0.0, readOnly: true);

            var o = FormworkRunner.Calculate(doc, new List<Element> { wall }, "FW_FormworkArea", ElementId.InvalidElementId, false, true);

            Assert.Equal(1, o.HostOk);
            Assert.Equal(1, o.Failed);
            Assert.Equal(0, o.Wrote);
            Assert.Equal(5.0, o.HostAreas[wall.Id], 6);   // four sides and the soffit of a 1 ft cube
        }
    }
}
