/*
 * Writes one JSON object per applied fix as a line of fix_log.jsonl under the roaming ModelDoctor
 * folder, and reads those lines back as FixLogEntry objects. Append builds each line by hand
 * through Quote, while ReadAll parses each line with Json.NET, so the keys written here are the
 * ones that deserialization has to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelveRio.Core.Infrastructure;

namespace PelveRio.ModelDoctor.Fixes
{
    // Append-only record of every applied fix (one JSON object per line),
    // so runs can be reviewed and debugged after the fact.
    public static class FixAuditLog
    {
        public static void Append(string projectTitle, string fixTitle, int count)
        {
            try
            {
                string path = Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), "fix_log.jsonl");
                // The timestamp uses the round-trip "o" format in local time, and count is spliced
                // in unquoted as a JSON number.
                string line = "{\"ts\":\"" + DateTime.Now.ToString("o") + "\",\"project\":" + Quote(projectTitle)
                            + ",\"fix\":" + Quote(fixTitle) + ",\"count\":" + count + "}";
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch { } // logging must never break a fix
        }

        private static string Quote(string s)
        {
            if (s == null) return "null";
            // Backslashes are escaped before quotes so the backslash added for a quote is not
            // doubled; a null title becomes JSON null rather than a string.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public static List<FixLogEntry> ReadAll()
        {
            var list = new List<FixLogEntry>();
            try
            {
                string path = Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), "fix_log.jsonl");
                if (!File.Exists(path)) return list;
                foreach (var raw in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // A line that fails to parse is dropped, and reading continues with the next
                    // line.
                    try { var e = JsonConvert.DeserializeObject<FixLogEntry>(raw); if (e != null) list.Add(e); }
                    catch { }
                }
            }
            catch { }
            return list;
        }
    }
}
