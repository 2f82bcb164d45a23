/*
 * Gathers the profile and resolver settings into a JSON report, resolves the target once and
 * probes it leniently for 2 seconds to classify the connector. It writes the indented report
 * straight to stdout, logs a compact copy and returns 0 whatever the outcome.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// <summary>
    /// <c>--selftest</c>: one JSON report to stdout, exit 0. No stdin read — usable as an automated
    /// end-to-end probe of what this bridge sees.
    /// </summary>
    public static class SelfTest
    {
        public static async Task<int> RunAsync(ConnectorProfile profile, TargetResolver resolver,
            HttpTransport http, ToolCatalog tools, BridgeLog log)
        {
            JsonValue report = JsonValue.NewObject();
            // Always true, even when the connector is closed, unreachable or in error. The real
            // outcome is in "connector".
            report["ok"] = JsonValue.Bool(true);
            report["profile"] = JsonValue.Str(profile.Id);
            report["server"] = JsonValue.Str(profile.ServerName);
            report["configDir"] = JsonValue.Str(profile.ConfigDir);
            report["fixedUrl"] = JsonValue.Str(resolver.FixedTarget.Url);
            report["selector"] = resolver.HasSelector ? JsonValue.Str(resolver.Selector) : JsonValue.Null;
            report["cachedTools"] = JsonValue.Num(tools.Cached.Count);

            try
            {
                // A resolver exception is caught below and reported as "error" with its message
                // rather than failing the run.
                UpstreamTarget target = await resolver.ResolveAsync().ConfigureAwait(false);
                if (target == null)
                {
                    report["connector"] = JsonValue.Str("no-target");
                }
                else
                {
                    // Lenient, so any status from 200 to 499 reports "online".
                    ProbeResult probe = await http.ProbeAsync(target, 2000, true).ConfigureAwait(false);
                    report["target"] = JsonValue.Str(target.Url);
                    // "closed" means a confirmed refusal, which includes one still held in the
                    // transport's refusal memory; "unreachable" covers timeouts and other
                    // failures.
                    report["connector"] = JsonValue.Str(probe.Ok ? "online"
                        : probe.Refused ? "closed" : "unreachable");
                    // Null when the probe body carried no boolean hasActiveDocument. The title key
                    // is left out entirely when empty.
                    report["hasDocument"] = probe.HasDocument.HasValue ? JsonValue.Bool(probe.HasDocument.Value) : JsonValue.Null;
                    if (!string.IsNullOrEmpty(probe.DocumentTitle)) report["documentTitle"] = JsonValue.Str(probe.DocumentTitle);
                }
            }
            catch (Exception ex)
            {
                report["connector"] = JsonValue.Str("error");
                report["error"] = JsonValue.Str(ex.Message);
            }

            string text = report.ToJsonIndented();
            // Written as UTF-8 bytes without a BOM to the raw stdout stream, bypassing Console's
            // text encoding, then flushed so the report is out before the process exits.
            Stream stdout = Console.OpenStandardOutput();
            byte[] bytes = new UTF8Encoding(false).GetBytes(text + Environment.NewLine);
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
            log.Info("selftest: " + report.ToJson());
            return 0;
        }
    }
}
