using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Tracks cumulative LLM spend per provider per calendar day, so the UI can
    /// show what was spent today, this month and over the lifetime of the install.
    ///
    /// Persisted as <c>spending.json</c> in the Pilot config directory. One file the whole
    /// install shares (like the prompts file). Atomic save via temp + rename.
    ///
    /// Each call into Record() bumps the (provider, day) bucket. Aggregations
    /// (today/month/lifetime) are computed on demand from the bucket map.
    /// </summary>
    internal sealed class SpendingTracker
    {
        private const string FileName = "spending.json";
        private const int CurrentVersion = 1;

        private static readonly Lazy<SpendingTracker> _instance =
            new Lazy<SpendingTracker>(() => new SpendingTracker());

        public static SpendingTracker Instance => _instance.Value;

        private readonly object _lock = new object();
        private SpendingFile _file;
        private bool _loadFailed;
        private string _lastDailyAlertDay;
        private string _lastMonthlyAlertMonth;

        /// <summary>
        /// Fires when a spend threshold is crossed. Subscribers marshal to the
        /// UI thread; the tracker itself stays background-thread safe.
        /// </summary>
        public event Action<SpendAlert> AlertRaised;

        private SpendingTracker()
        {
            // A load failure gives an empty record that is never saved, so the file on disk is
            // left as it was.
            var loaded = LoadOrCreate();
            _loadFailed = loaded == null;
            _file = loaded ?? new SpendingFile();
        }

        /// <summary>
        /// Add a cost to today's running total for the given provider. Returns
        /// the updated today-total for that provider so callers can update UI
        /// without a second call.
        /// </summary>
        /// <param name="providerId">e.g. "anthropic" / "openai" / "google".</param>
        /// <param name="dollars">USD cost from the API. &lt; 0 is clamped to 0.</param>
        /// <param name="totalTokens">in + out tokens for the turn.</param>
        public double Record(string providerId, double dollars, int totalTokens)
        {
            // A blank provider id is not recorded and returns 0.
            if (string.IsNullOrWhiteSpace(providerId)) return 0;
            if (dollars < 0) dollars = 0;
            if (totalTokens < 0) totalTokens = 0;
            // The key is local time in invariant culture, so days roll at local midnight whatever
            // the UI culture is.
            var today = TodayKey();
            double todayTotal;
            lock (_lock)
            {
                if (_file == null) _file = new SpendingFile();
                if (_file.Days == null)
                    _file.Days = new Dictionary<string, Dictionary<string, ProviderBucket>>();
                if (!_file.Days.TryGetValue(today, out var byProvider))
                {
                    // Provider ids ignore case in dictionaries created here, so "OpenAI" and
                    // "openai" share a bucket.
                    byProvider = new Dictionary<string, ProviderBucket>(StringComparer.OrdinalIgnoreCase);
                    _file.Days[today] = byProvider;
                }
                if (!byProvider.TryGetValue(providerId, out var bucket))
                {
                    bucket = new ProviderBucket();
                    byProvider[providerId] = bucket;
                }
                // Token and turn counts are stored but never read by the aggregations below.
                bucket.Usd += dollars;
                bucket.Tokens += totalTokens;
                bucket.Turns += 1;
                todayTotal = bucket.Usd;
                Save();
            }
            // Called after releasing the lock; CheckThresholds takes it again to read a consistent
            // snapshot of the totals.
            CheckThresholds(providerId, today);
            return todayTotal;
        }

        /// <summary>Today's USD running total for one provider.</summary>
        public double GetToday(string providerId)
        {
            if (string.IsNullOrWhiteSpace(providerId)) return 0;
            lock (_lock)
            {
                if (_file?.Days == null) return 0;
                var today = TodayKey();
                if (!_file.Days.TryGetValue(today, out var byProvider)) return 0;
                if (byProvider.TryGetValue(providerId, out var bucket))
                    return bucket.Usd;
                return 0;
            }
        }

        /// <summary>This calendar month's USD total for one provider (sum of per-day buckets in YYYY-MM).</summary>
        public double GetMonth(string providerId)
        {
            if (string.IsNullOrWhiteSpace(providerId)) return 0;
            // The trailing "-" limits matches to day keys ("yyyy-MM-dd") within this month.
            var monthPrefix = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + "-";
            double total = 0;
            lock (_lock)
            {
                if (_file?.Days == null) return 0;
                foreach (var kvp in _file.Days)
                {
                    if (!kvp.Key.StartsWith(monthPrefix, StringComparison.Ordinal)) continue;
                    if (kvp.Value.TryGetValue(providerId, out var bucket))
                        total += bucket.Usd;
                }
            }
            return total;
        }

        /// <summary>Lifetime USD total for one provider (all buckets summed).</summary>
        public double GetLifetime(string providerId)
        {
            if (string.IsNullOrWhiteSpace(providerId)) return 0;
            double total = 0;
            lock (_lock)
            {
                if (_file?.Days == null) return 0;
                foreach (var byProvider in _file.Days.Values)
                {
                    if (byProvider.TryGetValue(providerId, out var bucket))
                        total += bucket.Usd;
                }
            }
            return total;
        }

        /// <summary>Reset all data. UI-driven; no confirmation at this layer.</summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _file = new SpendingFile();
                Save();
            }
        }

        /// <summary>Read the current alert thresholds.</summary>
        public SpendAlertSettings GetAlertSettings()
        {
            lock (_lock)
            {
                // Returns the stored instance, not a copy.
                return _file?.Alerts ?? new SpendAlertSettings();
            }
        }

        /// <summary>Replace the alert thresholds and persist. Null resets to no alerts.</summary>
        public void SetAlertSettings(SpendAlertSettings settings)
        {
            lock (_lock)
            {
                if (_file == null) _file = new SpendingFile();
                _file.Alerts = settings ?? new SpendAlertSettings();
                Save();
            }
        }

        private void CheckThresholds(string providerId, string day)
        {
            SpendAlertSettings alerts;
            double todayCombined, monthCombined;
            string monthKey;
            lock (_lock)
            {
                alerts = _file?.Alerts;
                // Both thresholds start null in default settings, so no alert fires until one is
                // set.
                if (alerts == null) return;
                // Daily check: sum across ALL providers for today.
                todayCombined = 0;
                // The daily total covers every provider for the day, not only the one just
                // recorded.
                if (_file.Days != null && _file.Days.TryGetValue(day, out var byProvider))
                    foreach (var b in byProvider.Values) todayCombined += b.Usd;
                // Monthly check: sum across all buckets in the current month.
                monthKey = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                monthCombined = 0;
                if (_file.Days != null)
                {
                    var prefix = monthKey + "-";
                    foreach (var kvp in _file.Days)
                        if (kvp.Key.StartsWith(prefix, StringComparison.Ordinal))
                            foreach (var b in kvp.Value.Values) monthCombined += b.Usd;
                }
            }

            // At most one daily alert per day key. The marker lives only in memory, so after a
            // restart a limit already exceeded fires again on the next Record. The reported
            // provider is the one whose call crossed the threshold.
            if (alerts.DailyUsd.HasValue && todayCombined >= alerts.DailyUsd.Value
                && _lastDailyAlertDay != day)
            {
                _lastDailyAlertDay = day;
                try { AlertRaised?.Invoke(new SpendAlert(SpendAlertKind.Daily, todayCombined, alerts.DailyUsd.Value, providerId)); }
                catch { }
            }
            // Same once-per-month rule, keyed on "yyyy-MM".
            if (alerts.MonthlyUsd.HasValue && monthCombined >= alerts.MonthlyUsd.Value
                && _lastMonthlyAlertMonth != monthKey)
            {
                _lastMonthlyAlertMonth = monthKey;
                // Handler exceptions are swallowed so Record still returns its total.
                try { AlertRaised?.Invoke(new SpendAlert(SpendAlertKind.Monthly, monthCombined, alerts.MonthlyUsd.Value, providerId)); }
                catch { }
            }
        }

        // ── File I/O ──────────────────────────────────────────────────────────

        public static string GetFilePath()
        {
            return Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);
        }

        private static SpendingFile LoadOrCreate()
        {
            try
            {
                var path = GetFilePath();
                if (!File.Exists(path)) return new SpendingFile();
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return new SpendingFile();
                var parsed = JsonConvert.DeserializeObject<SpendingFile>(json);
                if (parsed == null) return new SpendingFile();
                if (parsed.Days == null) parsed.Days = new Dictionary<string, Dictionary<string, ProviderBucket>>();
                // Older files without "alerts" get empty settings, meaning no alerts.
                if (parsed.Alerts == null) parsed.Alerts = new SpendAlertSettings();
                return parsed;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("SpendingTracker: load failed (" + ex.Message + "); starting fresh.");
                return null;
            }
        }

        private void Save()
        {
            if (_loadFailed) return;
            try
            {
                _file.Version = CurrentVersion;
                var path = GetFilePath();
                var json = JsonConvert.SerializeObject(_file, Formatting.Indented);
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json);
                // File.Move throws if the target exists, so an existing file is swapped in place
                // with File.Replace and spending.json is never absent.
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("SpendingTracker: save failed (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Keys use "yyyy-MM-dd" so the month prefix match in GetMonth and CheckThresholds works.
        /// </summary>
        private static string TodayKey()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // ── Internal types ────────────────────────────────────────────────────

        private sealed class SpendingFile
        {
            [JsonProperty("version")]
            public int Version { get; set; } = CurrentVersion;
            [JsonProperty("alerts")]
            public SpendAlertSettings Alerts { get; set; } = new SpendAlertSettings();
            /// <summary>Local day key ("YYYY-MM-DD") -> provider id -> running totals.</summary>
            [JsonProperty("days")]
            public Dictionary<string, Dictionary<string, ProviderBucket>> Days { get; set; }
                = new Dictionary<string, Dictionary<string, ProviderBucket>>();
        }

        private sealed class ProviderBucket
        {
            [JsonProperty("usd")]
            public double Usd { get; set; }
            [JsonProperty("tokens")]
            public int Tokens { get; set; }
            [JsonProperty("turns")]
            public int Turns { get; set; }
        }
    }

    /// <summary>
    /// Threshold settings persisted alongside spend totals. Stored
    /// inside <c>spending.json</c> under an "alerts" key (one file the
    /// whole feature shares). Null thresholds disable that alert.
    /// </summary>
    internal sealed class SpendAlertSettings
    {
        [JsonProperty("dailyUsd")]
        public double? DailyUsd { get; set; }
        [JsonProperty("monthlyUsd")]
        public double? MonthlyUsd { get; set; }
    }

    /// <summary>
    /// Event payload fired by <see cref="SpendingTracker.AlertRaised"/> when a
    /// threshold is crossed. Subscribers handle UI/logging — the tracker
    /// stays decoupled from any specific notification surface.
    /// </summary>
    internal sealed class SpendAlert
    {
        public SpendAlertKind Kind { get; }
        public double CurrentUsd { get; }
        public double ThresholdUsd { get; }
        public string ProviderId { get; }
        public SpendAlert(SpendAlertKind kind, double currentUsd, double thresholdUsd, string providerId)
        {
            Kind = kind;
            CurrentUsd = currentUsd;
            ThresholdUsd = thresholdUsd;
            ProviderId = providerId;
        }
    }

    internal enum SpendAlertKind
    {
        Daily,
        Monthly,
    }
}
