using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.AIConnector.Protocol
{
    /// <summary>
    /// Runtime view of a single discovered tool — name, description, JSON schema for its
    /// parameters, ReadOnly metadata, and an invoker that handles both sync and
    /// <see cref="System.Threading.Tasks.Task{T}"/> returns. Owned by
    /// <see cref="ToolRegistry"/>; surfaced to the router as a wire
    /// <see cref="ToolDescriptor"/> on demand.
    /// </summary>
    internal sealed class RegisteredTool
    {
        public string Name { get; }
        public string Description { get; }
        public JObject InputSchema { get; }
        public bool ReadOnly { get; }
        public string Category { get; }

        /// <summary>The static method that implements the tool.</summary>
        public MethodInfo Method { get; }

        public RegisteredTool(
            string name,
            string description,
            JObject inputSchema,
            bool readOnly,
            string category,
            MethodInfo method)
        {
            // A missing description or category gets a default. A missing name or method throws
            // instead, because the registry keys on the name and invokes the method.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? "";
            // With no schema, tools/list still advertises an object-typed input.
            InputSchema = inputSchema ?? new JObject { ["type"] = "object" };
            ReadOnly = readOnly;
            Category = category ?? "General";
            Method = method ?? throw new ArgumentNullException(nameof(method));
        }

        /// <summary>MCP wire descriptor — what goes into <c>tools/list</c>.</summary>
        public ToolDescriptor ToWireDescriptor()
        {
            return new ToolDescriptor
            {
                Name = Name,
                Description = Description,
                InputSchema = InputSchema,
            };
        }

        /// <summary>
        /// Marshals <paramref name="arguments"/> onto the method's parameters and invokes it,
        /// awaiting if the method returns a <see cref="System.Threading.Tasks.Task{T}"/>.
        /// Arguments are matched by case-insensitive name on the JSON object. Required params
        /// that are missing or null throw <see cref="ArgumentException"/>; optional params fall
        /// back to their declared default.
        /// </summary>
        public async System.Threading.Tasks.Task<object> InvokeAsync(JObject arguments)
        {
            var parameters = Method.GetParameters();
            var invokeArgs = new object[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];

                // CancellationToken injection: pass None — tools don't cancel mid-access.
                if (p.ParameterType == typeof(System.Threading.CancellationToken))
                {
                    invokeArgs[i] = System.Threading.CancellationToken.None;
                    continue;
                }

                // The exact-case lookup comes first; the scan below runs only when it misses, so
                // an exact match always wins over a differently cased key.
                JToken token = arguments?[p.Name];
                // Case-insensitive fallback (the JObject indexer is case-sensitive).
                if (token == null && arguments != null)
                {
                    foreach (var kv in arguments)
                    {
                        if (string.Equals(kv.Key, p.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            token = kv.Value;
                            break;
                        }
                    }
                }

                // An explicit JSON null is treated as an absent argument, so a required parameter
                // given null is rejected the same way.
                if (token == null || token.Type == JTokenType.Null)
                {
                    if (p.HasDefaultValue)
                    {
                        invokeArgs[i] = p.DefaultValue;
                    }
                    else
                    {
                        // The router turns this into InvalidParams instead of a tool failure.
                        throw new ArgumentException(
                            $"Missing required argument '{p.Name}' for tool '{Name}'.");
                    }
                }
                else
                {
                    try
                    {
                        invokeArgs[i] = token.ToObject(p.ParameterType);
                    }
                    catch (Exception ex)
                    {
                        // The raw token is included in the message, so the client sees the value
                        // it sent.
                        throw new ArgumentException(
                            $"Could not convert argument '{p.Name}' (value: {token}) to {p.ParameterType.Name} for tool '{Name}'. " +
                            ex.Message, ex);
                    }
                }
            }

            object rawResult;
            try
            {
                // The target is static, so null is passed as the instance. A non-static method can
                // never reach this point, because BuildFromMethod rejects it.
                rawResult = Method.Invoke(null, invokeArgs);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Rethrow the real exception so the router logs the right stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable; satisfies the analyzer
            }

            // Unwrap async tools so the wire result is the final value, not the Task wrapper.
            while (rawResult is System.Threading.Tasks.Task task)
            {
                await task.ConfigureAwait(false);

                // Pull the .Result property out of Task<T> if present.
                var taskType = task.GetType();
                if (taskType.IsGenericType)
                {
                    var resultProp = taskType.GetProperty("Result");
                    rawResult = resultProp?.GetValue(task);
                }
                else
                {
                    // A non-generic Task yields null, which the router renders as "(null)".
                    return null; // plain Task — no value
                }
            }

            return rawResult;
        }
    }

    /// <summary>
    /// Scans the assembly for [PilotTool]-annotated static methods and exposes them over
    /// the MCP tools/list and tools/call surface. The router asks it for the enabled-only
    /// view at list time and routes invocations through it at call time.
    /// </summary>
    internal sealed class ToolRegistry
    {
        private readonly PilotConfiguration _config;
        private readonly Dictionary<string, RegisteredTool> _tools =
            new Dictionary<string, RegisteredTool>(StringComparer.OrdinalIgnoreCase);


        // Payload truncation for the tool log (full results are returned to the AI;
        // this only bounds log size).
        private const int LogPayloadCap = 600;

        public ToolRegistry(PilotConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public int Count { get { return _tools.Count; } }

        public void DiscoverTools()
        {
            var assembly = Assembly.GetExecutingAssembly();
            int registered = 0;
            int skipped = 0;

            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                PilotLog.Warn($"Some types failed to load during tool discovery; using loaded subset. ({ex.LoaderExceptions?.Length ?? 0} loader exceptions)");
                // Types that failed to load come back as nulls in ex.Types. Dropping them keeps
                // discovery going with the types that did load.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types)
            {
                if (!type.IsClass) continue;
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch { continue; }

                foreach (var method in methods)
                {
                    PilotToolAttribute attr;
                    try { attr = method.GetCustomAttribute<PilotToolAttribute>(); } catch { continue; }
                    if (attr == null) continue;

                    try
                    {
                        var tool = BuildFromMethod(method, attr);
                        // Names compare case-insensitively, so "Foo" and "foo" collide here. The
                        // later registration replaces the earlier one, and both are counted as
                        // registered.
                        if (_tools.ContainsKey(tool.Name))
                        {
                            PilotLog.Warn("Duplicate tool name '" + tool.Name + "' — overwriting previous registration.");
                        }
                        _tools[tool.Name] = tool;
                        registered++;
                        PilotLog.Debug($"Registered tool: {tool.Name}  [{tool.Category}]  ReadOnly={tool.ReadOnly}");
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        PilotLog.Error("Failed to register tool from " + type.FullName + "." + method.Name, ex);
                    }
                }
            }

            PilotLog.Info($"Tool discovery complete. {registered} registered, {skipped} skipped.");
        }

        /// <summary>
        /// Builds a RegisteredTool by reflecting over the method's signature and attribute.
        /// </summary>
        private static RegisteredTool BuildFromMethod(MethodInfo method, PilotToolAttribute attr)
        {
            // Non-static tool methods are rejected here, because the invoker calls the method
            // without an instance.
            if (!method.IsStatic)
            {
                throw new InvalidOperationException(
                    $"Tool method '{method.DeclaringType?.FullName}.{method.Name}' must be static.");
            }

            var schema = JsonSchemaBuilder.BuildForMethod(method);
            return new RegisteredTool(attr.Name, attr.Description, schema, attr.ReadOnly, attr.Category, method);
        }

        /// <summary>All currently-registered, enabled tools as wire descriptors, sorted by name.</summary>
        public IReadOnlyList<ToolDescriptor> GetEnabledToolDescriptors()
        {
            var list = new List<ToolDescriptor>();
            foreach (var kv in _tools)
            {
                // The enabled check is made at each list call, so configuration changes show up
                // without running discovery again.
                if (!_config.IsToolEnabled(kv.Key)) continue;
                list.Add(kv.Value.ToWireDescriptor());
            }
            // Sorted case-insensitively so the list order does not depend on dictionary order.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        public bool HasEnabledTool(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return _tools.ContainsKey(name) && _config.IsToolEnabled(name);
        }

        /// <summary>
        /// Invokes a registered tool by name with the supplied JSON-deserialized arguments.
        /// Awaits async methods. Throws on invalid input OR if the tool is unknown or disabled;
        /// the router turns the exception into an error response.
        /// </summary>
        public async System.Threading.Tasks.Task<object> InvokeAsync(string name, JObject arguments)
        {
            if (!_tools.TryGetValue(name, out var tool))
            {
                throw new KeyNotFoundException("Tool '" + name + "' is not registered.");
            }
            // This repeats the router's HasEnabledTool check, because configuration may change
            // between that check and this call.
            if (!_config.IsToolEnabled(name))
            {
                throw new KeyNotFoundException("Tool '" + name + "' is disabled in configuration.");
            }

            // ---- Tool call audit log (diagnostics) ----
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Only the log copy is capped at LogPayloadCap. The arguments passed to the tool are
            // untouched.
            PilotLog.Info($"tool/call '{name}' args={Summarize(SerializeArgs(arguments))}");
            try
            {
                object result = await tool.InvokeAsync(arguments).ConfigureAwait(false);
                sw.Stop();
                PilotLog.Info($"tool/done '{name}' {sw.ElapsedMilliseconds}ms -> {Summarize(SafeToString(result))}");

                // User-facing activity record. Failures inside NoteMcpCall must not
                // break the AI's tool call.
                string learnedNoteBody = null;
                try
                {
                    // Any failure of the activity record is swallowed, so the tool result is still
                    // returned.
                    learnedNoteBody = PilotChat.Config.LearnedRecipeStore.Instance.NoteMcpCall(
                        name, arguments, SafeToString(result), null);
                }
                catch { }

                // If the activity record returned a note, attach it to the result as a hint
                // for the AI.
                if (!string.IsNullOrEmpty(learnedNoteBody))
                    result = PilotChat.Config.LearnedRecipeStore.AttachHint(result, learnedNoteBody);

                return result;
            }
            catch (Exception ex)
            {
                sw.Stop();
                PilotLog.Error($"tool/fail '{name}' {sw.ElapsedMilliseconds}ms: {ex.Message}", ex);
                try
                {
                    // The failure is recorded with error set, and the original exception is then
                    // rethrown for the router to classify.
                    PilotChat.Config.LearnedRecipeStore.Instance.NoteMcpCall(
                        name, arguments, null, ex);
                }
                catch { }
                throw;
            }
        }

        private static string Summarize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "<empty>";
            // For example, a 1000-character payload is logged as its first 600 characters followed
            // by "…(+400)".
            return s.Length <= LogPayloadCap ? s : s.Substring(0, LogPayloadCap) + $"…(+{s.Length - LogPayloadCap})";
        }

        private static string SafeToString(object result)
        {
            if (result == null) return "<null>";
            try { return JsonConvert.SerializeObject(result); } catch { return result.ToString(); }
        }

        private static string SerializeArgs(object args)
        {
            if (args == null) return null;
            try { return JsonConvert.SerializeObject(args, Newtonsoft.Json.Formatting.None); }
            catch { return args.ToString(); }
        }
    }
}
