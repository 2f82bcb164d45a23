/*
 * Turns check diagnostics into a 0 to 100 health score. Each counted check maps its issue count n
 * through 100 / (1 + n / Half), using a weight and Half from a per-id table or a severity
 * fallback. The overall score is the weighted average of these values. Evaluate also returns one
 * line per counted check with its rounded score and its share of the gap to 100, sorted worst
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.ModelDoctor.Core
{
    public static class HealthScore
    {
        // Per-check weight (importance) and Half half-score (how much one hit hurts).
        private sealed class Profile
        {
            /// <summary>
            /// Weight sets how much the check moves the average; Half is the count at which its own
            /// score reaches 50.
            /// </summary>
            public double Weight;
            public double Half;
            public Profile(double weight, double half) { Weight = weight; Half = half; }
        }

        /// <summary>
        /// Lookup is by exact, case-sensitive id.
        /// </summary>
        private static readonly Dictionary<string, Profile> Profiles = BuildProfiles();

        /// <summary>
        /// Example: 5 CAD imports (Half 5) score 50, while 5 unused items (Half 2000) still score
        /// about 99.8.
        /// </summary>
        private static Dictionary<string, Profile> BuildProfiles()
        {
            // Hard structural caps have a small half; cosmetic / scale-normal volume gets a larger
            // half so small counts barely dent the score; exploration stays unscored (ScoreExempt).
            return new Dictionary<string, Profile>(StringComparer.Ordinal)
            {
                { "warnings",                 new Profile(3.0,  150.0) },
                { "duplicate_types",          new Profile(2.0,   15.0) },
                { "unused",                   new Profile(1.5, 2000.0) },
                { "cad_imports",              new Profile(1.5,    5.0) },
                { "parameter_health",         new Profile(1.0,   20.0) },
                { "in_place_families",        new Profile(1.0,   25.0) },
                { "unplaced_rooms",           new Profile(1.0,   10.0) },
                { "views_unplaced",           new Profile(1.0,  300.0) },
                { "views_no_template",        new Profile(0.75, 250.0) },
                { "empty_sheets",             new Profile(0.75,    8.0) },
                { "naming",                   new Profile(0.5,   30.0) },
                { "unused_view_templates",    new Profile(0.5,   15.0) }
            };
        }

        // Fallback by severity for checks not in the table (defensive for future additions).
        private static Profile DefaultFor(DiagnosticSeverity severity)
        {
            // Error has no case of its own and takes the default profile.
            switch (severity)
            {
                case DiagnosticSeverity.Critical: return new Profile(3.0,   20.0);
                case DiagnosticSeverity.Warning:  return new Profile(2.0,   50.0);
                case DiagnosticSeverity.Cleanup:  return new Profile(1.0,  300.0);
                default:                          return new Profile(0.5,   50.0);   // Info
            }
        }

        private static Profile ProfileFor(Diagnostic d)
        {
            // A null diagnostic or an unknown id falls back to the severity profile, with null
            // treated as Info.
            if (d != null && !string.IsNullOrEmpty(d.Id) && Profiles.TryGetValue(d.Id, out var p)) return p;
            return DefaultFor(d != null ? d.Severity : DiagnosticSeverity.Info);
        }

        // A check counts when it ran cleanly and isn't exploration-only.
        private static bool Counts(Diagnostic d)
            => d != null && d.Supported && !d.HasError && !d.ScoreExempt;

        /// <summary>0..100, higher is healthier. Weighted average of per-check scores.</summary>
        public static int Compute(IEnumerable<Diagnostic> diagnostics) => Evaluate(diagnostics).Score;

        public static HealthScoreResult Evaluate(IEnumerable<Diagnostic> diagnostics)
        {
            var result = new HealthScoreResult();
            // A null sequence returns the result object without filling it.
            if (diagnostics == null) return result;

            double totalWeight = 0.0, weightedSum = 0.0;
            var lines = new List<HealthScoreLine>();
            foreach (var d in diagnostics)
            {
                if (!Counts(d)) continue;                        // skip errored / informational / exempt
                var p = ProfileFor(d);
                // A negative count is treated as zero and a non-positive Half as 1, so the
                // division below is always defined.
                int n = d.Count < 0 ? 0 : d.Count;
                double half = p.Half <= 0.0 ? 1.0 : p.Half;
                // Example: cad_imports with 15 imports gives 100 / (1 + 3) = 25.
                double checkScore = 100.0 / (1.0 + (n / half));  // 0 issues -> 100, asymptotic decay
                if (checkScore > 100.0) checkScore = 100.0;
                if (checkScore < 0.0) checkScore = 0.0;
                totalWeight += p.Weight;
                weightedSum += p.Weight * checkScore;
                lines.Add(new HealthScoreLine
                {
                    Id = d.Id, Title = d.Title, Count = n, Weight = p.Weight,
                    CheckScore = (int)Math.Round(checkScore)
                });
            }
            result.ContributingChecks = lines.Count;
            // When no check counted, the score is 100 and Lines is left unassigned.
            if (totalWeight <= 0.0) { result.Score = 100; return result; }

            // Example: warnings at 100 (weight 3) and cad_imports at 50 (weight 1.5) give (300 +
            // 75) / 4.5 = 83.3, rounded to 83.
            double overall = weightedSum / totalWeight;          // 0..100
            result.Score = Clamp((int)Math.Round(overall));
            // Each line's loss points = its weighted contribution to the overall gap.
            foreach (var l in lines)
            {
                // Impact uses the rounded CheckScore; in the example above, cad_imports loses 1.5
                // * 50 / 4.5 = 16.7, shown as 17.
                double impact = l.Weight * (100 - l.CheckScore) / totalWeight;
                l.Impact = (int)Math.Round(impact);
            }
            result.Lines = lines
                .OrderByDescending(l => l.Impact)            // biggest hit first
                .ThenBy(l => l.CheckScore)
                .ToList();
            return result;
        }

        private static int Clamp(int v) => v < 0 ? 0 : (v > 100 ? 100 : v);
    }
}
