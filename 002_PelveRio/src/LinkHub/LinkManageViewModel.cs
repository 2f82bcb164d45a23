/*
 * Holds the full list of managed link rows and exposes a filtered, bindable view of them, with
 * type filter chips, a problems-only toggle, a text search and a tri-state select-all. Load or
 * Accept replaces the row set, re-subscribes to each row's change events, rebuilds the chips and
 * then refilters. Each filter setter refilters only when its value actually changes. Filtering
 * rebuilds Links from the full list and deselects the rows it hides, so selection counts reflect
 * only visible rows. Selection-derived properties are computed on read and raised together
 * whenever a row's IsSelected changes or the visible set changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using PelveRio.LinkHub.Core;

namespace PelveRio.LinkHub
{
    public class LinkManageViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<ManagedLink> Links { get; } = new ObservableCollection<ManagedLink>();
        public ObservableCollection<FilterChip> TypeChips { get; } = new ObservableCollection<FilterChip>();

        /// <summary>
        /// Full unfiltered row set; Links is always rebuilt from it in this order, so visible rows
        /// keep inventory order.
        /// </summary>
        private List<ManagedLink> _all = new List<ManagedLink>();
        /// <summary>
        /// An empty string means no type filter; the setters turn null into empty, so comparisons
        /// never see null.
        /// </summary>
        private string _typeFilter = "";
        private bool _onlyProblems;
        private string _searchText = "";

        public void Load(Document doc)
        {
            Accept(LinkManageEngine.Inventory(doc));
        }

        public void Accept(List<ManagedLink> rows)
        {
            // The previous rows are unhooked first, so replaced rows no longer raise selection
            // updates here.
            foreach (var old in _all)
                old.PropertyChanged -= OnRowChanged;

            // Null input becomes an empty list, which leaves only the "All" chip with a count of 0
            // and no visible links.
            _all = rows ?? new List<ManagedLink>();

            foreach (var r in _all)
                r.PropertyChanged += OnRowChanged;

            // Chips are rebuilt before filtering because RebuildChips may clear a type filter that
            // no longer matches any kind.
            RebuildChips();
            ApplyFilter();
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes are handled; other row changes do not refilter, so a row
            // stays visible until the next filter pass.
            if (e.PropertyName == "IsSelected") RaiseSelectionDependents();
        }

        public bool OnlyProblems
        {
            get { return _onlyProblems; }
            set { if (Set(ref _onlyProblems, value)) ApplyFilter(); }
        }

        public string TypeFilter
        {
            get { return _typeFilter; }
            set
            {
                // When Set reports no change, the chip update and refilter are skipped.
                if (!Set(ref _typeFilter, value ?? "")) return;
                foreach (var c in TypeChips)
                    c.IsActive = string.Equals(c.Key, _typeFilter, StringComparison.OrdinalIgnoreCase);
                ApplyFilter();
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set { if (Set(ref _searchText, value ?? "")) ApplyFilter(); }
        }

        /// <summary>
        /// The "All" chip is always present, so more than two chips means at least two distinct
        /// kinds; with a single kind the chip bar is hidden.
        /// </summary>
        public bool ShowChips { get { return TypeChips.Count > 2; } }

        private void RebuildChips()
        {
            // Kinds are grouped case-insensitively, so "RVT" and "rvt" form one chip keyed by
            // whichever spelling appears first.
            var groups = _all.GroupBy(r => r.KindText, StringComparer.OrdinalIgnoreCase)
                             .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                             .ToList();

            TypeChips.Clear();
            TypeChips.Add(new FilterChip { Key = "", Label = "All", Count = _all.Count, IsActive = string.IsNullOrEmpty(_typeFilter) });
            foreach (var g in groups)
                TypeChips.Add(new FilterChip { Key = g.Key, Label = g.Key, Count = g.Count(), IsActive = string.Equals(g.Key, _typeFilter, StringComparison.OrdinalIgnoreCase) });

            // If the old filter names a kind missing from the new rows, the field is cleared
            // directly rather than through the setter, so no TypeFilter notification is raised,
            // and the "All" chip becomes active.
            if (!string.IsNullOrEmpty(_typeFilter) && !groups.Any(g => string.Equals(g.Key, _typeFilter, StringComparison.OrdinalIgnoreCase)))
            {
                _typeFilter = "";
                TypeChips[0].IsActive = true;
            }

            OnPropertyChanged("ShowChips");
        }

        private bool Passes(ManagedLink r)
        {
            if (_onlyProblems && !r.IsBroken && !r.IsWarn) return false;
            if (!string.IsNullOrEmpty(_typeFilter) && !string.Equals(r.KindText, _typeFilter, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // Search is a trimmed, case-insensitive substring match on the name and path
                // joined by a space, so a term can also match across the end of the name and the
                // start of the path.
                var hay = (r.Name + " " + r.Path);
                if (hay.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        private void ApplyFilter()
        {
            Links.Clear();
            foreach (var r in _all)
            {
                // Hidden rows are deselected, so Selected never yields rows the user cannot see.
                if (Passes(r)) Links.Add(r);
                else r.IsSelected = false;
            }
            OnPropertyChanged("HasLinks");
            OnPropertyChanged("NoLinks");
            OnPropertyChanged("Summary");
            RaiseSelectionDependents();
        }

        public IEnumerable<ManagedLink> Selected { get { return Links.Where(r => r.IsSelected); } }
        public int SelectedCount { get { return Links.Count(r => r.IsSelected); } }
        public bool HasSelection { get { return SelectedCount > 0; } }

        /// <summary>
        /// Getter returns true when every visible row is selected, null when only some are, and
        /// false when none are or nothing is visible. The setter selects all visible rows only for
        /// true; null or false deselects them.
        /// </summary>
        public bool? SelectAll
        {
            get
            {
                if (Links.Count == 0) return false;
                if (Links.All(r => r.IsSelected)) return true;
                if (Links.Any(r => r.IsSelected)) return null;
                return false;
            }
            set
            {
                var v = value == true;
                foreach (var r in Links) r.IsSelected = v;
                // Row changes already raise these through OnRowChanged; this final raise also
                // covers the case where no row changed.
                RaiseSelectionDependents();
            }
        }

        private void RaiseSelectionDependents()
        {
            OnPropertyChanged("SelectedCount");
            OnPropertyChanged("HasSelection");
            OnPropertyChanged("SelectAll");
            OnPropertyChanged("Summary");
        }

        public bool HasLinks { get { return Links.Count > 0; } }
        public bool NoLinks { get { return Links.Count == 0; } }

        /// <summary>
        /// Totals and problem counts come from the full list regardless of filters, while the
        /// selected count comes from visible rows. For example, 3 rows with one broken and two
        /// selected gives "3 links · 1 broken · 2 selected".
        /// </summary>
        public string Summary
        {
            get
            {
                int broken = _all.Count(r => r.IsBroken);
                int warn = _all.Count(r => r.IsWarn);
                var parts = new List<string>
                {
                    _all.Count + (_all.Count == 1 ? " link" : " links")
                };
                if (broken > 0) parts.Add(broken + " broken");
                if (warn > 0) parts.Add(warn + " need attention");
                int sel = SelectedCount;
                if (sel > 0) parts.Add(sel + " selected");
                return string.Join(" · ", parts);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises its own
        /// change notification.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
