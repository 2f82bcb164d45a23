using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// One turn of conversation history in a provider-neutral shape. Carries
    /// a typed <see cref="FunctionCalls"/>/<see cref="FunctionResult"/>
    /// payload next to the plain text. Every backend client translates this
    /// into its own wire format.
    /// </summary>
    internal sealed class LlmTurn
    {
        /// <summary>
        /// Stored through Newtonsoft's default enum handling, so renaming or reordering LlmRole
        /// members can change how saved turns read back.
        /// </summary>
        [JsonProperty("role")]
        public LlmRole Role { get; set; }

        /// <summary>Plain text content for User/Assistant turns.</summary>
        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        /// <summary>
        /// Non-null only when the model decided to call a tool this turn.
        /// </summary>
        [JsonProperty("calls", NullValueHandling = NullValueHandling.Ignore)]
        public List<LlmFunctionCall> FunctionCalls { get; set; }

        /// <summary>
        /// The result of executing one of <see cref="FunctionCalls"/>, handed
        /// back so the model can continue its turn.
        /// </summary>
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public LlmFunctionResult FunctionResult { get; set; }

        /// <summary>
        /// Zero or more files attached to this turn. null (not an empty list)
        /// on every text-only turn.
        /// </summary>
        [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
        public List<LlmAttachment> Attachments { get; set; } = null;
    }

    /// <summary>
    /// One file attached to a turn — see <see cref="LlmTurn.Attachments"/>.
    /// </summary>
    internal sealed class LlmAttachment
    {
        /// <summary>Stable id of the attachment.</summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Only Text attachments are inlined by BuildUserText; other kinds are left to each client.
        /// </summary>
        [JsonProperty("kind")]
        public LlmAttachmentKind Kind { get; set; }

        [JsonProperty("mimeType")]
        public string MimeType { get; set; }

        /// <summary>
        /// Display/diagnostic label only — just the file name.
        /// </summary>
        [JsonProperty("label")]
        public string SourceLabel { get; set; }

        /// <summary>
        /// Path the bytes were persisted to, or null if they were not.
        /// </summary>
        [JsonProperty("cachePath", NullValueHandling = NullValueHandling.Ignore)]
        public string CachePath { get; set; }

        /// <summary>Raw file size in bytes.</summary>
        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// Raw bytes — intentionally NOT serialized.
        /// </summary>
        [JsonIgnore]
        public byte[] Data { get; set; }

        /// <summary>
        /// The extracted plain text of the attachment, when there is one.
        /// </summary>
        [JsonProperty("textContent", NullValueHandling = NullValueHandling.Ignore)]
        public string TextContent { get; set; }
    }

    /// <summary>
    /// Composition helpers for <see cref="LlmTurn"/>.
    /// </summary>
    internal static class LlmTurnText
    {
        /// <summary>
        /// The text a text-only wire format sees for one user turn:
        /// <see cref="LlmTurn.Text"/> followed by each text attachment's
        /// content as a fenced block.
        /// </summary>
        public static string BuildUserText(LlmTurn turn)
        {
            // A null turn or null Text becomes "", so the result is never null.
            var typed = turn?.Text ?? "";
            // With no attachments the typed text comes back as it is, with no added separators.
            if (turn?.Attachments == null || turn.Attachments.Count == 0)
            {
                return typed;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append(typed);

            foreach (var attachment in turn.Attachments)
            {
                // Null entries and non-text kinds are skipped, so a turn with only image or PDF
                // attachments gives back just the typed text.
                if (attachment == null || attachment.Kind != LlmAttachmentKind.Text)
                {
                    continue;
                }
                var content = attachment.TextContent ?? "";
                // An empty or null label falls back to "file.txt", so the header never reads
                // "[Attached file: ]".
                var label = string.IsNullOrEmpty(attachment.SourceLabel) ? "file.txt" : attachment.SourceLabel;
                // A blank line goes between blocks, but not before the first block when the typed
                // text is empty, so the result never starts with newlines.
                if (sb.Length > 0)
                {
                    sb.AppendLine().AppendLine();
                }
                sb.Append("[Attached file: ").Append(label).AppendLine("]");
                sb.AppendLine("```");
                // AppendLine puts a newline after the content, so the closing fence is always on
                // its own line even when the content has no trailing newline.
                sb.AppendLine(content);
                sb.Append("```");
            }

            return sb.ToString();
        }
    }

    internal sealed class LlmFunctionCall
    {
        /// <summary>
        /// Dropped when null, since not every backend gives each call its own id.
        /// </summary>
        [JsonProperty("callId", NullValueHandling = NullValueHandling.Ignore)]
        public string CallId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Dropped when null; a call with no arguments leaves Args null rather than an empty
        /// object.
        /// </summary>
        [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Args { get; set; }

        /// <summary>
        /// Gemini only — the opaque thought_signature token attached to a
        /// functionCall part, echoed back unmodified with that call's result.
        /// Null for every other caller.
        /// </summary>
        [JsonProperty("thoughtSignature", NullValueHandling = NullValueHandling.Ignore)]
        public string ThoughtSignature { get; set; }
    }

    internal sealed class LlmFunctionResult
    {
        /// <summary>
        /// Correlates this result back to its originating tool call.
        /// </summary>
        [JsonProperty("callId", NullValueHandling = NullValueHandling.Ignore)]
        public string CallId { get; set; }

        /// <summary>
        /// Kept next to CallId because some wire formats, such as Gemini's functionResponse, match
        /// results by name rather than by id.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Always serialized, so a null Response is saved as "response": null.
        /// </summary>
        [JsonProperty("response")]
        public JObject Response { get; set; }
    }

    /// <summary>
    /// Provider-neutral tool declaration.
    /// </summary>
    internal sealed class LlmTool
    {
        /// <summary>
        /// Parameters is a raw schema object handed to each backend as it is.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject Parameters { get; set; }
    }

    /// <summary>
    /// Provider-neutral request for one call.
    /// </summary>
    internal sealed class LlmRequest
    {
        /// <summary>
        /// Flat system prompt for backends without prompt caching.
        /// </summary>
        public string SystemPrompt { get; set; }

        /// <summary>
        /// Stable cacheable prefix of the system prompt.
        /// </summary>
        public string SystemPromptStable { get; set; }

        /// <summary>
        /// Volatile tail of the system prompt.
        /// </summary>
        public string SystemPromptVolatile { get; set; }

        /// <summary>
        /// Conversation history including the current user turn as the final
        /// element.
        /// </summary>
        public List<LlmTurn> Turns { get; set; } = new List<LlmTurn>();

        /// <summary>Non-null to enable function-calling.</summary>
        public List<LlmTool> Tools { get; set; }

        /// <summary>Null = use the client's own configured default.</summary>
        public double? Temperature { get; set; }

        /// <summary>Null = use the client's own configured default.</summary>
        public int? MaxOutputTokens { get; set; }

        /// <summary>
        /// Per-turn reasoning depth — null/"Fast" sets no reasoning config,
        /// "Standard" and "Deep" ask for more thinking.
        /// </summary>
        public string ResponseDepth { get; set; }
    }

    /// <summary>
    /// Provider-neutral result of one call.
    /// </summary>
    internal sealed class LlmResponse
    {
        /// <summary>
        /// Text and FunctionCalls can both be set on one response when the model writes text and
        /// also calls tools.
        /// </summary>
        public string Text { get; set; }
        public List<LlmFunctionCall> FunctionCalls { get; set; }
        public string FinishReason { get; set; }
        public LlmUsage Usage { get; set; }

        /// <summary>
        /// Non-null when the client already rewrote this response into a
        /// user-visible explanation itself.
        /// </summary>
        public string FallbackNote { get; set; }
    }

    internal sealed class LlmUsage
    {
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public int TotalTokens { get; set; }
        /// <summary>
        /// Cache counts stay 0 on backends that report no caching.
        /// </summary>
        public int CacheWriteTokens { get; set; }
        public int CacheReadTokens { get; set; }
    }

    /// <summary>
    /// One event yielded while streaming a response.
    /// </summary>
    internal sealed class LlmStreamEvent
    {
        /// <summary>
        /// Only the member that matches Kind is expected to be set: TextDelta for text,
        /// FunctionCall for a call.
        /// </summary>
        public LlmStreamEventKind Kind { get; set; }
        public string TextDelta { get; set; }
        public LlmFunctionCall FunctionCall { get; set; }
    }

    /// <summary>
    /// Thrown when a call to a backend fails.
    /// </summary>
    [Serializable]
    internal sealed class LlmApiException : Exception
    {
        /// <summary>Which backend this failure came from.</summary>
        public string ProviderId { get; }

        /// <summary>Null for a non-HTTP failure.</summary>
        public HttpStatusCode? HttpStatus { get; }

        /// <summary>
        /// The provider's own structured error code/status string.
        /// </summary>
        public string ProviderErrorCode { get; }

        /// <summary>Provider's own human-readable message.</summary>
        public string ProviderErrorMessage { get; }

        /// <summary>
        /// How long the provider said to wait before retrying, when known.
        /// </summary>
        public int? RetryAfterSeconds { get; set; }

        /// <summary>True for a transient throttle/quota exhaustion worth a
        /// retry or fallback.</summary>
        public bool IsRetryableRateLimit { get; set; }

        /// <summary>True for provider-side service unavailability.</summary>
        public bool IsTransientServerError { get; set; }

        /// <summary>
        /// True when the daily quota is spent, not just a per-minute throttle.
        /// </summary>
        public bool IsDailyQuotaExhausted { get; set; }

        /// <summary>
        /// This overload leaves ProviderId, HttpStatus and the provider error fields null, so
        /// handlers must null-check them.
        /// </summary>
        public LlmApiException(string userMessage, Exception inner = null) : base(userMessage, inner)
        {
        }

        /// <summary>
        /// HttpStatus is non-nullable here, so only this overload ever sets it; the retry flags are
        /// still set separately afterwards.
        /// </summary>
        public LlmApiException(string userMessage, Exception inner, string providerId, HttpStatusCode httpStatus,
            string providerErrorCode, string providerErrorMessage) : base(userMessage, inner)
        {
            ProviderId = providerId;
            HttpStatus = httpStatus;
            ProviderErrorCode = providerErrorCode;
            ProviderErrorMessage = providerErrorMessage;
        }
    }

    /// <summary>
    /// Line reads of a provider's response stream.
    /// </summary>
    internal static class LlmStream
    {
        public static async Task<string> ReadLineOrAbortAsync(StreamReader reader, CancellationToken ct, CancellationTokenSource readCts, TimeSpan idleLimit, string provider)
        {
            // Idle limit per line: a stream that goes silent this long is closed.
            readCts.CancelAfter(idleLimit);
            string line;
            try
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (readCts.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
                throw new LlmApiException("Timeout reading from " + provider + ".", ex);
            }
            // A closed stream can also end the read quietly; that is not the end of the reply.
            if (line == null && readCts.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
                throw new LlmApiException("Timeout reading from " + provider + ".");
            }
            return line;
        }
    }
}
