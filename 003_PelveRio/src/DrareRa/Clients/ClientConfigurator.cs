using System;
using System.Collections.Generic;
using System.IO;
using DrareRa.Json;
using DrareRa.Profiles;
using DrareRa.Toml;

namespace DrareRa.Clients;

/// <summary>
/// Reads and writes one client's config files: .toml files through <see cref="TomlConfigWriter"/>,
/// .json files through <see cref="JsonConfigWriter"/>.
/// </summary>
public static class ClientConfigurator
{
    /// <summary>This connector's server names found in the client's existing config files.</summary>
    public static IList<string> InstalledServerNames(McpClientProfile client, ConnectorProfile connector)
    {
        var names = new List<string>();
        foreach (var path in client.ConfigPaths())
        {
            if (!File.Exists(path)) continue;
            var found = new List<string>();
            if (IsToml(path))
            {
                foreach (var s in TomlDocument.Load(ConfigFile.Read(path)).Sections)
                {
                    if (s.PathStartsWith("mcp_servers") && s.Path.Count == 2) found.Add(s.Path[1]);
                }
            }
            else
            {
                found.AddRange(JsonValue.Parse(ConfigFile.Read(path))[JsonConfigWriter.ServersKey].Keys);
            }
            foreach (var name in found)
            {
                if (connector.OwnsServerKey(name) && !names.Contains(name)) names.Add(name);
            }
        }
        return names;
    }

    /// <summary>
    /// Writes this connector's entries for <paramref name="mode"/> into every config file of the
    /// client. A file whose folder does not exist is refused: the client is not installed there.
    /// </summary>
    public static IList<ConfigWriteResult> Configure(McpClientProfile client, ConnectorProfile connector,
                                                     SetupMode mode, string bridgeExePath)
    {
        var entries = ConnectorSetup.Build(connector, mode, bridgeExePath);
        var results = new List<ConfigWriteResult>();
        foreach (var path in client.ConfigPaths())
        {
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                results.Add(new ConfigWriteResult
                {
                    ClientId = client.Id, Path = path, Outcome = WriteOutcome.Refused,
                    Error = client.DisplayName + " is not installed here (no " + Path.GetDirectoryName(path) + ")"
                });
                continue;
            }
            results.Add(IsToml(path)
                ? TomlConfigWriter.Write(path, client, connector, entries)
                : JsonConfigWriter.Write(path, client, connector, entries));
        }
        return results;
    }

    /// <summary>Removes this connector's entries from every config file of the client.</summary>
    public static IList<ConfigWriteResult> Remove(McpClientProfile client, ConnectorProfile connector)
    {
        var results = new List<ConfigWriteResult>();
        foreach (var path in client.ConfigPaths())
        {
            results.Add(IsToml(path)
                ? TomlConfigWriter.Remove(path, client, connector)
                : JsonConfigWriter.Remove(path, client, connector));
        }
        return results;
    }

    static bool IsToml(string path)
    {
        return string.Equals(Path.GetExtension(path), ".toml", StringComparison.OrdinalIgnoreCase);
    }
}
