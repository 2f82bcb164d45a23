using System;
using System.Collections.Generic;
using System.IO;

namespace DrareRa.Clients;

/// <summary>
/// The assistants the setup knows: Claude Desktop, ChatGPT / Codex, Cursor and Antigravity.
/// Paths are built from USERPROFILE, APPDATA and LOCALAPPDATA when set.
/// </summary>
public static class ClientRegistry
{
    /// <summary>
    /// Paths is a delegate, so each ConfigPaths call looks again and sees environment changes and
    /// newly added Store packages.
    /// </summary>
    public static readonly McpClientProfile Claude = new McpClientProfile
    {
        Id = "claude",
        DisplayName = "Claude Desktop",
        RestartHint = "Quit Claude Desktop completely (tray icon → Quit) and open it again to load the change.",
        Paths = ClaudePaths
    };

    public static readonly McpClientProfile Codex = new McpClientProfile
    {
        Id = "codex",
        DisplayName = "ChatGPT / Codex",
        RestartHint = "Start a new Codex session to load the change.",
        StartupTimeoutSeconds = 30,
        Paths = () => new List<string> { Path.Combine(CodexHome(), "config.toml") }
    };

    public static readonly McpClientProfile Cursor = new McpClientProfile
    {
        Id = "cursor",
        DisplayName = "Cursor",
        RestartHint = "Restart Cursor (or reload its MCP servers in Settings → MCP) to load the change.",
        Paths = () => new List<string> { Path.Combine(Home(), ".cursor", "mcp.json") }
    };

    public static readonly McpClientProfile Antigravity = new McpClientProfile
    {
        Id = "antigravity",
        DisplayName = "Antigravity",
        RestartHint = "Restart Antigravity (or refresh its MCP servers) to load the change.",
        Paths = () => new List<string> { Path.Combine(Home(), ".gemini", "antigravity", "mcp_config.json") }
    };

    /// <summary>
    /// This builds a new array on each get. Its order is the order in which ById searches.
    /// </summary>
    public static IEnumerable<McpClientProfile> All
    {
        get { return new[] { Claude, Codex, Cursor, Antigravity }; }
    }

    /// <summary>Null for an unknown id.</summary>
    public static McpClientProfile ById(string id)
    {
        foreach (var client in All)
        {
            // Ids are compared ignoring case, so "Claude" finds the claude profile.
            if (string.Equals(client.Id, id, StringComparison.OrdinalIgnoreCase)) return client;
        }
        return null;
    }

    static string Home()
    {
        var home = Environment.GetEnvironmentVariable("USERPROFILE");
        // USERPROFILE wins over the system's profile folder, and an empty value counts as unset.
        return string.IsNullOrEmpty(home) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : home;
    }

    static string FromEnv(string variable, params string[] fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrEmpty(value)) return value;
        var parts = new List<string> { Home() };
        parts.AddRange(fallback);
        return Path.Combine(parts.ToArray());
    }

    static string CodexHome()
    {
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        // CODEX_HOME names the folder that holds config.toml itself. When it is unset, the folder
        // is <home>\.codex.
        return string.IsNullOrEmpty(home) ? Path.Combine(Home(), ".codex") : home;
    }

    /// <summary>
    /// The installer build keeps its config under %APPDATA%\Claude; the Store build keeps it inside
    /// its package folder. Every build found is listed; with none, the installer path.
    /// </summary>
    static IList<string> ClaudePaths()
    {
        const string file = "claude_desktop_config.json";
        var paths = new List<string>();
        var roaming = Path.Combine(FromEnv("APPDATA", "AppData", "Roaming"), "Claude");
        if (Directory.Exists(roaming)) paths.Add(Path.Combine(roaming, file));
        var packages = Path.Combine(FromEnv("LOCALAPPDATA", "AppData", "Local"), "Packages");
        if (Directory.Exists(packages))
        {
            // Every Claude_* package with this subfolder adds one path, and all of them are
            // written.
            foreach (var package in Directory.GetDirectories(packages, "Claude_*"))
            {
                var dir = Path.Combine(package, "LocalCache", "Roaming", "Claude");
                if (Directory.Exists(dir)) paths.Add(Path.Combine(dir, file));
            }
        }
        // With no build found, the installer path is still given. Configure then refuses it
        // because its folder is missing, and Detect reports NotInstalled.
        if (paths.Count == 0) paths.Add(Path.Combine(roaming, file));
        return paths;
    }
}
