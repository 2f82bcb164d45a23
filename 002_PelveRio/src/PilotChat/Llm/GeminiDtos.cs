using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>Top-level wire body for Gemini's :generateContent endpoint.</summary>
    internal sealed class GeminiRequest
    {
        /// <summary>
        /// Left off the body when null, so a request without a system prompt sends no
        /// "system_instruction" key at all.
        /// </summary>
        [JsonProperty("system_instruction", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiContent SystemInstruction { get; set; }

        /// <summary>
        /// Always serialized, so an empty history goes out as an empty "contents" array rather than
        /// being dropped.
        /// </summary>
        [JsonProperty("contents")]
        public List<GeminiContent> Contents { get; set; } = new List<GeminiContent>();

        [JsonProperty("tools", NullValueHandling = NullValueHandling.Ignore)]
        public List<GeminiTool> Tools { get; set; }

        [JsonProperty("tool_config", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiToolConfig ToolConfig { get; set; }

        [JsonProperty("generation_config", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiGenerationConfig GenerationConfig { get; set; }
    }

    internal sealed class GeminiContent
    {
        /// <summary>
        /// Gemini's role on the wire is literally "model", not "assistant" —
        /// this DTO is always raw.
        /// </summary>
        [JsonProperty("role", NullValueHandling = NullValueHandling.Ignore)]
        public string Role { get; set; }

        /// <summary>
        /// Starts as an empty list so callers can add parts without a null check; an empty list
        /// still serializes as "parts": [].
        /// </summary>
        [JsonProperty("parts")]
        public List<GeminiPart> Parts { get; set; } = new List<GeminiPart>();
    }

    /// <summary>
    /// One piece of a content block: text, an inline function call from the
    /// model, or an inline function response from the caller handing its
    /// result back into the conversation.
    /// </summary>
    internal sealed class GeminiPart
    {
        /// <summary>
        /// A part is expected to fill only one of text, functionCall, functionResponse or
        /// inline_data; null members are dropped so the others never show up as explicit nulls.
        /// </summary>
        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        /// <summary>
        /// Gemini's "this part is internal reasoning, not visible answer
        /// text" marker.
        /// </summary>
        [JsonProperty("thought", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Thought { get; set; }

        /// <summary>
        /// Non-null only on parts the model returned; its ThoughtSignature sits on this same part,
        /// not inside the call.
        /// </summary>
        [JsonProperty("functionCall", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiFunctionCall FunctionCall { get; set; }

        /// <summary>
        /// Set only on parts the caller builds to hand a tool result back.
        /// </summary>
        [JsonProperty("functionResponse", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiFunctionResponse FunctionResponse { get; set; }

        /// <summary>
        /// Opaque token Gemini attaches to a functionCall part that has to be
        /// echoed back unmodified when the call's result is continued.
        /// </summary>
        [JsonProperty("thoughtSignature", NullValueHandling = NullValueHandling.Ignore)]
        public string ThoughtSignature { get; set; }

        /// <summary>
        /// Non-null when this part carries an attached file (image/PDF) as
        /// base64-encoded bytes, with mime_type naming the format.
        /// </summary>
        [JsonProperty("inline_data", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiInlineData InlineData { get; set; }
    }

    /// <summary>Gemini's wire format for a file part: mime_type + base64 data.</summary>
    internal sealed class GeminiInlineData
    {
        /// <summary>
        /// Both fields always serialize, so a file part must have both set before it is sent.
        /// </summary>
        [JsonProperty("mime_type")]
        public string MimeType { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }
    }

    internal sealed class GeminiFunctionCall
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Dropped when null, so a call with no arguments has no "args" key rather than "args":
        /// null.
        /// </summary>
        [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Args { get; set; }
    }

    internal sealed class GeminiFunctionResponse
    {
        /// <summary>
        /// Written with the same name as the function call it answers.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Free-form per Gemini's API (no is_error flag here), so a tool
        /// failure is reported by shaping this object itself.
        /// </summary>
        [JsonProperty("response")]
        public JObject Response { get; set; }
    }

    internal sealed class GeminiTool
    {
        /// <summary>
        /// Several functions are grouped into one tool entry rather than one tool per function.
        /// </summary>
        [JsonProperty("function_declarations")]
        public List<GeminiFunctionDeclaration> FunctionDeclarations { get; set; } = new List<GeminiFunctionDeclaration>();
    }

    /// <summary>
    /// Gemini's function-declaration schema is OpenAPI 3.0's subset of JSON
    /// Schema, not strict JSON Schema.
    /// </summary>
    internal sealed class GeminiFunctionDeclaration
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Dropped when null, which declares a function that takes no parameters.
        /// </summary>
        [JsonProperty("parameters", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Parameters { get; set; }
    }

    internal sealed class GeminiToolConfig
    {
        /// <summary>
        /// Always serialized, so a tool_config with no calling config sends
        /// "function_calling_config": null.
        /// </summary>
        [JsonProperty("function_calling_config")]
        public GeminiFunctionCallingConfig FunctionCallingConfig { get; set; }
    }

    internal sealed class GeminiFunctionCallingConfig
    {
        /// <summary>
        /// "AUTO" lets the model choose freely; defaults to it.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "AUTO";

        /// <summary>
        /// Dropped when null, so under the default "AUTO" mode every declared function stays
        /// callable.
        /// </summary>
        [JsonProperty("allowed_function_names", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> AllowedFunctionNames { get; set; }
    }

    internal sealed class GeminiGenerationConfig
    {
        /// <summary>
        /// Every sampling field is nullable and dropped when null, so an unset value leaves the
        /// service default in force.
        /// </summary>
        [JsonProperty("temperature", NullValueHandling = NullValueHandling.Ignore)]
        public double? Temperature { get; set; }

        [JsonProperty("topP", NullValueHandling = NullValueHandling.Ignore)]
        public double? TopP { get; set; }

        [JsonProperty("topK", NullValueHandling = NullValueHandling.Ignore)]
        public int? TopK { get; set; }

        [JsonProperty("maxOutputTokens", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxOutputTokens { get; set; }

        [JsonProperty("candidateCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? CandidateCount { get; set; }

        [JsonProperty("thinkingConfig", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiThinkingConfig ThinkingConfig { get; set; }
    }

    /// <summary>
    /// Gemini 2.5 takes a <see cref="ThinkingBudget"/> (a token count), while
    /// later families take a <see cref="ThinkingLevel"/> instead.
    /// </summary>
    internal sealed class GeminiThinkingConfig
    {
        /// <summary>
        /// Only one of ThinkingBudget and ThinkingLevel is meant to be set for a given model
        /// family; both are dropped when null.
        /// </summary>
        [JsonProperty("thinkingBudget", NullValueHandling = NullValueHandling.Ignore)]
        public int? ThinkingBudget { get; set; }

        [JsonProperty("thinkingLevel", NullValueHandling = NullValueHandling.Ignore)]
        public string ThinkingLevel { get; set; }

        /// <summary>
        /// Asks for the model's thinking-trace text back as parts flagged
        /// thought = true.
        /// </summary>
        [JsonProperty("includeThoughts", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IncludeThoughts { get; set; }
    }

    internal sealed class GeminiResponse
    {
        /// <summary>
        /// No NullValueHandling on reading, so this can be null or empty when the prompt was
        /// blocked; check before indexing.
        /// </summary>
        [JsonProperty("candidates")]
        public List<GeminiCandidate> Candidates { get; set; }

        /// <summary>
        /// Set instead of any candidates when the prompt itself was rejected.
        /// </summary>
        [JsonProperty("promptFeedback", NullValueHandling = NullValueHandling.Ignore)]
        public JObject PromptFeedback { get; set; }

        [JsonProperty("usageMetadata", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiUsageMetadata UsageMetadata { get; set; }
    }

    internal sealed class GeminiCandidate
    {
        /// <summary>
        /// Can be missing on a candidate that ended early, e.g. one stopped for safety, so
        /// FinishReason may be the only signal.
        /// </summary>
        [JsonProperty("content", NullValueHandling = NullValueHandling.Ignore)]
        public GeminiContent Content { get; set; }

        [JsonProperty("finishReason", NullValueHandling = NullValueHandling.Ignore)]
        public string FinishReason { get; set; }

        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]
        public int? Index { get; set; }

        [JsonProperty("safetyRatings", NullValueHandling = NullValueHandling.Ignore)]
        public JArray SafetyRatings { get; set; }
    }

    internal sealed class GeminiUsageMetadata
    {
        /// <summary>
        /// Plain ints, so a count missing from the reply reads as 0, not null.
        /// </summary>
        [JsonProperty("promptTokenCount")]
        public int PromptTokenCount { get; set; }

        [JsonProperty("candidatesTokenCount")]
        public int CandidatesTokenCount { get; set; }

        [JsonProperty("totalTokenCount")]
        public int TotalTokenCount { get; set; }

        /// <summary>
        /// Only non-zero when part of the prompt was served from cache.
        /// </summary>
        [JsonProperty("cachedContentTokenCount")]
        public int CachedContentTokenCount { get; set; }
    }

    /// <summary>
    /// The non-2xx body shape for Gemini errors (quota / 429, rejected
    /// request / 400, transient 503).
    /// </summary>
    internal sealed class GeminiErrorEnvelope
    {
        /// <summary>
        /// Read only from non-2xx bodies; null when the body is not in this shape.
        /// </summary>
        [JsonProperty("error")]
        public GeminiErrorBody Error { get; set; }
    }

    internal sealed class GeminiErrorBody
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Status is the text code beside the numeric HTTP Code.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
