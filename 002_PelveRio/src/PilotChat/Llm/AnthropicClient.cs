using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// Anthropic Messages API client. Connects to api.anthropic.com/v1/messages using
    /// the user's API key (BRING-YOUR-OWN-KEY). Billing is the customer's direct
    /// relationship with Anthropic.
    ///
    /// Per Anthropic's API conventions:
    ///   POST /v1/messages
    ///   Headers: x-api-key, anthropic-version: 2023-06-01, content-type: application/json
    ///   Body:    { model, max_tokens, system: [{type:"text", text, cache_control?}],
    ///              messages: [{role, content: [blocks...]}], tools: [...], tool_choice: {type:"auto"} }
    ///
    /// When the system prompt is split into a stable and a volatile half, it is sent
    /// as a [{type:"text",text}] block array and the stable block is marked with
    /// cache_control: { type: "ephemeral" } to enable prompt caching.
    /// </summary>
    internal sealed class AnthropicClient : ILlmClient
    {
        // Hard ceiling on max_tokens (the OUTPUT budget). Thinking, tool calls and
        // prose all draw from it. It must stay ≤ the weakest wired model's output limit.
        const int OutputTokenCeiling = 32768;
        // Versioning: Anthropic's wire format is stable under "2023-06-01".
        static string BaseUrl => Config.ProviderCatalog.Find("anthropic").BaseUrl;
        const string ApiVersion = "2023-06-01";

        // Lazily-built, process-wide HttpClient. See GeminiClient for rationale — this
        // is the single biggest disconnect cause observed in the field.
        static readonly Lazy<HttpClient> _shared = new Lazy<HttpClient>(CreateClient);

        /// <summary>
        /// Null members are left out of the body, which is how optional fields such as thinking,
        /// output_config, tools and cache_control disappear when unset.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            DateParseHandling = DateParseHandling.None,
        };

        readonly string _apiKey;
        readonly string _modelId;

        // ===== Claude Tool Search ==========================================
        //
        // When the tool catalog holds more than ToolSearchThreshold tools, we enable
        // Anthropic's server-side tool_search_tool_regex
        // ▸ every non-core tool carries defer_loading:true so its schema stays out of
        //   context until Claude searches for it (via regex against name/description)
        // ▸ core tools stay loaded so vital tools are never buried behind a
        //   search miss
        const int ToolSearchThreshold = 20;

        static readonly bool EnableToolSearch = true;

        // Tools that must ALWAYS be sent (non-deferred): the context, query and
        // code-execution tools of each host application.
        static readonly HashSet<string> CoreToolNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "get_model_context",
                "get_project_info",
                "get_current_view_info",
                "get_views_list",
                "get_sheets_list",
                "get_elements_by_category",
                "get_element_parameters",
                "find_elements_by_parameter",
                "get_selected_elements",
                "set_element_parameter",
                "bulk_set_parameter",
                "resolve_subset",
                "execute_revit_code",
                "execute_autocad_code",
                "execute_civil_code",
                "get_civil_context",
                "get_current_view",
                "get_entity_properties",
                "get_selected_entities",
                "list_entities_by_type",
                "list_layers",
                "select_by_layer",
                "change_entity_properties",
                "execute_navisworks_code",
                "find_items",
                "count_items",
                "get_item_properties",
                "get_selection",
                "get_document_info",
                "list_selection_sets",
                "list_appended_models",
                "execute_inventor_code",
                "find_objects",
                "get_iproperties",
                "get_feature_tree",
                "get_occurrence_tree",
                "list_parameters",
                "list_open_documents",
                "set_parameter",
            };

        public string ProviderId => "anthropic";
        public string ModelId => _modelId;

        /// <summary>
        /// Create a client instance. Does NOT validate the key over the network —
        /// the first GenerateAsync call discovers 401 and surfaces the error.
        /// </summary>
        public AnthropicClient(string apiKey, string modelId)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API key cannot be empty.", nameof(apiKey));
            if (string.IsNullOrWhiteSpace(modelId))
                throw new ArgumentException("Model id cannot be empty.", nameof(modelId));

            // Key and model are trimmed, so pasted whitespace does not end up in the header or the
            // model field.
            _apiKey = apiKey.Trim();
            _modelId = modelId.Trim();
        }

        // ====================================================================
        // HttpClient builder — shared by GenerateAsync and GenerateStreamingAsync.
        // See GeminiClient for the full rationale on TLS forcing, AutomaticDecompression,
        // UserAgent and the absolute timeout.
        // ====================================================================
        static HttpClient CreateClient()
        {
            try
            {
                // The OR keeps any protocols already enabled and adds TLS 1.2. Assigning the value
                // directly would switch the others off.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { /* Modern runtimes default to Tls12, no-op there. */ }

            var handler = new HttpClientHandler
            {
                // Anthropic doesn't gzip responses by default but accepts and decompresses
                // GZip if upstream proxies do. Belt-and-braces.
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
            };

            var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(5),
            };
            http.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("PelveRio-PilotChat", "1.0"));
            http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            // Note: no standing x-api-key or anthropic-version header here — both are
            // set per-request so a key reconfigure is reflected on the
            // next call without rebuilding the client.
            return http;
        }

        /// <summary>Dispose the shared client at add-in shutdown. Safe to call multiple times.</summary>
        public static void DisposeShared()
        {
            // Once disposed, the Lazy keeps returning the disposed client, so calls made after
            // this will fail.
            try { if (_shared.IsValueCreated) _shared.Value.Dispose(); }
            catch { /* already disposed */ }
        }

        // ====================================================================
        // Streaming generation
        // ====================================================================
        //
        // Anthropic's Messages API SSE event flow (request body sets "stream": true):
        //
        //   event: message_start         → initial empty message shell
        //   event: content_block_start   → {index, content_block: {type:"text"|"tool_use", ...}}
        //   event: content_block_delta   → {index, delta: {type:"text_delta"|"input_json_delta"|"thinking_delta", ...}}
        //   event: content_block_stop    → {index}
        //   event: message_delta         → {stop_reason, usage: {output_tokens}}
        //   event: message_stop
        //
        // Tool calls arrive as content_block_start(tool_use) followed by N
        // input_json_delta events that build the JSON arguments piece-by-piece.
        // We accumulate per-block on the index and emit FunctionCallReady when
        // content_block_stop fires for a tool_use block (the args are now complete).
        //
        // System prompt caching is preserved on the streaming path — the request
        // body shape is identical, only stream:true flips on.
        public async Task<LlmResponse> GenerateStreamingAsync(
            LlmRequest request,
            IProgress<LlmStreamEvent> onChunk,
            CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var wireReq = BuildWireRequest(request);
            // Stream field is Anthropic's flag to flip to SSE response.
            wireReq.Stream = true;

            var url = BaseUrl + "/v1/messages";
            var json = JsonConvert.SerializeObject(wireReq, JsonSettings);

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
            {
                httpReq.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
                httpReq.Headers.TryAddWithoutValidation("anthropic-version", ApiVersion);
                httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so events can be
                    // read while the body is still coming. The non-streaming path waits for the
                    // full body instead.
                    httpResp = await _shared.Value
                        .SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (TaskCanceledException tce) { throw new LlmApiException("Timeout connecting to Anthropic.", tce); }
                catch (HttpRequestException hex)
                {
                    PilotLog.Error($"Anthropic HttpRequestException at {url}", hex);
                    throw new LlmApiException(TranslateNetworkError(hex), hex);
                }

                using (httpResp)
                {
                    if (!httpResp.IsSuccessStatusCode)
                    {
                        var errBody = httpResp.Content != null
                            ? await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false)
                            : "";
                        // On failure the whole error body is read before the exception is built,
                        // so the error type and message come from the service's error envelope.
                        throw BuildApiException(httpResp.StatusCode, errBody);
                    }

                    // ---- Consume SSE ----
                    var textAcc = new StringBuilder();
                    // Blocks are keyed by the stream's block index. A later content_block_start
                    // with the same index replaces the earlier builder, along with any arguments
                    // it had gathered.
                    var blockByIndex = new Dictionary<int, BlockBuilder>();
                    var inputTokens = 0;
                    var outputTokens = 0;
                    var cacheCreate = 0;
                    var cacheRead = 0;
                    string stopReason = null;

                    using (var stream = await httpResp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    using (readCts.Token.Register(() => stream.Dispose()))
                    {
                        string line;
                        while ((line = await LlmStream.ReadLineOrAbortAsync(reader, ct, readCts, _shared.Value.Timeout, "Anthropic").ConfigureAwait(false)) != null)
                        {
                            // Cancellation is also checked once per line; a stalled read is
                            // broken by closing the stream on cancellation or when no line arrives
                            // within the client timeout.
                            ct.ThrowIfCancellationRequested();
                            // Only "data:" lines carry payloads. The "event:" lines are skipped
                            // because the event type is read again from the JSON "type" field.
                            if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal)) continue;

                            var payload = line.Substring(5).TrimStart();
                            if (payload.Length == 0) continue;

                            JObject evt;
                            try
                            {
                                evt = JObject.Parse(payload);
                            }
                            catch (JsonException)
                            {
                                // A data line that is not valid JSON is skipped so one bad event
                                // does not abort the whole reply.
                                continue;
                            }

                            var type = (string)evt["type"];
                            if (type == null) continue;

                            switch (type)
                            {
                                case "error":
                                    throw BuildApiException(httpResp.StatusCode, payload);

                                case "message_start":
                                    {
                                        var msg = evt["message"] as JObject;
                                        var u = msg?["usage"] as JObject;
                                        if (u != null)
                                        {
                                            // Input and cache counts are read once here from
                                            // message_start. message_delta updates only the output
                                            // count.
                                            inputTokens = ((int?)u["input_tokens"]) ?? 0;
                                            cacheCreate = ((int?)u["cache_creation_input_tokens"]) ?? 0;
                                            cacheRead = ((int?)u["cache_read_input_tokens"]) ?? 0;
                                        }
                                        break;
                                    }

                                case "content_block_start":
                                    {
                                        var index = (evt["index"] as JValue)?.Value<int?>() ?? 0;
                                        var cb = evt["content_block"] as JObject;
                                        // Tool input arrives through the input_json_delta events;
                                        // an empty seed lets the deltas concatenate cleanly.
                                        var block = new BlockBuilder
                                        {
                                            Type = cb?["type"]?.ToString(),
                                        };
                                        if (block.Type == "tool_use")
                                        {
                                            block.ToolId = (string)cb["id"];
                                            block.ToolName = (string)cb["name"];
                                        }
                                        blockByIndex[index] = block;
                                        break;
                                    }

                                case "content_block_delta":
                                    {
                                        var index = (evt["index"] as JValue)?.Value<int?>() ?? 0;
                                        var delta = evt["delta"] as JObject;
                                        if (delta == null) break;
                                        var dType = (string)delta["type"];
                                        // A delta can arrive for an index with no
                                        // content_block_start. A typeless builder is made so its
                                        // argument text has somewhere to go, but it is never
                                        // emitted as a call because its Type is not "tool_use".
                                        if (!blockByIndex.TryGetValue(index, out var bb))
                                        {
                                            bb = new BlockBuilder();
                                            blockByIndex[index] = bb;
                                        }

                                        if (dType == "text_delta")
                                        {
                                            var d = (string)delta["text"] ?? "";
                                            if (d.Length == 0) break;
                                            textAcc.Append(d);
                                            // Exceptions from the progress observer are swallowed
                                            // so a UI fault cannot break the stream being read.
                                            try
                                            {
                                                onChunk?.Report(new LlmStreamEvent
                                                {
                                                    Kind = LlmStreamEventKind.TextDelta,
                                                    TextDelta = d,
                                                });
                                            }
                                            catch { /* observer fault ignored */ }
                                        }
                                        else if (dType == "input_json_delta")
                                        {
                                            // Partial JSON only — parsed as a whole at content_block_stop.
                                            var partial = (string)delta["partial_json"] ?? "";
                                            bb.ToolArgsJson.Append(partial);
                                        }
                                        else if (dType == "thinking_delta")
                                        {
                                            var d = (string)delta["thinking"] ?? "";
                                            if (d.Length == 0) break;
                                            try
                                            {
                                                onChunk?.Report(new LlmStreamEvent
                                                {
                                                    Kind = LlmStreamEventKind.ThinkingDelta,
                                                    TextDelta = d,
                                                });
                                            }
                                            catch { /* observer fault ignored */ }
                                        }
                                        break;
                                    }

                                case "content_block_stop":
                                    {
                                        var index = (evt["index"] as JValue)?.Value<int?>() ?? 0;
                                        if (blockByIndex.TryGetValue(index, out var bb) && bb.Type == "tool_use")
                                        {
                                            JObject args = null;
                                            var raw = bb.ToolArgsJson.ToString();
                                            // Empty argument text means a tool that takes no
                                            // parameters, so Args becomes an empty object.
                                            // Unparseable text is logged and also becomes an empty
                                            // object, so the turn still runs without failing.
                                            if (!string.IsNullOrWhiteSpace(raw))
                                            {
                                                try { args = JObject.Parse(raw); }
                                                catch (JsonException)
                                                {
                                                    PilotLog.Warn($"Anthropic stream: tool '{bb.ToolName}' returned malformed args.");
                                                    args = new JObject();
                                                }
                                            }

                                            var call = new LlmFunctionCall
                                            {
                                                CallId = bb.ToolId,
                                                Name = bb.ToolName,
                                                Args = args ?? new JObject(),
                                            };
                                            bb.AssembledCall = call;
                                            try
                                            {
                                                onChunk?.Report(new LlmStreamEvent
                                                {
                                                    Kind = LlmStreamEventKind.FunctionCallReady,
                                                    FunctionCall = call,
                                                });
                                            }
                                            catch { /* observer fault ignored */ }
                                        }
                                        break;
                                    }

                                case "message_delta":
                                    {
                                        var delta = evt["delta"] as JObject;
                                        var sr = (string)delta?["stop_reason"];
                                        if (!string.IsNullOrEmpty(sr)) stopReason = sr;
                                        var u = evt["usage"] as JObject;
                                        if (u != null)
                                        {
                                            // output_tokens is cumulative in message_delta, so the
                                            // latest value replaces the earlier one instead of
                                            // being added. A delta with no count keeps the
                                            // previous value.
                                            outputTokens = ((int?)u["output_tokens"]) ?? outputTokens;
                                        }
                                        break;
                                    }
                            }
                        }
                    }

                    // ---- Assemble the consolidated response ----
                    var calls = new List<LlmFunctionCall>();
                    // Calls are collected only from blocks whose content_block_stop arrived. A
                    // tool_use block cut off mid-stream never gets an AssembledCall and is dropped
                    // here, not passed on with half its arguments.
                    foreach (var kv in blockByIndex)
                    {
                        if (kv.Value.AssembledCall != null) calls.Add(kv.Value.AssembledCall);
                    }

                    var resp = new LlmResponse
                    {
                        Text = textAcc.Length > 0 ? textAcc.ToString() : null,
                        FunctionCalls = calls.Count > 0 ? calls : null,
                        FinishReason = NormalizeStopReason(stopReason),
                    };
                    // Usage stays null when every counter is zero, so a stream that never reported
                    // usage is distinguishable from one that really used zero tokens.
                    if (inputTokens > 0 || outputTokens > 0 || cacheCreate > 0 || cacheRead > 0)
                    {
                        resp.Usage = new LlmUsage
                        {
                            PromptTokens = inputTokens,
                            CompletionTokens = outputTokens,
                            CacheWriteTokens = cacheCreate,
                            CacheReadTokens = cacheRead,
                            TotalTokens = inputTokens + cacheCreate + cacheRead + outputTokens,
                        };
                    }
                    return resp;
                }
            }
        }

        // ====================================================================
        // Non-streaming generation
        // ====================================================================

        public async Task<LlmResponse> GenerateAsync(LlmRequest request, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var wireReq = BuildWireRequest(request);
            var url = BaseUrl + "/v1/messages";
            var json = JsonConvert.SerializeObject(wireReq, JsonSettings);

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
            {
                httpReq.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
                httpReq.Headers.TryAddWithoutValidation("anthropic-version", ApiVersion);
                httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    httpResp = await _shared.Value
                        .SendAsync(httpReq, HttpCompletionOption.ResponseContentRead, ct)
                        .ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (TaskCanceledException tce)
                {
                    throw new LlmApiException("Timeout connecting to Anthropic. Check your internet connection.", tce);
                }
                catch (HttpRequestException hex)
                {
                    PilotLog.Error($"Anthropic HttpRequestException at {url}", hex);
                    throw new LlmApiException(TranslateNetworkError(hex), hex);
                }

                using (httpResp)
                {
                    var body = httpResp.Content != null
                        ? await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : "";
                    if (!httpResp.IsSuccessStatusCode)
                    {
                        throw BuildApiException(httpResp.StatusCode, body);
                    }

                    var wire = ParseResponse(body);
                    return TranslateResponse(wire);
                }
            }
        }

        // ====================================================================
        // Wire request construction
        // ====================================================================

        AnthropicRequest BuildWireRequest(LlmRequest req)
        {
            var wire = new AnthropicRequest
            {
                Model = _modelId,
                // System prompt as a list of text content blocks: the cache_control goes
                // on the stable block only — the volatile block changes per turn and is
                // NEVER cached.
                //
                // Fall back to a plain string when:
                //   (a) there's no SystemPrompt at all (rare; internal probes), or
                //   (b) the caller left Stable/Volatile empty (custom-brain probes
                //       that only set SystemPrompt).
                System = BuildSystemPayload(req),
                // max_tokens = output budget (hard ceiling OutputTokenCeiling).
                MaxTokens = Math.Min(req.MaxOutputTokens ?? 4096, OutputTokenCeiling),
                // Only models whose thinking is on by default get an explicit adaptive
                // thinking block; all others are sent without one.
                Thinking = ThinkingAlreadyOnByDefault(_modelId)
                    ? new AnthropicThinkingConfig { Type = "adaptive", Display = "summarized" }
                    : null,
                OutputConfig = BuildOutputConfig(req.ResponseDepth, _modelId),
            };

            // Turns → messages.
            if (req.Turns != null)
            {
                foreach (var t in req.Turns)
                {
                    // A null turn, and a tool turn without a FunctionResult (TurnToMessage returns
                    // null), are left out. They do not split the role merge.
                    if (t == null) continue;
                    var msg = TurnToMessage(t);
                    if (msg == null) continue;

                    // Consecutive turns with the same role are merged into one message. A tool
                    // turn maps to role "user", so a tool result followed by a user turn becomes a
                    // single user message with the tool_result first.
                    if (wire.Messages.Count > 0 &&
                        string.Equals(wire.Messages[wire.Messages.Count - 1].Role, msg.Role, StringComparison.Ordinal))
                    {
                        wire.Messages[wire.Messages.Count - 1].Content.AddRange(msg.Content);
                    }
                    else
                    {
                        wire.Messages.Add(msg);
                    }
                }
            }

            // Tools.
            if (req.Tools != null && req.Tools.Count > 0)
            {
                wire.Tools = new List<AnthropicTool>();

                // Tool Search — regex variant. Only placed in the tools list when
                // we have more than ToolSearchThreshold tools.
                var useToolSearch = EnableToolSearch && req.Tools.Count > ToolSearchThreshold;
                if (useToolSearch)
                {
                    wire.Tools.Add(new AnthropicTool
                    {
                        Type = "tool_search_tool_regex_20251119",
                        Name = "tool_search_tool_regex",
                    });
                }

                foreach (var tool in req.Tools)
                {
                    if (tool == null || string.IsNullOrWhiteSpace(tool.Name)) continue;

                    // Defer non-core tools so Claude discovers them on demand via
                    // regex. Core tools are always loaded.
                    var defer = useToolSearch && !CoreToolNames.Contains(tool.Name);

                    wire.Tools.Add(new AnthropicTool
                    {
                        Name = tool.Name,
                        Description = tool.Description ?? "",
                        InputSchema = tool.Parameters != null
                            ? (JObject)tool.Parameters.DeepClone()
                            : new JObject { ["type"] = "object" },
                        DeferLoading = defer ? (bool?)true : null,
                    });
                }

                // With tool search on, the list always has at least the search tool, so
                // tool_choice stays "auto" even if every real tool was skipped.
                if (wire.Tools.Count > 0)
                {
                    wire.ToolChoice = new AnthropicToolChoice { Type = "auto" };
                }
                else
                {
                    // Tools can all be skipped for blank names. With no tools left, both tools and
                    // tool_choice are omitted rather than sent empty.
                    wire.Tools = null;
                }
            }

            return wire;
        }

        /// <summary>
        /// Build the system field payload — a string when there's no cacheable
        /// prefix, a two-element array when there is:
        ///
        ///   block 1 → SystemPromptStable     ← cache_control: ephemeral
        ///   block 2 → SystemPromptVolatile   ← NO cache_control
        ///
        /// Anthropic caches everything UP TO (and including) the last cache_control
        /// marker, so only the stable block enters the cached prefix.
        ///
        /// Refuses to cache unless BOTH halves are populated; otherwise falls back
        /// to the plain SystemPrompt string.
        /// </summary>
        static object BuildSystemPayload(LlmRequest req)
        {
            var stable = req.SystemPromptStable;
            var volatileHalf = req.SystemPromptVolatile;
            var stableOk = !string.IsNullOrEmpty(stable);
            var volatileOk = !string.IsNullOrEmpty(volatileHalf);

            // Caching needs both halves. A stable half with no volatile half falls through to the
            // plain SystemPrompt, and that text may differ from the stable half.
            if (stableOk && volatileOk)
            {
                var blocks = new List<AnthropicSystemBlock>
                {
                    new AnthropicSystemBlock
                    {
                        Type = "text",
                        Text = stable,
                        CacheControl = new AnthropicCacheControl { Type = "ephemeral" },
                    },
                    new AnthropicSystemBlock
                    {
                        Type = "text",
                        Text = volatileHalf,
                        // No CacheControl — this block is never part of the cached
                        // prefix. It re-bills fresh every turn.
                    },
                };

                PilotLog.Info($"Anthropic system payload: CACHED two-block form " +
                    $"(stable {stable.Length} chars + volatile {volatileHalf.Length} chars).");
                return blocks;
            }

            // Fall back to plain string (legacy path, no caching).
            if (!string.IsNullOrEmpty(req.SystemPrompt))
            {
                PilotLog.Info($"Anthropic system payload: plain string, NO cache_control " +
                    $"(stable={(stableOk ? stable.Length + " chars" : "empty")}, " +
                    $"volatile={(volatileOk ? volatileHalf.Length + " chars" : "empty")}). " +
                    $"Both halves must be non-empty for caching.");
            }

            // With no prompt at all, null is returned and the system field is dropped from the
            // body by NullValueHandling.Ignore.
            return string.IsNullOrEmpty(req.SystemPrompt) ? (object)null : req.SystemPrompt;
        }

        // ====================================================================
        // Turn translation
        // ====================================================================

        static AnthropicMessage TurnToMessage(LlmTurn turn)
        {
            switch (turn.Role)
            {
                case LlmRole.User:
                {
                    var blocks = new List<AnthropicContentBlock>();

                    // Images / PDFs first so the model "sees" them before the prompt text.
                    if (turn.Attachments != null)
                    {
                        foreach (var att in turn.Attachments)
                        {
                            if (att == null) continue;
                            if (att.Kind == LlmAttachmentKind.Image && att.Data != null)
                            {
                                blocks.Add(new AnthropicContentBlock
                                {
                                    Type = "image",
                                    Source = new AnthropicMediaSource
                                    {
                                        Type = "base64",
                                        MediaType = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType,
                                        Data = Convert.ToBase64String(att.Data),
                                    },
                                });
                            }
                            else if (att.Kind == LlmAttachmentKind.Pdf && att.Data != null)
                            {
                                blocks.Add(new AnthropicContentBlock
                                {
                                    Type = "document",
                                    Source = new AnthropicMediaSource
                                    {
                                        Type = "base64",
                                        MediaType = "application/pdf",
                                        Data = Convert.ToBase64String(att.Data),
                                    },
                                });
                            }
                        }
                    }

                    var textBlock = LlmTurnText.BuildUserText(turn);
                    if (!string.IsNullOrWhiteSpace(textBlock))
                    {
                        blocks.Add(new AnthropicContentBlock { Type = "text", Text = textBlock });
                    }
                    else if (blocks.Count == 0)
                    {
                        // A user turn with no usable text and no attachments gets placeholder text
                        // so the content array is never empty.
                        blocks.Add(new AnthropicContentBlock { Type = "text", Text = "(no message)" });
                    }

                    return new AnthropicMessage { Role = "user", Content = blocks };
                }

                case LlmRole.Assistant:
                {
                    var blocks = new List<AnthropicContentBlock>();

                    if (!string.IsNullOrWhiteSpace(turn.Text))
                    {
                        blocks.Add(new AnthropicContentBlock { Type = "text", Text = turn.Text });
                    }

                    if (turn.FunctionCalls != null)
                    {
                        foreach (var fc in turn.FunctionCalls)
                        {
                            if (fc == null || string.IsNullOrWhiteSpace(fc.Name)) continue;
                            blocks.Add(new AnthropicContentBlock
                            {
                                Type = "tool_use",
                                Id = string.IsNullOrEmpty(fc.CallId) ? ("toolu_" + Guid.NewGuid().ToString("N").Substring(0, 16)) : fc.CallId,
                                Name = fc.Name,
                                Input = fc.Args ?? new JObject(),
                            });
                        }
                    }

                    if (blocks.Count == 0)
                    {
                        // Anthropic rejects empty content arrays; emit a placeholder text.
                        blocks.Add(new AnthropicContentBlock { Type = "text", Text = "(no response)" });
                    }

                    return new AnthropicMessage { Role = "assistant", Content = blocks };
                }

                case LlmRole.Tool:
                {
                    if (turn.FunctionResult == null) return null;

                    var resultJson = turn.FunctionResult.Response != null
                        ? JsonConvert.SerializeObject(turn.FunctionResult.Response, Formatting.None)
                        : "{}";

                    var blocks = new List<AnthropicContentBlock>
                    {
                        new AnthropicContentBlock
                        {
                            Type = "tool_result",
                            ToolUseId = turn.FunctionResult.CallId ?? "",
                            ResultContent = resultJson,
                        },
                    };

                    // Images attached to the tool turn (e.g. a screenshot of what changed)
                    // are emitted right after the tool_result in the same user message so
                    // the model sees them in context. Only images — PDFs are not sent on
                    // a tool turn.
                    if (turn.Attachments != null)
                    {
                        foreach (var att in turn.Attachments)
                        {
                            if (att == null) continue;
                            // Unlike the user path, zero-length image data is skipped here as well
                            // as null data.
                            if (att.Kind == LlmAttachmentKind.Image && att.Data != null && att.Data.Length > 0)
                            {
                                blocks.Add(new AnthropicContentBlock
                                {
                                    Type = "image",
                                    Source = new AnthropicMediaSource
                                    {
                                        Type = "base64",
                                        MediaType = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType,
                                        Data = Convert.ToBase64String(att.Data),
                                    },
                                });
                            }
                        }
                    }

                    return new AnthropicMessage { Role = "user", Content = blocks };
                }
            }
            return null;
        }

        // ====================================================================
        // Wire response translation
        // ====================================================================

        static LlmResponse TranslateResponse(AnthropicResponse wire)
        {
            var resp = new LlmResponse();

            if (wire?.Content != null)
            {
                var sb = new StringBuilder();
                foreach (var block in wire.Content)
                {
                    if (block == null) continue;
                    if (string.Equals(block.Type, "text", StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(block.Text))
                        {
                            // Several text blocks are joined with single newlines, while streamed
                            // text is concatenated with no separator between blocks.
                            if (sb.Length > 0) sb.Append('\n');
                            sb.Append(block.Text);
                        }
                    }
                    else if (string.Equals(block.Type, "tool_use", StringComparison.Ordinal))
                    {
                        if (string.IsNullOrWhiteSpace(block.Name)) continue;
                        if (resp.FunctionCalls == null) resp.FunctionCalls = new List<LlmFunctionCall>();
                        resp.FunctionCalls.Add(new LlmFunctionCall
                        {
                            CallId = block.Id ?? ("toolu_" + Guid.NewGuid().ToString("N").Substring(0, 16)),
                            Name = block.Name,
                            Args = block.Input ?? new JObject(),
                        });
                    }
                    // "thinking" blocks intentionally ignored — internal chain-of-thought,
                    // not user-visible.
                }
                if (sb.Length > 0) resp.Text = sb.ToString();
            }

            resp.FinishReason = NormalizeStopReason(wire?.StopReason);

            if (wire?.Usage != null)
            {
                var newIn = wire.Usage["input_tokens"]?.Value<int?>() ?? 0;
                var cacheWrite = wire.Usage["cache_creation_input_tokens"]?.Value<int?>() ?? 0;
                var cacheRead = wire.Usage["cache_read_input_tokens"]?.Value<int?>() ?? 0;
                var output = wire.Usage["output_tokens"]?.Value<int?>() ?? 0;
                resp.Usage = new LlmUsage
                {
                    PromptTokens = newIn,
                    CompletionTokens = output,
                    CacheWriteTokens = cacheWrite,
                    CacheReadTokens = cacheRead,
                    TotalTokens = newIn + cacheWrite + cacheRead + output,
                };
            }

            return resp;
        }

        /// <summary>
        /// Translate Anthropic's stop reasons to the OpenAI-style labels LlmResponse
        /// uses everywhere else. Raw Anthropic values bubble up to the user as
        /// strings like "(empty response: max_tokens)" which the UI then displays
        /// verbatim — ugly and un-actionable. Mapping at the source means every
        /// downstream consumer sees a clean label.
        /// </summary>
        static string NormalizeStopReason(string raw)
        {
            switch (raw)
            {
                case "end_turn":
                case "stop_sequence":
                    return "stop";

                case "max_tokens":
                    return "length";

                case "tool_use":
                    return "tool_calls";

                case "refusal":
                    return "safety";

                default:
                    // Null / empty → "stop" so the downstream empty-response sanitizer
                    // doesn't light up for transport quirks.
                    if (!string.IsNullOrEmpty(raw)) return raw;  // pass through unknowns for visibility
                    return "stop";
            }
        }

        // ====================================================================
        // Parsing + error routing
        // ====================================================================

        static AnthropicResponse ParseResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new LlmApiException("Anthropic returned an empty response.");
            try
            {
                var resp = JsonConvert.DeserializeObject<AnthropicResponse>(body);
                if (resp == null) throw new LlmApiException("Could not parse the Anthropic response (null).");
                return resp;
            }
            catch (JsonException jex)
            {
                PilotLog.Warn($"Anthropic response JSON parse failed: {jex.Message}");
                throw new LlmApiException("Could not parse the response from Anthropic — server returned an unexpected format.", jex);
            }
        }

        /// <summary>
        /// Build the output_config.effort hint for models that support it.
        /// Fast → low, Balanced → medium, Deep → high; Auto (or anything else)
        /// omits effort entirely and lets the model use its default.
        /// </summary>
        static AnthropicOutputConfig BuildOutputConfig(string depth, string modelId)
        {
            // Models outside the effort list never get output_config, whatever depth was asked
            // for.
            if (!SupportsEffort(modelId)) return null;

            string effort;
            switch (depth)
            {
                case "fast": effort = "low"; break;
                case "deep": effort = "high"; break;
                case "balanced": effort = "medium"; break;
                default: return null; // auto / unknown → omit, let model decide
            }

            return new AnthropicOutputConfig { Effort = effort };
        }

        /// <summary>
        /// True for models where thinking ships ON by default. Prefix-only match (not
        /// an exact list) so new dated variants inherit the behavior.
        /// </summary>
        static bool ThinkingAlreadyOnByDefault(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return false;
            var m = modelId.ToLowerInvariant();
            // Only these prefixes get the adaptive thinking block. Any other model id is sent
            // without a thinking field.
            return m.StartsWith("claude-sonnet-5") ||
                   m.StartsWith("claude-opus-5") ||
                   m.StartsWith("claude-fable-") ||
                   m.StartsWith("claude-mythos-");
        }

        static bool SupportsEffort(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return false;
            var m = modelId.ToLowerInvariant();
            // Haiku models don't accept the "effort" knob. Prefix match so
            // dated variants pass through, matching ThinkingAlreadyOnByDefault above.
            if (m.Contains("haiku")) return false;
            return m.StartsWith("claude-opus-") ||
                   m.StartsWith("claude-sonnet-5") ||
                   m.StartsWith("claude-sonnet-4-6") ||
                   m.StartsWith("claude-fable-") ||
                   m.StartsWith("claude-mythos-");
        }

        LlmApiException BuildApiException(HttpStatusCode status, string body)
        {
            string apiMessage = null;
            string errorType = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var envelope = JsonConvert.DeserializeObject<AnthropicErrorEnvelope>(body);
                    if (envelope?.Error != null)
                    {
                        apiMessage = envelope.Error.Message;
                        errorType = envelope.Error.Type;
                    }
                }
            }
            catch { /* tolerated */ }

            // Only the log line is truncated, to 1500 characters plus an ellipsis. The parsed
            // error message is passed on in full.
            var trimmed = string.IsNullOrEmpty(body)
                ? ""
                : (body.Length > 1500 ? body.Substring(0, 1500) + "…" : body);
            PilotLog.Warn($"Anthropic HTTP {(int)status} ({errorType ?? "no-type"}): {trimmed}");

            var friendly = TranslateApiError(status, errorType, apiMessage);
            return new LlmApiException(friendly, null, ProviderId, status, errorType, apiMessage);
        }

        static string TranslateApiError(HttpStatusCode httpStatus, string errorType, string rawMessage)
        {
            var msg = (rawMessage ?? "").ToLowerInvariant();

            // The checks run in this order and the first match wins. A 500 that carries a
            // billing_error type is reported as billing, not as a server fault.
            if (httpStatus == HttpStatusCode.Unauthorized ||
                string.Equals(errorType, "authentication_error", StringComparison.OrdinalIgnoreCase))
            {
                return "Anthropic API key invalid. Open Settings → Reconfigure.";
            }
            if (httpStatus == HttpStatusCode.Forbidden ||
                string.Equals(errorType, "permission_error", StringComparison.OrdinalIgnoreCase))
            {
                return "This key isn't authorized for the selected Claude model.";
            }
            if (httpStatus == HttpStatusCode.PaymentRequired ||
                string.Equals(errorType, "billing_error", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("credit balance"))
            {
                return "Anthropic account needs credit. Add billing: console.anthropic.com/settings/billing";
            }
            if (httpStatus == (HttpStatusCode)429 ||
                string.Equals(errorType, "rate_limit_error", StringComparison.OrdinalIgnoreCase))
            {
                return "Anthropic rate limit reached. Try again in a moment, or pick Haiku in Settings.";
            }
            if (httpStatus == HttpStatusCode.NotFound ||
                string.Equals(errorType, "not_found_error", StringComparison.OrdinalIgnoreCase))
            {
                return "This Claude model isn't available on your account. Switch model in Settings.";
            }
            if ((int)httpStatus >= 500 ||
                string.Equals(errorType, "api_error", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(errorType, "overloaded_error", StringComparison.OrdinalIgnoreCase))
            {
                return "Anthropic servers are having a temporary issue. Try again in a moment.";
            }
            return $"Anthropic error ({(int)httpStatus}). See Pilot AI log for details.";
        }

        static string TranslateNetworkError(HttpRequestException hex)
        {
            var msg = (hex.Message ?? "").ToLowerInvariant();
            string inner = "";
            var e = hex.InnerException;
            // Only the deepest inner exception's message is kept, since it usually names the
            // socket or TLS cause. Outer wrappers are passed over.
            while (e != null) { inner = e.Message ?? ""; if (e.InnerException == null) break; e = e.InnerException; }
            var lower = inner.ToLowerInvariant();

            // A DNS failure is recognised either by "name" and "resolve" both appearing in the
            // outer message or by "no such host" in the innermost one.
            if ((msg.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 msg.IndexOf("resolve", StringComparison.OrdinalIgnoreCase) >= 0) ||
                lower.Contains("no such host"))
            {
                return "DNS resolution failed for Anthropic. Check your internet/firewall.";
            }
            if (msg.Contains("ssl") || msg.Contains("tls") || lower.Contains("ssl"))
            {
                return "Secure connection to Anthropic failed (TLS/SSL). Detail: " + inner;
            }
            var detail = !string.IsNullOrWhiteSpace(inner) ? inner : hex.Message;
            return $"Could not reach Anthropic. Detail: {detail}";
        }

        // ----- streaming accumulator -----

        private sealed class BlockBuilder
        {
            public string Type;        // "text" | "tool_use" | "thinking"
            public string ToolId;
            public string ToolName;
            /// <summary>
            /// Argument text grows with each input_json_delta and is parsed only once, at
            /// content_block_stop, because single fragments are not valid JSON on their own.
            /// </summary>
            public StringBuilder ToolArgsJson = new StringBuilder();
            public LlmFunctionCall AssembledCall;
        }
    }
}
