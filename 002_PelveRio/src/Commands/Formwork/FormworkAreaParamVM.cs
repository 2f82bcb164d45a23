using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// View-model for the area-parameter combobox on the Formwork dialog.
    /// </summary>
    public class FormworkAreaParamVM : INotifyPropertyChanged
    {
        private List<string> _allParams = new List<string>();

        public ObservableCollection<string> Parameters { get; } = new ObservableCollection<string>();

        private string _selectedParam;
        public string SelectedParam
        {
            get => _selectedParam;
            set
            {
                if (_selectedParam == value) return;
                _selectedParam = value;
                OnPropertyChanged();
            }
        }

        private string _emptyMessage = string.Empty;
        public string EmptyMessage
        {
            get => _emptyMessage;
            private set
            {
                if (_emptyMessage == value) return;
                _emptyMessage = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        /// <summary>Replaces the list and selects its first entry; an empty list shows emptyReason.</summary>
        public void SetParameters(IEnumerable<string> parameters, string emptyReason = null)
        {
            _allParams = parameters?.ToList() ?? new List<string>();
            Parameters.Clear();
            foreach (var p in _allParams) Parameters.Add(p);

            EmptyMessage = _allParams.Count == 0 ? (emptyReason ?? "No items available.") : string.Empty;
            SelectedParam = _allParams.Count == 0 ? null : _allParams[0];
        }

        /// <summary>Selects the entry with the given name, ignoring case (no-op if absent).</summary>
        public void SelectByValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var match = _allParams.FirstOrDefault(p => string.Equals(p, value, StringComparison.OrdinalIgnoreCase));
            if (match != null) SelectedParam = match;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
