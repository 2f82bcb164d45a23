using System.Collections.ObjectModel;

namespace PelveRio.ParaFlow.LiveEdit;

/// <summary>
/// One sheet of the spreadsheet window — corresponds to one
/// <see cref="PelveRio.ParaFlow.Core.CategoryItem"/> or one <see cref="Autodesk.Revit.DB.ViewSchedule"/>
/// selected by the user.
///
/// <see cref="Rows"/> is an <see cref="ObservableCollection{T}"/> so row-count
/// changes update the grid without re-creating the columns.
///
/// Why a parallel List&lt;LiveGridColumn&gt; instead of fields on LiveGridRow:
///   LiveGridRow carries values, not metadata. Splitting the schema from the
///   values keeps the column labels separate while row cells stay a single
///   Dictionary&lt;string, object&gt;.
/// </summary>
public class LiveGridSheet
{
    /// <summary>
    /// Set from the category or schedule name.
    /// </summary>
    public string Title { get; set; }

    /// <summary>Columns shown in the grid for this sheet.</summary>
    public List<LiveGridColumn> Columns { get; set; } = new();

    /// <summary>Live row collection — bound to the grid for this sheet.</summary>
    public ObservableCollection<LiveGridRow> Rows { get; set; } = new();

    /// <summary>Total edited cells across the sheet.</summary>
    public int DirtyCellCount => Rows.Sum(r => r.DirtyKeys.Count);

    /// <summary>Total rows with at least one edit.</summary>
    public int DirtyRowCount => Rows.Count(r => r.IsDirty);

    /// <summary>
    /// True when the sheet was rendered from a schedule Revit doesn't allow
    /// editing per-cell (Material Takeoff, Key Schedule, Titleblock Revision)
    /// or that has no editable instance/type fields.
    /// </summary>
    public bool IsReadOnlyView { get; set; }

    /// <summary>
    /// Human-readable reason for the read-only render, so users know why
    /// they can't type into cells.
    /// </summary>
    public string ReadOnlyReason { get; set; }
}
