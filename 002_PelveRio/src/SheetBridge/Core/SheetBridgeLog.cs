using System;
using System.IO;
using PelveRio.SheetBridge.Persistence;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Tiny diagnostic logger for SheetBridge. Writes sheetbridge.log into the SheetBridge
    /// local folder. No external dependency.
    /// </summary>
    internal static class SheetBridgeLog
    {
        // Cap the log by rotating when it passes 2 MB: the current file is renamed to
        // sheetbridge.log.1 (replacing any older .1) and a fresh file starts, so total disk
        // use stays bounded at ~4 MB.
        private const long MaxBytes = 2L * 1024 * 1024;

        private static string _path;
        private static string Path
        {
            get
            {
                // The path is resolved once. If that fails it is cached as empty, and every later
                // write then fails inside Write's catch without retrying.
                if (_path == null)
                {
                    try { _path = System.IO.Path.Combine(SheetBridgePaths.LocalDir, "sheetbridge.log"); }
                    catch { _path = string.Empty; }
                }
                return _path;
            }
        }

        private static readonly object Sync = new object();

        // Approximate running size of the current file, rather than querying the filesystem
        // on every write. -1 means not yet initialised from disk.
        private static long _approxBytes = -1;

        public static void Write(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            try
            {
                // A single lock serializes the rotation check and the append, so two threads
                // cannot both rotate or interleave partial lines.
                lock (Sync)
                {
                    string line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message
                                  + Environment.NewLine;
                    // This counts characters, not encoded bytes. Non-ASCII text can therefore push
                    // the real size a little past MaxBytes before a roll.
                    RollIfNeeded(line.Length);
                    File.AppendAllText(Path, line);
                }
            }
            catch
            {
                // Logging must never throw into caller code.
            }
        }

        private static void RollIfNeeded(int addingChars)
        {
            try
            {
                string path = Path;
                if (string.IsNullOrEmpty(path)) return;

                if (_approxBytes < 0)
                    _approxBytes = File.Exists(path) ? new FileInfo(path).Length : 0;

                _approxBytes += addingChars;
                if (_approxBytes < MaxBytes) return;

                string rolled = path + ".1";
                try { if (File.Exists(rolled)) File.Delete(rolled); } catch { }
                // If the move fails, the counter is still reset, so the current file keeps growing
                // until the next 2 MB of counted writes.
                try { File.Move(path, rolled); } catch { }
                _approxBytes = 0;
            }
            catch
            {
                // Rotation is best-effort; never let it break logging.
                _approxBytes = 0;
            }
        }

        public static void Write(string scope, string message)
        {
            Write("[" + scope + "] " + message);
        }

        public static void Exception(string scope, Exception ex)
        {
            if (ex == null) return;
            Write(scope, ex.GetType().Name + ": " + ex.Message);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                foreach (string s in ex.StackTrace.Split('\n'))
                    Write("    " + s.TrimEnd('\r'));
            }
            // Inner exceptions are logged recursively with the scope extended, e.g. "X inner
            // inner" at the second level.
            if (ex.InnerException != null) Exception(scope + " inner", ex.InnerException);
        }
    }
}
