using System;
using System.Collections.Generic;
using System.Text;
using DrareRa.Profiles;

namespace DrareRa.Clients;

/// <summary>
/// The host-neutral core of the installed-assistant setup.
///
/// It does <b>detection</b> and the <b>write</b>, and nothing else — no window, no
/// browser, no host API. Each host builds the same list and the same button, and the
/// only thing it cannot share is how it draws the list.
/// </summary>
public static class SetupCoordinator
{
    /// <summary>Every client this PC has that accepts an MCP server, with what configuring it would do.</summary>
    public static IList<ClientOption> DetectedClients(ConnectorProfile connector, SetupMode mode)
    {
        var options = new List<ClientOption>();
        if (connector == null) return options;

        foreach (var client in ClientRegistry.All)
        {
            // Clients that are not installed are skipped entirely, so the panel only lists
            // assistants already on this machine.
            if (client.Detect() != ClientDetection.Installed) continue;

            // A config VELMETIX cannot read must not hide an installed client: it simply counts
            // as not configured, so the button still offers the fix.
            IList<string> present;
            try { present = ClientConfigurator.InstalledServerNames(client, connector); }
            catch { present = new List<string>(); }
            // Any of this connector's names in the config, in either mode, counts as configured.
            bool configured = present.Count > 0;

            options.Add(new ClientOption
            {
                Id = client.Id,
                DisplayName = client.DisplayName,
                IsConfigured = configured,
                Status = DescribeStatus(present, connector, mode),
                ActionLabel = (configured ? "Reconfigure" : "Configure") + (mode == SetupMode.Pool ? " (3 slots)" : ""),
                ConfigPaths = SafePaths(client)
            });
        }
        return options;
    }

    /// <summary>What the row underneath a client's name says about what its config holds.</summary>
    /// <remarks>
    /// Names that belong to the current mode are reported as configured; any other name
    /// of this connector is reported as left over from an older setup, which Reconfigure
    /// removes.
    /// </remarks>
    public static string DescribeStatus(IList<string> present, ConnectorProfile connector, SetupMode mode)
    {
        // An empty list means the client is installed but holds none of this connector's entries.
        if (present.Count == 0) return "Installed, not configured yet.";

        var active = ConnectorSetup.NamesFor(connector, mode);
        var current = new List<string>();
        var stale = new List<string>();
        foreach (var name in present)
        {
            // Names are compared ignoring case, so a differently cased entry still counts as
            // current.
            if (Contains(active, name)) current.Add(name);
            else stale.Add(name);
        }

        var status = new StringBuilder();
        // Only entries from the other mode are present, so Reconfigure will swap them out.
        if (current.Count == 0)
        {
            status.Append("Configured for a different mode — Reconfigure switches it to ")
                .Append(mode == SetupMode.Pool ? "the 3-slot pool." : connector.ServerName + ".");
        }
        else if (current.Count == 1)
        {
            status.Append("Configured — ").Append(current[0]).Append('.');
        }
        else
        {
            string[] shown = new string[current.Count];
            current.CopyTo(shown, 0);
            status.Append("Configured — ").Append(current.Count)
                .Append(" slots (").Append(string.Join(", ", shown)).Append(").");
        }

        if (stale.Count > 0)
        {
            status.Append(" Plus ").Append(stale.Count).Append(" entr").Append(stale.Count == 1 ? "y" : "ies")
                .Append(" from an older setup");
            // More than three stale names would crowd the status line, so only the count is shown
            // then.
            if (stale.Count <= 3)
            {
                string[] shown = new string[stale.Count];
                stale.CopyTo(shown, 0);
                status.Append(" (").Append(string.Join(", ", shown)).Append(')');
            }
            status.Append(" — Reconfigure removes ").Append(stale.Count == 1 ? "it." : "them.");
        }

        return status.ToString();
    }

    /// <summary>
    /// A client whose config paths cannot be listed still appears, just with no paths.
    /// </summary>
    private static IList<string> SafePaths(McpClientProfile client)
    {
        try { return client.ConfigPaths(); }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Turns a client back off: removes this connector's entries from its config.
    /// Removal is precise — only this connector's entries, everything else in the file untouched.
    /// </summary>
    public static SetupOutcome RemoveFrom(string clientId, ConnectorProfile connector, Action<string> log)
    {
        var client = ClientRegistry.ById(clientId);
        if (client == null)
        {
            return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");
        }

        try
        {
            var results = ClientConfigurator.Remove(client, connector);
            // removedFrom counts files written successfully; removed sums entries taken out across
            // them.
            int removedFrom = 0, removed = 0, preserved = 0;
            string firstError = null;
            foreach (var w in results)
            {
                if (log != null) log("  " + w.Summary() + "  " + w.Path);
                if (w.Ok)
                {
                    removedFrom++; removed += w.Removed;
                    // The largest per-file count is kept, not the sum, because several files may
                    // hold the same other servers.
                    if (w.Preserved > preserved) preserved = w.Preserved;
                }
                else if (firstError == null)
                {
                    firstError = w.Error;
                }
            }
            // Only when every file failed is this reported as a failure; one success is enough for
            // Ok.
            if (removedFrom == 0)
            {
                return Fail("Could not update " + client.DisplayName + "'s config: "
                            + (firstError ?? "unknown error"));
            }

            var msg = new StringBuilder();
            msg.Append(removed > 0
                ? "Removed " + removed + " " + connector.ServerName + " entr" + (removed == 1 ? "y" : "ies") + " from " + client.DisplayName + "."
                : client.DisplayName + " had no " + connector.ServerName + " entries to remove.");
            // Mentions the other servers left in place so the user sees their setup was kept.
            if (preserved > 0) msg.Append(" Kept ").Append(preserved).Append(" other MCP server").Append(preserved == 1 ? "" : "s").Append('.');
            msg.Append(' ').Append(client.RestartHint);
            return new SetupOutcome { Ok = true, Message = msg.ToString() };
        }
        catch (Exception ex)
        {
            if (log != null) log("Remove (" + clientId + ") threw: " + ex.Message);
            return Fail("Failed: " + ex.Message);
        }
    }

    static bool Contains(IList<string> list, string value)
    {
        foreach (var item in list)
        {
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Configure <b>one</b> client — the one whose button was clicked — under
    /// <paramref name="mode"/>. <i>What</i> gets written is decided here, never in the page.
    /// </summary>
    /// <param name="clientId">The client whose button was clicked.</param>
    /// <param name="connector">The host's connector profile.</param>
    /// <param name="mode">Single-instance or multi-instance.</param>
    /// <param name="log">Receives one line per write — where the backup went, which entries were touched.</param>
    /// <param name="bridgeExePath">
    /// The bridge to point the client at, or <c>null</c> to use the one on this machine
    /// (<see cref="BridgeExecutable.ResolveForConfig"/>).
    /// </param>
    /// <remarks>
    /// Ok when <i>any</i> write succeeded; the outcomes of the others are folded into the message.
    /// </remarks>
    public static SetupOutcome Configure(string clientId, ConnectorProfile connector, SetupMode mode,
                                         Action<string> log, string bridgeExePath = null)
    {
        var client = ClientRegistry.ById(clientId);
        if (client == null)
        {
            return Fail("Unknown assistant: " + clientId + ". This is a bug — please report it.");
        }

        // A caller-supplied path wins; otherwise the bridge on this machine is looked up.
        var exe = bridgeExePath ?? BridgeExecutable.ResolveForConfig();

        // A path that does not point at an existing file counts as not found.
        if (exe != null && !System.IO.File.Exists(exe)) exe = null;

        if (exe == null)
        {
            var sb = new StringBuilder();
            sb.Append("Could not find ").Append("drarera-bridge.exe").Append(". It ships with VELMETIX Tools and installs into Program Files — ")
              .Append("reinstalling VELMETIX Tools will restore it.");

            // The list of places searched is capped so it stays readable.
            sb.Append("\n\nLooked in:");
            int shown = 0;
            foreach (var dir in BridgeExecutable.Candidates())
            {
                // At most six search directories are listed, followed by an ellipsis.
                if (shown++ >= 6) { sb.Append("\n  …"); break; }
                sb.Append("\n  ").Append(dir);
            }
            return Fail(sb.ToString());
        }

        try
        {
            if (log != null) log("Setup (" + client.Id + ", " + mode + "): bridge=" + exe);

            var results = ClientConfigurator.Configure(client, connector, mode, exe);
            int configured = 0, failed = 0, preserved = 0;
            string firstError = null;
            bool anyBackup = false;
            bool refused = false;
            string refusedError = null;
            // The config files this client was actually written to.
            var writtenPaths = new List<string>();
            foreach (var w in results)
            {
                if (log != null) log("  " + w.Summary() + "  " + w.Path);
                // A refused write of a missing file means the client is missing; a file that exists
                // was left alone for the reason the writer gives.
                if (w.Outcome == WriteOutcome.Refused)
                {
                    if (!System.IO.File.Exists(w.Path)) refused = true;
                    else if (refusedError == null) refusedError = w.Error;
                }
                if (w.Ok)
                {
                    configured++;
                    writtenPaths.Add(w.Path);
                    if (w.BackupPath != null) anyBackup = true;
                    // As in RemoveFrom, the maximum is kept so servers repeated across files are
                    // not counted twice.
                    if (w.Preserved > preserved) preserved = w.Preserved;
                }
                else
                {
                    failed++;
                    if (firstError == null) firstError = w.Error;
                }
            }

            // Checked before the general failure so a refusal gets its own install-first message.
            if (configured == 0 && refused && refusedError == null)
            {
                return Fail(client.DisplayName + " was not found on this machine, so nothing was written. Install it first — "
                            + "the list above only offers assistants that are already here, so reopening this window "
                            + "after installing will show it.");
            }

            if (configured == 0)
            {
                return Fail("Could not write " + client.DisplayName + "'s config: "
                            + (refusedError ?? firstError ?? "unknown error"));
            }

            return new SetupOutcome
            {
                Ok = true,
                Message = Compose(client, connector, mode,
                    configured, preserved, anyBackup, failed, firstError, writtenPaths),
                Paths = writtenPaths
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

    static string Compose(McpClientProfile client, ConnectorProfile connector, SetupMode mode,
                          int written, int preserved, bool backedUp, int failed,
                          string firstError, IList<string> paths)
    {
        var msg = new StringBuilder();
        if (mode == SetupMode.Single)
        {
            msg.Append("Set up the ").Append(connector.ServerName).Append(" connector in ").Append(client.DisplayName)
               .Append(" — one connector, fastest.");
        }
        else
        {
            msg.Append("Enabled multi-instance in ").Append(client.DisplayName).Append(": 3 slots (")
               .Append(connector.ServerName).Append("-a/b/c), one per open ").Append(connector.HostName).Append(" window.");
        }
        if (preserved > 0) msg.Append(" Kept ").Append(preserved).Append(" other MCP server").Append(preserved == 1 ? "" : "s").Append('.');
        if (backedUp) msg.Append(" Your previous config was backed up (.bak).");
        // More than one written file means the client keeps its config in several places on this
        // PC.
        if (written > 1)
        {
            msg.Append(" Found ").Append(written).Append(" config locations for it on this PC and updated ")
               .Append("all of them, so it works whichever build you run.");
        }
        if (failed > 0) msg.Append(" (").Append(failed).Append(" location could not be written: ").Append(firstError ?? "unknown").Append(')');
        msg.Append(' ').Append(client.RestartHint);

        // Naming the files lets the user find what was written.
        if (paths != null && paths.Count > 0)
        {
            // One path goes on the same line; several are each put on their own indented line.
            msg.Append(paths.Count == 1 ? "\n\nWritten to: " : "\n\nWritten to:\n  ");
            string[] shown = new string[paths.Count];
            paths.CopyTo(shown, 0);
            msg.Append(string.Join("\n  ", shown));
        }
        return msg.ToString();
    }
}
