using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace PelveRio.ModelDoctor.Details
{
    /// <summary>
    /// One selectable value of a column: a role name, a sheet number, whatever. IsChecked means
    /// the row stays visible when that value is selected. New values default to checked, so a
    /// re-run never silently hides rows because Revit minted a fresh option.
    /// </summary>
    public sealed class DetailFilterValue : INotifyPropertyChanged
    {
        /// <summary>
        /// Back-reference used to tell the column when a tick changes. It may be null, in which
        /// case toggles just raise IsChecked.
        /// </summary>
        private readonly DetailColumnHeaderVm _owner;
        private bool _isChecked = true;

        public DetailFilterValue(DetailColumnHeaderVm owner, string value)
        {
            _owner = owner;
            Value = value ?? "";
        }

        /// <summary>The raw cell text, matched exactly. Never displayed on its own because an
        /// empty string is indistinguishable from a missing choice in a menu.</summary>
        public string Value { get; private set; }

        public string Display { get { return string.IsNullOrEmpty(Value) ? "(blank)" : Value; } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // An unchanged value returns early, so SetAll only fires FilterChanged for values
                // that actually flip.
                if (_isChecked == value) return;
                _isChecked = value;
                Raise("IsChecked");
                if (_owner != null) _owner.OnValueToggled();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    public sealed class DetailColumnHeaderVm : INotifyPropertyChanged
    {
        /// <summary>
        /// A column with more distinct values than this gets no filter button. A list of 400
        /// family/type names is unusable, and a checkbox per value does not scale.
        /// </summary>
        public const int MaxFilterValues = 150;

        public DetailColumnHeaderVm(string key, string title, IEnumerable<string> distinctValues)
        {
            Key = key;
            Title = title;
            Values = new ObservableCollection<DetailFilterValue>();

            // Duplicates are removed with exact, case-sensitive matching, but the list is sorted
            // ignoring case. So "Wall" and "wall" stay as two separate entries.
            var distinct = distinctValues != null
                ? distinctValues.Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();

            // Two to 150 distinct values get a filter. With HasFilter false, Values stays empty,
            // so no filter value ever exists for that column.
            HasFilter = distinct.Count >= 2 && distinct.Count <= MaxFilterValues;
            if (HasFilter)
            {
                foreach (string v in distinct) Values.Add(new DetailFilterValue(this, v));
            }
        }

        public string Key { get; private set; }
        public string Title { get; private set; }

        /// <summary>False for a single-value column (nothing to filter) or a column with more
        /// than MaxFilterValues distinct values.</summary>
        public bool HasFilter { get; private set; }

        public ObservableCollection<DetailFilterValue> Values { get; private set; }

        public Visibility FunnelVisibility { get { return HasFilter ? Visibility.Visible : Visibility.Collapsed; } }

        public string FilterCaption { get { return "Filter by " + Title; } }

        public bool IsFilterActive
        {
            get { return HasFilter && Values.Any(v => !v.IsChecked); }
        }

        /// <summary>Values the filter lets through, or null when nothing is filtered (no work for
        /// the caller to do).</summary>
        public HashSet<string> Allowed
        {
            get
            {
                if (!HasFilter) return null;
                // A cache that OnValueToggled clears. When every value is ticked, null is returned
                // and nothing is cached, so the check is repeated on each read.
                if (_allowed == null)
                {
                    if (!Values.Any(v => !v.IsChecked)) return null;
                    _allowed = new HashSet<string>(Values.Where(v => v.IsChecked).Select(v => v.Value), StringComparer.Ordinal);
                }
                return _allowed;
            }
        }

        private HashSet<string> _allowed;

        /// <summary>Select all / Clear, for the header popup.</summary>
        public void SetAll(bool on)
        {
            // Each value that changes raises FilterChanged on its own, so ticking N values
            // re-filters N times.
            foreach (DetailFilterValue v in Values) v.IsChecked = on;
        }

        internal void OnValueToggled()
        {
            _allowed = null;
            Raise("IsFilterActive");
            if (FilterChanged != null) FilterChanged();
        }

        /// <summary>Raised after a checkbox changes so the window re-evaluates the row filter.</summary>
        public event Action FilterChanged;

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }
}
