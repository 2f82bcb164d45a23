/*
 * Exercises the spreadsheet bridge: reading Excel and CSV sources, rendering a linked source into
 * a Revit schedule or drafting view, exporting schedules to xlsx, link status and diffs, writing
 * edited cells back, and storing links in the document. Each test instance gets its own temp
 * folder, created in the constructor and removed in Dispose, and writes its source files there.
 * Rendering runs inside a started Transaction on an in-memory Document. The ViewId that
 * CreateAndRender puts on the link is what later lookups and exports use to find the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ClosedXML.Excel;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;
using PelveRio.SheetBridge.Sources;
using Xunit;

namespace PelveRio.Tests.Data
{
    public class SheetBridgeTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance. xUnit creates a fresh instance for each test, so tests never
        /// share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sb-" + Guid.NewGuid().ToString("N"));

        public SheetBridgeTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Cleanup failures are swallowed so a file that cannot be deleted does not turn a passing
        /// test into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Rows 1–3 hold a header and two rooms in columns A–B. The lone Note at D5 stretches the
        /// used range to 5 rows by 4 columns. The named range covers B1:B3. The print area covers
        /// A1:B2, which is the header plus Kitchen, the region the write-back test edits.
        /// </summary>
        private string Book()
        {
            string path = Path.Combine(_dir, "book.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Rooms");
                ws.Cell(1, 1).Value = "Room"; ws.Cell(1, 2).Value = "Area";
                ws.Cell(2, 1).Value = "Kitchen"; ws.Cell(2, 2).Value = 12.5;
                ws.Cell(3, 1).Value = "Hall"; ws.Cell(3, 2).Value = 7;
                ws.Cell(5, 4).Value = "Note";
                wb.DefinedNames.Add("Areas", ws.Range("B1:B3"));
                ws.PageSetup.PrintAreas.Add("A1:B2");
                wb.SaveAs(path);
            }
            return path;
        }

        /// <summary>
        /// Text of every cell in row r of a preview; row 0 is the header.
        /// </summary>
        private static List<string> Row(PreviewData d, int r) => d.Cells[r].Select(c => c.Text).ToList();

        // Excel previews measure cell text with WPF (PreviewDataAutoFit), which Mono lacks, so
        // only the workbook's region list is read here; the region offsets are covered by the
        // write-back test.
        [Fact]
        public void Excel_meta_lists_sheets_named_ranges_and_print_area()
        {
            var meta = new ExcelSourceReader().ReadMeta(Book());
            Assert.Equal(new[] { "Rooms" }, meta.Worksheets);
            var ws = meta.WorksheetDetails["Rooms"];
            Assert.Contains("Areas", ws.NamedRanges);
            Assert.True(ws.HasPrintArea);
            // The stray D5 cell is what makes the used size (5, 4) rather than (3, 2).
            Assert.Equal((5, 4), (ws.UsedRowCount, ws.UsedColumnCount));
        }

        [Fact]
        public void Csv_file_is_read_with_quoted_fields()
        {
            string path = Path.Combine(_dir, "rooms.csv");
            // Semicolons delimit the fields. Quoted fields hold the delimiter, doubled quotes and
            // a bare newline, and none of these may split a field or a row.
            File.WriteAllText(path, "Room;Note\r\n\"Hall; east\";\"said \"\"hi\"\"\"\r\nKitchen;\"two\nlines\"\r\n");

            var data = new CsvSourceReader().ReadPreview(path, null, RegionType.UsedRange, null);

            // 3 rows: the header plus two records. The newline inside quotes stays in the Kitchen
            // cell and does not start a row.
            Assert.Equal(3, data.RowCount);
            Assert.Equal(new[] { "Hall; east", "said \"hi\"" }, Row(data, 1));
            Assert.Equal("two\nlines", data.Cells[2][1].Text);
        }

        [Fact]
        public void Csv_linked_as_schedule_fills_the_schedule_header_grid()
        {
            string path = Path.Combine(_dir, "rooms.csv");
            File.WriteAllText(path, "Room,Area\nKitchen,12\nHall,7\n");
            var doc = new Document();
            // A Table-mode CSV link rendered as a schedule. The CSV rows land in the schedule's
            // header section, one grid cell per CSV cell.
            var link = new BridgeLink { SourcePath = path, Source = SourceType.CSV, ViewKind = ViewKind.Schedule, Mode = BridgeMode.Table, ViewName = "Rooms table" };

            bool ok;
            string error;
            using (var t = new Transaction(doc, "link"))
            {
                t.Start();
                // Runs inside the open transaction because it creates and fills a view. On success
                // the link carries the new view's id and its status.
                ok = ImportEngine.CreateAndRender(doc, link, out error);
                t.Commit();
            }

            Assert.True(ok, error);
            var schedule = Assert.IsType<ViewSchedule>(doc.GetElement(new ElementId(link.ViewId)));
            Assert.Equal("Rooms table", schedule.Name);
            var header = schedule.GetTableData().GetSectionData(SectionType.Header);
            // The header plus Kitchen and Hall gives 3 rows; row 2, column 0 is Hall.
            Assert.Equal((3, 2), (header.NumberOfRows, header.NumberOfColumns));
            Assert.Equal("Hall", header.GetCellText(2, 0));
            Assert.Equal(LinkStatus.Synced, link.Status);
        }

        [Fact]
        public void Csv_filter_reads_comma_decimals_in_a_comma_culture()
        {
            string path = Path.Combine(_dir, "rooms.csv");
            // Semicolon-delimited, with Kitchen's area written with a decimal comma.
            File.WriteAllText(path, "Room;Area\nKitchen;1,5\nHall;12\n");
            // Under de-DE, 1,5 must read as 1.5, so Area<2 keeps Kitchen and drops Hall at 12.
            var link = new BridgeLink { SourcePath = path, Source = SourceType.CSV, ViewKind = ViewKind.Schedule, Mode = BridgeMode.Table, ViewName = "Small rooms", FilterExpression = "Area<2" };
            var doc = new Document();
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The thread culture is restored in finally so later tests on this thread do not parse
            // numbers as German.
            try
            {
                using (var t = new Transaction(doc, "link"))
                {
                    t.Start();
                    Assert.True(ImportEngine.CreateAndRender(doc, link, out string error), error);
                    t.Commit();
                }
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }

            var header = ((ViewSchedule)doc.GetElement(new ElementId(link.ViewId))).GetTableData().GetSectionData(SectionType.Header);
            // The header row plus the one row that passed the filter.
            Assert.Equal(2, header.NumberOfRows);
            Assert.Equal("Kitchen", header.GetCellText(1, 0));
        }

        [Fact]
        public void Image_linked_into_a_drafting_view_is_placed_once()
        {
            string png = Path.Combine(_dir, "logo.png");
            // Only a few bytes are written; the test checks placement, not the picture.
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            var doc = new Document();
            // Adds a drafting view family type so the link can create its drafting view.
            doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.Drafting });
            var link = new BridgeLink { SourcePath = png, Source = SourceType.Image, ViewKind = ViewKind.Drafting, Mode = BridgeMode.Image };

            using (var t = new Transaction(doc, "link"))
            {
                t.Start();
                Assert.True(ImportEngine.CreateAndRender(doc, link, out string error), error);
                // A second render through UpdateRender must replace the image rather than add one,
                // so the view still holds a single ImageInstance.
                Assert.True(ImportEngine.UpdateRender(doc, link, out error), error);
                t.Commit();
            }

            var view = doc.GetElement(new ElementId(link.ViewId));
            Assert.Single(new FilteredElementCollector(doc, view.Id).OfClass(typeof(ImageInstance)));
        }

        [Fact]
        public void Schedule_is_exported_as_shown_to_the_links_xlsx()
        {
            var doc = new Document();
            var schedule = ViewSchedule.CreateSchedule(doc, Category.Of(BuiltInCategory.OST_Doors).Id);
            var body = schedule.GetTableData().GetSectionData(SectionType.Body);
            // Cells are set directly in the body section; the export should copy them as shown.
            body.SetCellText(0, 0, "Mark"); body.SetCellText(0, 1, "Width");
            body.SetCellText(1, 0, "D1"); body.SetCellText(1, 1, "900");
            string path = Path.Combine(_dir, "doors.xlsx");
            var link = new BridgeLink { ViewId = schedule.Id.Value, SourcePath = path, Mode = BridgeMode.Export };

            // Writes the schedule to the link's xlsx path and is expected to mark the link Synced.
            Assert.True(ScheduleExportService.Export(doc, link, out string error), error);

            Assert.Equal(LinkStatus.Synced, link.Status);
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheets.First();
                Assert.Equal(("Mark", "D1", "900"), (ws.Cell(1, 1).GetString(), ws.Cell(2, 1).GetString(), ws.Cell(2, 2).GetString()));
            }
            // A link with ViewId 1 and no Export mode is expected to return false.
            Assert.False(ScheduleExportService.Export(doc, new BridgeLink { ViewId = 1, SourcePath = path }, out _));
        }

        [Fact]
        public void Schedule_built_from_a_csv_exports_its_cells_to_xlsx()
        {
            string csv = Path.Combine(_dir, "rooms.csv"), xlsx = Path.Combine(_dir, "rooms.xlsx");
            File.WriteAllText(csv, "Room,Area\nKitchen,12\nHall,7\n");
            var doc = new Document();
            var link = new BridgeLink { SourcePath = csv, Source = SourceType.CSV, ViewKind = ViewKind.Schedule, Mode = BridgeMode.Table };
            using (var t = new Transaction(doc, "link")) { t.Start(); Assert.True(ImportEngine.CreateAndRender(doc, link, out string e), e); t.Commit(); }

            // The CSV-built schedule keeps its rows in the header section, yet the export still
            // yields them: row 1 is Room/Area and row 3 is Hall/7.
            Assert.True(ScheduleExportService.Export(doc, new BridgeLink { ViewId = link.ViewId, SourcePath = xlsx, Mode = BridgeMode.Export }, out string error), error);

            using (var wb = new XLWorkbook(xlsx))
            {
                var ws = wb.Worksheets.First();
                Assert.Equal(("Room", "Area", "Hall", "7"), (ws.Cell(1, 1).GetString(), ws.Cell(1, 2).GetString(), ws.Cell(3, 1).GetString(), ws.Cell(3, 2).GetString()));
            }
        }

        [Fact]
        public void Changed_source_flips_link_to_outdated_and_diff_shows_what_changed()
        {
            string path = Path.Combine(_dir, "rooms.csv");
            File.WriteAllText(path, "Room,Area\nKitchen,12\n");
            var reader = new CsvSourceReader();
            // Baseline grid taken before the file changes, for the diff below.
            var before = ContentSnapshotService.ToGrid(reader.ReadPreview(path, null, RegionType.UsedRange, null));
            // With a sync time set and the recorded write time equal to the file's, the status is
            // expected to be Synced.
            var link = new BridgeLink { SourcePath = path, LastSyncUtc = DateTime.UtcNow, SourceLastModifiedUtc = File.GetLastWriteTimeUtc(path) };
            Assert.Equal(LinkStatus.Synced, SyncEngine.RefreshStatus(link));

            File.WriteAllText(path, "Room,Area\nPantry,12\nHall,7\n");
            // The write time is pushed a minute past the recorded one, so the change is seen even
            // if both writes fall within the file system's timestamp resolution.
            File.SetLastWriteTimeUtc(path, link.SourceLastModifiedUtc.AddMinutes(1));
            Assert.Equal(LinkStatus.Outdated, SyncEngine.RefreshStatus(link));

            var diff = TableDiff.Compute(before, ContentSnapshotService.ToGrid(reader.ReadPreview(path, null, RegionType.UsedRange, null)));
            Assert.Equal(("Kitchen", "Pantry", DiffKind.Changed), (diff.Rows[1].Cells[0].OldText, diff.Rows[1].Cells[0].NewText, diff.Rows[1].Cells[0].Kind));
            // Kitchen to Pantry is the one changed cell; Hall is the one added row.
            Assert.Equal((1, 1), (diff.ChangedCells, diff.AddedRows));
        }

        [Fact]
        public void Link_status_rules_for_missing_file_view_and_never_synced()
        {
            string path = Book();
            var doc = new Document();
            // No LastSyncUtc means never synced, which reads as Outdated even though the file
            // exists.
            Assert.Equal(LinkStatus.Outdated, SyncEngine.RefreshStatus(new BridgeLink { SourcePath = path }));
            // A source path that does not exist makes the link Broken even after a sync.
            Assert.Equal(LinkStatus.Broken, SyncEngine.RefreshStatus(new BridgeLink { SourcePath = path + ".gone", LastSyncUtc = DateTime.UtcNow }));
            // Passing the document lets the check look for the view. Id 424242 is not in it, so
            // the link is Broken.
            Assert.Equal(LinkStatus.Broken, SyncEngine.RefreshStatus(new BridgeLink { SourcePath = path, ViewId = 424242, LastSyncUtc = DateTime.UtcNow }, doc));
        }

        [Fact]
        public void Edited_cells_are_written_back_to_xlsx_and_csv_with_a_backup()
        {
            string xlsx = Book();
            // The PrintArea A1:B2 matches the 2×2 baseline, and only B2 differs (12.5 to 14).
            // Exactly 1 cell is written, and a backup file is made.
            var link = new BridgeLink { SourcePath = xlsx, WorksheetName = "Rooms", Region = RegionType.PrintArea };
            var baseline = new ContentSnapshotService.ContentGrid { Cells = new List<List<string>> { new List<string> { "Room", "Area" }, new List<string> { "Kitchen", "12.5" } } };
            var edited = new List<List<string>> { new List<string> { "Room", "Area" }, new List<string> { "Kitchen", "14" } };

            var r1 = ExcelWriteBackService.WriteBack(link, baseline, edited);

            Assert.True(r1.Success, r1.Error);
            Assert.Equal(1, r1.CellsWritten);
            Assert.True(File.Exists(r1.BackupPath));
            using (var wb = new XLWorkbook(xlsx)) Assert.Equal(14.0, wb.Worksheet("Rooms").Cell(2, 2).GetDouble());

            string csv = Path.Combine(_dir, "t.csv");
            File.WriteAllText(csv, "a;b\n1;2\n");
            // CSV write-back with no baseline. The grid is rewritten with the semicolon delimiter
            // kept, x;y quoted because it holds the delimiter, and CRLF line ends. The backup
            // keeps the original text.
            var r2 = ExcelWriteBackService.WriteBack(new BridgeLink { SourcePath = csv }, null,
                new List<List<string>> { new List<string> { "a", "b" }, new List<string> { "1", "x;y" } });
            Assert.True(r2.Success, r2.Error);
            Assert.Equal("a;b\r\n1;\"x;y\"\r\n", File.ReadAllText(csv));
            Assert.Equal("a;b\n1;2\n", File.ReadAllText(r2.BackupPath));

            string xls = Path.Combine(_dir, "old.xls");
            File.WriteAllText(xls, "x");
            // An .xls source is not written back; the call reports failure.
            Assert.False(ExcelWriteBackService.WriteBack(new BridgeLink { SourcePath = xls }, null, edited).Success);
        }

        [Fact]
        public void Links_are_persisted_in_the_document_and_read_back()
        {
            var doc = new Document();
            var link = new BridgeLink { SourcePath = @"C:\data\rooms.xlsx", WorksheetName = "Rooms", Source = SourceType.Excel, ViewKind = ViewKind.Legend, Mode = BridgeMode.Table };
            using (var t = new Transaction(doc, "save"))
            {
                t.Start();
                // Upsert writes into the document's storage, so it runs inside a transaction.
                Assert.True(LinkStorage.Upsert(doc, link));
                t.Commit();
            }

            // Exactly one link comes back, matching on Id, path and view kind.
            var back = Assert.Single(LinkStorage.LoadAll(doc));
            Assert.Equal((link.Id, link.SourcePath, ViewKind.Legend), (back.Id, back.SourcePath, back.ViewKind));
        }

        [Fact]
        public void A_stored_link_that_cannot_be_read_survives_saving_another()
        {
            var doc = new Document();
            using (var t = new Transaction(doc, "save"))
            {
                t.Start();
                Assert.True(LinkStorage.Upsert(doc, new BridgeLink { SourcePath = @"C:\data\a.xlsx" }));
                var storage = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>().Single();
                var schema = Schema.ListSchemas().Single(s => s.SchemaName == "VELMETIX_SheetBridge_Links_v1");
                var field = schema.GetField("LinksJson");
                var entity = storage.GetEntity(schema);
                // Appends a hand-written entry whose ViewId is not a number to the stored JSON
                // array, so that entry cannot be read as a link.
                entity.Set(field, entity.Get<string>(field).TrimEnd(']') + ",{\"Id\":\"kept-link\",\"ViewId\":\"not-a-number\"}]");
                storage.SetEntity(entity);

                // Saving another link rewrites the array, and the unreadable entry's raw text must
                // still be there afterwards.
                Assert.True(LinkStorage.Upsert(doc, new BridgeLink { SourcePath = @"C:\data\b.xlsx" }));
                Assert.Contains("kept-link", storage.GetEntity(schema).Get<string>(field));
                t.Commit();
            }
        }
    }
}
