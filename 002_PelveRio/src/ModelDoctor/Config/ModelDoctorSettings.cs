/*
 * Holds which checks are enabled, keyed by check id, and persists that map as indented JSON in a
 * settings.json file. Load and Save swallow all errors, falling back to defaults or dropping the
 * write, while ToJson and FromJson serve export and import.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelveRio.Core.Infrastructure;

namespace PelveRio.ModelDoctor.Config
{
    /// <summary>User preferences, persisted as JSON in settings.json in the roaming app data folder.</summary>
    public sealed class ModelDoctorSettings
    {
        /// <summary>checkId → enabled. A check missing from the map defaults to enabled.</summary>
        public Dictionary<string, bool> CheckEnabled { get; set; } = new Dictionary<string, bool>();

        public bool IsEnabled(string id)
        {
            // Null or empty ids count as enabled, as does any id absent from the map; only an
            // explicit false disables a check.
            if (string.IsNullOrEmpty(id)) return true;
            return !CheckEnabled.TryGetValue(id, out var v) || v;
        }
        public void SetEnabled(string id, bool enabled)
        {
            // Null or empty ids are ignored rather than stored.
            if (string.IsNullOrEmpty(id)) return;
            CheckEnabled[id] = enabled;
        }

        private static string PathFile() =>
            Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), "settings.json");

        public static ModelDoctorSettings Load()
        {
            try
            {
                var p = PathFile();
                if (File.Exists(p))
                {
                    var s = JsonConvert.DeserializeObject<ModelDoctorSettings>(File.ReadAllText(p));
                    // JSON holding "CheckEnabled": null would otherwise leave the map null and
                    // make IsEnabled throw on TryGetValue.
                    if (s != null) { if (s.CheckEnabled == null) s.CheckEnabled = new Dictionary<string, bool>(); return s; }
                }
            }
            catch { }
            return new ModelDoctorSettings();
        }

        public void Save()
        {
            // Write errors are dropped with no signal to the caller.
            try { File.WriteAllText(PathFile(), JsonConvert.SerializeObject(this, Formatting.Indented)); }
            catch { }
        }

        /// <summary>Pretty JSON (for export).</summary>
        public string ToJson()
        {
            try { return JsonConvert.SerializeObject(this, Formatting.Indented); } catch { return "{}"; }
        }

        /// <summary>Parse an imported JSON blob; returns null when it isn't a valid settings object.</summary>
        public static ModelDoctorSettings FromJson(string json)
        {
            try
            {
                var s = JsonConvert.DeserializeObject<ModelDoctorSettings>(json);
                if (s != null) { if (s.CheckEnabled == null) s.CheckEnabled = new Dictionary<string, bool>(); return s; }
            }
            catch { }
            // Unlike Load, a failed or null parse returns null instead of defaults, so the
            // importer can reject bad input.
            return null;
        }
    }
}
