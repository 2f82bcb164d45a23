using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Families;

/// <summary>
/// View-model for the "Place Families at XYZ" dialog.
///
/// Holds the full family list, the filtered list shown in the editable combo box,
/// the selected item and the typed search text.
/// A plain bool guard prevents the feedback loop where selecting an item writes the
/// search text, which would otherwise re-filter the list.
/// </summary>
public class PlaceFamilyVM : INotifyPropertyChanged
{
    /// <summary>
    /// This is a snapshot taken at construction; filtering always starts from this full list.
    /// </summary>
    private readonly List<FamilySymbolItem> _allFamilies;
    // Guards against selection-driven text updates re-triggering the filter.
    private bool _ignoreFilterLogic = false;
    private FamilySymbolItem _selectedFamily;
    private string _searchText = string.Empty;

    /// <summary>The family list currently shown, filtered by <see cref="SearchText"/>.</summary>
    public ObservableCollection<FamilySymbolItem> FilteredFamilies { get; } = new();

    /// <summary>The currently selected family type, or null if none selected.</summary>
    public FamilySymbolItem SelectedFamily
    {
        get => _selectedFamily;
        set
        {
            // Reference equality stops SelectedFamily's PropertyChanged from firing again when the
            // binding writes the same item back.
            if (_selectedFamily == value) return;
            _selectedFamily = value;
            OnPropertyChanged();

            // When a family is selected, update the text box to show the chosen item's display string.
            if (_selectedFamily != null)
            {
                // While this flag is set, SearchText changes skip filtering, so choosing an item
                // does not narrow the list to that one entry.
                _ignoreFilterLogic = true;
                SearchText = _selectedFamily.Display;
                _ignoreFilterLogic = false;
            }
        }
    }

    /// <summary>
    /// The text typed into the search combo box.
    /// Setting this triggers <see cref="FilterValueList"/> unless called from within
    /// the selected-item update path (guarded by <see cref="_ignoreFilterLogic"/>),
    /// which breaks the feedback loop: filter → set SearchText → filter → …
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            // Null becomes an empty string, but the equality check runs first, so a null set while
            // the value is already empty still stores and raises a change.
            _searchText = value ?? string.Empty;
            OnPropertyChanged();

            if (_ignoreFilterLogic) return; // called from selection-sync path — don't re-filter.
            FilterValueList();
        }
    }

    /// <param name="allFamilies">
    /// The full list of loaded family types, as collected by the window.
    /// </param>
    public PlaceFamilyVM(IEnumerable<FamilySymbolItem> allFamilies)
    {
        // A null input gives an empty list rather than an exception.
        _allFamilies = allFamilies?.ToList() ?? new();

        foreach (var f in _allFamilies)
            FilteredFamilies.Add(f);
    }

    // -----------------------------------------------------------------------
    // Filtering

    /// <summary>
    /// Rebuilds <see cref="FilteredFamilies"/> to show only items whose Display string
    /// contains <see cref="SearchText"/> (case-insensitive contains).
    /// </summary>
    private void FilterValueList()
    {
        IEnumerable<FamilySymbolItem> query = _allFamilies;

        // Empty text shows every item. For example, "door" matches "Single-Flush Door  :  0915 x
        // 2134" because the match is a case-insensitive substring.
        if (!string.IsNullOrEmpty(_searchText))
            query = query.Where(f => f.Display.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0);

        // Clearing the collection can make the combo box reset SelectedItem to null through the
        // two-way binding.
        FilteredFamilies.Clear();
        foreach (var item in query)
            FilteredFamilies.Add(item);
    }

    // -----------------------------------------------------------------------
    // INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
