using System.Net.Http;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector;
using PelveRio.AcadConnector.Core;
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
            File.WriteAllText(PilotConfiguration.FilePath, "{\"port\":7961,\"autoStart\":true}");
            var app = new AcadApp();
            app.Initialize();
            try
            {
                var listener = ConnectorHost.Listener!;
                Assert.True(listener.IsRunning);
                var health = JObject.Parse(new HttpClient().GetStringAsync($"http://127.0.0.1:{listener.Port}/").Result);
                Assert.True((bool)health["ok"]!);

                app.CadStatus();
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
