/*
 * Compiles and runs a C# snippet inside the AutoCAD process with Roslyn and returns an anonymous
 * object holding ok plus either a formatted result or an error. Run rejects blank code, then code
 * that SecurityValidator refuses, then builds script options from a reference set that is gathered
 * once from the loaded assemblies. It prepends aliases through AcadScriptShim, compiles, and runs
 * the script against AcadScriptGlobals built from the given document. Every path after the
 * blank-code check writes one PilotAuditLog entry with an outcome label and an elapsed time.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>
    /// Roslyn C# 스크립트를 AutoCAD 인프로세스에서 실행.
    /// 코드 실행 전 SecurityValidator를 통과해야 하며, 위험한 API가 감지되면 거부.
    /// 실행 결과는 PilotAuditLog에 기록.
    /// </summary>
    public static class AcadCodeRunner
    {
        /// <summary>
        /// Built once by EnsureRefs under _refLock and reused by every later call; null means not
        /// yet built.
        /// </summary>
        private static MetadataReference[] _refs;
        private static readonly object _refLock = new object();

        /// <summary>
        /// Globals class exposed to the script: variables `doc`, `db`, `ed` are directly usable.
        /// </summary>
        public sealed class AcadScriptGlobals
        {
            /// <summary>
            /// These field names are the identifiers that script source refers to, so renaming them
            /// breaks scripts that compile today.
            /// </summary>
            public Document doc;
            public Database db;
            public Editor ed;
        }

        /// <summary>
        /// 스크립트를 실행하고 성공여부와 결과 또는 오류를 담은 객체로 반환.
        /// </summary>
        public static object Run(string code, Document doc, bool includeCivil = false)
        {
            // Blank or whitespace-only code returns before validation, so it leaves no audit
            // entry.
            if (string.IsNullOrWhiteSpace(code)) return new { ok = false, error = "Empty code." };

            // Source-level security check (required guard before Roslyn scripting)
            var validation = SecurityValidator.Validate(code);
            if (!validation.IsAllowed)
            {
                // Logged with zero duration because nothing was compiled or run.
                PilotAuditLog.RecordExecution(code, "REJECTED_BY_VALIDATOR", TimeSpan.Zero, null);
                return new
                {
                    ok = false,
                    blocked = true,
                    error = validation.RejectionReason,
                    pattern = validation.MatchedPattern
                };
            }

            // The audit clock started BEFORE the first throwing call so every outcome below —
            // including a setup/compile failure — lands in a clock-consistent audit entry.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ScriptOptions opts;
            try { opts = BuildOptions(includeCivil); }
            catch (Exception ex)
            {
                PilotAuditLog.RecordExecution(code, "SETUP_ERROR", sw.Elapsed, ex);
                return new { ok = false, error = "Reference setup failed: " + ex.Message };
            }

            // A null doc is accepted; the script then sees null db and ed, and any use of them
            // fails at runtime as RUNTIME_ERROR.
            var globals = new AcadScriptGlobals
            {
                doc = doc,
                db = doc != null ? doc.Database : null,
                ed = doc != null ? doc.Editor : null,
            };

            // Prepend the script aliases; shimLines lets diagnostics be reported against the
            // snippet's own line numbers. The audit log keeps the caller's original code.
            string scriptCode = AcadScriptShim.PrependAliases(code, includeCivil, out int shimLines);

            try
            {
                var script = CSharpScript.Create(scriptCode, opts, typeof(AcadScriptGlobals));
                // Only Error-severity diagnostics stop the run; warnings are dropped.
                var diags = script.Compile()
                                  .Where(d => d.Severity == DiagnosticSeverity.Error)
                                  .ToList();
                if (diags.Count > 0)
                {
                    sw.Stop();
                    PilotAuditLog.RecordExecution(code, "COMPILE_ERROR", sw.Elapsed, null);
                    return new { ok = false, error = AcadScriptShim.FormatDiagnostics(diags, shimLines) };
                }

                // GetResult blocks the calling thread until the script finishes; an exception
                // thrown by the script surfaces here and is caught below.
                var state = script.RunAsync(globals).GetAwaiter().GetResult();
                sw.Stop();
                PilotAuditLog.RecordExecution(code, "SUCCESS", sw.Elapsed, null);
                return new { ok = true, result = Format(state.ReturnValue) };
            }
            catch (CompilationErrorException cex)
            {
                // Covers compile errors raised by RunAsync rather than by Compile above; they get
                // the same label and shim-adjusted line numbers.
                sw.Stop();
                PilotAuditLog.RecordExecution(code, "COMPILE_ERROR", sw.Elapsed, cex);
                return new { ok = false, error = AcadScriptShim.FormatDiagnostics(cex.Diagnostics, shimLines) };
            }
            catch (Exception ex)
            {
                sw.Stop();
                PilotAuditLog.RecordExecution(code, "RUNTIME_ERROR", sw.Elapsed, ex);
                return new { ok = false, error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        private static ScriptOptions BuildOptions(bool includeCivil)
        {
            EnsureRefs();

            var imports = new[]
            {
                "System",
                "System.Linq",
                "System.Collections.Generic",
                "System.Text",
                "Autodesk.AutoCAD.ApplicationServices",
                "Autodesk.AutoCAD.DatabaseServices",
                "Autodesk.AutoCAD.EditorInput",
                "Autodesk.AutoCAD.Geometry",
                "Autodesk.AutoCAD.Runtime",
            }.ToList();

            // Only the namespaces are imported; Civil types resolve only if their assemblies were
            // already loaded when _refs was built.
            if (includeCivil)
            {
                imports.Add("Autodesk.Civil");
                imports.Add("Autodesk.Civil.DatabaseServices");
                imports.Add("Autodesk.Civil.ApplicationServices");
                imports.Add("Autodesk.Civil.DatabaseServices.Styles");
            }

            return ScriptOptions.Default
                .WithReferences(_refs)
                .WithImports(imports)
                .WithEmitDebugInformation(false)
                .WithOptimizationLevel(Microsoft.CodeAnalysis.OptimizationLevel.Release);
        }

        private static void EnsureRefs()
        {
            // Unlocked fast path, rechecked under the lock so two first callers build the list
            // only once.
            if (_refs != null) return;
            lock (_refLock)
            {
                if (_refs != null) return;
                var list = new System.Collections.Generic.List<MetadataReference>();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Dynamic assemblies, assemblies whose Location throws or is empty, and
                    // missing files have nothing to reference, so they are skipped. A failing
                    // CreateFromFile is also skipped silently.
                    if (asm.IsDynamic) continue;
                    string loc;
                    try { loc = asm.Location; } catch { continue; }
                    if (string.IsNullOrEmpty(loc) || !File.Exists(loc)) continue;
                    try { list.Add(MetadataReference.CreateFromFile(loc)); } catch { }
                }
                // A snapshot taken at first use: assemblies loaded later are never added.
                _refs = list.ToArray();
                PocLog.Info($"AcadCodeRunner: {_refs.Length} script references loaded.");
            }
        }

        private static string Format(object v)
        {
            // For example, 42 becomes "42" and a string is returned unchanged. Other objects
            // become indented JSON, falling back to ToString if serialization throws.
            if (v == null) return "null";
            if (v is string s) return s;
            if (v.GetType().IsPrimitive || v is decimal) return v.ToString();
            try { return JsonConvert.SerializeObject(v, Formatting.Indented); }
            catch { return v.ToString(); }
        }
    }
}
