/*
 * Checks the two category filters behind the join and cut pickers. JoinableCategories.IsJoinable
 * accepts listed built-in categories and refuses a model category with a user id.
 * CuttableCategories.IsCuttable accepts model categories in general, user ones included, but
 * refuses rooms, lines and non-model categories.
 */
using Autodesk.Revit.DB;
using PelveRio.Commands.Cut;
using PelveRio.Commands.Join;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Batch Join / Batch Cut: which categories the pickers offer as pairs.</summary>
    public class JoinCutCategoryTests
    {
        [Fact]
        public void Join_TakesAllowListedCategories_Cut_TakesModelCategoriesButRoomsAndLines()
        {
            var walls = Category.Of(BuiltInCategory.OST_Walls);
            var rooms = Category.Of(BuiltInCategory.OST_Rooms);
            var userCategory = new Category { Id = new ElementId(5000L), CategoryType = CategoryType.Model };
            // An annotation category that reuses the walls id; IsCuttable is expected to refuse
            // it, so the category type counts, not only the id.
            var annotation = new Category { Id = new ElementId(BuiltInCategory.OST_Walls), CategoryType = CategoryType.Annotation };

            Assert.True(JoinableCategories.IsJoinable(walls));
            Assert.False(JoinableCategories.IsJoinable(rooms));
            Assert.False(JoinableCategories.IsJoinable(userCategory));

            Assert.True(CuttableCategories.IsCuttable(walls));
            Assert.True(CuttableCategories.IsCuttable(userCategory));
            Assert.False(CuttableCategories.IsCuttable(rooms));
            Assert.False(CuttableCategories.IsCuttable(Category.Of(BuiltInCategory.OST_Lines)));
            Assert.False(CuttableCategories.IsCuttable(annotation));
        }
    }
}
