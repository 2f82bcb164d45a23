using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.AIConnector.Core;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Persists named projects to projects.json in the configuration directory.
    /// A flat JSON list, written to a temp file first and then moved into place.
    /// Reads go to the file on every call, so there is no cache to invalidate.
    /// </summary>
    internal sealed class ProjectStore
    {
        static readonly ProjectStore _instance = new ProjectStore();
        const string FileName = "projects.json";
        static readonly object Gate = new object();

        public static ProjectStore Instance => _instance;

        private ProjectStore() { }

        /// <summary>
        /// The path is recomputed on every call, so it follows the current configuration directory.
        /// </summary>
        public static string GetFilePath()
            => Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);

        public List<ChatProject> ListAll()
        {
            var list = ReadFile() ?? new List<ChatProject>();
            // Sorting ignores case under the current culture, and a null name sorts as empty.
            list.Sort((a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        public ChatProject Get(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var list = ReadFile() ?? new List<ChatProject>();
            // Ids are matched exactly, case-sensitive, unlike names.
            return list.Find(p => string.Equals(p.Id, id, StringComparison.Ordinal));
        }

        public string ResolveName(string id)
        {
            var p = Get(id);
            return p == null ? null : p.Name;
        }

        /// <summary>
        /// Create a project by name. Returns null when the name is empty or
        /// whitespace, or when the file cannot be written; names longer than
        /// 80 characters are cut. Returns the existing project with the same
        /// name (case-insensitive) if one already exists, so callers can use
        /// the result without checking for duplicates.
        /// </summary>
        public ChatProject Create(string name)
        {
            name = Normalize(name);
            if (name == null) return null;

            // The read-change-write cycle is done under one lock so two writers inside this
            // process cannot lose each other's changes.
            lock (Gate)
            {
                var list = ReadFile();
                if (list == null) return null;
                // Name comparison follows the sort order in ListAll, current culture and ignoring
                // case.
                var existing = list.Find(p => string.Equals(p.Name ?? "", name, StringComparison.CurrentCultureIgnoreCase));
                if (existing != null) return existing;

                var project = new ChatProject
                {
                    Id = ChatProject.NewId(),
                    Name = name,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
                list.Add(project);
                // A failed write returns null, and the project added to the list is dropped.
                return WriteFile(list) ? project : null;
            }
        }

        public bool Rename(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            name = Normalize(name);
            if (name == null) return false;

            lock (Gate)
            {
                var list = ReadFile();
                if (list == null) return false;
                var p = list.Find(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                if (p == null) return false;
                // A rename does not check whether another project already has the same name, so
                // duplicate names can arise here.
                p.Name = name; p.UpdatedAt = DateTime.Now;
                return WriteFile(list);
            }
        }

        public bool Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            lock (Gate)
            {
                var list = ReadFile();
                if (list == null) return false;
                if (list.RemoveAll(p => string.Equals(p.Id, id, StringComparison.Ordinal)) == 0) return false;
                return WriteFile(list);
            }
        }

        static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            // Cut at 80 characters, then trimmed again, so a cut that ends on spaces leaves no
            // trailing space.
            if (name.Length > 80) name = name.Substring(0, 80).Trim();
            return name.Length == 0 ? null : name;
        }

        static List<ChatProject> ReadFile()
        {
            try
            {
                string path = GetFilePath();
                if (!File.Exists(path)) return new List<ChatProject>();
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return new List<ChatProject>();
                var list = JsonConvert.DeserializeObject<List<ChatProject>>(json);
                if (list == null) return new List<ChatProject>();
                // Entries without an id cannot be found, renamed or deleted, so they are dropped
                // on every read. The next write saves the list without them.
                list.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Id));
                return list;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ProjectStore.ReadFile failed: " + ex.Message);
                // A broken or unreadable file reads as null. Readers treat it as an empty list,
                // and create, rename and delete give up without writing over the file.
                return null;
            }
        }

        static bool WriteFile(List<ChatProject> list)
        {
            try
            {
                string path = GetFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                // The whole list is written to a separate file first, so a failed write leaves the
                // current file as it was.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(list, Formatting.Indented));
                // An existing file is swapped in place with File.Replace, so projects.json is
                // never missing.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ProjectStore.WriteFile failed: " + ex.Message);
                return false;
            }
        }
    }
}
