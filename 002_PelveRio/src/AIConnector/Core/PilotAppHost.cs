/*
 * Holds the process-wide plugin state: Initialize builds the configuration, tool registry and
 * server host in a fixed order under one lock, and Shutdown tears them down. Both return early
 * when the _initialized flag already matches. A failed Initialize leaves the flag false, so a
 * later call runs the whole sequence again.
 */
#nullable enable
using System;
using PelveRio.AIConnector.Protocol;

namespace PelveRio.AIConnector.Core
{
    internal static class PilotAppHost
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Set true only after every setup step has succeeded; Shutdown and IsInitialized read it
        /// under _lock.
        /// </summary>
        private static bool _initialized = false;

        public static PilotConfiguration? Configuration { get; private set; }
        public static ToolRegistry? ToolRegistry { get; private set; }
        public static McpServerHost? ServerHost { get; private set; }

        /// <summary>
        /// Neither Initialize nor Shutdown touches this, so a value set here survives a shutdown.
        /// </summary>
        public static string? CachedRevitVersion { get; set; }

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;

                try
                {
                    Configuration = PilotConfiguration.LoadOrCreate();
                    // Set before the startup messages so they honour the configured level; an
                    // unknown level string falls back to Info.
                    PilotLog.SetMinLevel(Configuration.GetLogLevelEnum());
                    PilotLog.Info("=== VELMETIX Pilot AI starting up ===");
                    PilotLog.Info($"Config: port={Configuration.Port}, autoStart={Configuration.AutoStart}, logLevel={Configuration.LogLevel}");

                    InstanceRegistry.CleanStale();

                    ToolRegistry = new ToolRegistry(Configuration);
                    // Discovery runs before the server host and the tools cache are built, since
                    // both take the registry.
                    ToolRegistry.DiscoverTools();
                    PilotLog.Info($"Tool registry ready with {ToolRegistry.Count} tool(s).");

                    ServerHost = new McpServerHost(Configuration, ToolRegistry);

                    BridgeInstaller.EnsureInstalled();
                    ToolsCacheWriter.WriteCache(ToolRegistry);

                    // Marked before the auto-start so Start runs on a fully built host; if Start
                    // throws, the catch resets the flag.
                    _initialized = true;

                    if (Configuration.AutoStart)
                    {
                        PilotLog.Info("AutoStart=true — starting server now.");
                        // Start with no doc — no document is pinned yet.
                        ServerHost.Start(null);
                    }
                }
                catch (Exception ex)
                {
                    PilotLog.Error("PilotAppHost initialization failed.", ex);
                    _initialized = false;
                }
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (!_initialized) return;

                try
                {
                    ServerHost?.Dispose();
                    PilotLog.Info("=== VELMETIX Pilot AI shut down ===");
                }
                catch (Exception ex)
                {
                    PilotLog.Warn($"Pilot shutdown warning: {ex.Message}");
                }
                finally
                {
                    // Cleared in finally, so a Dispose failure still leaves the host uninitialized
                    // and ready for a fresh Initialize.
                    ServerHost = null;
                    ToolRegistry = null;
                    Configuration = null;
                    _initialized = false;
                }
            }
        }

        public static bool IsInitialized
        {
            get { lock (_lock) return _initialized; }
        }
    }
}
