/*
 * Audits the project and shared parameters of the active Revit document without changing it, and
 * turns the audit into a result object for the model. ParameterAuditService.ScanProject produces
 * one stat per parameter. The stats can be narrowed to a single parameter name, then counted per
 * health level. Detail rows are either the ones matching a health filter or all of them sorted
 * worst-first by HealthRank and then coverage, and are capped at MaxDetailRows. Every failure
 * comes back as an ok=false object instead of an exception.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Read-only parameter-health audit using ParameterAuditService:
    /// per-parameter coverage, value-typo clusters (e.g. 'Concrete' vs
    /// 'concrete ' vs 'CONCRETE'), and which view filters / schedules reference it.
    /// We call the service and shape its output for the model.
    /// </summary>
    internal static class AuditParametersTool
    {
        // Cap detailed rows so a messy 600-param model doesn't blow the tool-result
        // budget. The full per-parameter table is still returned for the worst offenders.
        private const int MaxDetailRows = 40;

        /// <summary>
        /// Both arguments are optional. With neither given, every scanned parameter is counted in
        /// the buckets, and the detail table holds the worst 40.
        /// </summary>
        [PilotTool("audit_parameters",
            "Read-only health audit of project/shared parameters. For each parameter: coverage " +
            "(% of elements with a real value), health band (Healthy / Inconsistent / Underused / " +
            "Orphan / Unbound), value-typo clusters (e.g. 'Concrete' vs 'concrete ' vs 'CONCRETE'), " +
            "and which schedules/filters reference it. Use for 'are my parameters clean', " +
            "'which parameters are inconsistent', 'is FireRating filled everywhere', 'what can I " +
            "safely delete'. Returns project-wide health buckets plus the worst offenders (capped " +
            "at MaxDetailRows). Can be slow on huge models — it scans element values.",
            ReadOnly = true, Category = "Project",
            Summary = "Parameter coverage / typo / reference audit (read-only).")]
        public static async Task<object> Execute(
            [PilotParam("Optional: only audit this one parameter (exact name). Omit to audit all.",
                Required = false)] string? parameterName = null,
            [PilotParam("Optional health filter: 'Inconsistent', 'Underused', 'Orphan', 'Unbound', 'Healthy'. Omit for all.",
                Required = false)] string? healthFilter = null)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // Both a missing UI document and a missing document end here. The cast to object
                // gives every return in the lambda a common type, because each anonymous object is
                // its own type.
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                List<ParameterUsageStat> stats;
                try
                {
                    // Any exception from the scan becomes an ok=false result rather than escaping
                    // the bridge call.
                    stats = ParameterAuditService.ScanProject(doc, null, default, false);
                }
                catch (System.Exception ex)
                {
                    return (object)new { ok = false, error = $"Parameter scan failed: {ex.Message}" };
                }

                // An empty scan counts as success with zero parameters, not as an error.
                if (stats == null || stats.Count == 0)
                    return (object)new { ok = true, totalParameters = 0, note = "No project/shared parameters found to audit." };

                // Optional single-parameter focus.
                if (!string.IsNullOrWhiteSpace(parameterName))
                {
                    // Only the requested name is trimmed, and the match ignores case, so
                    // "firerating " finds "FireRating". Because stats is replaced here, the
                    // buckets and totals below then describe only that one parameter.
                    stats = stats.Where(s => string.Equals(s.Name, parameterName.Trim(),
                                                           System.StringComparison.OrdinalIgnoreCase)).ToList();
                    if (stats.Count == 0)
                        return (object)new { ok = false, error = $"Parameter '{parameterName}' not found." };
                }

                // Project-wide health buckets.
                var buckets = stats.GroupBy(s => s.HealthLevel ?? "Unknown")
                                   .ToDictionary(g => g.Key, g => g.Count());

                // Matching subset (after optional health filter) for the detail table.
                System.Collections.Generic.IEnumerable<ParameterUsageStat> match = stats;
                // The buckets were counted from stats before this point, so a health filter
                // narrows only the detail rows, never the buckets. A null health level is counted
                // as "Unknown". Without a filter, HealthRank orders rows Unbound (0), Orphan,
                // Underused, Inconsistent, Healthy (4), then anything else (5). Ties are broken by
                // ascending Coverage, so among Underused rows 5% lists before 40%.
                if (!string.IsNullOrWhiteSpace(healthFilter))
                {
                    var hf = healthFilter.Trim();
                    // The filter is compared to HealthLevel without regard to case and keeps the
                    // scan order. A filter that matches nothing still returns ok=true with zero
                    // rows.
                    match = stats.Where(s => string.Equals(s.HealthLevel, hf, System.StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Default detail view = the problem ones first (worst first), then healthy.
                    match = stats
                        .OrderBy(s => HealthRank(s.HealthLevel))
                        .ThenBy(s => s.Coverage);
                }

                // At most 40 rows are kept. The typo and reference fields are null unless the stat
                // flags that it has them.
                var detail = match.Take(MaxDetailRows).Select(s => new
                {
                    parameter        = s.Name,
                    type             = s.ParameterType,
                    scope            = s.ScopeLabel,
                    shared           = s.IsShared,
                    health           = s.HealthLevel,
                    coverage         = s.CoverageDisplay,
                    categories       = s.CategoryCount,
                    totalElements    = s.TotalElements,
                    filled           = s.FilledElements,
                    empty            = s.EmptyElements,
                    typos            = s.HasTypoClusters ? s.TypoSummary : null,
                    references       = s.HasReferences ? s.ReferencesDisplay : null,
                }).ToList();

                var totalParams = stats.Count;
                return (object)new
                {
                    // truncated is set only when no health filter was given. For example, 600
                    // parameters give 40 rows and truncated=true. The summary lists the buckets in
                    // HealthRank order, such as "2 Unbound, 30 Underused, 48 Healthy". It appends
                    // "showing worst N" whenever fewer rows than audited parameters are returned,
                    // and that includes the filtered case.
                    ok                = true,
                    totalAudited      = totalParams,
                    buckets           = buckets,                 // e.g. {Healthy:50, Underused:30,…}
                    detailRows        = detail.Count,
                    truncated         = totalParams > detail.Count && string.IsNullOrWhiteSpace(healthFilter),
                    parameters        = detail,
                    summary           = $"Audited {totalParams} parameter(s). " +
                                        string.Join(", ", buckets.OrderBy(b => HealthRank(b.Key))
                                                                  .Select(b => $"{b.Value} {b.Key}")) +
                                        (totalParams > detail.Count ? $" — showing worst {detail.Count}." : ""),
                };
            }, "audit_parameters");
        }

        /// <summary>Rank health so 'Unbound' sorts first, 'Healthy' last.</summary>
        private static int HealthRank(string? health) => health?.ToLowerInvariant() switch
        {
            "unbound"      => 0,
            "orphan"       => 1,
            "underused"    => 2,
            "inconsistent" => 3,
            "healthy"      => 4,
            _              => 5,
        };
    }
}
