/*
 * Starts the MCP server in-process on a free loopback port and checks its behaviour over plain
 * HTTP. StartHost, which the bridge test also uses, builds a configuration with that port, fills a
 * registry by tool discovery and starts a host. If Start fails, the test fails with the host's
 * error message. The tests cover the health answer to a GET, the per-process instance file written
 * on start and removed on stop, and the loader leaving a malformed configuration file untouched.
 * They also cover the JSON-RPC order: a request before initialize is refused, and with the licence
 * gate shut tools/list is empty and tools/call reports an error.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Protocol;
using Xunit;

namespace PelveRio.Tests.AIConnector
{
    /// <summary>The add-in's MCP server started in-process on a free port, talked to over HTTP.</summary>
    [Collection("Pilot")]
    public class McpServerTests
    {
        /// <summary>
        /// Binding port 0 makes the operating system pick a free loopback port. The listener is
        /// then stopped, so the host can bind that same port.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static McpServerHost StartHost(out ToolRegistry registry)
        {
            var cfg = new PilotConfiguration { Port = FreePort() };
            registry = new ToolRegistry(cfg);
            registry.DiscoverTools();
            var host = new McpServerHost(cfg, registry);
            Assert.True(host.Start(null), host.CurrentState.ErrorMessage);
            return host;
        }

        /// <summary>
        /// The discovery file for this process is named after the current process id. The server
        /// runs in-process, so its pid is the test's own.
        /// </summary>
        private static string InstanceFile => Path.Combine(InstanceRegistry.GetInstancesDirectory(),
            System.Diagnostics.Process.GetCurrentProcess().Id + ".json");

        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Returns the HTTP status and the parsed body. An empty body comes back as null, as
        /// happens for a notification.
        /// </summary>
        private static async Task<(HttpStatusCode, JObject)> Post(int port, string json)
        {
            var resp = await Http.PostAsync($"http://127.0.0.1:{port}/", new StringContent(json, Encoding.UTF8, "application/json"));
            var text = await resp.Content.ReadAsStringAsync();
            return (resp.StatusCode, text.Length == 0 ? null : JObject.Parse(text));
        }

        [Fact]
        public async Task Start_PublishesInstanceFileAndAnswersHealth()
        {
            using (var host = StartHost(out _))
            {
                int port = host.CurrentState.Port;
                // A GET to an arbitrary path returns the health object. Its pid must equal this
                // process's id because the server runs in-process.
                var health = JObject.Parse(await Http.GetStringAsync($"http://127.0.0.1:{port}/anything"));
                Assert.True((bool)health["ok"]);
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)health["pid"]);

                // The discovery file the bridge reads: instances/<pid>.json with the bound port.
                var rec = JObject.Parse(File.ReadAllText(InstanceFile));
                // Only the presence of each field is checked; port is the one value compared
                // below.
                foreach (var key in new[] { "pid", "port", "version", "docTitle", "label", "claimedSlot", "startedAt", "updatedAt" })
                    Assert.True(rec.ContainsKey(key), key);
                Assert.Equal(port, (int)rec["port"]);

                // Stopping must delete the instance file, so a stopped host is no longer
                // advertised to the bridge.
                host.Stop();
                Assert.False(File.Exists(InstanceFile));
                Assert.Equal(McpServerStatus.Stopped, host.CurrentState.Status);
            }
        }

        [Fact]
        public void Config_MalformedFileIsLeftInPlace()
        {
            // This writes truncated JSON to the real configuration path. The Pilot collection
            // keeps tests that share this path from running in parallel, and the finally block
            // deletes the file so later tests start without one.
            string path = PilotConfiguration.GetConfigFilePath();
            File.WriteAllText(path, "{ \"port\": 7823, ");
            try
            {
                PilotConfiguration.LoadOrCreate();
                // The loader must cope with the unreadable file without rewriting it; the exact
                // original bytes must remain.
                Assert.Equal("{ \"port\": 7823, ", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task Handshake_InitGateThenLicenceGateRefuses()
        {
            using (var host = StartHost(out _))
            {
                int port = host.CurrentState.Port;
                // A request sent before initialize is answered with a JSON-RPC error whose code
                // the test pins.
                var (_, early) = await Post(port, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}");
                Assert.Equal(-32006, (int)early["error"]["code"]);

                var (_, init) = await Post(port, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"test\",\"version\":\"1\"}}}");
                Assert.Equal("2024-11-05", (string)init["result"]["protocolVersion"]);
                // A notification carries no id, so the server replies 202 Accepted with an empty
                // body, which Post turns into null.
                var (status, none) = await Post(port, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                Assert.Equal(HttpStatusCode.Accepted, status);
                Assert.Null(none);
                var (_, ping) = await Post(port, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"ping\"}");
                Assert.NotNull(ping["result"]);

                // The licence gate stays shut: no tools are listed and a call says so.
                var (_, list) = await Post(port, "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/list\"}");
                Assert.Empty((JArray)list["result"]["tools"]);
                // The refusal is a normal result with isError set and a text explaining it, not a
                // JSON-RPC error object.
                var (_, call) = await Post(port, "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"get_levels\",\"arguments\":{}}}");
                Assert.True((bool)call["result"]["isError"]);
                Assert.Contains("not activated", (string)call["result"]["content"][0]["text"]);
            }
        }
    }
}
