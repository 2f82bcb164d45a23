/*
 * Carries the outcome of one placement to the result window: names, element id, level, reference
 * mode, the entered and actual north, east and elevation values, their per-axis deltas and an
 * optional display unit.
 */
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Families;

public class PlacementResultData
{
    public string? FamilyName { get; set; }
    public string? TypeName { get; set; }
    public long ElementId { get; set; }
    public string? LevelName { get; set; }
    public CoordinateReferenceMode ReferenceMode { get; set; }

    public double EnteredNorth { get; set; }
    public double EnteredEast { get; set; }
    public double EnteredElev { get; set; }

    public double ActualNorth { get; set; }
    public double ActualEast { get; set; }
    public double ActualElev { get; set; }

    /// <summary>
    /// The window multiplies these by 1000 and shows them as millimetres, so they are read as
    /// meters.
    /// </summary>
    public double DeltaN { get; set; }
    public double DeltaE { get; set; }
    public double DeltaZ { get; set; }

    public ForgeTypeId? DisplayUnit { get; set; }
}
