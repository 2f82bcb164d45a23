/*
 * Models one JSON-RPC 2.0 message as a single class whose optional members decide its kind: a
 * method with an id is a request, a method without an id is a notification, and an id without a
 * method is a response. Null members are dropped on serialization and Order fixes member order, so
 * the factories, which set only an id plus a result or an error, yield compact replies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.AIConnector.Protocol;

/// <summary>
/// Generic JSON-RPC 2.0 envelope for MCP. Use the static factories to
/// build responses; the property setters are public for serialization.
/// </summary>
public sealed class JsonRpcMessage
{
    [JsonProperty("jsonrpc", Order = 1)]
    public string JsonRpc { get; set; } = "2.0";

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore, Order = 2)]
    public JToken? Id { get; set; }

    [JsonProperty("method", NullValueHandling = NullValueHandling.Ignore, Order = 3)]
    public string? Method { get; set; }

    [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore, Order = 4)]
    public JToken? Params { get; set; }

    [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore, Order = 5)]
    public JToken? Result { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore, Order = 6)]
    public JsonRpcError? Error { get; set; }

    /// <summary>
    /// A message with neither an id nor a method matches none of the three kinds.
    /// </summary>
    [JsonIgnore]
    public bool IsRequest => Id != null && !string.IsNullOrEmpty(Method);

    [JsonIgnore]
    public bool IsNotification => Id == null && !string.IsNullOrEmpty(Method);

    [JsonIgnore]
    public bool IsResponse => Id != null && string.IsNullOrEmpty(Method);

    /// <summary>
    /// Converts the result through JToken.FromObject; a null result leaves Result null, so the
    /// serialized reply has no result member.
    /// </summary>
    public static JsonRpcMessage CreateResponse(JToken id, object? result)
        => new JsonRpcMessage
        {
            Id = id,
            Result = result == null ? null : JToken.FromObject(result)
        };

    /// <summary>
    /// Builds an error reply: Result stays null and is omitted, and data is converted only when it
    /// is given.
    /// </summary>
    public static JsonRpcMessage CreateError(JToken id, int code, string message, object? data = null)
        => new JsonRpcMessage
        {
            Id = id,
            Error = new JsonRpcError
            {
                Code = code,
                Message = message,
                Data = data == null ? null : JToken.FromObject(data)
            }
        };
}

public sealed class JsonRpcError
{
    [JsonProperty("code", Order = 1)]
    public int Code { get; set; }

    [JsonProperty("message", Order = 2)]
    public string Message { get; set; } = null!;

    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore, Order = 3)]
    public JToken? Data { get; set; }
}
