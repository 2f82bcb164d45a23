/*
 * Covers the delivery exporter and its helpers: single-document export of sheets and 3D views to
 * PDF, DWG, IFC and NWC, file naming rules, NWC profile XML, batch scanning and multi-model
 * export, view sheet set editing, presets, and the window and batch view models. Model builds a
 * small document with a project number, one sheet and one 3D view. The exporters record their work
 * in doc.Calls, and tests search those entries for Export lines to see which formats and paths
 * were produced. TempDir gives each test its own folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Deliver.Batch;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Nwc;
using PelveRio.Deliver.Presets;
using PelveRio.Deliver.UI;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class DeliverTests
    {
        internal static string TempDir()
        {
            // A random name keeps repeated or parallel runs from writing into the same folder.
            string d = Path.Combine(Path.GetTempPath(), "pr-quality-" + Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        private static (Document doc, ViewSheet sheet, View3D view) Model()
        {
            var doc = new Document { Title = "Tower" };
            // P-042, A101, Ground Floor, Tower and Coordination are the values the naming
            // assertions expect to find in file names.
            doc.ProjectInformation.Number = "P-042";
            var sheet = doc.AddElement(new ViewSheet { SheetNumber = "A101", Name = "Ground Floor" });
            var view = doc.AddElement(new View3D { Name = "Coordination", ViewType = ViewType.ThreeD });
            return (doc, sheet, view);
        }

        [Fact]
        public void Exporter_writes_each_format_under_names_from_the_rules()
        {
            var (doc, sheet, view) = Model();
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            string output = TempDir();
            // The sheet rule joins P-042 and Ground Floor with " - ", giving "P-042 - Ground
            // Floor". The view rule sets no separator and gives "Tower_Coordination". ExportDwg is
            // left unset, yet DWG output is expected.
            var req = new DeliverRequest
            {
                SheetIds = new List<ElementId> { sheet.Id, view.Id },
                OutputFolder = output,
                PdfEngine = "Native",
                ExportIfc = true,
                ExportNwc = true,
                NwcProfileSnapshot = new NwcProfile { Name = "Coordination" },
                SheetNamingRule = new NamingRule { Parameters = new List<string> { "{ProjectNumber}", "Sheet Name" }, Separator = " - " },
                ViewNamingRule = new NamingRule { Parameters = new List<string> { "{ModelName}", "View Name" } },
            };

            DeliverRunResult res = new DeliverExporter().Run(ui, req);

            Assert.Empty(res.Errors);
            // Each Export call records its format and full target path; files go into a folder per
            // format.
            var exports = doc.Calls.Where(c => c.StartsWith("Export ")).ToList();
            Assert.Contains("Export PDF " + Path.Combine(output, "PDF", "P-042 - Ground Floor.pdf"), exports);
            Assert.Contains("Export DWG " + Path.Combine(output, "DWG", "P-042 - Ground Floor.dwg"), exports);
            Assert.Contains("Export DWG " + Path.Combine(output, "DWG", "Tower_Coordination.dwg"), exports);
            // Sheets never go to IFC or NWC; only the 3D view does.
            Assert.Equal(new[] { "Export IFC " + Path.Combine(output, "IFC", "Tower_Coordination.ifc") }, exports.Where(c => c.StartsWith("Export IFC")));
            Assert.Equal(new[] { "Export NWC " + Path.Combine(output, "NWC", "Tower_Coordination.nwc") }, exports.Where(c => c.StartsWith("Export NWC")));
            // Every file listed in the result must exist on disk.
            Assert.All(res.Files, f => Assert.True(File.Exists(f), f));
        }

        [Fact]
        public void Pdf24_engine_submits_each_print_and_moves_the_file_into_place()
        {
            var (doc, sheet, _) = Model();
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            string output = TempDir();
            // PDF24 prints into its own temp folder, and the finished file must end up under
            // output/PDF.
            var req = new DeliverRequest
            {
                SheetIds = new List<ElementId> { sheet.Id }, OutputFolder = output, ExportDwg = false,
                PdfEngine = "PDF24", Pdf24TempFolder = TempDir(),
            };

            DeliverRunResult res = new DeliverExporter().Run(ui, req);

            Assert.Empty(res.Errors);
            string pdf = Assert.Single(res.Files);
            Assert.Equal("PDF", Path.GetFileName(Path.GetDirectoryName(pdf)));
            // The printed file's text holds the sheet id, which ties it to this sheet's print job.
            Assert.Contains(sheet.Id.ToString(), File.ReadAllText(pdf));
        }

        [Fact]
        public void Dwg_image_binding_hands_the_dwgs_to_dwgpost_and_keeps_them_without_autocad()
        {
            var (doc, sheet, _) = Model();
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            string output = TempDir();
            // The exporter looks beside its own assembly, as in the add-in folder; the test runner
            // may have shadow-copied that assembly away from the build output.
            string addin = Path.GetDirectoryName(typeof(DeliverExporter).Assembly.Location);
            // CodeBase points at the build output even when Location is a shadow copy, so the
            // helper DLL can be copied next to the loaded assembly.
            string built = Path.GetDirectoryName(new System.Uri(typeof(DeliverExporter).Assembly.CodeBase).LocalPath);
            // Copied only when missing, so reruns do not fail on an existing file.
            if (!File.Exists(Path.Combine(addin, "PelveRio.DwgPost.dll")))
                File.Copy(Path.Combine(built, "PelveRio.DwgPost.dll"), Path.Combine(addin, "PelveRio.DwgPost.dll"));

            // With PDF off and OLE binding on, the DWG post step runs but finds no AutoCAD. That
            // is a warning, not an error, and the DWG stays at DWG/A101.dwg, named from the sheet
            // number.
            DeliverRunResult res = new DeliverExporter().Run(ui, new DeliverRequest
            {
                SheetIds = new List<ElementId> { sheet.Id }, OutputFolder = output, ExportPdf = false, DwgBindImagesAsOle = true,
            });

            Assert.Empty(res.Errors);
            Assert.Contains(res.Warnings, w => w.StartsWith("Optional 'Bind images as OLE' step did not complete") && w.Contains("No compatible AutoCAD found"));
            Assert.True(File.Exists(Path.Combine(output, "DWG", "A101.dwg")));
        }

        [Fact]
        public void Exporter_refuses_an_empty_selection_and_an_all_off_request()
        {
            var (doc, _, _) = Model();
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            var exporter = new DeliverExporter();

            var empty = exporter.Run(ui, new DeliverRequest { OutputFolder = TempDir() });
            // allOff also has no selection, yet its error is the format one, so the
            // all-formats-off check comes first.
            var allOff = exporter.Run(ui, new DeliverRequest { OutputFolder = TempDir(), ExportPdf = false, ExportDwg = false });

            Assert.Equal(new[] { "No valid items selected." }, empty.Errors);
            Assert.Equal(new[] { "Nothing to deliver — every format is off." }, allOff.Errors);
            // Neither refused request may reach any exporter.
            Assert.DoesNotContain(doc.Calls, c => c.StartsWith("Export "));
        }

        [Fact]
        public void Naming_joins_tokens_and_falls_back_when_empty()
        {
            var (doc, sheet, view) = Model();
            sheet.SheetNumber = "A/101";
            var engine = new NamingEngine();

            // The rule has only an unknown token and the prefix X_. The sheet number A/101 becomes
            // A_101 and the literal token follows, giving X_A_101_{Unknown}.
            string named = engine.BuildNameForSheet(doc, sheet, new NamingRule { Parameters = { "{Unknown}" }, Prefix = "X_" }, out var warnings);
            // Comments is empty on this sheet, so the name comes out empty. It falls back to
            // number and name, A_101_Ground Floor, with a warning.
            string blank = engine.BuildNameForSheet(doc, sheet, new NamingRule { Parameters = new List<string> { "Comments" } }, out var blankWarnings);

            // The default rule starts with the sheet number; unknown tokens stay literal; '/' can't be in a file name.
            Assert.Equal("X_A_101_{Unknown}", named);
            Assert.Contains("Unknown token: {Unknown}", warnings);
            Assert.Equal("A_101_Ground Floor", blank);
            Assert.Contains(blankWarnings, w => w.StartsWith("Generated filename was empty"));
            // A view with no naming parameters is named after the view itself.
            Assert.Equal("Coordination", engine.BuildNameForView(view, new NamingRule { Parameters = new List<string>() }));
        }

        [Fact]
        public void Separators_and_file_names_are_made_safe()
        {
            // An empty separator becomes "_", and " / " keeps its spaces with only the slash
            // replaced. The file name is trimmed, the slash replaced, the run of spaces collapsed
            // and the trailing dot dropped.
            Assert.Equal("_", NamingEngine.MakeSafeSeparator(""));
            Assert.Equal(" _ ", NamingEngine.MakeSafeSeparator(" / "));
            Assert.Equal("a_b c", NamingEngine.MakeSafeFileName("  a/b   c. "));
        }

        [Fact]
        public void Nwc_profile_survives_an_xml_round_trip()
        {
            var p = new NwcProfile { Name = "Clash", Coordinates = "Internal", ConvertLinkedFiles = true, ConvertUrls = false, ConvertElementParameters = "Elements", FacetingFactor = 2.5 };
            string xml = NwcProfileXml.Export(p);
            // Import keeps the exported XML as SourceXmlTemplate. Clearing it before the JSON
            // comparison checks every other property at once.
            NwcProfile back = NwcProfileXml.Import(xml, "Clash", out string error);

            Assert.Null(error);
            Assert.Equal(xml, back.SourceXmlTemplate);
            back.SourceXmlTemplate = null;
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(p), Newtonsoft.Json.JsonConvert.SerializeObject(back));
        }

        [Fact]
        public void Scanner_marks_a_missing_model_unreadable_and_leaves_it_out()
        {
            string existing = Path.Combine(TempDir(), "Tower.rvt");
            File.WriteAllText(existing, "model");

            BatchModelInfo ok = BatchModelScanner.Scan(existing);
            // A path that does not exist is Unreadable and excluded by default, so IncludedModels
            // holds only the real model.
            BatchModelInfo missing = BatchModelScanner.Scan(existing + ".gone.rvt");
            var req = new MultiModelExportRequest { Models = { ok, missing } };

            Assert.Equal(BatchModelReadiness.Ready, ok.Readiness);
            Assert.Equal(BatchModelReadiness.Unreadable, missing.Readiness);
            Assert.False(missing.Include);
            Assert.Equal(new[] { ok }, req.IncludedModels);
        }

        [Fact]
        public void Multi_model_engine_opens_exports_and_closes_each_included_model()
        {
            string dir = TempDir(), output = TempDir();
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var opened = new List<Document>();
            // Every opened document except No3D gets a 3D view named {3D}. No3D has none, and its
            // run is expected to end in the Warning phase.
            app.DocumentOpened += (s, e) =>
            {
                opened.Add(e.Document);
                if (!e.Document.Title.StartsWith("No3D")) e.Document.AddElement(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            };
            // Writes a placeholder file, scans it and sets whether it is included.
            BatchModelInfo Model_(string name, bool include = true)
            {
                string p = Path.Combine(dir, name);
                File.WriteAllText(p, name);
                var m = BatchModelScanner.Scan(p);
                m.Include = include;
                return m;
            }
            // Skip.rvt is excluded, so it is never opened and has no result. With IFC off and NWC
            // on, only a model with a 3D view yields a file.
            var req = new MultiModelExportRequest
            {
                Models = { Model_("Tower.rvt"), Model_("No3D.rvt"), Model_("Skip.rvt", false) },
                OutputFolder = output, ExportIfc = false, ExportNwc = true, NwcProfile = new NwcProfile { Name = "Coordination" },
                NamingRule = new NamingRule { Parameters = new List<string> { "{ModelName}" } },
            };
            var phases = new List<BatchPhase>();

            MultiModelRunResult r = MultiModelExportEngine.Run(new UIApplication(app), req, p => phases.Add(p.Phase), System.Threading.CancellationToken.None);

            Assert.Equal(new[] { "Tower", "No3D" }, r.Models.Select(m => m.ModelName));
            // Each model gets its own subfolder, and {ModelName} names the file.
            Assert.True(File.Exists(Path.Combine(output, "Tower", "Tower.nwc")));
            Assert.Equal(BatchPhase.Warning, r.Models[1].FinalPhase);
            // Only Tower produced a file.
            Assert.Equal(1, r.TotalFiles);
            // Every document the engine opened, including the one that ended in a warning, must
            // have been closed.
            Assert.All(opened, d => Assert.Contains("Close", d.Calls));
            // Progress reports start with the Opening phase.
            Assert.Equal(BatchPhase.Opening, phases.First());
        }

        [Fact]
        public void View_sheet_sets_are_renamed_and_deleted_and_names_never_clash()
        {
            var (doc, sheet, _) = Model();
            doc.AddElement(new ViewSheetSet { Name = "Issue A" });
            doc.AddElement(new ViewSheetSet { Name = "Issue C" });

            // The document starts with sets Issue A and Issue C. Creating A again clashes, and an
            // empty list is refused. Renaming A to C clashes, while renaming A to B and deleting B
            // succeed. D is created, and C is overwritten because overwrite is true.
            string clash = ViewSheetSetOps.Create(doc, "Issue A", new List<ElementId> { sheet.Id }, false);
            string empty = ViewSheetSetOps.Create(doc, "Issue D", new List<ElementId>(), false);
            string renameClash = ViewSheetSetOps.Rename(doc, "Issue A", "Issue C");
            string renamed = ViewSheetSetOps.Rename(doc, "Issue A", "Issue B");
            string deleted = ViewSheetSetOps.Delete(doc, "Issue B");
            string saved = ViewSheetSetOps.Create(doc, "Issue D", new List<ElementId> { sheet.Id }, false);
            string overwritten = ViewSheetSetOps.Create(doc, "Issue C", new List<ElementId> { sheet.Id }, true);

            Assert.Equal("A set named \"Issue A\" already exists. Pick a different name.", clash);
            Assert.Equal("Nothing selected — tick at least one sheet or view first.", empty);
            Assert.Equal("A set named \"Issue C\" already exists.", renameClash);
            Assert.Null(renamed);
            Assert.Null(deleted);
            Assert.Null(ViewSheetSetOps.FindByName(doc, "Issue B"));
            Assert.Null(ViewSheetSetOps.FindByName(doc, "Issue A"));
            // Success comes back as null, so the coalesce is null only if both calls succeeded.
            Assert.Null(saved ?? overwritten);
            Assert.Equal(new View[] { sheet }, ViewSheetSetOps.FindByName(doc, "Issue D").Views);
            Assert.Equal(new View[] { sheet }, ViewSheetSetOps.FindByName(doc, "Issue C").Views);
        }

        [Fact]
        public void Presets_save_and_load_by_display_name()
        {
            // A random suffix keeps the name from meeting an existing preset. The slash checks
            // that a display name with a character not allowed in file names still round-trips.
            string name = "Weekly / issue " + System.Guid.NewGuid();

            bool saved = DeliverPresetManager.Save(new DeliverPreset { Name = name, ExportIfc = true, DwgSetupName = "AIA" }, out string error);
            DeliverPreset back = DeliverPresetManager.Load(name);
            // Deleted before the asserts, so a failing assert does not leave the preset behind.
            DeliverPresetManager.Delete(name, out _);

            Assert.True(saved, error);
            Assert.True(back.ExportIfc);
            Assert.Equal("AIA", back.DwgSetupName);
            Assert.False(DeliverPresetManager.Exists(name));
            // A name made only of whitespace counts as empty.
            Assert.False(DeliverPresetManager.Save(new DeliverPreset { Name = " " }, out error));
            Assert.Equal("Preset name is empty.", error);
        }

        [Fact]
        public void Window_state_builds_the_request_and_is_kept_as_settings()
        {
            var (doc, sheet, _) = Model();
            string output = TempDir();
            var vm = new DeliverViewModel(doc);
            vm.Items.Single(i => i.Id == sheet.Id).IsSelected = true;
            vm.OutputFolder = output;
            // A slash separator is cleaned to "_", both in the built request and in the stored
            // settings.
            vm.SheetNamingRule.Separator = "/";

            DeliverRequest req = vm.BuildRequest();
            // A second view model on the same document reads back the saved output folder and
            // separator.
            var reopened = new DeliverViewModel(doc);

            Assert.Equal(new[] { sheet.Id }, req.SheetIds);
            Assert.Equal("_", req.SheetNamingRule.Separator);
            Assert.Equal(output, reopened.OutputFolder);
            Assert.Equal("_", reopened.SheetNamingRule.Separator);
        }

        [Fact]
        public void Batch_queue_counts_upgrades_and_blocked_models_and_validates()
        {
            var vm = new DeliverBatchViewModel();
            // Cleared first so validation and the counts below start from no models.
            vm.ClearModels();
            Assert.Equal("Add at least one Revit model to export.", vm.Validate());

            vm.Models.Add(new BatchModelInfo { Path = "a.rvt", Readiness = BatchModelReadiness.WillUpgrade });
            vm.Models.Add(new BatchModelInfo { Path = "b.rvt", Readiness = BatchModelReadiness.NewerBlocked, Include = false });
            // The two cloud models share a GUID that differs only in case, so only one is added,
            // making 3 models in all.
            vm.AddCloudModels(new[] { new BatchModelInfo { IsCloud = true, ModelGuid = "m1", Path = "c.rvt" }, new BatchModelInfo { IsCloud = true, ModelGuid = "M1" } });
            vm.OutputFolder = "";

            Assert.Equal(3, vm.Models.Count);
            // Two are selected, a.rvt and the cloud model, with b.rvt excluded. The WillUpgrade
            // and NewerBlocked models give the other two counts.
            Assert.Equal("2 of 3 selected · 1 will upgrade · 1 can't open", vm.ModelSummary);
            // With models present, the next failing check is the empty output folder.
            Assert.Equal("Choose an output folder.", vm.Validate());
        }
    }
}
