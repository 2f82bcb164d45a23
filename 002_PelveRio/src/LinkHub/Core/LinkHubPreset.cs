/*
 * Saves and recalls named LinkHub presets, each holding the run options and a list of link items,
 * in one indented JSON file under the roaming app-data folder. Reads go through TryLoadFile, which
 * treats a missing file as an empty preset list. Upsert and Delete load the whole file, change the
 * list and write it back. They stop if the read fails, so an unreadable file is never overwritten.
 * Preset names are matched without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.LinkHub.Core
{
    // Named presets: a LinkHub run configuration that can be saved under a name and recalled.
    // Stored as a separate file from the last-used settings (LinkHub.json).

    public class LinkHubPresetItem
    {
        public bool IsCloud { get; set; }
        public string Path { get; set; } = "";
        public string ProjectGuid { get; set; }
        public string ModelGuid { get; set; }
        public string Region { get; set; }
        public bool Include { get; set; } = true;
    }

    public class LinkHubPreset
    {
        public string Name { get; set; } = "";
        public string Positioning { get; set; }
        public string Attachment { get; set; }
        public string PathType { get; set; }
        public string LinkWorksets { get; set; }
        public string SharedSite { get; set; }
        public string WorksetMode { get; set; }
        public string WorksetPrefix { get; set; }
        public string SharedWorksetName { get; set; }
        public bool CadThisViewOnly { get; set; }
        public List<LinkHubPresetItem> Items { get; set; } = new List<LinkHubPresetItem>();
        public bool Pin { get; set; } = true;
    }

    public class LinkHubPresetFile
    {
        public int SchemaVersion { get; set; } = 1;
        public List<LinkHubPreset> Presets { get; set; } = new List<LinkHubPreset>();
    }

    internal static class LinkHubPresetStore
    {
        private const string FeatureFolder = "LinkHub";
        private const string FileName = "Presets.json";

        /// <summary>
        /// Replace makes lists read from JSON take the place of the empty lists created by the
        /// initializers, rather than being added to them.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private static string FilePath() => System.IO.Path.Combine(VelmetixAppData.RoamingDir(FeatureFolder), FileName);

        public static LinkHubPresetFile LoadFile()
        {
            // The success flag is dropped, so callers get an empty preset list both when the file
            // is missing and when it cannot be read.
            TryLoadFile(out var file);
            return file;
        }

        private static bool TryLoadFile(out LinkHubPresetFile file)
        {
            // This is assigned before the try so that a failed read still hands back an empty
            // instance and not null.
            file = new LinkHubPresetFile();
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return true;
                file = JsonConvert.DeserializeObject<LinkHubPresetFile>(File.ReadAllText(path), Json)
                       ?? new LinkHubPresetFile();
                return true;
            }
            catch { return false; }
        }

        public static void SaveFile(LinkHubPresetFile file)
        {
            if (file == null) return;
            try
            {
                string path = FilePath();
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string json = JsonConvert.SerializeObject(file, Json);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Move throws if the destination exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// Entries that are null or have a blank name are skipped, and the names are sorted without
        /// regard to case.
        /// </summary>
        public static List<string> Names() =>
            LoadFile().Presets
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => p.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public static LinkHubPreset Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The file is read again on every call. The first entry whose name matches without
            // regard to case wins, or null is returned if none match.
            return LoadFile().Presets.FirstOrDefault(
                p => string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void Upsert(LinkHubPreset preset)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name)) return;
            // Stopping here keeps an unreadable file from being replaced by one that holds only
            // this preset.
            if (!TryLoadFile(out var f)) return;
            // Saving "Office" over an existing "office" removes the old entry and appends the new
            // one with the new casing.
            f.Presets.RemoveAll(p => string.Equals(p?.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            f.Presets.Add(preset);
            SaveFile(f);
        }

        public static void Delete(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!TryLoadFile(out var f)) return;
            f.Presets.RemoveAll(p => string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase));
            SaveFile(f);
        }
    }
}
