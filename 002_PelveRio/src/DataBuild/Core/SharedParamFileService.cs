using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    public class SharedParamFileData
    {
        public string FilePath { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
        public List<SharedParamEntry> Parameters { get; set; } = new List<SharedParamEntry>();
        public bool IsDirty { get; set; }
    }

    public static class SharedParamFileService
    {
        public static SharedParamFileData Load(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Shared parameter file not found.", path);
            var data = new SharedParamFileData { FilePath = path };
            var groupIds = new Dictionary<int, string>();
            var lines = ReadAllLinesSmart(path);
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var p = line.Split('\t');
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    case "META": break;
                    case "GROUP":
                    {
                        if (p.Length < 3 || !int.TryParse(p[1], out int id)) break;
                        string name = p[2].Trim();
                        groupIds[id] = name;
                        if (!data.Groups.Contains(name)) data.Groups.Add(name);
                        break;
                    }
                    case "PARAM":
                    {
                        if (p.Length < 6) break;
                        if (!Guid.TryParse(p[1], out Guid guid)) break;
                        int.TryParse(p[5], out int groupId);
                        bool visible = true;
                        if (p.Length > 6 && int.TryParse(p[6], out int vis)) visible = vis != 0;
                        int.TryParse(p.Length > 8 ? p[8] : "1", out int userMod);
                        int.TryParse(p.Length > 9 ? p[9] : "0", out int hideNoVal);

                        data.Parameters.Add(new SharedParamEntry
                        {
                            Guid = guid,
                            Name = p[2].Trim(),
                            DataType = p[3].Trim(),
                            DataCategory = p.Length > 4 ? p[4].Trim() : string.Empty,
                            Group = groupIds.TryGetValue(groupId, out var g) ? g : "Default Group",
                            Visible = visible,
                            Description = p.Length > 7 ? p[7].Trim() : string.Empty,
                            UserModifiable = userMod == 1,
                            HideWhenNoValue = hideNoVal == 1,
                        });
                        break;
                    }
                }
            }
            return data;
        }

        public static void Save(SharedParamFileData data, string path)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path is empty.", nameof(path));
            var sb = new StringBuilder();
            sb.AppendLine("# This is a Revit shared parameter file.");
            sb.AppendLine("# Do not edit manually.");
            sb.AppendLine("*META\tVERSION\tMINVERSION");
            sb.AppendLine("META\t2\t1");

            var groups = data.Parameters.Select(p => p.Group).Concat(data.Groups).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g).ToList();
            if (!groups.Any()) groups.Add("Default Group");
            var groupIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            sb.AppendLine("*GROUP\tID\tNAME");
            for (int i = 0; i < groups.Count; i++)
            {
                groupIds[groups[i]] = i + 1;
                sb.AppendLine($"GROUP\t{i + 1}\t{SanitizeField(groups[i])}");
            }

            sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var p in data.Parameters.OrderBy(x => x.Group).ThenBy(x => x.Name))
            {
                int gid = groupIds.TryGetValue(p.Group ?? string.Empty, out var gi) ? gi : 1;
                sb.AppendLine(string.Join("\t",
                    "PARAM",
                    p.Guid.ToString().ToLowerInvariant(),
                    SanitizeField(p.Name),
                    SanitizeField(p.DataType),
                    SanitizeField(p.DataCategory ?? string.Empty),
                    gid,
                    p.Visible ? 1 : 0,
                    SanitizeField(p.Description ?? string.Empty),
                    p.UserModifiable ? 1 : 0,
                    p.HideWhenNoValue ? 1 : 0));
            }

            File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
        }

        public static SharedParamFileData CreateNew() => new SharedParamFileData { Groups = new List<string> { "Default Group" } };

        private static string SanitizeField(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Reads the file's lines without trusting it to be UTF-8: a BOM decides first, then
        /// UTF-16LE without BOM, then strict UTF-8; the default encoding is the final fallback.
        /// </summary>
        private static string[] ReadAllLinesSmart(string path)
        {
            var bytes = File.ReadAllBytes(path);
            if (HasBom(bytes))
                return File.ReadAllLines(path);
            if (LooksLikeUtf16NoBom(bytes))
            {
                string le = Encoding.Unicode.GetString(bytes);
                return SplitLines(le);
            }
            try
            {
                string utf8 = new UTF8Encoding(false, true).GetString(bytes);
                return SplitLines(utf8);
            }
            catch (DecoderFallbackException)
            {
                string native = Encoding.Default.GetString(bytes);
                return SplitLines(native);
            }
        }

        private static bool HasBom(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return true;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return true;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return true;
            return false;
        }

        /// <summary>Cheap pre-UTF-8 heuristic: UTF-16LE ASCII text has many interleaved zero high bytes in the leading ASCII region.</summary>
        private static bool LooksLikeUtf16NoBom(byte[] b)
        {
            if (b.Length < 16 || (b.Length & 1) != 0) return false;
            int n = Math.Min(b.Length, 1024);
            int zErr = 0, zSig = 0;
            for (int i = 0; i < n; i++)
            {
                if (b[i] != 0) continue;
                if ((i & 1) == 0) zErr++;
                else zSig++;
            }
            return zSig > n / 4 && zErr == 0;
        }

        private static string[] SplitLines(string text)
        {
            var lines = new List<string>();
            using (var sr = new StringReader(text))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(line);
            }
            return lines.ToArray();
        }
    }
}
