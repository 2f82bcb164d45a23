/*
 * Test harness for the bridge executable. Upstream is an HTTP JSON-RPC responder on a loopback
 * port. It records every POST body and answers initialize, tools/list and tools/call, with
 * switches for an initialization gate, an empty tool list and a missing or unreported document.
 * BridgeRun starts drarera-bridge.exe as a child process with redirected stdio and a controlled
 * environment, and queues each stdout line as a frame. A test can send frames, wait for a matching
 * reply, or close stdin and collect the exit code. WriteInstance writes the per-port instance
 * files that the bridge reads from the config root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DrareRa.Json;
using Xunit;

namespace PelveRio.Tests.Bridge
{
    /// <summary>A JSON-RPC connector on 127.0.0.1, answering like the add-in's MCP server.</summary>
    internal sealed class Upstream : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly int Port;
        /// <summary>
        /// Raw request bodies in arrival order, so tests can check what the bridge forwarded or
        /// sent on its own.
        /// </summary>
        public readonly ConcurrentQueue<string> Posts = new ConcurrentQueue<string>();
        public bool Gate;          // answer -32006 until notifications/initialized
        public bool Licensed = true;
        /// <summary>
        /// The document title that health probes and tool calls report; null means no active
        /// document.
        /// </summary>
        public string Doc = "A.rvt";
        public bool ReportsDocument = true; // an older connector's health has no document keys
        private bool _initialized;

        public Upstream(int port = 0)
        {
            // A port of 0 means pick a free loopback port; the listener then serves only that
            // prefix.
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Loop();
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped at
            // once so the caller can bind that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Serves requests one at a time until the listener is closed; then GetContextAsync throws
        /// and the loop returns. Being async void, it is never awaited. Any request other than POST
        /// is treated as a health probe. It is answered with ok, plus hasActiveDocument and
        /// documentTitle when ReportsDocument is set.
        /// </summary>
        private async void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                int status = 200;
                JsonValue reply;
                if (c.Request.HttpMethod != "POST")
                {
                    reply = JsonValue.NewObject();
                    reply["ok"] = JsonValue.Bool(true);
                    if (ReportsDocument) reply["hasActiveDocument"] = JsonValue.Bool(Doc != null);
                    if (ReportsDocument) reply["documentTitle"] = JsonValue.Str(Doc ?? "");
                }
                else
                {
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    Posts.Enqueue(body);
                    reply = Answer(JsonValue.Parse(body));
                    // A null answer means the request was a notification; it gets status 202 with
                    // an empty body, which is why bytes falls back to an empty array.
                    if (reply == null) status = 202;
                }
                byte[] bytes = reply == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.ToJson());
                c.Response.StatusCode = status;
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Notifications carry no id and get no reply; notifications/initialized also opens the
        /// gate. Requests echo their id. With Gate set, anything but initialize that arrives before
        /// that notification gets error -32006. Methods not matched below, such as ping, get an
        /// empty result object.
        /// </summary>
        private JsonValue Answer(JsonValue m)
        {
            string method = m["method"].AsString;
            if (m["id"].IsNull)
            {
                if (method == "notifications/initialized") _initialized = true;
                return null;
            }
            var frame = JsonValue.NewObject();
            frame["jsonrpc"] = JsonValue.Str("2.0");
            frame["id"] = m["id"];
            var result = JsonValue.NewObject();
            if (method != "initialize" && Gate && !_initialized)
            {
                var err = JsonValue.NewObject();
                err["code"] = JsonValue.Num(-32006);
                err["message"] = JsonValue.Str("Server not initialized");
                frame["error"] = err;
                return frame;
            }
            if (method == "initialize") result["protocolVersion"] = JsonValue.Str("2024-11-05");
            if (method == "tools/list")
            {
                var tool = JsonValue.NewObject();
                tool["name"] = JsonValue.Str("get_levels");
                // With Licensed false the tool list is empty.
                result["tools"] = Licensed ? JsonValue.Array(tool) : JsonValue.NewArray();
            }
            if (method == "tools/call")
            {
                var text = JsonValue.NewObject();
                text["type"] = JsonValue.Str("text");
                // For example, a get_levels call on port 5000 with Doc null reads "called
                // get_levels on 5000 NO_ACTIVE_DOCUMENT"; tests match on this text to tell which
                // upstream answered.
                text["text"] = JsonValue.Str("called " + m["params"]["name"].AsString + " on " + Port
                                             + (Doc == null ? " NO_ACTIVE_DOCUMENT" : ""));
                result["content"] = JsonValue.Array(text);
            }
            frame["result"] = result;
            return frame;
        }

        public void Dispose() { try { _listener.Close(); } catch { } }
    }

    /// <summary>drarera-bridge.exe run as the AI client runs it: a child process on stdio.</summary>
    internal sealed class BridgeRun : IDisposable
    {
        public readonly Process Process;
        public readonly string ConfigRoot;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly StringBuilder _stderr = new StringBuilder();

        public BridgeRun(IDictionary<string, string> env, params string[] args)
        {
            // A LOCALAPPDATA given in the caller's env becomes the config root, so instance files
            // written there are seen by the bridge; otherwise a fresh temp folder is used.
            ConfigRoot = env.ContainsKey("LOCALAPPDATA") ? env["LOCALAPPDATA"] : NewTempDir();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drarera-bridge.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe runs through the mono command. Arguments are joined with single
            // spaces and not quoted, so each argument must contain no space.
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false)
            };
            // The profile and selector inherited from the test process are removed, so each run
            // gets them only from env or from its arguments.
            psi.EnvironmentVariables.Remove("VELMETIX_PROFILE");
            psi.EnvironmentVariables.Remove("VELMETIX_PILOT_SELECTOR");
            // No run reaches a profile's default port: every URL points at a port nothing listens on.
            string dead = "http://127.0.0.1:" + Upstream.FreePort() + "/";
            foreach (var id in new[] { "PILOT", "CAD", "NAVIS", "INVENTOR" }) psi.EnvironmentVariables["VELMETIX_" + id + "_URL"] = dead;
            psi.EnvironmentVariables["LOCALAPPDATA"] = ConfigRoot;
            // Applied last, so a caller's URL or LOCALAPPDATA overrides the unreachable defaults
            // set just above.
            foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Process = Process.Start(psi);
            // The handlers are attached before BeginOutputReadLine, so no line is missed; null
            // Data marks the end of the stream and is not queued.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

        public void Send(string frame) { Process.StandardInput.WriteLine(frame); Process.StandardInput.Flush(); }

        /// <summary>The next stdout frame that matches, skipping others; fails after 20 s.</summary>
        public JsonValue Next(Func<JsonValue, bool> match)
        {
            string line;
            // The 20 s limit restarts with each line taken, and frames that don't match are
            // dropped for good, so a later Next cannot see them.
            while (_lines.TryTake(out line, 20000))
            {
                JsonValue v = JsonValue.Parse(line);
                if (match(v)) return v;
            }
            throw new TimeoutException("no matching frame; stderr:\n" + Stderr);
        }

        public JsonValue Reply(long id) { return Next(v => v["id"].AsLong == id); }

        /// <summary>Closes stdin and returns the exit code with every remaining stdout line.</summary>
        public int Close(out List<string> rest)
        {
            // Closing stdin is the bridge's signal to finish. The untimed WaitForExit after the
            // timed one waits until the redirected output is fully read, so the drain below gets
            // every line.
            Process.StandardInput.Close();
            if (!Process.WaitForExit(20000)) throw new TimeoutException("bridge did not exit (HasExited=" + Process.HasExited + "); stderr:\n" + Stderr);
            Process.WaitForExit();
            rest = new List<string>();
            string line;
            while (_lines.TryTake(out line)) rest.Add(line);
            return Process.ExitCode;
        }

        public void Dispose() { try { if (!Process.HasExited) Process.Kill(); } catch { } }

        /// <summary>One non-interactive run (selftest, no profile): exit code and stdout.</summary>
        public static int Run(IDictionary<string, string> env, out string stdout, params string[] args)
        {
            using (var run = new BridgeRun(env, args))
            {
                List<string> rest;
                int code = run.Close(out rest);
                // Stderr is appended after stdout, so callers' text checks cover both.
                stdout = string.Join("\n", rest) + run.Stderr;
                return code;
            }
        }

        public static JsonValue SelfTest(IDictionary<string, string> env, params string[] args)
        {
            // Everything stdout held after exit is parsed as one JSON document, and a nonzero exit
            // code fails the test.
            using (var run = new BridgeRun(env, args.Concat(new[] { "--selftest" }).ToArray()))
            {
                List<string> rest;
                Assert.Equal(0, run.Close(out rest));
                return JsonValue.Parse(string.Join("\n", rest));
            }
        }

        public static void WriteInstance(string configRoot, int port, string slot, string startedAt)
        {
            string dir = Path.Combine(configRoot, "PelveRio", "Pilot", "instances");
            Directory.CreateDirectory(dir);
            // The file is named after the port and records the test process's own id as the pid.
            File.WriteAllText(Path.Combine(dir, port + ".json"),
                "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"port\":" + port + ",\"claimedSlot\":\"" + slot
                + "\",\"startedAt\":\"" + startedAt + "\",\"version\":\"2025\"}");
        }
    }
}
