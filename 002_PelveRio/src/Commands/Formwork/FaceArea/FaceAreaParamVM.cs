/*
 * Keeps the full parameter list for the picker and shows a case-insensitive substring-filtered
 * copy of it in FilteredParams, rebuilt whenever SearchText changes. Choosing a SelectedParam
 * copies its name into SearchText without re-filtering, so the list stays as it was. SetParameters
 * replaces the whole list, clears search and selection, and sets either the empty-state message or
 * a selection (the preferred name if present, otherwise the first entry). The _ignoreFilterLogic
 * flag is shared between these members and suppresses filtering while they update the search text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelveRio.Commands.Formwork.FaceArea
{
    /// <summary>
    /// Drives the picker's searchable parameter list and its empty-state message.
    /// </summary>
    public class FaceAreaParamVM : INotifyPropertyChanged
    {
        /// <summary>
        /// The unfiltered source list; it is replaced only by SetParameters, and FilteredParams is
        /// always rebuilt from it.
        /// </summary>
        private List<string> _allParams = new List<string>();
        /// <summary>
        /// While true, the SearchText setter still stores the value and raises change notification
        /// but leaves FilteredParams untouched.
        /// </summary>
        private bool _ignoreFilterLogic;

        public ObservableCollection<string> FilteredParams { get; } = new ObservableCollection<string>();

        private string _selectedParam;
        public string SelectedParam
        {
            get => _selectedParam;
            set
            {
                if (_selectedParam == value) return;
                _selectedParam = value;
                OnPropertyChanged(nameof(SelectedParam));

                // Pushing the selection down into the search box must not re-filter the list;
                // _ignoreFilterLogic stops the SearchText setter from doing so.
                if (!string.IsNullOrEmpty(_selectedParam))
                {
                    _ignoreFilterLogic = true;
                    SearchText = _selectedParam;
                    _ignoreFilterLogic = false;
                }
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                // A null value is stored as empty, so FilterValueList treats it as "show
                // everything".
                _searchText = value ?? string.Empty;
                OnPropertyChanged(nameof(SearchText));
                if (!_ignoreFilterLogic) FilterValueList();
            }
        }

        private bool _isEmpty;
        public bool IsEmpty
        {
            get => _isEmpty;
            private set
            {
                if (_isEmpty == value) return;
                _isEmpty = value;
                OnPropertyChanged(nameof(IsEmpty));
                // IsNotEmpty is computed from _isEmpty, so bindings to it must be notified here as
                // well.
                OnPropertyChanged(nameof(IsNotEmpty));
            }
        }

        public bool IsNotEmpty => !_isEmpty;

        private string _emptyMessage = string.Empty;
        public string EmptyMessage
        {
            get => _emptyMessage;
            private set
            {
                if (_emptyMessage == value) return;
                _emptyMessage = value ?? string.Empty;
                OnPropertyChanged(nameof(EmptyMessage));
            }
        }

        /// <summary>An empty list is routine here (no area parameters in the model) and is shown as a
        /// stateful message. <paramref name="preferred"/> is selected when present (e.g. the freshly
        /// created name).</summary>
        public void SetParameters(IEnumerable<string> parameters, string emptyReason = null, string preferred = null)
        {
            // Stores its own list built from the input; a null input becomes an empty list.
            _allParams = parameters?.ToList() ?? new List<string>();

            _ignoreFilterLogic = true;
            // The backing fields are written directly, bypassing the setters, so clearing the
            // selection neither copies text into the search box nor filters; notifications are
            // raised by hand afterwards.
            _searchText = string.Empty;
            _selectedParam = null;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SelectedParam));
            _ignoreFilterLogic = false;

            FilteredParams.Clear();
            // The search has just been cleared, so the full list is shown.
            foreach (string p in _allParams) FilteredParams.Add(p);

            if (_allParams.Count == 0)
            {
                IsEmpty = true;
                // Falls back to a generic message when the caller gives no reason.
                EmptyMessage = emptyReason ?? "No items available.";
                return;
            }

            IsEmpty = false;
            EmptyMessage = string.Empty;
            // The preferred name is matched ignoring case, but the list's own spelling is
            // selected: preferred "sa_surfacearea" against ["Foo", "SA_SurfaceArea"] selects
            // "SA_SurfaceArea"; with no match, "Foo" is selected.
            SelectedParam = (!string.IsNullOrWhiteSpace(preferred)
                             && _allParams.FirstOrDefault(p => string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase)) is string match)
                ? match
                : _allParams[0];
        }

        private void FilterValueList()
        {
            IEnumerable<string> filtered = _allParams;
            // Substring match ignoring case: search "area" keeps "SA_SurfaceArea" and drops
            // "Mark".
            if (!string.IsNullOrEmpty(_searchText))
                filtered = filtered.Where(p => p.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0);

            // The collection is refilled in place with Clear and Add so the bound list follows the
            // change.
            FilteredParams.Clear();
            foreach (string p in filtered) FilteredParams.Add(p);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
