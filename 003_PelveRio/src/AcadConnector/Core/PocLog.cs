using System;
using System.IO;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>
    /// Plug-in log: one line per event in poc.log beside the connector's other files.
    /// Never throws; a failed write is dropped.
    /// </summary>
    internal static class PocLog
    {
        private static readonly object _lock = new object();

        public static string LogPath => Path.Combine(DrareRa.Profiles.ConnectorProfile.Cad.ConfigDir, "poc.log");

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception? ex)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}" + (ex != null ? " | " + ex : "") + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
