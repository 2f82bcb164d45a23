extern alias acad;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using acad::PelveRio.AcadConnector.Core;
using acad::PelveRio.AcadConnector.Session;
using Xunit;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadListenerTests
    {
        private static readonly HttpClient Http = new HttpClient();

        private static JObject Post(int port, string body) =>
            JObject.Parse(Http.PostAsync($"http://127.0.0.1:{port}/", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        [Fact]
        public void Listener_answers_health_and_refuses_tools_while_unlicensed()
        {
            AcadHost.NewDrawing();
            ConnectorHost.Config = new PilotConfiguration { Port = AcadHost.FreePort() };
            var listener = new AcadMcpListener();
            Assert.True(listener.Start());
            try
            {
                var health = JObject.Parse(Http.GetStringAsync($"http://127.0.0.1:{listener.Port}/").Result);
                Assert.Equal("VELMETIX CAD Pilot", (string)health["server"]!);

                var init = Post(listener.Port, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}");
                Assert.Equal("velmetix-cad", (string)init["result"]!["serverInfo"]!["name"]!);

                var list = Post(listener.Port, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
                Assert.Empty((JArray)list["result"]!["tools"]!);

                var call = Post(listener.Port, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"create_circle\",\"arguments\":{\"centerX\":0,\"centerY\":0,\"radius\":1}}}");
                Assert.True((bool)call["result"]!["isError"]!);
                Assert.Contains("not activated", (string)call["result"]!["content"]![0]!["text"]!);

                // The bridge with the cad profile finds this window and relays the refusal.
                var log = new DrareRa.Mcp.BridgeLog(Path.GetTempFileName(), false);
                var http = new DrareRa.Mcp.HttpTransport(log);
                var live = new DrareRa.Mcp.InstanceRegistry(DrareRa.Profiles.ConnectorProfile.Cad, http, log).ListLiveAsync().Result;
                var mine = Assert.Single(live, r => r.Port == listener.Port);
                var relayed = http.PostAsync(mine.Target, "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"list_blocks\"}}", 5000).Result;
                Assert.Contains("not activated", relayed);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void Listener_rules_unknown_method_bad_json_notification_and_foreign_origin()
        {
            ConnectorHost.Config = new PilotConfiguration { Port = AcadHost.FreePort() };
            var listener = new AcadMcpListener();
            Assert.True(listener.Start());
            try
            {
                var r = Post(listener.Port, "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"resources/list\"}");
                Assert.Equal("resources/list", (string)r["result"]!["_unhandled"]!);
                var bad = Post(listener.Port, "{not json");
                Assert.Equal(-32603, (int)bad["error"]!["code"]!);

                var note = Http.PostAsync($"http://127.0.0.1:{listener.Port}/", new StringContent("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}")).Result;
                Assert.Equal(202, (int)note.StatusCode);
                var foreign = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{listener.Port}/") { Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"ping\"}") };
                foreign.Headers.Add("Origin", "http://example.com");
                Assert.Equal(403, (int)Http.SendAsync(foreign).Result.StatusCode);
            }
            finally { listener.Stop(); }
        }
    }
}
