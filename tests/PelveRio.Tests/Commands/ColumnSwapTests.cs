/*
 * Tests ColumnSwapRunner, which swaps structural columns for architectural column types looked up
 * by type name in a name-to-symbol map. Run works inside an open transaction and fills a
 * ColumnSwapResult with counts, success items carrying new element ids, and error items with
 * reasons. BuildPreview reports how many columns match and which type names would need creating.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Commands.Coordination.ColumnSwap;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Column Swap: structural columns replaced by architectural ones of the same type name.</summary>
    public class ColumnSwapTests
    {
        /// <summary>
        /// Makes a family symbol with the given name in the category built from the given built-in
        /// category.
        /// </summary>
        private static FamilySymbol Symbol(Document doc, string name, BuiltInCategory cat) =>
            doc.AddElement(new FamilySymbol { Name = name, Category = Category.Of(cat) });

        [Fact]
        public void Run_PlacesMatchingArchColumn_MovesItsTagAndDeletesTheSource()
        {
            var doc = new Document();
            var level = doc.AddElement(new Level { Name = "L1" });
            var strType = Symbol(doc, "400x400", BuiltInCategory.OST_StructuralColumns);
            var odd = Symbol(doc, "300x900", BuiltInCategory.OST_StructuralColumns);
            // The map key "400x400", not this symbol's own name, is what links it to the
            // structural type of that name.
            var archType = Symbol(doc, "400X400", BuiltInCategory.OST_Columns);
            var col = doc.AddElement(new FamilyInstance { TypeId = strType.Id, Category = strType.Category, Location = new LocationPoint(new XYZ(5, 5, 0)) });
            // The placed column's LevelId is expected to come from this base level parameter.
            col.AddParameter("Base Level", StorageType.ElementId, level.Id, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            var other = doc.AddElement(new FamilyInstance { TypeId = odd.Id, Category = odd.Category, Location = new LocationPoint(XYZ.Zero) });
            var tag = doc.AddElement(new IndependentTag());
            // A tag pointing at the source column; after the swap it should point only at the new
            // column.
            tag.AddReferences(new List<Reference> { new Reference(col) });
            var result = new ColumnSwapResult();

            // Run creates and deletes elements, so it is called inside a started transaction.
            using (var t = new Transaction(doc, "swap"))
            {
                t.Start();
                ColumnSwapRunner.Run(doc, null, new List<FamilyInstance> { col, other },
                    new Dictionary<string, FamilySymbol> { { "400x400", archType } },
                    new ColumnSwapOptions { AutoCreateMissingTypes = false }, result);
                t.Commit();
            }

            Assert.Equal(1, result.CreatedCount);
            Assert.Equal(1, result.DeletedCount);
            Assert.Null(doc.GetElement(col.Id));
            Assert.NotNull(doc.GetElement(other.Id));
            // SuccessItems hold the new id as a raw value, so it is wrapped in an ElementId to
            // fetch the placed column.
            var placed = (FamilyInstance)doc.GetElement(new ElementId(result.SuccessItems[0].NewElementIdValue));
            Assert.Equal(archType.Id, placed.GetTypeId());
            Assert.Equal(level.Id, placed.LevelId);
            Assert.Equal(new[] { placed.Id }, tag.GetTaggedLocalElementIds());
            Assert.Equal(1, result.TagsTransferred);
            Assert.Equal("No matching arch type and auto-create is off.", Assert.Single(result.ErrorItems).Reason);
        }

        [Fact]
        public void Preview_MatchesTypeNamesIgnoringCase()
        {
            var doc = new Document();
            var a = Symbol(doc, "400X400", BuiltInCategory.OST_StructuralColumns);
            var b = Symbol(doc, "500x500", BuiltInCategory.OST_StructuralColumns);
            var cols = new List<FamilyInstance>
            {
                doc.AddElement(new FamilyInstance { TypeId = a.Id }),
                doc.AddElement(new FamilyInstance { TypeId = b.Id }),
            };

            // Column a's type is named "400X400" while the key is "400x400", so the one expected
            // match shows case is ignored; "500x500" has no entry and appears in WillCreate.
            var p = ColumnSwapRunner.BuildPreview(cols, new Dictionary<string, FamilySymbol> { { "400x400", a } }, doc);

            Assert.Equal(1, p.Matched);
            Assert.Equal(new[] { "500x500" }, p.WillCreate);
        }
    }
}
