using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Tools;
using PelveRio.Core.Utils;
#pragma warning disable CS0108, CS0114, CS0219, CS0618, CS0649, CS0664, CS1061, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625, CS8629, CS8714, CS0436, CS8509

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    // Phase B — view + sheet auto-creation.
    //
    // CreateSectionViewTool: bounding box orientation gets derived from
    // (start, end). Section line runs along start→end in plan; section
    // box: Min.X = -halfLength (so the line sits at the section's middle),
    // Min.Y = -2ft (a little below the base for context), Min.Z = -depthFeet,
    // Max = (+halfLength, +heightFeet, 0). Basis vectors:
    //   BasisX = direction along the wall
    //   BasisY = project up (Z)
    //   BasisZ = horizontal cross (perp to wall, in plan)
    // Transform's Origin = midpoint of start/end so the line lands there.

    internal static class CreateSectionViewTool
    {
        [PilotTool("create_section_view",
            "Creates a section view between two XYZ points. Use for 'kesit al', 'create a section here'. " +
            "Coordinates are in Revit internal feet. Section depth (how far behind the cut plane) defaults " +
            "to 10 ft. Section height auto-spans typical floor heights. Returns the new view's id which " +
            "you can then pass to place_view_on_sheet.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Creates a section view from a start point to an end point.")]
        public static async Task<object> Execute(
            [PilotParam("Start X in feet.", Required = true)] double startX,
            [PilotParam("Start Y in feet.", Required = true)] double startY,
            [PilotParam("End X in feet.", Required = true)] double endX,
            [PilotParam("End Y in feet.", Required = true)] double endY,
            [PilotParam("Section depth (how far past the cut plane the view shows), in feet. Default: 10.", Required = false)] double depthFeet = 10.0,
            [PilotParam("Height of the section view, in feet. Default: 20 (covers most floor-to-floor heights).", Required = false)] double heightFeet = 20.0,
            [PilotParam("Name for the new view. Default: 'Section auto'.", Required = false)] string viewName = null)
        {
            // Non-positive depth or height would give an empty or inverted section box, so these
            // fall back to the defaults instead of failing; the echoed values in the result are
            // the corrected ones.
            if (depthFeet <= 0) depthFeet = 10.0;
            if (heightFeet <= 0) heightFeet = 20.0;

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                // Takes the first Section family type the collector yields; when a project has
                // several, which one is used is not chosen by name.
                var sectionType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
                if (sectionType == null)
                    return new { ok = false, error = "No Section ViewFamilyType available in project." };

                var start = new XYZ(startX, startY, 0);
                var end = new XYZ(endX, endY, 0);
                // Z is forced to 0 on both points, so only the plan direction matters and the cut
                // is always vertical.
                var wallDir = (end - start);
                // A zero-length line cannot be normalized into a basis vector, so coincident
                // points are rejected before any transform is built.
                if (wallDir.GetLength() < 1e-6)
                    return new { ok = false, error = "Start and end points are the same." };

                var axisX = wallDir.Normalize();
                var axisY = XYZ.BasisZ;          // up
                // X along the line crossed with world up gives the horizontal view direction, which
                // points back at the viewer; for a line from (0,0) to (10,0) this is (0,-1,0), so
                // the section looks toward positive Y.
                var axisZ = axisX.CrossProduct(axisY).Normalize();
                var mid = (start + end) * 0.5;

                var transform = Transform.Identity;
                transform.Origin = mid;
                transform.BasisX = axisX;
                transform.BasisY = axisY;
                transform.BasisZ = axisZ;

                // Example: start (0,0) and end (10,0) give halfLen 5, so the box spans X -5..5
                // around the midpoint (5,0) and covers exactly the drawn line.
                double halfLen = wallDir.GetLength() * 0.5;
                // Y is the up axis here, so -2 reaches two feet below Z=0 and heightFeet is
                // measured up from Z=0, not from any level.
                var bbox = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(-halfLen, -2.0, -depthFeet),
                    Max = new XYZ(halfLen, heightFeet, 0.0)
                };

                ViewSection section;
                try
                {
                    using var tx = new Transaction(doc, "Create section");
                    tx.Start();
                    section = ViewSection.CreateSection(doc, sectionType.Id, bbox);
                    if (!string.IsNullOrWhiteSpace(viewName))
                    {
                        // A rejected name is only logged; the section keeps Revit's default name,
                        // and the returned name reflects whatever Revit kept.
                        try { section.Name = viewName; }
                        catch (Exception ex)
                        { PilotLog.Warn("create_section_view: setting name '" + viewName + "' threw: " + ex.Message); }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Disposing the transaction without a commit rolls it back, so a failed create
                    // leaves no partial section in the model.
                    return new { ok = false, error = "Section creation failed: " + ex.Message };
                }

                return new
                {
                    ok = true,
                    sectionViewId = section.Id.ToLong(),
                    name = section.Name,
                    start = new { x = startX, y = startY },
                    end = new { x = endX, y = endY },
                    depthFeet = depthFeet,
                    heightFeet = heightFeet,
                    note = "Created section '" + section.Name + "'."
                };
            }, "create_section_view");
        }
    }
}
