/*
 * Exercises the filter studio against in-memory documents. Door elements carry string Fire Rating
 * and Width parameters, are searched through SelectionEngine with single rules and combined rule
 * lists, and have their view filters edited through FilterManagerVM. The view-model only queues
 * its edits on StudioHandler, so every command in the last test is followed by handler.Execute(ui)
 * before the view is read. Door, P and Doors build the elements, the String parameter descriptor
 * and the door category that all three tests share.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Core;
using PelveRio.FilterStudio.Models;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class FilterStudioTests
    {
        /// <summary>
        /// When rating is null no Fire Rating parameter is added at all, so the element lacks the
        /// parameter rather than holding an empty value; the Has No Value case relies on this.
        /// </summary>
        private static Element Door(Document doc, string rating, string width)
        {
            var d = doc.AddElement(new Element { Name = "Door", Category = Category.Of(BuiltInCategory.OST_Doors) });
            if (rating != null) d.AddParameter("Fire Rating", StorageType.String, rating);
            d.AddParameter("Width", StorageType.String, width);
            return d;
        }

        /// <summary>
        /// Every rule parameter is typed String, Width included, so the numeric comparisons in
        /// these tests run on text values such as "1000 mm".
        /// </summary>
        private static ParameterWrapper P(string name) => new ParameterWrapper { Name = name, StorageType = StorageType.String };

        private static CategoryWrapper Doors()
            => new CategoryWrapper { Name = "Doors", Id = new ElementId(BuiltInCategory.OST_Doors), BicValue = (long)BuiltInCategory.OST_Doors };

        [Fact]
        public void Smart_select_matches_all_rules_in_the_host_and_in_links()
        {
            var host = new Document();
            var hit = Door(host, "60", "1000 mm");
            Door(host, "60", "800 mm");
            Door(host, "30", "1000 mm");
            var linked = new Document { Title = "Annex" };
            var linkedHit = Door(linked, "60", "950 mm");
            host.AddElement(new RevitLinkInstance { Name = "Annex.rvt", LinkDocument = linked });
            // With matchAll both rules must hold: of the three host doors only 60 / 1000 mm
            // passes, since the others fail on width or rating, and in the link the 60 / 950 mm
            // door passes.
            var rules = new List<FilterRuleRow>
            {
                new FilterRuleRow { Parameter = P("Fire Rating"), Operator = "Equals", Value = "60" },
                new FilterRuleRow { Parameter = P("Width"), Operator = "Is Greater Than", Value = "900" },
            };
            var cats = new List<CategoryWrapper> { Doors() };

            // The host search returns plain ElementIds, while the link search returns matches
            // whose LinkedElementId is the id inside the linked document.
            var inHost = SelectionEngine.SearchElementsMultiRule(host, new UIDocument(host), SearchScope.Document, cats, rules, matchAll: true);
            var inLinks = SelectionEngine.SearchLinksMultiRule(host, cats, rules, matchAll: true);

            Assert.Equal(new[] { hit.Id }, inHost);
            Assert.Equal(new[] { linkedHit.Id }, inLinks.Select(m => m.LinkedElementId));
            // With matchAll false one rule is enough, and each host door meets at least one
            // (60/1000 both, 60/800 the rating, 30/1000 the width), so all three come back.
            Assert.Equal(3, SelectionEngine.SearchElementsMultiRule(host, new UIDocument(host), SearchScope.Document, cats, rules, matchAll: false).Count);
        }

        [Fact]
        public void Search_operators_treat_missing_values_and_lists_as_the_user_expects()
        {
            var doc = new Document();
            var a = Door(doc, "60", "1000 mm");
            var b = Door(doc, null, "2,5 m");
            var c = Door(doc, "EI 30", "700");
            var all = new List<Element> { a, b, c };

            List<ElementId> Find(string param, string op, string val) => SelectionEngine.SearchElements(doc, all, P(param), op, val);

            // Door b has no Fire Rating parameter, so it is the only Has No Value match and also
            // counts as not equal to 60.
            Assert.Equal(new[] { b.Id }, Find("Fire Rating", "Has No Value", null));
            Assert.Equal(new[] { b.Id, c.Id }, Find("Fire Rating", "Does Not Equal", "60"));
            // In List splits the value on the semicolon, and "ei 30" matches c's "EI 30" despite
            // the different case and the space after the semicolon.
            Assert.Equal(new[] { a.Id, c.Id }, Find("Fire Rating", "In List", "60; ei 30"));
            // b's "2,5 m" and c's "700" both count as below 900, while a's "1000 mm" does not.
            Assert.Equal(new[] { b.Id, c.Id }, Find("Width", "Is Less Than", "900"));
        }

        [Fact]
        public void View_filters_are_listed_changed_removed_and_deleted_through_the_handler()
        {
            var doc = new Document();
            var view = doc.AddElement(new ViewPlan { Name = "L1" });
            doc.ActiveView = view;
            var onView = ParameterFilterElement.Create(doc, "Fire doors", new List<ElementId> { Doors().Id });
            var library = ParameterFilterElement.Create(doc, "Walls 200", new List<ElementId>());
            view.AddFilter(onView.Id);
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new StudioHandler();
            var vm = new PelveRio.FilterStudio.ViewModels.FilterManagerVM(doc, ui.ActiveUIDocument, handler);

            // Outside library mode only filters applied to the active view are listed, so the
            // unapplied Walls 200 is hidden; library mode lists every filter in the document.
            Assert.Equal(new[] { "Fire doors" }, vm.Filters.Select(f => f.Name));
            vm.IsLibraryMode = true;
            Assert.Equal(new[] { "Fire doors", "Walls 200" }, vm.Filters.Select(f => f.Name));

            // Flags are changed on the wrappers and sent together by ApplyChangesCommand; the view
            // only changes once the handler executes.
            vm.Filters[0].IsVisibleInView = false;
            vm.Filters[1].IsAppliedInView = true;
            vm.ApplyChangesCommand.Execute(null);
            handler.Execute(ui);
            Assert.False(view.GetFilterVisibility(onView.Id));
            Assert.True(view.IsFilterApplied(library.Id));

            // Removing from the view leaves the filter element in place, whereas deleting removes
            // Walls 200 from the document, as the last two asserts show.
            vm.RemoveFromViewCommand.Execute(new List<FilterWrapper> { vm.Filters[0] });
            handler.Execute(ui);
            vm.DeleteSelectedCommand.Execute(new List<FilterWrapper> { vm.Filters.Single(f => f.Name == "Walls 200") });
            handler.Execute(ui);
            Assert.False(view.IsFilterApplied(onView.Id));
            Assert.Null(doc.GetElement(library.Id));
        }
    }
}
