#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PelveRio.AIConnector.Core
{
    internal sealed class PilotConfiguration
    {
        /// <summary>
        /// Stored under the per-user local application data folder, see GetConfigDirectory.
        /// </summary>
        private const string ConfigFileName = "config.json";

        // Tools that stay OFF until the user opts in. Any flag that is already explicitly in the
        // user's config is honoured as-is.
        private static readonly HashSet<string> DefaultDisabledTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sync_with_central"
        };

        [JsonProperty("port")]
        public int Port { get; set; } = 7823;

        [JsonProperty("autoStart")]
        public bool AutoStart { get; set; }

        [JsonProperty("executeCodeEnabled")]
        public bool ExecuteCodeEnabled { get; set; } = true;

        /// <summary>
        /// Whether the Dynamo tools are visible to MCP clients. Defaults to <c>true</c>; when
        /// off, every dynamo_* tool is disabled.
        /// </summary>
        [JsonProperty("dynamoEnabled")]
        public bool DynamoEnabled { get; set; } = true;

        [JsonProperty("logLevel")]
        public string LogLevel { get; set; } = PilotLog.LogLevel.Info.ToString();

        /// <summary>
        /// The dictionary is case-insensitive, so "Foo" and "foo" address the same flag.
        /// </summary>
        [JsonProperty("toolFlags")]
        public Dictionary<string, bool> ToolFlags { get; set; }
            = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// User-assigned labels per Revit model — keyed by document path (or title
        /// for docs that haven't been saved yet). The agent uses these to disambiguate when
        /// several projects are open; if a doc isn't labelled, the agent falls back to the
        /// doc's title.
        /// </summary>
        [JsonProperty("instanceLabels")]
        public Dictionary<string, string> InstanceLabels { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string GetConfigDirectory()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelveRio", "Pilot");
            // Every path lookup creates the folder, so callers can write to it without checking
            // first.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetConfigFilePath()
        {
            return Path.Combine(GetConfigDirectory(), ConfigFileName);
        }

        public static PilotConfiguration LoadOrCreate()
        {
            var path = GetConfigFilePath();
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // Json.NET fills values missing from the file with the property initializers;
                    // the null checks below cover keys written explicitly as null, which would
                    // otherwise replace the case-insensitive dictionaries.
                    var loaded = JsonConvert.DeserializeObject<PilotConfiguration>(json);
                    if (loaded != null)
                    {
                        if (loaded.ToolFlags == null)
                            loaded.ToolFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        if (loaded.InstanceLabels == null)
                            loaded.InstanceLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        if (string.IsNullOrWhiteSpace(loaded.LogLevel))
                            loaded.LogLevel = PilotLog.LogLevel.Info.ToString();
                        PilotLog.Info("Configuration loaded from " + path);
                        return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unreadable or malformed JSON falls through to defaults; the existing file is
                // left in place.
                PilotLog.Warn("Config load failed, falling back to defaults. " + ex.Message);
            }

            var fresh = new PilotConfiguration();
            if (!File.Exists(path))
                fresh.SaveSilently();
            return fresh;
        }

        public bool Save()
        {
            var path = GetConfigFilePath();
            var tempPath = path + ".tmp";
            try
            {
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                // The JSON is written to a temp file first, so a failure while writing leaves the
                // existing config untouched.
                File.WriteAllText(tempPath, json);
                // File.Move does not overwrite an existing target, so the old file is deleted
                // first.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tempPath, path);
                PilotLog.Debug("Configuration saved to " + path);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Error("Failed to save configuration to " + path, ex);
                // A failed save removes the leftover temp file so it cannot be mistaken for config
                // later.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }

        private void SaveSilently()
        {
            try { Save(); } catch { }
        }

        public bool IsToolEnabled(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return false;
            // Dynamo master switch — when off, every dynamo_* tool stays disabled regardless
            // of the per-tool flag map.
            if (!DynamoEnabled && toolName.StartsWith("dynamo_", StringComparison.OrdinalIgnoreCase))
                return false;
            // An explicit flag beats the default list, so a user can turn on a default-disabled
            // tool; the Dynamo switch above overrides even explicit flags.
            if (ToolFlags != null && ToolFlags.TryGetValue(toolName, out var enabled))
                return enabled;
            // Tools absent from the flag map are on unless listed in DefaultDisabledTools.
            return !DefaultDisabledTools.Contains(toolName);
        }

        /// <summary>
        /// Friendly label the user assigned to this doc, or the doc's title when nothing has
        /// been configured. Project alias — the agent uses this to disambiguate which model
        /// a tool call targets when several are open.
        /// </summary>
        public string GetLabelForDoc(string? docPath, string? docTitle)
        {
            try
            {
                if (!string.IsNullOrEmpty(docPath) &&
                    InstanceLabels != null &&
                    InstanceLabels.TryGetValue(docPath!, out var lbl) &&
                    !string.IsNullOrWhiteSpace(lbl))
                    return lbl.Trim();
            }
            catch { }
            // Falls back to the title, or to an empty string when there is no title.
            return docTitle ?? "";
        }

        /// <summary>Assign or clear a label for a doc — empty/whitespace removes the entry.</summary>
        public void SetLabelForDoc(string? docPath, string? label)
        {
            // Without a path there is no key, so the call does nothing.
            if (string.IsNullOrEmpty(docPath)) return;
            if (InstanceLabels == null)
                InstanceLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(label))
                InstanceLabels.Remove(docPath!);
            else
                InstanceLabels[docPath!] = label.Trim();
        }

        public PilotLog.LogLevel GetLogLevelEnum()
        {
            // Parsing ignores case, so "warn" and "WARN" both match; unknown text falls back to
            // Info.
            if (Enum.TryParse<PilotLog.LogLevel>(LogLevel, true, out var lvl))
                return lvl;
            return PilotLog.LogLevel.Info;
        }
    }
}
