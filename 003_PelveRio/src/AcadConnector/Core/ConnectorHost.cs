using PelveRio.AcadConnector.Session;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>Process-wide state shared by the commands, the listener and the windows.</summary>
    internal static class ConnectorHost
    {
        public static PilotConfiguration? Config { get; set; }
        public static AcadMcpListener? Listener { get; set; }
        public static string Version => typeof(ConnectorHost).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
