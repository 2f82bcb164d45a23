using System;
using System.Collections.Generic;
using System.Text;
using DrareRa.Profiles;
using DrareRa.Toml;

namespace DrareRa.Clients;

/// <summary>
/// Writes the <c>[mcp_servers]</c> section of a TOML config. Everything outside this
/// connector's own entries is left as it was in the text, which is the whole reason
/// this cannot be a generic parse-and-reserialize round trip.
/// </summary>
internal static class TomlConfigWriter
{
    /// <summary>
    /// Every read and edit below is limited to sections under this table.
    /// </summary>
    const string ServersTable = "mcp_servers";

    /// <summary>
    /// Sets the VELMETIX entries under [mcp_servers], replacing any this connector already
    /// owns there, and adds all of <paramref name="entries"/>.
    /// <paramref name="client"/> supplies the result's client id and the per-entry
    /// <c>startup_timeout_sec</c>.
    /// </summary>
    public static ConfigWriteResult Write(string path, McpClientProfile client, ConnectorProfile connector,
                                          IList<ServerEntry> entries)
    {
        var result = new ConfigWriteResult { ClientId = client.Id, Path = path };

        var existing = ConfigFile.Read(path);

        TomlDocument doc;
        // Loaded from the raw text so that text outside the edited sections can be written back as
        // it was.
        try { doc = TomlDocument.Load(existing); }
        catch (TomlException ex)
        {
            // A config that will not parse is refused before anything is removed.
            result.Outcome = WriteOutcome.Refused;
            result.Error = "the existing config.toml does not parse (" + ex.Message + ") — nothing was changed; repair it and try again";
            return result;
        }

        // Inline declarations of this connector's names under the table would leave
        // the connector set twice at once, so they are refused.
        var inline = doc.InlineDeclarationsUnder(ServersTable, connector.OwnsServerKey);
        if (inline.Count > 0)
        {
            result.Outcome = WriteOutcome.Refused;
            result.Error = "config.toml declares " + string.Join(", ", new List<string>(inline).ToArray())
                           + " inline under [" + ServersTable + "]; remove those lines and try again";
            return result;
        }

        // Removes every section this connector owns, then appends the new entries.
        // The predicate decides on the key, so other servers' sections are never touched.
        int wasRemoved;
        // Servers only, not their env sub-tables, so three pool servers count as three.
        int removedServers = 0;
        foreach (var s in doc.Sections)
            if (s.PathStartsWith(ServersTable) && s.Path.Count == 2 && connector.OwnsServerKey(s.Path[1])) removedServers++;
        try
        {
            // Sections need at least two path parts, so nested ones such as the env table of an
            // owned server are removed too.
            wasRemoved = doc.RemoveSections(s => s.PathStartsWith(ServersTable) && s.Path.Count >= 2
                                                 && connector.OwnsServerKey(s.Path[1]));

            // New entries are appended after the removal, so a replaced server moves to the end of
            // the file.
            foreach (var entry in entries) doc.Append(RenderEntry(entry, client));
        }
        catch (TomlException ex)
        {
            result.Outcome = WriteOutcome.Refused;
            result.Error = ex.Message;
            return result;
        }

        // Counted after the edits: every server entry under the table that this
        // connector does not own.
        int preserved = 0;
        foreach (var section in doc.Sections)
        {
            // Exactly two path parts counts each other server once, without counting its env
            // sub-table.
            if (section.PathStartsWith(ServersTable) && section.Path.Count == 2
                && !connector.OwnsServerKey(section.Path[1]))
            {
                preserved++;
            }
        }

        // Comparing the two document strings decides whether anything changed; an
        // unchanged file is neither backed up nor rewritten.
        var after = doc.Text;
        // An ordinal text comparison treats any byte-level difference as a change.
        if (string.Equals(after, existing, StringComparison.Ordinal))
        {
            result.Outcome = WriteOutcome.Unchanged;
            // Added still reports the entries, which are already present exactly as they would be
            // written.
            result.Added = entries.Count;
            result.Preserved = preserved;
            return result;
        }

        try
        {
            result.BackupPath = ConfigFile.WriteAtomic(path, after);
            // ReplacedStale means earlier entries of this connector were swapped out rather than
            // first added.
            result.Outcome = wasRemoved > 0 ? WriteOutcome.ReplacedStale : WriteOutcome.Written;
            result.Added = entries.Count;
            result.Removed = removedServers;
            result.Preserved = preserved;
        }
        catch (Exception ex)
        {
            result.Outcome = WriteOutcome.Failed;
            result.Error = ex.Message;
        }
        return result;
    }

    static string RenderEntry(ServerEntry e, McpClientProfile client)
    {
        var sb = new StringBuilder();
        sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name)).Append("]\n");
        sb.Append("command = ").Append(TomlText.String(e.Command)).Append('\n');
        sb.Append("args = ").Append(TomlText.StringArray(e.Args)).Append('\n');
        // A zero or negative timeout leaves the key out, so the client's own default applies.
        if (client.StartupTimeoutSeconds > 0)
            sb.Append("startup_timeout_sec = ").Append(client.StartupTimeoutSeconds).Append('\n');

        // The env table is written only when the entry has variables, so no empty header appears.
        if (e.Env.Count > 0)
        {
            sb.Append('\n');
            sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name, "env")).Append("]\n");
            foreach (var kv in e.Env)
                sb.Append(TomlText.Key(kv.Key)).Append(" = ").Append(TomlText.String(kv.Value)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes this client's VELMETIX entries from the <c>[mcp_servers]</c> table.
    /// </summary>
    public static ConfigWriteResult Remove(string path, McpClientProfile client, ConnectorProfile connector)
    {
        // Writing an empty entry list removes every owned section and adds nothing back.
        return Write(path, client, connector, new List<ServerEntry>());
    }
}
