/*
 * Runs the bridge executable under mono as a separate process against a server hosted in this test
 * process, and checks both what the bridge reports and what it relays. The test starts the host
 * through McpServerTests.StartHost and writes the tool cache from that host's registry. It then
 * launches the bridge twice, each time with environment variables pointing it at the host's port
 * and at the test's configuration folder. The first run is the self-test, whose JSON report is
 * compared with the registry. The second run is a JSON-RPC relay: one message per line, requests
 * on standard input and replies on standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using Xunit;

namespace PelveRio.Tests.AIConnector
{
    /// <summary>
    /// The 001 bridge (drarera-bridge.exe, run under mono as an AI client would start it) against
    /// this add-in's server started in-process. The licence stand-in keeps the gate shut.
    /// </summary>
    [Collection("Pilot")]
    public class BridgeEndToEndTests
    {
        /// <summary>
        /// Starts the bridge with all three standard streams redirected, so the test writes
        /// requests to its input and reads replies from its output. The caller owns the returned
        /// process and disposes it. Taking the parent of the parent of the configuration directory
        /// strips the last two folders, which the bridge appends again as described below.
        /// </summary>
        private static Process StartBridge(int port, string args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drarera-bridge.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The bridge finds instances/ and tools-cache.json under LOCALAPPDATA\PelveRio\Pilot.
            psi.EnvironmentVariables["LOCALAPPDATA"] = Path.GetDirectoryName(Path.GetDirectoryName(PilotConfiguration.GetConfigDirectory()));
            // Gives the bridge the address of this test's host, built from the free port the host
            // bound, instead of any other running instance.
            psi.EnvironmentVariables["VELMETIX_PILOT_URL"] = "http://127.0.0.1:" + port + "/";
            return Process.Start(psi);
        }

        [Fact]
        public void BridgeSeesTheServerAndRelaysTheHandshakeAndGates()
        {
            using (var host = McpServerTests.StartHost(out var registry))
            {
                // The cache is written before either bridge run starts, because the self-test
                // reports how many tools it finds cached.
                ToolsCacheWriter.WriteCache(registry);
                int port = host.CurrentState.Port;

                using (var self = StartBridge(port, "pilot --selftest"))
                {
                    // ReadToEnd returns only when the bridge closes its output, so the whole
                    // report is parsed as one JSON object. WaitForExit afterwards only bounds the
                    // wait for the process to end, at 20 seconds.
                    var report = JObject.Parse(self.StandardOutput.ReadToEnd());
                    self.WaitForExit(20000);
                    Assert.Equal("online", (string)report["connector"]);
                    // The cached count must equal the registry's enabled tools, which shows the
                    // cache written above is the one the bridge read.
                    Assert.Equal(registry.GetEnabledToolDescriptors().Count, (int)report["cachedTools"]);
                }

                using (var bridge = StartBridge(port, "pilot"))
                {
                    // Writes one request line and blocks on ReadLine until a reply that has an id
                    // arrives, then returns that reply.
                    JObject Ask(string line)
                    {
                        bridge.StandardInput.WriteLine(line);
                        bridge.StandardInput.Flush();
                        // Notifications the bridge sends on its own (tools/list_changed) carry no id.
                        JObject reply;
                        do reply = JObject.Parse(bridge.StandardOutput.ReadLine()); while (reply["id"] == null);
                        return reply;
                    }
                    try
                    {
                        var init = Ask("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"t\",\"version\":\"1\"}}}");
                        Assert.Equal("2024-11-05", (string)init["result"]["protocolVersion"]);
                        // The initialized notification has no id, so it is written directly and
                        // not through Ask, which would wait for a reply that never comes.
                        bridge.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

                        // get_levels is expected to reach the server and be refused there, and the
                        // refusal arrives as a tool result with isError set, not as a JSON-RPC
                        // error.
                        var call = Ask("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"get_levels\",\"arguments\":{}}}");
                        Assert.True((bool)call["result"]["isError"]);
                        Assert.Contains("not activated", (string)call["result"]["content"][0]["text"]);

                        // The bridge answers its own instances tool from instances/<pid>.json.
                        var inst = Ask("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"list_revit_instances\",\"arguments\":{}}}");
                        // Checks only that the port number appears somewhere in the serialized
                        // reply.
                        Assert.Contains(port.ToString(), inst.ToString());
                    }
                    finally
                    {
                        // Closing standard input is expected to let the bridge exit. If it is
                        // still running after 10 seconds it is killed, so no bridge process
                        // outlives the test.
                        bridge.StandardInput.Close();
                        if (!bridge.WaitForExit(10000)) bridge.Kill();
                    }
                }
            }
        }
    }
}
