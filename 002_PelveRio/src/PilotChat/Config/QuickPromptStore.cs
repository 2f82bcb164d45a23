using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Process-wide singleton store for the saved-prompts / library feature.
    /// Lives alongside <c>pilot.config.json</c> in the Pilot config directory
    /// as <c>quickprompts.json</c>.
    ///
    /// Shape:
    ///   - Per-item fields: id, title, icon, promptText, tags[] (user-only), createdAt, updatedAt, useCount.
    ///   - Global state: recentBuffer (last ~30 unsaved prompts, signal for the
    ///     "promote to save" wand).
    ///
    /// Concurrency: guarded by a single lock. Save is atomic (temp-file + rename).
    /// Failures degrade silently to an empty store rather than throwing into the UI.
    /// </summary>
    internal sealed class QuickPromptStore
    {
        // ── File ────────────────────────────────────────────────────────────

        private const string FileName = "quickprompts.json";
        private const int CurrentVersion = 1;
        private const int RecentBufferMax = 30;

        // ── Singleton ───────────────────────────────────────────────────────

        private static readonly Lazy<QuickPromptStore> _instance =
            new Lazy<QuickPromptStore>(() => new QuickPromptStore());

        public static QuickPromptStore Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Fires after any mutation that changes the visible prompt set
        /// (add, update, delete, useCount bump). Subscribers can use this to
        /// invalidate caches or update other UI surfaces.
        /// Marshaling to UI thread is the subscriber's responsibility.
        /// </summary>
        public event Action PromptsChanged;

        // ── State ───────────────────────────────────────────────────────────

        private readonly object _lock = new object();
        private StoreFile _file;
        private bool _loadFailed;

        private QuickPromptStore()
        {
            // A load failure gives an empty in-memory store that is never saved, so the file on
            // disk is left as it was.
            var loaded = LoadOrCreate();
            _loadFailed = loaded == null;
            _file = loaded ?? new StoreFile();
            // Seed starters whenever the loaded library has no prompts.
            if (!_loadFailed && (_file.Prompts == null || _file.Prompts.Count == 0))
            {
                // SeedStarters may already save on the provider path; the Save below then writes
                // the same content again.
                SeedStarters();
                Save();
            }
        }

        // ── Accessors ───────────────────────────────────────────────────────

        /// <summary>Return every prompt. Snapshot is fresh; safe to enumerate from any thread.</summary>
        public List<QuickPrompt> ListAll()
        {
            lock (_lock)
            {
                return _file.Prompts?.ToList() ?? new List<QuickPrompt>();
            }
        }

        public QuickPrompt Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                return _file.Prompts?.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
            }
        }

        // ── Mutations ───────────────────────────────────────────────────────

        public void Add(QuickPrompt prompt)
        {
            if (prompt == null) return;
            lock (_lock)
            {
                if (_file.Prompts == null) _file.Prompts = new List<QuickPrompt>();
                _file.Prompts.Add(prompt);
                Save();
            }
            // The event is raised after the lock is released, so a slow handler never holds up
            // other threads using the store.
            FirePromptsChanged();
        }

        public void Update(QuickPrompt prompt)
        {
            if (prompt == null || string.IsNullOrEmpty(prompt.Id)) return;
            lock (_lock)
            {
                if (_file.Prompts == null) return;
                var idx = _file.Prompts.FindIndex(p => string.Equals(p.Id, prompt.Id, StringComparison.Ordinal));
                if (idx < 0) return;
                // The caller's object replaces the stored one whole, so any field the caller left
                // unset is lost, not merged.
                prompt.UpdatedAt = DateTime.Now;
                _file.Prompts[idx] = prompt;
                Save();
            }
            FirePromptsChanged();
        }

        public void Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                if (_file.Prompts == null) return;
                _file.Prompts.RemoveAll(p => string.Equals(p.Id, id, StringComparison.Ordinal));
                // Saves and raises PromptsChanged even when no prompt matched the id.
                Save();
            }
            FirePromptsChanged();
        }

        /// <summary>Raises PromptsChanged, swallowing subscriber exceptions.</summary>
        private void FirePromptsChanged()
        {
            try { PromptsChanged?.Invoke(); } catch { /* defensive */ }
        }

        /// <summary>
        /// Bump useCount on selection + stamp updatedAt. No-op if unknown id.
        /// </summary>
        public void NoteUse(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                var p = _file.Prompts?.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                if (p == null) return;
                p.UseCount++;
                p.UpdatedAt = DateTime.Now;
                Save();
            }
            FirePromptsChanged();
        }

        // ── Tag aggregation ─────────────────────────────────────────────────

        public List<string> ListAllTags()
        {
            lock (_lock)
            {
                if (_file.Prompts == null) return new List<string>();
                return _file.Prompts
                    .Where(p => p.Tags != null)
                    .SelectMany(p => p.Tags)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().ToLowerInvariant())
                    .Distinct()
                    .OrderBy(t => t)
                    .ToList();
            }
        }

        // ── Recent buffer (unsaved prompt history) ──────────────────────────

        /// <summary>
        /// Records a sent prompt in the recent buffer.
        /// Dedupe by exact-text so a re-typed prompt doesn't bloat the buffer.
        /// Trim to RecentBufferMax (30), oldest first eviction.
        /// </summary>
        public void RecordRecent(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var trimmed = text.Trim();
            // Guard against pathologically long prompts (50KB pasted document)
            // bloating the JSON file. Cap at 500 chars before storing.
            if (trimmed.Length > 500) trimmed = trimmed.Substring(0, 500);
            lock (_lock)
            {
                if (_file.Recent == null) _file.Recent = new List<RecentPromptEntry>();
                // The match ignores case. "Hello" then "hello" keeps the first text and only
                // refreshes its timestamp; the entry keeps its list position.
                var existing = _file.Recent.FirstOrDefault(r =>
                    string.Equals(r.Text, trimmed, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Timestamp = DateTime.Now;
                }
                else
                {
                    _file.Recent.Insert(0, new RecentPromptEntry
                    {
                        Text = trimmed,
                        Timestamp = DateTime.Now,
                    });
                    // New entries go in at index 0 and removal is from the end. A 31st entry
                    // evicts the oldest-inserted one, even if it was used recently.
                    while (_file.Recent.Count > RecentBufferMax)
                        _file.Recent.RemoveAt(_file.Recent.Count - 1);
                }
                Save();
            }
        }

        public List<RecentPromptEntry> ListRecent(int maxCount = 20)
        {
            lock (_lock)
            {
                if (_file.Recent == null) return new List<RecentPromptEntry>();
                // Sorted by Timestamp because re-used entries keep their original list position.
                return _file.Recent
                    .OrderByDescending(r => r.Timestamp)
                    .Take(maxCount)
                    .ToList();
            }
        }

        /// <summary>
        /// Count how many times <paramref name="text"/> appears in the recent
        /// buffer (case-insensitive exact match after trim).
        /// </summary>
        public int CountRecentMatches(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var trimmed = text.Trim();
            lock (_lock)
            {
                if (_file.Recent == null) return 0;
                // RecordRecent keeps one entry per text, so this is 0 or 1 for a buffer it built.
                // Text here is not capped at 500 chars.
                return _file.Recent.Count(r =>
                    string.Equals(r.Text, trimmed, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// True if any saved prompt's PromptText is exactly equal to
        /// <paramref name="candidateText"/> (case-insensitive, trimmed).
        /// </summary>
        public bool HasSavedPromptMatching(string candidateText)
        {
            if (string.IsNullOrWhiteSpace(candidateText)) return false;
            var trimmed = candidateText.Trim();
            lock (_lock)
            {
                if (_file.Prompts == null) return false;
                // Stored prompt text is trimmed before comparing; null counts as empty.
                return _file.Prompts.Any(p =>
                    string.Equals((p.PromptText ?? "").Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
            }
        }

        // ── File I/O ────────────────────────────────────────────────────────

        public static string GetFilePath()
        {
            return Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);
        }

        private static StoreFile LoadOrCreate()
        {
            try
            {
                var path = GetFilePath();
                if (!File.Exists(path))
                {
                    return new StoreFile();
                }
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new StoreFile();
                }
                var parsed = JsonConvert.DeserializeObject<StoreFile>(json);
                if (parsed == null) return new StoreFile();
                // A file missing these keys deserializes them as null; replacing them lets callers
                // skip null checks.
                if (parsed.Prompts == null) parsed.Prompts = new List<QuickPrompt>();
                if (parsed.Recent  == null) parsed.Recent  = new List<RecentPromptEntry>();
                return parsed;
            }
            catch (Exception ex)
            {
                // Includes malformed JSON. The constructor then keeps the file untouched.
                PilotLog.Warn("QuickPromptStore: load failed (" + ex.Message + "); starting fresh.");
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
                var serialized = JsonConvert.SerializeObject(_file, Formatting.Indented);
                var tempPath = path + ".tmp";
                // Writing to a temp file first leaves the old file intact if serialization or the
                // write fails.
                File.WriteAllText(tempPath, serialized);
                // File.Move throws if the target exists, so an existing file is swapped in place
                // with File.Replace and the main file is never absent.
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("QuickPromptStore: save failed (" + ex.Message + ").");
            }
        }

        // ── Starters — Revit-biased defaults ────────────────────────────────

        /// <summary>
        /// Pluggable starter source, used when the library is seeded.
        /// The provider returns a sequence of (Icon, Title, PromptText, Tags)
        /// tuples; the store converts to QuickPrompt with system-emitted
        /// CreatedAt + IsStarter fields.
        /// </summary>
        public static Func<IEnumerable<(string Icon, string Title, string PromptText, string[] Tags)>> StarterProvider { get; set; }

        private void SeedStarters()
        {
            var now = DateTime.Now;
            // n is passed by ref through every Make call, so each starter's times step one second.
            // With start t: first created t, updated t+1; second created t+1, updated t+2.
            int n = 0;

            // If a StarterProvider is registered and yields items, use it.
            // Otherwise fall back to the hardcoded starters below.
            var provider = StarterProvider;
            if (provider != null)
            {
                try
                {
                    var seed = provider();
                    if (seed != null)
                    {
                        var items = new List<QuickPrompt>();
                        // The provider's sequence is enumerated inside the try. An exception
                        // partway through discards every item and falls back to the hardcoded
                        // list.
                        foreach (var s in seed)
                        {
                            items.Add(Make(s.Icon, s.Title, s.PromptText, s.Tags ?? new string[0],
                                ref now, ref n));
                        }
                        // An empty provider sequence also falls back to the hardcoded list.
                        if (items.Count > 0)
                        {
                            _file.Prompts = items;
                            Save();
                            return;
                        }
                    }
                }
                catch { /* fall through to hardcoded below */ }
            }

            // Hardcoded fallback.
            _file.Prompts = new List<QuickPrompt>
            {
                Make("🔍", "Active view summary",
                    "Summarize what's in the active view: list categories with their element counts, the view name, and the level it's associated with.",
                    new[] { "inspect" }, ref now, ref n),
                Make("⚠️", "Audit warnings",
                    "Are there any warnings in this model? Group them by type and tell me which ones are critical vs informational.",
                    new[] { "inspect", "qa" }, ref now, ref n),
                Make("📐", "List levels and elevations",
                    "List all levels in the project with their elevations, sorted from lowest to highest.",
                    new[] { "inspect" }, ref now, ref n),
                Make("📋", "Project info summary",
                    "Show project number, project name, client name, building name, and the total sheet count.",
                    new[] { "inspect", "report" }, ref now, ref n),
                Make("🏷️", "Bulk-set parameter on selection",
                    "Set the {{parameter}} parameter to {{value}} on every selected element. Report per-element success or failure.",
                    new[] { "edit" }, ref now, ref n),
                Make("🔢", "Find elements by parameter",
                    "Find every {{category}} where {{parameter}} {{operator}} {{value}}. Return the matching ids and a one-line summary.",
                    new[] { "inspect", "filter" }, ref now, ref n),
                Make("🚨", "Find unmarked elements",
                    "Find every {{category}} where the Mark parameter is empty. List their ids, type, and level.",
                    new[] { "qa" }, ref now, ref n),
                Make("🪟", "Door/window count by level",
                    "Summarize doors and windows: count by level, list type names with their counts.",
                    new[] { "report" }, ref now, ref n),
                Make("🧹", "Find duplicate type names",
                    "Find any element types in {{category}} that have suspiciously similar names (likely duplicates that should be merged).",
                    new[] { "qa", "cleanup" }, ref now, ref n),
                Make("📊", "Selected element parameters report",
                    "List all parameters on the currently selected element with their values and storage types. Highlight any read-only ones.",
                    new[] { "inspect" }, ref now, ref n),
            };
        }

        private static QuickPrompt Make(string icon, string title, string text, string[] tags,
            ref DateTime now, ref int n)
        {
            var p = new QuickPrompt
            {
                Id           = Guid.NewGuid().ToString("N"),
                Icon         = icon,
                Title        = title,
                PromptText   = text,
                Tags         = tags.Select(t => t.ToLowerInvariant()).ToList(),
                CreatedAt    = now.AddSeconds(n++),
                UpdatedAt    = now.AddSeconds(n),
                IsStarter    = true,
            };
            return p;
        }

        // ── Internal types ──────────────────────────────────────────────────

        private sealed class StoreFile
        {
            /// <summary>
            /// Initializers give a fresh StoreFile empty lists and the current version.
            /// </summary>
            [JsonProperty("version")]  public int Version { get; set; } = CurrentVersion;
            [JsonProperty("prompts")]  public List<QuickPrompt> Prompts { get; set; } = new List<QuickPrompt>();
            [JsonProperty("recent")]   public List<RecentPromptEntry> Recent { get; set; } = new List<RecentPromptEntry>();
        }
    }
}
