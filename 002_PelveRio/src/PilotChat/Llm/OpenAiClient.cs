/*
 * Sends chat requests to an OpenAI-style `/chat/completions` endpoint and turns the replies into
 * the provider-neutral `LlmResponse`. Both entry points, `GenerateStreamingAsync` and
 * `GenerateAsync`, build the same request body through `BuildWireRequest`, which maps the system
 * prompt, history turns, attachments and tool declarations. Both post it over one process-wide
 * `HttpClient` held in a `Lazy`, and both route non-success statuses through `BuildApiException`
 * and `TranslateApiError` into user-facing `LlmApiException` messages. The streaming path reads
 * server-sent `data:` lines, reports text, reasoning and finished tool calls as progress events,
 * and builds the final response as it goes; the non-streaming path deserialises one JSON body and
 * maps it in `TranslateResponse`. Both paths normalise token usage the same way, reporting cached
 * prompt tokens apart from uncached ones, while `TranslateNetworkError` classifies transport
 * failures and `DisposeShared` releases the shared client.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// OpenAI-compatible client. Despite the "OpenAi" in the name, this speaks the OpenAI v1
    /// /chat/completions wire format and is reused for every provider whose API is mimetic —
    /// xAI Grok, DeepSeek, OpenRouter, Mistral. Provider identity
    /// comes from <see cref="ProviderId"/> + base URL + API key + model id. The SAME client
    /// instance handles both streaming and non-streaming calls.
    ///
    /// Defensive notes:
    /// - All JSON goes through Newtonsoft.Json.
    /// - HttpClient created with AutomaticDecompression for GZip/Deflate (provider side varies).
    /// - Network error translation looks at the innermost exception message.
    /// - 429 rate-limits parse the message hint and surface a friendly "Try in N s" message.
    /// - Tool/function calls are translated to OpenAI's `tool_calls` shape on the way out and
    ///   parsed back on the way in.
    /// </summary>
    internal sealed class OpenAiClient : ILlmClient
    {
        /// <summary>
        /// Endpoint and credentials are fixed per instance; the constructor trims them and rejects
        /// blanks, so every request built later can rely on non-empty values here.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _modelId;
        private readonly string _baseUrl;
        /// <summary>
        /// Name used in every user-facing error and log line; when none is passed it falls back to
        /// the trimmed provider id.
        /// </summary>
        private readonly string _providerDisplayName;

        // Lazy-initialised shared client.
        private static readonly Lazy<HttpClient> _shared = new Lazy<HttpClient>(CreateClient);

        /// <summary>
        /// Trimmed provider id, compared case-insensitively by OutputTokenCeiling and
        /// ResolveBillingUrl and passed unchanged to the catalog lookup and to LlmApiException.
        /// </summary>
        public string ProviderId { get; }
        public string ModelId => _modelId;

        /// <summary>
        /// Per-provider max output tokens. Direct OpenAI and DeepSeek get 32K; every other
        /// provider (xAI, OpenRouter, Mistral, ...) gets an 8K safe default.
        /// </summary>
        private int OutputTokenCeiling
        {
            get
            {
                // Matching is done on a lower-cased copy, so "OpenAI" and "openai" get the same
                // ceiling; any id not listed, including a custom gateway, falls to the 8192
                // default.
                switch ((ProviderId ?? "").ToLowerInvariant())
                {
                    case "deepseek": return 32768;   // V4 Pro extended thinking — generous budget
                    case "openai":   return 32768;
                    default:         return 8192;    // xai, openrouter, mistral safe floor
                }
            }
        }

        /// <summary>
        /// Caps a requested output limit at the provider ceiling but never raises it. A request of
        /// 50000 on a "deepseek" client sends 32768, a request of 4000 on "xai" sends 4000, and a
        /// null request stays null, so JsonSettings omits the field and the server applies its own
        /// default.
        /// </summary>
        private int? ClampOutput(int? requested)
        {
            if (!requested.HasValue) return null;
            return Math.Min(requested.Value, OutputTokenCeiling);
        }

        /// <summary>
        /// All four required values are validated up front, so a misconfigured provider fails when
        /// the client is constructed rather than on its first request. Trailing slashes are removed
        /// from the base URL because each call appends "/chat/completions"; a base ending in "/v1/"
        /// therefore yields ".../v1/chat/completions" without a double slash.
        /// </summary>
        public OpenAiClient(string providerId, string baseUrl, string apiKey, string modelId, string providerDisplayName = null)
        {
            if (string.IsNullOrWhiteSpace(providerId)) throw new ArgumentException("Provider id cannot be empty.", nameof(providerId));
            if (string.IsNullOrWhiteSpace(baseUrl))    throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));
            if (string.IsNullOrWhiteSpace(apiKey))     throw new ArgumentException("API key cannot be empty.", nameof(apiKey));
            if (string.IsNullOrWhiteSpace(modelId))    throw new ArgumentException("Model id cannot be empty.", nameof(modelId));
            ProviderId = providerId.Trim();
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey.Trim();
            _modelId = modelId.Trim();
            _providerDisplayName = string.IsNullOrWhiteSpace(providerDisplayName) ? ProviderId : providerDisplayName;
        }

        /// <summary>
        /// Runs once, on first access to _shared. It ORs TLS 1.2 into the process-wide
        /// ServicePointManager protocols and leaves any protocols already enabled in place; a
        /// failure there is swallowed so client creation still goes ahead. The handler inflates
        /// gzip and deflate bodies, and cookies are off so nothing carries across the providers
        /// that share this client.
        /// </summary>
        private static HttpClient CreateClient()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                UseCookies = false
            };
            // The five-minute Timeout bounds each whole non-streaming exchange. It is also handed
            // to the streaming loop as the longest wait allowed for a single line.
            var c = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
            // These defaults apply to every request on the shared client. Authorization is set per
            // HttpRequestMessage instead, because instances with different keys all send through
            // this one client.
            c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PelveRio-PilotChat", "1.0"));
            c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return c;
        }

        /// <summary>Dispose the shared HttpClient so the underlying TCP pool unwinds at app
        /// exit.</summary>
        public static void DisposeShared()
        {
            // IsValueCreated is checked first so that disposal never creates a client just to
            // dispose it. The Lazy keeps returning the disposed instance afterwards, so this
            // belongs after the last request has finished.
            try { if (_shared.IsValueCreated) _shared.Value.Dispose(); } catch { }
        }

        // ------------------------------------------------------------------
        // Streaming wire
        // ------------------------------------------------------------------

        /// <summary>
        /// Aggregator for streamed tool calls. OpenAI emits the tool call in pieces:
        /// id+name on the first delta for that index, then `arguments` get concatenated
        /// across the rest. We mirror that into this builder, then materialise on stream end.
        /// </summary>
        private sealed class ToolCallBuilder
        {
            /// <summary>
            /// Id and Name are overwritten by any later non-empty fragment, while Arguments only
            /// ever grows by appending.
            /// </summary>
            public string Id;
            public string Name;
            public StringBuilder Arguments = new StringBuilder();
        }

        /// <summary>
        /// Posts with ResponseHeadersRead so the response is available as soon as headers arrive
        /// and the body can be read line by line. Text deltas are both reported through onChunk and
        /// accumulated for the returned response, while tool calls are reported only after the
        /// stream ends and their arguments are complete. Every Report call is wrapped in a
        /// try/catch, so an exception from the progress handler cannot abort the stream.
        /// </summary>
        public async Task<LlmResponse> GenerateStreamingAsync(LlmRequest request, IProgress<LlmStreamEvent> onChunk, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var wireReq = BuildWireRequest(request);
            // Stream is set here rather than in BuildWireRequest, which is shared with the
            // non-streaming path and leaves it unset.
            wireReq.Stream = true;
            // `stream_options.include_usage=true` makes OpenAI-compatible servers (OpenAI,
            // OpenRouter, xAI) send a final `usage` block even on streaming responses,
            // matching our non-streaming token tracking. Servers that don't understand the
            // field ignore it harmlessly.
            wireReq.StreamOptions = new JObject { ["include_usage"] = true };

            var url = _baseUrl + "/chat/completions";
            var json = JsonConvert.SerializeObject(wireReq, JsonSettings);

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // Bearer auth is attached per request; the key is never placed on the shared
                // client's default headers.
                httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                // OpenRouter strongly encourages these for analytics + abuse mitigation.
                // Harmless on the other endpoints — they just get ignored as unknown headers.
                httpReq.Headers.TryAddWithoutValidation("HTTP-Referer", "https://pelverio.example");
                httpReq.Headers.TryAddWithoutValidation("X-Title", "VELMETIX Tools - Pilot Chat");
                httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    // With ResponseHeadersRead, SendAsync completes once headers arrive, so the
                    // HttpClient Timeout covers only the wait for headers here; the body is read
                    // afterwards inside the loop below.
                    httpResp = await _shared.Value
                        .SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (TaskCanceledException tex)
                {
                    // A TaskCanceledException that arrives without caller cancellation is how
                    // HttpClient reports its own Timeout expiring, so it becomes a timeout
                    // message. The filter just above rethrows genuine caller cancellation
                    // unchanged.
                    throw new LlmApiException("Timeout connecting to " + _providerDisplayName + ".", tex);
                }
                catch (HttpRequestException hex)
                {
                    // The raw exception is logged with the URL before it is replaced by a
                    // friendlier message, so the full detail stays in the log.
                    PilotLog.Error(_providerDisplayName + " HttpRequestException at " + url, hex);
                    throw new LlmApiException(TranslateNetworkError(hex), hex);
                }

                using (httpResp)
                {
                    if (!httpResp.IsSuccessStatusCode)
                    {
                        // On a failed status the whole body is read as a string for
                        // BuildApiException to parse as an error envelope, and a null Content
                        // counts as an empty body. No stream parsing happens in this case.
                        var msg = httpResp.Content == null ? "" : await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        throw BuildApiException(httpResp.StatusCode, msg);
                    }

                    try
                    {
                        var fullText = new StringBuilder();
                        // Tool-call accumulator indexed by tool_call.index — the SSE chunks
                        // arrive in pieces (id+name first with index, then arguments
                        // chunk-by-chunk each tagged with the SAME index) and we have to
                        // re-assemble exactly as the model emitted them.
                        var toolBuilders = new System.Collections.Generic.Dictionary<int, ToolCallBuilder>();
                        string finishReason = null;
                        JObject usageBlock = null;

                        // The usings dispose in reverse order: the cancellation registration
                        // first, then the linked source, the reader and the stream. Because
                        // stream.Dispose is registered on readCts, cancelling ct, or cancelling
                        // readCts from the read helper, closes the stream and unblocks a read that
                        // is pending.
                        using (var stream = await httpResp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        using (readCts.Token.Register(() => stream.Dispose()))
                        {
                            string line;
                            // A null line means the server closed the stream. The loop also ends
                            // on the "[DONE]" sentinel, and either way control falls through to
                            // building the response below.
                            while ((line = await LlmStream.ReadLineOrAbortAsync(reader, ct, readCts, _shared.Value.Timeout, _providerDisplayName).ConfigureAwait(false)) != null)
                            {
                                // Cancellation is also checked once per received line; a stalled
                                // read is broken by closing the stream on cancellation or when no
                                // line arrives within the HttpClient timeout.
                                ct.ThrowIfCancellationRequested();
                                // Server-sent event streams separate frames with blank lines and
                                // may include other field lines or ":" comments. Only "data:"
                                // lines carry JSON here, so everything else is skipped.
                                if (line.Length == 0) continue;
                                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                                // Substring(5) removes "data:" and TrimStart drops the optional
                                // space, so "data: {...}" and "data:{...}" both yield "{...}".
                                var payload = line.Substring(5).TrimStart();
                                if (payload.Length == 0) continue;
                                // "[DONE]" is the end-of-stream sentinel. Breaking here ignores
                                // any trailing lines and goes straight to building the response.
                                if (payload == "[DONE]") break;

                                JObject chunk;
                                try { chunk = JObject.Parse(payload); }
                                catch (JsonException jex)
                                {
                                    // Logged loudly so malformed chunks don't vanish silently.
                                    PilotLog.Warn(_providerDisplayName + " stream: malformed chunk skipped: " + jex.Message);
                                    continue;
                                }

                                // Usage is captured before the choices checks because a usage
                                // chunk can carry an empty choices array, which the continue below
                                // would otherwise skip.
                                var usage = chunk["usage"] as JObject;
                                if (usage != null) usageBlock = usage;

                                var choices = chunk["choices"] as JArray;
                                if (choices == null || choices.Count == 0) continue;
                                // Only choices[0] is read; any further choices in a chunk are
                                // ignored.
                                var first = choices[0] as JObject;
                                if (first == null) continue;

                                // The last non-empty finish_reason across all chunks wins. If none
                                // arrives it stays null, and NormalizeFinishReason later reports
                                // "stop".
                                var fr = (string)first["finish_reason"];
                                if (!string.IsNullOrEmpty(fr)) finishReason = fr;

                                var delta = first["delta"] as JObject;
                                if (delta == null) continue;

                                // Casting a missing or JSON-null token to string gives null, which
                                // the IsNullOrEmpty check skips; that covers deltas that carry
                                // only a role or only tool-call fragments.
                                var textPiece = (string)delta["content"];
                                if (!string.IsNullOrEmpty(textPiece))
                                {
                                    fullText.Append(textPiece);
                                    try { onChunk?.Report(new LlmStreamEvent {
                                        Kind = LlmStreamEventKind.TextDelta,
                                        TextDelta = textPiece
                                    }); } catch { }
                                }

                                // DeepSeek-reasoner streams chain-of-thought in a separate
                                // `reasoning_content` field. Surface as Thinking deltas so the
                                // UI can render it distinct from the final answer body. Not
                                // included in fullText, so it is not part of the returned text.
                                var reasoningPiece = (string)delta["reasoning_content"];
                                if (!string.IsNullOrEmpty(reasoningPiece))
                                {
                                    try { onChunk?.Report(new LlmStreamEvent {
                                        Kind = LlmStreamEventKind.ThinkingDelta,
                                        TextDelta = reasoningPiece
                                    }); } catch { }
                                }

                                // Tool-call deltas are arrays — each element carries its own
                                // `index` so a single delta message can stuff multiple
                                // tool calls in parallel (rare but legal).
                                var tcs = delta["tool_calls"] as JArray;
                                if (tcs != null)
                                {
                                    foreach (var eltoken in tcs)
                                    {
                                        var el = eltoken as JObject;
                                        if (el == null) continue;
                                        // A fragment without "index" is filed under 0, so a server
                                        // that omits the field still gets one assembled call.
                                        // Fragments that share an index are merged into the same
                                        // builder.
                                        var idx = (int?)el["index"] ?? 0;
                                        if (!toolBuilders.TryGetValue(idx, out var builder))
                                        {
                                            builder = new ToolCallBuilder();
                                            toolBuilders[idx] = builder;
                                        }
                                        var idPiece = (string)el["id"];
                                        if (!string.IsNullOrEmpty(idPiece)) builder.Id = idPiece;
                                        var fn = el["function"] as JObject;
                                        if (fn != null)
                                        {
                                            var namePiece = (string)fn["name"];
                                            if (!string.IsNullOrEmpty(namePiece)) builder.Name = namePiece;
                                            var argsPiece = (string)fn["arguments"];
                                            // Argument fragments are raw JSON text split at
                                            // arbitrary points, for example {"pa followed by
                                            // th":"a"}. They are parsed only after the stream
                                            // ends, never per chunk.
                                            if (!string.IsNullOrEmpty(argsPiece)) builder.Arguments.Append(argsPiece);
                                        }
                                    }
                                }
                            }
                        }

                        // Materialise completed tool calls and notify the consumer.
                        var calls = new System.Collections.Generic.List<LlmFunctionCall>();
                        foreach (var kvp in toolBuilders)
                        {
                            var b = kvp.Value;
                            // A builder that never received a name is dropped, since a call cannot
                            // be dispatched without one. Blank arguments give an empty object, and
                            // unparseable ones are logged and also replaced by an empty object.
                            if (string.IsNullOrEmpty(b.Name)) continue;
                            JObject argsObj = null;
                            var raw = b.Arguments.ToString();
                            if (!string.IsNullOrWhiteSpace(raw))
                            {
                                try { argsObj = JObject.Parse(raw); }
                                catch (JsonException)
                                {
                                    PilotLog.Warn(_providerDisplayName + " stream tool '" + b.Name + "' returned non-JSON arguments — using empty object.");
                                    argsObj = new JObject();
                                }
                            }
                            // Args is never null on the returned call, while CallId stays null if
                            // the server sent no id for that index.
                            var call = new LlmFunctionCall { CallId = b.Id, Name = b.Name, Args = argsObj ?? new JObject() };
                            calls.Add(call);
                            try { onChunk?.Report(new LlmStreamEvent {
                                Kind = LlmStreamEventKind.FunctionCallReady,
                                FunctionCall = call
                            }); } catch { }
                        }

                        // Text and FunctionCalls are left null rather than empty when nothing of
                        // that kind arrived, so callers can test them for null.
                        var result = new LlmResponse
                        {
                            Text = fullText.Length > 0 ? fullText.ToString() : null,
                            FunctionCalls = calls.Count > 0 ? calls : null,
                            FinishReason = NormalizeFinishReason(finishReason)
                        };
                        if (usageBlock != null)
                        {
                            // Missing counts default to 0. For example, prompt_tokens 1200 with
                            // cached_tokens 1000 gives PromptTokens 200 and CacheReadTokens 1000;
                            // with completion_tokens 300 and no total_tokens, TotalTokens is 1200
                            // + 300 = 1500, which counts the cached tokens once.
                            var prompt     = (int?)usageBlock["prompt_tokens"] ?? 0;
                            var completion = (int?)usageBlock["completion_tokens"] ?? 0;
                            // DeepSeek auto-caching surfaces cache hits as the direct field
                            // `prompt_cache_hit_tokens` (sibling of `prompt_tokens`, NOT nested).
                            // OpenAI / xAI / OpenRouter use `prompt_tokens_details.cached_tokens`.
                            // Probe BOTH so one code path covers every wire.
                            int cacheRead = 0;
                            var details = usageBlock["prompt_tokens_details"] as JObject;
                            if (details != null) cacheRead = (int?)details["cached_tokens"] ?? 0;
                            // The direct field is consulted only when the nested count is absent
                            // or zero, so a body that carries both is never counted twice.
                            if (cacheRead == 0) cacheRead = (int?)usageBlock["prompt_cache_hit_tokens"] ?? 0;
                            // Normalise to PromptTokens = uncached-only so the ctx% display
                            // is consistent; clamped at 0.
                            int uncached = prompt - cacheRead;
                            if (uncached < 0) uncached = 0;
                            result.Usage = new LlmUsage
                            {
                                PromptTokens = uncached,
                                CompletionTokens = completion,
                                CacheReadTokens = cacheRead,
                                TotalTokens = (int?)usageBlock["total_tokens"] ?? (prompt + completion)
                            };
                        }
                        return result;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (LlmApiException) { throw; }
                    catch (Exception ex)
                    {
                        // Cancellation and LlmApiException pass through the two catches above
                        // unchanged. Any other exception thrown while reading or assembling the
                        // stream is logged with its type and thread id, then wrapped in
                        // LlmApiException.
                        PilotLog.Error($"{_providerDisplayName} stream failed: {ex.GetType().Name} on thread {Thread.CurrentThread.ManagedThreadId}", ex);
                        throw new LlmApiException(_providerDisplayName + " stream parse failed: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// ResponseContentRead buffers the whole body before SendAsync completes, so the HttpClient
        /// Timeout covers the full exchange here. Headers, exception handling and error mapping
        /// match the streaming path.
        /// </summary>
        public async Task<LlmResponse> GenerateAsync(LlmRequest request, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var wireReq = BuildWireRequest(request);
            var url = _baseUrl + "/chat/completions";
            var json = JsonConvert.SerializeObject(wireReq, JsonSettings);

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
            {
                httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                httpReq.Headers.TryAddWithoutValidation("HTTP-Referer", "https://pelverio.example");
                httpReq.Headers.TryAddWithoutValidation("X-Title", "VELMETIX Tools - Pilot Chat");
                httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    httpResp = await _shared.Value
                        .SendAsync(httpReq, HttpCompletionOption.ResponseContentRead, ct)
                        .ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (TaskCanceledException tex)
                {
                    // This exception surfaces to the user when the client's five-minute Timeout
                    // expires without any caller cancellation.
                    throw new LlmApiException("Timeout connecting to " + _providerDisplayName + ". Check your internet connection.", tex);
                }
                catch (HttpRequestException hex)
                {
                    PilotLog.Error(_providerDisplayName + " HttpRequestException at " + url, hex);
                    throw new LlmApiException(TranslateNetworkError(hex), hex);
                }

                using (httpResp)
                {
                    // The body is read before the status check so that the same string can feed
                    // either BuildApiException or ParseResponse.
                    var respText = httpResp.Content == null ? "" : await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!httpResp.IsSuccessStatusCode)
                        throw BuildApiException(httpResp.StatusCode, respText);

                    var wire = ParseResponse(respText);
                    return TranslateResponse(wire);
                }
            }
        }

        // ------------------------------------------------------------------
        // Wire detection
        // ------------------------------------------------------------------

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            DateParseHandling = DateParseHandling.None
        };

        /// <summary>
        /// This is a pure prefix test on the trimmed, lower-cased id, so any id that starts with a
        /// listed prefix matches whatever its suffix or letter case, and a null or empty id never
        /// matches.
        /// </summary>
        private static bool ModelRequiresMaxCompletionTokens(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return false;
            var m = modelId.Trim().ToLowerInvariant();
            if (m.StartsWith("gpt-5")) return true;
            if (m.StartsWith("o1") || m.StartsWith("o3") || m.StartsWith("o4")) return true;
            return false;
        }

        private OpenAiRequest BuildWireRequest(LlmRequest req)
        {
            var w = new OpenAiRequest { Model = _modelId };
            // For models that pass that test, Temperature stays null and is omitted from the JSON,
            // and the output cap goes into MaxCompletionTokens instead of MaxTokens. Only one of
            // the two limit fields is ever set.
            w.Temperature = ModelRequiresMaxCompletionTokens(_modelId) ? (double?)null : req.Temperature;
            if (ModelRequiresMaxCompletionTokens(_modelId))
                w.MaxCompletionTokens = ClampOutput(req.MaxOutputTokens);
            else
                w.MaxTokens = ClampOutput(req.MaxOutputTokens);

            // When present, the system prompt is always the first message, ahead of the history.
            if (!string.IsNullOrEmpty(req.SystemPrompt))
                w.Messages.Add(new OpenAiMessage { Role = "system", Content = req.SystemPrompt });

            // History — translate each LlmTurn into zero or one OpenAiMessage.
            if (req.Turns != null)
            {
                foreach (var turn in req.Turns)
                {
                    if (turn == null) continue;
                    // TurnToMessage returns null for roles it does not map and for tool turns
                    // without a result; those turns are dropped rather than sent as empty
                    // messages.
                    var msg = TurnToMessage(turn);
                    if (msg != null) w.Messages.Add(msg);
                }
            }

            // If every declared tool is skipped, Tools is reset to null, so the request carries
            // neither an empty tools array nor a tool_choice.
            if (req.Tools != null && req.Tools.Count > 0)
            {
                w.Tools = new List<OpenAiTool>();
                foreach (var t in req.Tools)
                {
                    // Tools without a name are skipped. The parameters schema is deep-cloned so
                    // that later changes to the request's tool objects do not alter this wire
                    // object, and a missing schema becomes the minimal {"type":"object"}.
                    if (t == null || string.IsNullOrWhiteSpace(t.Name)) continue;
                    w.Tools.Add(new OpenAiTool
                    {
                        Type = "function",
                        Function = new OpenAiFunctionDecl
                        {
                            Name = t.Name,
                            Description = t.Description ?? "",
                            // The parameters schema is already OpenAI-shaped at construction
                            // (object/properties/required)
                            // — pass through directly without further coercion.
                            Parameters = t.Parameters == null
                                ? new JObject { ["type"] = "object" }
                                : (JObject)t.Parameters.DeepClone()
                        }
                    });
                }
                // Hint that the model should pick a tool when one fits. Without this, some
                // downstream variants default to "none" and silently ignore the declarations.
                if (w.Tools.Count > 0) w.ToolChoice = "auto";
                else w.Tools = null;
            }

            return w;
        }

        /// <summary>
        /// Returns at most one wire message per turn, choosing its shape by role: user turns become
        /// a plain string or a parts array, assistant turns may carry tool_calls, and tool turns
        /// carry a result that is linked back by id.
        /// </summary>
        private static OpenAiMessage TurnToMessage(LlmTurn turn)
        {
            switch (turn.Role)
            {
                case LlmRole.User:
                    // Vision + PDF support for the OpenAI-compat wire. Non-image/PDF attachments
                    // are inlined as text via LlmTurnText first. Image/Pdf attachments stay
                    // structured and go straight to the multi-part content[] wire.
                    bool hasVision = false;
                    // The scan looks for at least one Image or Pdf attachment that has data. Only
                    // then does the message switch from a plain string to a parts array, so
                    // text-only turns keep the simpler wire shape.
                    if (turn.Attachments != null)
                    {
                        foreach (var att in turn.Attachments)
                        {
                            if (att == null) continue;
                            if ((att.Kind == LlmAttachmentKind.Image ||
                                 att.Kind == LlmAttachmentKind.Pdf) &&
                                att.Data != null)
                            {
                                hasVision = true;
                                break;
                            }
                        }
                    }

                    // BuildUserText is used in both branches, so the text part is produced the
                    // same way whether or not the turn carries images or PDFs.
                    var contentText = LlmTurnText.BuildUserText(turn);

                    if (!hasVision)
                    {
                        // An empty user text becomes a single space rather than an empty string,
                        // so the message still has non-empty content.
                        if (string.IsNullOrEmpty(contentText)) contentText = " ";
                        return new OpenAiMessage { Role = "user", Content = contentText };
                    }
                    else
                    {
                        // Multimodal: multi-part content[] array (text + image data URLs + file URLs).
                        var parts = new List<OpenAiContentPart>();
                        // In the parts array an empty text part is left out instead. The image or
                        // file parts added below already make the content non-empty, since
                        // hasVision guarantees at least one of them.
                        if (!string.IsNullOrEmpty(contentText))
                            parts.Add(new OpenAiContentPart { Type = "text", Text = contentText });

                        foreach (var att in turn.Attachments)
                        {
                            if (att == null || att.Data == null) continue;
                            if (att.Kind == LlmAttachmentKind.Image)
                            {
                                // A missing MIME type defaults to image/png. The bytes are
                                // embedded as a base64 data URL, where every 3 bytes become 4
                                // characters, so an attachment grows by about a third on the wire.
                                var mime = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType;
                                var b64 = Convert.ToBase64String(att.Data);
                                var url = "data:" + mime + ";base64," + b64;
                                parts.Add(new OpenAiContentPart
                                {
                                    Type = "image_url",
                                    ImageUrl = new OpenAiImageUrl { Url = url }
                                });
                            }
                            else if (att.Kind == LlmAttachmentKind.Pdf)
                            {
                                // Inline base64 PDF goes through the multi-part content[] wire
                                // as a `file` block.
                                var b64pdf = Convert.ToBase64String(att.Data);
                                // PDFs always use an application/pdf data URL whatever
                                // att.MimeType holds, and take SourceLabel as the file name, with
                                // "document.pdf" when it is empty.
                                var dataUri = "data:application/pdf;base64," + b64pdf;
                                parts.Add(new OpenAiContentPart
                                {
                                    Type = "file",
                                    File = new OpenAiFilePart
                                    {
                                        FileName = string.IsNullOrEmpty(att.SourceLabel) ? "document.pdf" : att.SourceLabel,
                                        FileData = dataUri
                                    }
                                });
                            }
                        }
                        return new OpenAiMessage { Role = "user", Content = parts };
                    }

                case LlmRole.Assistant:
                {
                    // An assistant turn with neither text nor tool calls gets a single space. One
                    // that has tool calls keeps an empty string as its content alongside
                    // tool_calls.
                    var content = turn.Text ?? "";
                    var hasTools = turn.FunctionCalls != null && turn.FunctionCalls.Count > 0;
                    if (string.IsNullOrEmpty(content) && !hasTools) content = " ";
                    var msg = new OpenAiMessage { Role = "assistant", Content = content };
                    if (turn.FunctionCalls != null && turn.FunctionCalls.Count > 0)
                    {
                        msg.ToolCalls = new List<OpenAiToolCall>();
                        foreach (var fc in turn.FunctionCalls)
                        {
                            if (fc == null || string.IsNullOrWhiteSpace(fc.Name)) continue;
                            // A missing CallId is replaced by "call_" plus the first 12 hex
                            // characters of a new GUID. Arguments are sent as compact JSON text,
                            // or "{}" when absent, because this format carries them as a string
                            // rather than as an object.
                            msg.ToolCalls.Add(new OpenAiToolCall
                            {
                                Id = string.IsNullOrEmpty(fc.CallId) ? "call_" + Guid.NewGuid().ToString("N").Substring(0, 12) : fc.CallId,
                                Type = "function",
                                Function = new OpenAiFunctionCall
                                {
                                    Name = fc.Name,
                                    Arguments = fc.Args != null ? JsonConvert.SerializeObject(fc.Args, /* compact */ Formatting.None) : "{}"
                                }
                            });
                        }
                    }
                    return msg;
                }

                case LlmRole.Tool:
                    // A tool turn without a FunctionResult produces no message. ToolCallId ties
                    // the result to the assistant tool_calls entry with the same id; a null id
                    // becomes an empty string, and the response is sent as compact JSON text, or
                    // "{}" when null.
                    if (turn.FunctionResult == null) return null;
                    return new OpenAiMessage
                    {
                        Role = "tool",
                        ToolCallId = turn.FunctionResult.CallId ?? "",
                        Name = turn.FunctionResult.Name,
                        Content = turn.FunctionResult.Response != null
                            ? JsonConvert.SerializeObject(turn.FunctionResult.Response, Formatting.None)
                            : "{}"
                    };
            }
            // Any role not handled above yields null, which BuildWireRequest skips.
            return null;
        }

        /// <summary>
        /// Only the first choice is used. A null wire object or empty Choices yields a response
        /// with no text or calls, FinishReason "stop", and null Usage.
        /// </summary>
        private static LlmResponse TranslateResponse(OpenAiResponse wire)
        {
            var r = new LlmResponse();
            var choice = wire?.Choices != null && wire.Choices.Count > 0 ? wire.Choices[0] : null;
            if (choice?.Message != null)
            {
                // Content is read with "as string", so content that deserialised to anything other
                // than a string is treated as no text.
                var text = choice.Message.Content as string;
                if (!string.IsNullOrEmpty(text)) r.Text = text;

                if (choice.Message.ToolCalls != null && choice.Message.ToolCalls.Count > 0)
                {
                    r.FunctionCalls = new List<LlmFunctionCall>();
                    foreach (var tc in choice.Message.ToolCalls)
                    {
                        if (tc?.Function == null || string.IsNullOrWhiteSpace(tc.Function.Name)) continue;
                        JObject args;
                        try
                        {
                            // Arguments arrive as a JSON string. A blank string becomes an empty
                            // object, and text that fails to parse is logged and replaced by an
                            // empty object, so every returned call has non-null Args.
                            args = string.IsNullOrWhiteSpace(tc.Function.Arguments)
                                ? new JObject()
                                : JObject.Parse(tc.Function.Arguments);
                        }
                        catch
                        {
                            args = new JObject();
                            PilotLog.Warn("OpenAI-compat tool '" + tc.Function.Name + "' returned non-JSON arguments — using empty object.");
                        }
                        r.FunctionCalls.Add(new LlmFunctionCall
                        {
                            CallId = tc.Id,
                            Name = tc.Function.Name,
                            Args = args
                        });
                    }
                }
            }

            r.FinishReason = NormalizeFinishReason(choice?.FinishReason);

            if (wire?.Usage != null)
            {
                var prompt     = (int?)wire.Usage["prompt_tokens"] ?? 0;
                var completion = (int?)wire.Usage["completion_tokens"] ?? 0;
                // When total_tokens is absent it falls back to prompt plus completion, e.g. 800 +
                // 200 = 1000.
                var total      = (int?)wire.Usage["total_tokens"] ?? (prompt + completion);

                // Cache hit probing — two shapes depending on the gateway:
                //   OpenAI-native / xAI / OpenRouter: usage.prompt_tokens_details.cached_tokens
                //   DeepSeek: usage.prompt_cache_hit_tokens (direct sibling field)
                int cacheRead = 0;
                var details = wire.Usage["prompt_tokens_details"] as JObject;
                if (details != null) cacheRead = (int?)details["cached_tokens"] ?? 0;
                if (cacheRead == 0) cacheRead = (int?)wire.Usage["prompt_cache_hit_tokens"] ?? 0;

                // Normalise PromptTokens to the "uncached-only" treatment so we can sum
                // across providers without double counting. Clamped at 0.
                var uncached = prompt - cacheRead;
                // A cached count larger than the prompt count would make the difference negative,
                // so it is clamped: cached 900 against prompt 800 gives PromptTokens 0, not -100.
                if (uncached < 0) uncached = 0;

                r.Usage = new LlmUsage
                {
                    PromptTokens = uncached,
                    CompletionTokens = completion,
                    CacheReadTokens = cacheRead,
                    TotalTokens = total
                };
            }

            return r;
        }

        /// <summary>Map raw OpenAI finish_reason values to our finish-reason vocabulary.</summary>
        private static string NormalizeFinishReason(string raw)
        {
            // "function_call" and "tool_calls" both map to "tool_calls", "content_filter" becomes
            // "safety", and null or empty becomes "stop". Any other string passes through
            // unchanged, so an unrecognised value such as "abc" is returned as "abc".
            switch (raw)
            {
                case "stop":          return "stop";
                case "length":        return "length";
                case "tool_calls":
                case "function_call": return "tool_calls";
                case "content_filter":return "safety";
                default:
                    return string.IsNullOrEmpty(raw) ? "stop" : raw;
            }
        }

        /// <summary>
        /// Empty or whitespace bodies, JSON that deserialises to null, and malformed JSON all end
        /// as LlmApiException. The exception thrown for a null result is not a JsonException, so it
        /// passes through the catch below unwrapped.
        /// </summary>
        private OpenAiResponse ParseResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) throw new LlmApiException(_providerDisplayName + " returned an empty response.", null);
            try
            {
                var wire = JsonConvert.DeserializeObject<OpenAiResponse>(body);
                if (wire == null) throw new LlmApiException("Could not parse the " + _providerDisplayName + " response (null).", null);
                return wire;
            }
            catch (JsonException jex)
            {
                PilotLog.Warn(_providerDisplayName + " response JSON parse failed: " + jex.Message);
                throw new LlmApiException("Could not parse the response from " + _providerDisplayName + " — server returned an unexpected format.", jex);
            }
        }

        // ------------------------------------------------------------------
        // Error mapping
        // ------------------------------------------------------------------

        private LlmApiException BuildApiException(HttpStatusCode status, string body)
        {
            // Message and code are taken from an error envelope when the body has one, and the
            // code falls back to the error type. Any parse failure, such as an HTML error page,
            // leaves both null, so TranslateApiError then works from the status alone.
            string rawApiMessage = null;
            string errCode = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var env = JsonConvert.DeserializeObject<OpenAiErrorEnvelope>(body);
                    if (env?.Error != null)
                    {
                        rawApiMessage = env.Error.Message;
                        errCode = env.Error.Code ?? env.Error.Type;
                    }
                }
            }
            catch { /* fall through to generic message */ }

            // Log raw body so failures have the truth on disk. 1000-char cap so we don't
            // blow the log; enough for any error envelope.
            var safeBody = string.IsNullOrEmpty(body) ? "" : (body.Length > 1000 ? body.Substring(0, 1000) + "…" : body);
            // The log keeps at most the first 1000 characters followed by an ellipsis; a
            // 2500-character body therefore logs 1001 characters.
            PilotLog.Warn($"{_providerDisplayName} HTTP {(int)status}: {safeBody}");
            // The exception keeps the provider id, the raw status, the code and the provider
            // message alongside the translated user text.
            return new LlmApiException(
                TranslateApiError(status, errCode, rawApiMessage),
                null,
                ProviderId,
                status,
                errCode,
                rawApiMessage);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. Status 401 and 403 come first,
        /// then wording checks and error codes, and finally 402, any 5xx, and a generic fallback.
        /// Message checks use the lowered copy, and code comparisons ignore case.
        /// </summary>
        private string TranslateApiError(HttpStatusCode httpStatus, string code, string rawMessage)
        {
            var lowered = (rawMessage ?? "").ToLowerInvariant();

            if (httpStatus == HttpStatusCode.Unauthorized) return _providerDisplayName + " API key invalid. Open Settings → Reconfigure.";
            if (httpStatus == HttpStatusCode.Forbidden)    return "This key isn't authorized for the selected model on " + _providerDisplayName + ".";

            // OpenRouter upstream-throttle masquerades as 400 with "Provider returned error".
            // PRIORITY: catch this BEFORE the quota branch. The body contains "quota" sometimes
            // (e.g. `TPM (rollingWindow)` rate limit language) which misroutes as "account
            // needs credit". Surface an upstream-overload message so the user doesn't think
            // their credits are at fault.
            if (lowered.Contains("provider returned error") || lowered.Contains("upstream"))
                return _providerDisplayName + " upstream is overloaded. Switch model in Settings.";

            // An empty billing URL, which unknown providers produce, gives the generic "on the
            // provider's site" wording instead of a dangling colon.
            if (string.Equals(code, "insufficient_quota", StringComparison.OrdinalIgnoreCase))
            {
                var url = ResolveBillingUrl();
                return string.IsNullOrEmpty(url)
                    ? _providerDisplayName + " account needs credit. Add billing on the provider's site."
                    : _providerDisplayName + " account needs credit. Add billing: " + url;
            }

            // Per-minute limit exceeded — message contains "limit NNNN, requested NNNNN".
            // Needs a model with higher TPM. Surface specific hint.
            if (lowered.Contains("request too large") ||
                (lowered.Contains("limit") && lowered.Contains("requested") &&
                 (lowered.Contains("tpm") || lowered.Contains("tokens per minute"))))
                return "Request too large for this model's per-minute cap. Pick a higher-TPM model in Settings.";

            // A message containing "try again in 1.5s" yields "Try again in 2s." because
            // TryParseOpenAiRetry rounds up; without such a phrase the hint is generic. A 429 that
            // matched the per-minute size wording above never reaches this branch.
            if (httpStatus == (HttpStatusCode)429 || string.Equals(code, "rate_limit_exceeded", StringComparison.OrdinalIgnoreCase))
            {
                var retrySec = TryParseOpenAiRetry(rawMessage);
                var hint = retrySec.HasValue ? $" Try again in {retrySec.Value}s." : " Try again in a moment.";
                return _providerDisplayName + " rate limit reached." + hint;
            }

            if (httpStatus == HttpStatusCode.NotFound || string.Equals(code, "model_not_found", StringComparison.OrdinalIgnoreCase))
            {
                // When the catalog holds a note for this model, the 404 message names the model id
                // and includes that note.
                var accessNote = ResolveAccessTierNote();
                if (!string.IsNullOrWhiteSpace(accessNote))
                    return $"{_providerDisplayName} returned 404 for '{_modelId}'. {accessNote} Switch model in Settings.";
                return "This model isn't available on your " + _providerDisplayName + " key. Switch model in Settings.";
            }

            if (httpStatus == HttpStatusCode.PaymentRequired)
                return _providerDisplayName + " requires billing on this account.";

            // Every status of 500 or above gets the same try-again message.
            if ((int)httpStatus >= 500)
                return _providerDisplayName + " servers are having a temporary issue. Try again in a moment.";

            return $"{_providerDisplayName} error ({(int)httpStatus}). See Pilot AI log for details.";
        }

        /// <summary>
        /// Finds the first "in &lt;number&gt;s" phrase, ignoring case and allowing decimals and
        /// spaces, and rounds up: "in 20s" gives 20, "in 0.4 s" gives 1, "in 7.01s" gives 8.
        /// Because of the \b after s, "in 5 seconds" does not match, so spelled-out units yield
        /// null.
        /// </summary>
        private static int? TryParseOpenAiRetry(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                var m = Regex.Match(raw, @"in\s+(\d+(?:\.\d+)?)\s*s\b", RegexOptions.IgnoreCase);
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var secs))
                    return (int)Math.Ceiling(secs);
            }
            catch { }
            return null;
        }

        /// <summary>Look up the catalog's AccessTierNote for the active model. Surfaces
        /// user-facing config tips inline with 404s so the user knows which dashboard
        /// setting to change rather than guessing.</summary>
        private string ResolveAccessTierNote()
        {
            // Any failure in the catalog lookup, or a model the catalog does not contain, yields
            // null, so this helper never throws while an error is being translated.
            try
            {
                var entry = ProviderCatalog.FindModel(ProviderId, _modelId);
                return entry?.AccessTierNote;
            }
            catch { return null; }
        }

        /// <summary>Per-provider billing-portal URL surfaced inside the insufficient_quota error string.</summary>
        private string ResolveBillingUrl()
        {
            // Unknown providers get an empty string, which the quota branch treats as having no
            // URL.
            switch ((ProviderId ?? "").ToLowerInvariant())
            {
                case "openai":     return "platform.openai.com/settings/organization/billing";
                case "xai":        return "console.x.ai/team/default/billing";
                case "deepseek":   return "platform.deepseek.com/usage";
                case "openrouter": return "openrouter.ai/credits";
                case "mistral":    return "console.mistral.ai/billing";
                case "groq":       return "console.groq.com/settings/billing";
                default:           return "";
            }
        }

        // ---------------------------------------------------------
        // Network error classification
        // ---------------------------------------------------------
        private string TranslateNetworkError(HttpRequestException hex)
        {
            // Two texts are examined: the outer message, and the message of the innermost
            // exception in the InnerException chain, which is what the loop leaves in inner.
            // Checks run in the order DNS, TLS, refused, timeout, and the first match wins.
            var msg = (hex.Message ?? "").ToLowerInvariant();
            var inner = "";
            for (var cur = hex.InnerException; cur != null; cur = cur.InnerException)
            {
                inner = cur.Message ?? "";
                if (cur.InnerException == null) break;
            }
            var innerLc = inner.ToLowerInvariant();

            if ((msg.Contains("name") && msg.Contains("resolve")) || innerLc.Contains("no such host") || innerLc.Contains("known host"))
                return "DNS resolution failed for " + _providerDisplayName + ". You may be offline, or your DNS / firewall blocks the host.";

            // The TLS branch also matches "authentication" in the inner message and appends the
            // raw inner text, so certificate and handshake failures reach the user with their
            // detail.
            if (msg.Contains("ssl") || msg.Contains("tls") || innerLc.Contains("ssl") || innerLc.Contains("tls") || innerLc.Contains("authentication"))
                return "Secure connection to " + _providerDisplayName + " failed (TLS/SSL). If you're behind a corporate proxy, it may be intercepting HTTPS. Detail: " + inner;

            if (innerLc.Contains("refused") || innerLc.Contains("actively refused"))
                return _providerDisplayName + " refused the connection. A firewall or proxy may be blocking outbound HTTPS to this host.";

            if (innerLc.Contains("timed out") || innerLc.Contains("timeout"))
                return "Connection to " + _providerDisplayName + " timed out. Slow network or a firewall dropping packets.";

            // The fallback detail prefers the innermost message and uses the outer message only
            // when there is no inner exception or its message is blank.
            var detail = !string.IsNullOrWhiteSpace(inner) ? inner : hex.Message;
            return $"Could not reach {_providerDisplayName}. " +
                $"Detail: {detail}";
        }
    }
}
