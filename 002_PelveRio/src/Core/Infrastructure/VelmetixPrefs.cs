using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Small per-dialog preference bag (last choices of a picker), stored as
    /// ..\Roaming\PelveRio\Prefs\&lt;name&gt;.json. Unreadable files give an empty bag.
    /// </summary>
    internal sealed class VelmetixPrefs
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        private VelmetixPrefs(string path, Dictionary<string, string> values)
        {
            _path = path;
            _values = values;
        }

        public static VelmetixPrefs Load(string name)
        {
            var path = Path.Combine(VelmetixAppData.RoamingDir("Prefs"), name + ".json");
            Dictionary<string, string> values = null;
            try
            {
                if (File.Exists(path))
                    values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            }
            catch { }
            return new VelmetixPrefs(path, values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        public string GetString(string key, string fallback) => _values.TryGetValue(key, out var v) ? v : fallback;

        public int GetInt(string key, int fallback) =>
            int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        public long GetLong(string key, long fallback) =>
            long.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        public bool GetBool(string key, bool fallback) => bool.TryParse(GetString(key, null), out var v) ? v : fallback;

        public void Set(string key, string value) { _values[key] = value; }
        public void Set(string key, int value) { _values[key] = value.ToString(CultureInfo.InvariantCulture); }
        public void Set(string key, long value) { _values[key] = value.ToString(CultureInfo.InvariantCulture); }
        public void Set(string key, bool value) { _values[key] = value.ToString(); }

        public void Save()
        {
            try { File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented)); }
            catch { /* preferences are a convenience only */ }
        }
    }
}
