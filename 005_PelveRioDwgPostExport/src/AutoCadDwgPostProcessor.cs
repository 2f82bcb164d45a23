/*
 * Post-processes exported DWG files by starting one AutoCAD process per batch with a generated
 * script that loads the embed add-in DLL, runs VELMETIX_EMBED_CONVERT on each drawing in list
 * order, saves each one and quits. BatchEmbedImages locates acad.exe from the registry
 * (CollectInstalls, FindAcad), writes two script variants into a timestamped temp folder, then
 * tries up to four launch strategies in turn until one actually runs. Each attempt is watched by
 * polling for ".hmkresult" marker files next to the DWGs, under either the long or the 8.3 path.
 * Those markers drive early exit, per-file success counts and deletion of listed temporary files
 * and .bak backups. EmbedPdfUnderlays, PreferredVersion and CancelCheck are shared static settings
 * read during the run, so set them before calling BatchEmbedImages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PelveRio.DwgPost.Export
{
    /// <summary>
    /// Round-trips written DWGs through a real AutoCAD.
    ///
    /// Run headless per batch: one AutoCAD process opens every DWG, runs the
    /// VELMETIX_EMBED_CONVERT command, saves and moves on to the next drawing.
    /// Never throws — failures are reported through the message.
    /// </summary>
    internal static class AutoCadDwgPostProcessor
    {
        /// <summary>When true each image also gets a PDF underlay in the DWG
        /// (passed to AutoCAD through the VELMETIX_EMBED_PDFS environment variable). Default
        /// false — image-only.</summary>
        public static bool EmbedPdfUnderlays = false;

        /// <summary>'Open with' version ("Auto" = default; otherwise
        /// a display name or year).</summary>
        public static string PreferredVersion = "Auto";

        // ── Short-path helper ────────────────────────────────────────
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetShortPathName(string lpszLongPath,
            StringBuilder lpszShortPath, int cchBuffer);

        // ── Cancel ───────────────────────────────────────────────────
        public static Func<bool> CancelCheck = null;
        private static bool IsCancelled()
        {
            // An exception from the caller's callback is swallowed and read as "not cancelled", so
            // a faulty callback cannot stop a run.
            try { return CancelCheck != null && CancelCheck(); } catch { return false; }
        }

        /// <summary>
        /// Returns the 8.3 short form of an existing file's path, but only when it is pure ASCII.
        /// In every other case the input comes back unchanged, so callers can always use the result
        /// as a path: null, empty, missing file, API failure, buffer too small or a non-ASCII short
        /// name.
        /// </summary>
        private static string ToShortPathSafe(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return path;
                // Short names can only be looked up for files on disk, so a path that does not
                // exist yet keeps its long form.
                if (!File.Exists(path)) return path;

                var sb = new StringBuilder(600);
                int res = GetShortPathName(path, sb, sb.Capacity);
                // The API returns the copied length on success and the required size when the
                // buffer is too small. Only a value strictly between 0 and the capacity means sb
                // holds a complete path.
                if (res > 0 && res < sb.Capacity)
                {
                    string sp = sb.ToString();
                    if (!string.IsNullOrEmpty(sp))
                    {
                        // Only use if ASCII-only
                        bool isAscii = sp.All(c => c < 128);
                        if (isAscii) return sp;
                    }
                }
            }
            catch { }
            return path;
        }

        /// <summary>Locate AutoCAD's result marker for <paramref name="dwgPath"/>, checking
        /// both the long path and its 8.3 short form (ToShortPathSafe), since the command may
        /// have run against either.  Long form first; short form as fallback.</summary>
        private static string ExistingResultFile(string dwgPath)
        {
            string lng = dwgPath + ".hmkresult";
            if (File.Exists(lng)) return lng;
            string shr = ToShortPathSafe(dwgPath) + ".hmkresult";
            if (File.Exists(shr)) return shr;
            // null means AutoCAD has not written a marker for this drawing yet; the watchdog polls
            // this once per second.
            return null;
        }

        /// <summary>
        /// Batch-convert DWGs: embed images via VELMETIX_EMBED_CONVERT.
        /// 起動バリエーションを順に試す:
        ///   1) plain AutoCAD の product 指定起動
        ///   2) シェル経由の product 指定起動
        ///   3) /product なしの直接起動
        ///   4) 空ドキュメント起動で、スクリプト内で最初の DWG を開く
        /// </summary>
        public static bool BatchEmbedImages(List<string> dwgPaths, out string message)
        {
            message = "";
            // A null or empty list counts as success with nothing to do, before any AutoCAD lookup
            // or temp folder is made.
            if (dwgPaths == null || dwgPaths.Count == 0)
            {
                message = "No DWG files to process.";
                return true;
            }

            string acadExe;
            // FindAcad fails both when nothing is installed and when PreferredVersion matches no
            // install; both cases give this same message.
            if (!FindAcad(out acadExe))
            {
                message = "No compatible AutoCAD found. Please install AutoCAD 2019 or later.";
                return false;
            }

            // GetAddinFolder returns "" on failure, and Path.Combine then yields only the file
            // name, resolved against the current directory.
            string addin = GetAddinFolder();
            string dll = Path.Combine(addin, "PelveRio.AcadEmbed.dll");
            if (!File.Exists(dll))
            {
                message = "PelveRio.AcadEmbed.dll not found in add-in folder.";
                return false;
            }

            // ── Work directory & short-path list (once) ─────────────
            string tmpRoot = Path.Combine(Path.GetTempPath(), "PelveRio_DwgPost");
            Directory.CreateDirectory(tmpRoot);

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // One folder per batch at one-second resolution; CreateDirectory does nothing if the
            // folder already exists.
            string workDir = Path.Combine(tmpRoot, "batch_" + stamp);
            Directory.CreateDirectory(workDir);

            // Short paths are used inside the scripts and as the first-DWG argument. The original
            // dwgPaths stay the keys for result markers and cleanup.
            var shortPaths = dwgPaths.Select(p => ToShortPathSafe(p)).ToList();

            // Two scripts: the plain one (the first DWG is opened from the command line)
            // and a leading-`._OPEN` one (for when acad.exe starts empty)
            string scriptPath = BuildEmbedScript(workDir, "batch_embed.scr", shortPaths,
                dll, addin, false);
            // The two scripts differ only in whether the first drawing is opened by ._OPEN inside
            // the script (see BuildEmbedScript).
            string scriptPathOpen = BuildEmbedScript(workDir, "batch_embed_open.scr",
                shortPaths, dll, addin, true);

            // The first three strategies pass this path on the command line, so AutoCAD opens it
            // before running the /b script.
            string firstShort = shortPaths[0];

            // Snapshot once: used to explain the failure when AutoCAD was already running.
            bool acadWasRunning = IsAutoCadRunning();

            // Launch strategies, tried in order.
            var attempts = new (string name, string args, bool shell)[]
            {
                ("plain-ACAD",    $"/product ACAD \"{firstShort}\" /nologo /b \"{scriptPath}\"", false),
                ("shell-exec",    $"/product ACAD \"{firstShort}\" /nologo /b \"{scriptPath}\"", true),
                ("no-product",    $"\"{firstShort}\" /nologo /b \"{scriptPath}\"",                false),
                ("empty-start",   $"/product ACAD /nologo /b \"{scriptPathOpen}\"",               false),
            };

            // One note per attempt; it is shown only when every strategy fails to run.
            var diag = new List<string>();
            for (int i = 0; i < attempts.Length; i++)
            {
                // Discard leftovers BEFORE each attempt: a previous attempt may have processed
                // part of the set before aborting.
                foreach (string p in dwgPaths)
                {
                    // Both marker names are removed because either form may have been written. The
                    // .bak next to each DWG is cleared too, so stale files from an earlier attempt
                    // cannot be mistaken for new results.
                    TryDeleteFile(p + ".hmkresult", retries: 1);
                    TryDeleteFile(ToShortPathSafe(p) + ".hmkresult", retries: 1);
                    TryDeleteFile(Path.ChangeExtension(p, ".bak"), retries: 1);
                }

                // Cancellation is checked here between attempts; inside an attempt,
                // RunEmbedAttempt polls it once per second.
                if (IsCancelled())
                {
                    message = "OLE image embedding cancelled by user.";
                    return false;
                }
                // Ran comes back false when the process could not start or died without writing
                // any marker; only then does the loop go on to the next strategy.
                var att = RunEmbedAttempt(acadExe, attempts[i].args, attempts[i].shell,
                    workDir, dwgPaths, EmbedPdfUnderlays);
                diag.Add($"[{attempts[i].name}] {att.Note}");
                if (att.Cancelled)
                {
                    message = "OLE image embedding cancelled by user - AutoCAD was closed.";
                    return false;
                }
                // Once an attempt has run, its outcome is final. A partial, failed or timed-out
                // result is returned without trying further strategies.
                if (att.Ran)
                {
                    // For example, if the shell-exec attempt (i = 1) runs, " (recovered via
                    // 'shell-exec' launch)" is appended to its summary.
                    message = att.Message + (i > 0
                        ? $"  (recovered via '{attempts[i].name}' launch)" : "");
                    return att.Success;
                }
            }

            // Reached only when none of the four strategies produced any marker.
            string prefix = acadWasRunning
                ? "AutoCAD was already open when this export ran — AutoCAD 2026's " +
                  "\"ASC initialization failed\" bug is triggered by launching a SECOND " +
                  "instance. Close ALL AutoCAD windows and run the export again — that " +
                  "alone often fixes it. "
                : "";
            message = prefix +
                "AutoCAD crashed on startup on every launch variant — this matches AutoCAD " +
                "2026's known \"ASC initialization failed\" bug (it hits plain AutoCAD 2026 " +
                "but NOT the Civil 3D / Advance Steel verticals). Your DWGs are exported and " +
                "valid — only OLE image embedding was skipped. Fixes: close any open " +
                "AutoCAD; in Deliver's DWG options pick a working AutoCAD version (a Civil " +
                "3D / Advance Steel of the same year, or AutoCAD 2025); or update / repair " +
                "AutoCAD 2026 / set SDI=0. Launch diagnostics: " +
                string.Join("  |  ", diag);
            return false;
        }

        /// <summary>Snapshot: is at least one acad.exe already running?</summary>
        private static bool IsAutoCadRunning()
        {
            // Only processes named "acad" are counted; if enumeration fails, AutoCAD is reported
            // as not running.
            try { return Process.GetProcessesByName("acad").Length > 0; }
            catch { return false; }
        }

        // ── Script builder (writes to the shared workDir) ────────────
        private static string BuildEmbedScript(string workDir, string fileName,
            List<string> dwgPaths, string acadEmbedDll, string addinFolder,
            bool openFirstInScript)
        {
            // Each script line is one command-line input to AutoCAD. FILEDIA and CMDDIA at 0 make
            // commands read file names from the script instead of dialogs, and EXPERT 5 suppresses
            // confirmation prompts, so the batch runs unattended.
            var sb = new StringBuilder();
            sb.AppendLine("FILEDIA 0");
            sb.AppendLine("CMDDIA 0");
            sb.AppendLine("SECURELOAD 0");
            sb.AppendLine("EXPERT 5");
            sb.AppendLine("IMAGEFRAME 0");
            sb.AppendLine("SDI 0");
            // Trust the add-in folder: added once to the user's own trusted paths.
            string trusted = EscapeForLisp(addinFolder);
            // Wraps both the folder and TRUSTEDPATHS in semicolons and compares them upper-cased,
            // so the folder is appended only when it is not already a whole entry. For example,
            // TRUSTEDPATHS "C:\A" plus folder C:\B becomes "C:\A;C:\B", while an empty
            // TRUSTEDPATHS gets just the folder with no leading ";".
            sb.AppendLine($"(if (not (vl-string-search (strcase \";{trusted};\") (strcase (strcat \";\" (getvar \"TRUSTEDPATHS\") \";\")))) (setvar \"TRUSTEDPATHS\" (if (= (getvar \"TRUSTEDPATHS\") \"\") \"{trusted}\" (strcat (getvar \"TRUSTEDPATHS\") \";\" \"{trusted}\"))))");
            // NETLOAD takes the quoted DLL path from the next line, and it runs ahead of the first
            // VELMETIX_EMBED_CONVERT.
            sb.AppendLine("._NETLOAD");
            sb.AppendLine($"\"{acadEmbedDll}\"");

            // In the empty-start launch no drawing is open yet, so the script opens the first one
            // itself; otherwise that drawing is already active from the command line.
            if (openFirstInScript)
                sb.AppendLine($"._OPEN \"{dwgPaths[0]}\"");

            sb.AppendLine("VELMETIX_EMBED_CONVERT");
            sb.AppendLine("._QSAVE");

            // The first drawing is closed only when more follow; with a single DWG it stays open
            // until ._QUIT.
            if (dwgPaths.Count > 1)
                sb.AppendLine("._CLOSE");

            // This loop handles the middle drawings, indices 1 to Count-2. With 4 paths, index 0
            // is done above, 1 and 2 here, and 3 below; with 2 paths the loop body never runs.
            for (int i = 1; i < dwgPaths.Count - 1; i++)
            {
                sb.AppendLine($"._OPEN \"{dwgPaths[i]}\"");
                sb.AppendLine("VELMETIX_EMBED_CONVERT");
                sb.AppendLine("._QSAVE");
                sb.AppendLine("._CLOSE");
            }

            if (dwgPaths.Count > 1)
            {
                // The last drawing is saved but not closed. ._QUIT then ends the session, and the
                // following "Y" answers its confirmation.
                sb.AppendLine($"._OPEN \"{dwgPaths.Last()}\"");
                sb.AppendLine("VELMETIX_EMBED_CONVERT");
                sb.AppendLine("._QSAVE");
            }

            sb.AppendLine("._QUIT");
            sb.AppendLine("Y");

            string scriptPath = Path.Combine(workDir, fileName);
            File.WriteAllText(scriptPath, sb.ToString(), Encoding.Default);
            return scriptPath;
        }

        // ── One embed launch + watchdog + result collection ─────────
        private struct EmbedAttempt
        {
            public bool Ran;        // a process actually started and was watched
            public bool Success;    // all results OK (meaningful when Ran)
            public string Message;  // summary (meaningful when Ran)
            public string Note;     // launch diagnostics
            public bool Cancelled;  // cancelled by the user
        }

        /// <summary>
        /// Starts acad.exe once, polls once per second for cancellation, timeout and marker files,
        /// and then reads each DWG's marker to build the result. Ran stays false when the process
        /// could not start or exited without any marker, which tells BatchEmbedImages to try the
        /// next launch strategy.
        /// </summary>
        private static EmbedAttempt RunEmbedAttempt(string acadExe, string args,
            bool useShell, string workDir, List<string> dwgPaths, bool embedPdfs)
        {
            var att = new EmbedAttempt { Ran = false, Success = false, Message = "", Note = "" };

            var psi = new ProcessStartInfo
            {
                FileName = acadExe,
                Arguments = args,
                WorkingDirectory = workDir,
            };
            // With UseShellExecute the start info's environment block cannot be used. The flag is
            // therefore set on this process, where the child inherits it, and it stays set after
            // the call.
            if (useShell)
            {
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Minimized;
                // Env var via process-env-block semantics still works under
                // UseShellExecute? No — so with shell launch we pass it as a real env var
                // of *this* process, which children then inherit.
                try { Environment.SetEnvironmentVariable("VELMETIX_EMBED_PDFS", embedPdfs ? "1" : "0"); }
                catch { }
            }
            else
            {
                // Direct launch copies this process's environment into psi.EnvironmentVariables,
                // so the flag is added for the child only.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                try { psi.EnvironmentVariables["VELMETIX_EMBED_PDFS"] = embedPdfs ? "1" : "0"; }
                catch { }
            }

            bool progressStarted = false;
            bool watchSuccess = false;
            DateTime launchedAt = DateTime.Now;
            try
            {
                using (var proc = Process.Start(psi))
                {
                    // null means no new process was started; Ran stays false, so the next strategy
                    // is tried.
                    if (proc == null)
                    {
                        att.Note = "process did not start";
                        return att;
                    }

                    // At least 5 min, plus 2 min per file.
                    int mins = Math.Max(5, dwgPaths.Count * 2);
                    DateTime timeout = DateTime.Now.AddMinutes(mins);

                    while (!proc.HasExited)
                    {
                        if (IsCancelled())
                        {
                            try { proc.Kill(); } catch { }
                            // Ran follows progress. BatchEmbedImages checks Cancelled first
                            // anyway, so the value only matters for the summary.
                            att.Ran = progressStarted;
                            att.Success = false;
                            att.Cancelled = true;
                            att.Message = "OLE image embedding cancelled by user.";
                            att.Note = "cancelled by user";
                            return att;
                        }
                        if (DateTime.Now > timeout)
                        {
                            try { proc.Kill(); } catch { }
                            // If markers had already appeared, Ran = true makes this timeout the
                            // final outcome; with no progress, the next launch strategy is tried
                            // instead.
                            att.Ran = progressStarted;
                            att.Success = false;
                            att.Message = "Batch process timeout (killed).";
                            att.Note = $"timeout {mins}m (progress={progressStarted})";
                            return att;
                        }

                        // Once any marker appears this flag stays true, so all files are scanned
                        // only until the first sign of work.
                        if (!progressStarted)
                        {
                            bool anyProgress = dwgPaths.Any(dp =>
                                ExistingResultFile(dp) != null);
                            if (anyProgress) progressStarted = true;
                        }

                        // Early exit — the last DWG has its result marker
                        string lastResult = ExistingResultFile(dwgPaths.Last());
                        if (lastResult != null)
                        {
                            string content = ReadFileSafe(lastResult);
                            if (content.Contains("VELMETIX_EMBED_DONE"))
                            {
                                watchSuccess = true;
                                break;
                            }
                        }

                        Thread.Sleep(1000);
                    }

                    // After early-exit detection, give AutoCAD a little extra time to finish
                    // before we read results.
                    if (watchSuccess && !proc.HasExited)
                    {
                        // Allows up to 3 seconds for ._QUIT to finish, then kills the process so
                        // result reading never waits on a hung session.
                        proc.WaitForExit(3000);
                        if (!proc.HasExited)
                        {
                            try { proc.Kill(); } catch { }
                        }
                    }

                    double dur = (DateTime.Now - launchedAt).TotalSeconds;
                    // A process that exited with no marker at all is treated as a startup crash;
                    // Ran = false sends BatchEmbedImages on to the next strategy.
                    if (!watchSuccess && proc.HasExited && !progressStarted)
                    {
                        // AutoCAD died before producing anything.
                        att.Ran = false;
                        att.Note = $"crashed {dur:F0}s, code {SafeExitCode(proc)}, no output";
                        return att;
                    }

                    att.Note = $"ran {dur:F0}s, code {SafeExitCode(proc)}";
                }
            }
            catch (Exception ex)
            {
                // Start exceptions, such as a missing or blocked executable, are also reported as
                // "did not run".
                att.Ran = false;
                att.Note = "start failed: " + ex.Message;
                return att;
            }

            // ── Read per-file results ──────────────────────────
            att.Ran = true;
            int successCount = 0;
            var failed = new List<string>();
            foreach (string dwgPath in dwgPaths)
            {
                // Remove the backup next to the DWG on every path, not just on success.
                bool succeeded = false;
                string result = ExistingResultFile(dwgPath);
                // Three tries, each failure followed by a 300 ms wait; a missing .bak counts as
                // done.
                TryDeleteFile(Path.ChangeExtension(dwgPath, ".bak"), retries: 3);

                if (result != null)
                {
                    try
                    {
                        string content = ReadFileSafe(result);
                        if (content.Contains("VELMETIX_EMBED_DONE"))
                        {
                            succeeded = true;
                            successCount++;
                            // A marker in the form "VELMETIX_EMBED_DONE||a??b" lists temporary
                            // files after "||", separated by "??"; each one is deleted.
                            var parts = content.Split(new[] { "||" }, StringSplitOptions.None);
                            if (parts.Length > 1)
                            {
                                var currentFiles = parts[1].Split(
                                    new[] { "??" }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string cf in currentFiles)
                                    TryDeleteFile(cf, retries: 3);
                            }
                        }
                    }
                    catch { }
                    // The marker is removed whether or not it reported success, so a later run
                    // never sees it.
                    TryDeleteFile(result, retries: 3);
                }

                if (!succeeded)
                {
                    failed.Add(Path.GetFileName(dwgPath));
                }
            }

            // For example, 3 of 4 done gives "3/4 succeeded. Failed: x.dwg" with Success true,
            // while 0 of 4 gives Success false.
            if (failed.Count > 0)
            {
                // Partial success still counts as success.
                att.Message = $"{successCount}/{dwgPaths.Count} succeeded. " +
                              $"Failed: {string.Join(", ", failed)}";
                att.Success = successCount > 0;
            }
            else
            {
                att.Message = $"All {dwgPaths.Count} files processed successfully.";
                att.Success = true;
            }

            return att;
        }

        // ── AutoCAD discovery ────────────────────────────────────────

        /// <summary>
        /// Locate acad.exe, honouring <see cref="PreferredVersion"/>; otherwise plain AutoCAD
        /// is preferred over verticals, then the newest release.
        /// </summary>
        private static bool FindAcad(out string acadExePath)
        {
            acadExePath = null;
            try
            {
                var found = CollectInstalls();
                if (found.Count == 0) return false;

                // Honour the picked 'Open with' version.
                if (!string.IsNullOrWhiteSpace(PreferredVersion) &&
                    !string.Equals(PreferredVersion, "Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // PreferredVersion is first compared, case-insensitively, with the same
                    // display names that ListInstalls offers.
                    var byName = found.Where(x => string.Equals(
                        MakeDisplayName(x.ReleaseKey, x.InstallDir, x.ProductName),
                        PreferredVersion, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (byName.Count == 0)
                    {
                        // For example, "2026" maps to 25.1 and matches release key "R25.1" because
                        // the difference is below 0.05, while "R25.0" differs by 0.1 and is
                        // excluded.
                        double rel = YearToRelease(PreferredVersion); // accept a bare year
                        if (rel > 0)
                            byName = found.Where(x => Math.Abs(ParseReleaseNumber(x.ReleaseKey) - rel) < 0.05)
                                          .ToList();
                    }
                    // A pick that matches nothing makes the lookup fail outright, with no fallback
                    // to another version.
                    if (byName.Count == 0) return false; // picked version not installed
                    found = byName;
                }

                // true sorts before false, so plain-AutoCAD folders come before verticals, then
                // higher release numbers. Entries found in both registry views sort side by side.
                string chosen = found
                    .OrderByDescending(x => IsLikelyPlainAutoCad(x.InstallDir))
                    .ThenByDescending(x => ParseReleaseNumber(x.ReleaseKey))
                    .First().InstallDir;

                string candidate = Path.Combine(chosen, "acad.exe");
                if (File.Exists(candidate))
                {
                    acadExePath = candidate;
                    return true;
                }

                // If the preferred folder lacks acad.exe, the same order is walked to find the
                // first install that has it.
                foreach (var inst in found
                    .OrderByDescending(x => IsLikelyPlainAutoCad(x.InstallDir))
                    .ThenByDescending(x => ParseReleaseNumber(x.ReleaseKey)))
                {
                    string p = Path.Combine(inst.InstallDir, "acad.exe");
                    if (File.Exists(p))
                    {
                        acadExePath = p;
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Registry-collected (ReleaseKey, InstallDir-not-ending-in-separator, ProductName) triples.</summary>
        private static List<(string ReleaseKey, string InstallDir, string ProductName)> CollectInstalls()
        {
            var found = new List<(string, string, string)>();
            try
            {
                // Both registry views are read, so an install visible in both appears twice;
                // FindAcad takes the first and ListInstalls removes repeats by name.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var acadRoot = hklm.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                    {
                        if (acadRoot == null) continue;

                        // Expected layout is SOFTWARE\Autodesk\AutoCAD\<release>\<product>, where
                        // the release subkey name becomes ReleaseKey.
                        foreach (string rel in acadRoot.GetSubKeyNames())
                        {
                            using (var relKey = acadRoot.OpenSubKey(rel))
                            {
                                if (relKey == null) continue;

                                foreach (string sub in relKey.GetSubKeyNames())
                                {
                                    if (sub == "InstalledProducts") continue;
                                    using (var prodKey = relKey.OpenSubKey(sub))
                                    {
                                        if (prodKey == null) continue;
                                        string dir = ReadInstallDir(prodKey);
                                        string product = ReadProductName(prodKey);
                                        // A product key with its own install folder is taken as
                                        // is. Otherwise one level deeper is searched, where the
                                        // first subkey with a folder wins and the product name
                                        // falls back to the parent's.
                                        if (!string.IsNullOrWhiteSpace(dir))
                                        {
                                            found.Add((rel, dir.TrimEnd('\\', '/'), product));
                                            continue;
                                        }

                                        foreach (string sub2 in prodKey.GetSubKeyNames())
                                        {
                                            using (var prod2 = prodKey.OpenSubKey(sub2))
                                            {
                                                if (prod2 == null) continue;
                                                dir = ReadInstallDir(prod2);
                                                if (!string.IsNullOrWhiteSpace(dir))
                                                {
                                                    found.Add((rel, dir.TrimEnd('\\', '/'),
                                                        ReadProductName(prod2) ?? product));
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // After a registry error, whatever was collected before it is returned.
            return found;
        }

        /// <summary>Release codes like "R25.1" or "R24.2" — bigger = newer.</summary>
        private static double ParseReleaseNumber(string releaseKey)
        {
            // For example, "R25.1" is trimmed to "25.1" and parsed with invariant culture to 25.1.
            // Unparseable keys give 0, which sorts last.
            if (string.IsNullOrEmpty(releaseKey)) return 0;
            var cleaned = releaseKey.TrimStart('R', 'r');
            return double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture,
                out double v) ? v : 0;
        }

        /// <summary>Product year → release number ("2026" → 25.1); -1 when unknown.</summary>
        private static double YearToRelease(string year)
        {
            // null is treated as "". An unknown year gives -1, which FindAcad's rel > 0 test
            // skips.
            switch ((year ?? "").Trim())
            {
                case "2021": return 24.0;
                case "2022": return 24.1;
                case "2023": return 24.2;
                case "2024": return 24.3;
                case "2025": return 25.0;
                case "2026": return 25.1;
                case "2027": return 25.2;
                default: return -1;
            }
        }

        /// <summary>
        /// 'Open with' display names for every installed AutoCAD (newest first), e.g.
        /// "AutoCAD LT 2026", "Civil 3D 2025", "Advance Steel 2024" — ProductNameGlob minus
        /// the "Autodesk " prefix and any " - &lt;language&gt;" suffix.
        /// </summary>
        public static List<string> ListInstalls()
        {
            var names = new List<string>();
            try
            {
                // Newest release first, with plain AutoCAD ahead of verticals within a release;
                // rows without acad.exe and repeated display names are dropped.
                foreach (var inst in CollectInstalls()
                    .OrderByDescending(x => ParseReleaseNumber(x.ReleaseKey))
                    .ThenByDescending(x => IsLikelyPlainAutoCad(x.InstallDir)))
                {
                    string exe = Path.Combine(inst.InstallDir, "acad.exe");
                    if (!File.Exists(exe)) continue; // registry row without a real install
                    string display = MakeDisplayName(inst.ReleaseKey, inst.InstallDir, inst.ProductName);
                    if (!string.IsNullOrWhiteSpace(display) && !names.Contains(display))
                        names.Add(display);
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// The first of three values that is a string wins; non-string values count as missing.
        /// </summary>
        private static string ReadProductName(RegistryKey key)
            => (key.GetValue("ProductNameGlob") as string)
               ?? (key.GetValue("ProductName") as string)
               ?? (key.GetValue("ProductNameLine1") as string);

        /// <summary>"Autodesk AutoCAD 2026 - English" → "AutoCAD 2026".</summary>
        private static string MakeDisplayName(string releaseKey, string installDir, string productName)
        {
            // For example, "Autodesk Civil 3D 2025 - English" gives "Civil 3D 2025". The dash > 0
            // test keeps a name whose only " - " sits at the start.
            if (string.IsNullOrWhiteSpace(productName)) return null;
            string d = productName.Trim();
            if (d.StartsWith("Autodesk ", StringComparison.OrdinalIgnoreCase))
                d = d.Substring("Autodesk ".Length).Trim();
            int dash = d.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 0) d = d.Substring(0, dash).Trim();
            return d.Length > 0 ? d : null;
        }

        /// <summary>
        /// Three value names are tried in this order; non-string values count as missing.
        /// </summary>
        private static string ReadInstallDir(RegistryKey key)
        {
            return key.GetValue("InstallDir") as string
                ?? key.GetValue("Install Dir") as string
                ?? key.GetValue("Location") as string;
        }

        /// <summary>
        /// Works purely on the lower-cased folder path. "...\autocad 2026" is plain, "...\autocad
        /// civil 3d 2025" is not, and a folder without "autocad" is never plain. " mep" keeps its
        /// leading space, so only a separate word matches.
        /// </summary>
        private static bool IsLikelyPlainAutoCad(string installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir)) return false;
            string s = installDir.ToLowerInvariant();
            // Vertical products we want to avoid for the batch run.
            string[] vertical = { "civil 3d", "civil3d", "advance steel", "advancesteel",
                                  "architecture", "mechanical", "map 3d", "map3d",
                                  "plant 3d", "plant3d", "electrical", " mep" };
            foreach (string v in vertical)
                if (s.IndexOf(v, StringComparison.Ordinal) >= 0) return false;
            return s.IndexOf("autocad", StringComparison.Ordinal) >= 0;
        }

        // ── File helpers ─────────────────────────────────────────────

        private static void TryDeleteFile(string path, int retries = 1)
        {
            // Makes up to retries tries, waiting 300 ms after each failure. A missing file counts
            // as done, and the last failure is dropped silently.
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    break;
                }
                catch
                {
                    Thread.Sleep(300);
                }
            }
        }

        private static string ReadFileSafe(string path)
        {
            // FileShare.ReadWrite lets the marker be read while AutoCAD may still hold it open.
            // There are up to 5 tries 200 ms apart, and the "" returned on failure never contains
            // the DONE text, so that file counts as not done.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fs))
                        return reader.ReadToEnd();
                }
                catch
                {
                    Thread.Sleep(200);
                }
            }
            return "";
        }

        private static string GetAddinFolder()
        {
            try
            {
                // PelveRio.AcadEmbed.dll is expected in the same folder as this assembly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            }
            catch { return ""; }
        }

        private static string EscapeForLisp(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, C:\Add becomes C:\\Add inside the LISP
            // string.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string SafeExitCode(Process p)
        {
            // Returns "?" while the process is still running or when the code cannot be read, for
            // example after a failed Kill.
            try { return p.HasExited ? p.ExitCode.ToString() : "?"; } catch { return "?"; }
        }
    }
}
