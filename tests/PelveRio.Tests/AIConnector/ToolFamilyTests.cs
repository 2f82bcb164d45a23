/*
 * Drives each AI connector tool end to end against an in-memory Revit project. A registry is built
 * once for the class. Every test opens a fresh project with two levels and an active plan, calls a
 * tool by name through Run, then checks the returned JSON or the document the tool changed. Run is
 * the only path into the tools: it starts ToolRegistry.InvokeAsync and drains the external-event
 * queue on the calling thread, so work handed to the Revit side runs before the task can complete.
 * Results go through JSON so tests can read fields by name whatever type the tool returned.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Protocol;
using Xunit;

namespace PelveRio.Tests.AIConnector
{
    /// <summary>
    /// Tools run as the router runs them behind the licence gate: ToolRegistry.InvokeAsync, with the
    /// work crossing to the "Revit thread" through RevitApiBridge's external event, which the test
    /// pumps the way Revit does when idle.
    /// </summary>
    [Collection("Pilot")]
    public class ToolFamilyTests
    {
        /// <summary>
        /// Built once and shared by every test, so bridge setup and tool discovery happen a single
        /// time. The Pilot collection stops these tests from running in parallel with other tests
        /// in that collection.
        /// </summary>
        private static readonly ToolRegistry Registry = MakeRegistry();

        private static ToolRegistry MakeRegistry()
        {
            // Runs before tool discovery, so the bridge is ready by the first InvokeAsync.
            RevitApiBridge.Initialize();
            var r = new ToolRegistry(new PilotConfiguration());
            r.DiscoverTools();
            return r;
        }

        internal static (UIApplication ui, Document doc) OpenProject()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var doc = app.Add(new Document { Title = "Tower" });
            // Levels sit at elevations 0 and 12. Tests rely on the names Level 1 and Level 2 and
            // on there being exactly two levels; execute_revit_code expects Tower:2.
            var level = Level.Create(doc, 0);
            level.Name = "Level 1";
            Level.Create(doc, 12).Name = "Level 2";
            // The active view is a plan on Level 1, created with an invalid view family type id.
            // The text note test expects notes to land in this view, and the export test expects
            // Level 1 among the available view names.
            doc.ActiveView = ViewPlan.Create(doc, ElementId.InvalidElementId, level.Id);
            return (new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }, doc);
        }

        /// <summary>Calls the tool and runs the Revit-side queue until it answers; the result as JSON.</summary>
        internal static JToken Run(UIApplication ui, string tool, object args = null)
        {
            // A missing args object becomes an empty JObject, so a tool is never handed null. The
            // loop that follows waits 5 ms at a time and, between waits, runs pending external
            // events the way idle Revit would, because the tool's work only executes once its
            // event is raised.
            Task<object> call = Registry.InvokeAsync(tool, args == null ? new JObject() : JObject.FromObject(args));
            while (!call.Wait(5)) ExternalEvent.RunPending(ui);
            // Serialising and then parsing turns whatever the tool returned, anonymous objects
            // included, into a JToken that asserts can index by property name.
            return JToken.Parse(JsonConvert.SerializeObject(call.Result));
        }

        [Fact]
        public void Project_GetLevelsListsTheDocumentsLevels()
        {
            var (ui, _) = OpenProject();
            var json = Run(ui, "get_levels").ToString();
            Assert.Contains("Level 1", json);
            Assert.Contains("Level 2", json);
        }

        [Fact]
        public void Elements_SetParameterWritesTheValue()
        {
            var (ui, doc) = OpenProject();
            var wall = doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls) });
            wall.AddParameter("Comments", StorageType.String);
            // The element id is passed as its long Value, the form the tool receives from JSON.
            Run(ui, "set_element_parameter", new { elementId = wall.Id.Value, parameterName = "Comments", value = "checked" });
            Assert.Equal("checked", wall.LookupParameter("Comments").AsString());
        }

        [Fact]
        public void Elements_FindByParameterComparesLengthsInDisplayUnits()
        {
            var (ui, doc) = OpenProject();
            var wall = doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls) });
            // The stored height is 10.0 in internal length units (feet), and the parameter is
            // typed as a length so the tool can convert it to display units.
            wall.AddParameter("Height", StorageType.Double, 10.0).Definition.DataType = SpecTypeId.Length;
            // Worked case: 10 ft read in millimetres is 3048, which is greater than 3000, so the
            // wall matches. Comparing the raw 10.0 against 3000 would not match.
            var r = Run(ui, "find_elements_by_parameter", new { category = "Walls", parameterName = "Height", value = "3000", op = "greater" });
            Assert.Contains(wall.Id.Value.ToString(), r.ToString());
        }

        [Fact]
        public void Elements_SelectionSetFromEmptySubsetIgnoresTheUiSelection()
        {
            var (ui, doc) = OpenProject();
            var wall = doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls) });
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { wall.Id });
            // The UI selection holds the wall while the saved subset is empty. The tool is
            // expected to fail rather than fall back to the selection, and no
            // SelectionFilterElement may be created.
            var r = Run(ui, "selection_set", new { action = "save", name = "Empty", subsetId = SubsetStore.Store(new long[0], "none") });
            Assert.False((bool)r["success"]);
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement)).ToElements());
        }

        [Fact]
        public void ViewsSheets_CreateDraftingViewAddsTheView()
        {
            var (ui, doc) = OpenProject();
            // Adds a drafting view family type for the new view to be created from.
            doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.Drafting, Name = "Drafting View" });
            Run(ui, "create_drafting_view", new { viewName = "Stair detail", scale = 20 });
            var view = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>().Single();
            Assert.Equal("Stair detail", view.Name);
        }

        [Fact]
        public void Text_AddTextNotePutsTheNoteInTheActiveView()
        {
            var (ui, doc) = OpenProject();
            // Adds a text note type for the tool to place the note with.
            doc.AddElement(new TextNoteType { Name = "2.5mm" });
            Run(ui, "add_text_note", new { text = "Fire door", x = 1.0, y = 2.0 });
            var note = new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>().Single();
            Assert.Equal("Fire door", note.Text);
            Assert.Equal(doc.ActiveView.Id, note.OwnerViewId);
        }

        [Fact]
        public void Documents_ListOpenDocumentsNamesThem()
        {
            var (ui, _) = OpenProject();
            Assert.Contains("Tower", Run(ui, "list_open_documents").ToString());
        }

        [Fact]
        public void Export_UnknownViewIsNotFoundWithTheChoices()
        {
            var (ui, _) = OpenProject();
            // Asking for a view that does not exist should fail and list the names that do,
            // including the Level 1 plan.
            var r = Run(ui, "export_document", new { viewNames = new[] { "Nowhere" } });
            Assert.False((bool)r["success"]);
            Assert.Contains("Level 1", r["available"].ToString());
        }

        [Fact]
        public void Mep_SystemWithoutElementsIsRefused()
        {
            var (ui, _) = OpenProject();
            // An empty id list must be refused with this exact message.
            var r = Run(ui, "create_mep_system", new { elementIds = new long[0] });
            Assert.Equal("No element ids provided.", (string)r["error"]);
        }

        [Fact]
        public void Code_ExecuteRevitCodeRunsAgainstTheDocument()
        {
            var (ui, _) = OpenProject();
            // The snippet sees the document as doc. With title Tower and two levels, the expected
            // output is Tower:2.
            var r = Run(ui, "execute_revit_code", new { code = "return doc.Title + \":\" + new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount();" });
            Assert.Contains("Tower:2", r.ToString());
            // A snippet that deletes a file through System.IO is expected to come back flagged
            // rejectedBySecurity rather than run.
            var refused = Run(ui, "execute_revit_code", new { code = "System.IO.File.Delete(\"x\"); return 1;" });
            Assert.True((bool)refused["rejectedBySecurity"]);
        }

        [Fact]
        public void Dynamo_WithoutDynamoLoadedSaysSo()
        {
            var (ui, _) = OpenProject();
            // The test host has no Dynamo loaded, so the answer should say it is not loaded.
            var r = Run(ui, "dynamo_graph");
            Assert.Contains("not loaded", r.ToString());
        }

        [Fact]
        public void Knowledge_TemplatesAreFetchedBySlug()
        {
            var (ui, _) = OpenProject();
            // Templates are looked up by slug. A known slug returns success with a body; an
            // unknown one returns success false.
            var r = Run(ui, "get_knowledge_template", new { name = "safety_destructive" });
            Assert.True((bool)r["success"]);
            Assert.Contains("confirm=true", (string)r["body"]);
            Assert.False((bool)Run(ui, "get_knowledge_template", new { name = "no_such_card" })["success"]);
        }

        [Fact]
        public void Annotations_FindUntaggedSkipsTaggedElements()
        {
            var (ui, doc) = OpenProject();
            var tagged = doc.AddElement(new FamilyInstance { Category = Category.Of(BuiltInCategory.OST_Doors) });
            var bare = doc.AddElement(new FamilyInstance { Category = Category.Of(BuiltInCategory.OST_Doors) });
            // The tag lives in the active view and references only the first door, so only the
            // second door should be reported as untagged.
            var tag = doc.AddElement(new IndependentTag { OwnerViewId = doc.ActiveView.Id });
            tag.AddReferences(new[] { new Reference(tagged) });

            var r = Run(ui, "find_untagged_elements", new { category = "Doors" }).ToString();
            Assert.Contains(bare.Id.Value.ToString(), r);
            Assert.DoesNotContain(tagged.Id.Value.ToString(), r);
        }

        [Fact]
        public void Annotations_AutoDimensionGridsKeepsOneAxisWhenTheOtherIsCollinear()
        {
            var (ui, doc) = OpenProject();
            // Two horizontal grids lie on the same line y = 0 (x 0–10 and 20–30), and two vertical
            // grids sit at x = 0 and x = 15. The vertical pair gives one dimension over 2 grids.
            // The collinear horizontal pair has no spacing, so that axis is expected to fail in
            // horizontalError while ok stays true.
            Grid.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)));
            Grid.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)));
            Grid.Create(doc, Line.CreateBound(new XYZ(0, -5, 0), new XYZ(0, 5, 0)));
            Grid.Create(doc, Line.CreateBound(new XYZ(15, -5, 0), new XYZ(15, 5, 0)));

            var r = Run(ui, "auto_dimension_grids");
            Assert.True((bool)r["ok"]);
            Assert.Equal(2, (int)r["verticalDimensionCount"]);
            Assert.NotNull(doc.GetElement(new ElementId((long)r["verticalDimensionId"])));
            Assert.StartsWith("Horizontal dim failed", (string)r["horizontalError"]);
        }

        [Fact]
        public void Schedules_CreateScheduleAddsTheCategorysParameters()
        {
            var (ui, doc) = OpenProject();
            var wall = doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls) });
            // Mark is bound to the built-in model mark parameter; Comments is a plain string
            // parameter.
            wall.AddParameter("Mark", StorageType.String, "W1", BuiltInParameter.ALL_MODEL_MARK);
            wall.AddParameter("Comments", StorageType.String);

            // NoSuchField is not a parameter on walls, so it should come back in unknownFields,
            // and the schedule should get only the 2 fields that resolved.
            var r = Run(ui, "create_schedule", new { category = "Walls", fields = new[] { "Mark", "Comments", "NoSuchField" } });

            Assert.Equal(new[] { "Mark", "Comments" }, r["fields"].ToObject<string[]>());
            Assert.Equal(new[] { "NoSuchField" }, r["unknownFields"].ToObject<string[]>());
            var schedule = (ViewSchedule)doc.GetElement(new ElementId(r["scheduleId"].Value<long>()));
            Assert.Equal(2, schedule.Definition.GetFieldCount());
        }

        [Fact]
        public void Project_MaterialQuantitiesSumTheElementsSolidsPerMaterial()
        {
            var (ui, doc) = OpenProject();
            var concrete = doc.AddElement(new Material { Name = "Concrete" });
            var insulation = doc.AddElement(new Material { Name = "Insulation" });
            // Each box spans 10 × depth × 3 from the origin.
            Solid Box(double depth) => new Solid(new Outline(XYZ.Zero, new XYZ(10, depth, 3)));
            var wall = doc.AddElement(new Wall { Category = Category.Of(BuiltInCategory.OST_Walls), Geometry = new GeometryElement(new[] { Box(1), Box(0.5) }) });
            // Material ids are listed in the same order as the solids, and the expected results
            // pair them that way: Concrete with the 1-deep box, Insulation with the 0.5-deep box.
            wall.MaterialIds.AddRange(new[] { concrete.Id, insulation.Id });

            var m = Run(ui, "get_material_quantities", new { category = "Walls" })["materials"];

            // Concrete box 10 × 1 × 3 gives volume 30 and surface 2 × (10 + 30 + 3) = 86.
            // Insulation box 10 × 0.5 × 3 gives volume 15.
            Assert.Equal((30.0, 86.0), (m[0]["volumeCubicFt"].Value<double>(), m[0]["areaSquareFt"].Value<double>()));
            Assert.Equal(("Insulation", 15.0), (m[1]["material"].Value<string>(), m[1]["volumeCubicFt"].Value<double>()));
        }
    }
}
