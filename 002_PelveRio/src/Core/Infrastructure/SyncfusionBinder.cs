using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Binds Syncfusion.* assembly requests to the copies bundled with this
    /// add-in in its SyncfusionRuntime folder.
    /// </summary>
    internal static class SyncfusionBinder
    {
        private static bool _hooked;
        private static bool _preloaded;

        /// <summary>
        /// Only requests whose major version equals this number are served from the bundled folder;
        /// this number must be changed whenever the bundled DLLs change major version.
        /// </summary>
        private const int BundledSyncfusionMajorVersion = 33;

        // ----------------------------------------------------------------
        // Diagnostics: what the binder did and which assemblies it served or
        // declined. Describe() reports these records.
        // ----------------------------------------------------------------
        internal static string LastAction = "(not run)";
        private static readonly List<string> _notes = new List<string>();
        /// <summary>
        /// Caps the stored notes at 60, so a resolve loop cannot make the list grow without bound;
        /// anything after the limit is dropped silently.
        /// </summary>
        private const int NoteLimit = 60;
        private static void Note(string what, AssemblyName name)
        {
            try
            {
                lock (_notes)
                {
                    if (_notes.Count >= NoteLimit) return;
                    _notes.Add(what + ": " + name.Name + ", Version=" + (name.Version?.ToString() ?? "<none>"));
                }
            }
            catch { }
        }

        /// <summary>
        /// What EnsureFrontOfChain() did, including any exception. Read by
        /// Describe().
        /// </summary>
        internal static string ChainNote = "(not run)";

        /// <summary>
        /// On the legacy runtime, this moves this assembly's handlers in front of
        /// every other handler in AppDomain.CurrentDomain.AssemblyResolve and
        /// records the result. On a modern runtime the AssemblyLoadContext hook
        /// from EnsureEarly applies instead, and nothing is reordered.
        /// </summary>
        public static void EnsureFrontOfChain()
        {
            // Environment.Version major 5 or higher is treated as a modern runtime, where the
            // AppDomain field below is not used.
            if (IsModernRuntime) { ChainNote = "modern: n/a (ALC hook wins)"; return; }
            try
            {
                var domain = AppDomain.CurrentDomain;
                // Reorders the existing delegates only; no delegate is dropped
                // or replaced.
                var field = typeof(AppDomain).GetField("_AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) { ChainNote = "field _AssemblyResolve not found"; return; }

                var existing = field.GetValue(domain) as Delegate;
                if (existing == null) { ChainNote = "chain empty"; return; }

                var invocations = existing.GetInvocationList();
                var asm = typeof(SyncfusionBinder).Assembly;
                var velmetixHandlers = new List<Delegate>();
                var others = new List<Delegate>();
                foreach (var d in invocations)
                {
                    var t = d.Method?.DeclaringType;
                    // A handler counts as this add-in's when its method is declared in this
                    // assembly; a static lambda's compiler-generated class is declared in the same
                    // assembly and matches too.
                    if (t != null && t.Assembly == asm) velmetixHandlers.Add(d);
                    else others.Add(d);
                }
                if (velmetixHandlers.Count == 0) { ChainNote = "no VELMETIX handler in chain"; return; }

                bool leadingPosition = true;
                for (int i = 0; i < velmetixHandlers.Count; i++)
                {
                    // The handlers are in the lead only if the first velmetixHandlers.Count entries
                    // are exactly these handlers in their original order.
                    if (i >= invocations.Length || (object)invocations[i] != (object)velmetixHandlers[i])
                    {
                        leadingPosition = false;
                        break;
                    }
                }
                if (leadingPosition)
                {
                    ChainNote = "already first (" + velmetixHandlers.Count + " VELMETIX / " + invocations.Length + " total)";
                    return;
                }

                velmetixHandlers.AddRange(others);
                // The list keeps the add-in's handlers first and the rest after them, each group
                // in its original relative order; the combined delegate replaces the field value
                // in a single assignment.
                field.SetValue(domain, Delegate.Combine(velmetixHandlers.ToArray()));
                ChainNote = "reordered: " + (velmetixHandlers.Count - others.Count) + " VELMETIX first, " + others.Count + " after";
            }
            catch (Exception ex)
            {
                ChainNote = "reorder failed: " + ex.GetType().Name + " - " + ex.Message;
            }
        }

        /// <summary>
        /// Reports the binder's decisions and the Syncfusion assemblies that are
        /// loaded, with their versions and locations.
        /// </summary>
        internal static string Describe()
        {
            var sb = new StringBuilder();
            // "net462" is the label for any runtime below version 5.
            sb.AppendLine("runtime   : " + (IsModernRuntime ? "modern" : "net462") + " (Environment.Version=" + Environment.Version?.ToString() + ")");
            sb.AppendLine("folder    : " + (ResolveRuntimeDir() ?? "<not found>"));
            sb.AppendLine("LastAction: " + LastAction);
            sb.AppendLine("ChainNote : " + ChainNote);
            sb.AppendLine("handler decisions (max " + NoteLimit + "):");
            try
            {
                lock (_notes)
                {
                    if (_notes.Count == 0) sb.AppendLine("   <handler never invoked>");
                    else foreach (var n in _notes) sb.AppendLine("   " + n);
                }
            }
            catch { }

            sb.AppendLine("loaded Syncfusion assemblies:");
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var asmName = a.GetName();
                    if (asmName.Name == null || !asmName.Name.StartsWith("Syncfusion.", StringComparison.OrdinalIgnoreCase)) continue;
                    var loc = "";
                    try { loc = a.Location; } catch { }
                    sb.AppendLine("   " + asmName.Name + "  v" + asmName.Version?.ToString() + "   " + loc);
                }
            }
            catch (Exception ex) { sb.AppendLine("   <enumeration failed: " + ex.GetType().Name + ">"); }

            return sb.ToString();
        }

        /// <summary>
        /// On a modern runtime, hooks AssemblyLoadContext.Default.Resolving
        /// once, so Syncfusion requests are served from the bundled runtime
        /// folder.
        /// </summary>
        public static void EnsureEarly()
        {
            if (_hooked) return;
            // The flag is set before the runtime test, so a failed or skipped hook is never
            // retried later in this process.
            _hooked = true;

            if (!IsModernRuntime)
            {
                LastAction = "net462: early hook not applicable";
                return;
            }

            try
            {
                var dir = ResolveRuntimeDir();
                if (dir == null)
                {
                    LastAction = "runtime folder not found";
                    return;
                }

                LastAction = HookLoadContext(dir);
            }
            catch (Exception ex)
            {
                LastAction = "early hook failed: " + ex.GetType().Name + " - " + ex.Message;
            }
        }

        /// <summary>
        /// Runs EnsureEarly(). On the legacy runtime it also preloads every
        /// bundled Syncfusion assembly, once.
        /// </summary>
        public static void Ensure()
        {
            EnsureEarly();

            if (_preloaded) return;
            // As in EnsureEarly, the flag is set first, so a preload is attempted at most once
            // even if it fails.
            _preloaded = true;

            // The modern runtime relies on the AssemblyLoadContext hook — no bulk LoadFrom.
            if (IsModernRuntime)
                return;

            try
            {
                var dir = ResolveRuntimeDir();
                if (dir == null)
                {
                    LastAction = "runtime folder not found";
                    return;
                }

                LastAction = PreloadAll(dir);
            }
            catch (Exception ex)
            {
                LastAction = "preload failed: " + ex.GetType().Name + " - " + ex.Message;
            }
        }

        private static bool IsModernRuntime
        {
            get { return Environment.Version.Major >= 5; }
        }

        private static string ResolveRuntimeDir()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var root = Path.GetDirectoryName(asm.Location);
                if (string.IsNullOrWhiteSpace(root)) return null;
                // The folder chosen depends on the runtime, so each runtime loads its own build of
                // the DLLs; when the folder is missing, null is returned and nothing is served.
                var dir = Path.Combine(root, "SyncfusionRuntime", IsModernRuntime ? "modern" : "net462");
                return Directory.Exists(dir) ? dir : null;
            }
            catch { return null; }
        }

        private static string PreloadAll(string dir)
        {
            int ok = 0, fail = 0;
            string[] files;
            try { files = Directory.GetFiles(dir, "Syncfusion.*.dll"); }
            catch { return "preload: cannot list folder"; }

            foreach (var f in files)
            {
                // LoadFrom loads every bundled DLL ahead of time, so that later requests can be
                // satisfied by the assemblies already loaded; one failing file does not stop the
                // rest.
                try { Assembly.LoadFrom(f); ok++; }
                catch { fail++; }
            }
            return "preload(net462): " + ok + " loaded, " + fail + " failed";
        }

        // ------------------------------------------------------------------
        // Modern runtimes: hook AssemblyLoadContext.Default.Resolving through
        // reflection, so unresolved Syncfusion.* requests are served from the
        // bundled runtime folder.
        // ------------------------------------------------------------------
        private static string HookLoadContext(string dir)
        {
            // Looked up by reflection, so this file also compiles for the legacy runtime, where
            // the type is missing and a descriptive note is returned instead.
            var alcType = Type.GetType("System.Runtime.Loader.AssemblyLoadContext, System.Runtime.Loader", false)
                          ?? Type.GetType("System.Runtime.Loader.AssemblyLoadContext", false);
            if (alcType == null) return "modern: AssemblyLoadContext type not found";

            var defaultProp = alcType.GetProperty("Default", BindingFlags.Public | BindingFlags.Static);
            if (defaultProp == null) return "modern: Default property not found";

            var defaultCtx = defaultProp.GetValue(null, null);
            if (defaultCtx == null) return "modern: Default context null";

            var resolvingEvent = alcType.GetEvent("Resolving");
            if (resolvingEvent == null) return "modern: Resolving event not found";

            // Found by name; renaming OnLoadContextResolving makes this return a "handler method
            // not found" note and leaves nothing hooked.
            var handlerMethod = typeof(SyncfusionBinder).GetMethod("OnLoadContextResolving",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (handlerMethod == null) return "modern: handler method not found";

            Delegate handler;
            try
            {
                // Delegate binding relies on the handler's signature matching the event's delegate
                // type (context, AssemblyName) → Assembly.
                handler = Delegate.CreateDelegate(resolvingEvent.EventHandlerType, handlerMethod);
            }
            catch (Exception ex)
            {
                return "modern: delegate bind failed - " + ex.GetType().Name;
            }

            var add = resolvingEvent.GetAddMethod(true);
            if (add == null) return "modern: add accessor not found";
            // The handler is added once per process, which is guaranteed by the _hooked flag in
            // EnsureEarly.
            add.Invoke(defaultCtx, new object[] { handler });
            return "modern: AssemblyLoadContext.Resolving hooked (" + dir + ")";
        }

        /// <summary>
        /// AssemblyLoadContext.Resolving handler. It serves a Syncfusion.*
        /// request from the bundled runtime folder. It declines (null) every
        /// other name, and any Syncfusion version whose major version differs
        /// from the bundled build.
        /// </summary>
        private static Assembly OnLoadContextResolving(object context, AssemblyName name)
        {
            try
            {
                // Resolving fires only after default probing has failed; returning null lets the
                // other handlers, or the usual load failure, take over.
                if (name == null || string.IsNullOrEmpty(name.Name)) return null;
                if (!name.Name.StartsWith("Syncfusion.", StringComparison.OrdinalIgnoreCase)) return null;

                // VERSION GATE — only the bundled Syncfusion major version is
                // served here; anything else falls through to the runtime's own
                // binding rules.
                if (name.Version == null || name.Version.Major != BundledSyncfusionMajorVersion)
                {
                    Note("declined", name);
                    return null;
                }

                var dir = ResolveRuntimeDir();
                if (dir == null) return null;

                // The file name must equal the simple assembly name, so only a DLL named exactly
                // after the request is served.
                var candidate = Path.Combine(dir, name.Name + ".dll");
                if (!File.Exists(candidate)) return null;

                Note("served", name);
                // Any failure in LoadFrom is caught below and reported to the runtime as "not
                // found".
                return Assembly.LoadFrom(candidate);
            }
            catch { return null; }
        }
    }
}
