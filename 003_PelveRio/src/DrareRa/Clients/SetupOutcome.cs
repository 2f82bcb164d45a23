using System.Collections.Generic;

namespace DrareRa.Clients;

/// <summary>The result of configuring or removing one assistant.</summary>
public sealed class SetupOutcome
{
    /// <summary>
    /// True when at least one config write or removal succeeded, even if others failed.
    /// </summary>
    public bool Ok { get; internal set; }
    public string Message { get; internal set; }
    public IList<string> Paths { get; internal set; }
}
