using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.AIConnector.Core
{
    /// <summary>A stored id list and what it holds.</summary>
    internal sealed class SubsetEntry
    {
        public List<long> Ids { get; set; } = new List<long>();
        public string Label { get; set; } = string.Empty;
        public DateTime StoredUtc { get; set; }
    }

    /// <summary>
    /// Short references ("set_a4f2b1c8") to long element-id lists, so tools can hand a big result
    /// to the next tool without repeating every id. Entries live 30 minutes.
    /// </summary>
    internal static class SubsetStore
    {
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(30);
        private static readonly ConcurrentDictionary<string, SubsetEntry> Entries =
            new ConcurrentDictionary<string, SubsetEntry>(StringComparer.OrdinalIgnoreCase);

        public static string Store(IEnumerable<long> ids, string label)
        {
            Purge();
            var id = "set_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Entries[id] = new SubsetEntry { Ids = ids.ToList(), Label = label ?? string.Empty, StoredUtc = DateTime.UtcNow };
            return id;
        }

        /// <summary>The ids behind a subset id, or null when it is unknown or expired.</summary>
        public static List<long>? Resolve(string subsetId) => GetInfo(subsetId)?.Ids.ToList();

        public static SubsetEntry? GetInfo(string subsetId)
        {
            if (string.IsNullOrWhiteSpace(subsetId)) return null;
            Purge();
            return Entries.TryGetValue(subsetId.Trim(), out var e) ? e : null;
        }

        private static void Purge()
        {
            var now = DateTime.UtcNow;
            foreach (var kv in Entries)
                if (now - kv.Value.StoredUtc > Ttl) Entries.TryRemove(kv.Key, out _);
        }
    }
}
