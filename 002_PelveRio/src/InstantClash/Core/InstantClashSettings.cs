/*
 * Holds the clash display settings, three hex colours and a maximum marker size in millimetres,
 * and saves them as hand-written JSON in a roaming settings folder. Reading uses plain string
 * scanning plus one regex, not a JSON parser. Load does not throw: a missing file or a caught
 * error gives defaults, and each missing key falls back to its own default. Save writes failures
 * away silently.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace PelveRio.InstantClash.Core
{
    public class InstantClashSettings
    {
        public const string DefaultHostColor = "#378ADD";
        public const string DefaultLinkColor = "#D85A30";
        public const string DefaultMarkerColor = "#FFC107";
        public const double DefaultMaxMarkerSizeMm = 120.0;

        public string HostColorHex { get; set; } = DefaultHostColor;
        public string LinkColorHex { get; set; } = DefaultLinkColor;
        public string MarkerColorHex { get; set; } = DefaultMarkerColor;
        public double MaxMarkerSizeMm { get; set; } = DefaultMaxMarkerSizeMm;

        public static InstantClashSettings Load()
        {
            try
            {
                string path = GetPath();
                // A missing file gives a default instance without touching the parser.
                if (!File.Exists(path)) return new InstantClashSettings();
                string text = File.ReadAllText(path);
                return SimpleParse(text) ?? new InstantClashSettings();
            }
            catch { return new InstantClashSettings(); }
        }

        public void Save()
        {
            try
            {
                string path = GetPath();
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // The number uses InvariantCulture so the decimal point matches what SimpleParse
                // reads on any locale; string values are written as they stand, without escaping.
                string json =
$@"{{
  ""HostColorHex"": ""{HostColorHex}"",
  ""LinkColorHex"": ""{LinkColorHex}"",
  ""MarkerColorHex"": ""{MarkerColorHex}"",
  ""MaxMarkerSizeMm"": {MaxMarkerSizeMm.ToString(CultureInfo.InvariantCulture)}
}}";
                File.WriteAllText(path, json);
            }
            catch { }
        }

        public void ResetDefaults()
        {
            HostColorHex = DefaultHostColor;
            LinkColorHex = DefaultLinkColor;
            MarkerColorHex = DefaultMarkerColor;
            MaxMarkerSizeMm = DefaultMaxMarkerSizeMm;
        }

        /// <summary>
        /// The static initializer runs once on first use and migrates the legacy settings file into
        /// the new folder before any path is built.
        /// </summary>
        private static readonly string SettingsDir = InitDir();
        private static string InitDir()
        {
            var dir = PelveRio.Core.Infrastructure.VelmetixAppData.RoamingDir("InstantClash");
            PelveRio.Core.Infrastructure.VelmetixAppData.MigrateFile(PelveRio.Core.Infrastructure.VelmetixAppData.LegacyRoaming("InstantClash_settings.json"), System.IO.Path.Combine(dir, "settings.json"));
            return dir;
        }

        private static string GetPath() => Path.Combine(SettingsDir, "settings.json");

        private static InstantClashSettings SimpleParse(string text)
        {
            try
            {
                var s = new InstantClashSettings();
                s.HostColorHex = ExtractValue(text, "HostColorHex") ?? DefaultHostColor;
                s.LinkColorHex = ExtractValue(text, "LinkColorHex") ?? DefaultLinkColor;
                s.MarkerColorHex = ExtractValue(text, "MarkerColorHex") ?? DefaultMarkerColor;

                string sz = ExtractValue(text, "MaxMarkerSizeMm");
                double v;
                // ExtractValue reads only quoted values, so a number saved bare falls to the
                // regex. The regex accepts digits with an optional fraction and no sign or
                // exponent: "MaxMarkerSizeMm": 85.5 yields 85.5. If neither matches, the default
                // 120 stays.
                if (!string.IsNullOrEmpty(sz) &&
                    double.TryParse(sz, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                {
                    s.MaxMarkerSizeMm = v;
                }
                else
                {
                    var m = Regex.Match(text, "\"MaxMarkerSizeMm\"\\s*:\\s*([0-9]+(?:\\.[0-9]+)?)");
                    double value;
                    if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                        s.MaxMarkerSizeMm = value;
                }

                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the key case-insensitively, then returns the text between the first two double
        /// quotes after the next colon, with no escape handling. For example, "HostColorHex":
        /// "#378ADD" yields #378ADD, and null is returned when any step finds nothing.
        /// </summary>
        private static string ExtractValue(string text, string key)
        {
            string k = "\"" + key + "\"";
            int ki = text.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (ki < 0) return null;
            int colon = text.IndexOf(':', ki);
            if (colon < 0) return null;
            int q1 = text.IndexOf('"', colon);
            if (q1 < 0) return null;
            int q2 = text.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            return text.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
