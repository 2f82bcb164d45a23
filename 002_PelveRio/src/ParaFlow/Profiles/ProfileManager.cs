/*
 * Keeps profiles as JSON under the roaming application-data folder in two stores: one legacy file
 * holding every profile and one file per profile. Load merges both into one name-sorted list, and
 * UpsertProfile writes the per-profile file and then rewrites the legacy file from a fresh Load.
 * ImportFromFile and DeleteProfile build on those two methods. The folder helpers create missing
 * directories on every call, and most read errors are swallowed, but Save and the steps that call
 * it can still throw.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.Profiles
{
    // Stores profiles under:
    // %AppData%\Roaming\PelveRio\ParaFlow\
    //   - profiles.json (legacy)
    //   - Profiles\*.json (one file per profile)
    public static class ProfileManager
    {
        private const string RootFolderName = "PelveRio";
        private const string ModuleFolderName = "ParaFlow";
        private const string LegacyFileName = "profiles.json";
        private const string PerProfileFolderName = "Profiles";

        private static string GetBaseDir()
        {
            // The path is built here from Environment.ApplicationData as PelveRio\ParaFlow, and
            // the folder is created on demand, so even GetProfilesPath creates it.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                RootFolderName,
                ModuleFolderName);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            return dir;
        }

        private static string GetPerProfileDir()
        {
            var dir = Path.Combine(GetBaseDir(), PerProfileFolderName);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetProfilesPath() => Path.Combine(GetBaseDir(), LegacyFileName);

        /// <summary>
        /// Invalid file-name characters become '_', the result is cut to 120 characters, and the
        /// trim runs last, so the name can end up shorter. For example "A:B" becomes "A_B". "A:B"
        /// and "A?B" map to the same file, and a blank name becomes "Profile".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Profile";

            foreach (var ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');

            if (name.Length > 120)
                name = name.Substring(0, 120);

            return name.Trim();
        }

        private static string GetProfileFilePath(string profileName)
            => Path.Combine(GetPerProfileDir(), SanitizeFileName(profileName) + ".json");

        /// <summary>
        /// Malformed JSON gives null instead of an exception. JSON text "null" also gives null, so
        /// callers read null as "not this shape".
        /// </summary>
        private static T? SafeDeserialize<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every legacy entry gets the legacy file's write time. A per-profile file replaces an
        /// entry only when its write time is strictly newer. Example: legacy written at 10:00 and
        /// Profiles\A.json at 09:00 means the legacy copy of A is kept. An equal time also keeps
        /// the earlier entry.
        /// </summary>
        public static ParamSyncProfilesFile Load()
        {
            // Prefer per-profile files if present; otherwise fall back to legacy.
            // Merge both sets by profile Name, preferring per-profile over legacy.
            var byName = new Dictionary<string, (ParamSyncProfile Profile, DateTime Ts)>(StringComparer.OrdinalIgnoreCase);

            // 1) legacy
            var legacyPath = GetProfilesPath();
            if (File.Exists(legacyPath))
            {
                try
                {
                    var legacy = SafeDeserialize<ParamSyncProfilesFile>(File.ReadAllText(legacyPath))
                                 ?? new ParamSyncProfilesFile();

                    foreach (var p in legacy.Profiles ?? new List<ParamSyncProfile>())
                    {
                        if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                        // When the legacy list repeats a name, the later entry overwrites the
                        // earlier one.
                        byName[p.Name] = (p, File.GetLastWriteTimeUtc(legacyPath));
                    }
                }
                catch { }
            }

            // 2) per-profile files
            var dir = GetPerProfileDir();
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var p = SafeDeserialize<ParamSyncProfile>(File.ReadAllText(f));
                        if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;

                        var ts = File.GetLastWriteTimeUtc(f);
                        // Two per-profile files can carry the same Name under different file
                        // names; the newer one wins here too.
                        if (byName.TryGetValue(p.Name, out var existing))
                        {
                            // Prefer newer file.
                            if (ts > existing.Ts)
                                byName[p.Name] = (p, ts);
                        }
                        else
                        {
                            byName[p.Name] = (p, ts);
                        }
                    }
                    catch { }
                }
            }

            // SchemaVersion is set to 1 here, not the class default of 2, and a later Save writes
            // this value out. Names are sorted with the default culture-aware string comparer.
            return new ParamSyncProfilesFile
            {
                SchemaVersion = 1,
                Profiles = byName.Values
                    .Select(x => x.Profile)
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x!.Name))
                    .OrderBy(x => x!.Name)
                    .ToList()
            };
        }

        /// <summary>
        /// Overwrites the legacy file with the whole object as indented JSON. A null argument
        /// writes an empty list with SchemaVersion 2. Write errors propagate to the caller.
        /// </summary>
        public static void Save(ParamSyncProfilesFile data)
        {
            // NOTE: Save() persists the whole file into legacy profiles.json.
            var path = GetProfilesPath();
            var json = JsonConvert.SerializeObject(data ?? new ParamSyncProfilesFile(), Formatting.Indented);
            File.WriteAllText(path, json);
        }

        public static void UpsertProfile(ParamSyncProfile profile)
        {
            // Null or nameless profiles are ignored silently, with nothing written.
            if (profile == null) return;
            if (string.IsNullOrWhiteSpace(profile.Name)) return;

            // Persist this profile as its own Profiles\*.json file.
            try
            {
                // The file name comes from SanitizeFileName, so profiles whose names sanitize
                // alike overwrite each other's file.
                var pPath = GetProfileFilePath(profile.Name);
                var pJson = JsonConvert.SerializeObject(profile, Formatting.Indented);
                File.WriteAllText(pPath, pJson);
            }
            catch { }

            // Keep the merged list refreshed. This preserves existing behavior
            // where the UI calls Load() to show stored profiles.
            var file = Load();
            var existing = file.Profiles.FirstOrDefault(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Keep object identity (other code may hold references).
                existing.Scope = profile.Scope;
                existing.CategoryIds = profile.CategoryIds ?? new List<int>();
                existing.Parameters = profile.Parameters ?? new List<ParamKey>();
            }
            else
            {
                // This branch is reached when the name is still missing after the reload, for
                // example when the per-profile write failed.
                file.Profiles.Add(profile);
            }

            file.Profiles = file.Profiles.OrderBy(p => p.Name).ToList();
            // Rewrites the legacy file with the whole merged list. Profiles kept only as
            // per-profile files are copied into it too, and its write time becomes the newest.
            Save(file);
        }

        /// <summary>
        /// Every return path sets message, and the list holds the names that were upserted. Each
        /// upsert runs its own Load and Save, so N profiles cost N full rewrites.
        /// </summary>
        public static List<string> ImportFromFile(string filePath, out string message)
        {
            message = "";
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    message = "Import failed: file not found.";
                    return new List<string>();
                }

                var json = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    message = "Import failed: empty file.";
                    return new List<string>();
                }

                var imported = new List<string>();

                // Support two shapes:
                // 1) { "SchemaVersion":1, "Profiles":[...] }
                // 2) { "Name":..., "Scope":..., ... }  (single profile object)
                var legacy = SafeDeserialize<ParamSyncProfilesFile>(json);
                // A single-profile JSON read as the wrapper type leaves Profiles as the empty
                // default, so control falls through to the single-profile check. Example:
                // {"Profiles":[{"Name":"A"},{"Name":""}]} imports only A and reports "Imported 1
                // profile(s).".
                if (legacy?.Profiles != null && legacy.Profiles.Count > 0)
                {
                    foreach (var p in legacy.Profiles)
                    {
                        if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                        UpsertProfile(p);
                        imported.Add(p.Name);
                    }

                    // When every entry lacks a name, the method returns empty here and never tries
                    // the single-profile shape.
                    message = imported.Count > 0 ? $"Imported {imported.Count} profile(s)." : "Import failed: no valid profiles found.";
                    return imported;
                }

                var single = SafeDeserialize<ParamSyncProfile>(json);
                if (single != null && !string.IsNullOrWhiteSpace(single.Name))
                {
                    UpsertProfile(single);
                    imported.Add(single.Name);
                    message = $"Imported profile: {single.Name}";
                    return imported;
                }

                message = "Import failed: file format not recognized.";
                return new List<string>();
            }
            catch (Exception ex)
            {
                // Exceptions from UpsertProfile's Save also end here; profiles upserted before the
                // failure stay on disk.
                message = "Import failed: " + ex.Message;
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns true when either store changed. A missing per-profile file alone does not make
        /// it return false.
        /// </summary>
        public static bool DeleteProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            bool any = false;

            // Delete per-profile file (preferred storage).
            try
            {
                var pPath = GetProfileFilePath(name);
                if (File.Exists(pPath))
                {
                    File.Delete(pPath);
                    any = true;
                }
            }
            catch { }

            // Also try removing from legacy profiles.json (if it contains this name).
            var file = Load();
            var before = file.Profiles.Count;
            file.Profiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // Only when the name was present is the legacy file rewritten. That rewrite also
            // copies every remaining per-profile profile into it.
            if (file.Profiles.Count != before)
            {
                Save(file);
                any = true;
            }

            return any;
        }
    }
}
