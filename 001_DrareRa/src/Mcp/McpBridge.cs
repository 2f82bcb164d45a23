/*
 * Reads one newline-delimited JSON-RPC frame at a time, resolves an upstream target for that frame
 * and forwards it through HttpTransport.PostAsync, sending the upstream reply back through the
 * sink; tools/call replies also get Advisor text attached. When forwarding fails, a request (but
 * not a notification) gets an answer built here, so the host's session survives while the
 * connector is down. PostWithReinitAsync and the RunPollLoopAsync liveness loop share
 * _upstreamInitialized and _lastInitialize. A not-initialized reply or a down-to-up edge clears
 * the flag, and EnsureUpstreamInitializedAsync replays the cached initialize under _initGate
 * before tools are refreshed and the host is told the list changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// <summary>
    /// The MCP proxy: newline-delimited JSON-RPC over <see cref="IFrameSink"/>, forwarded to whichever
    /// instance the resolver picks. Upstream failures become a valid tool result or JSON-RPC error
    /// rather than a bridge-originated exception.
    /// </summary>
    public sealed class McpBridge
    {
        /// <summary>
        /// Used when the host's initialize names no protocolVersion, in both the offline initialize
        /// answer and the synthetic initialize.
        /// </summary>
        private const string ProtocolVersion = "2024-11-05";

        private readonly ConnectorProfile _profile;
        private readonly HttpTransport _http;
        private readonly TargetResolver _resolver;
        private readonly InstanceRegistry _instances;
        private readonly ToolCatalog _tools;
        private readonly Advisor _advisor;
        private readonly BridgeLog _log;
        private readonly IFrameSink _sink;

        /// <summary>
        /// Raw text of the host's most recent initialize frame, replayed verbatim on a
        /// re-handshake; null until the host sends one.
        /// </summary>
        private string _lastInitialize;
        /// <summary>
        /// Last liveness state seen by the poll loop, used only to detect the up and down edges.
        /// </summary>
        private bool _upstreamUp;
        /// <summary>
        /// Whether a handshake has completed against the upstream since the last reset. A
        /// not-initialized reply and either poll edge clear it.
        /// </summary>
        private bool _upstreamInitialized;
        /// <summary>
        /// Single-permit gate so that concurrent callers needing a re-handshake replay initialize
        /// only once.
        /// </summary>
        private readonly SemaphoreSlim _initGate = new SemaphoreSlim(1, 1);

        public McpBridge(ConnectorProfile profile, TargetResolver resolver, InstanceRegistry instances,
            HttpTransport http, ToolCatalog tools, Advisor advisor, BridgeLog log, IFrameSink sink)
        {
            _profile = profile;
            _resolver = resolver;
            _instances = instances;
            _http = http;
            _tools = tools;
            _advisor = advisor;
            _log = log;
            _sink = sink;
        }

        public async Task HandleLineAsync(string line)
        {
            if (line == null) return;
            line = line.Trim();
            if (line.Length == 0) return;

            JsonValue msg;
            if (!JsonValue.TryParse(line, out msg) || !msg.IsObject)
            {
                _log.Warn("dropping a frame that is not a JSON object");
                return;
            }

            // A frame whose id is missing or null is a notification: it never gets a response, not
            // even an error.
            bool isNotification = msg["id"].IsNull;
            string method = msg["method"].AsString ?? "";
            JsonValue id = msg["id"];

            // Cached before forwarding, so a later re-handshake can replay the host's own
            // initialize instead of the synthetic one.
            if (method == "initialize") _lastInitialize = line;

            // Resolve first, once per frame.
            UpstreamTarget target;
            // A failed resolution is not fatal here: with a null target, PostAsync throws
            // InvalidOperationException, and the catch below builds an offline answer.
            try
            {
                target = await _resolver.ResolveAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Debug("target resolution failed for " + method + ": " + ex.Message);
                target = null;
            }

            // The bridge's own tool is matched before any forwarding and answered here whatever
            // the target is.
            if (method == "tools/call" && msg["params"]["name"].AsString == _tools.BridgeToolName)
            {
                await HandleBridgeToolAsync(id, isNotification).ConfigureAwait(false);
                return;
            }
            // tools/list takes its own path so the bridge tools can be spliced in and the cached
            // list can stand in when upstream fails.
            if (method == "tools/list")
            {
                await HandleToolsListAsync(target, line, id).ConfigureAwait(false);
                return;
            }

            try
            {
                // General calls get 30 seconds. tools/list uses 12 and handshake traffic uses 8.
                string response = await PostWithReinitAsync(target, line, 30000).ConfigureAwait(false);
                if (response != null && !isNotification)
                {
                    JsonValue respObj;
                    // A body that is not JSON is passed through untouched, and no advisory is
                    // attached.
                    if (!JsonValue.TryParse(response, out respObj))
                    {
                        _log.Warn("upstream returned a body that is not JSON; passing it through unchanged");
                        _sink.Send(response);
                        return;
                    }
                    // Only tool results are annotated. A "no active document" result gets the
                    // no-document advisory for the target's port (-1 without a target); any other
                    // result gets the advisory for the resolver's current routing.
                    if (method == "tools/call")
                    {
                        if (Advisor.IsNoActiveDocumentResult(respObj, _profile))
                        {
                            string advisory = await _advisor.NoDocumentAdvisoryAsync(target != null ? target.Port : -1).ConfigureAwait(false);
                            Advisor.Attach(respObj, advisory);
                        }
                        else
                        {
                            Advisor.Attach(respObj, _advisor.AutoPickAdvisory(_resolver.Routing));
                        }
                    }
                    _sink.Send(respObj.ToJson());
                    return;
                }
                // A request that gets a 202 or an empty body is treated as a failure, so the catch
                // still sends the host a local answer. An empty reply to a notification is simply
                // done.
                if (response == null)
                {
                    if (isNotification) return;
                    throw new InvalidOperationException("empty upstream response");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the empty-response exception above, ends here. Requests
                // get a method-specific local answer.
                if (isNotification) return;   // a notification never gets an error answer
                _log.Debug("upstream unreachable for " + method + ": " + ex.Message);
                AnswerLocally(method, id, msg);
            }
        }

        /// <summary>Offline answers — synthesised, so the host keeps its session and the handshake completes.</summary>
        private void AnswerLocally(string method, JsonValue id, JsonValue request)
        {
            // The initialize answer advertises tools.listChanged so the host accepts the
            // list_changed notifications sent later. It echoes the host's requested
            // protocolVersion when one was given.
            switch (method)
            {
                case "initialize":
                {
                    JsonValue capabilities = JsonValue.NewObject();
                    JsonValue tools = JsonValue.NewObject(); tools["listChanged"] = JsonValue.Bool(true);
                    capabilities["tools"] = tools;
                    JsonValue serverInfo = JsonValue.NewObject();
                    serverInfo["name"] = JsonValue.Str(_profile.BridgeServerName);
                    serverInfo["version"] = JsonValue.Str("1.0.0");
                    JsonValue result = JsonValue.NewObject();
                    string asked = request["params"]["protocolVersion"].AsString;
                    result["protocolVersion"] = JsonValue.Str(string.IsNullOrEmpty(asked) ? ProtocolVersion : asked);
                    result["capabilities"] = capabilities;
                    result["serverInfo"] = serverInfo;
                    result["instructions"] = JsonValue.Str(_profile.Instructions);
                    SendResult(id, result);
                    return;
                }
                case "ping":
                    SendResult(id, JsonValue.NewObject());
                    return;
                // A tool call gets a result flagged isError carrying the offline text, rather than
                // a JSON-RPC error, so the text reaches the model.
                case "tools/call":
                {
                    JsonValue content = JsonValue.NewObject();
                    content["type"] = JsonValue.Str("text");
                    content["text"] = JsonValue.Str(_advisor.OfflineToolCallText(_resolver));
                    JsonValue result = JsonValue.NewObject();
                    result["content"] = JsonValue.Array(content);
                    result["isError"] = JsonValue.Bool(true);
                    SendResult(id, result);
                    return;
                }
                default:
                    // Every other method gets error -32000, naming the selector when one is
                    // configured and the fixed URL otherwise.
                    SendError(id, -32000, _profile.ProductName + " not reachable on " +
                        (_resolver.HasSelector ? "selector " + _resolver.Selector : _resolver.FixedTarget.Url) + ".");
                    return;
            }
        }

        /// <summary>
        /// Only a parsed reply whose result.tools is an array is forwarded. A non-empty array gets
        /// the bridge tools appended, and an empty array goes out as upstream sent it. Any failure,
        /// non-JSON body or missing array falls through to the cached list plus bridge tools,
        /// answered under the host's id.
        /// </summary>
        private async Task HandleToolsListAsync(UpstreamTarget target, string rawRequest, JsonValue id)
        {
            try
            {
                string response = await PostWithReinitAsync(target, rawRequest, 12000).ConfigureAwait(false);
                JsonValue obj;
                if (response != null && JsonValue.TryParse(response, out obj))
                {
                    JsonValue tools = obj["result"]["tools"];
                    if (tools.IsArray)
                    {
                        // Recorded even when empty, before deciding whether to splice.
                        _tools.NoteLiveList(tools);
                        if (tools.Count > 0) obj["result"]["tools"] = _tools.WithBridgeTools(tools);
                        _sink.Send(obj.ToJson());
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Debug("tools/list upstream unreachable: " + ex.Message);
            }
            // A renderer iterates tools.length — empty is safe, undefined is not.
            JsonValue result = JsonValue.NewObject();
            result["tools"] = _tools.WithBridgeTools(_tools.Cached);
            SendResult(id, result);
        }

        /// <summary>The one tool that answers WITHOUT forwarding upstream. Always returns valid content.</summary>
        private async Task HandleBridgeToolAsync(JsonValue id, bool isNotification)
        {
            string text;
            // When the catalog reports the upstream as not licensed, only the activation hint is
            // returned and no target is resolved.
            if (_tools.UpstreamLicensed == false)
            {
                text = _profile.NotActivatedHint;
            }
            else
            {
                try
                {
                    UpstreamTarget target = await _resolver.ResolveAsync().ConfigureAwait(false);
                    // The resolved port, or null when no target is resolved, lets the fleet
                    // description single out the current target.
                    text = await _advisor.DescribeFleetAsync(target != null ? (int?)target.Port : null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    text = "Could not read the connector list: " + ex.Message;
                }
            }
            // The text is built even for a notification but is sent only for a request.
            if (isNotification) return;
            JsonValue content = JsonValue.NewObject();
            content["type"] = JsonValue.Str("text");
            content["text"] = JsonValue.Str(text);
            JsonValue result = JsonValue.NewObject();
            result["content"] = JsonValue.Array(content);
            SendResult(id, result);
        }

        /// <summary>POST, recovering ONCE from an upstream that reports it is not initialized.</summary>
        private async Task<string> PostWithReinitAsync(UpstreamTarget target, string frame, int timeoutMs)
        {
            // Only one retry is made. If the re-handshake fails, the first error body is returned
            // unchanged, so the host sees the upstream's own error.
            string raw = await _http.PostAsync(target, frame, timeoutMs).ConfigureAwait(false);
            if (!IsNotInitializedError(raw)) return raw;

            _log.Warn("upstream reported not-initialized — re-handshaking and retrying once");
            // Cleared so that EnsureUpstreamInitializedAsync really re-handshakes instead of
            // taking its fast path.
            _upstreamInitialized = false;
            if (!await EnsureUpstreamInitializedAsync(target).ConfigureAwait(false)) return raw;
            raw = await _http.PostAsync(target, frame, timeoutMs).ConfigureAwait(false);

            // Runs unawaited so the retried reply is not held up by the tool refresh. It runs
            // after every successful re-handshake, whatever the retry returned.
            FireAndForget(RefreshToolsAndNotifyAsync(target), "tools refresh after re-init");
            return raw;
        }

        private void FireAndForget(Task task, string what)
        {
            // Only logs a fault. Reading t.Exception marks it as observed, and
            // ExecuteSynchronously runs the logging on the thread that completed the task.
            task.ContinueWith(t => { if (t.Exception != null) _log.Warn(what + " failed: " + t.Exception.GetBaseException().Message); },
                TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>Matched by code -32006 or by the message meaning "not initialized".</summary>
        private static bool IsNotInitializedError(string raw)
        {
            // For example, {"error":{"code":-32600,"message":"Server not initialized"}} matches
            // through its message. A body that is not JSON or has no error object never matches.
            if (string.IsNullOrEmpty(raw)) return false;
            JsonValue obj;
            if (!JsonValue.TryParse(raw, out obj)) return false;
            JsonValue err = obj["error"];
            if (!err.IsObject) return false;
            if (err["code"].IsNumber && err["code"].AsLong == -32006) return true;
            string message = err["message"].AsString;
            return message != null && message.IndexOf("not initialized", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Replays the cached initialize, or a synthetic one when the host never sent it.</summary>
        private async Task<bool> EnsureUpstreamInitializedAsync(UpstreamTarget target)
        {
            // A fast path without the gate, then a second check after waiting, because another
            // caller may have finished the handshake meanwhile.
            if (_upstreamInitialized) return true;
            await _initGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_upstreamInitialized) return true;
                string init = _lastInitialize ?? SyntheticInitialize();
                string raw = await _http.PostAsync(target, init, 8000).ConfigureAwait(false);
                JsonValue obj;
                // An error reply aborts before notifications/initialized is sent, and the flag
                // stays false. A null reply (202 or empty) counts as success.
                if (raw != null && JsonValue.TryParse(raw, out obj) && obj["error"].IsObject)
                {
                    _log.Warn("upstream initialize returned an error: " + obj["error"]["message"].AsString);
                    return false;
                }
                await _http.PostAsync(target,
                    "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", 8000).ConfigureAwait(false);
                // Set only after both posts succeed, so a throw from either leaves the next caller
                // to try again.
                _upstreamInitialized = true;
                _log.Info("upstream initialized");
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("upstream init failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Released in finally, so neither an early return nor an exception leaves the gate
                // held.
                _initGate.Release();
            }
        }

        private string SyntheticInitialize()
        {
            JsonValue inner = JsonValue.NewObject();
            inner["jsonrpc"] = JsonValue.Str("2.0");
            // A bridge-owned id that is distinct from host ids. This reply is read here and never
            // forwarded to the host.
            inner["id"] = JsonValue.Str("_bridge_reinit");
            inner["method"] = JsonValue.Str("initialize");
            JsonValue p = JsonValue.NewObject();
            p["protocolVersion"] = JsonValue.Str(ProtocolVersion);
            p["capabilities"] = JsonValue.NewObject();
            inner["params"] = p;
            return inner.ToJson();
        }

        /// <summary>
        /// Sends a bridge-originated tools/list and caches only a non-empty array. list_changed is
        /// sent to the host even when the reply did not parse, prompting it to ask again through
        /// HandleToolsListAsync. Errors are logged and swallowed, so callers never see them.
        /// </summary>
        private async Task RefreshToolsAndNotifyAsync(UpstreamTarget target)
        {
            try
            {
                string raw = await _http.PostAsync(target,
                    "{\"jsonrpc\":\"2.0\",\"id\":\"_bridge_refresh_tools\",\"method\":\"tools/list\"}", 8000).ConfigureAwait(false);
                JsonValue obj;
                if (raw != null && JsonValue.TryParse(raw, out obj))
                {
                    JsonValue tools = obj["result"]["tools"];
                    if (tools.IsArray && tools.Count > 0)
                    {
                        _tools.NoteLiveList(tools);
                        _log.Info("cached " + tools.Count + " tools from upstream");
                    }
                }
                _sink.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/tools/list_changed\"}");
            }
            catch (Exception ex)
            {
                _log.Warn("tools refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Liveness loop. Detects the DOWN→UP edge and tells the host the tool list changed; on the
        /// UP→DOWN edge it only records that the upstream went offline.
        /// </summary>
        public async Task RunPollLoopAsync(CancellationToken cancel)
        {
            // Polls once per second with a lenient 2-second probe, and a null target counts as
            // down. The up edge re-handshakes and refreshes tools. The down edge clears both
            // flags, so the next up edge starts a fresh handshake.
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so cancelling during the wait exits through
                    // OperationCanceledException.
                    await Task.Delay(1000, cancel).ConfigureAwait(false);
                    UpstreamTarget target = await _resolver.ResolveAsync().ConfigureAwait(false);
                    bool up = false;
                    if (target != null) up = (await _http.ProbeAsync(target, 2000, true).ConfigureAwait(false)).Ok;
                    if (up && !_upstreamUp)
                    {
                        _upstreamUp = true;
                        // Cleared before the handshake so it cannot short-circuit on a flag left
                        // from an earlier upstream session.
                        _upstreamInitialized = false;
                        try
                        {
                            await EnsureUpstreamInitializedAsync(target).ConfigureAwait(false);
                            await RefreshToolsAndNotifyAsync(target).ConfigureAwait(false);
                            _log.Info("upstream online; tools refreshed (" + _tools.Cached.Count + ")");
                        }
                        catch (Exception ex)
                        {
                            _log.Warn("refresh-on-online failed: " + ex.Message);
                        }
                    }
                    else if (!up && _upstreamUp)
                    {
                        _upstreamUp = false;
                        _upstreamInitialized = false;
                        _log.Info("upstream offline");
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Any other error ends only this iteration, and polling continues.
                    _log.Warn("poll iteration error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A null id is written as JSON null so the frame stays well-formed.
        /// </summary>
        private void SendResult(JsonValue id, JsonValue result)
        {
            JsonValue frame = JsonValue.NewObject();
            frame["jsonrpc"] = JsonValue.Str("2.0");
            frame["id"] = id ?? JsonValue.Null;
            frame["result"] = result;
            _sink.Send(frame.ToJson());
        }

        private void SendError(JsonValue id, int code, string message)
        {
            JsonValue err = JsonValue.NewObject();
            err["code"] = JsonValue.Num(code);
            err["message"] = JsonValue.Str(message);
            JsonValue frame = JsonValue.NewObject();
            frame["jsonrpc"] = JsonValue.Str("2.0");
            // Same null-id rule as SendResult.
            frame["id"] = id ?? JsonValue.Null;
            frame["error"] = err;
            _sink.Send(frame.ToJson());
        }
    }
}
