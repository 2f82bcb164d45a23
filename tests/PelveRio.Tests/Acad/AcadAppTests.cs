extern alias acad;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using acad::PelveRio.AcadConnector;
using acad::PelveRio.AcadConnector.Core;
using Xunit;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadAppTests
    {
        [Fact]
        public void Initialize_starts_the_listener_when_configured_and_status_commands_report_it()
        {
            var doc = AcadHost.NewDrawing();
            Directory.CreateDirectory(Path.GetDirectoryName(PilotConfiguration.FilePath)!);
            // The config exists before Initialize, so autoStart brings the listener up on a free
            // port.
            File.WriteAllText(PilotConfiguration.FilePath, "{\"port\":" + AcadHost.FreePort() + ",\"autoStart\":true}");
            var app = new AcadApp();
            app.Initialize();
            try
            {
                // Initialize starts the licence check in the background; let it finish inside this test.
                for (int i = 0; i < 100 && !acad::PelveRio.AcadConnector.Licensing.LicenseGate.IsChecked; i++) Thread.Sleep(50);
                var listener = ConnectorHost.Listener!;
                Assert.True(listener.IsRunning);
                var health = JObject.Parse(new HttpClient().GetStringAsync($"http://127.0.0.1:{listener.Port}/").Result);
                Assert.True((bool)health["ok"]!);

                app.CadStatus();
                // The editor text accumulates, so each Contains also sees earlier output.
                Assert.Contains($"RUNNING on http://localhost:{listener.Port}/", doc.Editor.Text.ToString());
                app.CadSignOut();
                Assert.Contains("signed out on this machine", doc.Editor.Text.ToString());
                app.CadConnect(); // a running listener stops without asking for a licence
                Assert.False(listener.IsRunning);
            }
            finally { app.Terminate(); File.Delete(PilotConfiguration.FilePath); }
        }
    }
}
