using System;
using System.Collections.Generic;
using System.IO;

namespace DrareRa.Clients;

/// <summary>One AI assistant that accepts MCP servers, and where its config lives.</summary>
public sealed class McpClientProfile
{
    public string Id { get; internal set; }
    public string DisplayName { get; internal set; }
    /// <summary>What the user must do for the assistant to read the new config.</summary>
    public string RestartHint { get; internal set; }
    /// <summary>Written as startup_timeout_sec in TOML configs; zero or less leaves the key out.</summary>
    public int StartupTimeoutSeconds { get; internal set; }

    internal Func<IList<string>> Paths { get; set; }

    /// <summary>The config files this assistant reads (.toml or .json), existing or not.</summary>
    public IList<string> ConfigPaths() { return Paths(); }

    /// <summary>Installed when the folder of any of its config files exists.</summary>
    public ClientDetection Detect()
    {
        foreach (var path in ConfigPaths())
        {
            if (Directory.Exists(Path.GetDirectoryName(path))) return ClientDetection.Installed;
        }
        return ClientDetection.NotInstalled;
    }
}
