using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Compass.Persistence
{
    /// One launched or pinned palette row.
    internal sealed class CompassRecentEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public DateTime LastUsedUtc { get; set; }
        public bool Pinned { get; set; }
    }

    /// Launch counts, last use and pins of palette rows, saved as recent.json in the Compass folder.
    /// Frequent and recent rows rank higher in searches.
    internal sealed class CompassRecentStore
    {
        private static readonly Lazy<CompassRecentStore> _instance = new Lazy<CompassRecentStore>(() => new CompassRecentStore());
        public static CompassRecentStore Instance => _instance.Value;

        private readonly object _gate = new object();
        private readonly List<CompassRecentEntry> _entries;

        private static string FilePath => Path.Combine(VelmetixAppData.RoamingDir("Compass"), "recent.json");

        private CompassRecentStore()
        {
            try
            {
                if (File.Exists(FilePath))
                    _entries = JsonConvert.DeserializeObject<List<CompassRecentEntry>>(File.ReadAllText(FilePath));
            }
            catch (Exception ex) { PilotLog.Warn("Compass recents unreadable, starting empty: " + ex.Message); }
            if (_entries == null) _entries = new List<CompassRecentEntry>();
        }

        /// Most recently used first.
        public List<CompassRecentEntry> GetRecent(int count)
        {
            lock (_gate)
                return _entries.Where(e => e.Count > 0).OrderByDescending(e => e.LastUsedUtc).Take(Math.Max(0, count)).ToList();
        }

        public List<CompassRecentEntry> GetPinned()
        {
            lock (_gate) return _entries.Where(e => e.Pinned).ToList();
        }

        public int TotalLaunches()
        {
            lock (_gate) return _entries.Sum(e => e.Count);
        }

        public void RecordLaunch(string id, string name)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_gate)
            {
                var e = Find(id, name);
                e.Count++;
                e.LastUsedUtc = DateTime.UtcNow;
                Save();
            }
        }

        public void TogglePin(string id, string name)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_gate)
            {
                var e = Find(id, name);
                e.Pinned = !e.Pinned;
                if (!e.Pinned && e.Count == 0) _entries.Remove(e);
                Save();
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _entries.Clear();
                Save();
            }
        }

        /// Ranking boost: up to 20 launches count, fading over the weeks since the last one.
        public double BoostFor(string id)
        {
            lock (_gate)
            {
                var e = _entries.FirstOrDefault(x => x.Id == id);
                if (e == null || e.Count == 0) return 0;
                double ageDays = (DateTime.UtcNow - e.LastUsedUtc).TotalDays;
                return Math.Min(e.Count, 20) * 8.0 / (1.0 + Math.Max(0, ageDays) / 7.0);
            }
        }

        private CompassRecentEntry Find(string id, string name)
        {
            var e = _entries.FirstOrDefault(x => x.Id == id);
            if (e == null) _entries.Add(e = new CompassRecentEntry { Id = id });
            if (!string.IsNullOrEmpty(name)) e.Name = name;
            return e;
        }

        private void Save()
        {
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(_entries, Formatting.Indented)); }
            catch (Exception ex) { PilotLog.Warn("Compass recents save failed: " + ex.Message); }
        }
    }
}
