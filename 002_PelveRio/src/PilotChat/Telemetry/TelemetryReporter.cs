using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
#if !ACAD
using Autodesk.Revit.UI;
#endif

namespace PelveRio.PilotChat.Telemetry
{
    // F22: Anonymous-usage telemetry reporter.
    //
    // Operating model:
    //   1) Local append-only file (telemetry\events-YYYY-MM-DD.jsonl under the
    //      config directory), written whenever TelemetrySettings.OptedIn is true.
    //   2) Optional remote POST when TelemetrySettings.EndpointUrl points to an
    //      HTTPS URL (empty -> no POST).
    //
    // Rules:
    //   - Never blocks user-facing work. I/O runs fire-and-forget; failures
    //     are logged and swallowed.
    //   - Reads the settings at every Report() call so an opt-out takes effect
    //     immediately.
    internal static class TelemetryReporter
    {
        // Shared static HttpClient with a 5s timeout. Created lazily so the
        // opt-out path never touches the network.
        private static readonly Lazy<HttpClient> _http = new(() =>
        {
            // The flag is process-wide and affects other HTTP users in the host; an exception from
            // setting it is ignored and the client is still created.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            // A 5 s timeout bounds how long one background Persist task can block on the POST.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PelveRio-PilotChat-Telemetry", "1.0"));
            return c;
        });

        // Serializes the small synchronous file-append.
        private static readonly object _fileLock = new();

        private static PelveRio.PilotChat.Config.TelemetrySettings? _settings;

        // App-version cached from the executing assembly.
        private static string? _appVersion;

        // Revit version probed in the background at Initialize(). Stays
        // "unknown" if the probe fails.
        private static string _revitVersion = "unknown";

        public static void Initialize(PelveRio.PilotChat.Config.TelemetrySettings settings)
        {
            _settings = settings;
            _appVersion = TryGetAppVersion();
            // Reset on every Initialize; events reported before the probe completes carry
            // "unknown".
            _revitVersion = "unknown";

#if !ACAD
            // Best-effort Revit version probe in the background.
            _ = Task.Run(async () =>
            {
                try
                {
                    Func<UIApplication, string> probe = app => app?.Application?.VersionNumber ?? "unknown";
                    var result = await PelveRio.AIConnector.Core.RevitApiBridge.InvokeAsync(probe, "TelemetryReporter:probeVersion").ConfigureAwait(false);
                    // Written from a background task without synchronization; Report may read
                    // either the old or the new value.
                    if (!string.IsNullOrEmpty(result)) _revitVersion = result;
                }
                catch { /* leave "unknown" */ }
            });
#endif
        }

        // Primary entry point. Stamps the event and hands the disk write and
        // the optional POST to a background task.
        public static void Report(TelemetryEvent ev)
        {
            try
            {
                if (ev is null) return;
                var s = _settings;
                // Only an explicit true counts as opt-in, so null or false records nothing, and
                // the settings are read on every call.
                if (s is null || s.OptedIn != true) return;

                // Stamp per-event fields the call site doesn't have to know.
                ev.AnonId = s.AnonId;
                ev.AppVersion = _appVersion;
                ev.RevitVersion = _revitVersion;

                // Fire-and-forget persistence.
                _ = Task.Run(() => Persist(ev, s));
            }
            catch (Exception ex)
            {
                // Telemetry never tears through user-facing work.
                PelveRio.AIConnector.Core.PilotLog.Warn("TelemetryReporter.Report swallow: " + ex.Message);
            }
        }

        // Convenience overload - build + report the event in one call.
        public static void ReportNamed(string name, params (string key, object value)[] props)
        {
            var ev = TelemetryEvent.New(name);
            if (props != null)
            {
                foreach (var (k, v) in props) ev.With(k, v);
            }
            Report(ev);
        }

        private static void Persist(TelemetryEvent ev, PelveRio.PilotChat.Config.TelemetrySettings settings)
        {
            // Step 1: serialize once.
            string json;
            try
            {
                json = JsonConvert.SerializeObject(ev);
            }
            catch (Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("Telemetry serialize failed: " + ex.Message);
                return;
            }

            // Step 2: append the line to today's local file.
            try
            {
                var dir = Path.Combine(PelveRio.AIConnector.Core.PilotConfiguration.GetConfigDirectory(), "telemetry");
                Directory.CreateDirectory(dir);
                // The file name uses the UTC date, so a local evening can already write to the
                // next day's file.
                var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
                var path = Path.Combine(dir, "events-" + day + ".jsonl");
                lock (_fileLock)
                {
                    // The lock serializes appends within this process only; another process
                    // writing the same file is not coordinated.
                    File.AppendAllText(path, json + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("Telemetry local-log write failed: " + ex.Message);
            }

            // Step 3: optional HTTPS POST. Empty endpoint = no POST.
            var endpoint = settings.EndpointUrl;
            if (string.IsNullOrWhiteSpace(endpoint)) return;
            // Refuse to send to anything that's not HTTPS.
            if (!endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Blocks a thread-pool thread for up to the 5 s timeout, since this already runs
                // off the UI thread.
                using var result = _http.Value.PostAsync(endpoint, content).GetAwaiter().GetResult();
                if (!result.IsSuccessStatusCode)
                {
                    PelveRio.AIConnector.Core.PilotLog.Warn($"Telemetry endpoint returned {(int)result.StatusCode}.");
                }
            }
            catch (Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("Telemetry endpoint POST failed: " + ex.Message);
            }
        }

        private static string TryGetAppVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var name = asm.GetName();
                return name.Version?.ToString() ?? "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
