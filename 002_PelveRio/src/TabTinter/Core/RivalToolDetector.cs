/*
 * Reports whether another tool's install folders exist on this machine. It checks a fixed list of
 * folder names under the roaming, local and common application-data folders and Program Files. The
 * result of the first probe is cached for the rest of the process.
 */
using System;
using System.IO;

namespace PelveRio.TabTinter.Core
{
    internal static class RivalToolDetector
    {
        /// <summary>
        /// Null until the first MayBePresent read, then holds the probe result, so folders created
        /// or removed later are not seen.
        /// </summary>
        private static bool? _cached;

        public static bool MayBePresent
        {
            get
            {
                if (_cached.HasValue) return _cached.Value;
                _cached = ProbeFootprints();
                return _cached.Value;
            }
        }

        private static bool ProbeFootprints()
        {
            try
            {
                string appData      = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string commonAppData= Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string[] probes =
                {
                    Path.Combine(appData,      "pyRevit"),
                    Path.Combine(appData,      "pyRevit-Master"),
                    Path.Combine(localAppData, "pyRevit-Master"),
                    Path.Combine(localAppData, "pyRevit"),
                    Path.Combine(commonAppData,"pyRevit-Master"),
                    Path.Combine(commonAppData,"pyRevit"),
                    Path.Combine(programFiles, "pyRevit-Master"),
                    Path.Combine(programFiles, "pyRevit")
                };

                foreach (string p in probes)
                {
                    // An error on one path is ignored and the next path is tried; the first
                    // existing folder returns true.
                    try { if (Directory.Exists(p)) return true; }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-path checks, such as resolving the special
                // folders, reach this log, and the probe then reports false.
                TabTinterLog.Warn("RivalToolDetector probe failed: " + ex.Message);
            }
            return false;
        }
    }
}
