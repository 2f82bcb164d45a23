/*
 * Tests the data-build services against a document and files in a per-test temp folder. Parameter
 * rebinding and deletion go through the external event handler. Category assignment is called
 * directly inside a transaction, and shared parameter files, Excel parameter lists and the audit
 * scan each get their own round trip. Project parameters are made by binding an external
 * definition to categories, the way the model stores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Xunit;

namespace PelveRio.Tests.Data
{
    public class DataBuildTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own GUID-named temp folder, so parallel or repeated runs do
        /// not share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N"));
        private readonly Document _doc;

        public DataBuildTests()
        {
            Directory.CreateDirectory(_dir);
            _doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
        }

        /// <summary>
        /// Cleanup errors are swallowed so a locked file cannot fail a test that already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private static ElementId Cat(BuiltInCategory bic) => Category.Of(bic).Id;

        /// <summary>A project parameter as the model holds it: a definition bound to categories.</summary>
        private void Bind(string name, params BuiltInCategory[] cats)
        {
            var set = new CategorySet();
            foreach (var c in cats) set.Insert(Category.Of(c));
            // Each bound definition gets a fresh GUID and an instance binding over the given
            // categories.
            _doc.ParameterBindings.Insert(new ExternalDefinition(name, Guid.NewGuid()), _doc.Application.Create.NewInstanceBinding(set));
        }

        /// <summary>
        /// Installs a no-op progress callback and a finish callback on the request, then runs the
        /// handler once. The default outcome (false, "not finished") makes a handler that never
        /// reports finishing fail the test with that message.
        /// </summary>
        private (bool ok, string msg) Run(DataBuildRequest request)
        {
            (bool, string) outcome = (false, "not finished");
            request.ReportProgress = (_, _) => { };
            request.OperationFinished = (ok, msg) => outcome = (ok, msg);
            var uiapp = new Autodesk.Revit.UI.UIApplication(_doc.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(_doc) };
            new DataBuildExternalEventHandler(request).Execute(uiapp);
            return outcome;
        }

        [Fact]
        public void Project_parameter_is_rebound_to_categories_and_deleted_through_the_handler()
        {
            var wall = _doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls) });
            var door = _doc.AddElement(new FamilyInstance { Category = Category.Of(BuiltInCategory.OST_Doors) });
            Bind("Fire Rating", BuiltInCategory.OST_Walls);
            // The wall gets a value before the rebind, so the test can show the value survives the
            // category change.
            wall.LookupParameter("Fire Rating").Set(2.0);
            var entry = ProjectParamService.GetAllProjectParameters(_doc).Single(p => p.Name == "Fire Rating");
            Assert.True(entry.IsInstance);
            Assert.Contains("Walls", entry.CategoriesDisplay);

            // The target list repeats Walls next to Doors; the entry ends with both categories.
            var assigned = Run(new DataBuildRequest
            {
                Type = DataBuildRequestType.AssignCategoriesToParameters,
                ParametersToAssign = new List<ParameterEntry> { entry },
                TargetCategoryIds = new List<ElementId> { Cat(BuiltInCategory.OST_Walls), Cat(BuiltInCategory.OST_Doors) }
            });
            Assert.True(assigned.ok, assigned.msg);
            entry = ProjectParamService.GetAllProjectParameters(_doc).Single(p => p.Name == "Fire Rating");
            Assert.Contains("Doors", entry.CategoriesDisplay);
            Assert.Contains("Walls", entry.CategoriesDisplay);
            Assert.Equal(2.0, wall.LookupParameter("Fire Rating").AsDouble());   // the wall stays bound and keeps its value
            // A door, which had no such parameter before, now finds it by name.
            Assert.NotNull(door.LookupParameter("Fire Rating"));

            var deleted = Run(new DataBuildRequest { Type = DataBuildRequestType.DeleteProjectParameter, ParametersToDelete = new List<ParameterEntry> { entry } });
            Assert.True(deleted.ok, deleted.msg);
            Assert.DoesNotContain(ProjectParamService.GetAllProjectParameters(_doc), p => p.Name == "Fire Rating");
        }

        [Fact]
        public void Deleting_a_project_parameter_keeps_a_global_parameter_of_the_same_name()
        {
            Bind("Zone", BuiltInCategory.OST_Walls);
            // A global parameter element with the same name, so deleting the project parameter by
            // name must not reach it.
            var global = _doc.AddElement(new GlobalParameter { Name = "Zone", Definition = new InternalDefinition("Zone") });
            var entry = ProjectParamService.GetAllProjectParameters(_doc).Single(p => p.Name == "Zone");

            var deleted = Run(new DataBuildRequest { Type = DataBuildRequestType.DeleteProjectParameter, ParametersToDelete = new List<ParameterEntry> { entry } });

            Assert.True(deleted.ok, deleted.msg);
            // The global parameter element is still in the document after the delete reports
            // success.
            Assert.NotNull(_doc.GetElement(global.Id));
        }

        [Fact]
        public void Rebinding_to_no_category_or_across_disciplines_is_refused()
        {
            Bind("Zone", BuiltInCategory.OST_Walls);
            var entry = ProjectParamService.GetAllProjectParameters(_doc).Single();
            using (var t = new Transaction(_doc, "assign"))
            {
                t.Start();
                // Asking to rebind the Walls parameter to wall tags alone assigns nothing (return
                // 0) and yields exactly one error mentioning "discipline"; the call needs the open
                // transaction.
                Assert.Equal(0, ProjectParamService.AssignCategories(_doc, new[] { entry }, new[] { Cat(BuiltInCategory.OST_WallTags) }, out var errors));
                Assert.Contains("discipline", Assert.Single(errors));
                t.Commit();
            }
            // The refused rebind leaves the original Walls binding in place.
            Assert.Equal("Walls", ProjectParamService.GetAllProjectParameters(_doc).Single().CategoriesDisplay);
        }

        [Fact]
        public void Shared_parameter_file_round_trips_groups_and_guids()
        {
            var data = SharedParamFileService.CreateNew();
            var guid = Guid.NewGuid();
            data.Groups.Add("Identity");
            // The description contains a tab, which would clash with the file's tab-separated
            // fields.
            data.Parameters.Add(new SharedParamEntry { Guid = guid, Name = "Asset Tag", DataType = "TEXT", Group = "Identity", Description = "tag\twith tab" });
            string path = Path.Combine(_dir, "sp.txt");

            SharedParamFileService.Save(data, path);
            var loaded = SharedParamFileService.Load(path);

            var p = Assert.Single(loaded.Parameters);
            Assert.Equal(guid, p.Guid);
            Assert.Equal("Identity", p.Group);
            Assert.Equal("TEXT", p.DataType);
            // The tab is gone from the loaded description, so the saved line kept its field count.
            Assert.DoesNotContain("\t", p.Description);
            // Loading lists a "Default Group" even though only "Identity" was added.
            Assert.Contains("Default Group", loaded.Groups);
            // The file starts with the UTF-16 little-endian byte order mark that Encoding.Unicode
            // defines.
            Assert.Equal(Encoding.Unicode.GetPreamble(), File.ReadAllBytes(path).Take(2).ToArray());
        }

        [Fact]
        public void Shared_parameter_lines_with_bad_guid_or_too_few_fields_are_skipped()
        {
            string path = Path.Combine(_dir, "bad.txt");
            // Three PARAM lines follow one declared group: one with a malformed GUID, one with
            // only a name, and one well-formed line that points at undeclared group 7 with
            // visibility 0.
            File.WriteAllText(path, string.Join("\r\n",
                "*GROUP\tID\tNAME", "GROUP\t1\tG",
                "PARAM\tnot-a-guid\tBad\tTEXT\t\t1\t1",
                "PARAM\t" + Guid.NewGuid() + "\tShort",
                "PARAM\t" + Guid.NewGuid() + "\tGood\tINTEGER\t\t7\t0"));

            var p = Assert.Single(SharedParamFileService.Load(path).Parameters);
            Assert.Equal("Good", p.Name);
            Assert.Equal("Default Group", p.Group);   // group id 7 is not declared
            // The last field, 0, loads as not visible.
            Assert.False(p.Visible);
        }

        [Fact]
        public void Parameter_list_exports_to_xlsx_and_imports_back()
        {
            string path = Path.Combine(_dir, "params.xlsx");
            var guid = Guid.NewGuid();
            // The exported row sets the type-level and non-modifiable flags to false, so the
            // import has to read them back rather than fall back to defaults.
            DataBuildExcelService.ExportParameters(new List<ParameterEntry>
            {
                new ParameterEntry { Guid = guid, Name = "Zone", ParameterType = "Text", GroupUnder = "Data", IsInstance = false, UserModifiable = false },
            }, path);

            var result = DataBuildExcelService.ImportParameters(path);

            Assert.False(result.HasErrors);
            var p = Assert.Single(result.Parameters);
            Assert.Equal((guid, "Zone", "Data"), (p.Guid.Value, p.Name, p.GroupUnder));
            Assert.False(p.IsInstance);
            Assert.False(p.UserModifiable);
        }

        [Fact]
        public void Excel_import_reports_a_missing_sheet()
        {
            string path = Path.Combine(_dir, "other.xlsx");
            // A workbook with only an "Other" sheet is valid, so the sole error is the missing
            // "Parameter List" sheet.
            using (var wb = new XLWorkbook()) { wb.AddWorksheet("Other"); wb.SaveAs(path); }
            Assert.Contains("Sheet 'Parameter List' not found.", DataBuildExcelService.ImportParameters(path).Errors);
            // A path that does not exist also comes back as errors instead of throwing.
            Assert.True(DataBuildExcelService.ImportParameters(Path.Combine(_dir, "none.xlsx")).HasErrors);
        }

        [Fact]
        public void Audit_counts_fill_rate_and_typo_clusters_and_exports()
        {
            Bind("Zone", BuiltInCategory.OST_Walls);
            // Four walls: two with "North", one with "north" and one empty, giving 4 total, 3
            // filled and a case-only typo cluster.
            foreach (var v in new[] { "North", "North", "north", null })
            {
                var wall = _doc.AddElement(new Element { Category = Category.Of(BuiltInCategory.OST_Walls) });
                wall.AddParameter("Zone", StorageType.String, v);
            }

            var stat = ParameterAuditService.ScanProject(_doc).Single(s => s.Name == "Zone");

            Assert.Equal(4, stat.TotalElements);
            Assert.Equal(3, stat.FilledElements);
            Assert.True(stat.HasTypoClusters);

            string path = Path.Combine(_dir, "audit.xlsx");
            // The project name and the count 1 are passed alongside the stats; the check only
            // needs the parameter name to appear in some used cell.
            AuditExcelExporter.Export(new[] { stat }, path, "Project1", 1);
            using (var wb = new XLWorkbook(path))
                Assert.Contains(wb.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetString() == "Zone");
        }
    }
}
