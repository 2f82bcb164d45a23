using System.Collections.Generic;
using DrareRa.Profiles;

namespace DrareRa.Clients;

/// <summary>
/// Turns a <see cref="ConnectorProfile"/> + a <see cref="SetupMode"/> + a bridge
/// path into the server entries that get written into a client's config.
///
/// This is the one place that knows that <b>Single mode writes exactly one server and
/// Pool mode writes three</b>, and the one place that knows what they are named.
/// </summary>
public static class ConnectorSetup
{
    /// <summary>The three pool-slot suffixes.</summary>
    public static readonly string[] PoolSlots = { "a", "b", "c" };

    /// <summary>The server names this mode installs, without touching the config.</summary>
    public static IList<string> NamesFor(ConnectorProfile profile, SetupMode mode)
    {
        var names = new List<string>();
        // A null profile yields an empty list rather than throwing, so callers can treat "no
        // connector" as "nothing installed".
        if (profile == null) return names;
        if (mode == SetupMode.Single) { names.Add(profile.ServerName); return names; }
        // Pool names follow PoolSlots order, so the list always holds three names in a, b, c
        // order.
        foreach (var slot in PoolSlots) names.Add(profile.PoolServerName(slot));
        return names;
    }

    /// <summary>
    /// The server entries for one client under <paramref name="mode"/>, each pinned to its
    /// profile through <c>VELMETIX_PROFILE</c>.
    /// Single → 1 entry; Pool → 3 entries, one per slot, ports base..base+2.
    /// </summary>
    public static IList<ServerEntry> Build(ConnectorProfile profile, SetupMode mode, string bridgeExePath)
    {
        // Unlike NamesFor, a null profile is not guarded here and the first property read throws.
        var entries = new List<ServerEntry>();

        // Single mode never sets the selector variable; only pool entries carry a slot letter.
        if (mode == SetupMode.Single)
        {
            entries.Add(new ServerEntry
            {
                Name = profile.ServerName,
                Command = bridgeExePath,
                Args = new List<string>()
            }
                .WithEnv("VELMETIX_PROFILE", profile.Id)
                .WithEnv(profile.UrlVariable, "http://localhost:" + profile.DefaultPort + "/"));
            return entries;
        }

        // Slot i listens on DefaultPort + i: with a default port of 8000, slots a, b and c get
        // 8000, 8001 and 8002.
        for (int i = 0; i < PoolSlots.Length; i++)
        {
            entries.Add(new ServerEntry
            {
                Name = profile.PoolServerName(PoolSlots[i]),
                Command = bridgeExePath,
                Args = new List<string>()
            }
                .WithEnv("VELMETIX_PROFILE", profile.Id)
                .WithEnv(profile.UrlVariable, "http://localhost:" + (profile.DefaultPort + i) + "/")
                .WithEnv(profile.SelectorVariable, PoolSlots[i]));
        }
        return entries;
    }
}
