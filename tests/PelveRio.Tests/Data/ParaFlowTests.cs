/*
 * Tests ParaFlow's transfer of parameter values between the model and Excel, plus its sync and
 * live-edit pieces. Three elements (two walls, one door) each get a text "Comments" and a
 * read-only "Area" of 12.5. Tests export workbooks, edit cells through ClosedXML, and import the
 * edits back. Other tests cover value conversion, snapshot-based conflict detection through the
 * external event, link status from file times, saved profiles, and the live grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PelveRio.ParaFlow;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Excel;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.UI;
using Xunit;

namespace PelveRio.Tests.Data
{
    public class ParaFlowTests : IDisposable
    {
        /// <summary>
        /// GUID-named temp folder per test instance, removed in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pf-" + Guid.NewGuid().ToString("N"));
        private readonly Document _doc = new Document();
        /// <summary>
        /// Order matters: index 0 is "wall A", index 1 "wall B", index 2 "door A", and the tests
        /// address elements by these indexes.
        /// </summary>
        private readonly List<Element> _elements = new List<Element>();

        private static readonly ParamDescriptor Comments = new ParamDescriptor { Name = "Comments", IsInstance = true, IsTextStorage = true };
        /// <summary>
        /// Marked read-only here and on the element, so imports and setters must refuse it.
        /// </summary>
        private static readonly ParamDescriptor Area = new ParamDescriptor { Name = "Area", IsInstance = true, IsReadOnly = true };

        public ParaFlowTests()
        {
            Directory.CreateDirectory(_dir);
            Add(BuiltInCategory.OST_Walls, "wall A");
            Add(BuiltInCategory.OST_Walls, "wall B");
            Add(BuiltInCategory.OST_Doors, "door A");
        }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private Element Add(BuiltInCategory bic, string comment)
        {
            var el = _doc.AddElement(new Element { Category = Category.Of(bic) });
            el.AddParameter("Comments", StorageType.String, comment);
            el.AddParameter("Area", StorageType.Double, 12.5, readOnly: true);
            _elements.Add(el);
            return el;
        }

        private string Export()
        {
            string path = Path.Combine(_dir, "out.xlsx");
            ExcelTransferService.ExportToExcel(_doc, _elements, new List<ParamDescriptor> { Comments, Area }, path);
            return path;
        }

        /// <summary>
        /// Finds the column whose header starts with the given text, so headers with extra suffixes
        /// still match. Finds the row whose first cell holds the UniqueId, writes the value and
        /// saves. First throws if either is missing.
        /// </summary>
        private static void EditCell(string path, string sheet, string uid, string header, string value)
        {
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet(sheet);
                int col = ws.Row(1).CellsUsed().First(c => c.GetString().StartsWith(header)).Address.ColumnNumber;
                var row = ws.Column(1).CellsUsed().First(c => c.GetString() == uid).Address.RowNumber;
                ws.Cell(row, col).Value = value;
                wb.Save();
            }
        }

        [Fact]
        public void Export_writes_one_sheet_per_category_and_meta()
        {
            string path = Export();
            using (var wb = new XLWorkbook(path))
            {
                var names = wb.Worksheets.Select(w => w.Name).ToList();
                Assert.Contains("META", names);
                // Sheets are matched by prefix, so the test does not depend on anything appended
                // to the category name.
                var walls = wb.Worksheets.First(w => w.Name.StartsWith("Walls"));
                Assert.Equal("UniqueId", walls.Cell(1, 1).GetString());
                Assert.Equal(_elements[0].UniqueId, walls.Cell(2, 1).GetString());
                // Column 3 holds Comments; the checks here leave column 2 unconstrained.
                Assert.Equal("wall A", walls.Cell(2, 3).GetString());
                // The Walls sheet has a header plus two rows; the door goes to its own sheet.
                Assert.Equal(3, walls.LastRowUsed().RowNumber());
            }
        }

        [Fact]
        public void Import_pushes_edited_cells_in_a_transaction_and_skips_read_only()
        {
            string path = Export();
            string sheet;
            using (var wb = new XLWorkbook(path)) sheet = wb.Worksheets.First(w => w.Name.StartsWith("Walls")).Name;
            EditCell(path, sheet, _elements[1].UniqueId, "Comments", "changed");
            // Editing the read-only Area cell should have no effect on the model.
            EditCell(path, sheet, _elements[1].UniqueId, "Area", "99");

            ImportResult result = ExcelTransferService.ImportFromExcel(_doc, path, new List<ParamDescriptor> { Comments, Area });

            Assert.Equal("changed", _elements[1].LookupParameter("Comments").AsString());
            Assert.Equal("wall A", _elements[0].LookupParameter("Comments").AsString());
            Assert.Equal(12.5, _elements[1].LookupParameter("Area").AsDouble());
            // Only the Comments edit counts as changed; the refused Area edit and the untouched
            // rows do not.
            Assert.Equal(1, result.ChangedCells);
            // The import ends its transaction, leaving the document no longer open for changes.
            Assert.False(_doc.IsModifiable);
        }

        [Fact]
        public void Export_writes_a_mark_made_of_digits_as_it_is()
        {
            foreach (var el in _elements) el.AddParameter("Host Mark", StorageType.String, "123");
            string path = Path.Combine(_dir, "out.xlsx");
            ExcelTransferService.ExportToExcel(_doc, _elements, new List<ParamDescriptor> { new ParamDescriptor { Name = "Host Mark", IsInstance = true, IsTextStorage = true } }, path);
            using (var wb = new XLWorkbook(path))
                Assert.Equal("123", wb.Worksheets.First(w => w.Name.StartsWith("Walls")).Cell(2, 3).GetString());
        }

        [Fact]
        public void A_level_added_after_an_import_is_found_by_name_in_the_next_one()
        {
            var baseLevel = new ParamDescriptor { Name = "Base Level", IsInstance = true };
            var l1 = _doc.AddElement(new Level { Name = "L1" });
            foreach (var el in _elements) el.AddParameter("Base Level", StorageType.ElementId, l1.Id);
            string path = Path.Combine(_dir, "out.xlsx");
            ExcelTransferService.ExportToExcel(_doc, _elements, new List<ParamDescriptor> { baseLevel }, path);
            // The first import runs while only L1 exists.
            ExcelTransferService.ImportFromExcel(_doc, path, new List<ParamDescriptor> { baseLevel });
            var l2 = _doc.AddElement(new Level { Name = "L2" });
            string sheet;
            using (var wb = new XLWorkbook(path)) sheet = wb.Worksheets.First(w => w.Name.StartsWith("Walls")).Name;
            // The cell is edited to the level's name, not its ID.
            EditCell(path, sheet, _elements[1].UniqueId, "Base Level", "L2");

            ExcelTransferService.ImportFromExcel(_doc, path, new List<ParamDescriptor> { baseLevel });

            // L2 did not exist at the first import, yet the second import resolves "L2" by name to
            // its ID.
            Assert.Equal(l2.Id, _elements[1].LookupParameter("Base Level").AsElementId());
        }

        [Fact]
        public void Cell_text_converts_by_storage_type_and_bad_or_read_only_values_are_refused()
        {
            var el = _elements[0];
            var count = el.AddParameter("Count", StorageType.Integer, 1);
            var level = el.AddParameter("Level Ref", StorageType.ElementId, ElementId.InvalidElementId);
            string error;

            // Surrounding spaces are trimmed, so " 42 " sets 42.
            Assert.True(ParamValueUtil.TrySetValueFromString(_doc, count, " 42 ", out error));
            Assert.Equal(42, count.AsInteger());
            // "4.5x" is rejected with this exact message.
            Assert.False(ParamValueUtil.TrySetValueFromString(_doc, count, "4.5x", out error));
            Assert.Equal("Invalid integer.", error);
            // An element ID parameter accepts a plain number as text and reads back as the same
            // text.
            Assert.True(ParamValueUtil.TrySetValueFromString(_doc, level, "311", out error));
            Assert.Equal("311", ParamValueUtil.GetValueAsString(_doc, level));
            Assert.False(ParamValueUtil.TrySetValueFromString(_doc, el.LookupParameter("Area"), "1", out error));
            Assert.Equal("Parameter is read-only.", error);
            // The refused write leaves the stored 12.5, shown as "12.5".
            Assert.Equal("12.5", ParamValueUtil.GetValueAsString(_doc, el.LookupParameter("Area")));
        }

        [Fact]
        public void Export_with_a_preset_snapshots_it_and_the_next_import_finds_cells_changed_on_both_sides()
        {
            string path = Path.Combine(_dir, "out.xlsx");
            // Unique profile name, so the snapshot this test stores cannot collide with others; it
            // is deleted in finally.
            string profile = "pf-test-" + Guid.NewGuid().ToString("N");
            var uiapp = new Autodesk.Revit.UI.UIApplication(null) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(_doc) };
            var request = new ParamSyncRequest
            {
                Scope = ScopeMode.WholeModel,
                CategoryIds = new List<ElementId> { new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Doors) },
                Parameters = new List<ParamDescriptor> { Comments },
                FilePath = path,
            };
            var ev = Autodesk.Revit.UI.ExternalEvent.Create(new ParamSyncExternalEventHandler(request));
            // Sets the request type and profile, raises the event, then runs pending events at
            // once, so each call finishes before the next line.
            void Run(ParamSyncRequestType type) { request.Type = type; request.ProfileName = profile; ev.Raise(); Autodesk.Revit.UI.ExternalEvent.RunPending(uiapp); }
            // Conflicts are found by comparing, per UniqueId and parameter, the profile's saved
            // snapshot, the Excel cell and the model value.
            ConflictResult Detect() => ConflictDetector.Detect(new ParamSyncProfile { Name = profile }, new ExcelUidValueReader(path),
                _elements, (el, name) => el.LookupParameter(name)?.AsString());
            var uidA = _elements[0].UniqueId;
            try
            {
                // Exporting with a profile stores the snapshot, here "wall A" for the first wall.
                Run(ParamSyncRequestType.Export);
                string sheet;
                using (var wb = new XLWorkbook(path)) sheet = wb.Worksheets.First(w => w.Name.StartsWith("Walls")).Name;
                EditCell(path, sheet, uidA, "Comments", "excel side");   // both changed, differently: conflict
                EditCell(path, sheet, _elements[1].UniqueId, "Comments", "same");          // both changed to the same text: none
                _elements[0].LookupParameter("Comments").Set("model side");
                _elements[1].LookupParameter("Comments").Set("same");
                _elements[2].LookupParameter("Comments").Set("model only"); // one side moved: none

                // Of the three edits, only the first wall changed on both sides to different
                // values.
                var c = Assert.Single(Detect().Conflicts);
                Assert.Equal(uidA, c.UniqueId);
                Assert.Equal(("excel side", "model side", "wall A"), (c.ExcelValue, c.RevitValue, c.SnapshotValue));

                Run(ParamSyncRequestType.Import);   // the import takes the sheet's side and becomes the new baseline
                Assert.Equal("excel side", _elements[0].LookupParameter("Comments").AsString());
                Assert.Equal("excel side", SnapshotStore.Load(profile).Values[uidA]["Comments"]);
                // After the import the sheet, the model and the new snapshot agree, so no
                // conflicts remain.
                Assert.Empty(Detect().Conflicts);
            }
            finally { SnapshotStore.Delete(profile); }
        }

        [Fact]
        public void Link_status_follows_file_write_time_against_last_sync()
        {
            string path = Path.Combine(_dir, "linked.xlsx");
            File.WriteAllText(path, "x");
            var written = File.GetLastWriteTimeUtc(path);
            var profile = new ParamSyncProfile { Name = "p", LinkedFilePath = path };

            // Status is derived from the linked file's last write time in UTC compared with the
            // profile's last sync time.
            Assert.Equal(LinkStatus.Outdated, ParaFlowSyncEngine.RefreshStatus(profile));   // never synced
            profile.LastSyncUtc = written.AddSeconds(-1);
            // A sync 1 second before the write still counts as synced, and 10 seconds before does
            // not, so the tolerance lies between the two.
            Assert.Equal(LinkStatus.Synced, ParaFlowSyncEngine.RefreshStatus(profile));     // within tolerance
            profile.LastSyncUtc = written.AddSeconds(-10);
            Assert.Equal(LinkStatus.Outdated, ParaFlowSyncEngine.RefreshStatus(profile));
            File.Delete(path);
            // A linked path that no longer exists is reported as broken.
            Assert.Equal(LinkStatus.Broken, ParaFlowSyncEngine.RefreshStatus(profile));
            profile.LinkedFilePath = null;
            // With no linked path the status is unknown.
            Assert.Equal(LinkStatus.Unknown, ParaFlowSyncEngine.RefreshStatus(profile));
        }

        [Fact]
        public void Profile_saved_is_loaded_back_with_its_link()
        {
            string name = "pf-test-" + Guid.NewGuid().ToString("N");
            // Upsert saves the profile to the shared store under a unique name, and finally
            // removes it.
            ProfileManager.UpsertProfile(new ParamSyncProfile
            {
                Name = name,
                CategoryIds = new List<int> { (int)BuiltInCategory.OST_Walls },
                Parameters = new List<ParamKey> { new ParamKey { Name = "Comments", IsInstance = true } },
                LinkedFilePath = @"C:\x\book.xlsx",
                AutoSync = true
            });
            try
            {
                // Load reads the store back, so this checks the saved parameters, link and
                // auto-sync flag.
                var loaded = ProfileManager.Load().Profiles.Single(p => p.Name == name);
                Assert.Equal("Comments", loaded.Parameters.Single().Name);
                Assert.Equal(@"C:\x\book.xlsx", loaded.LinkedFilePath);
                Assert.True(loaded.AutoSync);
            }
            finally { ProfileManager.DeleteProfile(name); }
        }

        [Fact]
        public void Live_grid_loads_category_rows_and_applies_edited_cells()
        {
            var uiapp = new Autodesk.Revit.UI.UIApplication(null) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(_doc) };
            var walls = new CategoryItem { Name = "Walls", CategoryId = new ElementId(BuiltInCategory.OST_Walls), Bic = BuiltInCategory.OST_Walls };

            // Only the Walls category is requested, so the door is excluded and the single sheet
            // holds two rows.
            var sheets = LiveGridLoader.LoadFromCategoriesSelection(uiapp, ScopeMode.WholeModel, new[] { walls }, new[] { Comments });

            var sheet = Assert.Single(sheets);
            Assert.Equal(2, sheet.Rows.Count);
            var row = sheet.Rows.Single(r => r.UniqueId == _elements[1].UniqueId);
            // Exactly one column, for Comments; its key is the row indexer's key.
            string key = sheet.Columns.Single().ColumnKey;
            Assert.Equal("wall B", row[key]?.ToString());
            // Setting the cell through the row marks it as edited for the apply step.
            row[key] = "edited";

            var result = LiveGridApplyService.Apply(_doc, sheets);

            // Only the edited cell is written back; the other row is unchanged.
            Assert.Equal(1, result.Applied);
            Assert.Equal("edited", _elements[1].LookupParameter("Comments").AsString());
        }
    }
}
