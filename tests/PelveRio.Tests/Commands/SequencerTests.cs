/*
 * Tests the sequencer. SequencerHandler takes the current selection and writes a number sequence
 * into the parameter named in its Request, then reports written and skipped counts through
 * Completed. SequencerService builds each value from prefix, number, padding and suffix, and marks
 * elements it cannot write as skipped, with a reason.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Sequencer.Core;
using PelveRio.Sequencer.Models;
using PelveRio.Sequencer.UI;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Sequencer: the handler numbers the selection into the named parameter.</summary>
    public class SequencerTests
    {
        [Fact]
        public void Selection_IsNumberedInOrder_SkippingElementsWithoutTheParameter()
        {
            var doc = new Document();
            var type = doc.AddElement(new ElementType());
            type.AddParameter("Tag", StorageType.String);
            var a = doc.AddElement(new Element());
            a.AddParameter("Tag", StorageType.String);
            var bare = doc.AddElement(new Element());
            // typed has no Tag of its own, but its type does, and the test expects the type's Tag
            // to be written.
            var typed = doc.AddElement(new Element { TypeId = type.Id });
            var count = doc.AddElement(new Element());
            // An integer Tag receives the bare number, without prefix, suffix or padding.
            count.AddParameter("Tag", StorageType.Integer, 0);

            var app = new UIApplication(null) { ActiveUIDocument = new UIDocument(doc) };
            app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { a.Id, bare.Id, typed.Id, count.Id });
            int written = -1, skipped = -1;
            var h = new SequencerHandler
            {
                Request = new SequencerRequest { ParamName = "Tag", StartNumber = 10, Increment = 5, Padding = 3, Prefix = "C-", Suffix = "/A" },
                Completed = (w, s, e) => { written = w; skipped = s; },
            };

            h.Execute(app);

            Assert.Equal("C-010/A", a.LookupParameter("Tag").AsString());
            Assert.Equal("C-015/A", type.LookupParameter("Tag").AsString());
            Assert.Equal(20, count.LookupParameter("Tag").AsInteger());
            Assert.Equal(3, written);
            Assert.Equal(1, skipped);
        }

        [Fact]
        public void ReadOnlyAndUnsupportedParameters_AreSkippedWithReasons()
        {
            var doc = new Document();
            var ro = doc.AddElement(new Element());
            ro.AddParameter("Tag", StorageType.String, readOnly: true);
            var dbl = doc.AddElement(new Element());
            dbl.AddParameter("Tag", StorageType.Double, 0.0);

            // No element has id 999999, which gives "Element not found".
            var values = SequencerService.GenerateValuesForElements(new List<ElementId> { ro.Id, dbl.Id, new ElementId(999999L) },
                new SequencerRequest { ParamName = "Tag" }, doc);

            Assert.All(values, v => Assert.True(v.IsSkipped));
            Assert.Equal(new[] { "Parameter is read-only", "Unsupported storage type: Double", "Element not found" },
                values.ConvertAll(v => v.SkipReason));
        }

        [Fact]
        public void Formatting_PadsTheMagnitudeAndNeverTruncates()
        {
            // Each value is start plus index times increment: -10 + 3 × 1 = -7 is written as the
            // sign, then 007; 1234 keeps all four digits despite padding 2; 1 + 2 × 2 = 5 with
            // negative padding is left unpadded.
            Assert.Equal("P-007S", SequencerService.GenerateValue("P", -10, 1, "S", 3, padding: 3));
            Assert.Equal("P-1234S", SequencerService.GenerateValue("P-", 1234, 1, "S", 0, padding: 2));
            Assert.Equal("5", SequencerService.GenerateValue("", 1, 2, "", 2, padding: -1));
        }
    }
}
