using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.Core.Infrastructure;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Trace logging for the Model Doctor progress windows. Fires unconditionally on purpose - the file is meant to be read after something has hung, so gating it would defeat it.
    /// Never throws - tracing must not be able to break the scan it's tracing.
    /// </summary>
    internal static class MdProgressTrace
    {
        /// <summary>
        /// A single lock serialises append and trim, so two threads can't interleave a write with a
        /// rewrite.
        /// </summary>
        private static readonly object Gate = new object();
        private const int MaxLines = 200;

        /// <summary>
        /// Where the trace is written. Null when the location can't be resolved.
        /// </summary>
        public static string LogPath
        {
            get
            {
                try { return Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), "progress_trace.log"); }
                catch { return null; }
            }
        }

        public static void Write(string message)
        {
            try
            {
                string path = LogPath;
                if (string.IsNullOrEmpty(path)) return;
                string stamped = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message;
                lock (Gate)
                {
                    File.AppendAllText(path, stamped + System.Environment.NewLine);
                    Trim(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Keep it bounded so it can't grow forever, and keep only the most recent lines. The file is only read back once it has passed the size threshold.
        /// </summary>
        private static void Trim(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // The line count is read only once the file reaches 48 KB (49152 bytes), which
                // avoids reading the whole file on every write.
                if (fi.Length < 48 * 1024) return;
                var all = File.ReadAllLines(path);
                // A large file made of few long lines stays as it is until it has more than
                // MaxLines lines.
                if (all.Length <= MaxLines) return;
                var keep = new List<string>();
                // This keeps the last 200 lines, so with 350 lines the indices run from 150 to
                // 349.
                for (int i = all.Length - MaxLines; i < all.Length; i++) keep.Add(all[i]);
                File.WriteAllLines(path, keep.ToArray());
            }
            catch { }
        }
    }
}
