/*
 * Holds one shared instance that merges command rows and navigation rows into the single array
 * exposed by All. Each writer replaces _commands or _nav under _gate and then calls Recombine,
 * which builds a new array and publishes it through the volatile _all. Readers therefore take a
 * finished snapshot without locking. RebuildCommands reads the ribbon map stored earlier by
 * SetLiveAddins and adds the catalog rows only when that map is null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// Singleton holding the palette corpus: command rows plus navigation rows.
    /// Every mutation rebuilds `_all`.
    internal sealed class CompassIndex
    {
        private static readonly CompassIndex _instance = new CompassIndex();
        public static CompassIndex Instance { get { return _instance; } }

        private readonly object _gate = new object();
        private CompassAction[] _commands = new CompassAction[0];   // VELMETIX + live ribbon commands
        private CompassAction[] _nav = new CompassAction[0];        // sheets/schedules/views
        /// <summary>
        /// Never changed after it is published; each update assigns a new array, so a reader that
        /// holds an old array keeps a consistent view.
        /// </summary>
        private volatile CompassAction[] _all = new CompassAction[0];

        public CompassAction[] All { get { return _all; } }
        public bool CommandsBuilt { get; private set; }

        /// Ribbon metadata (icons, label path) keyed by Revit command id.
        private volatile System.Collections.Generic.Dictionary<string, LiveAddinInfo> _liveAddins;
        public void SetLiveAddins(System.Collections.Generic.Dictionary<string, LiveAddinInfo> map)
        {
            _liveAddins = map;
        }

        /// Rebuild the command corpus.
        public void RebuildCommands(int revitVersion)
        {
            // Reads the field once, so a concurrent SetLiveAddins cannot swap the map between the
            // provider call and the fallback check.
            var live = _liveAddins;
            List<CompassAction> list = new List<CompassAction>();
            list.AddRange(RevitCommandProvider.Provide(revitVersion, live));
            if (live == null || live.Count == 0)
                list.AddRange(VelmetixCommandProvider.Provide()); // fallback if ribbon snapshot empty
            var arr = list.ToArray();
            // Runs on the new array before it is published, so every row in All already has
            // TitleLower set.
            EnsureTitleLower(arr);
            lock (_gate)
            {
                _commands = arr;
                CommandsBuilt = true;
                Recombine();
            }
        }

        /// Replace the navigation set. Null clears it.
        public void SetNav(System.Collections.Generic.IEnumerable<CompassAction> nav)
        {
            // Null gives an empty array, which has the same effect as ClearNav.
            var arr = nav == null ? new CompassAction[0] : nav.ToArray();
            EnsureTitleLower(arr);
            lock (_gate)
            {
                _nav = arr;
                Recombine();
            }
        }

        public void ClearNav()
        {
            lock (_gate) { _nav = new CompassAction[0]; Recombine(); }
        }

        /// <summary>
        /// Changes the rows in place; a null Title becomes "".
        /// </summary>
        private static void EnsureTitleLower(CompassAction[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i].TitleLower = arr[i].Title == null ? "" : arr[i].Title.ToLowerInvariant();
        }

        /// <summary>
        /// Callers must hold _gate, so that _commands and _nav are read as a matching pair.
        /// </summary>
        private void Recombine()
        {
            var c = _commands;
            var n = _nav;
            // Commands come first. With 40 commands and 12 nav rows, the array has length 52 and
            // the nav rows start at index 40.
            var all = new CompassAction[c.Length + n.Length];
            System.Array.Copy(c, 0, all, 0, c.Length);
            System.Array.Copy(n, 0, all, c.Length, n.Length);
            _all = all;
        }
    }
}
