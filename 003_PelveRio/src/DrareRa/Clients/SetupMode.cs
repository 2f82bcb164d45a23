namespace DrareRa.Clients;

/// <summary>One server per client, or the three-slot pool (one server per host window).</summary>
public enum SetupMode
{
    Single,
    Pool
}
