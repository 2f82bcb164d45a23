using System.Collections.Generic;

namespace DrareRa.Clients;

/// <summary>One installed assistant as the setup panel lists it.</summary>
public sealed class ClientOption
{
    /// <summary>
    /// All setters are internal, so only this assembly fills a row; the panel only reads it.
    /// </summary>
    public string Id { get; internal set; }
    public string DisplayName { get; internal set; }
    public string Status { get; internal set; }
    public string ActionLabel { get; internal set; }
    public bool IsConfigured { get; internal set; }
    /// <summary>
    /// Empty rather than null when the client's config paths could not be read.
    /// </summary>
    public IList<string> ConfigPaths { get; internal set; }
}
