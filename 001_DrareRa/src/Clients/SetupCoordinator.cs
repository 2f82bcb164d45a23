/*
 * Turns the user's choice of assistant into config writes and sends back text to show.
 * DetectedClients walks the client registry and keeps only clients whose install directory exists.
 * For each one it asks the configurator which of this connector's server names are present, and
 * DescribeStatus words the result. Configure first finds the bridge executable, then lets
 * ClientConfigurator write every config file the client resolves to, and folds those per-file
 * results into one SetupOutcome. RemoveFrom does the same for removal. Errors are caught and
 * returned as failed outcomes with a message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrareRa.Profiles;
using DrareRa.Net;

namespace DrareRa.Clients
{
    ///
    /// The one place a "Configure" activation turns into config writes. The caller never touches
    /// a JSON path or a TOML table; it passes the chosen assistant in and gets back a
    /// line to print.
    ///
    public static class SetupCoordinator
    {
        /// Clients whose install directory exists, each with whether it is already configured.
        public static IList<ClientOption> DetectedClients(ConnectorProfile connector, SetupMode mode)
        {
            var result = new List<ClientOption>();
            // A null connector yields an empty list rather than an exception.
            if (connector == null) return result;

            foreach (McpClientProfile client in ClientRegistry.All)
            {
                DetectResult detection = client.Detect();
                // Any detection result other than DirectoryExists drops the client from the list.
                if (detection != DetectResult.DirectoryExists) continue;

                IList<string> present;
                // If a config cannot be read, the client still appears, shown as not configured,
                // instead of failing the whole scan.
                try { present = ClientConfigurator.InstalledServerNames(client, connector); }
                catch { present = new List<string>(); }

                // Any reported name counts, including names that belong to the other mode;
                // DescribeStatus then separates them.
                bool configured = present.Count > 0;
                result.Add(new ClientOption
                {
                    Id = client.Id,
                    DisplayName = client.DisplayName,
                    IsConfigured = configured,
                    Status = DescribeStatus(present, connector, mode),
                    ActionLabel = (configured ? "Reconfigure" : "Configure")
                                + (mode == SetupMode.Pool ? " (3 slots)" : ""),
                    ConfigPaths = SafePaths(client),
                });
            }
            return result;
        }

        /// One-line human status, derived from what the client actually holds.
        public static string DescribeStatus(IList<string> present, ConnectorProfile connector, SetupMode mode)
        {
            // Splits the present names into those owned in the current mode and the rest,
            // comparing case-insensitively. For example, in Pool mode with owned {srv-a, srv-b,
            // srv-c} and present {srv-a, srv-b, srv}, the result is "Configured — 2 slots (srv-a,
            // srv-b). Plus 1 entry from an older setup (srv) — Reconfigure removes it."
            if (present.Count == 0) return "Installed, not configured yet.";

            IList<string> owned = ConnectorSetup.NamesFor(connector, mode);
            var active = new List<string>();
            var other = new List<string>();
            foreach (string name in present)
            {
                if (Contains(owned, name)) active.Add(name); else other.Add(name);
            }

            var sb = new StringBuilder();
            // present is non-empty here, so an empty active list means every name landed in other,
            // and the "older setup" sentence below always follows this one.
            if (active.Count == 0)
            {
                // Our connector, but for the other mode than the one selected now.
                sb.Append("Configured for a different mode — Reconfigure switches it to ")
                  .Append(mode == SetupMode.Pool ? "the 3-slot pool." : connector.ServerName + ".");
            }
            else if (active.Count == 1)
            {
                sb.Append("Configured — ").Append(active[0]).Append('.');
            }
            else
            {
                sb.Append("Configured — ").Append(active.Count).Append(" slots (")
                  .Append(string.Join(", ", ToArray(active))).Append(").");
            }

            if (other.Count > 0)
            {
                sb.Append(" Plus ").Append(other.Count).Append(' ')
                  .Append(other.Count == 1 ? "entry" : "entries")
                  .Append(" from an older setup");
                // Names are listed only for three or fewer leftovers; beyond that only the count
                // is shown.
                if (other.Count <= 3)
                    sb.Append(" (").Append(string.Join(", ", ToArray(other))).Append(')');
                sb.Append(" — Reconfigure removes ")
                  .Append(other.Count == 1 ? "it." : "them.");
            }
            return sb.ToString();
        }

        static IList<string> SafePaths(McpClientProfile client)
        {
            // A client whose path lookup throws gets an empty path list instead of breaking
            // detection.
            try { return client.ConfigPaths(); } catch { return new List<string>(); }
        }

        /// Remove the connector from one client. No bridge path is needed — nothing is launched.
        public static SetupOutcome RemoveFrom(string clientId, ConnectorProfile connector, Action<string> log)
        {
            McpClientProfile client = ClientRegistry.ById(clientId);
            if (client == null)
                return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");

            try
            {
                // One result per config file the client resolves to.
                IList<ConfigWriteResult> results = ClientConfigurator.Remove(client, connector);

                int updated = 0, removed = 0, preserved = 0;
                string firstError = null;
                foreach (ConfigWriteResult r in results)
                {
                    if (log != null) log("  " + r.Summary() + "  " + r.Path);
                    if (r.Ok)
                    {
                        updated++;
                        removed += r.Removed;
                        // Takes the largest preserved count across the files, not their sum.
                        if (r.Preserved > preserved) preserved = r.Preserved;
                    }
                    else if (firstError == null)
                        firstError = r.Error;
                }

                // Succeeds if at least one file was updated; when some files fail but others
                // succeed, the message does not mention the failures.
                if (updated == 0)
                    return Fail("Could not update " + client.DisplayName
                        + "'s config: " + (firstError ?? "unknown error"));

                var msg = new StringBuilder();
                // Zero removals is still a success and gets its own wording.
                msg.Append(removed > 0
                    ? "Removed " + removed + " " + connector.ServerName + " entr" + (removed == 1 ? "y" : "ies")
                      + " from " + client.DisplayName + "."
                    : client.DisplayName + " had no " + connector.ServerName + " entries to remove.");
                if (preserved > 0)
                    msg.Append(" Kept ").Append(preserved).Append(" other MCP server")
                       .Append(preserved == 1 ? "" : "s").Append('.');
                msg.Append(' ').Append(client.RestartHint);

                return new SetupOutcome { Ok = true, Message = msg.ToString() };
            }
            catch (Exception ex)
            {
                if (log != null) log("Remove (" + clientId + ") threw: " + ex.Message);
                return Fail("Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive ordinal match, the same comparison DescribeStatus relies on for owned
        /// names.
        /// </summary>
        static bool Contains(IList<string> list, string value)
        {
            foreach (string s in list)
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Copies into an array for the string[] overload of string.Join.
        /// </summary>
        static string[] ToArray(IList<string> list)
        {
            var array = new string[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// The whole of one activation. bridgeExePath, when given, overrides discovery.
        public static SetupOutcome Configure(string clientId, ConnectorProfile connector, SetupMode mode,
            Action<string> log, string bridgeExePath = null)
        {
            McpClientProfile client = ClientRegistry.ById(clientId);
            if (client == null)
                return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");

            // An explicit path skips discovery, but either way the file must exist on disk or the
            // call fails with the list of places searched.
            string bridge = bridgeExePath ?? BridgeExecutable.ResolveForConfig();
            if (bridge != null && !File.Exists(bridge)) bridge = null;
            if (bridge == null)
            {
                var miss = new StringBuilder();
                miss.Append("Could not find ").Append("drarera-bridge.exe").Append(". It ships with VELMETIX Tools and installs into Program Files — ")
                    .Append("reinstalling VELMETIX Tools will restore it.")
                    .Append("\n\nLooked in:");
                int shown = 0;
                foreach (string candidate in BridgeExecutable.Candidates())
                {
                    // Lists at most six candidates: shown goes 1 through 6 while appending, and
                    // the seventh candidate prints "…" instead.
                    if (shown++ >= 6) { miss.Append("\n  …"); break; }
                    miss.Append("\n  ").Append(candidate);
                }
                return Fail(miss.ToString());
            }

            try
            {
                if (log != null) log("Setup (" + client.Id + ", " + mode + "): bridge=" + bridge);

                // A client may resolve to several config files, one per build installed side by
                // side; every one of them is written.
                IList<ConfigWriteResult> results = ClientConfigurator.Configure(client, connector, mode, bridge);

                int updated = 0, preserved = 0, failed = 0;
                bool backedUp = false;
                string firstError = null;
                bool missing = false;
                var paths = new List<string>();

                foreach (ConfigWriteResult r in results)
                {
                    if (log != null) log("  " + r.Summary() + "  " + r.Path);
                    // A Refused result on any file, with no file written, selects the not-found
                    // message below over the first error.
                    if (r.Outcome == WriteOutcome.Refused) missing = true;
                    if (r.Ok)
                    {
                        updated++;
                        paths.Add(r.Path);
                        // A backup made for any one file is enough for the ".bak" sentence.
                        if (r.BackupPath != null) backedUp = true;
                        if (r.Preserved > preserved) preserved = r.Preserved;
                    }
                    else
                    {
                        failed++;
                        if (firstError == null) firstError = r.Error;
                    }
                }

                if (updated == 0 && missing)
                    return Fail(client.DisplayName + " was not found on this machine, so nothing was written. "
                        + "Install it first — the list above only offers assistants that are already here, "
                        + "so reopening this window after installing will show it.");

                if (updated == 0)
                    return Fail("Could not write " + client.DisplayName + "'s config: " + (firstError ?? "unknown error"));

                // Partial success is still Ok; Compose reports how many files failed along with
                // the first error.
                return new SetupOutcome
                {
                    Ok = true,
                    Message = Compose(client, connector, mode, updated, preserved, backedUp, failed, firstError, paths),
                    Paths = paths,
                };
            }
            catch (Exception ex)
            {
                if (log != null) log("Setup (" + client.Id + ") threw: " + ex.Message);
                return Fail("Failed: " + ex.Message);
            }
        }

        static SetupOutcome Fail(string message)
        {
            return new SetupOutcome { Ok = false, Message = message };
        }

        /// <summary>
        /// For example, Pool mode with 2 files written, 1 server preserved, a backup made and 0
        /// failures gives the slots sentence, "Kept 1 other MCP server.", the backup note and
        /// "Found 2 config locations…", then the restart hint and "Written to:" with one path per
        /// indented line. A single path goes on the same line instead.
        /// </summary>
        static string Compose(McpClientProfile client, ConnectorProfile connector, SetupMode mode,
            int written, int preserved, bool backedUp, int failed, string firstError, IList<string> paths)
        {
            var sb = new StringBuilder();
            if (mode == SetupMode.Pool)
                sb.Append("Enabled multi-instance in ").Append(client.DisplayName)
                  .Append(": 3 slots (").Append(connector.ServerName).Append("-a/b/c), one per open ")
                  .Append(connector.HostName).Append(" window.");
            else
                sb.Append("Set up the ").Append(connector.ServerName).Append(" connector in ")
                  .Append(client.DisplayName).Append(" — one connector, fastest.");

            if (preserved > 0)
                sb.Append(" Kept ").Append(preserved).Append(" other MCP server")
                  .Append(preserved == 1 ? "" : "s").Append('.');
            if (backedUp)
                sb.Append(" Your previous config was backed up (.bak).");
            if (written > 1)
                sb.Append(" Found ").Append(written).Append(" config locations for it on this PC and updated ")
                  .Append("all of them, so it works whichever build you run.");
            if (failed > 0)
                sb.Append(" (").Append(failed).Append(" location could not be written: ")
                  .Append(firstError ?? "unknown").Append(')');

            sb.Append(' ').Append(client.RestartHint);
            if (paths != null && paths.Count > 0)
                sb.Append(paths.Count == 1 ? "\n\nWritten to: " : "\n\nWritten to:\n  ")
                  .Append(string.Join("\n  ", ToArray(paths)));
            return sb.ToString();
        }
    }
}
