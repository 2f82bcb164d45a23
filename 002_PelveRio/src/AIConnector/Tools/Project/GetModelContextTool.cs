using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// One cheap round-trip that gives the agent the full "now" of the Revit session:
    /// active view, current selection, project levels, and units. Lets it act on
    /// "the selection" / "this view" (and name real ids) instead of asking or guessing.
    /// Pure read - no Transaction.
    /// </summary>
    internal static class GetModelContextTool
    {
        /// <summary>
        /// Only the first 20 selected ids are described; selectionCount still reports the full
        /// count.
        /// </summary>
        private const int MaxSelection = 20;

        // Internal Revit units are decimal feet; everything below converts to metres
        // (the project working metric).
        private const double FeetToMetres = 0.3048;

        [PilotTool(
            name: "get_model_context",
            description: "Returns a compact snapshot of the live Revit session: active view, current " +
                         "selection (ids + categories), the project's levels, and the length unit, plus " +
                         "where the model sits in world (shared) coordinates — the frame Civil 3D and " +
                         "Navisworks measure in. Call this FIRST when you need to act on 'the selection', " +
                         "'this view', or 'this level' so you work with real ids instead of guessing. " +
                         "Cheap and read-only.",
            ReadOnly = true,
            Category = "Project",
            Summary = "Compact live snapshot: active view, selection, levels, units.")]
        public static async Task<object> Execute()
        {
            Func<UIApplication, object?> work = app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc is null)
                    return ToolError.NoActiveDocument();

                // Active view
                object? activeView = null;
                try
                {
                    var av = doc.ActiveView;
                    if (av != null)
                        activeView = new { id = av.Id.ToLong(), name = av.Name, type = av.ViewType.ToString() };
                }
                catch { /* leave null */ }

                // Selection (capped — agents act on a handful, not thousands)
                var selection = new List<object>();
                int selectionCount = 0;
                try
                {
                    // uiDoc is non-null here because doc came from it and was checked above.
                    var ids = uiDoc!.Selection.GetElementIds();
                    selectionCount = ids.Count;
                    foreach (var id in ids.Take(MaxSelection))
                    {
                        var el = doc.GetElement(id);
                        // Ids that no longer resolve to an element are skipped, so selection can
                        // be shorter than the cap even when not truncated.
                        if (el is null) continue;
                        selection.Add(new
                        {
                            id = id.ToLong(),
                            category = SafeCat(el),
                            name = SafeName(el),
                        });
                    }
                }
                catch { /* leave empty */ }

                // Levels, lowest first
                var levels = new List<object>();
                try
                {
                    levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .Select(l => (object)new
                        {
                            id = l.Id.ToLong(),
                            name = l.Name,
                            elevation = Math.Round(l.Elevation * FeetToMetres, 4),
                        })
                        .ToList();
                }
                catch { /* leave empty */ }

                return new
                {
                    ok = true,
                    success = true,
                    title = SafeTitle(doc),
                    lengthUnit = SafeLengthUnit(doc),
                    activeView,
                    selectionCount,
                    selectionTruncated = selectionCount > selection.Count,
                    selection,
                    levelCount = levels.Count,
                    levels,
                    worldCoordinates = SafeWorldCoordinates(doc),
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_model_context");
        }

        /// <summary>
        /// Where this model sits relative to the project's SHARED coordinate system — the one
        /// Civil 3D and Navisworks reference alignments/coordinate-systems against. Without this
        /// the agent can read/place model-relative (project) coordinates but has no idea where,
        /// in the shared frame, its geometry actually is, and so can't line it up with survey or
        /// infrastructure data it pulls in from Civil 3D.
        ///
        /// Conversions use internal decimal feet, then convert to metres. East/West/North/South/
        /// Elevation are the shared-coordinate offsets Revit uses (Eastings/Northings of the
        /// origin, the chain base elevation). ProjectLocation.GetProjectPosition(origin) returns
        /// exactly these offsets + the site rotation. The Project Base Point (the model origin /
        /// (0,0,0) of project coordinates) and the Survey Point (the survey control, which VELMETIX
        /// links to Civil 3D control) are surfaced separately because they can differ.
        /// </summary>
        private static object? SafeWorldCoordinates(Document doc)
        {
            try
            {
                var loc = doc.ActiveProjectLocation;
                if (loc is null) return null;
                // Position of the project origin in shared coordinates, including the rotation
                // read below.
                var pos = loc.GetProjectPosition(XYZ.Zero);

                object? basePointMetres = null;
                object? surveyPointMetres = null;
                try
                {
                    var bp = BasePoint.GetProjectBasePoint(doc);
                    if (bp != null) basePointMetres = WorldMetres(bp.SharedPosition);
                }
                catch { /* leave null */ }
                try
                {
                    var sp = BasePoint.GetSurveyPoint(doc);
                    if (sp != null) surveyPointMetres = WorldMetres(sp.SharedPosition);
                }
                catch { /* leave null */ }

                string? locationName = null;
                try { locationName = loc.Name; } catch { /* leave null */ }

                return new
                {
                    location = locationName,
                    angleFromTrueNorthDeg = Math.Round(pos.Angle * 180.0 / Math.PI, 6),
                    // Shared-coordinate OFFSETS of the model origin (metres), Revit order: X=East,
                    // Y=North, Z=Elevation.
                    sharedOriginMetres = new
                    {
                        east = Math.Round(pos.EastWest * FeetToMetres, 3),
                        north = Math.Round(pos.NorthSouth * FeetToMetres, 3),
                        elevation = Math.Round(pos.Elevation * FeetToMetres, 3),
                    },
                    projectBasePointMetres = basePointMetres,
                    surveyPointMetres = surveyPointMetres,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a shared-frame point from feet to metres at 3 decimals, mapping X, Y, Z to
        /// east, north, elevation.
        /// </summary>
        private static object WorldMetres(XYZ p) => new
        {
            east = Math.Round(p.X * FeetToMetres, 3),
            north = Math.Round(p.Y * FeetToMetres, 3),
            elevation = Math.Round(p.Z * FeetToMetres, 3),
        };

        private static string? SafeName(Element el)
        {
            try { return el.Name; } catch { return null; }
        }

        private static string? SafeCat(Element el)
        {
            try { return el.Category?.Name; } catch { return null; }
        }

        private static string? SafeTitle(Document doc)
        {
            try { return doc.Title; } catch { return null; }
        }

        private static string? SafeLengthUnit(Document doc)
        {
            try
            {
                // Returns the catalog string of the length unit set in the project's format
                // options, or null if any step throws.
                return UnitUtils.GetTypeCatalogStringForUnit(doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
            }
            catch { return null; }
        }
    }
}
