using System;
using System.IO;
using System.Text;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Audit log dedicated to *code the agent ran*.
    /// Each execution writes a block with timestamp + source + outcome, making it possible to reconstruct
    /// what an assistant did after the fact.
    /// <para>
    /// Lives in a separate file from PilotLog to keep the diagnostic log from being buried under
    /// multi-hundred-line code bodies that the agent pastes in.
    /// </para>
    /// </summary>
    internal static class PilotAuditLog
    {
        private static string? _logDir;
        private static readonly object _lock = new object();
        private static bool _initialized;

        /// <summary>Record an executed snippet and its outcome.</summary>
        /// <param name="sourceCode">The user/agent-supplied source. May be null for non-code tools.</param>
        /// <param name="outcome">Short human-readable summary — success, exception message, etc.</param>
        /// <param name="duration">Wall-clock time the run took.</param>
        /// <param name="exception">If the run threw, the full exception. Pass null for success.</param>
        public static void RecordExecution(string? sourceCode, string outcome, TimeSpan duration, Exception? exception = null)
        {
            try
            {
                EnsureInitialized();

                var sb = new StringBuilder();
                // Each entry opens with an 80-character rule of '=' so blocks stay easy to split
                // when read back.
                sb.Append('=', 80).AppendLine();
                sb.Append("Timestamp: ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.Append("Thread:    ").AppendLine($"T{System.Threading.Thread.CurrentThread.ManagedThreadId}");
                sb.Append("Duration:  ").AppendLine($"{duration.TotalMilliseconds:0.0} ms");
                sb.Append("Outcome:   ").AppendLine(outcome ?? "<unspecified>");

                if (exception != null)
                {
                    sb.AppendLine("Exception:");
                    sb.Append("  Type:    ").AppendLine(exception.GetType().FullName);
                    sb.Append("  Message: ").AppendLine(exception.Message);
                    if (!string.IsNullOrEmpty(exception.StackTrace))
                    {
                        sb.AppendLine("  Stack:");
                        // Stack lines are split on '\n' and stripped of '\r' so CRLF traces are
                        // not double-spaced, then indented under the exception.
                        foreach (var line in exception.StackTrace.Split('\n'))
                            sb.Append("    ").AppendLine(line.TrimEnd('\r'));
                    }
                }

                sb.AppendLine("--- Code ---");
                sb.AppendLine(sourceCode ?? "<null>");
                sb.AppendLine();

                // The file name is taken at write time, so an entry logged just after midnight
                // goes into the new day's file.
                var path = GetCurrentLogFilePath();
                // The text is built outside the lock; only the append is serialized, keeping
                // concurrent entries from interleaving.
                lock (_lock)
                {
                    File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                // Diagnostic-only — never let an audit-log write failure corrupt the tool's actual response.
                try { PilotLog.Error("PilotAuditLog write failed.", ex); } catch { }
            }
        }

        private static void EnsureInitialized()
        {
            // Unlocked fast path; the second check inside the lock stops two first callers from
            // both initializing.
            if (_initialized) return;
            // Single-threaded init under _lock.
            lock (_lock)
            {
                if (_initialized) return;
                var baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelveRio", "Pilot", "logs");
                // Creating the directory is a no-op when it already exists.
                Directory.CreateDirectory(baseDir);
                _logDir = baseDir;
                _initialized = true;
            }
        }

        private static string GetCurrentLogFilePath()
        {
            // Daily files so they don't grow without bound. MCP servers can produce thousands of
            // executions on busy agents — splitting by date keeps each file scannable.
            var fileName = $"executions_{DateTime.Now:yyyyMMdd}.log";
            // Valid only after EnsureInitialized has set _logDir.
            return Path.Combine(_logDir!, fileName);
        }

        /// <summary>Path to the directory holding audit logs.</summary>
        public static string GetLogDirectory()
        {
            EnsureInitialized();
            return _logDir!;
        }
    }
}
