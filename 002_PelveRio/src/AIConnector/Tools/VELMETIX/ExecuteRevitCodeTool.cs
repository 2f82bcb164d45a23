using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// MCP tool: execute arbitrary Revit C# code inside the running Revit process via Roslyn Scripting.
/// Lets Pilot do anything the Revit API allows that specific tools don't already cover.
///
/// Security: every call goes through SecurityValidator; rejected scripts never run. Feature flag
/// config.ExecuteCodeEnabled gives a kill switch. Every outcome is recorded in the audit log.
///
/// Compile errors are returned as structured info so callers can feed them back to the LLM for
/// auto-correction retry. The bridge call is given a 2-minute timeout.
/// </summary>
internal static class ExecuteRevitCodeTool
{
    [PilotTool(
        "execute_revit_code",
        "LAST RESORT escape hatch — run custom C# against the active document. FIRST check for a dedicated tool " +
        "(parameters, views, sheets, schedules, tags, rooms, elements, audit, export — ~90 tools); only use this " +
        "when none fits. " +
        "Globals: doc (Document), uiDoc, app. Pre-imported: System.Linq, Autodesk.Revit.DB/.UI. " +
        "Wrap mutations in `using (var tx = new Transaction(doc, \"name\")) { tx.Start(); ...; tx.Commit(); }`. " +
        "Return a value (last expression or `return`) — null/empty is fine. " +
        "ElementId is auto-modernized for Revit 2027 (IntegerValue→Value, new ElementId(int)→long) so don't worry about that, " +
        "but prefer ElementId.Value and `new ElementId(123L)`. Revit 2024+ — Definition.ParameterType / UnitType / DisplayUnitType " +
        "removed; use Definition.GetDataType() returning ForgeTypeId + SpecTypeId / UnitTypeId. " +
        "For full patterns + worked examples call get_knowledge_template('code_revit_api_notes').",
        ReadOnly = false,
        Category = "VELMETIX",
        Summary = "Run arbitrary C# against the active Revit document (advanced).")]
    public static async Task<object> Execute(
        [PilotParam("C# code with globals doc / uiDoc / app. Mutations need a Transaction. Return a value or use `return`.", Required = true)]
        string code)
    {
        // Reading config on every call means flipping config.json + save takes effect instantly.
        PilotConfiguration? config = PilotAppHost.Configuration;
        // A null configuration does not block the call; only an explicit false disables the tool.
        if (config != null && !config.ExecuteCodeEnabled)
        {
            return new
            {
                success = false,
                disabled = true,
                message = "execute_revit_code is disabled in Pilot AI configuration. Enable it via Pilot AI settings or config.json (executeCodeEnabled: true)."
            };
        }

        // Security gate — never runs if the script matches an otherwise-unsafe pattern.
        SecurityValidator.ValidationResult validation = SecurityValidator.Validate(code);
        // Rejected scripts are audited with zero duration and never reach the Revit thread.
        if (!validation.IsAllowed)
        {
            PilotAuditLog.RecordExecution(code, "REJECTED_BY_VALIDATOR", TimeSpan.Zero, null);
            return new
            {
                success = false,
                rejectedBySecurity = true,
                reason = validation.RejectionReason,
                matchedPattern = validation.MatchedPattern
            };
        }

        // The delegate returns Task<object>, so the async script work runs inside the bridge call.
        // The two-minute limit covers compilation and execution together.
        return await RevitApiBridge.InvokeAsync<Task<object>>(async app =>
        {
            if (app.ActiveUIDocument?.Document == null)
            {
                return ToolError.NoActiveDocument();
            }

            RoslynCompiler.ExecutionResult result;
            try
            {
                // ConfigureAwait(false) — this continuation doesn't need the Revit thread context.
                result = await RoslynCompiler
                    .ExecuteAsync(code, app, default(CancellationToken))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception escaping ExecuteAsync is classed as an infrastructure failure.
                // Script compile and runtime errors come back inside result instead.
                PilotAuditLog.RecordExecution(code, "INFRASTRUCTURE_ERROR", TimeSpan.Zero, ex);
                return new { success = false, infrastructureError = true, error = ex.GetType().Name + ": " + ex.Message };
            }

            // Audit the outcome with duration + enough detail to reconstruct intent later.
            if (result.Success)
            {
                PilotAuditLog.RecordExecution(code, "SUCCESS", result.Duration, null);
            }
            else if (!string.IsNullOrEmpty(result.CompileErrors))
            {
                // When compile errors exist they take precedence over a runtime error in the audit
                // label. Detail is capped at 200 characters to keep audit entries bounded.
                PilotAuditLog.RecordExecution(code, "COMPILE_ERROR: " + Truncate(result.CompileErrors, 200), result.Duration, null);
            }
            else
            {
                PilotAuditLog.RecordExecution(code, "RUNTIME_ERROR: " + Truncate(result.RuntimeError, 200), result.Duration, null);
            }

            if (!result.Success)
            {
                // A dictionary is used so absent error kinds are left out rather than sent as null
                // fields.
                var response = new Dictionary<string, object?>
                {
                    ["success"] = false
                };
                if (!string.IsNullOrEmpty(result.CompileErrors))
                {
                    response["compileErrors"] = result.CompileErrors;
                }
                if (!string.IsNullOrEmpty(result.RuntimeError))
                {
                    response["runtimeError"] = result.RuntimeError;
                }
                return response;
            }

            return new { success = true, result = result.FormattedOutput };
        }, "execute_revit_code", TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Null or empty input is returned unchanged. A 250-character string becomes its first 200
    /// characters plus "...", 203 in all.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        return s.Length <= max ? s : s.Substring(0, max) + "...";
    }
}
