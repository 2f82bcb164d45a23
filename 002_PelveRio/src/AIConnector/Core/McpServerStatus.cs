namespace PelveRio.AIConnector.Core
{
    /// <summary>Life cycle of the local MCP server, as McpServerState reports it.</summary>
    internal enum McpServerStatus
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Error
    }
}
