/*
 * Compiles AI-written C# scripts with Roslyn scripting and runs them against the host's active
 * Revit document, returning an ExecutionResult instead of throwing. Compiled scripts are stored in
 * a shared static cache keyed by a SHA-256 hash of the source, holding at most 64 entries and
 * dropping the oldest insertion first. When a compile fails, ExecuteAsync passes the source
 * through RevitApiShim twice, first guided by the compiler's diagnostics and then by the Revit
 * version. It then compiles once more only if the text actually changed. Metadata references come
 * from the assemblies loaded in the AppDomain; they are gathered once and reused by every compile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Runs AI-generated C# scripts against the CURRENT host UIApplication.
    ///
    /// Compiled scripts are cached. A failed compile gets one local repair pass
    /// through RevitApiShim before the errors are reported. Compile and runtime
    /// errors are returned in the result.
    /// </summary>
    public static class RoslynCompiler
    {
        /// <summary>
        /// Success is true only when the run finished; failure paths fill CompileErrors or
        /// RuntimeError, and Duration is set on every path, including the empty-source case.
        /// </summary>
        public sealed class ExecutionResult
        {
            public bool Success { get; set; }
            public object? ReturnValue { get; set; }
            public string? FormattedOutput { get; set; }
            public string? CompileErrors { get; set; }
            public string? RuntimeError { get; set; }
            public TimeSpan Duration { get; set; }
        }

        /// <summary>Globals bound into every AI script each execute request.</summary>
        public sealed class ScriptGlobals
        {
            /// <summary>
            /// Scripts see these public fields as bare names because ScriptGlobals is the globals
            /// type; the names match the doc/uiDoc/app set the shim strips "this." from, so
            /// renaming them breaks both.
            /// </summary>
            public UIApplication? app;
            public UIDocument? uiDoc;
            public Document? doc;
        }

        /// <summary>
        /// Compile + run. Always returns a result (never throws for normal user-script issues).
        /// Use <paramref name="ct"/> to cancel the run.
        /// </summary>
        public static async Task<ExecutionResult> ExecuteAsync(string sourceCode, UIApplication uiApp, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            var result = new ExecutionResult();

            // Blank or whitespace-only source returns before any compile and is reported as a
            // RuntimeError, not a CompileError.
            if (string.IsNullOrWhiteSpace(sourceCode))
            {
                result.Success = false;
                result.RuntimeError = "Source code is empty.";
                sw.Stop();
                result.Duration = sw.Elapsed;
                return result;
            }

            Script<object?> script;
            ScriptGlobals globals;
            try
            {
                script = GetOrCompileScript(sourceCode);
            }
            catch (CompilationErrorException compileEx)
            {
                // Known compile failure -> local rewrite + one retry.

                var compileErrors = string.Join("\n", compileEx.Diagnostics.Select(d => d.ToString()));
                // A missing or non-numeric version yields 0, which Rewrite treats as the modern
                // API line (long casts, .Value).
                var revitVersionForShim = ParseRevitVersion(uiApp);
                // Pass 1: rewrite from the *real* diagnostics — targeted, not blanket.
                // When a script uses the wrong-version ElementId accessor (.Value / .IntegerValue),
                // repair the compile locally instead of bouncing back to the AI.
                var repaired = RevitApiShim.RewriteFromDiagnostics(sourceCode, compileEx.Diagnostics);
                // Rewrite runs even when the first pass changed nothing, since it also handles
                // this.doc, redundant global declarations and ElementId constructor casts.
                repaired = RevitApiShim.Rewrite(repaired, revitVersionForShim); // pass 2 backstop
                // Retry only if the text changed; otherwise the same source would fail the same
                // way, because failed compiles are never cached.
                if (!string.Equals(repaired, sourceCode, StringComparison.Ordinal))
                {
                    try
                    {
                        script = GetOrCompileScript(repaired);
                        sourceCode = repaired;
                        PilotLog.Info("RevitApiShim auto-repaired a script that failed first compile (wrong-version ElementId API).");
                    }
                    catch (CompilationErrorException retryEx)
                    {
                        sw.Stop();
                        result.Success = false;
                        result.CompileErrors = string.Join("\n", retryEx.Diagnostics.Select(d => d.ToString()));
                        result.Duration = sw.Elapsed;
                        PilotLog.Warn("Script compilation failed after shim repair (remaining real errors): " + result.CompileErrors);
                        return result;
                    }
                    catch (Exception)
                    {
                        // A non-compile exception during the retry reports the first attempt's
                        // diagnostics, not the repaired source's.
                        sw.Stop();
                        result.Success = false;
                        result.CompileErrors = compileErrors;
                        result.Duration = sw.Elapsed;
                        PilotLog.Warn("Script compilation failed (shim retry also failed): " + compileErrors);
                        return result;
                    }
                }
                else
                {
                    sw.Stop();
                    result.Success = false;
                    result.CompileErrors = compileErrors;
                    result.Duration = sw.Elapsed;
                    PilotLog.Warn("Script compilation failed: " + compileErrors);
                    return result;
                }
            }
            catch (Exception rex)
            {
                // Covers failures outside the compiler itself, such as reference loading or script
                // creation; only the message reaches the caller.
                sw.Stop();
                result.Success = false;
                result.CompileErrors = rex.Message;
                result.Duration = sw.Elapsed;
                PilotLog.Error("Unexpected compilation failure.", rex);
                return result;
            }

            // With a null uiApp or no open document, uiDoc and doc are null, so scripts must cope
            // with missing globals.
            globals = new ScriptGlobals
            {
                app = uiApp,
                uiDoc = uiApp?.ActiveUIDocument,
                doc = uiApp?.ActiveUIDocument?.Document
            };

            try
            {
                // Cancellation through ct surfaces as an exception and is reported below as a
                // RuntimeError, not as a separate result state.
                var scriptState = await script.RunAsync(globals, ct).ConfigureAwait(false);
                sw.Stop();
                result.Success = true;
                result.ReturnValue = scriptState.ReturnValue;
                result.FormattedOutput = FormatReturnValue(scriptState.ReturnValue);
                result.Duration = sw.Elapsed;
                return result;
            }
            catch ( Exception runtimeEx )
            {
                sw.Stop();
                result.Success = false;
                // Only the exception type name and message are returned, with no stack trace or
                // inner exception.
                result.RuntimeError = runtimeEx.GetType().Name + ": " + runtimeEx.Message;
                result.Duration = sw.Elapsed;
                PilotLog.Warn("Script runtime error: " + result.RuntimeError);
                return result;
            }
        }

        /// <summary>
        /// Eviction follows insertion order, not use: a cache hit does not move its key, so the
        /// 65th distinct script evicts the first one even if it was just reused.
        /// </summary>
        private static readonly Dictionary<string, Script<object?>> _cache =
            new Dictionary<string, Script<object?>>(StringComparer.Ordinal);
        private static readonly Queue<string> _cacheOrder = new Queue<string>();
        private static readonly object _cacheLock = new object();
        private const int CacheCapacity = 64;

        // -------------------------------------------------------------------------
        // Internals
        // -------------------------------------------------------------------------

        /// <summary>
        /// Returns the cached compiled script for this source, or compiles it and
        /// caches it (oldest entry dropped beyond the capacity). Throws
        /// <see cref="CompilationErrorException"/> when the script has errors.
        /// </summary>
        private static Script<object?> GetOrCompileScript(string sourceCode)
        {
            // Compilation happens outside the lock, so two threads may compile the same source at
            // once; the ContainsKey check below keeps a single cache entry, and each caller
            // returns its own compiled script.
            var key = ComputeKey(sourceCode);
            lock (_cacheLock)
            {
                if (_cache.TryGetValue(key, out var cached)) { return cached; }
            }

            var options = BuildScriptOptions();
            var script = CSharpScript.Create<object?>(sourceCode, options, typeof(ScriptGlobals));
            // Throws before the cache is touched, so only scripts that compiled without errors are
            // ever cached.
            ImmutableArrayDiagnosticBridge.Throw(script.Compile());

            lock (_cacheLock)
            {
                if (!_cache.ContainsKey(key))
                {
                    if (_cacheOrder.Count >= CacheCapacity)
                    {
                        var oldest = _cacheOrder.Dequeue();
                        _cache.Remove(oldest);
                    }
                    _cache[key] = script;
                    _cacheOrder.Enqueue(key);
                }
            }
            return script;
        }

        /// <summary>
        /// Returns 0 for a null app, an empty or non-numeric VersionNumber, or any exception while
        /// reading it.
        /// </summary>
        private static int ParseRevitVersion(UIApplication? uiApp)
        {
            try
            {
                var vn = uiApp?.Application?.VersionNumber;
                if (!string.IsNullOrEmpty(vn) && int.TryParse(vn, out var parsed)) { return parsed; }
            }
            catch { }
            return 0;
        }


        private static readonly object _refLock = new object();

        /// <summary>
        /// Stays null until EnsureReferences completes, then is shared unchanged by every compile.
        /// </summary>
        private static Microsoft.CodeAnalysis.MetadataReference[]? _cachedReferences;

        // -------------------------------------------------------------------------
        // Helpers
        // -------------------------------------------------------------------------

        private static string ComputeKey(string sourceCode)
        {
            // Full hash of the source, so distinct scripts never share a cache entry.
            var bytes = Encoding.UTF8.GetBytes(sourceCode);
            // A SHA-256 hash is 32 bytes; BitConverter renders them as "AB-CD-…", and removing the
            // dashes leaves 64 uppercase hex characters.
            return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// Every script gets the same references and imports, so scripts can use Revit DB and UI
        /// types without their own using directives.
        /// </summary>
        private static ScriptOptions BuildScriptOptions()
        {
            EnsureReferences();
            return ScriptOptions.Default
                .WithReferences(_cachedReferences!)
                .WithImports(
                    "System",
                    "System.Linq",
                    "System.Collections.Generic",
                    "System.Text",
                    "Autodesk.Revit.DB",
                    "Autodesk.Revit.DB.Architecture",
                    "Autodesk.Revit.DB.Structure",
                    "Autodesk.Revit.UI",
                    "Autodesk.Revit.UI.Selection")
                .WithEmitDebugInformation(false)
                .WithOptimizationLevel(OptimizationLevel.Release);
        }

        /// <summary>Lazy-load + de-duplicate metadata references.</summary>
        private static void EnsureReferences()
        {
            // Double-checked locking: this unlocked check skips the lock after initialization, and
            // the repeated check inside the lock stops two threads from both building the list.
            if (_cachedReferences != null) { return; }

            lock (_refLock)
            {
                if (_cachedReferences != null) { return; }

                var refs = new List<MetadataReference>();
                // This is a snapshot taken on first use; assemblies loaded afterwards are never
                // added, because the array is built only once.
                var loaded = AppDomain.CurrentDomain.GetAssemblies();
                var selfAssembly = typeof(RoslynCompiler).Assembly;
                bool foundSelf = false;

                foreach (var asm in loaded)
                {
                    // Dynamic assemblies have no file on disk, and Location may throw or be empty,
                    // so those assemblies are skipped.
                    if (asm.IsDynamic) { continue; }
                    string path;
                    try
                    {
                        path = asm.Location;
                    }
                    catch { continue; }
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) { continue; }

                    if (asm == selfAssembly) { foundSelf = true; }

                    try
                    {
                        refs.Add(MetadataReference.CreateFromFile(path));
                    }
                    catch (Exception ex)
                    {
                        PilotLog.Debug("Skipping reference " + asm.FullName + ": " + ex.Message);
                    }
                }

                // Adds this assembly by its own path if the scan missed it, so that scripts can
                // resolve its types.
                if (!foundSelf)
                {
                    // Make sure this assembly itself is always referenced.
                    try
                    {
                        var selfAssemblyPath = selfAssembly.Location;
                        if (!string.IsNullOrEmpty(selfAssemblyPath) && File.Exists(selfAssemblyPath))
                        {
                            refs.Add(MetadataReference.CreateFromFile(selfAssemblyPath));
                        }
                    }
                    catch { }
                }

                _cachedReferences = refs.ToArray();
                PilotLog.Info($"Roslyn script references loaded: {_cachedReferences.Length} assemblies.");
            }
        }

        /// <summary>
        /// Formats the script's return value for transport back to the Pilot:
        /// strings and simple primitives as text, anything else as indented JSON,
        /// falling back to ToString when serialization fails.
        /// </summary>
        private static string FormatReturnValue(object? value)
        {
            // A null return value becomes the text "null" rather than an empty string.
            if (value == null) { return "null"; }

            // Primitives & string
            if (value is string str) { return str; }
            // Types not listed here, such as uint or char, fall through to JSON; a char, for
            // example, comes back quoted.
            if (value is int or long or double or float or decimal or bool or byte or short) { return value.ToString(); }

            try
            {
                // Revit objects can make serialization fail, for example on a self-referencing
                // loop, which Json.NET rejects by default; the catch falls back to ToString.
                return JsonConvert.SerializeObject(value, Formatting.Indented);
            }
            catch
            {
                return value.ToString();
            }
        }

        /// <summary>Turns error diagnostics of a script compile into a <see cref="CompilationErrorException"/>.</summary>
        private static class ImmutableArrayDiagnosticBridge
        {
            public static void Throw(ImmutableArray<Diagnostic> diagnostics)
            {
                // Warnings are ignored, and only Error-severity diagnostics abort the compile. The
                // exception keeps the Diagnostic objects with their locations, which ExecuteAsync
                // prints and RewriteFromDiagnostics uses as spans.
                var errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                if (errors.Count == 0) { return; }
                throw new CompilationErrorException(
                    string.Join("\n", errors.Select(e => e.GetMessage())),
                    ImmutableArray.CreateRange(errors));
            }
        }
    }
}
