using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Protocol;
using Newtonsoft.Json;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Hosts the embedded HTTP MCP server inside the Revit process.
    /// Uses <see cref="HttpListener"/> rather than Kestrel because:
    ///   1) No NuGet dependencies to ship or version-conflict with Revit's bundled libs.
    ///   2) Designed for in-process hosting; no DI / Startup type leakage.
    ///   3) Cleaner Stop() handling — just Close() the listener.
    /// </summary>
    internal sealed class McpServerHost : IDisposable
    {
        private readonly PilotConfiguration _config;
        private readonly McpRequestRouter _router;
        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _acceptLoopTask;
        private McpServerState? _state;

        /// <summary>
        /// How many consecutive ports to try beyond the configured one when it's taken.
        /// This is what lets broker auto-discovery find Pilot connectors in every open
        /// Revit, even when several projects each host their own connector: the first
        /// one binds the configured port and each additional instance probes upward
        /// until it finds a free one.
        /// </summary>
        private const int ProbeRange = 16;

        /// <summary>
        /// Stops the accept loop if this many consecutive non-cancellation errors occur
        /// while the HTTP listener is still reporting active listening.
        /// </summary>
        private const int MaxConsecutiveAcceptErrors = 20;

        /// <summary>Backoff between transient accept errors while the listener is active.</summary>
        private const int AcceptErrorBackoffMs = 250;

        public event Action<McpServerState>? StateChanged;
        private readonly object _stateLock = new();

        public McpServerHost(PilotConfiguration config, ToolRegistry toolRegistry)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            if (toolRegistry == null) throw new ArgumentNullException(nameof(toolRegistry));
            _router = new McpRequestRouter(toolRegistry);
            _state = new McpServerState(McpServerStatus.Stopped, 0);
        }

        public McpServerState CurrentState
        {
            get { lock (_stateLock) { return _state!; } }
        }

        /// <summary>
        /// Bind an HttpListener and start the accept loop. Returns true on success.
        /// The accept loop itself is async.
        ///
        /// Bind strategy: starting from the configured port, walk up to <see cref="ProbeRange"/>
        /// consecutive ports until one binds. The bound port is what gets published to the discovery registry (InstanceRegistry),
        /// so the MCP clients (and the broker) always find the live instance regardless of which port the user originally configured.
        /// This is what enables multi-instance coexistence out of the box.
        /// </summary>
        public bool Start(UIApplication? uiApp = null)
        {
            // Start and Stop both take the lock only to claim the transition, then do the slow
            // bind or shutdown outside it, so a second caller sees Starting or Stopping and backs
            // off instead of blocking.
            lock (_stateLock)
            {
                // The lock is re-entrant on the same thread, so reading CurrentState here, which
                // locks again, does not deadlock.
                if (CurrentState.Status == McpServerStatus.Running)
                {
                    PilotLog.Debug("Start called but server is already running.");
                    return true;
                }
                if (CurrentState.Status == McpServerStatus.Starting || CurrentState.Status == McpServerStatus.Stopping)
                {
                    PilotLog.Warn($"Start called during transient state {CurrentState.Status}; ignoring.");
                    return false;
                }
                // The Starting state carries the configured port, because the real bound port is
                // known only after BindWithAutoPort returns.
                TransitionTo(new McpServerState(McpServerStatus.Starting, _config.Port));
            }

            try
            {
                // If this returns null, bindError is always set, which is why the null-forgiving
                // use below holds.
                var listener = BindWithAutoPort(out int boundPort, out string bindError);
                if (listener == null)
                {
                    PilotLog.Error(bindError!);
                    lock (_stateLock) { TransitionTo(new McpServerState(McpServerStatus.Error, _config.Port, bindError)); }
                    return false;
                }

                // These fields are assigned before the loop task starts, because AcceptLoopAsync
                // reads _listener on its first line.
                _listener = listener;
                _cts      = new CancellationTokenSource();
                // A new listener implies a new server process — old session ids are meaningless.
                _router.ResetSession();
                // Any document binding from the previous run is cleared before the new loop can
                // accept a request.
                DocumentGuard.Reset();

                // The token is captured here, so a later Stop that cancels _cts reaches this loop
                // even after CleanupListener nulls the field.
                _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));

                // Persist which port we actually bound to. This powers the broker's auto-discovery
                // and the multi-instance pool (velmetix-pilot-2..N).
                // It is a non-fatal best-effort write — the server keeps serving even if it fails.
                // Never abort Start() over this.
                try
                {
                    var version = PilotAppHost.CachedRevitVersion ?? "";
                    // An empty or null slot means no pool slot was claimed, and the log message
                    // below reports the plain default name instead.
                    var claimedSlot = InstanceRegistry.PublishAndClaim(boundPort, version, "", "");
                    DocumentGuard.TryBindFromActive(uiApp);
                    PilotLog.Info(string.IsNullOrEmpty(claimedSlot)
                        ? $"Connector started on port {boundPort} (default 'velmetix-pilot'; multi-instance pool full or unused)."
                        : $"Connector claimed multi-instance pool slot: velmetix-pilot-{claimedSlot} (port {boundPort}).");
                }
                catch (Exception ex)
                {
                    PilotLog.Warn("Discovery publish failed (server still running): " + ex.Message);
                }

                // Running is published only after the loop is already accepting, so a listener of
                // StateChanged may see requests arrive slightly before the Running notification.
                lock (_stateLock) { TransitionTo(new McpServerState(McpServerStatus.Running, boundPort)); }
                PilotLog.Info($"MCP server started on http://localhost:{boundPort}/ (preferred {_config.Port})");
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Error("Failed to start MCP server.", ex);
                // This runs when anything after the bind throws, so a bound listener is not left
                // holding the port while the state says Error.
                CleanupListener();
                lock (_stateLock) { TransitionTo(new McpServerState(McpServerStatus.Error, _config.Port, ex.Message)); }
                return false;
            }
        }

        /// <summary>
        /// Try to bind the configured port; if it's busy, walk up to <see cref="ProbeRange"/>
        /// consecutive ports in order. We attempt bind + Start() *inside* the loop, so two
        /// simultaneous Start() calls from two Revit instances cannot both succeed on the
        /// same port — exactly one wins per port, the loser advances. The returned port is
        /// the one Start() actually listens on, which the caller publishes for discovery.
        /// </summary>
        private HttpListener? BindWithAutoPort(out int boundPort, out string error)
        {
            boundPort = 0;
            // Every path that returns null assigns a real message, and the success path leaves
            // this unused, so the null is never read.
            error = null!;

            int startPort = _config.Port;
            // Inclusive upper bound, clamped against the valid port range so an
            // unusual configured port (e.g. 65530) doesn't ask us to bind 65545.
            int endPortInclusive = Math.Min(startPort + ProbeRange - 1, 65535);

            for (int candidate = startPort; candidate <= endPortInclusive; candidate++)
            {
                // Each port gets a fresh listener, because a listener whose Start failed is closed
                // and cannot be reused.
                var listener = new HttpListener();

                try
                {
                    // Bind BOTH loopback forms: many clients (Node's fetch/undici) resolve
                    // "localhost" to IPv6 ::1 first, and a listener on http://localhost:PORT/
                    // alone may not answer them; a Node-based probe would then miss the
                    // Connector and report Revit as not running.
                    listener.Prefixes.Add($"http://localhost:{candidate}/");
                    listener.Prefixes.Add($"http://127.0.0.1:{candidate}/");

                    try
                    {
                        // Start is the call that actually claims the port, so a port conflict
                        // between two instances surfaces here and not at Prefixes.Add.
                        listener.Start();
                    }
                    catch (HttpListenerException)
                    {
                        // 127.0.0.1 prefix can be refused (URL ACL shape differs from localhost) —
                        // retry with just the localhost prefix before giving up on this port.
                        try { listener.Close(); } catch { }
                        listener = new HttpListener();
                        listener.Prefixes.Add($"http://localhost:{candidate}/");
                        // If this retry also throws, the outer catch classifies its error code, so
                        // a busy port still moves on to the next candidate.
                        listener.Start();
                        PilotLog.Warn($"Bound http://localhost:{candidate}/ only — the 127.0.0.1 prefix was refused (URL ACL?).");
                    }

                    boundPort = candidate;
                    if (candidate != startPort)
                        PilotLog.Info($"Preferred port {startPort} busy — auto-bound to {candidate} (multi-instance).");
                    return listener;
                }
                catch (HttpListenerException ex)
                {
                    try { listener.Close(); } catch { }
                    // Only an already-registered port moves the probe onward; any other failure
                    // ends the whole search, because a higher port would most likely fail the same
                    // way.
                    if (ex.ErrorCode == 183) // ERROR_ALREADY_EXISTS — port taken by a sibling Revit
                        continue;
                    // Error code 5 is access denied, which is usually a URL ACL refusal rather
                    // than a port conflict.
                    error = ex.ErrorCode == 5
                        ? $"Access denied binding to port {candidate}. Try a different port or run Revit as administrator."
                        : $"Failed to bind HTTP listener: {ex.Message} (code {ex.ErrorCode})";
                    return null;
                }
                catch (Exception ex)
                {
                    try { listener.Close(); } catch { }
                    error = ex.Message;
                    return null;
                }
            }

            // The bracketed tag at the start of this message is part of the text that callers
            // receive.
            error =
                $"[OTHER_REVIT]Ports {startPort}-{endPortInclusive} are all in use. " +
                "Several Revit instances may already be hosting Pilot connectors, or another application is holding these ports. " +
                "Change the Server Port in Settings to a free range.";
            return null;
        }

        /// <summary>Stop accept loop, close listener, remove the discovery entry.</summary>
        public void Stop()
        {
            lock (_stateLock)
            {
                // Stop is idempotent: it returns when already Stopped, but it still runs from
                // Error or Starting, so a failed start is cleaned up too.
                if (CurrentState.Status == McpServerStatus.Stopped) return;
                TransitionTo(new McpServerState(McpServerStatus.Stopping, CurrentState.Port));
            }

            try
            {
                // Cancel comes before Stop so that the exception from the pending GetContextAsync
                // meets a cancelled token and the loop breaks quietly instead of logging an error.
                _cts?.Cancel();
                _listener?.Stop();
                // The wait is capped at two seconds so Revit is never blocked for long; a loop
                // still running after that keeps only its own local copy of the listener.
                try { _acceptLoopTask?.Wait(TimeSpan.FromSeconds(2)); }
                catch (Exception ex) { PilotLog.Debug("Accept loop wait threw on shutdown: " + ex.Message); }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Error during server stop: " + ex.Message);
            }
            finally
            {
                CleanupListener();
                // The discovery entry is removed even when shutdown threw, so a broker does not
                // keep routing to a dead port.
                try { InstanceRegistry.Remove(); } catch { /* best-effort */ }
                try { DocumentGuard.Reset(); } catch { /* best-effort */ }

                lock (_stateLock) { TransitionTo(new McpServerState(McpServerStatus.Stopped, 0)); }
                PilotLog.Info("MCP server stopped.");
            }
        }

        public void Dispose() => Stop();

        // Accept loop — long-running Task that hands each request off without blocking Revit's UI thread.
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // A local copy is taken because CleanupListener nulls _listener during Stop while this
            // loop may still be running.
            var listener = _listener!;
            int consecutiveErrors = 0;
            while (!ct.IsCancellationRequested && listener != null && listener.IsListening)
            {
                HttpListenerContext? context = null;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                    // The error counter resets only on a successful accept, so the cap of 20
                    // counts consecutive failures, not the total.
                    consecutiveErrors = 0;
                }
                catch (HttpListenerException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    PilotLog.Warn("Accept loop: listener was disposed; exiting.");
                    break;
                }
                catch (Exception ex)
                {
                    // If the listener is still bound here, this is a transient fault in a single accept:
                    // log, back off briefly, and keep accepting — up to the consecutive-error cap below.
                    if (listener == null || !listener.IsListening)
                    {
                        PilotLog.Error("Accept loop: listener stopped listening after an error; exiting.", ex);
                        break;
                    }
                    consecutiveErrors++;
                    PilotLog.Warn($"Accept loop transient error {consecutiveErrors}/{MaxConsecutiveAcceptErrors}: {ex.Message}");
                    if (consecutiveErrors >= MaxConsecutiveAcceptErrors)
                    {
                        PilotLog.Error($"Accept loop: {consecutiveErrors} consecutive errors; giving up.", ex);
                        break;
                    }
                    // The backoff honours the token, so Stop is not held up by a 250 ms sleep.
                    try { await Task.Delay(AcceptErrorBackoffMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                // Each request runs on its own task, so one slow tool call does not block further
                // accepts; the handler catches its own faults, so this task is never awaited.
                _ = Task.Run(() => HandleRequestSafelyAsync(context!, ct), ct);
            }

            // The loop ended on its own, which is only ever expected during Stop(). Anything else
            // means the listener was pulled out from under the running Connector, so surface
            // an error state instead of leaving it claiming to be running.
            if (!ct.IsCancellationRequested)
            {
                lock (_stateLock)
                {
                    // Only a Running state is overwritten here, so a Stopping set by a concurrent
                    // Stop is left as it is.
                    if (_state!.Status == McpServerStatus.Running)
                    {
                        TransitionTo(new McpServerState(McpServerStatus.Error, _state.Port,
                            "The connection listener stopped unexpectedly. Restart the Connector from the ribbon."));
                    }
                }
            }

            PilotLog.Debug("Accept loop exited.");
        }

        private async Task HandleRequestSafelyAsync(HttpListenerContext context, CancellationToken ct)
        {
            try
            {
                await HandleRequestAsync(context, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PilotLog.Error("Unhandled error in request handler.", ex);
                // If the handler had already started writing the response, this write fails and is
                // silently swallowed.
                TryWriteErrorResponse(context, 500, "Internal server error");
            }
        }

        /// <summary>
        /// A browser page can reach this Connector on localhost, and a hostile site would try
        /// to use it that way. So the Origin — when one is sent at all — must be a LOOPBACK
        /// origin (any scheme/port). Non-browser callers send no Origin header and are unaffected.
        /// </summary>
        private static bool IsLoopbackOrigin(string origin)
        {
            // Values such as "null", which sandboxed pages send, do not parse as an absolute URI
            // and are rejected.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
            string host = uri.Host;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            // This accepts 127.x.x.x and [::1]; a hostname that only resolves to loopback, other
            // than localhost, is not accepted.
            return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
        }

        private async Task HandleRequestAsync(HttpListenerContext context, CancellationToken ct)
        {
            var request  = context.Request;
            var response = context.Response;

            // Origin gate (see IsLoopbackOrigin). Foreign Origin → 403 with no CORS headers.
            var origin = request.Headers["Origin"];
            // An empty or absent Origin skips the gate completely, so only requests from browsers
            // are filtered.
            if (!string.IsNullOrEmpty(origin))
            {
                if (!IsLoopbackOrigin(origin))
                {
                    PilotLog.Warn("Rejected request from foreign origin '" + origin + "'.");
                    response.StatusCode = 403;
                    response.Close();
                    return;
                }
                // The caller's origin is echoed back rather than sent as a wildcard, and Vary
                // keeps caches from reusing the answer for a different origin.
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
            }
            response.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, Mcp-Session-Id");

            // A preflight is answered before the GET and POST handling, and after the origin gate,
            // so a foreign site's preflight gets 403 instead.
            if (request.HttpMethod == "OPTIONS")
            {
                response.StatusCode = 204;
                response.Close();
                return;
            }

            // Answer a plain GET with a small server-identity JSON, whatever the path. This
            // serves a browser GET probe or a raw diagnostic curl.
            if (request.HttpMethod == "GET")
            {
                await WriteHealthResponseAsync(response).ConfigureAwait(false);
                return;
            }

            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                response.Close();
                return;
            }

            string body;
            try
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                // The body is always decoded as UTF-8, whatever charset the request declares.
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Failed to read request body: " + ex.Message);
                TryWriteErrorResponse(context, 400, "Bad request body");
                return;
            }

            PilotLog.Debug("--> " + Truncate(body, 500));

            JsonRpcMessage rpcRequest;
            try
            {
                rpcRequest = JsonConvert.DeserializeObject<JsonRpcMessage>(body)
                             ?? throw new InvalidOperationException("Empty JSON message.");
            }
            catch (Exception ex)
            {
                PilotLog.Warn("JSON parse error: " + ex.Message);
                // The id is null because no id could be read from a body that failed to parse; the
                // parse error still goes back with HTTP 200, as JSON-RPC expects.
                var parseErr = JsonRpcMessage.CreateError(null, -32700, "Parse error: " + ex.Message);
                await WriteJsonResponseAsync(response, parseErr).ConfigureAwait(false);
                return;
            }

            var rpcResponse = await _router.RouteAsync(rpcRequest).ConfigureAwait(false);
            if (rpcResponse == null)
            {
                // Notification - respond with 202 Accepted, no body (per Streamable HTTP spec).
                response.StatusCode = 202;
                response.ContentLength64 = 0;
                response.Close();
                return;
            }

            await WriteJsonResponseAsync(response, rpcResponse).ConfigureAwait(false);
        }

        private static async Task WriteJsonResponseAsync(HttpListenerResponse response, JsonRpcMessage message)
        {
            var json  = JsonConvert.SerializeObject(message);
            var bytes = Encoding.UTF8.GetBytes(json);

            response.StatusCode       = 200;
            response.ContentType      = "application/json; charset=utf-8";
            response.ContentLength64  = bytes.Length;

            PilotLog.Debug("<-- " + Truncate(json, 500));

            try
            {
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            finally
            {
                // The response is closed even if the write fails, so the client connection is not
                // left open.
                try { response.Close(); } catch { /* already closed */ }
            }
        }

        /// <summary>
        /// Plain-JSON liveness document returned for every GET, so a browser GET of
        /// http://localhost:14261/ gets a readable answer instead of an error.
        /// </summary>
        private static async Task WriteHealthResponseAsync(HttpListenerResponse response)
        {
            // Hand-built JSON for a small response. Dynamic string values go through
            // JsonStr so they are escaped correctly.
            string json =
                "{"
                + "\"server\":\"VELMETIX Pilot AI\","
                + "\"ok\":true,"
                + "\"pid\":" + SafePid() + ","
                + "\"hasActiveDocument\":" + (PilotDocState.HasDocument ? "true" : "false") + ","
                + "\"documentTitle\":" + JsonStr(PilotDocState.Title) + ","
                + "\"slot\":" + JsonStr(SafeSlot()) + ","
                + "\"note\":\"POST JSON-RPC requests to this URL.\""
                + "}";

            // UTF-8 encode for byte-length accuracy; the document title may hold non-ASCII characters.
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            // The byte count, not the string length, sets ContentLength64; for example "é" is one
            // char but two UTF-8 bytes.
            response.StatusCode      = 200;
            response.ContentType     = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;

            try
            {
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            finally
            {
                try { response.Close(); } catch { /* already closed */ }
            }
        }

        /// <summary>JSON-quote a string for inlining into WriteHealthResponseAsync's hand-built body.</summary>
        private static string JsonStr(string? s)
        {
            // Null and empty both become "", so the health document always stays valid JSON.
            if (string.IsNullOrEmpty(s)) return "\"\"";
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static string SafePid()
        {
            try { return System.Diagnostics.Process.GetCurrentProcess().Id.ToString(); }
            catch { return "0"; }
        }

        private static string SafeSlot()
        {
            try { return InstanceRegistry.GetCurrentSlot() ?? ""; }
            catch { return ""; }
        }

        private static void TryWriteErrorResponse(HttpListenerContext context, int statusCode, string message)
        {
            try
            {
                var response = context.Response;
                response.StatusCode = statusCode;
                var bytes = Encoding.UTF8.GetBytes(message);
                response.ContentLength64 = bytes.Length;
                // The message is written as plain text with no content type, unlike the JSON
                // replies.
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch { /* swallow */ }
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Truncate(body, 500) on a 1200-char body logs the first 500 chars followed by "...
            // (1200 chars total)".
            return s.Length <= max ? s : s.Substring(0, max) + $"... ({s.Length} chars total)";
        }

        private void TransitionTo(McpServerState newState)
        {
            // The caller must hold _stateLock; every call site wraps this method in it.
            _state = newState;
            PilotLog.Debug($"State -> {newState}");
            // Notify on a background thread to avoid blocking Revit's UI thread.
            var snapshot = newState;
            // The handler is copied once so that a subscriber removed during dispatch cannot null
            // the reference between the check and the call.
            var handler  = StateChanged;
            if (handler != null)
            {
                // Notifications run on the thread pool, so two quick transitions can reach
                // subscribers out of order; compare Timestamp when order matters.
                _ = Task.Run(() =>
                {
                    try { handler(snapshot); }
                    catch (Exception ex) { PilotLog.Warn("StateChanged handler threw: " + ex.Message); }
                });
            }
        }

        private void CleanupListener()
        {
            try { _cts?.Dispose(); } catch { /* idempotent */ }
            try { _listener?.Close(); } catch { /* idempotent */ }
            _cts           = null;
            _listener      = null;
            // The task is forgotten, not awaited, because Stop has already waited a bounded time
            // for it.
            _acceptLoopTask = null;
        }
    }
}
