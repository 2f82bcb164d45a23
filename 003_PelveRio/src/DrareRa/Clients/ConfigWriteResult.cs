namespace DrareRa.Clients;

/// <summary>The result of writing one client config file.</summary>
public sealed class ConfigWriteResult
{
    public string ClientId { get; internal set; }
    public string Path { get; internal set; }
    public WriteOutcome Outcome { get; internal set; }
    public string Error { get; internal set; }
    /// <summary>Where the previous file was copied, or null when there was none.</summary>
    public string BackupPath { get; internal set; }
    public int Added { get; internal set; }
    public int Removed { get; internal set; }
    /// <summary>Other MCP servers in the file, left as they were.</summary>
    public int Preserved { get; internal set; }

    public bool Ok
    {
        get { return Outcome == WriteOutcome.Written || Outcome == WriteOutcome.ReplacedStale || Outcome == WriteOutcome.Unchanged; }
    }

    /// <summary>One log line, e.g. "Written: +3 -0, kept 2 (backup config.toml.bak)".</summary>
    public string Summary()
    {
        if (!Ok) return Outcome + ": " + Error;
        return Outcome + ": +" + Added + " -" + Removed + ", kept " + Preserved
               + (BackupPath != null ? " (backup " + System.IO.Path.GetFileName(BackupPath) + ")" : "");
    }
}
