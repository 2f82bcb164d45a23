using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Watcher
{
    /// <summary>
    /// Watches the folders of linked source files. When a linked file is written, created or
    /// renamed into place, emits SourceChanged(absolutePath) on the watcher thread; the view model
    /// marshals it to the UI.
    ///
    /// Debounced at 1s per path, since one save raises several events.
    /// </summary>
    public sealed class FileWatchService : IDisposable
    {
        private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(1000);

        private readonly Dictionary<string, FileSystemWatcher> _watchers
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastFire
            = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Absolute path of the changed linked file.</summary>
        public event Action<string>? SourceChanged;

        /// <summary>Re-binds the watchers to the folders of the given links' source files.</summary>
        public void Rebuild(List<BridgeLink> links)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var link in links ?? new List<BridgeLink>())
            {
                // Relative paths cannot be resolved to a folder here.
                if (link == null || string.IsNullOrWhiteSpace(link.SourcePath) || link.IsRelativePath) continue;
                try
                {
                    var full = Path.GetFullPath(link.SourcePath);
                    var dir = Path.GetDirectoryName(full);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                    paths.Add(full);
                    needed.Add(dir);
                }
                catch { /* ignore malformed paths */ }
            }
            lock (_lastFire) _paths = paths;

            foreach (var dir in _watchers.Keys.ToList())
            {
                if (needed.Contains(dir)) continue;
                try { _watchers[dir].Dispose(); } catch { }
                _watchers.Remove(dir);
            }

            foreach (var dir in needed)
            {
                if (_watchers.ContainsKey(dir)) continue;
                try
                {
                    var fsw = new FileSystemWatcher(dir)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true,
                    };
                    fsw.Changed += OnFsEvent;
                    fsw.Created += OnFsEvent;
                    fsw.Renamed += OnFsEvent;
                    _watchers[dir] = fsw;
                }
                catch { }
            }
        }

        private void OnFsEvent(object sender, FileSystemEventArgs e) => Fire(e.FullPath);

        private void Fire(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var now = DateTime.UtcNow;
            lock (_lastFire)
            {
                if (!_paths.Contains(path)) return;
                if (_lastFire.TryGetValue(path, out var last) && now - last < DebounceWindow) return;
                _lastFire[path] = now;
            }
            try { SourceChanged?.Invoke(path); }
            catch { /* subscriber threw — never propagate to the watcher thread */ }
        }

        public void Dispose()
        {
            foreach (var fsw in _watchers.Values)
            {
                try { fsw.EnableRaisingEvents = false; fsw.Dispose(); } catch { }
            }
            _watchers.Clear();
            SourceChanged = null;
        }
    }
}
