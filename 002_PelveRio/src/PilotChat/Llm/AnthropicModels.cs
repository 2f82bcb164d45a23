using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    // Anthropic Messages API request/response models — matches the
    // /v1/messages wire format (system blocks, messages with content blocks,
    // tools with input_schema). Null members are dropped by the client's
    // serializer settings.

    internal sealed class AnthropicRequest
    {
        /// <summary>
        /// Model and MaxTokens are not nullable in effect: MaxTokens is an int, so it is always
        /// sent and is 0 if never set.
        /// </summary>
        [JsonProperty("model")]         public string Model { get; set; }
        [JsonProperty("max_tokens")]    public int MaxTokens { get; set; }
        /// <summary>A plain string or a list of <see cref="AnthropicSystemBlock"/>.</summary>
        [JsonProperty("system")]        public object System { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can append straight away and the field is never
        /// null.
        /// </summary>
        [JsonProperty("messages")]      public List<AnthropicMessage> Messages { get; set; } = new List<AnthropicMessage>();
        [JsonProperty("tools")]         public List<AnthropicTool> Tools { get; set; }
        [JsonProperty("tool_choice")]   public AnthropicToolChoice ToolChoice { get; set; }
        [JsonProperty("thinking")]      public AnthropicThinkingConfig Thinking { get; set; }
        [JsonProperty("output_config")] public AnthropicOutputConfig OutputConfig { get; set; }
        /// <summary>
        /// Nullable so an unset value is dropped from the payload; a plain bool would always send
        /// "stream": false.
        /// </summary>
        [JsonProperty("stream")]        public bool? Stream { get; set; }
    }

    internal sealed class AnthropicMessage
    {
        [JsonProperty("role")]    public string Role { get; set; }
        [JsonProperty("content")] public List<AnthropicContentBlock> Content { get; set; } = new List<AnthropicContentBlock>();
    }

    /// <summary>text / image / document / tool_use / tool_result block.</summary>
    internal sealed class AnthropicContentBlock
    {
        [JsonProperty("type")]        public string Type { get; set; }
        [JsonProperty("text")]        public string Text { get; set; }
        [JsonProperty("id")]          public string Id { get; set; }
        [JsonProperty("name")]        public string Name { get; set; }
        /// <summary>
        /// Kept as a raw JObject, so tool arguments of any shape pass through without a fixed
        /// model.
        /// </summary>
        [JsonProperty("input")]       public JObject Input { get; set; }
        [JsonProperty("tool_use_id")] public string ToolUseId { get; set; }
        /// <summary>
        /// Wire name is "content", the tool_result field. It is typed as a string, so a result goes
        /// out as plain text.
        /// </summary>
        [JsonProperty("content")]     public string ResultContent { get; set; }
        [JsonProperty("source")]      public AnthropicMediaSource Source { get; set; }
    }

    internal sealed class AnthropicMediaSource
    {
        [JsonProperty("type")]       public string Type { get; set; }
        [JsonProperty("media_type")] public string MediaType { get; set; }
        [JsonProperty("data")]       public string Data { get; set; }
    }

    internal sealed class AnthropicSystemBlock
    {
        [JsonProperty("type")]          public string Type { get; set; }
        [JsonProperty("text")]          public string Text { get; set; }
        [JsonProperty("cache_control")] public AnthropicCacheControl CacheControl { get; set; }
    }

    internal sealed class AnthropicCacheControl
    {
        [JsonProperty("type")] public string Type { get; set; }
    }

    internal sealed class AnthropicTool
    {
        [JsonProperty("type")]          public string Type { get; set; }
        [JsonProperty("name")]          public string Name { get; set; }
        [JsonProperty("description")]   public string Description { get; set; }
        [JsonProperty("input_schema")]  public JObject InputSchema { get; set; }
        /// <summary>
        /// Nullable for the same reason as Stream: left null, the flag is not sent at all.
        /// </summary>
        [JsonProperty("defer_loading")] public bool? DeferLoading { get; set; }
    }

    internal sealed class AnthropicToolChoice
    {
        [JsonProperty("type")] public string Type { get; set; }
    }

    internal sealed class AnthropicThinkingConfig
    {
        [JsonProperty("type")]    public string Type { get; set; }
        [JsonProperty("display")] public string Display { get; set; }
    }

    internal sealed class AnthropicOutputConfig
    {
        [JsonProperty("effort")] public string Effort { get; set; }
    }

    internal sealed class AnthropicResponse
    {
        [JsonProperty("content")]     public List<AnthropicContentBlock> Content { get; set; }
        [JsonProperty("stop_reason")] public string StopReason { get; set; }
        /// <summary>
        /// Raw JObject, so every usage counter the API returns is kept even without a matching
        /// property.
        /// </summary>
        [JsonProperty("usage")]       public JObject Usage { get; set; }
    }

    internal sealed class AnthropicErrorEnvelope
    {
        [JsonProperty("error")] public AnthropicError Error { get; set; }
    }

    internal sealed class AnthropicError
    {
        [JsonProperty("type")]    public string Type { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
