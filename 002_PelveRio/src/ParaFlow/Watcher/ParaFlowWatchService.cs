using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using PelveRio.ParaFlow.Profiles;

namespace PelveRio.ParaFlow.Watcher
{
    /// <summary>
    /// Multi-sheet file watcher service.
    ///
    /// Watches parent directories of Excel-backed profile bindings. When any
    /// .xlsx event fires, emits SourceChanged(absolutePath) so the UI can check
    /// whether any configured source binding is affected.
    ///
    /// Debounced at 1s to avoid flicker when Excel saves multiple events for a
    /// single user save.
    /// </summary>
    public class ParaFlowWatchService : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Events for the same full path within this window after the last accepted one are
        /// dropped.
        /// </summary>
        private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(1000);

        private readonly Dictionary<string, FileSystemWatcher> _watchers
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastFire
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Absolute path of changed file — caller re-checks bindings.</summary>
        public event Action<string>? SourceChanged;

        public ParaFlowWatchService(Dispatcher dispatcher)
        {
            // A null dispatcher falls back to the constructing thread's dispatcher.
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Re-binds the underlying FileSystemWatchers against the directories of
        /// the supplied profiles and extra absolute paths.
        /// </summary>
        public void Rebuild(IEnumerable<ParamSyncProfile> profiles,
            IEnumerable<string>? extraAbsolutePaths = null)
        {
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (profiles != null)
            {
                foreach (var profile in profiles)
                {
                    // Relative profile paths are skipped; they cannot be resolved to a directory
                    // here.
                    if (profile == null || string.IsNullOrWhiteSpace(profile.LinkedFilePath) ||
                        profile.IsRelativePath)
                        continue;
                    try
                    {
                        var dir = Path.GetDirectoryName(profile.LinkedFilePath);
                        // Only existing directories get watchers; FileSystemWatcher throws on a
                        // missing one.
                        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                            needed.Add(dir);
                    }
                    catch { /* ignore malformed paths */ }
                }
            }

            if (extraAbsolutePaths != null)
            {
                foreach (var path in extraAbsolutePaths)
                {
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    try
                    {
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                            needed.Add(dir);
                    }
                    catch { }
                }
            }

            // Remove watchers for directories no longer referenced.
            foreach (var dir in _watchers.Keys.ToList())
            {
                // Watchers are keyed by directory, case-insensitively, so several files in one
                // folder share one watcher.
                if (needed.Contains(dir)) continue;
                try { _watchers[dir].Dispose(); } catch { }
                _watchers.Remove(dir);
            }

            // Add watchers for new directories.
            foreach (var dir in needed)
            {
                if (_watchers.ContainsKey(dir)) continue;
                try
                {
                    // Only .xlsx files directly in the directory are watched; deletions are not
                    // subscribed to.
                    var fsw = new FileSystemWatcher(dir, "*.xlsx")
                    {
                        NotifyFilter = NotifyFilters.FileName
                                     | NotifyFilters.Size
                                     | NotifyFilters.LastWrite,
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true,
                    };
                    fsw.Changed += OnFsEvent;
                    fsw.Created += OnFsEvent;
                    fsw.Renamed += OnFsRename;
                    _watchers[dir] = fsw;
                }
                catch { }
            }
        }

        private void OnFsEvent(object sender, FileSystemEventArgs e) => Fire(e.FullPath);
        /// <summary>
        /// Renames report the new path, which covers save-by-rename where a temp file replaces the
        /// workbook.
        /// </summary>
        private void OnFsRename(object sender, RenamedEventArgs e) => Fire(e.FullPath);

        private void Fire(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            var now = DateTime.UtcNow;
            // Watcher events arrive on thread-pool threads, so the debounce map is locked.
            lock (_lastFire)
            {
                if (_lastFire.TryGetValue(path, out var last) && now - last < DebounceWindow)
                    return;
                _lastFire[path] = now;
            }

            try
            {
                // BeginInvoke marshals SourceChanged to the UI thread without blocking the watcher
                // thread.
                _dispatcher?.BeginInvoke(new Action(() =>
                {
                    try { SourceChanged?.Invoke(path); }
                    catch { /* UI subscriber threw — never propagate to file watcher thread */ }
                }));
            }
            catch { /* dispatcher shutting down */ }
        }

        public void Dispose()
        {
            foreach (var fsw in _watchers.Values)
            {
                try { fsw.EnableRaisingEvents = false; fsw.Dispose(); } catch { }
            }
            _watchers.Clear();
            // Dropping subscribers means an already queued dispatcher callback invokes nothing.
            SourceChanged = null;
        }
    }
}
