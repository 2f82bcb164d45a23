/*
 * Holds the chat options as JSON-mapped properties with built-in defaults, read through
 * LoadOrCreate and written back through Save. LoadOrCreate deserializes the file from the
 * configuration directory. HealNulls then repairs blank, out-of-range or unknown values and
 * matches the provider and model against ProviderCatalog. Save writes a temporary sibling file
 * first, then moves or replaces it into place, and reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Persisted chat options, stored at config/chat.json. Atomic writes;
    /// missing or corrupt file falls back to defaults; a corrupt file is left on disk.
    /// </summary>
    internal sealed class ChatSettings
    {
        private const string FileName = "chat.json";

        /// <summary>
        /// HealNulls repeats these defaults as literals, so changing one without the other makes a
        /// repaired file differ from a fresh one.
        /// </summary>
        [JsonProperty("providerId")] public string ProviderId { get; set; } = "google";
        [JsonProperty("modelId")] public string ModelId { get; set; } = "gemini-3.6-flash";

        /// <summary>
        /// The accepted range is 0 to 2 inclusive; HealNulls resets anything outside it, such as
        /// 2.5, to 0.2.
        /// </summary>
        [JsonProperty("temperature")] public double Temperature { get; set; } = 0.2;

        [JsonProperty("responseDepth")]
        public string ResponseDepth { get; set; } = "balanced";

        [JsonProperty("approveCodeExecution")]
        public bool ApproveCodeExecution { get; set; } = true;

        [JsonProperty("showTokenCount")] public bool ShowTokenCount { get; set; } = true;

        [JsonProperty("showPricing")] public bool ShowPricing { get; set; } = true;

        [JsonProperty("theme")] public string Theme { get; set; } = "auto";

        [JsonProperty("autoMemoryEnabled")]
        public bool AutoMemoryEnabled { get; set; } = true;

        [JsonProperty("quickPromptIntroDismissed")]
        public bool QuickPromptIntroDismissed { get; set; }

        [JsonProperty("historyFilterCurrentProjectOnly")]
        public bool HistoryFilterCurrentProjectOnly { get; set; }

        [JsonProperty("historyCollapsedGroups")]
        public List<string> CollapsedHistoryGroups { get; set; } = new List<string>();

        public static string GetFilePath()
        {
            return Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);
        }

        public static ChatSettings LoadOrCreate()
        {
            string path = GetFilePath();
            try
            {
                if (File.Exists(path))
                {
                    // Properties missing from the JSON keep their initializer defaults, because
                    // Newtonsoft constructs the object before filling it.
                    ChatSettings s = JsonConvert.DeserializeObject<ChatSettings>(File.ReadAllText(path));
                    // A file whose content is the JSON literal null deserializes to null and falls
                    // through to defaults.
                    if (s != null)
                    {
                        s.HealNulls();
                        return s;
                    }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ChatSettings load failed, using defaults. " + ex.Message);
            }

            // Reached when the file is missing, unreadable or null; defaults are written only when
            // no file exists, so an unreadable chat.json is left in place.
            var fresh = new ChatSettings();
            if (!File.Exists(path))
                fresh.SaveSilently();
            return fresh;
        }

        public bool Save()
        {
            string path = GetFilePath();
            // The temporary file is written beside chat.json, so the final move or replace stays
            // within one directory.
            string tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move here fails if the target already exists, so an existing chat.json is
                // swapped in place with File.Replace and is never absent.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Error("ChatSettings.Save failed at " + path, ex);
                // This removes a leftover temp file; any error during cleanup is swallowed so the
                // method still returns false.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        private void SaveSilently()
        {
            try { Save(); } catch { }
        }

        private void HealNulls()
        {
            if (string.IsNullOrWhiteSpace(ProviderId)) ProviderId = "google";
            if (string.IsNullOrWhiteSpace(ModelId)) ModelId = "gemini-3.6-flash";
            if (Temperature < 0 || Temperature > 2) Temperature = 0.2;
            if (!ResponseDepths.IsValid(ResponseDepth))
                ResponseDepth = "balanced";
            if (string.IsNullOrWhiteSpace(Theme)) Theme = "auto";

            // An unknown provider resets both provider and model together and skips the model
            // checks below, which keeps the pair consistent.
            ProviderCatalog.ProviderEntry entry = ProviderCatalog.Find(ProviderId);
            if (entry == null)
            {
                ProviderId = "google";
                ModelId = "gemini-3.6-flash";
                return;
            }
            // A stored claude-opus-4-8 id, matched case-insensitively, is rewritten to
            // claude-opus-5 before the catalog lookup.
            if (string.Equals(ModelId, "claude-opus-4-8", StringComparison.OrdinalIgnoreCase))
                ModelId = "claude-opus-5";
            if (ProviderCatalog.FindModel(ProviderId, ModelId) == null)
            {
                // If the model is not listed for the provider, the provider's first listed model
                // is used. With a null or empty list, gemini-3.6-flash is used whatever the
                // provider.
                string first = entry.Models != null && entry.Models.Count > 0
                    ? entry.Models[0].Id : "gemini-3.6-flash";
                ModelId = first;
            }
        }
    }
}
