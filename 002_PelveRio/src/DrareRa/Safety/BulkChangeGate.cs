using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareRa.Safety
{
    /// <summary>
    /// The gate and preview for a write that can quietly change a lot of data.
    ///
    /// Above a threshold a write reports what it is about to touch, makes no
    /// change, and applies only when asked again with confirm=true.
    ///
    /// Confirmation is a property of the request and never of the configuration —
    /// there is no setting under which a large write goes through unasked.
    /// </summary>
    public static class BulkChangeGate
    {
        public const int DefaultThreshold = 25;

        public static bool NeedsConfirmation(int affectedCount, bool confirm, int threshold = DefaultThreshold)
        {
            if (confirm) return false;
            // Zero or negative falls back to 25, so no threshold value switches the gate off.
            if (threshold <= 0) threshold = DefaultThreshold;
            // The threshold itself needs confirmation: with the default, 25 does and 24 does not.
            return affectedCount >= threshold;
        }

        public static object Refuse(string action, int affectedCount, string what, object preview = null)
        {
            // Only exactly one is singular; zero reads "0 items".
            string noun = affectedCount == 1 ? "item" : "items";
            return new
            {
                ok = false,
                needs_confirmation = true,
                confirmation_required = true,
                action,
                affected_count = affectedCount,
                what,
                preview,
                summary = "Refused: this would change " + affectedCount + " " + noun
                          + (string.IsNullOrEmpty(what) ? "." : " — " + what + "."),
                next = "Review the preview, then call " + action
                       + " again with confirm=true to apply it. Nothing has been changed."
            };
        }

        /// <summary>
        /// Groups the values a write is about to overwrite, most common first.
        /// </summary>
        public static object Summarise(IEnumerable<string> currentValues, int topN = 5)
        {
            if (currentValues == null) return null;
            if (topN <= 0) topN = 5;

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int considered = 0;
            foreach (var raw in currentValues)
            {
                // Blank values are grouped as "(empty)" and others trimmed, so " a" and "a" count
                // together; case still separates them.
                var key = string.IsNullOrWhiteSpace(raw) ? "(empty)" : raw.Trim();
                int c;
                counts[key] = counts.TryGetValue(key, out c) ? c + 1 : 1;
                considered++;
            }
            // An empty sequence returns null, the same as null input.
            if (considered == 0) return null;

            // Ties go in ordinal key order so the ranking is stable.
            var ranked = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            var topValues = ranked.Take(topN)
                .Select(kv => (object)new { value = kv.Key, machines = kv.Value })
                .ToList();
            // For a, a, a, b, c with topN 2: a 3 and b 1 are shown, others is 1 and others_count
            // is 1.
            int shown = ranked.Take(topN).Sum(kv => kv.Value);

            return new
            {
                distinct_values = ranked.Count,
                considered,
                top_values = topValues,
                others = ranked.Count > topN ? ranked.Count - topN : 0,
                others_count = considered - shown
            };
        }
    }
}
