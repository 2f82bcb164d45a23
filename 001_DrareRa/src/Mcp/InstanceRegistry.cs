using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// <summary>
    /// Reads the per-profile discovery folder and proves each record against its live port.
    ///
    /// The folder is only a fast path — files survive crashes, so a file alone never means anything.
    /// Every candidate is confirmed by an actual probe.
    /// </summary>
    public sealed class InstanceRegistry
    {
        private readonly ConnectorProfile _profile;
        private readonly HttpTransport _http;
        private readonly BridgeLog _log;

        public InstanceRegistry(ConnectorProfile profile, HttpTransport http, BridgeLog log)
        {
            _profile = profile;
            _http = http;
            _log = log;
        }

        /// <summary>Well-formed records with a live pid, deduplicated per port (newest wins). No probe.</summary>
        public IList<InstanceRecord> ReadRecords()
        {
            Dictionary<int, InstanceRecord> byPort = new Dictionary<int, InstanceRecord>();
            try
            {
                string dir = _profile.InstancesDir;
                if (!Directory.Exists(dir)) return new List<InstanceRecord>();
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    InstanceRecord rec = ReadRecord(file);
                    if (rec == null) continue;
                    InstanceRecord prior;
                    if (byPort.TryGetValue(rec.Port, out prior))
                    {
                        // UpdatedAt strings are compared ordinally, so "newest wins" holds only
                        // while they share a sortable format; on a tie the file read first is
                        // kept.
                        if (string.CompareOrdinal(rec.UpdatedAt ?? "", prior.UpdatedAt ?? "") <= 0) continue;
                    }
                    byPort[rec.Port] = rec;
                }
            }
            catch (Exception ex)
            {
                // A failure partway through keeps the records already collected instead of
                // returning an empty list.
                _log.Debug("discovery folder unreadable: " + ex.Message);
            }
            return new List<InstanceRecord>(byPort.Values);
        }

        private InstanceRecord ReadRecord(string file)
        {
            try
            {
                JsonValue v;
                if (!JsonValue.TryParse(File.ReadAllText(file, new System.Text.UTF8Encoding(false)), out v)
                    || !v.IsObject) return null;
                // A missing port yields 0 and the record is rejected; values beyond int range are
                // truncated by the cast.
                int port = (int)Pick(v, "port", "Port").AsLong;
                if (port <= 0) return null;
                int pid = (int)Pick(v, "pid", "Pid").AsLong;
                // A pid of 0 or less skips the liveness check, so such a record stays a candidate
                // and depends entirely on the probe.
                if (pid > 0 && !IsProcessAlive(pid)) return null;   // dead process → not live
                return new InstanceRecord
                {
                    Port = port,
                    Pid = pid,
                    Slot = (Pick(v, "claimedSlot", "ClaimedSlot").AsString ?? "").Trim(),
                    Label = (Pick(v, "label", "Label").AsString ?? "").Trim(),
                    UpdatedAt = Pick(v, "updatedAt", "UpdatedAt").AsString ?? "",
                    StartedAt = Pick(v, "startedAt", "StartedAt").AsString ?? "",
                    DocTitleFromFile = Pick(v, "docTitle", "DocTitle").AsString ?? "",
                    Version = (Pick(v, "version", "Version").AsString ?? "").Trim(),
                };
            }
            catch { return null; }   // a race with deletion, or a foreign file
        }

        // Bilingual keys, camelCase preferred.
        private static JsonValue Pick(JsonValue obj, string camel, string pascal)
        {
            JsonValue v = obj[camel];
            return v.IsNull ? obj[pascal] : v;
        }

        // A pid that cannot be looked up counts as dead; any other failure is treated as alive.
        public static bool IsProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                // ArgumentException means no such process; InvalidOperationException means it has
                // exited. Other errors, such as access denied, are treated as alive so the probe
                // decides.
                using (Process p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch { return true; }
        }

        /// <summary>Records that prove they answer a strict probe.</summary>
        public async Task<IList<InstanceRecord>> ListLiveAsync()
        {
            IList<InstanceRecord> candidates = ReadRecords();
            if (candidates.Count == 0) return candidates;
            // Probe in parallel: N sequential 600ms timeouts would add up.
            Task<ProbeResult>[] probes = new Task<ProbeResult>[candidates.Count];
            // Every probe is strict (200 only) with a 600 ms timeout, so the whole pass takes
            // about 600 ms no matter how many candidates there are.
            for (int i = 0; i < candidates.Count; i++)
                probes[i] = _http.ProbeAsync(candidates[i].Target, 600, false);
            await Task.WhenAll(probes).ConfigureAwait(false);
            List<InstanceRecord> live = new List<InstanceRecord>();
            for (int i = 0; i < candidates.Count; i++)
            {
                ProbeResult r = probes[i].Result;
                if (!r.Ok) continue;   // dead process or dead port — not live
                InstanceRecord rec = candidates[i];
                rec.HasDocument = r.HasDocument;
                // When the probe returns no title, the file title is copied in, so BestDocTitle
                // then returns the same text.
                rec.LiveDocTitle = r.DocumentTitle ?? rec.DocTitleFromFile;
                live.Add(rec);
            }
            return live;
        }

        /// <summary>The instances not known to lack a document — all a router can use.</summary>
        public static IList<InstanceRecord> Usable(IEnumerable<InstanceRecord> live)
        {
            List<InstanceRecord> usable = new List<InstanceRecord>();
            foreach (InstanceRecord rec in live)
                if (rec.HasDocument != false) usable.Add(rec);
            return usable;
        }

        /// <summary>
        /// Earliest-started record, ties by lower port. An unparseable StartedAt sorts last.
        /// </summary>
        public static InstanceRecord PickEarliest(IList<InstanceRecord> list)
        {
            InstanceRecord best = null;
            DateTime bestAt = DateTime.MaxValue;
            foreach (InstanceRecord rec in list)
            {
                DateTime at;
                if (!DateTime.TryParse(rec.StartedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out at)) at = DateTime.MaxValue;   // undated → last
                // Undated records all share DateTime.MaxValue, so among them the lower port wins.
                if (best == null || at < bestAt || (at == bestAt && rec.Port < best.Port))
                {
                    best = rec;
                    bestAt = at;
                }
            }
            return best;
        }
    }
}
