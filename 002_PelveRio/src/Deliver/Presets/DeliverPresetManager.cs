using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Deliver.Presets
{
    /// <summary>
    /// Loads / saves / deletes <see cref="DeliverPreset"/> JSON files. The
    /// preset folder lives under the roaming app-data folder and is created
    /// on demand.
    /// </summary>
    internal static class DeliverPresetManager
    {
        private static readonly JsonSerializerSettings JsonSettings =
            new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Include,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
        private const string FeatureFolder = "Deliver";
        private const string PresetsSubfolder = "Presets";

        /// <summary>
        /// Resolves the AppData preset folder. Creates it on demand because
        /// neither "we're saving the first preset" nor "we're listing
        /// presets for an empty menu" should require a special first-run
        /// branch on the caller.
        /// </summary>
        public static string GetPresetsDir()
        {
            var dir = Path.Combine(
                VelmetixAppData.RoamingDir(FeatureFolder),
                PresetsSubfolder);
            // A failure here is ignored; the save or read that follows reports its own error.
            try { Directory.CreateDirectory(dir); } catch { /* may pre-exist */ }
            return dir;
        }

        private static string GetPresetPath(string presetName)
        {
            // Two display names that sanitise to the same file name share one file, so saving one
            // overwrites the other.
            var safe = SanitizeFileName(presetName);
            return Path.Combine(GetPresetsDir(), safe + ".json");
        }

        /// <summary>
        /// Returns the preset display names sorted alphabetically. File
        /// names are sanitised forms of the display name, so the file
        /// basename isn't necessarily the original string — but the
        /// <see cref="DeliverPreset.Name"/> property inside the file IS
        /// the original.
        /// </summary>
        public static List<string> ListPresetNames()
        {
            var names = new List<string>();
            try
            {
                var dir = GetPresetsDir();
                // The folder is created just above, so this check only matters if creation failed.
                if (!Directory.Exists(dir)) return names;
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    var preset = TryLoadFile(file);
                    // Files that don't parse, or that have no Name, are left out of the list
                    // without any message.
                    if (preset != null && !string.IsNullOrWhiteSpace(preset.Name))
                        names.Add(preset.Name);
                }
            }
            catch { /* unreadable folder; return what was found */ }
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Loads a preset by its display name. Returns null on a missing
        /// or corrupt file.
        /// </summary>
        public static DeliverPreset Load(string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName)) return null;
            // The lookup goes through the sanitised file name, not the Name stored inside each
            // file.
            var path = GetPresetPath(presetName);
            var preset = TryLoadFile(path);
            if (preset != null)
            {
                // Side-effect: record when the preset was last used.
                preset.LastUsedUtc = DateTime.UtcNow;
                // Every load rewrites the file to stamp LastUsedUtc; if that write fails, the
                // preset is still returned.
                TrySaveFile(path, preset, out _);
            }
            return preset;
        }

        /// <summary>
        /// Saves (or overwrites) a preset by its Name property.
        /// </summary>
        public static bool Save(DeliverPreset preset, out string error)
        {
            error = null;
            if (preset == null) { error = "Preset is null."; return false; }
            if (string.IsNullOrWhiteSpace(preset.Name)) { error = "Preset name is empty."; return false; }
            return TrySaveFile(GetPresetPath(preset.Name), preset, out error);
        }

        /// <summary>Removes the preset's backing JSON file.
        /// Returns false if the file couldn't be deleted.</summary>
        public static bool Delete(string presetName, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(presetName)) { error = "Preset name is empty."; return false; }
            var path = GetPresetPath(presetName);
            try
            {
                // A file that is already missing counts as a successful delete.
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool Exists(string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName)) return false;
            return File.Exists(GetPresetPath(presetName));
        }

        // ---- IO helpers ------------------------------------------------------

        private static DeliverPreset TryLoadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<DeliverPreset>(json, JsonSettings);
            }
            catch { return null; }
        }

        private static bool TrySaveFile(string path, DeliverPreset preset, out string error)
        {
            error = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(preset, JsonSettings);
                var tmp = path + ".tmp";
                // Written to a .tmp file first, so a failed write leaves the existing preset
                // untouched. Between the delete and the move there is a short window in which only
                // the .tmp file exists.
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static string SanitizeFileName(string name)
        {
            // Blank names map to "Preset", so all of them share one file.
            if (string.IsNullOrWhiteSpace(name)) return "Preset";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Cap the length to keep the full path manageable on Windows.
            if (name.Length > 120) name = name.Substring(0, 120);
            return name.Trim();
        }
    }
}
