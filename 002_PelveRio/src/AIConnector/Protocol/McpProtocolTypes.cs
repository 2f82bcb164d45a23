/*
 * Defines the serializable payloads of the MCP initialize handshake, the capability objects both
 * sides exchange, and constants for the protocol version, server identity, method names and
 * resource URIs. Capability members use NullValueHandling.Ignore, so only the features actually
 * set appear in the JSON, and Implementation describes both the client and the server.
 */
using Newtonsoft.Json;

namespace PelveRio.AIConnector.Protocol;

/// <summary>
/// MCP-specific message shapes. Sits on top of JsonRpcMessage — these
/// are the result / params payloads MCP defines, not the envelope itself.
/// </summary>
public sealed class InitializeParams
{
    [JsonProperty("protocolVersion")]
    public string? ProtocolVersion { get; set; }

    [JsonProperty("capabilities")]
    public ClientCapabilities? Capabilities { get; set; }

    [JsonProperty("clientInfo")]
    public Implementation? ClientInfo { get; set; }
}

public sealed class InitializeResult
{
    [JsonProperty("protocolVersion")]
    public string? ProtocolVersion { get; set; }

    [JsonProperty("capabilities")]
    public ServerCapabilities? Capabilities { get; set; }

    [JsonProperty("serverInfo")]
    public Implementation? ServerInfo { get; set; }

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonProperty("instructions", NullValueHandling = NullValueHandling.Ignore)]
    public string? Instructions { get; set; }
}

public sealed class Implementation
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }
}

public sealed class ClientCapabilities
{
    [JsonProperty("roots", NullValueHandling = NullValueHandling.Ignore)]
    public RootsCapability? Roots { get; set; }

    /// <summary>
    /// Typed as object, so any JSON shape the client sends is accepted without a dedicated class.
    /// </summary>
    [JsonProperty("sampling", NullValueHandling = NullValueHandling.Ignore)]
    public object? Sampling { get; set; }

    [JsonProperty("experimental", NullValueHandling = NullValueHandling.Ignore)]
    public object? Experimental { get; set; }
}

public sealed class ServerCapabilities
{
    [JsonProperty("tools", NullValueHandling = NullValueHandling.Ignore)]
    public ToolsCapability? Tools { get; set; }

    [JsonProperty("logging", NullValueHandling = NullValueHandling.Ignore)]
    public object? Logging { get; set; }

    [JsonProperty("resources", NullValueHandling = NullValueHandling.Ignore)]
    public ResourcesCapability? Resources { get; set; }
}

public sealed class ToolsCapability
{
    /// <summary>
    /// Defaults to true and has no null handling, so a ToolsCapability always serializes
    /// listChanged.
    /// </summary>
    [JsonProperty("listChanged")]
    public bool ListChanged { get; set; } = true;
}

public sealed class RootsCapability
{
    /// <summary>
    /// Nullable, so an unset flag is omitted rather than sent as false.
    /// </summary>
    [JsonProperty("listChanged", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ListChanged { get; set; }
}

public static class McpProtocolConstants
{
    public const string ProtocolVersion = "2024-11-05";
    public const string ServerName = "VELMETIX Pilot AI";

    /// <summary>
    /// Resolved from the running assembly's version.
    /// </summary>
    private static string ResolveServerVersion()
    {
        try
        {
            var asmVersion = typeof(McpProtocolConstants).Assembly.GetName().Version;
            if (asmVersion != null)
            {
                return asmVersion.Build >= 0
                    ? $"{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}"
                    : $"{asmVersion.Major}.{asmVersion.Minor}";
            }
        }
        catch { }
        // Reached when the assembly has no version or reading it throws.
        return "1.0.0";
    }

    /// <summary>
    /// Computed once when the class is first initialized, then shared by every reader.
    /// </summary>
    public static readonly string ServerVersion = ResolveServerVersion();

    public const string MethodInitialize       = "initialize";
    /// <summary>
    /// Names under the notifications/ prefix are MCP notifications and carry no id, matching
    /// IsNotification on JsonRpcMessage.
    /// </summary>
    public const string MethodInitialized      = "notifications/initialized";
    public const string MethodPing             = "ping";
    public const string MethodToolsList        = "tools/list";
    public const string MethodToolsCall        = "tools/call";
    public const string MethodToolsListChanged = "notifications/tools/list_changed";
    public const string MethodLogMessage       = "notifications/message";
    public const string MethodResourcesList    = "resources/list";
    public const string MethodResourcesRead    = "resources/read";

    /// <summary>
    /// Knowledge-store resources are addressed as velmetix-knowledge://{relative-path}.
    /// </summary>
    public const string ResourceUriPrefix = "velmetix-knowledge://";
}
