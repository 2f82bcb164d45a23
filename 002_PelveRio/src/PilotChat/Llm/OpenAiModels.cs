/*
 * Plain Newtonsoft.Json data classes that shape a chat-completions request body and read back its
 * reply or its error body. A request carries an ordered list of messages, and each message can
 * hold tool calls or answer one by id. Each tool wraps a function declaration, and each reply
 * choice holds one message. Properties marked to ignore nulls are left out of the serialized JSON
 * while unset, so an optional setting is only sent once a caller assigns it. Tool parameters,
 * usage and stream options stay as raw JObject, so their inner shape is not checked here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    // OpenAI / Azure OpenAI request/response models — matches the OpenAI
    // Chat Completions wire format (messages array with roles, tools under
    // `function` envelope with `parameters`, multi-modal content parts).

    internal sealed class OpenAiRequest
    {
        /// <summary>
        /// Model has no null-ignore setting, so an unset model is still written as "model": null.
        /// </summary>
        [JsonProperty("model")]                 public string Model { get; set; }
        /// <summary>
        /// Messages starts as an empty list, so callers can add to it without a null check; the
        /// list order is the order that gets serialized.
        /// </summary>
        [JsonProperty("messages")]              public List<OpenAiMessage> Messages { get; set; }
                                                    = new List<OpenAiMessage>();
        /// <summary>
        /// Leaving Tools null drops the "tools" key entirely, while an empty list would still be
        /// written out as [].
        /// </summary>
        [JsonProperty("tools",          NullValueHandling = NullValueHandling.Ignore)]
                                                public List<OpenAiTool> Tools { get; set; }
        [JsonProperty("tool_choice",    NullValueHandling = NullValueHandling.Ignore)]
                                                public string ToolChoice { get; set; }
        /// <summary>
        /// The numeric settings are nullable so that null means "not sent"; assigning 0 would
        /// serialize an explicit 0.
        /// </summary>
        [JsonProperty("temperature",    NullValueHandling = NullValueHandling.Ignore)]
                                                public double? Temperature { get; set; }
        [JsonProperty("max_tokens",     NullValueHandling = NullValueHandling.Ignore)]
                                                public int? MaxTokens { get; set; }
        // Reasoning models reject `max_tokens` and require
        // `max_completion_tokens` instead.
        [JsonProperty("max_completion_tokens", NullValueHandling = NullValueHandling.Ignore)]
                                                public int? MaxCompletionTokens { get; set; }
        // Streaming params (Server-Sent Events).
        [JsonProperty("stream",         NullValueHandling = NullValueHandling.Ignore)]
                                                public bool? Stream { get; set; }
        /// <summary>
        /// StreamOptions is written exactly as the JObject is built, with no typed keys.
        /// </summary>
        [JsonProperty("stream_options", NullValueHandling = NullValueHandling.Ignore)]
                                                public JObject StreamOptions { get; set; }
    }

    /// <summary>OpenAI message entry. `content` may be a string or an array of content parts.</summary>
    internal sealed class OpenAiMessage
    {
        [JsonProperty("role")]                  public string Role { get; set; }
        /// <summary>
        /// Content is typed object so one property can hold either a plain string or a list of
        /// OpenAiContentPart, and the runtime value decides the JSON shape. The "" default means a
        /// message with nothing assigned sends an empty string, not null. On reading, an array
        /// arrives as a JArray rather than as typed parts.
        /// </summary>
        [JsonProperty("content")]               public object Content { get; set; } = "";
        [JsonProperty("tool_calls",   NullValueHandling = NullValueHandling.Ignore)]
                                                public List<OpenAiToolCall> ToolCalls { get; set; }
        /// <summary>
        /// ToolCallId pairs a reply message with the Id of the OpenAiToolCall it answers.
        /// </summary>
        [JsonProperty("tool_call_id", NullValueHandling = NullValueHandling.Ignore)]
                                                public string ToolCallId { get; set; }
        // Optional `name` field for role="tool" messages.
        [JsonProperty("name",         NullValueHandling = NullValueHandling.Ignore)]
                                                public string Name { get; set; }
    }

    /// <summary>Multi-modal OpenAI content (string or array of typed parts).</summary>
    internal sealed class OpenAiContentPart
    {
        /// <summary>
        /// Type says which one of Text, ImageUrl or File is filled in; the other two stay null and
        /// are omitted.
        /// </summary>
        [JsonProperty("type")]                  public string Type { get; set; }   // "text" | "image_url" | "file"
        [JsonProperty("text",        NullValueHandling = NullValueHandling.Ignore)]
                                                public string Text { get; set; }
        [JsonProperty("image_url",   NullValueHandling = NullValueHandling.Ignore)]
                                                public OpenAiImageUrl ImageUrl { get; set; }
        [JsonProperty("file",        NullValueHandling = NullValueHandling.Ignore)]
                                                public OpenAiFilePart File { get; set; }
    }

    /// <summary>OpenAI file upload — base64-encoded with filename metadata.</summary>
    internal sealed class OpenAiFilePart
    {
        /// <summary>
        /// Neither file field ignores nulls, so both keys are always written, even when unset.
        /// </summary>
        [JsonProperty("filename")]              public string FileName { get; set; }
        [JsonProperty("file_data")]             public string FileData { get; set; }
    }

    /// <summary>OpenAI image URL — supports both data: URIs and remote URLs.</summary>
    internal sealed class OpenAiImageUrl
    {
        [JsonProperty("url")]                   public string Url { get; set; }
    }

    /// <summary>OpenAI tool schema — wraps the function definition with `type: function`.</summary>
    internal sealed class OpenAiTool
    {
        /// <summary>
        /// Type defaults to "function", so callers only need to set Function.
        /// </summary>
        [JsonProperty("type")]                  public string Type { get; set; } = "function";
        [JsonProperty("function")]              public OpenAiFunctionDecl Function { get; set; }
    }

    internal sealed class OpenAiFunctionDecl
    {
        [JsonProperty("name")]                  public string Name { get; set; }
        [JsonProperty("description")]           public string Description { get; set; }
        /// <summary>
        /// A null Parameters drops the key, so the declaration goes out with only a name and
        /// description.
        /// </summary>
        [JsonProperty("parameters",   NullValueHandling = NullValueHandling.Ignore)]
                                                public JObject Parameters { get; set; }
    }

    internal sealed class OpenAiToolCall
    {
        [JsonProperty("id")]                    public string Id { get; set; }
        [JsonProperty("type")]                  public string Type { get; set; } = "function";
        [JsonProperty("function")]              public OpenAiFunctionCall Function { get; set; }
    }

    internal sealed class OpenAiFunctionCall
    {
        [JsonProperty("name")]                  public string Name { get; set; }
        /// <summary>
        /// Arguments holds JSON text as a string rather than a parsed object, so callers must parse
        /// it themselves.
        /// </summary>
        [JsonProperty("arguments")]             public string Arguments { get; set; }
    }

    internal sealed class OpenAiResponse
    {
        [JsonProperty("id")]                    public string Id { get; set; }
        [JsonProperty("model")]                 public string Model { get; set; }
        /// <summary>
        /// Choices stays null when the reply has no "choices" key.
        /// </summary>
        [JsonProperty("choices")]               public List<OpenAiChoice> Choices { get; set; }
        [JsonProperty("usage",        NullValueHandling = NullValueHandling.Ignore)]
                                                public JObject Usage { get; set; }
    }

    internal sealed class OpenAiChoice
    {
        [JsonProperty("index")]                 public int Index { get; set; }
        [JsonProperty("message")]               public OpenAiMessage Message { get; set; }
        [JsonProperty("finish_reason")]         public string FinishReason { get; set; }
    }

    internal sealed class OpenAiErrorEnvelope
    {
        /// <summary>
        /// Error stays null when the body has no "error" key, which tells an error body apart from
        /// a normal reply.
        /// </summary>
        [JsonProperty("error")]                 public OpenAiErrorBody Error { get; set; }
    }

    internal sealed class OpenAiErrorBody
    {
        [JsonProperty("message")]               public string Message { get; set; }
        [JsonProperty("type")]                  public string Type { get; set; }
        [JsonProperty("code")]                  public string Code { get; set; }
    }
}
