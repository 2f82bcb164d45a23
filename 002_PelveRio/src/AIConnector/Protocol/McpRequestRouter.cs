using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.AIConnector.Protocol
{
    /// <summary>
    /// Routes a parsed JSON-RPC request to the right MCP method handler and
    /// builds the outbound response. Owns the lifecycle state machine:
    ///
    ///   Before "notifications/initialized" → accept `initialize`, `ping` and
    ///                                        `notifications/initialized`; reject
    ///                                        other requests as not initialized.
    ///   After "notifications/initialized"  → full surface live.
    ///
    /// Only in-proc concerns here — the transport layer owns wire I/O.
    /// <para/>
    /// Supported methods:
    /// <list type="bullet">
    ///   <item><c>initialize</c>               — handshake, declares our capabilities</item>
    ///   <item><c>notifications/initialized</c>— client acks end of handshake</item>
    ///   <item><c>ping</c>                     — heartbeat</item>
    ///   <item><c>tools/list</c>               — returns all enabled tools</item>
    ///   <item><c>tools/call</c>               — dispatches a tool and marshals the result</item>
    ///   <item><c>resources/list</c>           — lists the knowledge-base resources</item>
    ///   <item><c>resources/read</c>           — returns one knowledge-base resource</item>
    /// </list>
    /// Anything else gets <see cref="JsonRpcErrorCodes.MethodNotFound"/>.
    /// </summary>
    internal sealed class McpRequestRouter
    {
        /// <summary>
        /// Resolved once at construction and never replaced, so list and call always see the same
        /// set of discovered tools.
        /// </summary>
        private readonly ToolRegistry _toolRegistry;

        /// <summary>
        /// Guarded by _stateLock because requests can be routed from more than one thread; read
        /// through IsInitialized and written through MarkInitialized or ResetSession.
        /// </summary>
        private bool _initialized;
        private readonly object _stateLock = new object();

        public McpRequestRouter(ToolRegistry toolRegistry)
        {
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        }

        /// <summary>
        /// Returns the router to the pre-handshake state, so the next client must send initialize
        /// and notifications/initialized again before anything else is accepted.
        /// </summary>
        public void ResetSession()
        {
            lock (_stateLock) { _initialized = false; }
        }

        /// <summary>
        /// Dispatches a request and returns the response envelope to send back.
        /// Returns <c>null</c> for notifications (no response is sent) and for
        /// state-machine rejections of notifications.
        /// </summary>
        public async System.Threading.Tasks.Task<JsonRpcMessage> RouteAsync(JsonRpcMessage request)
        {
            if (request == null)
                return JsonRpcMessage.CreateError(null, JsonRpcErrorCodes.InvalidRequest,
                    "Request is null.");

            // Captured before the try block so the catch handler can still choose between
            // returning null and returning an error envelope.
            bool isNotification = request.IsNotification;

            try
            {
                JToken id = request.Id;
                // A null method becomes an empty string so the gate and switch below treat it as
                // an unknown method instead of throwing.
                string method = request.Method ?? "";

                // The init gate runs before dispatch. Only initialize, ping and
                // notifications/initialized pass while the session is not yet initialized.
                if (!IsInitGateException(method) && !IsInitialized())
                {
                    // A notification never gets a reply, even when it is rejected by the gate.
                    if (isNotification) return null;
                    return JsonRpcMessage.CreateError(id, -32006,
                        "Server not initialized. Call 'initialize' first.");
                }

                switch (method)
                {
                    case "initialize":
                        // The initialize request alone does not open the full surface; only the
                        // client's notifications/initialized flips the state.
                        return HandleInitialize(id, request.Params);

                    case "notifications/initialized":
                        MarkInitialized();
                        PilotLog.Info("Client confirmed initialization complete.");
                        return null; // notification — no response

                    case "ping":
                        // A ping sent without an id is still accepted, but it produces no reply,
                        // because notifications never get one.
                        return isNotification ? null : JsonRpcMessage.CreateResponse(id, new JObject());

                    case "tools/list":
                        return HandleToolsList(id);

                    case "tools/call":
                        return await HandleToolsCallAsync(id, request.Params).ConfigureAwait(false);

                    case "resources/list":
                        return HandleResourcesList(id);

                    case "resources/read":
                        return HandleResourcesRead(id, request.Params);

                    default:
                        // Unknown notifications are dropped silently, since the client expects no
                        // reply to them.
                        if (isNotification)
                        {
                            PilotLog.Debug("Ignoring unknown notification: " + method);
                            return null;
                        }
                        return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.MethodNotFound,
                            "Method '" + method + "' is not supported.");
                }
            }
            catch (Exception ex)
            {
                // request.Method is logged raw here, so a null method shows as an empty name in
                // the log.
                PilotLog.Error("Router error processing method '" + request.Method + "'.", ex);
                if (isNotification) return null;
                // Every exception escaping a handler becomes an InternalError, with the exception
                // message as the data field.
                return JsonRpcMessage.CreateError(request.Id,
                    JsonRpcErrorCodes.InternalError, "Internal server error.", ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Method handlers
        // ---------------------------------------------------------------

        private JsonRpcMessage HandleInitialize(JToken id, JToken paramsToken)
        {
            // These defaults are used only for the connection log line, which is why a params
            // parse failure is downgraded to a warning.
            string clientName = "unknown";
            string clientVersion = "?";
            string protocolVersion = "?";
            try
            {
                if (paramsToken != null)
                {
                    var p = paramsToken.ToObject<InitializeParams>();
                    protocolVersion = p?.ProtocolVersion ?? "?";
                    clientName = p?.ClientInfo?.Name ?? "unknown";
                    clientVersion = p?.ClientInfo?.Version ?? "?";
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Could not parse initialize params: " + ex.Message);
            }

            PilotLog.Info($"Client connected: {clientName} {clientVersion} (protocol {protocolVersion})");

            // The protocol version is fixed and the client's requested version is not compared
            // with it. The capabilities object must match what the handlers actually serve.
            var result = new InitializeResult
            {
                ProtocolVersion = "2024-11-05",
                Capabilities = new ServerCapabilities
                {
                    Tools = new ToolsCapability { ListChanged = true },
                    Logging = new JObject(),
                    // Knowledge-base resources: small markdown templates that AIs
                    // can fetch on demand during a session. We don't push (no
                    // subscription) because content is bundled with the app.
                    Resources = new ResourcesCapability { ListChanged = false, Subscribe = false },
                },
                ServerInfo = new Implementation
                {
                    Name = "VELMETIX Pilot AI",
                    Version = McpProtocolConstants.ServerVersion,
                },
                Instructions =
                    "VELMETIX Pilot AI is ready. Use the listed tools to query and modify the active " +
                    "Revit model.\n\n" +
                    "Knowledge base: this server also exposes " +
                    $"{KnowledgeBase.KnowledgeBaseLoader.LoadAll(ResolveRevitVersion()).Count} markdown templates as " +
                    "MCP resources under the velmetix-knowledge:// scheme. Call resources/list to browse them " +
                    "and resources/read when you need one. They cover: " +
                    "(a) TR/EN category aliases & BuiltInCategory mappings (ref_categories), " +
                    "(b) unit conversions for mm/m/feet (ref_units), " +
                    "(c) common parameter names (ref_parameters), " +
                    "(d) other VELMETIX Tools modules to redirect to (ref_velmetix_modules), " +
                    "(e) multi-step workflow recipes for placement / sheets / bulk params / views / " +
                    "audit / export (wf_*), (f) execute_revit_code escape-hatch recipes for worksets / " +
                    "families / schedules / rooms (code_*), (g) diagnostics for missing elements & " +
                    "performance (diag_*), (h) reporting + default-picking + destructive-op safety policies " +
                    "(ux_*, safety_*). " +
                    "Pull on demand — don't fetch all at once.",
            };

            return JsonRpcMessage.CreateResponse(id, result);
        }

        private JsonRpcMessage HandleResourcesList(JToken id)
        {
            // The knowledge base is reloaded on every list and read call, and filtered by the host
            // version. The result must agree with the count stated in the initialize instructions.
            var all = KnowledgeBase.KnowledgeBaseLoader.LoadAll(ResolveRevitVersion());
            var result = new ResourcesListResult();
            foreach (var e in all)
            {
                result.Resources.Add(new McpResource
                {
                    Uri = "velmetix-knowledge://" + e.Name,
                    Name = e.Name,
                    Description = e.Description,
                    MimeType = "text/markdown",
                });
            }
            PilotLog.Debug($"Returned {result.Resources.Count} knowledge-base resources to client.");
            return JsonRpcMessage.CreateResponse(id, result);
        }

        private JsonRpcMessage HandleResourcesRead(JToken id, JToken paramsToken)
        {
            ReadResourceParams p;
            try { p = paramsToken?.ToObject<ReadResourceParams>(); }
            catch (Exception ex)
            {
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    "Could not parse resources/read parameters.", ex.Message);
            }

            // An absent params object, a null params object and a blank uri all produce the same
            // InvalidParams error.
            if (p == null || string.IsNullOrWhiteSpace(p.Uri))
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    "Missing 'uri' in resources/read parameters.");

            const string PREFIX = "velmetix-knowledge://";
            if (!p.Uri.StartsWith(PREFIX, StringComparison.Ordinal))
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    $"Unknown URI scheme — expected '{PREFIX}<name>'.");

            string name = p.Uri.Substring(PREFIX.Length);
            var all = KnowledgeBase.KnowledgeBaseLoader.LoadAll(ResolveRevitVersion());
            KnowledgeBase.KnowledgeBaseEntry hit = null;
            foreach (var e in all)
            {
                // The first case-insensitive match wins if two entries differ only in case.
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) { hit = e; break; }
            }

            if (hit == null)
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    $"Resource '{name}' not found. Call resources/list to see available URIs.");

            var result = new ReadResourceResult();
            result.Contents.Add(new ResourceContents
            {
                Uri = p.Uri,
                MimeType = "text/markdown",
                Text = hit.Body,
            });
            PilotLog.Debug($"Served knowledge-base resource: {name} ({hit.Body?.Length ?? 0} chars)");
            return JsonRpcMessage.CreateResponse(id, result);
        }

        /// <summary>Resolves the host Revit's display version ("2026", "2024, …") so
        /// the knowledge-base loader can filter version-gated entries. Returns null on failure.</summary>
        private static string ResolveRevitVersion()
        {
            // Any failure while reading the cached version becomes null, and the loader receives
            // that null.
            try { return Core.PilotAppHost.CachedRevitVersion; }
            catch { return null; }
        }

        /// <summary>Is VELMETIX Tools activated on this machine? If the gate hasn't run yet
        /// (tool calls can land before the startup deferred call fires), run it now.</summary>
        private static bool LicenseAllowsRequest()
        {
            // Both tools/list and tools/call come through here, so both surfaces follow the same
            // activation rule.
            if (!PelveRio.Core.Infrastructure.LicenseGate.IsActivated)
            {
                if (!PelveRio.Core.Infrastructure.LicenseGate.IsChecked)
                {
                    // A failed check is swallowed; IsActivated then decides the outcome, so a
                    // failed check normally means the request is denied.
                    try { PelveRio.Core.Infrastructure.LicenseGate.RunCheck(); } catch { }
                }
                return PelveRio.Core.Infrastructure.LicenseGate.IsActivated;
            }
            // Activated: revalidate against the server if the local expiry has elapsed —
            // detects a licence revoked since activation (cadence must hold while open).
            try { PelveRio.Core.Infrastructure.LicenseGate.RefreshIfStale(); } catch { }
            // An activated machine is allowed even if the refresh throws. The refresh can only
            // affect later requests through IsActivated.
            return true;
        }

        private JsonRpcMessage HandleToolsList(JToken id)
        {
            // License gate (hard, at the source): AIs and the in-app chat both get their
            // tool catalogue here, so an unactivated machine exposes ZERO tools — the AI
            // sees nothing to work with, regardless of which client asks.
            if (!LicenseAllowsRequest())
            {
                PilotLog.Info("tools/list answered EMPTY — VELMETIX Tools is not activated on this machine.");
                // An unactivated machine gets a success response with an empty list, not a
                // JSON-RPC error, so the client simply sees no tools.
                return JsonRpcMessage.CreateResponse(id, new ToolsListResult { Tools = new List<ToolDescriptor>() });
            }

            IReadOnlyList<ToolDescriptor> descriptors = _toolRegistry.GetEnabledToolDescriptors();
            var result = new ToolsListResult { Tools = new List<ToolDescriptor>(descriptors) };
            PilotLog.Debug($"Returned {result.Tools.Count} tools to client.");
            return JsonRpcMessage.CreateResponse(id, result);
        }

        private async System.Threading.Tasks.Task<JsonRpcMessage> HandleToolsCallAsync(JToken id, JToken paramsToken)
        {
            // License gate (hard, at the source): refuse to run ANY tool unless VELMETIX Tools
            // is activated on this machine — whichever surface an AI reaches the tool from.
            if (!LicenseAllowsRequest())
            {
                PilotLog.Info("tools/call BLOCKED — VELMETIX Tools is not activated on this machine.");
                // A blocked call comes back as tool content with IsError set, so the AI reads the
                // activation instructions as text.
                return JsonRpcMessage.CreateResponse(id, new ToolCallResult
                {
                    IsError = true,
                    Content = new List<ToolContent>
                    {
                        new ToolContent { Type = "text", Text =
                            "VELMETIX Tools is not activated on this machine. In Revit, open the " +
                            "VELMETIX Tools ribbon and click Activate to enter your license key." },
                    },
                });
            }

            ToolCallParams toolParams;
            try
            {
                toolParams = paramsToken?.ToObject<ToolCallParams>();
            }
            catch (Exception ex)
            {
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    "Could not parse tools/call parameters.", ex.Message);
            }

            // This check runs before the name is used in any log or lookup, so a missing name
            // never reaches the registry.
            if (toolParams == null || string.IsNullOrEmpty(toolParams.Name))
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams,
                    "Missing 'name' in tools/call parameters.");

            // Unknown tools and disabled tools share the same -32001 error, so disabled tools
            // cannot be told apart from missing ones.
            if (!_toolRegistry.HasEnabledTool(toolParams.Name))
                return JsonRpcMessage.CreateError(id, -32001,
                    "Tool '" + toolParams.Name + "' not found or disabled.");

            // Document guard — runs before every tool. Returns null when it's safe to run,
            // otherwise a note explaining why the tool is refused.
            string guardNote = await DocumentGuard.CheckAsync().ConfigureAwait(false);
            // The guard runs only after the license, params and tool checks have passed. A refusal
            // is returned as content, like tool failures.
            if (!string.IsNullOrEmpty(guardNote))
            {
                PilotLog.Warn("Tool '" + toolParams.Name + "' refused by document guard: " + guardNote);
                return JsonRpcMessage.CreateResponse(id, new ToolCallResult
                {
                    IsError = true,
                    Content = new List<ToolContent>
                    {
                        new ToolContent { Type = "text", Text = guardNote },
                    },
                });
            }

            try
            {
                object rawResult = await _toolRegistry.InvokeAsync(toolParams.Name, toolParams.Arguments)
                                                      .ConfigureAwait(false);

                // Image result: return a proper MCP image content block
                // plus an optional text caption, instead of serializing base64 as text.
                ToolCallResult callResult;
                // An image result with an empty Base64 falls through to text serialization, so no
                // image block is ever sent without data.
                if (rawResult is PilotImageResult img && !string.IsNullOrEmpty(img.Base64))
                {
                    var blocks = new List<ToolContent>
                    {
                        new ToolContent { Type = "image", Data = img.Base64, MimeType = img.MimeType },
                    };
                    if (!string.IsNullOrWhiteSpace(img.Caption))
                        blocks.Add(new ToolContent { Type = "text", Text = img.Caption });
                    callResult = new ToolCallResult { IsError = false, Content = blocks };
                }
                else
                {
                    string text = SerializeResultToText(rawResult);
                    callResult = new ToolCallResult
                    {
                        IsError = false,
                        Content = new List<ToolContent> { new ToolContent { Type = "text", Text = text } },
                    };
                }
                return JsonRpcMessage.CreateResponse(id, callResult);
            }
            catch (TimeoutException tex)
            {
                PilotLog.Warn("Tool '" + toolParams.Name + "' timed out: " + tex.Message);
                // Timeouts and argument errors are turned into JSON-RPC errors. All other failures
                // come back as content with IsError set.
                return JsonRpcMessage.CreateError(id, -32005, tex.Message);
            }
            catch (ArgumentException argEx)
            {
                PilotLog.Warn("Tool '" + toolParams.Name + "' rejected arguments: " + argEx.Message);
                // This also catches the ArgumentException from RegisteredTool.InvokeAsync for
                // missing or unconvertible arguments, so those reach the client as InvalidParams.
                return JsonRpcMessage.CreateError(id, JsonRpcErrorCodes.InvalidParams, argEx.Message);
            }
            catch (Exception ex)
            {
                // Unwrap reflection's TargetInvocationException so the AI sees the real cause.
                Exception root = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException : ex;
                PilotLog.Error("Tool '" + toolParams.Name + "' threw an exception.", root);

                // Tool-level errors surface as a result with IsError=true, not as a JSON-RPC
                // error — the MCP convention is that the AI sees the failure as content.
                var errorResult = new ToolCallResult
                {
                    IsError = true,
                    Content = new List<ToolContent>
                    {
                        new ToolContent { Type = "text", Text = "Tool execution failed: " + root.GetType().Name + ": " + root.Message },
                    },
                };
                return JsonRpcMessage.CreateResponse(id, errorResult);
            }
        }

        /// <summary>Best-effort string conversion for tool return values.</summary>
        private static string SerializeResultToText(object result)
        {
            // A null result becomes the literal text "(null)", so the content block always has
            // text.
            if (result == null) return "(null)";
            switch (result)
            {
                // Strings are passed through unquoted instead of being JSON-encoded.
                case string s: return s;
                default:
                    try { return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented); }
                    catch (System.Exception ex)
                    {
                        PilotLog.Warn("Could not serialize tool result, falling back to ToString. " + ex.Message);
                        // This fallback is used for results that Json.NET cannot serialize, such
                        // as types with circular references.
                        return result.ToString();
                    }
            }
        }

        // ---------------------------------------------------------------
        // State machine helpers
        // ---------------------------------------------------------------

        /// <summary>Methods that bypass the "must be initialized" check.</summary>
        private static bool IsInitGateException(string method)
        {
            // Keep this list in sync with the switch cases that are allowed to run before
            // initialization.
            return method == "initialize"
                || method == "notifications/initialized"
                || method == "ping";
        }

        private bool IsInitialized()
        {
            lock (_stateLock) { return _initialized; }
        }

        private void MarkInitialized()
        {
            lock (_stateLock) { _initialized = true; }
        }
    }

    // -------------------------------------------------------------------
    // Supporting DTOs for the response payloads (flat classes, no nested classes).
    // -------------------------------------------------------------------

    /// <summary>MCP `resources` capability declaration. ListChanged/Subscribe are
    /// false because the knowledge base is static for the lifetime of the plugin
    /// — we don't push updates.</summary>
    public sealed class ResourcesCapability
    {
        [JsonProperty("listChanged")] public bool ListChanged { get; set; }
        [JsonProperty("subscribe")] public bool Subscribe { get; set; }
    }

    /// <summary>One entry from MCP resources/list.</summary>
    public sealed class McpResource
    {
        [JsonProperty("uri")] public string Uri { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("mimeType")] public string MimeType { get; set; } = "text/markdown";
    }

    public sealed class ResourcesListResult
    {
        [JsonProperty("resources")] public List<McpResource> Resources { get; set; } = new List<McpResource>();
        /// <summary>Pagination cursor — null when there are no further pages.
        /// MCP spec optional, we always leave it null since the catalogue is small.</summary>
        [JsonProperty("nextCursor", NullValueHandling = NullValueHandling.Ignore)]
        public string NextCursor { get; set; }
    }

    public sealed class ReadResourceParams
    {
        [JsonProperty("uri")] public string Uri { get; set; }
    }

    public sealed class ResourceContents
    {
        [JsonProperty("uri")] public string Uri { get; set; }
        [JsonProperty("mimeType")] public string MimeType { get; set; } = "text/markdown";
        [JsonProperty("text")] public string Text { get; set; }
    }

    public sealed class ReadResourceResult
    {
        [JsonProperty("contents")] public List<ResourceContents> Contents { get; set; } = new List<ResourceContents>();
    }

    public sealed class ToolsListResult
    {
        [JsonProperty("tools")] public List<ToolDescriptor> Tools { get; set; } = new List<ToolDescriptor>();
        [JsonProperty("nextCursor", NullValueHandling = NullValueHandling.Ignore)]
        public string NextCursor { get; set; }
    }

    /// <summary>MCP wire descriptor for a tool. Distinct from <see cref="RegisteredTool"/> so we
    /// can evolve the in-memory shape (e.g. add ReadOnly metadata) without breaking the wire format.</summary>
    public sealed class ToolDescriptor
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("inputSchema")] public JObject InputSchema { get; set; }
    }

    public sealed class ToolCallParams
    {
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>Raw JSON object of arguments. Null when not supplied (some tools take none).</summary>
        [JsonProperty("arguments", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Arguments { get; set; }
    }

    public sealed class ToolCallResult
    {
        [JsonProperty("content")] public List<ToolContent> Content { get; set; } = new List<ToolContent>();
        [JsonProperty("isError")] public bool IsError { get; set; }
    }

    /// <summary>
    /// MCP content block. <c>type</c> selects which other fields are meaningful:
    /// "text" uses <see cref="Text"/>; "image" uses <see cref="Data"/> (base64) +
    /// <see cref="MimeType"/>.
    /// </summary>
    public sealed class ToolContent
    {
        /// <summary><c>"text"</c> (default) or <c>"image"</c>.</summary>
        [JsonProperty("type")] public string Type { get; set; } = "text";
        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public string Data { get; set; }
        [JsonProperty("mimeType", NullValueHandling = NullValueHandling.Ignore)]
        public string MimeType { get; set; }
    }
}
