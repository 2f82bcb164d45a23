using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelveRio.AcadConnector.Protocol;

/// <summary>
/// A registered MCP tool — name, JSON-Schema input shape, and an
/// invoker that calls the underlying static method with marshalled
/// arguments. The invoker handles:
///   * mapping a JObject of named arguments to a positional array per
///     the method signature;
///   * falling back to the parameter's default value when an argument
///     is missing or null;
///   * unwrapping TargetInvocationException so the caller sees the real
///     exception data;
///   * awaiting a returned <see cref="Task{T}"/> and passing on its result.
/// </summary>
internal sealed class RegisteredTool
{
    public string Name { get; }
    public string Description { get; }
    public JObject InputSchema { get; }
    public bool ReadOnly { get; }
    public string Category { get; }
    public MethodInfo Method { get; }

    public RegisteredTool(
        string name,
        string description,
        JObject? inputSchema,
        bool readOnly,
        string category,
        MethodInfo method)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Description = description ?? "";
        InputSchema = inputSchema ?? new JObject { ["type"] = "object" };
        ReadOnly = readOnly;
        Category = category ?? "General";
        Method = method ?? throw new ArgumentNullException(nameof(method));
    }

    /// <summary>Wire shape used by the MCP `tools/list` response.</summary>
    public JObject ToWireJson() => new()
    {
        ["name"] = Name,
        ["description"] = Description,
        ["inputSchema"] = InputSchema,
    };

    /// <summary>
    /// Invoke the underlying tool method with the supplied named arguments.
    /// Names match parameter names, case-insensitive. Returns the method's
    /// result — either the synchronous value, the resolved value of a
    /// returned Task&lt;T&gt;, or null for a returned non-generic Task.
    /// </summary>
    public async Task<object?> InvokeAsync(JObject? arguments)
    {
        var parameters = Method.GetParameters();
        var args = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (p.ParameterType == typeof(CancellationToken))
            {
                args[i] = CancellationToken.None;
                continue;
            }
            // An exact name match is tried first. The case-insensitive scan runs only when that
            // misses.
            JToken? value = arguments?[p.Name!];
            if (value is null && arguments is not null)
            {
                // Case-insensitive fallback for argument names whose casing
                // differs from the parameter names.
                foreach (var kv in arguments)
                {
                    if (string.Equals(kv.Key, p.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = kv.Value;
                        break;
                    }
                }
            }
            // A missing value and an explicit JSON null are handled alike: the default is used, or
            // the call fails if the parameter is required.
            if (value is null || value.Type == JTokenType.Null)
            {
                if (p.HasDefaultValue) args[i] = p.DefaultValue;
                else throw new ArgumentException(
                    $"Missing required argument '{p.Name}' for tool '{Name}'.");
                continue;
            }
            try
            {
                // ToObject converts with Newtonsoft rules, so a JSON string like "12.5" may become
                // a double. A failure is wrapped with the argument name.
                args[i] = value.ToObject(p.ParameterType);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(
                    $"Could not convert argument '{p.Name}' (value: {value}) to {p.ParameterType.Name} for tool '{Name}'. {ex.Message}", ex);
            }
        }

        object? result;
        try
        {
            // A null target is used because tool methods are static.
            result = Method.Invoke(null, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Re-throw the real failure so the server's catch path captures
            // the original exception type + message rather than the wrapper.
            ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            // This line is never reached, because Capture.Throw always throws. The compiler needs
            // it to see that result is assigned.
            throw;
        }

        if (result is Task task)
        {
            // Awaiting lets a faulted task rethrow its own exception, not an AggregateException.
            await task.ConfigureAwait(false);
            // Extract the Task<T> result via reflection so non-generic tasks
            // pass through cleanly with null.
            var taskType = task.GetType();
            // The Result getter is read by reflection because T is not known here. The task has
            // already finished, so the read does not block.
            if (taskType.IsGenericType)
            {
                var prop = taskType.GetProperty("Result");
                return prop?.GetValue(task);
            }
            return null;
        }
        return result;
    }
}
