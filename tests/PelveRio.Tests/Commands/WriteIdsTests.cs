/*
 * Runs the ID-writing handler directly through Execute, against a UI application whose active
 * document holds walls with a "Comments" parameter. The tests cover appending an ID to existing
 * text, repeat runs, read-only failures, integer storage with and without overwrite, and the
 * selected-elements scope when the selection is empty and then filled.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Commands.Parameters;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>ID Assigner: the handler the window raises, run on a stand-in document.</summary>
    public class WriteIdsTests
    {
        /// <summary>
        /// Wires the application's active UI document to the new document; the handler reaches the
        /// model and the selection through that link.
        /// </summary>
        private static (UIApplication app, Document doc) Model()
        {
            var doc = new Document();
            return (new UIApplication(null) { ActiveUIDocument = new UIDocument(doc) }, doc);
        }

        /// <summary>
        /// Text parameters are also tied to the built-in instance comments parameter, while other
        /// storage types are added by name only; readOnly marks the value as not writable.
        /// </summary>
        private static Element Wall(Document doc, StorageType type, object value, bool readOnly = false)
        {
            var e = doc.AddElement(new Element { Category = Category.Of(BuiltInCategory.OST_Walls) });
            if (type == StorageType.String)
                e.AddParameter("Comments", type, value, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, readOnly);
            else
                e.AddParameter("Comments", type, value, readOnly: readOnly);
            return e;
        }

        [Fact]
        public void EntireModel_AppendsIdsOnceAndCountsFailures()
        {
            var (app, doc) = Model();
            var empty = Wall(doc, StorageType.String, null);
            var noted = Wall(doc, StorageType.String, "A");
            var locked = Wall(doc, StorageType.String, "B", readOnly: true);
            bool completed = false;
            var h = new WriteIdsHandler { TargetParamName = "Comments", Scope = WriteIdsScope.EntireModel, Completed = () => completed = true };

            // Executing twice proves the ID is not appended a second time: "A" ends as "A_<id>",
            // not "A_<id>_<id>".
            h.Execute(app);
            h.Execute(app);

            // The Completed callback fires and no error is recorded even though one wall could not
            // be written.
            Assert.True(completed);
            Assert.Null(h.ErrorMessage);
            Assert.Equal(empty.Id.ToString(), empty.LookupParameter("Comments").AsString());
            Assert.Equal("A_" + noted.Id, noted.LookupParameter("Comments").AsString());
            // The read-only wall keeps "B" and is reported as the single failure.
            Assert.Equal("B", locked.LookupParameter("Comments").AsString());
            // For three walls the counts are two written (the empty one and "A") and one failed
            // (the locked one).
            Assert.Equal(2, h.UpdatedCount);
            Assert.Equal(1, h.FailedCount);
            Assert.Equal("Entire Model", h.ScopeLabel);
        }

        [Fact]
        public void Overwrite_ReplacesTextAndIntegerKeepsNonZeroUnlessOverwriting()
        {
            var (app, doc) = Model();
            var text = Wall(doc, StorageType.String, "old");
            var number = Wall(doc, StorageType.Integer, 7);

            var h = new WriteIdsHandler { TargetParamName = "Comments", Scope = WriteIdsScope.EntireModel };
            // Without overwrite mode, the integer parameter already holding 7 is left alone and
            // counted as a failure.
            h.Execute(app);
            Assert.Equal(7, number.LookupParameter("Comments").AsInteger());
            Assert.Equal(1, h.FailedCount);

            h.OverwriteMode = true;
            // With overwrite on, the text "old" is replaced by the bare ID, and the integer takes
            // the element ID's numeric value.
            h.Execute(app);
            Assert.Equal(text.Id.ToString(), text.LookupParameter("Comments").AsString());
            Assert.Equal((int)number.Id.Value, number.LookupParameter("Comments").AsInteger());
        }

        [Fact]
        public void SelectedScope_WithNothingSelected_ReportsAndWritesNothing()
        {
            var (app, doc) = Model();
            var wall = Wall(doc, StorageType.String, null);
            var h = new WriteIdsHandler { TargetParamName = "Comments", Scope = WriteIdsScope.Selected };

            // With the Selected scope and an empty selection, the handler sets an error message
            // and writes nothing.
            h.Execute(app);
            Assert.NotNull(h.ErrorMessage);
            Assert.Null(wall.LookupParameter("Comments").AsString());

            app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id });
            // Selecting the wall and executing the same handler again clears the earlier error and
            // writes the ID.
            h.Execute(app);
            Assert.Null(h.ErrorMessage);
            Assert.Equal(wall.Id.ToString(), wall.LookupParameter("Comments").AsString());
        }
    }
}
