using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DrareRa.Mcp
{
    /// A bridge that fails silently is indistinguishable from one that works, so its events go to
    /// a log file.
    ///
    /// Rules for anything that logs from here:
    ///   - never write to stdout (the MCP transport) and never let a log fault become a request
    ///     fault — swallowing here is correct, every caller already has a user-visible message.
    ///   - log events (a switch, a demotion, a timeout) at Info or above, and steady-state detail
    ///     at Debug.
    public sealed class BridgeLog
    {
        readonly string _path;
        readonly bool _debug;
        /// <summary>
        /// Past 2 MiB the file is moved to ".1", replacing any older one, so at most about two
        /// files' worth is kept.
        /// </summary>
        const long MaxBytes = 2 * 1024 * 1024; // rotate rather than grow without bound
        readonly object _gate = new object();

        public BridgeLog(string path, bool debug)
        {
            _path = path;
            _debug = debug;
        }

        public void Info(string message) { Write("info", message); }
        public void Warn(string message) { Write("warn", message); }
        public void Error(string message) { Write("error", message); }

        /// Verbose detail (every routing computation, every snapshot). Off unless VELMETIX_BRIDGE_DEBUG is set.
        public void Debug(string message) { if (_debug) Write("debug", message); }

        /// An exception in plain terms — type and message, because ".ToString()" on a timeout is a
        /// multi-KB stack frame that says less than its own one-liner.
        public void Error(string message, Exception ex)
        {
            Write("error", message + " :: " + (ex == null ? "(none)" : ex.GetType().Name + ": " + ex.Message));
        }

        void Write(string level, string message)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
                        + " [" + level + "] " + message;
            // The lock serialises rotation and appends from concurrent callers.
            lock (_gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    try
                    {
                        var fi = new FileInfo(_path);
                        if (fi.Exists && fi.Length > MaxBytes)
                        {
                            string old = _path + ".1";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(_path, old);
                        }
                    }
                    catch { /* rotation is best-effort */ }

                    // Only a new file gets a UTF-8 BOM; appends leave it out so no BOM appears
                    // mid-file.
                    if (!File.Exists(_path))
                        File.WriteAllText(_path, line + Environment.NewLine, new UTF8Encoding(true));
                    else
                        File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch
                {
                    // A locked or read-only log file must not break the bridge; the MCP client
                    // is waiting on this process for an actual answer.
                }

                // stderr is a last resort: there are clients that do capture it.
                try { Console.Error.WriteLine(line); } catch { }
            }
        }

        /// Log the message at Info only when the key differs from the caller's last one.
        public void Once(ref string lastKey, string key, string message)
        {
            // Ordinal comparison; with a null lastKey the first call always logs.
            if (string.Equals(lastKey, key, StringComparison.Ordinal)) return;
            lastKey = key;
            Info(message);
        }
    }
}
