/*
 * Tests the formwork run history kept in a document. FormworkHistoryStorage appends entries and
 * loads them newest first. FormworkHistoryEventHandler, given an Operation and its inputs, changes
 * that history when executed, reports through LastSucceeded and LastAddedCount, and resets
 * Operation to None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Commands.Formwork;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Formwork Calculation Results: the history stored in the project and changed by the history handler.</summary>
    public class FormworkHistoryTests
    {
        /// <summary>
        /// Stamps the entry minutesAgo before a fixed UTC instant so the timestamp order is fixed;
        /// the whole area is booked to Walls.
        /// </summary>
        private static FormworkHistoryEntry Entry(string id, int minutesAgo, double sqft) => new FormworkHistoryEntry
        {
            Id = id,
            TimestampUtc = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddMinutes(-minutesAgo),
            ProjectName = "Tower",
            TotalAreaSqFt = sqft,
            CategoryTotalsSqFt = new Dictionary<string, double> { { "Walls", sqft } },
        };

        [Fact]
        public void StoredRuns_LoadNewestFirst_AndTheHandlerDeletesAndImports()
        {
            var doc = new Document();
            var app = new UIApplication(null) { ActiveUIDocument = new UIDocument(doc) };
            Assert.True(FormworkHistoryStorage.Append(doc, Entry("old", 60, 100)));
            Assert.True(FormworkHistoryStorage.Append(doc, Entry("new", 0, 250)));

            var loaded = FormworkHistoryStorage.LoadAll(doc);
            Assert.Equal(new[] { "new", "old" }, loaded.Select(e => e.Id));
            Assert.Equal(250, loaded[0].TotalAreaSqFt, 6);
            Assert.Equal(100, loaded[1].CategoryTotalsSqFt["Walls"], 6);

            var h = new FormworkHistoryEventHandler { Operation = FormworkHistoryEventHandler.Op.DeleteOne, TargetEntryId = "old" };
            h.Execute(app);
            Assert.True(h.LastSucceeded);

            h.Operation = FormworkHistoryEventHandler.Op.Import;
            // The import holds an id already stored ("new") and "x" twice; only one entry is
            // expected to be added, so neither a stored id nor a repeat within the batch is added
            // again.
            h.ImportEntries = new List<FormworkHistoryEntry> { Entry("new", 5, 1), Entry("x", 30, 7), Entry("x", 40, 8) };
            h.Execute(app);
            Assert.Equal(1, h.LastAddedCount);
            // The stored "new" at 0 minutes stays ahead of the imported "x", keeping newest-first
            // order.
            Assert.Equal(new[] { "new", "x" }, FormworkHistoryStorage.LoadAll(doc).Select(e => e.Id));
            Assert.Equal(FormworkHistoryEventHandler.Op.None, h.Operation);
        }

        [Fact]
        public void Append_DropsTheOldestPastTheLimit()
        {
            var doc = new Document();
            // e0, e1 and e2 are 10, 9 and 8 minutes old; with maxRecords 2 the third append drops
            // e0, the oldest.
            for (int i = 0; i < 3; i++) FormworkHistoryStorage.Append(doc, Entry("e" + i, 10 - i, i), maxRecords: 2);

            Assert.Equal(new[] { "e2", "e1" }, FormworkHistoryStorage.LoadAll(doc).Select(e => e.Id));
        }
    }
}
