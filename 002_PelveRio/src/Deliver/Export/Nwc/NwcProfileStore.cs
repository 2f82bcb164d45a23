/*
 * Keeps the list of NWC export profiles: three fixed profiles built in code, plus user profiles
 * stored as one indented JSON file each, named after the sanitized profile name, in the
 * NwcProfiles folder under VelmetixAppData.RoamingDir("Deliver"). ListAll merges the two sets so
 * that a user profile shadows a built-in with the same name (compared ignoring case), and Load
 * prefers a saved file over a built-in for the same reason. Save and Delete touch only the JSON
 * files. Every method recomputes the folder through GetProfilesDir, and nothing is cached between
 * calls.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.Deliver.Export.Nwc
{
    /// <summary>Reads/writes NWC profiles. Built-ins ship with the plugin; user profiles live under VelmetixAppData (Deliver/NwcProfiles).</summary>
    internal static class NwcProfileStore
    {
        private const string FeatureFolder = "Deliver";
        private const string ProfilesSubfolder = "NwcProfiles";

        /// <summary>
        /// Null values are written out rather than omitted, so a profile with no XML template is
        /// saved with an explicit null SourceXmlTemplate; the same settings object is used for
        /// reading, which keeps both directions in step.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
        };

        /// <summary>
        /// An iterator getter: each enumeration builds new profile objects, so a caller that edits
        /// a built-in it got from here, or from Load or ListAll, changes only that copy and not the
        /// next read.
        /// </summary>
        public static IEnumerable<NwcProfile> BuiltInProfiles
        {
            get
            {
                // Federation-ready baseline: everything on. Use this to produce a model you can
                // hand straight to the BIM coordinator for Navis / Solibri review.
                yield return new NwcProfile
                {
                    Name = "Coordination",
                    IsBuiltIn = true,
                    Coordinates = "Shared",
                    ConvertConstructionParts = false,
                    ConvertElementIds = true,
                    ConvertElementParameters = "All",
                    ConvertElementProperties = true,
                    ConvertLinkedFiles = true,
                    ConvertLinkedCADFormats = true,
                    ConvertLights = false,
                    ConvertRoomAsAttribute = true,
                    ExportRoomGeometry = true,
                    ConvertUrls = true,
                    DivideFileIntoLevels = true,
                    TryAndFindMissingMaterials = true,
                    FacetingFactor = 1.0,
                    Notes = { "Default federation-ready profile — shared coords, properties + links on." },
                };
                yield return new NwcProfile
                {
                    Name = "Clash-Light",
                    IsBuiltIn = true,
                    Coordinates = "Internal",
                    ConvertConstructionParts = false,
                    ConvertElementIds = true,
                    ConvertElementParameters = "None",
                    ConvertElementProperties = false,
                    ConvertLinkedFiles = false,
                    ConvertLinkedCADFormats = false,
                    ConvertLights = false,
                    ConvertRoomAsAttribute = false,
                    ExportRoomGeometry = false,
                    ConvertUrls = false,
                    DivideFileIntoLevels = true,
                    TryAndFindMissingMaterials = false,
                    FacetingFactor = 0.5,
                    Notes = { "Minimal NWC — geometry only, smaller file, faster clash runs." },
                };
                yield return new NwcProfile
                {
                    Name = "Full Federation",
                    IsBuiltIn = true,
                    Coordinates = "Shared",
                    ConvertConstructionParts = true,
                    ConvertElementIds = true,
                    ConvertElementParameters = "All",
                    ConvertElementProperties = true,
                    ConvertLinkedFiles = true,
                    ConvertLinkedCADFormats = true,
                    ConvertLights = true,
                    ConvertRoomAsAttribute = true,
                    ExportRoomGeometry = true,
                    ConvertUrls = true,
                    DivideFileIntoLevels = true,
                    TryAndFindMissingMaterials = true,
                    FacetingFactor = 2.0,
                    Notes = { "Everything on — heaviest output. Use for final deliverables to BIM coordinator." },
                };
            }
        }

        public static string GetProfilesDir()
        {
            // Creation failures are swallowed so a path is still returned; the error then surfaces
            // when a caller reads or writes, and LoadUserProfiles checks again that the folder
            // exists.
            var dir = Path.Combine(VelmetixAppData.RoamingDir(FeatureFolder), ProfilesSubfolder);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static string GetProfilePath(string profileName)
        {
            // Names that differ only in characters invalid in file names share one file, e.g.
            // "A/B" and "A_B" both map to "A_B.json", so saving one overwrites the other.
            var safe = SanitizeFileName(profileName);
            return Path.Combine(GetProfilesDir(), safe + ".json");
        }

        public static List<NwcProfile> ListAll()
        {
            var list = new List<NwcProfile>();
            // User profiles first (alphabetical), then built-ins that don't collide.
            var seenNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorting happens before de-duplication, so when two files hold names equal except for
            // case, the one that sorts first is kept (OrderBy is stable, so ties keep file order)
            // and the other is dropped.
            foreach (var p in LoadUserProfiles().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (string.IsNullOrWhiteSpace(p.Name) || !seenNames.Add(p.Name)) continue;
                list.Add(p);
            }
            foreach (var p in BuiltInProfiles)
            {
                // A built-in is added only when no user profile has already claimed its name, so a
                // saved profile named "coordination" replaces the built-in "Coordination" in the
                // list.
                if (seenNames.Add(p.Name)) list.Add(p);
            }
            return list;
        }

        public static NwcProfile Load(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return null;
            var path = GetProfilePath(profileName);
            // A saved file takes precedence, and built-ins are consulted only when no file exists;
            // a file that exists but fails to parse returns null instead of falling back to the
            // built-in.
            if (!File.Exists(path))
            {
                foreach (var builtIn in BuiltInProfiles)
                    if (string.Equals(builtIn.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        return builtIn;
                return null;
            }
            try
            {
                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<NwcProfile>(json, JsonSettings);
            }
            catch { return null; }
        }

        public static bool Save(NwcProfile profile, out string error)
        {
            error = null;
            if (profile == null) { error = "Profile is null."; return false; }
            if (string.IsNullOrWhiteSpace(profile.Name)) { error = "Profile name is empty."; return false; }

            var path = GetProfilePath(profile.Name);
            try
            {
                // The flag is cleared on the caller's own object before serializing, so a built-in
                // saved under its own name becomes a user copy that shadows the built-in from then
                // on.
                profile.IsBuiltIn = false;
                var json = JsonConvert.SerializeObject(profile, JsonSettings);
                // The JSON is written to a .tmp file first, so a serialization or write failure
                // leaves an existing profile file untouched; the old file is deleted before the
                // move because File.Move throws when the destination exists.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool Delete(string profileName, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(profileName)) { error = "Profile name is empty."; return false; }
            var path = GetProfilePath(profileName);
            try
            {
                // A missing file counts as success, so deleting a built-in's name removes nothing
                // and still returns true, and the built-in keeps appearing in ListAll.
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static List<NwcProfile> LoadUserProfiles()
        {
            var list = new List<NwcProfile>();
            try
            {
                var dir = GetProfilesDir();
                if (!Directory.Exists(dir)) return list;
                // Each file is parsed on its own and failures are skipped silently, so one corrupt
                // file does not hide the rest; files whose Name is blank are dropped as well.
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var p = JsonConvert.DeserializeObject<NwcProfile>(json, JsonSettings);
                        if (p != null && !string.IsNullOrWhiteSpace(p.Name)) list.Add(p);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Profile";
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Trimming happens after the 120-character cut, so the file stem can end up shorter
            // than 120, e.g. " Clash " gives "Clash".
            if (name.Length > 120) name = name.Substring(0, 120);
            return name.Trim();
        }
    }
}
