/*
 * Backs an editable material combo box: it keeps the full material list, a filtered observable
 * collection for the dropdown, the selected material and the typed search text. Typing into
 * SearchText narrows FilteredMaterials to names containing the text, ignoring case. Selecting a
 * material writes its name into SearchText while _ignoreFilterLogic is raised, so a selection
 * never narrows the list. SetMaterials resets search and selection, shows every material, and
 * either selects the first or switches on the empty-state flag and message.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// View-model for the material combobox on the Formwork dialog:
    /// an editable ComboBox whose selected item tracks the search text and which shows
    /// an empty-state placeholder when no materials are supplied.
    /// </summary>
    public class FormworkMaterialVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised while the code writes SearchText itself, so the setter skips filtering.
        /// </summary>
        private bool _ignoreFilterLogic;

        private List<Material> _allMaterials = new List<Material>();
        public ObservableCollection<Material> FilteredMaterials { get; } = new ObservableCollection<Material>();

        private Material _selectedMaterial;
        public Material SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                if (_selectedMaterial == value) return;
                _selectedMaterial = value;
                OnPropertyChanged();

                if (_selectedMaterial != null)
                {
                    // Without the flag the selected name would filter the dropdown down to its
                    // matches; a null selection leaves the search text as it was.
                    _ignoreFilterLogic = true;
                    SearchText = _selectedMaterial.Name ?? string.Empty;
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
                // Null is stored as empty, but the equality check runs first, so setting null
                // while the text is already empty still raises PropertyChanged and refilters.
                _searchText = value ?? string.Empty;
                OnPropertyChanged();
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
                OnPropertyChanged();
                // IsNotEmpty is derived from the same field, so bindings to it are notified too.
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
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaces the entire material list. Pass an empty enumerable plus a non-null
        /// reason to surface the empty-state placeholder inside the combobox.
        /// </summary>
        public void SetMaterials(IEnumerable<Material> materials, string emptyReason = null)
        {
            // The input is copied into a list; null gives an empty list.
            _allMaterials = materials?.ToList() ?? new List<Material>();

            _ignoreFilterLogic = true;
            // Backing fields are written directly so no setter runs and no filtering happens; the
            // change notifications are raised by hand just after.
            _searchText = string.Empty;
            _selectedMaterial = null;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SelectedMaterial));
            _ignoreFilterLogic = false;

            FilteredMaterials.Clear();
            // After a reset the dropdown shows every material.
            foreach (var m in _allMaterials) FilteredMaterials.Add(m);

            if (_allMaterials.Count == 0)
            {
                IsEmpty = true;
                EmptyMessage = emptyReason ?? "No items available.";
            }
            else
            {
                IsEmpty = false;
                EmptyMessage = string.Empty;
                // Goes through the setter, which puts the first name into SearchText without
                // filtering, so FilteredMaterials remains the full list.
                SelectedMaterial = _allMaterials[0];
            }
        }

        /// <summary>Selects the material with the given name from the current list (no-op if absent).</summary>
        public void SelectByName(string name)
        {
            // Blank names are ignored; matching ignores case, and the first match wins when names
            // repeat.
            if (string.IsNullOrWhiteSpace(name)) return;
            var match = _allMaterials.FirstOrDefault(m =>
                System.String.Equals(m.Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (match != null) SelectedMaterial = match;
        }

        private void FilterValueList()
        {
            IEnumerable<Material> filtered = _allMaterials;
            // Empty text shows every material; "con" keeps "Concrete" and "Precast Concrete", and
            // any material with a null or empty name is dropped while searching.
            if (!string.IsNullOrEmpty(_searchText))
            {
                filtered = filtered.Where(m =>
                    !string.IsNullOrEmpty(m?.Name) &&
                    m.Name.IndexOf(_searchText, System.StringComparison.OrdinalIgnoreCase) >= 0);
            }

            FilteredMaterials.Clear();
            foreach (var m in filtered) FilteredMaterials.Add(m);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
