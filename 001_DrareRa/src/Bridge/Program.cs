/*
 * Starts the bridge process by choosing a connector profile, either from the environment or from a
 * plain argument, and building the log, HTTP, instance-registry, resolver, advisor and
 * tool-catalog objects around it. With --selftest it runs the self-test and returns that result.
 * Otherwise it serves requests line by line over stdio, with a poll loop running alongside on a
 * shared cancellation token. When stdin ends, the token is cancelled and the poll task is awaited
 * before the process exits. Exit codes are 0 after stdin closes, 1 on a fatal exception and 2 when
 * no profile resolves.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DrareRa.Json;
using DrareRa.Mcp;
using DrareRa.Profiles;

namespace DrareRa.Bridge
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            // Only reports to stderr; the inner try keeps a broken stderr from throwing again
            // inside the handler.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { Console.Error.WriteLine("drarera-bridge: unhandled: " + e.ExceptionObject); } catch { }
            };
            // Marks faults from background tasks that nobody awaited as handled, so they are only
            // lost, not escalated.
            TaskScheduler.UnobservedTaskException += (s, e) => e.SetObserved();
            try
            {
                // Main is synchronous, so it blocks on the async body here.
                int code = RunAsync(args).GetAwaiter().GetResult();
                // Mono may wait at exit for a thread-pool worker that was starting as Main returned;
                // Exit does not wait for it.
                Environment.Exit(code);
                return code;
            }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine("drarera-bridge: fatal: " + ex); } catch { }
                // Any exception escaping RunAsync, from setup or from the loops, becomes exit code
                // 1.
                return 1;
            }
        }

        static async Task<int> RunAsync(string[] args)
        {
            // One shipped EXE serves every connector; the profile is its whole difference.
            // VELMETIX_PROFILE names it; a profile id as a plain argument also works.
            ConnectorProfile profile = ResolveProfile(args);
            if (profile == null)
            {
                Console.Error.WriteLine("drarera-bridge: no profile. Set VELMETIX_PROFILE="
                    + "pilot|cad|navis|inventor, or pass it as the first argument.");
                // Code 2 is kept apart from 1 so a missing profile can be told from a crash.
                return 2;
            }

            bool debug = IsTruthy(Environment.GetEnvironmentVariable("VELMETIX_BRIDGE_DEBUG"));
            var log = new BridgeLog(profile.BridgeLogPath, debug);

            string baseUrl = Environment.GetEnvironmentVariable(profile.UrlVariable);
            // An unset or empty URL variable falls back to the profile's default URL.
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = profile.DefaultUrl;
            // May be null; it is passed to the resolver unchanged and logged only when non-empty.
            string selector = Environment.GetEnvironmentVariable(profile.SelectorVariable);

            var http = new HttpTransport(log);
            var instances = new InstanceRegistry(profile, http, log);
            var resolver = new TargetResolver(profile, baseUrl, selector, instances, http, log);
            var advisor = new Advisor(profile, instances);
            var catalog = new ToolCatalog(profile, log);

            // Checked before stdio is opened, so a self-test run never reads stdin; the flag may
            // appear anywhere in args and matches case-insensitively.
            if (HasFlag(args, "--selftest"))
            {
                return await SelfTest.RunAsync(profile, resolver, http, catalog, log).ConfigureAwait(false);
            }

            using (var stdio = new StdioTransport(log))
            {
                var mcp = new McpBridge(profile, resolver, instances, http, catalog, advisor, log, stdio);
                var cancel = new CancellationTokenSource();

                log.Info("bridge started — profile " + profile.Id + ", upstream " + baseUrl
                    + (string.IsNullOrEmpty(selector) ? "" : ", selector " + selector));

                // Started but not awaited; it runs until the stdin loop below returns and the
                // token is cancelled.
                Task poll = mcp.RunPollLoopAsync(cancel.Token);
                await stdio.RunAsync(mcp.HandleLineAsync, cancel.Token).ConfigureAwait(false);

                cancel.Cancel();
                // The poll task usually ends by cancellation, so its exception is swallowed on
                // purpose.
                try { await poll.ConfigureAwait(false); } catch { }
                log.Info("stdin closed — exiting");
            }
            return 0;
        }

        /// <summary>
        /// The environment variable wins; after that, the first argument that does not start with
        /// "-" and names a known profile is used, so "--selftest cad" resolves to "cad" and unknown
        /// words are skipped.
        /// </summary>
        static ConnectorProfile ResolveProfile(string[] args)
        {
            ConnectorProfile p = ConnectorProfile.ById(Environment.GetEnvironmentVariable("VELMETIX_PROFILE"));
            if (p != null) return p;
            foreach (string a in args)
            {
                if (!string.IsNullOrEmpty(a) && !a.StartsWith("-", StringComparison.Ordinal))
                {
                    p = ConnectorProfile.ById(a);
                    if (p != null) return p;
                }
            }
            return null;
        }

        static bool HasFlag(string[] args, string flag)
        {
            foreach (string a in args) if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Trims, then accepts "1", "true" or "yes" in any case: " Yes " is true, while "on" or "0"
        /// is false.
        /// </summary>
        static bool IsTruthy(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            v = v.Trim();
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
