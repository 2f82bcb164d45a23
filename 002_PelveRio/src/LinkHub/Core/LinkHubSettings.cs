using System.IO;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.LinkHub.Core
{
    // Persisted LinkHub settings (the panel's last-used configuration). Stored as plain JSON
    // under the Roaming AppData feature folder.
    public class LinkHubSettings
    {
        public int SchemaVersion { get; set; } = 1;

        // Stored as the enum NAME (e.g. "OriginToOrigin") rather than an integer, so reordering
        // or inserting enum members never corrupts a saved selection.
        public string Positioning   { get; set; } = LinkPositioning.OriginToOrigin.ToString();
        public string Attachment    { get; set; } = LinkAttachment.Overlay.ToString();
        public string PathType      { get; set; } = LinkPathType.Absolute.ToString();
        public string LinkWorksets  { get; set; } = LinkHub.Core.LinkWorksets.AllOpen.ToString();
        public string SharedSite    { get; set; } = SharedSitePolicy.CurrentSite.ToString();
        public bool Pin             { get; set; } = true;

        // Placement workset routing. Same enum-NAME-as-string convention.
        public string WorksetMode       { get; set; } = LinkHub.Core.WorksetMode.OnePerLink.ToString();
        public string WorksetPrefix     { get; set; } = "LINK_";
        public string SharedWorksetName { get; set; } = "Linked Models";

        // Unchecked by default.
        public bool CadThisViewOnly { get; set; }
    }

    internal static class LinkHubSettingsStore
    {
        private const string FeatureFolder = "LinkHub";
        private const string FileName = "LinkHub.json";

        /// <summary>
        /// Ignore also drops JSON nulls on read, so a null in the file leaves that property's
        /// default in place.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            // Skip null values when writing.
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private static string FilePath() => System.IO.Path.Combine(VelmetixAppData.RoamingDir(FeatureFolder), FileName);

        // Returns the saved settings, or null if none exist / file unreadable.
        public static LinkHubSettings Load()
        {
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<LinkHubSettings>(File.ReadAllText(path), Json);
            }
            catch { return null; }
        }

        // Best-effort save: atomic-ish (temp file + move), never throws (settings must not break a command).
        public static void Save(LinkHubSettings settings)
        {
            if (settings == null) return;
            try
            {
                string path = FilePath();
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                string json = JsonConvert.SerializeObject(settings, Json);
                string tmp = path + ".tmp";
                // The previous settings file is removed only after the temp file has been written
                // completely.
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }
    }
}
