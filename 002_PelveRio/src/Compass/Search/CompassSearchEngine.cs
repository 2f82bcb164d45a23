/*
 * Builds the palette's result list for a query and the active chip. An empty or whitespace query
 * lists pinned actions and then recent ones from the persisted store, looked up in the catalog,
 * with zero counts and no chip bar. A non-empty query runs each catalog action through the
 * availability and configuration checks and then fuzzy matching. Every match is tallied into its
 * bucket before the chip discards other buckets, and kept matches get a usage boost, are sorted by
 * score and are cut to the configured maximum. An "Ask Pilot" row may be appended when the All
 * chip is active.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Catalog;
using PelveRio.Compass.Persistence;
using PelveRio.Compass.UI;

namespace PelveRio.Compass.Search
{
    /// <summary>
    /// Palette search result: ranked rows plus the per-bucket counts (from the current query) and
    /// a flag telling the window whether to show the filter chip bar this query.
    /// </summary>
    internal sealed class CompassSearchResult
    {
        /// <summary>
        /// The bucket counts take every match, whatever the active chip, so each chip can show its
        /// count while another is selected.
        /// </summary>
        public int CommandsCount;
        public int AddinsCount;
        public int VelmetixCount;
        public int ViewsCount;
        public int SheetsCount;
        public int SchedulesCount;
        public int TotalCount;
        /// <summary>
        /// True only when the query matched at least one counted action; it stays false on the
        /// empty-query path.
        /// </summary>
        public bool ShowChips;
        public List<CompassResultRow> Rows = new List<CompassResultRow>();
    }

    /// <summary>
    /// Runs a CompassFilter-aware fuzzy search (via FuzzyMatcher) over the loaded catalog and
    /// produces ranked result rows. The caller passes the active filter chosen via the chip bar.
    /// </summary>
    internal sealed class CompassSearchEngine
    {
        /// <summary>
        /// The query may be null or padded. The filter narrows only the ranked rows, never the
        /// counts.
        /// </summary>
        public CompassSearchResult Search(string query, CompassFilter filter)
        {
            var cfg = CompassConfig.Current;
            var actions = CompassIndex.Instance.All;
            var result = new CompassSearchResult();
            string q = (query ?? "").Trim();

            if (q.Length == 0)
            {
                // Empty-query path: the chip filter is not applied here, and nothing is scored.
                var store = CompassRecentStore.Instance;
                var pinned = store.GetPinned();
                var recent = store.GetRecent(cfg.MaxResults);
                if (pinned.Count == 0 && recent.Count == 0)
                {
                    // First run, nothing persisted: show an empty list.
                    return result;
                }

                // Map index once so Pinned/Recent beat a full rescan.
                var byId = new System.Collections.Generic.Dictionary<string, CompassAction>(System.StringComparer.Ordinal);
                // The first action with a given Id wins, and later duplicates are ignored.
                foreach (var a in actions)
                    if (!byId.ContainsKey(a.Id))
                        byId[a.Id] = a;

                // This keeps an action that is already shown as pinned from appearing again among
                // the recent rows.
                var shown = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                // Pinned first
                foreach (var p in pinned)
                {
                    CompassAction a;
                    // Pinned ids missing from the catalog or rejected by PassesFilter are skipped
                    // without a row.
                    if (byId.TryGetValue(p.Id, out a) && PassesFilter(a, cfg))
                    {
                        result.Rows.Add(new CompassResultRow(a) { ShowPin = true, IsPinned = true });
                        shown.Add(p.Id);
                    }
                }
                // The cap limits only recent rows, so pinned rows come on top: with MaxResults 10
                // and 3 pinned, up to 13 rows can appear.
                int cap = cfg.MaxResults;
                foreach (var r in recent)
                {
                    if (shown.Contains(r.Id)) continue;
                    CompassAction a;
                    if (byId.TryGetValue(r.Id, out a) && PassesFilter(a, cfg))
                    {
                        result.Rows.Add(new CompassResultRow(a) { ShowPin = true, IsPinned = false });
                        shown.Add(r.Id);
                        // The decrement comes before the test, so with a cap of 10 the tenth added
                        // recent row brings it to 0 and ends the loop.
                        if (--cap <= 0) break;
                    }
                }
                return result;
            }

            // FuzzyMatcher compares characters exactly, so it is given the lowercased query.
            string ql = q.ToLowerInvariant();
            var store2 = CompassRecentStore.Instance;
            var scored = new List<KeyValuePair<int, CompassAction>>();
            foreach (var a in actions)
            {
                int score;
                List<int> idx;
                // PassesFilter runs first, so unavailable or disabled kinds are neither matched
                // nor counted.
                if (!PassesFilter(a, cfg) || !FuzzyMatcher.Match(ql, a, out score, out idx))
                    continue;
                // Counting comes before the chip check below, so the counts cover the whole query.
                // PilotFallback maps to All, which has no case here and is not counted.
                var bucket = Bucket(a.Kind);
                switch (bucket)
                {
                    case CompassFilter.Commands: result.CommandsCount++; break;
                    case CompassFilter.Addins: result.AddinsCount++; break;
                    case CompassFilter.Velmetix: result.VelmetixCount++; break;
                    case CompassFilter.Views: result.ViewsCount++; break;
                    case CompassFilter.Sheets: result.SheetsCount++; break;
                    case CompassFilter.Schedules: result.SchedulesCount++; break;
                }

                if (filter != CompassFilter.All && bucket != filter)
                    continue;

                // BoostFor's value is truncated by the int cast and added only for rows that pass
                // the chip.
                score += (int)store2.BoostFor(a.Id);
                scored.Add(new KeyValuePair<int, CompassAction>(score, a));
            }

            result.TotalCount = result.CommandsCount + result.AddinsCount + result.VelmetixCount
                              + result.ViewsCount + result.SheetsCount + result.SchedulesCount;
            result.ShowChips = result.TotalCount > 0;

            // Sorts by descending score. List.Sort is not stable, so equal scores may come out in
            // any order.
            scored.Sort((x, y) => y.Key.CompareTo(x.Key));

            int count = Math.Min(cfg.MaxResults, scored.Count);
            for (int i = 0; i < count; i++)
                result.Rows.Add(new CompassResultRow(scored[i].Value));

            // The Pilot row is added after the cut to MaxResults, so it can make one row more than
            // the maximum.
            if (filter == CompassFilter.All && cfg.IncludePilotFallback)
            {
                // Offer "Ask Pilot" in show-always mode, or when nothing else matched.
                if (cfg.ShowPilotRowAlways || result.Rows.Count == 0)
                    result.Rows.Add(new CompassResultRow(PilotAction(q)));
            }

            return result;
        }

        /// <summary>
        /// Unknown kinds fall into the Commands bucket.
        /// </summary>
        private static CompassFilter Bucket(CompassActionKind k)
        {
            switch (k)
            {
                case CompassActionKind.RevitCommand: return CompassFilter.Commands;
                case CompassActionKind.AddinCommand: return CompassFilter.Addins;
                case CompassActionKind.VelmetixCommand: return CompassFilter.Velmetix;
                case CompassActionKind.View: return CompassFilter.Views;
                case CompassActionKind.Sheet: return CompassFilter.Sheets;
                case CompassActionKind.Schedule: return CompassFilter.Schedules;
                case CompassActionKind.PilotFallback: return CompassFilter.All;
                default: return CompassFilter.Commands;
            }
        }

        /// <summary>
        /// The document-context availability check comes first and overrides the config switches.
        /// Kinds not listed, such as PilotFallback, always pass.
        /// </summary>
        private static bool PassesFilter(CompassAction a, CompassConfig cfg)
        {
            if (!CompassDocContext.IsAvailable(a.AvailabilityClassName)) return false;
            switch (a.Kind)
            {
                case CompassActionKind.RevitCommand: return cfg.IncludeNativeCommands;
                case CompassActionKind.AddinCommand: return cfg.IncludeAddinCommands;
                case CompassActionKind.VelmetixCommand: return cfg.IncludeVelmetixCommands;
                case CompassActionKind.View:
                case CompassActionKind.Sheet:
                case CompassActionKind.Schedule: return cfg.IncludeNavigation;
                default: return true;
            }
        }

        /// <summary>
        /// Builds an action that is not in the catalog. Its CommandId carries the trimmed query
        /// text rather than a command id.
        /// </summary>
        private static CompassAction PilotAction(string query)
        {
            return new CompassAction
            {
                Kind = CompassActionKind.PilotFallback,
                Id = "pilot:ask",
                Title = "Ask Pilot: " + query,
                Breadcrumb = "Send this question to Pilot Chat",
                KindBadge = "AI",
                IconKey = "pilot_chat",
                CommandId = query
            };
        }
    }
}
