using Autodesk.Civil.ApplicationServices;
using System.Runtime.CompilerServices;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// Read the drawing's coordinate system and drawing units from the active Civil 3D unit-zone settings.
/// <list type="bullet">
///   <item>CoordinateSystemCode is the Coordinate System Database code assigned to the drawing
///         (e.g. "IL83-EF", "1049", "3857"). Reported as null if the user never picked one.</item>
///   <item>DrawingUnits is the Civil 3D unit enum value as text ("Meter", "Foot", ...).</item>
/// </list>
/// </summary>
internal static class CivilCoordinateInfo
{
    /// <summary>
    /// Returns null if there is no active Civil 3D document; a setting that can't be read is left null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static object Read()
    {
        // Null here means no Civil document, which callers must tell apart from an object whose
        // fields are null.
        var civilDoc = CivilApplication.ActiveDocument;
        if (civilDoc == null) return null;
        var uz = civilDoc.Settings.DrawingSettings.UnitZoneSettings;
        string code = null, unitsStr = null;
        // Each setting is read separately so an unreadable code still lets units be reported.
        try { code = uz.CoordinateSystemCode; }   catch { /* unset */ }
        try { unitsStr = uz.DrawingUnits.ToString(); } catch { /* unset */ }
        // Whitespace-only codes are normalised to null, so callers only need a single "not set"
        // check.
        return new
        {
            coordinateSystemCode = string.IsNullOrWhiteSpace(code) ? null : code,
            drawingUnits         = unitsStr
        };
    }
}
