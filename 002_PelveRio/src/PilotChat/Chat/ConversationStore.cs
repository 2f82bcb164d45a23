/*
 * Saves each conversation as one indented JSON file, named from its id, in a "conversations"
 * folder under the configuration directory. Save writes a temporary file first and then swaps it
 * in. ListAll loads every JSON file through TryLoadFile and sorts the results by UpdatedAt, newest
 * first. Delete and DeleteAll also clear the attachment cache for each id. Failures are mostly
 * logged and reported as false, null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Chat
{
    internal sealed class ConversationStore
    {
        private const string SubFolder = "conversations";

        public static string GetDirectory()
        {
            string root = PilotConfiguration.GetConfigDirectory();
            string dir = Path.Combine(root, SubFolder);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public List<Conversation> ListAll()
        {
            var result = new List<Conversation>();
            string dir;
            // If the directory cannot be found or created, the listing is an empty list and
            // nothing is logged.
            try { dir = GetDirectory(); }
            catch { return result; }

            string[] files;
            try { files = Directory.GetFiles(dir, "*.json"); }
            catch (Exception ex)
            {
                PilotLog.Warn("ConversationStore enumerate failed: " + ex.Message);
                return result;
            }

            foreach (string f in files)
            {
                Conversation conv = TryLoadFile(f);
                if (conv != null) result.Add(conv);
            }

            return result
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();
        }

        public Conversation Load(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return TryLoadFile(GetFilePath(id));
        }

        public bool Save(Conversation c)
        {
            if (c == null) return false;

            // A conversation with no user, assistant or tool-result turn is not written, and the
            // method returns false.
            if (!c.HasContent) return false;

            try
            {
                // This updates PreviewText on the caller's object before it is serialized.
                c.RefreshPreview();

                string finalPath = GetFilePath(c.Id);
                // The JSON is written to a ".tmp" file first, so a failed write leaves any
                // previously saved file unchanged.
                string tmpPath = finalPath + ".tmp";
                string json = JsonConvert.SerializeObject(c, Formatting.Indented);
                File.WriteAllText(tmpPath, json);

                // File.Replace needs an existing target, so a first save uses a move instead, and
                // passing null keeps no backup copy.
                if (File.Exists(finalPath))
                    File.Replace(tmpPath, finalPath, null);
                else
                    File.Move(tmpPath, finalPath);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ConversationStore.Save(" + c.Id + ") failed: " + ex.Message);
                return false;
            }
        }

        public bool Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            try
            {
                string path = GetFilePath(id);
                if (File.Exists(path)) File.Delete(path);
                // The attachment cache is cleared even when no conversation file exists for this
                // id.
                AttachmentStore.DeleteConversationCache(id);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ConversationStore.Delete(" + id + ") failed: " + ex.Message);
                return false;
            }
        }

        public bool DeleteAll()
        {
            try
            {
                string dir = GetDirectory();
                foreach (string f in Directory.EnumerateFiles(dir, "*.json"))
                {
                    try
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        File.Delete(f);
                        AttachmentStore.DeleteConversationCache(id);
                    }
                    catch { /* best effort */ }
                }
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ConversationStore.DeleteAll failed: " + ex.Message);
                return false;
            }
        }

        private static string GetFilePath(string id)
        {
            // Only letters, digits, '-' and '_' are kept, so "a.b" and "ab" both map to ab.json.
            // An id made only of other characters maps to unknown.json.
            string safe = string.IsNullOrEmpty(id)
                ? "unknown"
                : new string(id.Where(IsSafeChar).ToArray());
            if (string.IsNullOrEmpty(safe)) safe = "unknown";
            return Path.Combine(GetDirectory(), safe + ".json");
        }

        private static bool IsSafeChar(char c)
            => char.IsLetterOrDigit(c) || c == '-' || c == '_';

        /// <summary>
        /// Never throws; a corrupt file is logged and skipped rather than taking down the listing.
        /// </summary>
        private static Conversation TryLoadFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return null;
                var conv = JsonConvert.DeserializeObject<Conversation>(json);
                if (conv == null || string.IsNullOrWhiteSpace(conv.Id)) return null;
                // A file whose "turns" value is null still gives a usable, empty list of turns.
                if (conv.Turns == null) conv.Turns = new System.Collections.Generic.List<ChatTurn>();
                return conv;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ConversationStore: skipping corrupt file '" + path + "': " + ex.Message);
                return null;
            }
        }
    }
}
