/*
 * Edits a TOML config so that it holds exactly the given server entries for this connector,
 * changing nothing else. It refuses without writing when the file does not parse or when it
 * declares an owned server inline. It then removes every owned section, appends the newly rendered
 * entries and counts the other servers left in place. The file is written atomically, and only
 * when the resulting text differs from what was read. Remove calls Write with an empty list, so it
 * goes through the same checks and outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrareRa.Profiles;
using DrareRa.Toml;

namespace DrareRa.Clients
{
    /// Merges into config.toml, owning only [mcp_servers] tables.
    ///
    /// Every other table stays byte-for-byte (Codex ships [features], [tui.model_availability_nux];
    /// rewriting them would discard whatever the user set). Owned tables are removed and re-appended.
    internal static class TomlConfigWriter
    {
        /// <summary>
        /// The same name drives the section filter, the preserved count and the rendered headers,
        /// so all three stay in step.
        /// </summary>
        const string ServersTable = "mcp_servers";

        public static ConfigWriteResult Write(string path, McpClientProfile client, ConnectorProfile connector,
            IList<ServerEntry> entries)
        {
            // The client id and path are set first, so every return, including refusals, carries
            // them.
            var result = new ConfigWriteResult { ClientId = client.Id, Path = path };
            string text = ConfigFile.Read(path);

            TomlDocument doc;
            try
            {
                doc = TomlDocument.Load(text);
            }
            catch (TomlException ex)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = "the existing config.toml does not parse (" + ex.Message + ") — "
                             + "nothing was changed; repair it and try again";
                return result;
            }

            // An inline declaration is refused before anything is edited — the document
            // object is then simply discarded, so nothing is touched.
            IList<string> inline = doc.InlineDeclarationsUnder(ServersTable, connector.OwnsServerKey);
            if (inline.Count > 0)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = "config.toml declares " + string.Join(", ", new List<string>(inline).ToArray())
                             + " inline under [" + ServersTable + "]; remove those lines and try again";
                return result;
            }

            int removed;
            try
            {
                // Matches any section under mcp_servers whose second path segment is owned, so
                // both [mcp_servers.srv] and [mcp_servers.srv.env] go. A bare [mcp_servers] header
                // is kept, since its path has only one segment.
                removed = doc.RemoveSections(s =>
                    s.PathStartsWith(ServersTable) && s.Path.Count >= 2 && connector.OwnsServerKey(s.Path[1]));

                // New entries go at the end of the document, after the removals.
                foreach (ServerEntry e in entries) doc.Append(RenderEntry(e, client));
            }
            catch (TomlException ex)
            {
                result.Outcome = WriteOutcome.Refused;
                result.Error = ex.Message;
                return result;
            }

            int preserved = 0;
            foreach (TomlSection s in doc.Sections)
                if (s.PathStartsWith(ServersTable) && s.Path.Count == 2 && !connector.OwnsServerKey(s.Path[1])) preserved++;

            string updated = doc.Text;
            // When removal and re-append reproduce the original text exactly, nothing is written
            // and no backup is made.
            if (string.Equals(updated, text, StringComparison.Ordinal))
            {
                result.Outcome = WriteOutcome.Unchanged;
                result.Added = entries.Count;
                result.Preserved = preserved;
                return result;
            }

            try
            {
                result.BackupPath = ConfigFile.WriteAtomic(path, updated);
                // Replaced entries count as Updated; a file that had none of this connector's
                // entries counts as Added.
                result.Outcome = removed > 0 ? WriteOutcome.Updated : WriteOutcome.Added;
                result.Added = entries.Count;
                result.Removed = removed;
                result.Preserved = preserved;
            }
            catch (Exception ex)
            {
                // A write error is reported as Failed, which is kept apart from Refused, the
                // result used for problems found in the file's content.
                result.Outcome = WriteOutcome.Failed;
                result.Error = ex.Message;
            }
            return result;
        }

        /// Renders one server as its table header followed by key = value lines, plus an env
        /// sub-table when the entry carries environment variables.
        static string RenderEntry(ServerEntry e, McpClientProfile client)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name)).Append("]\n");
            sb.Append("command = ").Append(TomlText.String(e.Command)).Append('\n');
            sb.Append("args = ").Append(TomlText.StringArray(e.Args)).Append('\n');
            // The timeout line is written only for a positive value; zero or less omits it.
            if (client.StartupTimeoutSeconds > 0)
                sb.Append("startup_timeout_sec = ").Append(client.StartupTimeoutSeconds).Append('\n');

            if (e.Env.Count > 0)
            {
                // A blank line separates the env sub-table from the server's own keys.
                sb.Append('\n');
                sb.Append('[').Append(TomlText.KeyPath(ServersTable, e.Name, "env")).Append("]\n");
                foreach (var kv in e.Env)
                    sb.Append(TomlText.Key(kv.Key)).Append(" = ").Append(TomlText.String(kv.Value)).Append('\n');
            }
            return sb.ToString();
        }

        public static ConfigWriteResult Remove(string path, McpClientProfile client, ConnectorProfile connector)
        {
            // With no entries to append, this only removes owned sections, yet a parse error or an
            // inline declaration still refuses it.
            return Write(path, client, connector, new List<ServerEntry>());
        }
    }
}
