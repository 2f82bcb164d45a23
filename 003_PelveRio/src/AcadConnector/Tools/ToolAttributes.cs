namespace PelveRio.AcadConnector.Tools;

/// <summary>
/// Marks a Pilot tool method for auto-discovery and strongly-typed schema generation.
/// The [PilotTool] attribute supplies the agent-facing name, description and category.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class PilotToolAttribute : Attribute
{
    public string Name { get; }
    public string Description { get; }
    public string? Summary { get; set; }
    /// <summary>
    /// Tools are assumed read-only unless they opt out, as every modifying tool here does.
    /// </summary>
    public bool ReadOnly { get; set; } = true;
    public string Category { get; set; } = "General";

    public PilotToolAttribute(string name, string description)
    {
        // The name and description are checked when the attribute is constructed, so a blank value
        // fails discovery with ArgumentException.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Tool name cannot be empty.", nameof(name));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Tool description cannot be empty.", nameof(description));

        // Surrounding whitespace is trimmed so that tool names compare exactly.
        Name = name.Trim();
        Description = description.Trim();
    }
}

/// <summary>
/// Provides a human-readable description for a Pilot tool parameter.
/// Use on primitive params like double, string, int, etc.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
public sealed class PilotParamAttribute : Attribute
{
    public string Description { get; }
    /// <summary>
    /// Parameters are required by default; optional ones must set Required = false and also have a
    /// C# default value.
    /// </summary>
    public bool Required { get; set; } = true;

    public PilotParamAttribute(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Parameter description cannot be empty.", nameof(description));

        Description = description.Trim();
    }
}
