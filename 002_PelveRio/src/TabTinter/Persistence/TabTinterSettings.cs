/*
 * Holds the tab tinting preferences and the per-document palette slots, persisted as indented JSON
 * in one settings file. Current loads the file lazily, once, and Save writes the whole in-memory
 * object back. AcquireSlot instead opens the file exclusively, merges the slots on disk, assigns a
 * free slot if needed and writes back. It then copies the merged slots into the in-memory
 * settings, so the file's slot map, not only the in-memory one, decides which slots are taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.TabTinter.Persistence
{
    internal sealed class TabTinterSettings
    {
        public double ProjectThickness  { get; set; } = 3.0;

        /// <summary>
        /// Mode and Thickness forward to ProjectMode and ProjectThickness, so JSON using either
        /// name sets the same value.
        /// </summary>
        [Obsolete("v1 alias; reads/writes ProjectMode")]
        public TintMode Mode            { get => ProjectMode; set => ProjectMode = value; }

        public TintMode ProjectMode     { get; set; }

        public int PaletteSeed          { get; set; }

        [Obsolete("v1 alias; reads/writes ProjectThickness")]
        public double Thickness         { get => ProjectThickness; set => ProjectThickness = value; }

        /// <summary>
        /// Family documents have their own mode and thickness, defaulting to Border and 3.0, while
        /// ProjectMode starts at the enum's default value.
        /// </summary>
        public TintMode  FamilyMode      { get; set; } = TintMode.Border;
        public double    FamilyThickness { get; set; } = 3.0;

        public bool AutoColorEnabled    { get; set; } = true;
        public bool LiveMode            { get; set; } = true;
        public bool ShowStatusBadges    { get; set; } = true;
        public bool ActiveTabEmphasis   { get; set; } = true;

        public bool Enabled             { get; set; }
        public bool FirstRunCompleted   { get; set; }
        /// <summary>
        /// When a loaded file has this flag false, Load clears ColorSlots, sets the flag and
        /// rewrites the file. Fresh defaults start with it true, so nothing is cleared.
        /// </summary>
        public bool ColorSlotsMigrated  { get; set; }

        public Dictionary<string, string> ManualColors { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Maps a document path key to a palette index; stored values are checked against the
        /// palette length only when AcquireSlot reads them.
        /// </summary>
        public Dictionary<string, int> ColorSlots { get; set; } = new Dictionary<string, int>();

        public List<string> CustomPalette { get; set; } = new List<string>();
    }

    internal static class TabTinterSettingsStore
    {
        /// <summary>
        /// Runs during static initialization: asks VelmetixAppData to migrate the legacy
        /// "tab-tinter" directory to TabTinter under its roaming root, then returns the directory
        /// to use.
        /// </summary>
        private static string InitDir()
        {
            VelmetixAppData.MigrateDirectory(
                VelmetixAppData.LegacyRoaming("tab-tinter"),
                Path.Combine(VelmetixAppData.RoamingRoot, "TabTinter"));
            return VelmetixAppData.RoamingDir("TabTinter");
        }

        /// <summary>
        /// Static fields initialize in textual order, so SettingsDir must stay above SettingsFile,
        /// which is built from it.
        /// </summary>
        private static readonly string SettingsDir  = InitDir();
        private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");
        private static readonly object _lock        = new object();

        private static TabTinterSettings _current;

        public static TabTinterSettings Current
        {
            get
            {
                // The lock is taken only while _current is still null, and the inner recheck makes
                // Load run at most once.
                if (_current != null) return _current;
                lock (_lock)
                {
                    if (_current == null) _current = Load();
                    return _current;
                }
            }
        }

        private static TabTinterSettings Load()
        {
            try
            {
                // Missing, empty and unreadable files all yield defaults already marked as
                // migrated, so the migration step never clears them.
                if (!File.Exists(SettingsFile))
                    return new TabTinterSettings { ColorSlotsMigrated = true };

                string json = File.ReadAllText(SettingsFile);
                if (string.IsNullOrWhiteSpace(json))
                    return new TabTinterSettings { ColorSlotsMigrated = true };

                // A JSON literal null deserializes to null and gets defaults without the migrated
                // flag, so the migration branch below still runs and writes the file.
                var loaded = JsonConvert.DeserializeObject<TabTinterSettings>(json)
                             ?? new TabTinterSettings();

                if (!loaded.ColorSlotsMigrated)
                {
                    loaded.ColorSlots          = new Dictionary<string, int>();
                    loaded.ColorSlotsMigrated  = true;
                    try
                    {
                        // If this write fails, the cleared slots still apply in memory and reach
                        // disk on the next Save, since Save serializes Current.
                        Directory.CreateDirectory(SettingsDir);
                        File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(loaded, Formatting.Indented));
                        Core.TabTinterLog.Info("Migrated ColorSlots: cleared for fresh sequential start.");
                    }
                    catch (Exception ex) { Core.TabTinterLog.Warn("Migration save failed: " + ex.Message); }
                }

                return loaded;
            }
            catch (Exception ex)
            {
                Core.TabTinterLog.Warn("Failed to load settings; using defaults: " + ex.Message);
                return new TabTinterSettings { ColorSlotsMigrated = true };
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                // Reading Current here loads the file first if nothing was loaded yet.
                string json = JsonConvert.SerializeObject(Current, Formatting.Indented);
                File.WriteAllText(SettingsFile, json);
            }
            catch (Exception ex)
            {
                Core.TabTinterLog.Warn("Failed to save settings: " + ex.Message);
            }
        }

        public static int AcquireSlot(string pathKey, int paletteLength)
        {
            // An empty key or a non-positive palette length returns slot 0 without touching the
            // file.
            if (string.IsNullOrEmpty(pathKey) || paletteLength <= 0) return 0;

            var cur = Current;
            // A cached in-range slot returns with no file I/O. An out-of-range one, such as 9 with
            // paletteLength 8, falls through and is reassigned.
            if (cur.ColorSlots != null
             && cur.ColorSlots.TryGetValue(pathKey, out int fastSlot)
             && fastSlot >= 0 && fastSlot < paletteLength)
                return fastSlot;

            try
            {
                Directory.CreateDirectory(SettingsDir);
                // FileShare.None holds the file exclusively for the read-modify-write. If another
                // handle has it open, the open throws and the catch below supplies the slot.
                using (var fs = new FileStream(SettingsFile,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // The file is read fresh instead of trusting Current, so slots written to it
                    // since Current loaded count as taken.
                    var merged = ReadFrom(fs) ?? new TabTinterSettings { ColorSlotsMigrated = true };
                    if (merged.ColorSlots == null)
                        merged.ColorSlots = new Dictionary<string, int>();

                    int target;
                    if (merged.ColorSlots.TryGetValue(pathKey, out int slot)
                     && slot >= 0 && slot < paletteLength)
                    {
                        target = slot;
                    }
                    else
                    {
                        // Prefer an unclaimed slot; fall back to count-based rotation when all are taken.
                        var taken = new HashSet<int>(merged.ColorSlots.Values);
                        // With a palette of 8 and slots {0,1,3} taken, the loop picks 2. With all
                        // 8 taken among 10 keys, the loop finds nothing and the key keeps 10 % 8 =
                        // 2.
                        target = merged.ColorSlots.Count % paletteLength;
                        for (int i = 0; i < paletteLength; i++)
                        {
                            if (!taken.Contains(i)) { target = i; break; }
                        }
                        merged.ColorSlots[pathKey] = target;
                        // The file is rewritten only when a new slot is assigned.
                        WriteTo(fs, merged);
                    }

                    // All merged slots, not just this key's, are copied into memory so later
                    // fast-path lookups see them; other in-memory fields stay unchanged.
                    lock (_lock)
                    {
                        if (_current == null)
                        {
                            _current = merged;
                        }
                        else
                        {
                            if (_current.ColorSlots == null)
                                _current.ColorSlots = new Dictionary<string, int>();
                            foreach (var kv in merged.ColorSlots)
                                _current.ColorSlots[kv.Key] = kv.Value;
                        }
                    }

                    return target;
                }
            }
            catch (Exception ex)
            {
                Core.TabTinterLog.Warn($"AcquireSlot failed for '{pathKey}': {ex.Message}");
                // Any I/O or JSON failure falls back to TabPaletteEngine.PickSlotByHash for the
                // key, and that result is not stored.
                return Core.TabPaletteEngine.PickSlotByHash(pathKey, 0);
            }
        }

        private static TabTinterSettings ReadFrom(FileStream fs)
        {
            try
            {
                // An empty file returns null so the caller starts from defaults; leaveOpen keeps
                // the stream usable for WriteTo.
                if (fs.Length == 0) return null;
                fs.Position = 0;
                using (var r = new StreamReader(fs, Encoding.UTF8, true, 4096, leaveOpen: true))
                {
                    string json = r.ReadToEnd();
                    return string.IsNullOrWhiteSpace(json)
                        ? null
                        : JsonConvert.DeserializeObject<TabTinterSettings>(json);
                }
            }
            catch (Exception ex)
            {
                Core.TabTinterLog.Warn("ReadFrom failed: " + ex.Message);
                return null;
            }
        }

        private static void WriteTo(FileStream fs, TabTinterSettings settings)
        {
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            // Rewinds and truncates before writing so shorter JSON leaves no trailing bytes of the
            // old content; the encoding writes no byte-order mark.
            fs.Position = 0;
            fs.SetLength(0);
            using (var w = new StreamWriter(fs, new UTF8Encoding(false), 4096, leaveOpen: true))
            {
                w.Write(json);
                w.Flush();
            }
        }
    }
}
