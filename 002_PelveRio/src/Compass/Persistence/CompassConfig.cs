using System;
using System.IO;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Compass.Persistence
{
    /// Compass settings, edited in the home window and saved as config.json in the Compass folder.
    internal sealed class CompassConfig
    {
        private static readonly object _lock = new object();
        private static CompassConfig _current;

        public bool Enabled { get; set; } = true;
        /// "DoubleShift", "CtrlSpace" or "ShiftSpace".
        public string Hotkey { get; set; } = "DoubleShift";
        public bool CloseOnFocusLoss { get; set; } = true;
        public bool ShowBreadcrumb { get; set; } = true;
        public bool ShowShortcutChips { get; set; } = true;
        public bool ShowPilotRowAlways { get; set; }
        public int MaxResults { get; set; } = 30;
        public bool IncludeNativeCommands { get; set; } = true;
        public bool IncludeAddinCommands { get; set; } = true;
        public bool IncludeVelmetixCommands { get; set; } = true;
        public bool IncludeNavigation { get; set; } = true;
        public bool IncludePilotFallback { get; set; } = true;

        private static string FilePath => Path.Combine(VelmetixAppData.RoamingDir("Compass"), "config.json");

        public static CompassConfig Current
        {
            get
            {
                lock (_lock)
                {
                    if (_current == null) _current = Load();
                    return _current;
                }
            }
        }

        private static CompassConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<CompassConfig>(File.ReadAllText(FilePath)) ?? new CompassConfig();
            }
            catch (Exception ex) { PilotLog.Warn("Compass config unreadable, using defaults: " + ex.Message); }
            return new CompassConfig();
        }

        public void Save()
        {
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented)); }
            catch (Exception ex) { PilotLog.Warn("Compass config save failed: " + ex.Message); }
        }
    }
}
