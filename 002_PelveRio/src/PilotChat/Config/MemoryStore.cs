using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Chat;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Persistent user memory the Pilot carries into every conversation — three layers:
    ///  - General: preferences, name, language, conventions ("I prefer metric", "answer in Turkish", "my discipline is MEP").
    ///  - Project: standing conventions for ONE project ("this project uses room names with the LV1 prefix", "client = ACME").
    ///  - Automatic: small facts the Pilot saves ITSELF when you tell it something worth keeping.
    ///    Capped length + a source tag so you can always tell them apart from ones you typed, and a token
    ///    budget so they can never crowd out the General/Project layers.
    /// Single JSON file (memory\store.json) under the Pilot config directory.
    /// Thread-safe (lock around reads + writes), reload-from-disk-on-mutate so two PelveRio processes
    /// don't trample each other's writes.
    /// </summary>
    internal sealed class MemoryStore
    {
        /// <summary>
        /// Lazy gives one shared store per process, built on first access, so the constructor's
        /// disk load happens at most once.
        /// </summary>
        private static readonly Lazy<MemoryStore> _instance = new Lazy<MemoryStore>(() => new MemoryStore());
        public static MemoryStore Instance => _instance.Value;

        /// <summary>Soft budget for the General layer (chars/4 ≈ tokens). Over it, the oldest AUTOMATIC items are
        /// evicted first — a user-written memory is never dropped behind their back.</summary>
        private const int GeneralBudgetTokens = 400;
        /// <summary>Soft budget for EACH project layer.</summary>
        private const int ProjectBudgetTokens = 800;
        /// <summary>Hard cap on one automatic memory. They are meant to be a sentence of fact, not a paragraph.</summary>
        public const int MaxAutoTextLength = 160;

        private readonly object _lock = new object();
        private List<MemoryItem> _items = new List<MemoryItem>();

        /// <summary>File mtime (UTC) as of our last load/save — the reload check compares against this.</summary>
        private DateTime _loadedStampUtc = DateTime.MinValue;

        /// <summary>
        /// Private so every caller goes through Instance and sees the same list and file stamp.
        /// </summary>
        private MemoryStore()
        {
            Load();
        }

        public List<MemoryItem> GetAll()
        {
            // Reload runs outside the lock because Load takes the lock itself only to swap the
            // list.
            ReloadIfChanged();
            // A copy is returned so callers can enumerate while another thread adds or removes
            // items.
            lock (_lock) { return new List<MemoryItem>(_items); }
        }

        public List<MemoryItem> GetGeneral()
        {
            ReloadIfChanged();
            lock (_lock) { return _items.Where(i => i != null && i.Scope == MemoryScope.General).ToList(); }
        }

        public List<MemoryItem> GetForProject(string projectId)
        {
            // A blank project id matches nothing rather than items stored with a null ProjectId.
            if (string.IsNullOrWhiteSpace(projectId)) return new List<MemoryItem>();
            ReloadIfChanged();
            lock (_lock)
            {
                return _items
                    .Where(i => i != null
                                && i.Scope == MemoryScope.Project
                                && string.Equals(i.ProjectId, projectId, StringComparison.Ordinal))
                    .ToList();
            }
        }

        public MemoryItem AddGeneral(string text)
        {
            // Reloading before the append keeps another process's newer items; otherwise the Save
            // below would overwrite them with a stale list.
            ReloadIfChanged();
            var item = new MemoryItem
            {
                Id      = NewId(),
                Text    = (text ?? "").Trim(),
                Scope   = MemoryScope.General,
                Enabled = true
            };
            // User-typed text is kept verbatim apart from trimming, with no length cap, dedupe or
            // budget.
            lock (_lock) { _items.Add(item); }
            Save();
            return item;
        }

        public MemoryItem AddProject(string text, string projectId)
        {
            // Null tells the caller nothing was saved; a project memory without an id could never
            // be matched by GetForProject.
            if (string.IsNullOrWhiteSpace(projectId)) return null;
            ReloadIfChanged();
            var item = new MemoryItem
            {
                Id        = NewId(),
                Text      = (text ?? "").Trim(),
                Scope     = MemoryScope.Project,
                ProjectId = projectId,
                Enabled   = true
            };
            lock (_lock) { _items.Add(item); }
            Save();
            return item;
        }

        // ---------------------------------------------------------------
        //  AUTOMATIC MEMORY — the Pilot saving ITSELF a small fact.
        //  Unlike AddGeneral/AddProject above (what the USER adds by hand, trusted verbatim), these are driven
        //  by model output, so they get a tighter contract: a length cap, a source tag,
        //  exact-duplicate skipping, and an enforced token budget.
        // ---------------------------------------------------------------

        /// <summary>
        /// Rough token estimate, ~4 chars/token. An automatic memory is a single-line FACT of at most 160
        /// characters (~40 tokens), so this stays cheap to recount instead of caching a number that would
        /// have to be kept in step with every edit.
        /// </summary>
        private static int ApproxTokens(string text)
        {
            // The +1 makes any non-empty text count at least one token. Example: a 160-character
            // fact is 160/4+1 = 41 tokens.
            return string.IsNullOrEmpty(text) ? 0 : text.Length / 4 + 1;
        }

        /// <summary>
        /// Normalizes text for duplicate detection: lower-cased, collapsed whitespace, punctuation/symbols
        /// folded away — so "Units are mm." and "units are mm" count as the same fact and are not saved twice.
        /// </summary>
        private static string DedupeKey(string text)
        {
            // Text with no letters or digits also ends up as an empty key, which AddAutomatic
            // rejects.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            bool lastWasSpace = false;
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                    lastWasSpace = false;
                }
                else if (!lastWasSpace)
                {
                    // Each run of non-alphanumerics collapses to one space. Example: "Units are
                    // mm." → "units are mm", the same key as "units are mm".
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Saves one AUTOMATIC memory. projectId null/empty → General layer, otherwise the
        /// project's layer. {@code Source} is stamped "auto" so the Pilot's own saves are always tellable
        /// apart from ones the user typed; {@code Enabled} starts on.
        ///
        /// Returns null — saving nothing — when the text is empty or the fact is a duplicate of one already
        /// in the same layer.
        /// </summary>
        public MemoryItem AddAutomatic(string text, string projectId)
        {
            ReloadIfChanged();
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;

            // The cap is applied before deduping, so two long facts that share their first 160
            // characters count as duplicates.
            if (text.Length > MaxAutoTextLength)
                text = text.Substring(0, MaxAutoTextLength).TrimEnd();

            // Unlike AddProject, an empty id falls back to General instead of saving nothing.
            var scope = string.IsNullOrEmpty(projectId) ? MemoryScope.General : MemoryScope.Project;
            string dedupeKey = DedupeKey(text);
            if (dedupeKey.Length == 0) return null;

            var item = new MemoryItem
            {
                Id        = NewId(),
                Text      = text,
                Scope     = scope,
                ProjectId = scope == MemoryScope.Project ? projectId : null,
                Source    = "auto",
                Enabled   = true
            };

            lock (_lock)
            {
                // Duplicates are checked only within the target layer, so the same fact may sit in
                // General and in a project. Disabled items still count.
                foreach (var existing in InScope(scope, projectId))
                {
                    if (string.Equals(DedupeKey(existing.Text), dedupeKey, StringComparison.Ordinal))
                        return null;
                }
                _items.Add(item);
                // Eviction runs after the append, so when the layer is over budget the new item
                // itself can be evicted if it is the oldest automatic one.
                EvictToBudget(scope, projectId);
            }
            Save();
            return item;
        }

        /// <summary>The items sitting in one save scope — the General layer, or one project's layer — newest last,
        /// exactly as Add* appended them. Callers must already hold _lock.</summary>
        private List<MemoryItem> InScope(MemoryScope scope, string projectId)
        {
            // Filters on Scope and ProjectId only; Enabled is ignored, so disabled items still
            // count toward dedupe and the budget.
            if (scope == MemoryScope.General)
                return _items.Where(i => i != null && i.Scope == MemoryScope.General).ToList();
            return _items.Where(i => i != null
                                     && i.Scope == MemoryScope.Project
                                     && string.Equals(i.ProjectId, projectId, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Drops the oldest AUTOMATIC items in one layer until it is back under its soft token budget. A
        /// user-written memory is never removed to make room. Callers must already hold _lock.
        /// </summary>
        private void EvictToBudget(MemoryScope scope, string projectId)
        {
            int budget = scope == MemoryScope.General ? GeneralBudgetTokens : ProjectBudgetTokens;
            var inScope = InScope(scope, projectId);

            // Disabled and user-written items count toward the total even though only automatic
            // items can be removed.
            int total = inScope.Sum(i => ApproxTokens(i.Text));
            // Example: General budget 400 tokens ≈ 1,600 characters of text in the layer.
            if (total <= budget) return;

            // Oldest first by CreatedAt; if user-written items alone exceed the budget, every
            // automatic item goes and the layer still stays over.
            var evictable = inScope.Where(i => i.IsAutomatic).OrderBy(i => i.CreatedAt).ToList();
            foreach (var victim in evictable)
            {
                // Stops as soon as the total is back within budget, so only as many items as
                // needed are dropped.
                if (total <= budget) break;
                _items.Remove(victim);
                total -= ApproxTokens(victim.Text);
                PilotLog.Warn("MemoryStore: evicted an automatic memory to stay inside the "
                              + scope + " budget: " + victim.Text);
            }
        }

        /// <summary>Overwrites an item's text. False if the id isn't found
        /// or the new text is blank — clearing a memory out is Delete's job, not an empty edit box.</summary>
        public bool UpdateText(string id, string newText)
        {
            ReloadIfChanged();
            if (string.IsNullOrEmpty(id)) return false;
            newText = (newText ?? "").Trim();
            if (newText.Length == 0) return false;

            lock (_lock)
            {
                // Ids are unique per item, so FirstOrDefault edits only that one.
                var item = _items.FirstOrDefault(i => i.Id == id);
                if (item == null) return false;
                item.Text = newText;
                item.UpdatedAt = DateTime.Now;
            }
            Save();
            return true;
        }

        public bool ToggleEnabled(string id)
        {
            ReloadIfChanged();
            if (string.IsNullOrEmpty(id)) return false;
            bool found = false;
            lock (_lock)
            {
                var item = _items.FirstOrDefault(i => i.Id == id);
                if (item == null) return false;
                // Toggling rather than setting keeps two quick clicks round-tripping back to the
                // original state.
                item.Enabled = !item.Enabled;
                item.UpdatedAt = DateTime.Now;
                found = true;
            }
            if (found) Save();
            return found;
        }

        public bool Delete(string id)
        {
            ReloadIfChanged();
            if (string.IsNullOrEmpty(id)) return false;
            bool removed;
            lock (_lock)
            {
                // The null-conditional lets null entries in the list pass without throwing.
                removed = _items.RemoveAll(i => i?.Id == id) > 0;
            }
            if (removed) Save();
            return removed;
        }

        /// <summary>
        /// Builds the appended string the system prompt picks up before the LLM call. Only items
        /// with Enabled=true are included. Empty layers are skipped (no "Project memory: (none)" noise).
        /// </summary>
        public string BuildMemoryBlock(string projectId)
        {
            // Reads go through GetGeneral/GetForProject, so the block reflects another process's
            // latest save.
            var general = GetGeneral().Where(i => i.Enabled && !string.IsNullOrWhiteSpace(i.Text)).ToList();
            var project = GetForProject(projectId).Where(i => i.Enabled && !string.IsNullOrWhiteSpace(i.Text)).ToList();
            // An empty string keeps the system prompt unchanged when there is nothing to add.
            if (general.Count == 0 && project.Count == 0) return "";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            if (general.Count > 0)
            {
                // The framing tells the model these lines are the user's standing orders, not suggestions.
                sb.AppendLine("User memory (always honor these — they override defaults):");
                foreach (var m in general) sb.Append("- ").AppendLine(m.Text);
            }
            if (project.Count > 0)
            {
                // The blank line separates the two layers only when both are present.
                if (general.Count > 0) sb.AppendLine();
                // Falls back to a generic label when the project has no resolvable name.
                string projName = ProjectStore.Instance.ResolveName(projectId) ?? "current project";
                sb.Append("Project memory (").Append(projName).AppendLine("):");
                foreach (var m in project) sb.Append("- ").AppendLine(m.Text);
            }
            return sb.ToString();
        }

        private void ReloadIfChanged()
        {
            try
            {
                string path = GetFilePath();
                // A missing file maps to MinValue, which matches the initial stamp, so no reload
                // loop starts before the first save.
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                // Equality rather than "newer than" also reloads if the file was replaced with an
                // older timestamp.
                if (stamp == _loadedStampUtc) return;   // our own save, or nothing changed since we loaded
                // Failures are logged and the in-memory list is kept, so a locked or broken file
                // never blocks a read.
                Load();                                 // another process wrote — take theirs
            }
            catch (Exception ex)
            {
                PilotLog.Warn("MemoryStore.ReloadIfChanged failed: " + ex.Message);
            }
        }

        private void Load()
        {
            try
            {
                string path = GetFilePath();
                // A missing, blank or unparsable file leaves the current list in place rather than
                // clearing it.
                if (!File.Exists(path)) return;
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return;
                var list = JsonConvert.DeserializeObject<List<MemoryItem>>(json);
                if (list == null) return;
                lock (_lock)
                {
                    // Null entries and blank texts are dropped here, so an in-memory item always
                    // has non-blank text after a load.
                    _items = list.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Text)).ToList();
                }
                // The stamp is only updated on a successful parse, so a bad file is retried on the
                // next call.
                _loadedStampUtc = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("MemoryStore.Load failed: " + ex.Message);
            }
        }

        private void Save()
        {
            try
            {
                string path = GetFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<MemoryItem> snapshot;
                // The snapshot is taken under the lock, but serialising and writing happen outside
                // it so file I/O never blocks readers.
                lock (_lock) { snapshot = new List<MemoryItem>(_items); }
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                File.WriteAllText(path, json);
                // Recording our own write time stops the next ReloadIfChanged from reloading what
                // we just wrote.
                _loadedStampUtc = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("MemoryStore.Save failed: " + ex.Message);
            }
        }

        private static string GetFilePath()
        {
            return Path.Combine(PilotConfiguration.GetConfigDirectory(), "memory", "store.json");
        }

        private static string NewId()
        {
            // 16 hex characters (64 random bits) keep ids short in the JSON file.
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }
    }
}
