using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrareRa.Profiles;
using DrareRa.Toml;

namespace DrareRa.Clients
{
    // Writes MCP server entries into a Codex TOML config file.
    //
    // A config that does not parse is refused and left untouched. Codex's servers live
    // under [mcp_servers.<name>] (dots separate the levels); the connector's own server
    // tables are removed before its entries are appended, and any other server is kept.
    internal static class TomlConfigWriter
    {
        private const string ServersTable = "mcp_servers";

        public static ConfigWriteResult Write(string path, McpClientProfile client,
            ConnectorProfile connector, IList<ServerEntry> entries)
        {
            ConfigWriteResult result = new ConfigWriteResult { ClientId = client.Id, Path = path };

            string original = ConfigFile.Read(path);
            TomlDocument doc;
            try
            {
                doc = TomlDocument.Load(original);
            }
            catch (TomlException ex)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = "the existing config.toml does not parse (" + ex.Message + ") — "
                    + "nothing was changed; repair it and try again";
                return result;
            }

            // Servers of ours declared inline under [mcp_servers] cannot be rewritten as
            // tables, so the write is refused.
            IList<string> inlineOwned = doc.InlineDeclarationsUnder(ServersTable,
                key => connector.OwnsServerKey(key));
            // A refusal here leaves the file as read; a partial rewrite could otherwise leave both
            // an inline and a table declaration of the same server.
            if (inlineOwned.Count > 0)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = "config.toml declares " + string.Join(", ", new List<string>(inlineOwned).ToArray())
                    + " inline under [mcp_servers]; remove those lines and try again";
                return result;
            }

            int removed;
            try
            {
                // Only tables at least two levels deep under mcp_servers whose second key is ours
                // are removed, so [mcp_servers.ours.env] goes along with [mcp_servers.ours] and
                // other servers stay.
                removed = doc.RemoveSections(s =>
                    s.PathStartsWith(ServersTable) && s.Path.Count >= 2
                    && connector.OwnsServerKey(s.Path[1]));

                foreach (ServerEntry e in entries)
                {
                    // Entries are appended after removal, so re-running never leaves duplicate
                    // tables for the same name.
                    doc.Append(RenderEntry(e, client));
                }
            }
            catch (TomlException ex)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = ex.Message;
                return result;
            }

            // Count the server tables AFTER the edit, and only those that are not ours.
            int preservedServers = 0;
            foreach (TomlSection s in doc.Sections)
            {
                // Path.Count == 2 counts each other server once; its nested tables such as .env
                // are not counted again.
                if (s.PathStartsWith(ServersTable) && s.Path.Count == 2
                    && !connector.OwnsServerKey(s.Path[1]))
                {
                    preservedServers++;
                }
            }

            string rendered = doc.Text;
            // Identical text means nothing is written and no backup is made; Added still reports
            // the entries, since they are already present.
            if (string.Equals(rendered, original, StringComparison.Ordinal))
            {
                result.Outcome = WriteOutcome.Unchanged;
                result.Added = entries.Count;
                result.Preserved = preservedServers;
                return result;
            }

            try
            {
                result.BackupPath = ConfigFile.WriteAtomic(path, rendered);
                // Repaired marks a write that replaced existing entries of ours; Written marks a
                // purely new addition.
                result.Outcome = removed > 0 ? WriteOutcome.Repaired : WriteOutcome.Written;
                result.Added = entries.Count;
                result.Removed = removed;
                result.Preserved = preservedServers;
            }
            catch (Exception ex)
            {
                result.Outcome = WriteOutcome.Failed;
                result.Error = ex.Message;
            }
            return result;
        }

        // `[mcp_servers.<name>]` + `command = "..."` + `args = [...]` + the optional startup
        // timeout, and `[mcp_servers.<name>.env]` for the environment. Names and values become
        // quoted/escaped text through the writer.
        private static string RenderEntry(ServerEntry e, McpClientProfile client)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name)).Append("]\n");
            sb.Append("command = ").Append(TomlText.String(e.Command)).Append('\n');
            sb.Append("args = ").Append(TomlText.StringArray(e.Args)).Append('\n');
            // The timeout line is emitted only for a positive value, so zero or a negative value
            // leaves Codex's default.
            if (client.StartupTimeoutSeconds > 0)
            {
                sb.Append("startup_timeout_sec = ").Append(client.StartupTimeoutSeconds).Append('\n');
            }
            // The env table is written only when there are variables, so no empty [..env] header
            // appears.
            if (e.Env.Count > 0)
            {
                sb.Append('\n');
                sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name, "env")).Append("]\n");
                foreach (KeyValuePair<string, string> kv in e.Env)
                {
                    sb.Append(TomlText.Key(kv.Key)).Append(" = ").Append(TomlText.String(kv.Value)).Append('\n');
                }
            }
            return sb.ToString();
        }

        public static ConfigWriteResult Remove(string path, McpClientProfile client, ConnectorProfile connector)
        {
            // Removal is a write with no entries: our tables are dropped, nothing is appended, and
            // the same refusals, backup and unchanged checks apply.
            return Write(path, client, connector, new List<ServerEntry>());
        }
    }
}
