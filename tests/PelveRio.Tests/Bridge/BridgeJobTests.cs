/*
 * Runs the bridge executable as a child process and talks to it over stdin and stdout with
 * JSON-RPC frames. The other end is an Upstream responder or a port nothing listens on. The tests
 * cover profile selection and selftest output, and forwarding with the bridge's own
 * list_revit_instances tool added. They also cover replies given while upstream is down, a second
 * handshake after a not-initialized error, and choosing among discovered windows by document,
 * selector or start time.
 */
using DrareRa.Json;
using Xunit;

namespace PelveRio.Tests.Bridge
{
    /// <summary>The bridge's jobs, run through drarera-bridge.exe as an AI client starts it.</summary>
    public class BridgeJobTests
    {
        /// <summary>
        /// Takes the arguments two at a time as key and value: Env("A","1","B","2") gives A=1 and
        /// B=2.
        /// </summary>
        private static Dictionary<string, string> Env(params string[] pairs)
        {
            var env = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) env[pairs[i]] = pairs[i + 1];
            return env;
        }

        private const string Init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}";
        private const string Initialized = "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}";
        private const string ToolsList = "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}";
        /// <summary>
        /// Builds a tools/call request that carries only a tool name and no arguments.
        /// </summary>
        private static string Call(int id, string tool) { return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\"}}"; }

        [Fact]
        public void ProfileComesFromEnvironmentFirstThenFirstPlainArgument()
        {
            string output;
            // With neither VELMETIX_PROFILE nor a profile argument, the run exits with code 2 and
            // says there is no profile.
            Assert.Equal(2, BridgeRun.Run(Env(), out output, "--selftest"));
            Assert.Contains("no profile", output);
            // The environment value wins over the argument and is trimmed and lower-cased, so "
            // CAD " gives cad and the argument pilot is ignored.
            Assert.Equal("cad", BridgeRun.SelfTest(Env("VELMETIX_PROFILE", " CAD "), "pilot")["profile"].AsString);
            // The result is navis, so neither -x nor the nope that follows it is taken as the
            // profile.
            Assert.Equal("navis", BridgeRun.SelfTest(Env(), "-x", "nope", "Navis", "pilot")["profile"].AsString);
        }

        [Fact]
        public void SelfTestReportsConnectorDownAndUp()
        {
            using (var up = new Upstream())
            {
                var online = BridgeRun.SelfTest(Env("VELMETIX_PILOT_URL", up.Url), "pilot");
                Assert.Equal("online", online["connector"].AsString);
                Assert.Equal("A.rvt", online["documentTitle"].AsString);
            }
            var down = BridgeRun.SelfTest(Env("VELMETIX_PILOT_URL", "http://127.0.0.1:" + Upstream.FreePort() + "/"), "pilot");
            // With nothing listening, the selftest still reports ok and labels the connector
            // closed.
            Assert.True(down["ok"].AsBool);
            Assert.Equal("closed", down["connector"].AsString);
        }

        [Fact]
        public void ForwardsFramesToUpstreamAndLogs()
        {
            using (var up = new Upstream())
            using (var bridge = new BridgeRun(Env("VELMETIX_PILOT_URL", up.Url), "pilot"))
            {
                bridge.Send(Init);
                Assert.Equal("2024-11-05", bridge.Reply(1)["result"]["protocolVersion"].AsString);
                bridge.Send(Initialized);
                bridge.Send(ToolsList);
                var tools = bridge.Reply(2)["result"]["tools"];
                // The bridge appends its own list_revit_instances after the upstream's single
                // tool.
                Assert.Equal(new[] { "get_levels", "list_revit_instances" }, tools.Items.Select(t => t["name"].AsString));
                bridge.Send(Call(3, "get_levels"));
                Assert.StartsWith("called get_levels", bridge.Reply(3)["result"]["content"][0]["text"].AsString);
                List<string> rest;
                Assert.Equal(0, bridge.Close(out rest));
                // The initialized notification must get no reply, so no frame with a null id may
                // reach stdout.
                Assert.DoesNotContain(rest, l => l.Contains("\"id\":null"));
                Assert.Contains(up.Posts, p => p.Contains("notifications/initialized"));
                Assert.Contains("bridge started", File.ReadAllText(Path.Combine(bridge.ConfigRoot, "PelveRio", "Pilot", "bridge.log")));
            }
        }

        [Fact]
        public void AnswersOfflineThenAnnouncesToolsWhenUpstreamComesBack()
        {
            int port = Upstream.FreePort();
            using (var bridge = new BridgeRun(Env("VELMETIX_PILOT_URL", "http://127.0.0.1:" + port + "/"), "pilot"))
            {
                bridge.Send(Init);
                var init = bridge.Reply(1)["result"];
                // With upstream unreachable, the bridge answers initialize itself. It echoes the
                // client's protocol version and advertises listChanged.
                Assert.Equal("2025-03-26", init["protocolVersion"].AsString);
                Assert.True(init["capabilities"]["tools"]["listChanged"].AsBool);
                bridge.Send(Call(3, "get_levels"));
                Assert.True(bridge.Reply(3)["result"]["isError"].AsBool);
                bridge.Send("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}");
                Assert.Equal(0, bridge.Reply(4)["result"].Count);
                bridge.Send("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"resources/list\"}");
                Assert.Equal(-32000, bridge.Reply(5)["error"]["code"].AsLong);
                // Starting an upstream on the same port must make the bridge send
                // notifications/tools/list_changed unprompted; Next fails if none arrives within
                // 20 s.
                using (new Upstream(port))
                    bridge.Next(v => v["method"].AsString == "notifications/tools/list_changed");
            }
        }

        [Fact]
        public void RehandshakesOnceWhenUpstreamSaysNotInitialized()
        {
            using (var up = new Upstream { Gate = true })
            using (var bridge = new BridgeRun(Env("VELMETIX_PILOT_URL", up.Url), "pilot"))
            {
                // The client never sends notifications/initialized here, so the gated upstream
                // rejects the call. The call only succeeds once the bridge sends that notification
                // itself, and the recorded posts show that it did.
                bridge.Send(Init);
                bridge.Reply(1);
                bridge.Send(Call(3, "get_levels"));
                Assert.StartsWith("called get_levels", bridge.Reply(3)["result"]["content"][0]["text"].AsString);
                Assert.Contains(up.Posts, p => p.Contains("notifications/initialized"));
            }
        }

        [Fact]
        public void DiscoversInstancesAndNeverGuessesBetweenTwoDocuments()
        {
            int fixedPort = Upstream.FreePort();
            // The fixed URL points at a port with nothing listening, so only the instance files
            // lead to the two upstreams.
            var env = Env("VELMETIX_PILOT_URL", "http://127.0.0.1:" + fixedPort + "/", "LOCALAPPDATA", BridgeRun.NewTempDir());
            using (var a = new Upstream())
            using (var b = new Upstream { Doc = "B.rvt" })
            {
                BridgeRun.WriteInstance(env["LOCALAPPDATA"], a.Port, "a", "2026-01-01T09:00:00Z");
                BridgeRun.WriteInstance(env["LOCALAPPDATA"], b.Port, "b", "2026-01-01T10:00:00Z");
                using (var bridge = new BridgeRun(env, "pilot"))
                {
                    bridge.Send(Call(3, "get_levels"));
                    // With two windows holding different documents and no selector, the call is
                    // refused rather than sent to either one.
                    Assert.Contains("Multiple Revit windows", bridge.Reply(3)["result"]["content"][0]["text"].AsString);
                    bridge.Send(Call(4, "list_revit_instances"));
                    string census = bridge.Reply(4)["result"]["content"][0]["text"].AsString;
                    Assert.Contains("port " + a.Port + ": \"A.rvt\"", census);
                    Assert.Contains("port " + b.Port + ": \"B.rvt\"", census);
                }
                env["VELMETIX_PILOT_SELECTOR"] = "b";
                // Selector b picks the instance whose claimedSlot is b.
                Assert.Equal(b.Url, BridgeRun.SelfTest(env, "pilot")["target"].AsString);
                File.Delete(Path.Combine(env["LOCALAPPDATA"], "PelveRio", "Pilot", "instances", b.Port + ".json"));
                env.Remove("VELMETIX_PILOT_SELECTOR");
                // With b's file gone and no selector, the one remaining instance becomes the
                // target.
                Assert.Equal(a.Url, BridgeRun.SelfTest(env, "pilot")["target"].AsString);
            }
        }

        [Fact]
        public void WindowsThatCannotReportTheirDocumentGoToTheOneOpenedFirst()
        {
            var env = Env("LOCALAPPDATA", BridgeRun.NewTempDir());
            using (var late = new Upstream { ReportsDocument = false })
            using (var early = new Upstream { ReportsDocument = false })
            {
                // The later window is written first and under slot a, yet the earlier startedAt
                // still wins when neither window reports a document.
                BridgeRun.WriteInstance(env["LOCALAPPDATA"], late.Port, "a", "2026-01-01T10:00:00Z");
                BridgeRun.WriteInstance(env["LOCALAPPDATA"], early.Port, "b", "2026-01-01T09:00:00Z");
                using (var bridge = new BridgeRun(env, "pilot"))
                {
                    bridge.Send(Call(3, "get_levels"));
                    string text = bridge.Reply(3)["result"]["content"][0]["text"].AsString;
                    Assert.StartsWith("called get_levels on " + early.Port, text);
                    Assert.Contains("opened FIRST — port " + early.Port, text);
                }
            }
        }

        [Fact]
        public void InstancesToolSaysNotActivatedWhenUpstreamListsNoTools()
        {
            using (var up = new Upstream { Licensed = false })
            using (var bridge = new BridgeRun(Env("VELMETIX_PILOT_URL", up.Url), "pilot"))
            {
                bridge.Send(ToolsList);
                // An unlicensed upstream lists no tools, and in that case the bridge adds none of
                // its own.
                Assert.Equal(0, bridge.Reply(2)["result"]["tools"].Count);
                bridge.Send(Call(3, "list_revit_instances"));
                Assert.Contains("not activated", bridge.Reply(3)["result"]["content"][0]["text"].AsString);
                // The bridge answers list_revit_instances locally, so no post to the upstream
                // names it.
                Assert.DoesNotContain(up.Posts, p => p.Contains("list_revit_instances"));
            }
        }
    }
}
