using System.ComponentModel;

namespace PelveRio.ParaFlow.LiveEdit;

/// <summary>
/// One element of a selected category rendered as a row in the Live Grid.
/// INotifyPropertyChanged is implemented manually.
/// </summary>
public class LiveGridRow : INotifyPropertyChanged
{
    /// <summary>Stable identity used to map edits back to the Revit element.</summary>
    public string UniqueId { get; set; }

    /// <summary>Element Id value cached at load (avoids repeated lookup in write).</summary>
    public long ElementIdValue { get; set; }

    /// <summary>Element name cached for the always-visible "Element" identity column.</summary>
    public string ElementName { get; set; }

    /// <summary>Category name for the always-visible "Category" column.</summary>
    public string CategoryName { get; set; }

    private readonly Dictionary<string, object> _values = new();
    private readonly Dictionary<string, object> _originals = new();
    private readonly HashSet<string> _dirty = new();

    /// <summary>
    /// Live, read-only view of every current column value for this row, keyed
    /// by <see cref="LiveGridColumn.ColumnKey"/>. Always reflects the latest
    /// edits — it reads from the same <c>_values</c> dictionary the cell-level
    /// indexer mutates.
    /// </summary>
    public IReadOnlyDictionary<string, object> AllValues => _values;

    /// <summary>
    /// Live, read-only view of the column keys currently flagged dirty for
    /// this row (cells whose <see cref="this[string]"/> value differs from
    /// <c>_originals[key]</c>).
    /// </summary>
    public IReadOnlyCollection<string> DirtyKeys => _dirty;

    /// <summary>True when at least one column has been edited.</summary>
    public bool IsDirty => _dirty.Count > 0;

    /// <summary>
    /// Underlying value for a column. Setting through the indexer records the
    /// value swap and flags the cell dirty when it differs from the original.
    /// </summary>
    public object this[string columnKey]
    {
        // A key that was never set reads as null rather than throwing.
        get => _values.TryGetValue(columnKey, out var v) ? v : null;
        set
        {
            var prior = _values.TryGetValue(columnKey, out var p) ? p : null;
            // Setting an equal value is a no-op: no dirty change and no event.
            if (Equals(prior, value)) return;

            _values[columnKey] = value;
            // The first write to a key that was never initialised records the prior value, null,
            // as its original.
            if (!_originals.ContainsKey(columnKey))
                _originals[columnKey] = prior;

            // Writing back the original value clears the dirty flag, so edit-then-undo isn't
            // counted as a change.
            if (Equals(_originals[columnKey], value))
                _dirty.Remove(columnKey);
            else
                _dirty.Add(columnKey);

            // Notify the indexer binding and the derived IsDirty property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
        }
    }

    /// <summary>
    /// Pre-populate without flagging dirty. Used by the loader while building
    /// the initial table.
    ///
    /// No PropertyChanged fires here, so filling a large sheet doesn't raise
    /// an event per cell.
    /// </summary>
    public void InitialiseValue(string columnKey, object value)
    {
        // Re-initialising resets the baseline, dropping any pending edit on that key.
        _values[columnKey]   = value;
        _originals[columnKey] = value;
        _dirty.Remove(columnKey);
    }

    /// <summary>
    /// Revert a single cell to its original loaded value and clear its
    /// dirty flag. No-op when the cell wasn't dirty.
    /// </summary>
    public void ResetCell(string columnKey)
    {
        if (string.IsNullOrEmpty(columnKey)) return;
        if (!_dirty.Contains(columnKey)) return;

        // The flag is removed after the value is restored, so IsDirty is false once the events are
        // raised.
        _values[columnKey] = _originals.TryGetValue(columnKey, out var v) ? v : null;
        _dirty.Remove(columnKey);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
    }

    /// <summary>
    /// Revert all modified cells to loaded values and clear dirty state.
    /// </summary>
    public void Reset()
    {
        // _dirty isn't modified in this loop, only _values, so the enumeration stays valid.
        foreach (var k in _dirty)
            _values[k] = _originals.TryGetValue(k, out var v) ? v : null;
        _dirty.Clear();

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
    }

    /// <summary>
    /// Replace the "original" baseline with the current value and clear the
    /// dirty flag. Called after save so subsequent edits compare against
    /// the just-saved state instead of the load-time snapshot.
    /// </summary>
    public void CommitClean()
    {
        // Only dirty keys move; clean keys already equal their original.
        foreach (var k in _dirty)
            if (_values.TryGetValue(k, out var v))
                _originals[k] = v;
        _dirty.Clear();

        // "Item[]" isn't raised because no value changes here.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
