using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector.Tools;

namespace PelveRio.AcadConnector.Protocol;

/// <summary>
/// The plug-in's tools: every static method of this assembly marked [PilotTool], keyed by tool
/// name (case-insensitive).
/// </summary>
internal sealed class ToolRegistry
{
    private readonly Dictionary<string, RegisteredTool> _tools = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<RegisteredTool> Tools => _tools.Values;

    public void DiscoverTools()
    {
        Type[] types;
        try { types = typeof(ToolRegistry).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; } // types whose host UI assembly is absent
        foreach (var type in types.Where(t => t.Namespace != null && t.Namespace.StartsWith(typeof(PilotToolAttribute).Namespace!)))
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = m.GetCustomAttribute<PilotToolAttribute>();
                if (a == null) continue;
                if (_tools.ContainsKey(a.Name)) throw new InvalidOperationException($"Duplicate tool name '{a.Name}'.");
                _tools[a.Name] = new RegisteredTool(a.Name, a.Description, JsonSchemaBuilder.BuildForMethod(m), a.ReadOnly, a.Category, m);
            }
    }

    /// <summary>Every tool is enabled in this host; there are no per-tool switches.</summary>
    public IReadOnlyList<RegisteredTool> GetEnabledToolDescriptors() => _tools.Values.ToList();

    public bool HasTool(string name) => name != null && _tools.ContainsKey(name);

    /// <summary>The MCP tools/list array, sorted by name.</summary>
    public JArray GetToolsJson() => new(_tools.Values.OrderBy(t => t.Name, StringComparer.Ordinal).Select(t => t.ToWireJson()));

    public async Task<object?> InvokeAsync(string name, JObject? args)
    {
        if (name == null || !_tools.TryGetValue(name, out var tool))
            throw new ArgumentException($"Unknown tool '{name}'.");
        return await tool.InvokeAsync(args).ConfigureAwait(false);
    }
}
