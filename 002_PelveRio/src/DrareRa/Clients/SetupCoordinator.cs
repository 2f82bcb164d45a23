using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrareRa.Profiles;

namespace DrareRa.Clients
{
    // Coordinates the Customer Setup UI with the cross-client configuration layer.
    //
    // It is the seam between "what the UI offers" and "what gets written": it detects
    // which supported assistants the installer actually found, and routes the customer's
    // single choice — which assistant, which setup mode — to the right client profile and
    // the right ConnectorSetup translation.
    //
    // Deliberately free of WPF types and of Revit: it returns display-ready values and
    // does all of its own error handling, so the UI layer stays a thin view and every
    // failure it can hit is a handled outcome rather than a propagating exception.
    public static class SetupCoordinator
    {
        // Assistants present on this machine plus their current configuration state under
        // the connector's signature, ready to render as one radio option each.
        public static IList<ClientOption> DetectedClients(ConnectorProfile connector, SetupMode mode)
        {
            // An empty list is returned for a null connector, so the UI renders no options instead
            // of failing.
            List<ClientOption> result = new List<ClientOption>();
            if (connector == null)
            {
                return result;
            }
            foreach (McpClientProfile client in ClientRegistry.All)
            {
                // Only assistants reported as Installed are offered, so the window never offers
                // one that Configure would then refuse.
                if (client.Detect() != DetectionResult.Installed)
                {
                    continue;
                }
                IList<string> present;
                try
                {
                    present = ClientConfigurator.InstalledServerNames(client, connector);
                }
                catch
                {
                    // A config that cannot be read is shown as "not configured" rather than
                    // dropping the assistant from the list or throwing into the UI.
                    present = new List<string>();
                }
                // Any found entry counts as configured, whether it matches the chosen mode or is
                // left from an older setup; DescribeStatus tells those apart.
                bool configured = present.Count > 0;
                result.Add(new ClientOption
                {
                    Id = client.Id,
                    DisplayName = client.DisplayName,
                    IsConfigured = configured,
                    Status = DescribeStatus(present, connector, mode),
                    ActionLabel = (configured ? "Reconfigure" : "Configure") + (mode == SetupMode.Pool ? " (3 slots)" : ""),
                    ConfigPaths = SafePaths(client),
                });
            }
            return result;
        }

        // Tolerates a profile that fails to resolve paths — the option still renders.
        private static IList<string> SafePaths(McpClientProfile client)
        {
            try
            {
                return client.ConfigPaths();
            }
            catch
            {
                return new List<string>();
            }
        }

        // Renders what the customer actually asked for by name, distinguishing "configured for
        // this mode" from "configured, but for the other mode", and naming the older entries that
        // would be removed — so the Customer Setup window never shows a bare "CONFIGURED" across
        // rows that mean genuinely different states. Truthful by construction: it only names what
        // was really found by reading the file. Plain text on purpose (clients, templates and
        // tests consume it as a string).
        public static string DescribeStatus(IList<string> present, ConnectorProfile connector, SetupMode mode)
        {
            // An empty list short-circuits before NamesFor is consulted, so connector is not
            // touched on this path.
            if (present.Count == 0)
            {
                return "Installed, not configured yet.";
            }

            IList<string> wanted = ConnectorSetup.NamesFor(connector, mode);
            List<string> matches = new List<string>();
            List<string> stale = new List<string>();
            foreach (string name in present)
            {
                // Matching ignores case, so an entry written as "Foo-A" still counts as the
                // "foo-a" that NamesFor asks for.
                if (Contains(wanted, name)) { matches.Add(name); } else { stale.Add(name); }
            }

            StringBuilder sb = new StringBuilder();
            // Every found name is stale here: the file holds only entries from the other mode, so
            // no match exists.
            if (matches.Count == 0)
            {
                sb.Append("Configured for a different mode — Reconfigure switches it to ")
                  .Append(mode == SetupMode.Pool ? "the 3-slot pool." : connector.ServerName + ".");
            }
            else if (matches.Count == 1)
            {
                sb.Append("Configured — ").Append(matches[0]).Append('.');
            }
            else
            {
                sb.Append("Configured — ").Append(matches.Count).Append(" slots (")
                  .Append(string.Join(", ", matches.ToArray())).Append(").");
            }

            if (stale.Count > 0)
            {
                sb.Append(" Plus ").Append(stale.Count).Append(" entr")
                  .Append(stale.Count == 1 ? "y" : "ies")
                  .Append(" from an older setup");
                // Names are listed only up to three so the status line stays short; above that
                // only the count is given, e.g. "Plus 5 entries from an older setup — Reconfigure
                // removes them."
                if (stale.Count <= 3)
                {
                    sb.Append(" (").Append(string.Join(", ", stale.ToArray())).Append(')');
                }
                sb.Append(" — Reconfigure removes ").Append(stale.Count == 1 ? "it." : "them.");
            }

            return sb.ToString();
        }

        // Removes the connector's access from one assistant and reports what happened. Like
        // Configure, it does its own error handling and returns a display-ready outcome, so
        // the Setup window's Remove button is a thin caller. Removal restores the prerequisite
        // state rather than deleting the assistant — the client stays installed and usable.
        public static SetupOutcome RemoveFrom(string clientId, ConnectorProfile connector,
            Action<string> log)
        {
            McpClientProfile client = ClientRegistry.ById(clientId);
            if (client == null)
            {
                // Ids come from the registry that built the options, so an unknown id means the
                // caller passed something the UI never offered.
                return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");
            }

            try
            {
                IList<ConfigWriteResult> results = ClientConfigurator.Remove(client, connector);
                int removed = 0;
                int touched = 0;
                int preserved = 0;
                string firstError = null;
                foreach (ConfigWriteResult r in results)
                {
                    if (log != null) { log("  " + r.Summary() + "  " + r.Path); }
                    if (r.Ok)
                    {
                        touched++;
                        removed += r.Removed;
                        // The largest count from any one file is kept, not a sum: each file
                        // reports its own other servers, and adding them up would count the same
                        // servers once per copy of the config.
                        if (r.Preserved > preserved) { preserved = r.Preserved; }
                    }
                    else if (firstError == null)
                    {
                        firstError = r.Error;
                    }
                }

                // Success needs at least one file updated; a partial failure still reports Ok, and
                // the first error is shown only when every file failed.
                if (touched == 0)
                {
                    return Fail("Could not update " + client.DisplayName + "'s config: "
                        + (firstError ?? "unknown error"));
                }

                StringBuilder msg = new StringBuilder();
                msg.Append(removed > 0
                    ? "Removed " + removed + " " + connector.ServerName + " entr"
                      + (removed == 1 ? "y" : "ies") + " from " + client.DisplayName + "."
                    : client.DisplayName + " had no " + connector.ServerName + " entries to remove.");
                if (preserved > 0)
                {
                    msg.Append(" Kept ").Append(preserved).Append(" other MCP server")
                       .Append(preserved == 1 ? "" : "s").Append('.');
                }
                msg.Append(' ').Append(client.RestartHint);

                return new SetupOutcome { Ok = true, Message = msg.ToString() };
            }
            catch (Exception ex)
            {
                if (log != null) { log("Remove (" + clientId + ") threw: " + ex.Message); }
                return Fail("Failed: " + ex.Message);
            }
        }

        private static bool Contains(IList<string> list, string value)
        {
            foreach (string item in list)
            {
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // Performs the whole action for one assistant + one setup mode.
        public static SetupOutcome Configure(string clientId, ConnectorProfile connector, SetupMode mode,
            Action<string> log, string bridgeExePath = null)
        {
            McpClientProfile client = ClientRegistry.ById(clientId);
            if (client == null)
            {
                return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");
            }

            string bridgeExe = bridgeExePath ?? BridgeExecutable.ResolveForConfig();
            // A resolved path that no longer exists on disk is treated as missing, so a config is
            // never written pointing at an absent executable.
            if (bridgeExe != null && !File.Exists(bridgeExe)) { bridgeExe = null; }
            if (bridgeExe == null)
            {
                // Refuse and tell the user what is actually wrong instead of handing them a
                // silently dead config.
                StringBuilder msg = new StringBuilder();
                msg.Append("Could not find ").Append("drarera-bridge.exe")
                   .Append(". It ships with VELMETIX Tools and installs into Program Files — ")
                   .Append("reinstalling VELMETIX Tools will restore it.")
                   .Append("\n\nLooked in:");
                int shown = 0;
                foreach (string path in BridgeExecutable.Candidates())
                {
                    // At most six candidate paths are listed, then an ellipsis, so a long search
                    // list does not flood the message.
                    if (shown++ >= 6) { msg.Append("\n  …"); break; }
                    msg.Append("\n  ").Append(path);
                }
                return Fail(msg.ToString());
            }

            try
            {
                if (log != null)
                {
                    log("Setup (" + client.Id + ", " + mode + "): bridge=" + bridgeExe);
                }

                IList<ConfigWriteResult> results = ClientConfigurator.Configure(
                    client, connector, mode, bridgeExe);

                int written = 0;
                int failed = 0;
                int preserved = 0;
                bool backedUp = false;
                string firstError = null;
                bool notInstalled = false;
                List<string> writtenPaths = new List<string>();
                foreach (ConfigWriteResult r in results)
                {
                    if (log != null) { log("  " + r.Summary() + "  " + r.Path); }
                    // A refusal is remembered separately so that, when nothing was written, the
                    // customer gets the install hint instead of the raw refusal text.
                    if (r.Outcome == WriteOutcome.Refused) { notInstalled = true; }
                    if (r.Ok)
                    {
                        written++;
                        writtenPaths.Add(r.Path);
                        if (r.BackupPath != null) { backedUp = true; }
                        // Maximum rather than sum, for the same reason as in RemoveFrom: each
                        // config file counts its own other servers.
                        if (r.Preserved > preserved) { preserved = r.Preserved; }
                    }
                    else
                    {
                        failed++;
                        if (firstError == null) { firstError = r.Error; }
                    }
                }

                // This check must come before the generic failure below; otherwise a refused write
                // would be reported only by its raw error.
                if (written == 0 && notInstalled)
                {
                    return Fail(client.DisplayName + " was not found on this machine, so nothing was "
                        + "written. Install it first — the list above only offers assistants that "
                        + "are already here, so reopening this window after installing will show it.");
                }

                if (written == 0)
                {
                    return Fail("Could not write " + client.DisplayName + "'s config: "
                        + (firstError ?? "unknown error"));
                }

                // Ok is true even if some locations failed; Compose appends the failure count and
                // first error to the message.
                return new SetupOutcome
                {
                    Ok = true,
                    Message = Compose(client, connector, mode, written, preserved, backedUp, failed,
                        firstError, writtenPaths),
                    Paths = writtenPaths,
                };
            }
            catch (Exception ex)
            {
                if (log != null) { log("Setup (" + client.Id + ") threw: " + ex.Message); }
                return Fail("Failed: " + ex.Message);
            }
        }

        private static SetupOutcome Fail(string message)
        {
            return new SetupOutcome { Ok = false, Message = message };
        }

        private static string Compose(McpClientProfile client, ConnectorProfile connector,
            SetupMode mode, int written, int preserved, bool backedUp, int failed,
            string firstError, IList<string> paths)
        {
            StringBuilder sb = new StringBuilder();
            if (mode == SetupMode.SingleInstance)
            {
                sb.Append("Set up the ").Append(connector.ServerName).Append(" connector in ")
                  .Append(client.DisplayName).Append(" — one connector, fastest.");
            }
            else
            {
                // Pool mode writes three slots named after the server with -a, -b and -c suffixes,
                // e.g. "foo-a", "foo-b", "foo-c".
                sb.Append("Enabled multi-instance in ").Append(client.DisplayName)
                  .Append(": 3 slots (").Append(connector.ServerName)
                  .Append("-a/b/c), one per open ").Append(connector.HostName).Append(" window.");
            }

            if (preserved > 0)
            {
                sb.Append(" Kept ").Append(preserved).Append(" other MCP server")
                  .Append(preserved == 1 ? "" : "s").Append('.');
            }
            if (backedUp)
            {
                sb.Append(" Your previous config was backed up (.bak).");
            }
            if (written > 1)
            {
                // More than one config existed for this client on this PC. Updating only the
                // first would leave the build the customer actually uses unchanged.
                sb.Append(" Found ").Append(written).Append(" config locations for it on this PC and updated ")
                  .Append("all of them, so it works whichever build you run.");
            }
            if (failed > 0)
            {
                sb.Append(" (").Append(failed).Append(" location could not be written: ")
                  .Append(firstError ?? "unknown").Append(')');
            }

            sb.Append(' ').Append(client.RestartHint);

            if (paths != null && paths.Count > 0)
            {
                // Named in the result itself, not only in the log — so a customer who gets
                // "I can't find it" back from support can say exactly what this PC now holds.
                sb.Append(paths.Count == 1 ? "\n\nWritten to: " : "\n\nWritten to:\n  ");
                // The list is copied to an array because string.Join here takes an array, not an
                // IList.
                sb.Append(string.Join("\n  ", new List<string>(paths).ToArray()));
            }
            return sb.ToString();
        }
    }
}
