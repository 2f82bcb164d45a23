/*
 * Persists the formwork tool's category list, area parameter name, material name and direct-shape
 * flag as a small JSON file in a roaming app-data folder. The folder is resolved once, when the
 * class is first used, and a legacy file is migrated into place first. Load and Save swallow every
 * error: a missing, blank or unreadable file gives default settings, and a failed write is lost
 * without notice. Serialize and the Extract helpers form a matched pair that reads only the fixed
 * layout written here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using PelveRio.Core.Infrastructure;

namespace PelveRio.Commands.Formwork
{
    internal class FormworkSettings
    {
        /// <summary>
        /// The static initializer runs InitDir once per process, so the migration happens before
        /// any Load or Save builds its path.
        /// </summary>
        private static readonly string SettingsDir = InitDir();

        private static string InitDir()
        {
            string dir = VelmetixAppData.RoamingDir("Formwork");
            VelmetixAppData.MigrateFile(
                VelmetixAppData.LegacyRoaming("formwork.json"),
                System.IO.Path.Combine(dir, "settings.json"));
            return dir;
        }

        private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

        public List<string> Categories { get; set; } = new List<string>();
        public string AreaParamName { get; set; }
        public string MaterialName { get; set; }
        public bool CreateDirectShapes { get; set; }

        public static FormworkSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return new FormworkSettings();

                var json = File.ReadAllText(SettingsPath, Encoding.UTF8);
                // Parse returns null only for blank text, so an empty file also yields defaults.
                return Parse(json) ?? new FormworkSettings();
            }
            catch
            {
                return new FormworkSettings();
            }
        }

        public void Save()
        {
            try
            {
                // Save creates the folder itself if it does not exist at write time.
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);

                File.WriteAllText(SettingsPath, Serialize(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        private string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"Categories\":[");
            for (var i = 0; i < Categories.Count; i++)
            {
                if (i > 0) sb.Append(",");

                // Each category is escaped, so embedded quotes and backslashes survive the round
                // trip.
                sb.Append("\"").Append(Escape(Categories[i])).Append("\"");
            }

            sb.Append("],");
            // Null strings are written as empty, so after a save and load a null name comes back
            // as "".
            sb.Append("\"AreaParamName\":\"").Append(Escape(AreaParamName ?? "")).Append("\",");
            sb.Append("\"MaterialName\":\"").Append(Escape(MaterialName ?? "")).Append("\",");
            sb.Append("\"CreateDirectShapes\":").Append(CreateDirectShapes ? "true" : "false");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        ///     Minimal JSON parser for this tool's fixed schema: reads a string
        ///     array, the area-param and material-name strings and one flag.
        /// </summary>
        private static FormworkSettings Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            var saved = new FormworkSettings();

            // A missing Categories key keeps the initializer's empty list rather than null.
            var cats = ExtractArray(json, "Categories");
            if (cats != null) saved.Categories = cats;

            saved.AreaParamName = ExtractString(json, "AreaParamName");
            saved.MaterialName = ExtractString(json, "MaterialName");
            saved.CreateDirectShapes = ExtractBool(json, "CreateDirectShapes");
            return saved;
        }

        private static string Escape(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";

            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again.
            return v.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Unescape(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";

            // Only the two escapes Escape produces are undone; any other backslash sequence, such
            // as \n, is kept as its two literal characters.
            return v.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static string ExtractString(string json, string key)
        {
            var keyToken = "\"" + key + "\"";
            // The key is found by its first quoted occurrence anywhere in the text, with ordinal,
            // case-sensitive matching.
            var keyIdx = json.IndexOf(keyToken, StringComparison.Ordinal);
            if (keyIdx < 0) return null;

            var colonIdx = json.IndexOf(':', keyIdx + keyToken.Length);
            if (colonIdx < 0) return null;

            var openQuote = json.IndexOf('"', colonIdx + 1);
            if (openQuote < 0) return null;

            var sb = new StringBuilder();
            var i = openQuote + 1;
            // Copies up to the next unescaped quote; a backslash and the character after it are
            // copied as a pair, so an escaped quote does not end the value. An unterminated string
            // runs to the end of the text.
            while (i < json.Length)
            {
                var c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    sb.Append(c).Append(json[i + 1]);
                    i += 2;
                    continue;
                }

                if (c == '"') break;

                sb.Append(c);
                i++;
            }

            return Unescape(sb.ToString());
        }

        private static bool ExtractBool(string json, string key)
        {
            var keyToken = "\"" + key + "\"";
            var keyIdx = json.IndexOf(keyToken, StringComparison.Ordinal);
            if (keyIdx < 0) return false;

            var colonIdx = json.IndexOf(':', keyIdx + keyToken.Length);
            if (colonIdx < 0) return false;

            var rest = json.Substring(colonIdx + 1).TrimStart();
            // Only a value starting with "true", ignoring case, reads as true; a missing key or
            // colon reads as false.
            return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> ExtractArray(string json, string key)
        {
            var keyToken = "\"" + key + "\"";
            var keyIdx = json.IndexOf(keyToken, StringComparison.Ordinal);
            if (keyIdx < 0) return null;

            var colonIdx = json.IndexOf(':', keyIdx + keyToken.Length);
            if (colonIdx < 0) return null;

            var open = json.IndexOf('[', colonIdx + 1);
            if (open < 0) return null;

            // The array body is the text between '[' and the next ']'.
            var close = json.IndexOf(']', open + 1);
            if (close < 0) return null;

            var inner = json.Substring(open + 1, close - open - 1);
            var items = new List<string>();
            var i = 0;
            // Each pass skips to the next quote, reads one string as ExtractString does, then
            // steps past its closing quote. For example, "Walls","Floors" gives two items, and the
            // comma between them is skipped by the next scan.
            while (i < inner.Length)
            {
                while (i < inner.Length && inner[i] != '"') i++;

                if (i >= inner.Length) break;

                i++;
                var sb = new StringBuilder();
                while (i < inner.Length)
                {
                    var c = inner[i];
                    if (c == '\\' && i + 1 < inner.Length)
                    {
                        sb.Append(c).Append(inner[i + 1]);
                        i += 2;
                        continue;
                    }

                    if (c == '"') break;

                    sb.Append(c);
                    i++;
                }

                items.Add(Unescape(sb.ToString()));
                i++;
            }

            return items;
        }
    }
}
