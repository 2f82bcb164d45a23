namespace DrareRa.Clients;

/// <summary>What one config write did.</summary>
public enum WriteOutcome
{
    /// <summary>The connector's entries were added where none stood.</summary>
    Written,
    /// <summary>Earlier entries of this connector were swapped out.</summary>
    ReplacedStale,
    /// <summary>The file already held exactly this; it was not rewritten.</summary>
    Unchanged,
    /// <summary>The writer would not touch the file (missing client, unparsable config).</summary>
    Refused,
    Failed
}
