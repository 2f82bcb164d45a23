/*
 * Holds the connector's port, auto-start and code-execution settings, bound to config.json keys
 * through JsonProperty. Load falls back to the defaults whenever the file is missing or cannot be
 * read.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>The connector's settings, kept as config.json in the connector folder.</summary>
    internal sealed class PilotConfiguration
    {
        [JsonProperty("port")] public int Port { get; set; } = DrareRa.Profiles.ConnectorProfile.Cad.DefaultPort;
        [JsonProperty("autoStart")] public bool AutoStart { get; set; }
        /// <summary>
        /// Code execution stays on unless config.json sets executeCodeEnabled to false; keys absent
        /// from the file keep these initializer values.
        /// </summary>
        [JsonProperty("executeCodeEnabled")] public bool ExecuteCodeEnabled { get; set; } = true;

        public static string FilePath => Path.Combine(DrareRa.Profiles.ConnectorProfile.Cad.ConfigDir, "config.json");

        /// <summary>Reads config.json; a missing or unreadable file gives the defaults.</summary>
        public static PilotConfiguration Load()
        {
            try
            {
                // A file containing only null deserializes to null, which the ?? turns into
                // defaults. Malformed JSON throws into the catch, which logs it and falls through
                // to the defaults below.
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<PilotConfiguration>(File.ReadAllText(FilePath)) ?? new PilotConfiguration();
            }
            catch (Exception ex) { PocLog.Warn("Config load failed, using defaults. " + ex.Message); }
            return new PilotConfiguration();
        }
    }
}
