using System;
using System.IO;
using PelveRio.Core.Infrastructure;

namespace PelveRio.TabTinter.Core
{
    /// <summary>
    /// Diagnostic log of Tab Tinter: tabtinter.log in the TabTinter folder. Never throws into the
    /// caller.
    /// </summary>
    internal static class TabTinterLog
    {
        private static readonly object Sync = new object();

        public static void Info(string message) => Write("INFO ", message, null);
        public static void Warn(string message) => Write("WARN ", message, null);
        public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + level + "  " + message
                              + (ex != null ? Environment.NewLine + ex : "") + Environment.NewLine;
                lock (Sync)
                    File.AppendAllText(Path.Combine(VelmetixAppData.RoamingDir("TabTinter"), "tabtinter.log"), line);
            }
            catch
            {
                // Logging must never throw into caller code.
            }
        }
    }
}
