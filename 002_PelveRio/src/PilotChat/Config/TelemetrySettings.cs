/*
 * Holds the telemetry consent choice, a per-install id and an endpoint, and persists them as
 * indented JSON in the Pilot config directory. LoadOrCreate never throws; it returns defaults when
 * the file is missing, unreadable or deserializes to null. Save writes a temp file, swaps it over
 * the existing one, and reports success as a bool. RotateAnonId changes only memory, so callers
 * must follow it with Save to persist the new id.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Persisted telemetry config, stored as telemetry.json next to
    /// pilot.config.json.
    /// </summary>
    internal sealed class TelemetrySettings
    {
        private const string FileName = "telemetry.json";

        /// <summary>
        /// null = never asked. true = agreed. false = declined.
        /// </summary>
        [JsonProperty("optedIn")]
        public bool? OptedIn { get; set; }

        /// <summary>Random per-install identifier.</summary>
        [JsonProperty("anonId")]
        public string AnonId { get; set; }

        [JsonProperty("endpointUrl")]
        public string EndpointUrl { get; set; }

        public static string GetFilePath()
            => Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);

        public static TelemetrySettings LoadOrCreate()
        {
            var path = GetFilePath();
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var loaded = JsonConvert.DeserializeObject<TelemetrySettings>(json);
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to defaults.
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("TelemetrySettings load failed, using defaults. " + ex.Message);
            }
            return new TelemetrySettings();
        }

        public bool Save()
        {
            var path = GetFilePath();
            var temp = path + ".tmp";
            try
            {
                // Creating the directory first lets a first run with no config directory still
                // save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(temp, json);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Error("TelemetrySettings.Save failed at " + path, ex);
                // The leftover temp file is removed best-effort, and a failed delete is ignored so
                // the method still returns false.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        public void RotateAnonId()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            AnonId = Guid.NewGuid().ToString("N");
        }
    }
}
