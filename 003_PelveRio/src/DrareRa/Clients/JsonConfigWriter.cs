using System;
using System.Collections.Generic;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Clients;

/// <summary>
/// Writes the <c>mcpServers</c> object of a JSON client config (Claude, Cursor, Antigravity).
/// Every other member of the file, and every other server, is kept in its order and value.
/// </summary>
internal static class JsonConfigWriter
{
    internal const string ServersKey = "mcpServers";

    public static ConfigWriteResult Write(string path, McpClientProfile client, ConnectorProfile connector,
                                          IList<ServerEntry> entries)
    {
        var result = new ConfigWriteResult { ClientId = client.Id, Path = path };
        var existing = ConfigFile.Read(path);

        JsonValue root;
        // A missing, empty or whitespace-only file starts as an empty object.
        if (existing.Trim().Length == 0) root = JsonValue.NewObject();
        else
        {
            try { root = JsonValue.Parse(existing); }
            catch (JsonException ex)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = "the existing " + System.IO.Path.GetFileName(path) + " does not parse (" + ex.Message
                               + ") — nothing was changed; repair it and try again";
                return result;
            }
        }
        // before is taken from the same serializer as after, so a file that differs only in
        // formatting counts as unchanged.
        var before = root.ToJsonIndented();
        // A missing mcpServers is accepted and created below. Only a member of the wrong type
        // causes a refusal.
        if (!root.IsObject || (root.Has(ServersKey) && !root[ServersKey].IsObject))
        {
            result.Outcome = WriteOutcome.Refused;
            result.Error = System.IO.Path.GetFileName(path) + " is not a JSON object with an \"" + ServersKey
                           + "\" object — nothing was changed";
            return result;
        }

        var servers = root.EnsureObject(ServersKey);
        int removed = 0;
        foreach (var member in servers.Members())
        {
            // Only keys the connector owns are removed, and every other server stays.
            if (connector.OwnsServerKey(member.Key) && servers.Remove(member.Key)) removed++;
        }
        // Assigning by name replaces an earlier value, so if two entries share a name, the last
        // one wins.
        foreach (var entry in entries) servers[entry.Name] = Render(entry);
        // For example, 5 servers after writing and 3 entries gives kept 2. This assumes the entry
        // names are distinct.
        result.Preserved = servers.Count - entries.Count;

        var after = root.ToJsonIndented() + "\n";
        // Nothing to remove and nothing to add: the file is left as it is, and a missing file is
        // not created.
        if ((removed == 0 && entries.Count == 0) || string.Equals(after, before + "\n", StringComparison.Ordinal))
        {
            // Removing entries and re-adding identical ones gives the same text, so that case is
            // Unchanged as well.
            result.Outcome = WriteOutcome.Unchanged;
            result.Added = entries.Count;
            return result;
        }

        try
        {
            result.BackupPath = ConfigFile.WriteAtomic(path, after);
            // The outcome is ReplacedStale whenever any owned key was taken out, even if the same
            // name was written back.
            result.Outcome = removed > 0 ? WriteOutcome.ReplacedStale : WriteOutcome.Written;
            result.Added = entries.Count;
            result.Removed = removed;
        }
        catch (Exception ex)
        {
            // Any error from the temp write, the move or the replace is reported here instead of
            // being thrown.
            result.Outcome = WriteOutcome.Failed;
            result.Error = ex.Message;
        }
        return result;
    }

    static JsonValue Render(ServerEntry e)
    {
        var server = JsonValue.NewObject();
        server["command"] = JsonValue.Str(e.Command);
        var args = JsonValue.NewArray();
        foreach (var a in e.Args) args.Add(JsonValue.Str(a));
        server["args"] = args;
        // When there are no variables, the env key is left out completely.
        if (e.Env.Count > 0)
        {
            var env = server.EnsureObject("env");
            foreach (var kv in e.Env) env[kv.Key] = JsonValue.Str(kv.Value);
        }
        return server;
    }

    public static ConfigWriteResult Remove(string path, McpClientProfile client, ConnectorProfile connector)
    {
        // Removal is a write with no entries: every owned key goes and the other servers stay.
        return Write(path, client, connector, new List<ServerEntry>());
    }
}
