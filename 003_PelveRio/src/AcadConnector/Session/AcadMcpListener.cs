using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector.Core;
using PelveRio.AcadConnector.Protocol;

namespace PelveRio.AcadConnector.Session
{
    /// <summary>
    /// HTTP 세션 서버: AutoCAD 인프로세스에서 loopback {port}로 리스닝.
    /// 다중 세션 대응 — 각 인스턴스는 자기 HttpListener를 운영하며 빈 포트를 자동 탐색.
    ///
    /// MCP HTTP 응답 규약: POST 요청 본문은 JSON-RPC, 응답 본문은 일반 JSON.
    /// GET 요청에는 health JSON을 반환. 핵심은 Roslyn 실행 경로.
    /// </summary>
    internal sealed class AcadMcpListener
    {
        /// <summary>
        /// With the default base the probe covers ports 7900 through 7915.
        /// </summary>
        private const int PreferredPort = 7900;
        private const int ProbeRange = 16;

        // Loopback-only. 127.0.0.1 and http://localhost:{port} are distinct URL-prefix
        // namespaces, so Start() binds BOTH under the same port (see StartLoopbackListener).
        private HttpListener _http;
        private Thread _acceptThread;
        private volatile bool _running;
        private readonly ToolRegistry _registry;

        public int Port { get; private set; }
        public bool IsRunning => _running;

        /// <summary>The registry slot claimed for this instance (see CadInstanceRegistry),
        /// or null if registry I/O failed at startup.</summary>
        public string ClaimedSlot { get; private set; }

        public AcadMcpListener()
        {
            _registry = new ToolRegistry();
            _registry.DiscoverTools();
        }

        public bool Start()
        {
            if (_running) return true;
            // A configured port replaces 7900 as the base, and the same 16-port window follows it.
            int startBase = ConnectorHost.Config != null ? ConnectorHost.Config.Port : PreferredPort;
            // Only HttpListenerException moves on to the next port; any other failure ends the
            // search.
            for (int p = startBase; p < startBase + ProbeRange; p++)
            {
                try
                {
                    var http = StartLoopbackListener(p);
                    _http = http;
                    Port = p;
                    // Set before the thread starts, because AcceptLoop exits as soon as it reads
                    // false.
                    _running = true;
                    // A background thread never keeps the AutoCAD process alive on exit.
                    _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "VelmetixCadMcp" };
                    _acceptThread.Start();
                    // The listener is live from here. Failures of the cache write or the slot
                    // claim below are ignored and Start still returns true; a failed claim leaves
                    // ClaimedSlot null.
                    PocLog.Info($"MCP listener started on http://localhost:{p}/");

                    // Cache the tools catalog.
                    try { CadToolsCacheWriter.WriteCache(_registry.GetToolsJson()); }
                    catch { }

                    // Claim a discovery slot so other clients can find this drawing.
                    try { ClaimedSlot = CadInstanceRegistry.PublishAndClaim(p); }
                    catch { }
                    return true;
                }
                catch (HttpListenerException hex)
                {
                    PocLog.Warn($"Port {p} unavailable ({hex.ErrorCode}); trying next.");
                    continue;
                }
                catch (Exception ex)
                {
                    PocLog.Error("Listener start failed.", ex);
                    return false;
                }
            }
            // The bracketed range is inclusive, e.g. [7900..7915].
            PocLog.Error($"No free port in [{startBase}..{startBase + ProbeRange - 1}].");
            return false;
        }

        // Bind BOTH loopback spellings under the port. If 127.0.0.1 is refused (URL ACL),
        // fall back to localhost-only.
        private static HttpListener StartLoopbackListener(int p)
        {
            var both = new HttpListener();
            both.Prefixes.Add($"http://localhost:{p}/");
            both.Prefixes.Add($"http://127.0.0.1:{p}/");
            // Start fails as a whole if either prefix is refused, so the listener never runs with
            // only part of its prefixes.
            try { both.Start(); return both; }
            catch (HttpListenerException)
            {
                // Never reuse the instance the exception escaped.
                try { both.Close(); } catch { }
            }

            var localhostOnly = new HttpListener { Prefixes = { $"http://localhost:{p}/" } };
            // If this also throws, the HttpListenerException reaches Start and the port counts as
            // unavailable.
            localhostOnly.Start();
            PocLog.Warn($"Bound http://localhost:{p}/ only — the 127.0.0.1 prefix was refused (URL ACL?).");
            return localhostOnly;
        }

        public void Stop()
        {
            // Cleared before stopping, so the exception GetContext then throws ends AcceptLoop
            // instead of looping again.
            _running = false;
            try { if (_http != null) { _http.Stop(); _http.Close(); } } catch { }
            _http = null;
            // Release the registry slot so the freed index can be reused by a future instance.
            try { CadInstanceRegistry.Remove(); } catch { }
            PocLog.Info("MCP listener stopped.");
        }

        private void AcceptLoop()
        {
            while (_running && _http != null)
            {
                HttpListenerContext ctx;
                // GetContext blocks until a request arrives. Any exception, including the one Stop
                // causes, ends the loop.
                try { ctx = _http.GetContext(); }
                catch { break; }
                // Each request runs on the thread pool, so handlers run concurrently; Handle
                // catches its own errors.
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                // Plain GET returns a 200 health JSON. MCP itself only POSTs JSON-RPC.
                if (ctx.Request.HttpMethod == "GET")
                {
                    // GET is answered before the Origin check.
                    WriteText(ctx, 200, HealthBody(), "application/json");
                    return;
                }

                // Refuse browser requests whose Origin is not a loopback host
                // (cross-origin / DNS-rebinding guard). Requests without Origin pass.
                var origin = ctx.Request.Headers["Origin"];
                // Requests without an Origin header, as non-browser clients send them, skip the
                // check.
                if (!string.IsNullOrEmpty(origin))
                {
                    if (!IsLoopbackOrigin(origin))
                    {
                        WriteText(ctx, 403, "Forbidden: cross-origin requests are not allowed.");
                        return;
                    }
                    // Loopback origin: let it read the response.
                    try
                    {
                        // The exact origin is echoed rather than a wildcard. Vary stops caches
                        // from reusing the response for another origin.
                        ctx.Response.AddHeader("Access-Control-Allow-Origin", origin);
                        ctx.Response.AddHeader("Vary", "Origin");
                    }
                    catch { }
                }

                string body;
                // The body is decoded as UTF-8 whatever charset the request declares.
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = sr.ReadToEnd();

                // An empty body or one that is not a JSON object throws here and ends in the
                // -32603 error reply.
                JObject req = JObject.Parse(body);
                var method = (string)req["method"];
                var id = req["id"];
                // Only an id-less request whose method starts with notifications/ gets the
                // bodiless reply. Other id-less requests still get a result.
                if (id == null && method != null && method.StartsWith("notifications/"))
                {
                    // JSON-RPC notification: no response body is expected.
                    ctx.Response.StatusCode = 202;
                    // Answered with 202 and no body.
                    ctx.Response.Close();
                    return;
                }
                // Unknown methods still produce a result carrying _unhandled, not a JSON-RPC
                // error.
                var result = Route(method, req["params"] as JObject);
                var resp = new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["result"] = result,
                };
                WriteJson(ctx, resp);
            }
            catch (Exception ex)
            {
                PocLog.Error("Request handling failed.", ex);
                try
                {
                    // The request id is not carried into error replies, since the failure may
                    // happen before it was read.
                    var err = new JObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = null,
                        ["error"] = new JObject { ["code"] = -32603, ["message"] = ex.Message },
                    };
                    WriteJson(ctx, err);
                }
                catch { /* 클라이언트가 끊김 */ }
            }
        }

        private JObject Route(string method, JObject prms)
        {
            switch (method)
            {
                // Only the tools capability is advertised, with a fixed protocol version.
                case "initialize":
                    // MCP handshake — a tools-only server.
                    return new JObject
                    {
                        ["protocolVersion"] = "2024-11-05",
                        ["capabilities"] = new JObject { ["tools"] = new JObject() },
                        ["serverInfo"] = new JObject { ["name"] = "velmetix-cad", ["version"] = ConnectorHost.Version },
                    };

                case "ping":
                    return new JObject();

                // Unlicensed clients see an empty tool list instead of an error.
                case "tools/list":
                    // Return empty tool list when unlicensed so the client doesn't
                    // see tools it can't use, but keeps the transport connected.
                    return new JObject { ["tools"] = LicenseAllowsRequest() ? _registry.GetToolsJson() : new JArray() };

                case "tools/call":
                    return CallTool(prms);

                default:
                    return new JObject { ["_unhandled"] = method };
            }
        }

        /// <summary>
        /// Returns true when the license gate is activated. If it is not and the gate has not
        /// been checked yet, the check is run once first. When activated, a stale license is
        /// refreshed before allowing the request.
        /// </summary>
        private static bool LicenseAllowsRequest()
        {
            // A throwing check or refresh is swallowed. Before activation that reads as not
            // activated; after activation the request is still allowed.
            if (!PelveRio.AcadConnector.Licensing.LicenseGate.IsActivated)
            {
                // Run the license check once if the gate hasn't run yet, so a client that calls
                // tools/list or tools/call directly is not told "not activated" forever.
                if (!PelveRio.AcadConnector.Licensing.LicenseGate.IsChecked)
                {
                    // Runs only while the gate has never been checked, so a failed check is not
                    // repeated on every request.
                    try { PelveRio.AcadConnector.Licensing.LicenseGate.RunCheck(); } catch { }
                }
                return PelveRio.AcadConnector.Licensing.LicenseGate.IsActivated;
            }
            try { PelveRio.AcadConnector.Licensing.LicenseGate.RefreshIfStale(); } catch { }
            return true;
        }

        private JObject CallTool(JObject prms)
        {
            // A missing params object gives a null tool name and an empty arguments object.
            var name = (string)prms?["name"];
            var args = prms?["arguments"] as JObject ?? new JObject();

            object val;
            bool isError = false;
            if (!LicenseAllowsRequest())
            {
                val = new
                {
                    ok = false,
                    blocked = true,
                    error = "VELMETIX Tools is not activated on this machine. In AutoCAD/Civil 3D, open the VELMETIX Tools ribbon and click Activate (or run the VELMETIX_ABOUT command) to enter your license key.",
                };
                // The license block is reported as tool content with isError true, not as a
                // JSON-RPC error.
                return new JObject
                {
                    ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = JsonConvert.SerializeObject(val, Formatting.Indented) } },
                    ["isError"] = true
                };
            }
            try
            {
                // Blocks this pool thread until the tool completes or throws. Only the exception
                // message reaches the client.
                val = _registry.InvokeAsync(name, args).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                val = new { ok = false, error = ex.Message };
                isError = true;
            }

            // MCP가 기대하는 content 배열 포맷 + ok/error 정보를 텍스트에 포함
            var responseText = JsonConvert.SerializeObject(val, Formatting.Indented);
            // Results and errors alike are serialized into a single text item.
            return new JObject
            {
                ["content"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "text",
                        ["text"] = responseText
                    }
                },
                ["isError"] = isError
            };
        }

        private static void WriteJson(HttpListenerContext ctx, JObject obj)
        {
            var body = JsonConvert.SerializeObject(obj, Formatting.None);
            // Always HTTP 200; errors travel inside the JSON-RPC body.
            WriteText(ctx, 200, body, "application/json");
        }

        /// <summary>
        /// Health payload for GET requests. MCP itself only POSTs JSON-RPC.
        /// </summary>
        private static string HealthBody()
        {
            // Hand-built JSON. The title is the only free-text value, and it goes through JsonStr
            // for escaping.
            return "{\"server\":\"VELMETIX CAD Pilot\",\"ok\":true," +
                "\"pid\":" + SafePid() + "," +
                "\"hasActiveDocument\":" + (CadDocState.HasDocument ? "true" : "false") + "," +
                "\"documentTitle\":" + JsonStr(CadDocState.Title) + "," +
                "\"note\":\"POST JSON-RPC requests to this URL.\"}";
        }

        private static string SafePid()
        {
            // Reports 0 if the process id can't be read.
            try { return System.Diagnostics.Process.GetCurrentProcess().Id.ToString(); }
            catch { return "0"; }
        }

        /// <summary>Minimal JSON string-literal encoder.</summary>
        private static string JsonStr(string s)
        {
            // Null and empty both encode as "".
            if (string.IsNullOrEmpty(s)) return "\"\"";
            var sb = new System.Text.StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static void WriteText(HttpListenerContext ctx, int status, string text, string mime = "text/plain")
        {
            // ContentLength64 counts UTF-8 bytes, not characters: "é" is one char but two bytes.
            var data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = mime + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            // Closing the output stream completes the response.
            ctx.Response.OutputStream.Close();
        }

        /// <summary>
        /// Origin 헤더가 loopback 호스트(localhost, 127.0.0.1, ::1)를 가리키는지 판정.
        /// </summary>
        private static bool IsLoopbackOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return true; // same-origin 또는 curl/Postman
            // Origin is an absolute URL: scheme://host[:port]. Only the host is relevant.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
            // Reached only for absolute URLs. A value like the literal "null" that browsers send
            // for opaque origins was refused above.
            var host = u.Host;
            return u.IsLoopback || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   host == "127.0.0.1" || host == "::1";
        }
    }
}
