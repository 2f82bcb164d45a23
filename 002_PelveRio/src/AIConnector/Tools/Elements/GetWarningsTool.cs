/*
 * Reads the active document's warning list and returns it in two views: one entry per distinct
 * description with a running count, and a raw sample of the first few warnings. Grouping uses a
 * private accumulator keyed by exact description text. Per-warning reads go through TrySafe or
 * local catches, so one unreadable warning does not fail the whole report. Both views come from
 * the same list fetched once inside RevitApiBridge.InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Returns Revit's warnings list (Manage > Warnings) for the active
    /// document. Warnings are non-blocking but indicate real problems:
    /// duplicate marks, overlapping elements, slightly-off geometry, etc.
    /// Useful as a model hygiene check.
    ///
    /// We group by description so 50 duplicate-mark warnings show as one
    /// entry with count=50, not as 50 separate noisy entries.
    /// </summary>
    internal static class GetWarningsTool
    {
        /// <summary>
        /// Used both as the parameter default and as the fallback for zero or negative values.
        /// </summary>
        private const int DefaultSampleSize = 20;
        private const int HardCapSampleSize = 100;

        [PilotTool(
            "get_warnings",
            "Returns warnings (Revit's Manage > Warnings) for the active document. Warnings are non-blocking issues like duplicate marks, overlapping elements, slightly off geometry, etc. Returns total count, warnings grouped by message (so duplicate-mark appearing 50 times is one entry, not 50), plus a sample of raw individual warnings. Use this for 'list warnings', 'is the model clean'.",
            ReadOnly = true, Category = "Elements",
            Summary = "Manage > Warnings entries grouped and counted for the active model.")]
        public static async Task<object> Execute(
            [PilotParam("How many individual raw warnings to include in the sample. Default: 20. Maximum: 100.", Required = false)]
            int sampleSize = DefaultSampleSize)
        {
            // Clamping happens before the Revit call, e.g. 0 becomes 20 and 500 becomes 100.
            if (sampleSize <= 0) sampleSize = DefaultSampleSize;
            if (sampleSize > HardCapSampleSize) sampleSize = HardCapSampleSize;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { ok = false, error = "No active Revit document." };

                IList<FailureMessage> warnings = null;
                try
                {
                    // A throw here is reported as ok with supported false and the exception
                    // message, not as a tool error.
                    warnings = doc.GetWarnings();
                }
                catch (Exception ex)
                {
                    return new { ok = true, supported = false, note = "Could not read warnings: " + ex.Message };
                }

                if (warnings == null || warnings.Count == 0)
                {
                    return new
                    {
                        ok = true,
                        supported = true,
                        totalCount = 0,
                        summary = "Model has no warnings.",
                        grouped = new List<object>(),
                        sample = new List<object>()
                    };
                }

                // Group by description text — Revit lets the same warning
                // fire on every duplicate element but the Manage dialog
                // groups them; we mirror that to keep the report readable.
                var grouped = new Dictionary<string, GroupAccumulator>(StringComparer.Ordinal);
                // Each warning is counted in its group; severity is taken from the first warning
                // seen with that description.
                foreach (FailureMessage w in warnings)
                {
                    var desc = TrySafe(() => w.GetDescriptionText()) ?? "(no description)";
                    var sev = TrySafe(() => w.GetSeverity().ToString()) ?? "Unknown";
                    if (!grouped.TryGetValue(desc, out var acc))
                    {
                        acc = new GroupAccumulator { Description = desc, Severity = sev };
                        grouped[desc] = acc;
                    }
                    // Count grows for every occurrence even after the id list is full, so
                    // occurrences stays exact.
                    acc.Count++;
                    // Cap how many affected ids we keep per group.
                    try
                    {
                        var failing = w.GetFailingElements();
                        if (failing != null)
                        {
                            foreach (var fid in failing)
                            {
                                // Per-group id cap: for example, 60 warnings with two failing ids
                                // each give occurrences 60 but only 50 affectedIds.
                                if (acc.AffectedIds.Count >= 50) break;
                                acc.AffectedIds.Add(IdUtil.ToLong(fid));
                            }
                        }
                    }
                    catch { /* failing elements API can throw on some warning types */ }
                }

                // Groups are ordered by occurrence count, most frequent first; ties keep no
                // guaranteed order.
                var groupedOut = grouped.Values
                    .OrderByDescending(g => g.Count)
                    .Select(g => (object)new
                    {
                        description = g.Description,
                        severity = g.Severity,
                        occurrences = g.Count,
                        affectedIds = g.AffectedIds
                    })
                    .ToList();

                // The sample takes the first sampleSize warnings in the order GetWarnings
                // returned. Ids here are not capped, and a missing description stays null instead
                // of getting the group placeholder.
                var sampleOut = warnings.Take(sampleSize).Select(w =>
                {
                    var ids = new List<long>();
                    try
                    {
                        var f = w.GetFailingElements();
                        if (f != null) ids.AddRange(f.Select(id => IdUtil.ToLong(id)));
                    }
                    catch { }
                    return (object)new
                    {
                        description = TrySafe(() => w.GetDescriptionText()),
                        severity = TrySafe(() => w.GetSeverity().ToString()),
                        affectedIds = ids
                    };
                }).ToList();

                return new
                {
                    ok = true,
                    supported = true,
                    totalCount = warnings.Count,
                    distinctGroups = grouped.Count,
                    grouped = groupedOut,
                    sample = sampleOut
                };
            }, "get_warnings");
        }

        /// <summary>
        /// Mutable per-description tally, filled during the single pass over the warnings and
        /// projected into the output afterwards.
        /// </summary>
        private class GroupAccumulator
        {
            public string Description;
            public string Severity;
            public int Count;
            public List<long> AffectedIds = new List<long>();
        }

        private static string TrySafe(Func<string> accessor)
        {
            // Any exception from the accessor yields null, which callers replace with their own
            // placeholders.
            try { return accessor() ?? null; } catch { return null; }
        }
    }
}
