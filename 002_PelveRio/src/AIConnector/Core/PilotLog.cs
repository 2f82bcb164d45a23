/*
 * Appends timestamped lines to a per-day UTF-8 file under the local application-data folder,
 * dropping messages below a process-wide minimum level. Every public logging call funnels into
 * Write, which creates the log directory once, formats the line and appends it under a lock so
 * concurrent threads don't interleave their text. Any failure while writing is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Lightweight file logger for VELMETIX Pilot AI (MCP). Written to
    /// <c>%LOCALAPPDATA%\PelveRio\Pilot\logs\pilot_YYYYMMDD.log</c>. Kept intentionally
    /// dependency-free so the logger still works if the host/bridge fail to load.
    /// </summary>
    internal static class PilotLog
    {
        /// <summary>
        /// Declaration order is the severity order: Write compares levels numerically, so Debug
        /// &lt; Info &lt; Warn &lt; Error.
        /// </summary>
        public enum LogLevel { Debug, Info, Warn, Error }

        private static string? _logDir;
        private static readonly object _lock = new object();
        /// <summary>
        /// Debug messages are dropped until SetMinLevel lowers this; PilotAppHost sets it from the
        /// configuration at startup.
        /// </summary>
        private static LogLevel _minLevel = LogLevel.Info;
        private static bool _initialized;

        public static void SetMinLevel(LogLevel level) { _minLevel = level; }

        public static void Debug(string message) => Write(LogLevel.Debug, message, null);
        public static void Info(string message) => Write(LogLevel.Info, message, null);
        public static void Warn(string message) => Write(LogLevel.Warn, message, null);
        public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

        private static void Write(LogLevel level, string message, Exception? ex)
        {
            // Checked before any formatting or file work, so a filtered call costs only a
            // comparison.
            if (level < _minLevel)
                return;

            try
            {
                EnsureInitialized();
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Padding to five characters aligns the bracket: Info becomes "[INFO ]" and Error
                // becomes "[ERROR]".
                var levelStr = level.ToString().ToUpperInvariant().PadRight(5);

                var sb = new StringBuilder();
                sb.Append(timestamp).Append(' ');
                sb.Append('[').Append(levelStr).Append(']').Append(' ');
                sb.Append("[T").Append(threadId).Append(']').Append(' ');
                sb.Append(message ?? "<null>");

                // An exception adds its type, message and stack on the following lines, all
                // appended as one block under the lock.
                if (ex != null)
                {
                    sb.AppendLine();
                    sb.Append("    Exception: ").Append(ex.GetType().FullName);
                    sb.AppendLine();
                    sb.Append("    Message:   ").Append(ex.Message);
                    sb.AppendLine();
                    sb.Append("    Stack:");
                    sb.AppendLine();
                    sb.Append(ex.StackTrace ?? "<no stack>");
                }

                var line = sb.ToString();
                // The date is read on every write, so a session that runs past midnight moves to
                // the next day's file.
                var filePath = GetCurrentLogFilePath();
                lock (_lock)
                {
                    File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never throw into Revit.
            }
        }

        private static void EnsureInitialized()
        {
            // The unlocked read skips the lock once setup is done; the second check inside the
            // lock stops a second thread from repeating the setup.
            if (_initialized) return;
            lock (_lock)
            {
                if (_initialized) return;
                var baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelveRio", "Pilot", "logs");
                Directory.CreateDirectory(baseDir);
                _logDir = baseDir;
                _initialized = true;
            }
        }

        private static string GetCurrentLogFilePath()
        {
            var fileName = $"pilot_{DateTime.Now:yyyyMMdd}.log";
            return Path.Combine(_logDir!, fileName);
        }

        /// <summary>Path to the directory holding the current day's log files.</summary>
        public static string GetLogDirectory()
        {
            EnsureInitialized();
            return _logDir!;
        }
    }
}
