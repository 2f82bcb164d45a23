using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// Google Gemini <see cref="ILlmClient"/>, API-key auth (AI Studio key). POSTs to the public
    /// generateContent REST API with a 5-minute timeout, maps our provider-agnostic turn history into the
    /// alternating user/model <c>contents</c> array (function calls ride as <c>functionCall</c>/<c>functionResponse</c>
    /// parts), and calls back with the assistant text / tool calls inside <see cref="LlmResponse"/>.
    /// </summary>
    internal sealed class GeminiClient : ILlmClient
    {
        /// <summary>
        /// Per-request ceiling on generated tokens — 32k, which matters because the module-bake tool legitimately
        /// approaches 20-24k tokens of tool-call args. <see cref="BuildWireRequest"/> clamps the caller's
        /// <c>request.MaxOutputTokens</c> to this value.
        /// </summary>
        private const int OutputTokenCeiling = 32768;

        private static string BaseUrl { get { var url = Config.ProviderCatalog.Find("google")?.BaseUrl; return string.IsNullOrEmpty(url) ? "https://generativelanguage.googleapis.com" : url; } }
        private const string ApiVersion = "v1beta";

        /// <summary>Process-wide HttpClient shared by every Gemini request.</summary>
        private static readonly Lazy<HttpClient> _shared = new Lazy<HttpClient>(CreateClient);

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            DateParseHandling = DateParseHandling.None
        };

        private readonly string _apiKey;
        private readonly string _modelId;

        /// <summary>
        /// Set once a Gemini 3 model answers the thinkingLevel request with a 400 that names the knob
        /// ("Unknown name 'thinkingLevel'", "Unknown field for ThinkingConfig: thinkingLevel",
        /// "Invalid value at '...thinking_level'"). After that the field is no longer sent for the rest of the
        /// session — otherwise every turn would pay for a wasted request. "level" deliberately does NOT count
        /// here: it is too generic to match blindly.
        /// </summary>
        private static volatile bool _thinkingLevelRejected;

        public string ProviderId { get { return "google"; } }
        public string ModelId { get { return _modelId; } }

        public GeminiClient(string apiKey, string modelId)
        {
            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("API key cannot be empty.", "apiKey");
            if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("Model id cannot be empty.", "modelId");

            _apiKey = apiKey.Trim();
            _modelId = modelId.Trim();
        }

        private static HttpClient CreateClient()
        {
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                UseCookies = false
            };

            return new HttpClient(handler)
            {
                // Whole-request budget (connect → last byte of the JSON body).
                Timeout = TimeSpan.FromMinutes(5),
                DefaultRequestHeaders =
                {
                    UserAgent = { new ProductInfoHeaderValue("PelveRio-PilotChat", "1.0") },
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                }
            };
        }

        public static void DisposeShared()
        {
            try { if (_shared.IsValueCreated) _shared.Value.Dispose(); } catch { }
        }

        // ---------------- Streaming (fast path) ----------------

        /// <summary>
        /// SSE streaming variant: posts to <c>:streamGenerateContent?alt=sse</c> and emits
        /// <see cref="LlmStreamEventKind.TextDelta"/> as tokens arrive. Function calls are
        /// delivered both as incremental <see cref="LlmStreamEventKind.FunctionCallReady"/>
        /// events and folded into the final <see cref="LlmResponse"/>.
        /// </summary>
        public async Task<LlmResponse> GenerateStreamingAsync(LlmRequest request, IProgress<LlmStreamEvent> onChunk, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Primary model, then — only when what came back is the MODEL'S OWN capacity problem (a transient
            // overload or the daily quota on THIS model) and the model has a known cheaper sibling — ONE immediate
            // single-shot call on that sibling (FallbackModelFor). Nothing is cached, so the next message tries the
            // primary again.
            try
            {
                return await StreamWithModelAsync(request, _modelId, onChunk, ct).ConfigureAwait(false);
            }
            catch (LlmApiException primaryEx) when ((primaryEx.IsTransientServerError || primaryEx.IsDailyQuotaExhausted)
                                                    && !ct.IsCancellationRequested && FallbackModelFor(_modelId) != null)
            {
                string fallback = FallbackModelFor(_modelId);
                string reason = primaryEx.IsDailyQuotaExhausted ? "daily quota spent" : "still overloaded after retries";
                AIConnector.Core.PilotLog.Info("Gemini '" + _modelId + "' " + reason + " — one-shot failover to '" + fallback + "'.");
                LlmResponse fb;
                try
                {
                    // The sibling call goes through StreamWithModelAsync as well, so it gets its
                    // own thinkingLevel guard and its own set of transient retries.
                    fb = await StreamWithModelAsync(request, fallback, onChunk, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch { throw primaryEx; }

                string why = primaryEx.IsDailyQuotaExhausted
                    ? "The free-tier DAILY quota for " + _modelId + " is spent, so this reply came from " + fallback
                      + " instead (quotas are counted per model). Pick " + fallback + " in Settings to stop the extra hop."
                    : "Gemini is rationing " + _modelId + " on Google's side right now — this reply came from " + fallback
                      + " instead. New messages will try " + _modelId + " again.";
                // The note is only attached on the failover path. A reply served by the primary
                // model leaves FallbackNote untouched.
                fb.FallbackNote = why;
                return fb;
            }
        }

        /// <summary>SSE streaming with <paramref name="modelId"/> — extracted so a one-shot overload/quota failover retry on the sibling model reads identically.</summary>
        private async Task<LlmResponse> StreamWithModelAsync(LlmRequest request, string modelId, IProgress<LlmStreamEvent> onChunk, CancellationToken ct)
        {
            for (int pass = 0; ; pass++)
            {
                // Same one-shot safety net as the buffered path below: a 400 on a request that carried thinkingLevel
                // triggers exactly ONE re-send without it (NoteThinkingLevelRejection latches the knob off when the
                // error names it). Nothing is reported to onChunk before the error surfaces, so a retried pass can't
                // emit duplicate text events.
                bool retryPass = pass > 0;
                // sentLevel is only true on pass 0, and only when the field would actually go out.
                // A 400 on a request that never carried thinkingLevel therefore surfaces at once
                // instead of being re-sent.
                bool sentLevel = !retryPass && WouldSendThinkingLevel(modelId);
                // On the retry pass the level is suppressed for this request even if
                // NoteThinkingLevelRejection did not latch the session-wide flag.
                var wire = BuildWireRequest(request, modelId, suppressThinkingLevel: retryPass);
                string url = BuildUrl("streamGenerateContent", modelId) + "&alt=sse";
                string json = JsonConvert.SerializeObject(wire, JsonSettings);

                // The filter allows only pass 0 to be caught, so the loop runs at most twice. A
                // 400 on the second pass propagates.
                try { return await StreamCoreAsync(json, url, onChunk, ct).ConfigureAwait(false); }
                catch (LlmApiException ex) when (pass == 0 && sentLevel && ex.HttpStatus == System.Net.HttpStatusCode.BadRequest)
                {
                    NoteThinkingLevelRejection(ex, "streaming");
                }
            }
        }

        /// <summary>
        /// Posts <paramref name="json"/> to the streaming <paramref name="url"/> and consumes the SSE stream, wrapped by
        /// <see cref="StreamWithModelAsync"/> (thinkingLevel 400 retry) and the failover orchestration above.
        /// Transient failures are retried after <see cref="TransientRetryWait"/> seconds — long enough for a
        /// Gemini capacity spike (or a per-minute rate window) to pass, short enough to stay interactive.
        /// Connection failures and timeouts are reported as <see cref="LlmApiException"/>.
        /// </summary>
        private async Task<LlmResponse> StreamCoreAsync(string json, string url, IProgress<LlmStreamEvent> onChunk, CancellationToken ct)
        {
            // Each attempt rebuilds the HttpRequestMessage from the same serialized json, because
            // a request message cannot be sent twice. Attempts are numbered from 1, and
            // TransientRetryWait returns null once attempt exceeds 2, so there are at most three
            // sends per model.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                        HttpResponseMessage httpResp;
                        try
                        {
                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // SSE body can be consumed line by line while tokens are still being
                            // generated.
                            httpResp = await _shared.Value.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (TaskCanceledException tcx) { throw new LlmApiException("Timeout connecting to Gemini. Check your internet connection.", tcx); }
                        catch (HttpRequestException hex) { throw new LlmApiException(TranslateNetworkError(hex), hex); }

                        using (httpResp)
                        {
                            if (!httpResp.IsSuccessStatusCode)
                            {
                                // The error body is read before the exception is built, so
                                // BuildApiException can classify quota and billing messages from
                                // the JSON envelope.
                                string errBody = httpResp.Content == null ? "" : await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                throw BuildApiException(httpResp.StatusCode, errBody);
                            }

                            // This wire object is built here but never filled; text and calls are
                            // collected in the locals below.
                            var wire = new GeminiResponse { Candidates = new List<GeminiCandidate>() };
                            var fullText = new StringBuilder();
                            var functionCalls = new List<LlmFunctionCall>();
                            string finishReason = null;
                            GeminiUsageMetadata lastUsage = null;

                            using (var stream = await httpResp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            using (readCts.Token.Register(() => stream.Dispose()))
                            {
                                string line;
                                try
                                {
                                for (;;)
                                {
                                    // Idle limit per line: a stream that goes silent this long is closed.
                                    readCts.CancelAfter(_shared.Value.Timeout);
                                    line = await reader.ReadLineAsync().ConfigureAwait(false);
                                    // A stream closed by the idle limit can also end quietly.
                                    if (line == null) { readCts.Token.ThrowIfCancellationRequested(); break; }
                                    // The check runs once per SSE line, so a cancel takes effect
                                    // between chunks even while the server keeps the stream open.
                                    ct.ThrowIfCancellationRequested();
                                    // Only "data:" lines carry JSON. Blank separators and other
                                    // SSE fields such as "event:" or comments are skipped.
                                    if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal)) continue;

                                    // "data:" is 5 characters long. For example, "data: {…}"
                                    // yields "{…}" after the leading whitespace is trimmed.
                                    string payload = line.Substring(5).TrimStart();
                                    if (payload.Length == 0) continue;

                                    GeminiResponse chunk;
                                    try { chunk = JsonConvert.DeserializeObject<GeminiResponse>(payload); }
                                    catch (JsonException jx) { AIConnector.Core.PilotLog.Warn("Gemini stream: malformed chunk skipped: " + jx.Message); continue; }
                                    if (chunk == null) continue;

                                    // Only the most recent usage block is kept. Gemini reports
                                    // running totals, so the last one describes the whole reply.
                                    if (chunk.UsageMetadata != null) lastUsage = chunk.UsageMetadata;

                                    GeminiCandidate cand = chunk.Candidates != null && chunk.Candidates.Count > 0 ? chunk.Candidates[0] : null;
                                    // The finish reason usually arrives only on the final chunk.
                                    // Earlier chunks with an empty value do not overwrite it.
                                    if (!string.IsNullOrEmpty(cand?.FinishReason)) finishReason = cand.FinishReason;

                                    if (cand?.Content?.Parts == null) continue;
                                    foreach (var p in cand.Content.Parts)
                                    {
                                        if (p == null) continue;

                                        // Text and functionCall on the same part are independent — emit both.
                                        if (!string.IsNullOrEmpty(p.Text))
                                        {
                                            if (p.Thought == true)
                                            {
                                                // Thought summary: its own event kind (telemetry only — never part of the answer).
                                                try { onChunk?.Report(new LlmStreamEvent { Kind = LlmStreamEventKind.ThinkingDelta, TextDelta = p.Text }); } catch { }
                                            }
                                            else
                                            {
                                                fullText.Append(p.Text);
                                                try { onChunk?.Report(new LlmStreamEvent { Kind = LlmStreamEventKind.TextDelta, TextDelta = p.Text }); } catch { }
                                            }
                                        }

                                        if (p.FunctionCall != null && !string.IsNullOrWhiteSpace(p.FunctionCall.Name))
                                        {
                                            var fn = new LlmFunctionCall
                                            {
                                                CallId = "gem_" + Guid.NewGuid().ToString("N").Substring(0, 12), // client-assigned
                                                Name = p.FunctionCall.Name,
                                                Args = p.FunctionCall.Args,
                                                // A thought signature that rides on the functionCall part applies to THAT call, not the next part.
                                                ThoughtSignature = p.ThoughtSignature
                                            };
                                            functionCalls.Add(fn);
                                            try { onChunk?.Report(new LlmStreamEvent { Kind = LlmStreamEventKind.FunctionCallReady, FunctionCall = fn }); } catch { }
                                        }
                                    }
                                }
                                }
                                catch (Exception rx) when (readCts.IsCancellationRequested && !(rx is LlmApiException))
                                {
                                    ct.ThrowIfCancellationRequested();
                                    throw new LlmApiException("Timeout waiting for Gemini's response stream. Check your internet connection.", rx);
                                }
                            }

                            var final = new LlmResponse
                            {
                                Text = fullText.Length > 0 ? fullText.ToString() : null,
                                FunctionCalls = functionCalls.Count > 0 ? functionCalls : null,
                                FinishReason = NormalizeFinishReason(finishReason)
                            };
                            if (lastUsage != null)
                            {
                                int promptTokensTotal = lastUsage.PromptTokenCount;
                                int cached = lastUsage.CachedContentTokenCount;
                                // PromptTokenCount includes the cached tokens, so this subtracts
                                // them. For example, 10,000 prompt tokens with 6,000 cached gives
                                // 4,000 PromptTokens and 6,000 CacheReadTokens. The result is
                                // clamped at 0 in case cached exceeds the total.
                                int promptMiss = promptTokensTotal - cached;
                                if (promptMiss < 0) promptMiss = 0;
                                final.Usage = new LlmUsage
                                {
                                    PromptTokens = promptMiss,
                                    CompletionTokens = lastUsage.CandidatesTokenCount,
                                    CacheReadTokens = cached, // Gemini implicit/explicit context cache hits
                                    TotalTokens = lastUsage.TotalTokenCount
                                };
                            }
                            return final;
                        }
                    }
                }
                catch (LlmApiException apiEx)
                {
                    // A null wait rethrows the original exception unchanged, so the failover
                    // filter in GenerateStreamingAsync still sees IsTransientServerError or
                    // IsDailyQuotaExhausted. A daily-quota error is never retried here, because
                    // TransientRetryWait only honours transient server errors and retryable rate
                    // limits.
                    int? wait = TransientRetryWait(apiEx, attempt, ct);
                    if (!wait.HasValue) throw;
                    string what = apiEx.IsTransientServerError
                        ? ("overloaded (" + (int?)apiEx.HttpStatus + " " + apiEx.ProviderErrorCode + ")")
                        : ("rate limited (server retry-after=" + apiEx.RetryAfterSeconds + "s)");
                    AIConnector.Core.PilotLog.Info("Gemini " + what + " — auto-retrying (attempt " + (attempt + 1) + ") in " + wait + "s.");
                    // The delay observes ct, so a cancel during the back-off raises
                    // OperationCanceledException rather than starting another attempt.
                    await Task.Delay(TimeSpan.FromSeconds(wait.Value), ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// How long to sleep before automatically retrying a failed Gemini call — or null to let it surface as-is
        /// (daily quota / attempts exhausted / user cancel / no usable retry hint). Transient server errors carry no
        /// retry-after, so they get a fixed 2s then 5s; per-minute rate limits honour the provider's
        /// <c>retryAfterSeconds</c> plus one second, unless it asks for more than 65s.
        /// </summary>
        private static int? TransientRetryWait(LlmApiException ex, int attempt, CancellationToken ct)
        {
            if (ex == null) return null;
            // This gives silent retries on attempts 1 and 2 only, which means three sends in all.
            if (attempt > 2) return null;           // total silent passes capped at 3
            if (ct.IsCancellationRequested) return null;

            // Transient errors get 2 seconds after the first failure and 5 seconds after the
            // second.
            if (ex.IsTransientServerError) return attempt <= 1 ? 2 : 5;

            // Without a parsed retry-after value a rate limit is not retried automatically,
            // because there is no sensible wait to guess.
            if (ex.IsRetryableRateLimit && ex.RetryAfterSeconds.HasValue)
            {
                int wait = ex.RetryAfterSeconds.Value;
                // A hint of 0 is raised to 1. For example, "retry in 0.4s" parses to 1 and then
                // waits 2. A hint of 17.17s is ceiled to 18 and waits 19.
                if (wait < 1) wait = 1;
                if (wait > 65) return null;         // being told to back off much longer isn't a blip — show it
                return wait + 1;
            }

            return null;
        }

        public async Task<LlmResponse> GenerateAsync(LlmRequest request, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException("request");

            for (int pass = 0; ; pass++)
            {
                // A 400 on a request that carried thinkingLevel gets exactly one re-send without it.
                bool retryPass = pass > 0;
                bool sentLevel = !retryPass && WouldSendThinkingLevel(_modelId);
                var wire = BuildWireRequest(request, _modelId, suppressThinkingLevel: retryPass);
                string url = BuildUrl("generateContent");
                string json = JsonConvert.SerializeObject(wire, JsonSettings);

                try
                {
                    using (var httpReq = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        httpReq.Content = new StringContent(json, Encoding.UTF8, "application/json");

                        HttpResponseMessage httpResp;
                        try
                        {
                            // ResponseContentRead buffers the whole body inside SendAsync, so the
                            // 5-minute timeout covers the full download.
                            httpResp = await _shared.Value.SendAsync(httpReq, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (TaskCanceledException tcx) { throw new LlmApiException("Timeout connecting to Gemini. Check your internet connection.", tcx); }
                        catch (HttpRequestException hex) { throw new LlmApiException(TranslateNetworkError(hex), hex); }

                        using (httpResp)
                        {
                            // The body is read before the status check, so the same text serves
                            // both the error classification and the parse.
                            string bodyText = httpResp.Content == null ? "" : await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!httpResp.IsSuccessStatusCode) throw BuildApiException(httpResp.StatusCode, bodyText);

                            var wire2 = ParseResponse(bodyText);
                            return TranslateResponse(wire2);
                        }
                    }
                }
                catch (LlmApiException ex) when (pass == 0 && sentLevel && ex.HttpStatus == System.Net.HttpStatusCode.BadRequest)
                {
                    // No return here, so the loop goes round once more with the level suppressed.
                    NoteThinkingLevelRejection(ex, "non-streaming");
                }
            }
        }

        // ---------------- thinkingLevel safety net ----------------

        /// <summary>
        /// True for Gemini 2.x (<c>gemini-2.*</c>), which takes an integer <c>thinkingBudget</c>, not a
        /// <c>thinkingLevel</c> enum, so the level field must not be sent there at all. Matched by substring rather
        /// than exact names so point releases and dated suffixes keep the rule.
        /// </summary>
        private static bool SupportsThinkingBudgetZero(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return false;
            // For example, "gemini-2.5-flash" matches this rule, while "gemini-3.5-flash" and
            // "gemini-20" do not.
            return modelId.ToLowerInvariant().Contains("gemini-2.");
        }

        /// <summary>
        /// Records the session-wide guard when a 400 names the knob; the one-shot retry that follows then goes out
        /// without it. Matches the field names as serialized (<c>thinkingLevel</c>, <c>includeThoughts</c>) plus
        /// their snake_case forms — NOT the bare substring "level", which would also match unrelated validation
        /// errors and switch the feature off for no reason. Unrecognized 400s still retry once without the knob, but
        /// leave it enabled — a rejection we can't attribute to this field is not proof the field is at fault.
        /// </summary>
        private static void NoteThinkingLevelRejection(LlmApiException ex, string path)
        {
            string message = ex?.ProviderErrorMessage ?? ex?.Message ?? string.Empty;
            // The service's own error message is checked, since the translated text never names
            // the field.
            if (message.IndexOf("thinkingLevel", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("thinking_level", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("includeThoughts", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("include_thoughts", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The flag is static and volatile, so every GeminiClient instance in the process
                // stops sending the level once one rejection names it. It is never reset.
                _thinkingLevelRejected = true;
                AIConnector.Core.PilotLog.Warn("Gemini 400 names thinkingLevel (" + path + ") — knob disabled for this session: " + message);
            }
            else
            {
                AIConnector.Core.PilotLog.Warn("Gemini 400 with thinkingLevel present (" + path + ") — retrying once without it; knob stays enabled: " + message);
            }
        }

        /// <summary>Whether a first attempt would carry <c>thinkingLevel</c> — i.e. whether a 400 on it warrants the one guarded retry.</summary>
        private static bool WouldSendThinkingLevel(string modelId)
        {
            // The prefix match covers every "gemini-3" id, including dated or point-release
            // suffixes.
            return !_thinkingLevelRejected && !string.IsNullOrEmpty(modelId)
                && modelId.ToLowerInvariant().StartsWith("gemini-3");
        }

        /// <summary>
        /// The model a capacity failure (transient overload or daily quota) fails over to: the next cheaper sibling
        /// in the Flash family (3.7 → 3.6 → 3.5 → 3.5 Flash-Lite). Null means "no failover" — the error surfaces.
        /// </summary>
        private static string FallbackModelFor(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return null;
            string slug = modelId.ToLowerInvariant();
            // Flash-Lite is tested first because it shares the "gemini-3.5-flash" prefix. Without
            // this line a 3.5 Flash-Lite model would fail over to itself.
            if (slug.StartsWith("gemini-3.5-flash-lite")) return null;
            if (slug.StartsWith("gemini-3.7-flash")) return "gemini-3.6-flash";
            if (slug.StartsWith("gemini-3.6-flash")) return "gemini-3.5-flash";
            if (slug.StartsWith("gemini-3.5-flash")) return "gemini-3.5-flash-lite";
            // Pro models and anything outside this chain get no failover.
            return null;
        }

        // ---------------- Request building ----------------

        /// <summary>
        /// Builds the wire request. <c>thinkingConfig</c> is model-aware, because the two generations disagree on the
        /// field: Gemini 3 gets <c>thinkingLevel</c> (<c>minimal</c> for "fast", <c>high</c> for "deep", <c>low</c>
        /// otherwise) together with <c>includeThoughts</c>, unless <paramref name="suppressThinkingLevel"/> is set or
        /// the field was rejected earlier in the session. Gemini 2.x gets <c>thinkingBudget: 0</c> on every mode but
        /// "deep", which leaves the config off so the model thinks at its default. Any other model gets no config.
        ///
        /// Thought summaries come back as <c>thought=true</c> parts, which <see cref="StreamCoreAsync"/> routes into
        /// <see cref="LlmStreamEventKind.ThinkingDelta"/> and <see cref="TranslateResponse"/> skips, so they never
        /// reach the answer text.
        /// </summary>
        private static GeminiRequest BuildWireRequest(LlmRequest req, string modelId, bool suppressThinkingLevel = false)
        {
            var wire = new GeminiRequest
            {
                Contents = new List<GeminiContent>(),
                GenerationConfig = new GeminiGenerationConfig
                {
                    Temperature = req.Temperature,
                    MaxOutputTokens = req.MaxOutputTokens.HasValue ? Math.Min(req.MaxOutputTokens.Value, OutputTokenCeiling) : (int?)null,
                    CandidateCount = 1, // one answer — half the bytes, no index juggling
                    ThinkingConfig = BuildThinkingConfig(modelId, req.ResponseDepth, suppressThinkingLevel)
                }
            };

            if (!string.IsNullOrEmpty(req.SystemPrompt))
            {
                wire.SystemInstruction = new GeminiContent
                {
                    Parts = new List<GeminiPart> { new GeminiPart { Text = req.SystemPrompt } }
                };
            }

            if (req.Turns != null)
            {
                foreach (var turn in req.Turns)
                {
                    if (turn == null) continue;
                    var content = TurnToContent(turn);
                    if (content == null) continue;

                    // functionResponse parts of a batch answer must sit in ONE content, in issue order — merge into the
                    // previous content when that one is itself a function-response content (mixed/empty results are never merged).
                    var last = wire.Contents.Count > 0 ? wire.Contents[wire.Contents.Count - 1] : null;
                    // When two consecutive Tool turns each produce a content, they become one user
                    // content holding both functionResponse parts in the same order. A User turn
                    // in between breaks the merge.
                    if (IsFunctionResponseContent(content) && IsFunctionResponseContent(last))
                    {
                        // This guard is defensive, since IsFunctionResponseContent(last) already
                        // requires non-empty Parts.
                        if (last.Parts == null) last.Parts = new List<GeminiPart>();
                        if (content.Parts != null) last.Parts.AddRange(content.Parts);
                    }
                    else
                    {
                        wire.Contents.Add(content);
                    }
                }
            }

            if (req.Tools != null && req.Tools.Count > 0)
            {
                var tool = new GeminiTool();
                foreach (var t in req.Tools)
                {
                    if (t == null || string.IsNullOrWhiteSpace(t.Name)) continue;
                    tool.FunctionDeclarations.Add(new GeminiFunctionDeclaration
                    {
                        Name = t.Name,
                        Description = t.Description ?? "",
                        Parameters = t.Parameters == null ? new JObject { ["type"] = "object" } : (JObject)t.Parameters.DeepClone()
                    });
                }
                // If every tool was skipped for lacking a name, no tools array or toolConfig is
                // sent at all.
                if (tool.FunctionDeclarations.Count > 0)
                {
                    wire.Tools = new List<GeminiTool> { tool };
                    // AUTO: the model decides when to call functions.
                    wire.ToolConfig = new GeminiToolConfig
                    {
                        FunctionCallingConfig = new GeminiFunctionCallingConfig { Mode = "AUTO" }
                    };
                }
            }

            return wire;
        }

        /// <summary>The per-mode thinking config — see <see cref="BuildWireRequest"/> for the rationale.</summary>
        private static GeminiThinkingConfig BuildThinkingConfig(string modelId, string depth, bool suppressLevel = false)
        {
            // The comparison is ordinal and case-sensitive. "Deep" and null both fall into the
            // non-deep branches.
            bool deep = depth == "deep";

            // Budget form: Gemini 2.x never gets thinkingLevel.
            if (SupportsThinkingBudgetZero(modelId))
            {
                // Deep mode on 2.x sends no config at all, so the model thinks at its own default
                // budget.
                return deep ? null : new GeminiThinkingConfig { ThinkingBudget = 0 };
            }

            // Level form: Gemini 3. Explicit on every mode — fast/balanced must not lean on the model-dependent
            // implicit default.
            if (!suppressLevel && WouldSendThinkingLevel(modelId))
            {
                // Any depth other than "deep" or "fast", including null, maps to "low".
                string level = deep ? "high" : (depth == "fast" ? "minimal" : "low");
                return new GeminiThinkingConfig
                {
                    ThinkingLevel = level,
                    IncludeThoughts = true // thought summaries route to ThinkingDelta telemetry; thoughts never reach the answer text
                };
            }

            // Other models, or the level was suppressed/rejected: omit the config.
            return null;
        }

        /// <summary>
        /// True when every part is a <c>functionResponse</c> (or an attached inline image) and at least one is a
        /// <c>functionResponse</c> — only then is merging this content into the preceding response content legal.
        /// Anything else (mixed parts, empty parts) is built as its own content.
        /// </summary>
        private static bool IsFunctionResponseContent(GeminiContent c)
        {
            if (c == null || c.Parts == null || c.Parts.Count == 0) return false;
            bool any = false;
            foreach (var p in c.Parts)
            {
                // A null part disqualifies the whole content from merging.
                if (p == null) return false;
                if (p.FunctionResponse != null) { any = true; continue; }
                // A multimodal function-response content carries user-role attachment parts next to the
                // functionResponse parts, so it may still merge.
                if (p.InlineData != null) continue;
                return false;
            }
            // A content made only of inlineData parts returns false, so a bare attachment content
            // never absorbs or joins a function-response batch.
            return any;
        }

        private static GeminiContent TurnToContent(LlmTurn turn)
        {
            switch (turn.Role)
            {
                case LlmRole.User:
                    {
                        var parts = new List<GeminiPart>();
                        if (turn.Attachments != null)
                        {
                            foreach (var att in turn.Attachments)
                            {
                                // Only Image and Pdf kinds are sent. Any other attachment kind is
                                // dropped silently here.
                                if (att == null || att.Data == null) continue;
                                if (att.Kind == LlmAttachmentKind.Image)
                                {
                                    // image attachments travel as inlineData parts alongside the message's text below
                                    parts.Add(new GeminiPart { InlineData = new GeminiInlineData { MimeType = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType, Data = Convert.ToBase64String(att.Data) } });
                                }
                                else if (att.Kind == LlmAttachmentKind.Pdf)
                                {
                                    // native PDF part — Gemini reads the PDF itself
                                    parts.Add(new GeminiPart { InlineData = new GeminiInlineData { MimeType = "application/pdf", Data = Convert.ToBase64String(att.Data) } });
                                }
                            }
                        }
                        string text = LlmTurnText.BuildUserText(turn);
                        if (!string.IsNullOrEmpty(text)) parts.Add(new GeminiPart { Text = text });
                        else if (parts.Count == 0) parts.Add(new GeminiPart { Text = " " }); // Gemini rejects an empty parts array

                        return new GeminiContent { Role = "user", Parts = parts };
                    }
                case LlmRole.Assistant:
                    {
                        var parts = new List<GeminiPart>();
                        if (!string.IsNullOrEmpty(turn.Text)) parts.Add(new GeminiPart { Text = turn.Text });
                        if (turn.FunctionCalls != null)
                        {
                            foreach (var fc in turn.FunctionCalls)
                            {
                                if (fc == null || string.IsNullOrWhiteSpace(fc.Name)) continue;
                                parts.Add(new GeminiPart
                                {
                                    FunctionCall = new GeminiFunctionCall { Name = fc.Name, Args = fc.Args },
                                    ThoughtSignature = fc.ThoughtSignature
                                });
                            }
                        }
                        // An assistant turn with no text and no named calls still needs a
                        // non-empty parts list.
                        if (parts.Count == 0) parts.Add(new GeminiPart { Text = " " });

                        return new GeminiContent { Role = "model", Parts = parts };
                    }
                case LlmRole.Tool:
                    {
                        // A Tool turn without a result yields null, and the caller skips it, so it
                        // never reaches the wire.
                        if (turn.FunctionResult == null) return null;

                        var parts = new List<GeminiPart>
                        {
                            new GeminiPart
                            {
                                FunctionResponse = new GeminiFunctionResponse
                                {
                                    Name = turn.FunctionResult.Name,
                                    Response = turn.FunctionResult.Response ?? new JObject()
                                }
                            }
                        };

                        // A multimodal function result also carries the picture as user-role inlineData parts.
                        if (turn.Attachments != null)
                        {
                            foreach (var att in turn.Attachments)
                            {
                                // Unlike user attachments, this loop also skips empty images, and
                                // it ignores PDFs.
                                if (att == null || att.Kind != LlmAttachmentKind.Image || att.Data == null || att.Data.Length == 0) continue;
                                parts.Add(new GeminiPart { InlineData = new GeminiInlineData { MimeType = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType, Data = Convert.ToBase64String(att.Data) } });
                            }
                        }

                        // Function responses are sent under the "user" role, as Gemini expects.
                        return new GeminiContent { Role = "user", Parts = parts };
                    }
                default:
                    return null;
            }
        }

        // ---------------- Response translation ----------------

        private static LlmResponse TranslateResponse(GeminiResponse wire)
        {
            var resp = new LlmResponse();
            GeminiCandidate cand = wire?.Candidates != null && wire.Candidates.Count > 0 ? wire.Candidates[0] : null;

            if (cand?.Content?.Parts != null)
            {
                var text = new StringBuilder();
                foreach (var p in cand.Content.Parts)
                {
                    if (p == null) continue;
                    // thought=true parts (and any functionCall riding on one) are thinking telemetry, not answer.
                    if (p.Thought == true) continue;
                    if (!string.IsNullOrEmpty(p.Text))
                    {
                        // The non-streaming path joins text parts with newlines, while streaming
                        // concatenates the deltas with no separator.
                        if (text.Length > 0) text.Append("\n");
                        text.Append(p.Text);
                    }
                    if (p.FunctionCall != null && !string.IsNullOrWhiteSpace(p.FunctionCall.Name))
                    {
                        if (resp.FunctionCalls == null) resp.FunctionCalls = new List<LlmFunctionCall>();
                        resp.FunctionCalls.Add(new LlmFunctionCall
                        {
                            CallId = "gem_" + Guid.NewGuid().ToString("N").Substring(0, 12), // client-assigned
                            Name = p.FunctionCall.Name,
                            Args = p.FunctionCall.Args,
                            ThoughtSignature = p.ThoughtSignature // opaque — echoed verbatim on the next send
                        });
                    }
                }
                if (text.Length > 0) resp.Text = text.ToString();
            }

            resp.FinishReason = NormalizeFinishReason(cand?.FinishReason);

            if (wire?.UsageMetadata != null)
            {
                int promptTokensTotal = wire.UsageMetadata.PromptTokenCount;
                int cached = wire.UsageMetadata.CachedContentTokenCount;
                int promptMiss = promptTokensTotal - cached;
                if (promptMiss < 0) promptMiss = 0;
                resp.Usage = new LlmUsage
                {
                    PromptTokens = promptMiss,
                    CompletionTokens = wire.UsageMetadata.CandidatesTokenCount,
                    CacheReadTokens = cached,
                    TotalTokens = wire.UsageMetadata.TotalTokenCount
                };
            }

            return resp;
        }

        /// <summary>Maps Gemini finish reasons onto a small vocabulary ("stop"/"length"/"safety"/"other").</summary>
        private static string NormalizeFinishReason(string raw)
        {
            switch (raw)
            {
                case "STOP": return "stop";
                case "MAX_TOKENS": return "length";
                case "SAFETY":
                // RECITATION is folded into "safety" because both mean the output was blocked by a
                // content filter.
                case "RECITATION": return "safety";
                case "OTHER": return "other";
                default:
                    // Unknown reasons pass through in lowercase. A missing reason is reported as
                    // "stop".
                    if (!string.IsNullOrEmpty(raw)) return raw.ToLowerInvariant();
                    return "stop";
            }
        }

        // ---------------- HTTP helpers ----------------

        private string BuildUrl(string method)
        {
            return BuildUrl(method, _modelId);
        }

        private string BuildUrl(string method, string modelId)
        {
            // The key rides as a query parameter.
            return $"{BaseUrl}/{ApiVersion}/models/{Uri.EscapeDataString(modelId)}:{method}?key={Uri.EscapeDataString(_apiKey)}";
        }

        private static GeminiResponse ParseResponse(string body)
        {
            // An empty or whitespace-only 2xx body is reported as an error rather than returned as
            // an empty reply.
            if (string.IsNullOrWhiteSpace(body))
                throw new LlmApiException("Gemini returned an empty response.", null);
            try
            {
                var parsed = JsonConvert.DeserializeObject<GeminiResponse>(body);
                // DeserializeObject returns null for a body such as "null". That exception is an
                // LlmApiException, not a JsonException, so it passes through the catch below
                // unchanged.
                if (parsed == null) throw new LlmApiException("Could not parse the Gemini response (null).", null);
                return parsed;
            }
            catch (JsonException jx)
            {
                AIConnector.Core.PilotLog.Warn("Gemini response JSON parse failed: " + jx.Message);
                throw new LlmApiException("Could not parse the response from Gemini — the server returned an unexpected format.", jx);
            }
        }

        /// <summary>
        /// Turns a Gemini error response into a friendly LlmApiException. Gemini's error envelope is
        /// <c>{"error":{"code","message","status"}}</c> where <c>status</c> is gRPC-style (RESOURCE_EXHAUSTED, INVALID_ARGUMENT,
        /// UNAUTHENTICATED, PERMISSION_DENIED, INTERNAL, UNAVAILABLE) and <c>message</c> often names quota detail.
        /// </summary>
        private LlmApiException BuildApiException(System.Net.HttpStatusCode status, string body)
        {
            string apiStatus = null;
            string apiMessage = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var err = JsonConvert.DeserializeObject<GeminiErrorEnvelope>(body);
                    if (err?.Error != null) { apiMessage = err.Error.Message; apiStatus = err.Error.Status; }
                }
            }
            catch { }

            // Log the raw body BEFORE classification: billing errors ("prepayment credits") also come back as
            // 429/RESOURCE_EXHAUSTED, and without this line support can't tell a busy model from a project out of credits.
            string bodyForLog = string.IsNullOrEmpty(body) ? "" : (body.Length > 1500 ? body.Substring(0, 1500) + "…" : body);
            AIConnector.Core.PilotLog.Warn($"Gemini HTTP {(int)status} ({apiStatus ?? "no-status"}): {bodyForLog}");

            return new LlmApiException(TranslateApiError(status, apiStatus, apiMessage, body, out int? retryAfterSeconds,
                                                         out bool isRetryableRateLimit, out bool isTransientServerError, out bool isDailyQuotaExhausted),
                                       null, ProviderId, status, apiStatus, apiMessage)
            {
                RetryAfterSeconds = retryAfterSeconds,
                IsRetryableRateLimit = isRetryableRateLimit,
                IsTransientServerError = isTransientServerError,
                IsDailyQuotaExhausted = isDailyQuotaExhausted
            };
        }

        private static string TranslateApiError(System.Net.HttpStatusCode httpStatus, string apiStatus, string rawMessage, string rawBody, out int? retryAfterSeconds, out bool isRetryableRateLimit, out bool isTransientServerError, out bool isDailyQuotaExhausted)
        {
            retryAfterSeconds = null;
            isRetryableRateLimit = false;
            isTransientServerError = false;
            isDailyQuotaExhausted = false;

            // The order of these checks matters. Auth and permission are tested before quota, so a
            // 401 is never treated as a rate limit.
            if (httpStatus == System.Net.HttpStatusCode.Unauthorized || string.Equals(apiStatus, "UNAUTHENTICATED", StringComparison.OrdinalIgnoreCase))
                return "API key invalid. Open Settings → Reconfigure.";

            if (httpStatus == System.Net.HttpStatusCode.Forbidden || string.Equals(apiStatus, "PERMISSION_DENIED", StringComparison.OrdinalIgnoreCase))
                return "This key isn't authorized for the selected model. Open Settings → Reconfigure.";

            if (httpStatus == (System.Net.HttpStatusCode)429 || string.Equals(apiStatus, "RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase))
            {
                // RESOURCE_EXHAUSTED covers THREE distinct conditions, and only the last one self-resolves —
                //   1. PERMANENT: project out of prepayment credits (message says so).
                //   2. DAILY CAP: free-tier per-model daily quota reached. Resets at MIDNIGHT PACIFIC, not 24h after the first hit.
                //   3. TRANSIENT: per-minute rate limit.
                string msgLower = (rawMessage ?? "").ToLowerInvariant();
                // Billing depletion is checked first and sets none of the retry flags, so it
                // neither retries nor fails over.
                if (msgLower.Contains("prepayment credits") || msgLower.Contains("prepaid credits") || msgLower.Contains("credits are depleted"))
                    return "Gemini prepayment credits are DEPLETED — this is a billing issue, not a rate limit. Add more credits at https://ai.studio/projects (your project → Billing → Add credits), OR switch provider (Claude / DeepSeek / OpenAI) until you top up. Waiting will NOT clear this.";

                string bodyLower = (rawBody ?? "").ToLowerInvariant();
                // The body is searched as well as the message, because the per-day quota
                // identifier may appear only in the error details and not in the message text.
                bool looksDaily = msgLower.Contains("per day") || msgLower.Contains("perday") || msgLower.Contains("perdaypermodel")
                    || msgLower.Contains("daily limit") || msgLower.Contains("free_tier_request_per_day")
                    || bodyLower.Contains("perday") || bodyLower.Contains("per_day");

                int? retry = TryParseRetrySeconds(rawMessage);
                if (looksDaily)
                {
                    isDailyQuotaExhausted = true;
                    return "Gemini DAILY free-tier quota is exhausted for this model — waiting will not help. Google's free-tier daily limits reset at MIDNIGHT PACIFIC TIME (about 10-11 AM Turkey time), NOT 24 hours after the first hit. Note that each tool round is its own request, so an agentic conversation spends several. Options: switch to another Gemini model in Settings (each model has its OWN daily quota), switch provider (Claude / DeepSeek), or enable billing on your Google Cloud project to lift the cap.";
                }

                // Only non-daily, non-billing quota errors are marked retryable. Without a parsed
                // retry hint, TransientRetryWait still surfaces them at once.
                isRetryableRateLimit = true;
                retryAfterSeconds = retry;
                string retryText = retry.HasValue ? $" Try again in {retry.Value}s." : " Try again in a moment.";
                return "Gemini rate limit reached (likely per-minute quota)." + retryText + " If waiting doesn't help, check the Pilot AI log for the raw error — it may be a billing issue.";
            }

            if (httpStatus == System.Net.HttpStatusCode.NotFound)
                return "This Gemini model isn't available on your key — likely needs a paid Google Cloud project. Switch to Gemini 2.5 Flash or 2.5 Pro in Settings (both work on a free AI Studio key).";

            // Every 5xx is marked transient, so it gets the 2s and 5s retries and then the sibling
            // failover.
            if ((int)httpStatus >= 500)
            {
                isTransientServerError = true;
                if (httpStatus == System.Net.HttpStatusCode.ServiceUnavailable || string.Equals(apiStatus, "UNAVAILABLE", StringComparison.OrdinalIgnoreCase))
                    return "This Gemini model is overloaded right now — Google-side capacity, not your key or your request. Retried automatically and it's still busy. Try again shortly, or switch to Gemini 2.5 Flash in Settings.";
                return "Gemini servers are having a temporary issue. Try again in a moment.";
            }

            return $"Gemini error ({(int)httpStatus}). See Pilot AI log for details.";
        }

        /// <summary>Reads "Please retry in 17.172158618s" out of a Gemini rate-limit message; null when the server doesn't provide one.</summary>
        private static int? TryParseRetrySeconds(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(raw, @"retry in\s+(\d+(?:\.\d+)?)s", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // InvariantCulture parses "17.17" the same way under any locale. Ceiling rounds
                // 17.17 up to 18, so the wait is never shorter than the server asked.
                if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double secs))
                    return (int)Math.Ceiling(secs);
            }
            catch { }
            return null;
        }

        private static string TranslateNetworkError(HttpRequestException hex)
        {
            string msg = hex.Message ?? "";
            // Both "name" and "resolve" must appear before the error is reported as a DNS failure.
            if (msg.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 && msg.IndexOf("resolve", StringComparison.OrdinalIgnoreCase) >= 0) return "No internet connection or DNS resolution failed.";
            return "Could not reach Gemini. Check your internet connection.";
        }
    }
}
