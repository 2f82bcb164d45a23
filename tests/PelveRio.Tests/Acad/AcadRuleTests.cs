extern alias acad;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LicenseServerStandIn;
using Xunit;
using LicenseGate = acad::PelveRio.AcadConnector.Licensing.LicenseGate;
using LicenseManager = acad::PelveRio.Core.Infrastructure.LicenseManager;
using static PelveRio.Tests.Acad.AcadHost;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadRuleTests
    {
        [Fact]
        public void Large_edits_need_confirmation_and_erase_always_does()
        {
            var db = NewDrawing().Database;
            var handles = string.Join(",", Enumerable.Range(0, 25).Select(i => (string)Call("create_point", new { x = i, y = 0 })["handle"]!));
            var refused = Call("change_entity_properties", new { handles, colorIndex = 1 });
            Assert.True((bool)refused["needs_confirmation"]!);
            Assert.True((bool)Call("change_entity_properties", new { handles, colorIndex = 1, confirm = true })["ok"]!);
            Assert.False((bool)Call("erase_entities", new { handles = handles.Split(',')[0], confirm = false })["ok"]!);
            Assert.Equal(25, (int)Call("erase_entities", new { handles, confirm = true })["erased"]!);
        }

        [Fact]
        public void Unknown_names_are_answered_with_the_closest_existing_ones()
        {
            NewDrawing();
            var miss = Call("create_text", new { x = 0, y = 0, text = "A" });
            var r = Call("set_text_style", new { entityHandle = (string)miss["handle"]!, styleName = "Standrd" });
            Assert.Contains("Did you mean: Standard?", (string)r["error"]!);
            Assert.False((bool)Call("get_knowledge_template", new { name = "wf_blocks" })["found"]!);
        }

        [Fact]
        public void Bad_arguments_and_a_missing_drawing_are_errors()
        {
            NewDrawing();
            var ex = Assert.Throws<ArgumentException>(() => Call("create_circle", new { centerX = 0, centerY = 0 }));
            Assert.Contains("Missing required argument 'radius'", ex.Message);
            foreach (Document d in CadApp.DocumentManager) d.CloseAndDiscard();
            var none = Assert.Throws<InvalidOperationException>(() => Call("list_blocks", new { }));
            Assert.Contains("[NO_ACTIVE_DOCUMENT]", none.Message);
        }

        [Fact]
        public void Licence_server_refusal_locks_the_gate_and_clears_the_saved_key()
        {
            using (var server = new RefusingLicenseServer())
            {
                Environment.SetEnvironmentVariable("VELMETIX_LICENSE_SERVER", server.Url);
                try
                {
                    LicenseManager.SaveCredentials("someone", "NOT-A-REAL-KEY");
                    LicenseGate.RunCheck();
                    Assert.Equal(1, server.Checks);
                    Assert.False(LicenseGate.IsActivated);
                    Assert.Null(LicenseManager.GetSavedKey());
                }
                finally { Environment.SetEnvironmentVariable("VELMETIX_LICENSE_SERVER", null); }
            }
        }
    }
}
