/*
 * Immutable status snapshot holding the status, port, optional error and local construction time;
 * the host builds a new one on each state change rather than mutating an existing one.
 */
using System;

namespace PelveRio.AIConnector.Core
{
    /// <summary>External snapshot of MCP server status.</summary>
    internal sealed class McpServerState
    {
        public McpServerStatus Status       { get; }
        public int             Port         { get; }
        public string?         ErrorMessage { get; }
        public DateTime        Timestamp    { get; }

        public McpServerState(McpServerStatus status, int port, string? errorMessage = null)
        {
            Status       = status;
            Port         = port;
            ErrorMessage = errorMessage;
            Timestamp    = DateTime.Now;
        }

        public bool IsRunning => Status == McpServerStatus.Running;
        /// <summary>
        /// True only for the two transient states, Starting and Stopping.
        /// </summary>
        public bool IsBusy    => Status == McpServerStatus.Starting || Status == McpServerStatus.Stopping;

        public override string ToString()
        {
            var s = $"[{Timestamp:HH:mm:ss}] {Status}";
            // A port of 0, which the host uses for Stopped, is left out, so the text reads
            // "Stopped" rather than "Running :14261".
            if (Port > 0) s += $" :{Port}";
            if (!string.IsNullOrEmpty(ErrorMessage)) s += " — " + ErrorMessage;
            return s;
        }
    }
}
