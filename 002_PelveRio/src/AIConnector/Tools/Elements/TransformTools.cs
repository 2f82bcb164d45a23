/*
 * Creates geometry from an existing element. mirror_element reflects the element across a vertical
 * plane built from a line in plan, and array_element places count minus 1 translated copies along
 * a step vector. Both validate their inputs, find the element with ElementResolver.ById, and make
 * all model changes inside one Transaction within RevitApiBridge.InvokeAsync. An exception is
 * caught before Commit, so the started transaction is disposed uncommitted and its changes are not
 * kept. Failures are returned through ToolError.Fail with a message and an optional hint.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements;

/// mirror_element and array_element.
///
/// ElementTransformUtils.MirrorElements / CopyElement require transacted document
/// modification, so both run inside the RevitApiBridge main-thread boundary with a
/// Transaction. Coordinates are Revit internal feet.
static class TransformTools
{
    [PilotTool("mirror_element",
        "Mirrors an element across a vertical plane defined by an axis line (two XY points, Revit internal feet). copy=true (default) keeps the original and creates a mirrored copy; copy=false mirrors in place. Use for 'aynala', 'mirror this'. Returns the new element id when copying.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Mirrors an element across an axis line.")]
    public static Task<object> MirrorElement(
        [PilotParam("Id of the element to mirror.", Required = true)] long elementId,
        [PilotParam("Axis line start X (feet).", Required = true)] double axisStartX,
        [PilotParam("Axis line start Y (feet).", Required = true)] double axisStartY,
        [PilotParam("Axis line end X (feet).", Required = true)] double axisEndX,
        [PilotParam("Axis line end Y (feet).", Required = true)] double axisEndY,
        [PilotParam("Keep original and mirror a copy (default true). False = mirror in place.", Required = false)] bool copy = true)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return (object)ToolError.NoActiveDocument();

            Element? element = ElementResolver.ById(doc, elementId);
            if (element is null)
                return ToolError.ElementNotFound(elementId, doc);

            // Both points get Z = 0, so only the plan position of the axis matters.
            XYZ start = new XYZ(axisStartX, axisStartY, 0);
            XYZ end = new XYZ(axisEndX, axisEndY, 0);
            XYZ dir = end - start;
            // Coincident points, within 0.000001 feet, are rejected here because Normalize needs a
            // non-zero vector.
            if (dir.GetLength() < 0.000001)
                return ToolError.Fail("Axis start and end points are the same.", null, null);
            dir = dir.Normalize();

            // Vertical mirror plane: normal is horizontal and perpendicular to the axis line.
            XYZ planeNormal = new XYZ(-dir.Y, dir.X, 0).Normalize();
            // The plane passes through the start point. For an axis from (0,0) to (10,0), dir is
            // (1,0,0) and the normal is (0,1,0), so the plane is y = 0 and an element at y = 3
            // lands at y = -3.
            Plane plane = Plane.CreateByNormalAndOrigin(planeNormal, start);

            var ids = new List<ElementId> { element.Id };
            ICollection<ElementId> created = new List<ElementId>();
            try
            {
                using var tx = new Transaction(doc, "Mirror element");
                tx.Start();
                if (copy)
                {
                    // Only the copying call's return value is kept. The in-place call's result is
                    // discarded, so created stays empty when copy is false.
                    created = ElementTransformUtils.MirrorElements(doc, ids, plane, true);
                }
                else
                {
                    ElementTransformUtils.MirrorElements(doc, ids, plane, false);
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                return ToolError.Fail("Mirror failed: " + ex.Message,
                    "Not every element can be mirrored (some hosted/constrained elements refuse).", null);
            }

            // Only the first returned id is described, and an empty collection gives null.
            ElementId? newId = created.FirstOrDefault();
            // copyMade is always false when copy is false, so an in-place mirror reports
            // copied=false.
            bool copyMade = copy && newId is not null && newId != ElementId.InvalidElementId;

            // MirrorElements can succeed yet produce no copy for some element types;
            // report that instead of a plain success.
            if (copy && !copyMade)
            {
                // The call is still reported as success=true, but with copied=false and no new
                // element.
                return (object)new
                {
                    success = true,
                    copied = false,
                    sourceElementId = elementId,
                    newElement = (object?)null,
                    message = "Revit accepted the mirror but produced no copy — this element type "
                        + "can't be mirror-copied (e.g. free-form rebar). Nothing was added."
                };
            }

            return (object)new
            {
                success = true,
                copied = copyMade,
                sourceElementId = elementId,
                newElement = copyMade ? (object)ElementResolver.Describe(doc, doc.GetElement(newId!)) : null,
                message = copy ? "Mirrored a copy of the element." : "Mirrored the element in place."
            };
        }, "mirror_element");
    }

    [PilotTool("array_element",
        "Creates a linear array: copies an element 'count' times along an offset vector (per-step spacing in Revit internal feet). count is the TOTAL number of instances including the original, so count=5 adds 4 copies. Use for 'array these', 'repeat every 3m'. Returns the new element ids.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Linear array: repeats an element along a vector.")]
    public static Task<object> ArrayElement(
        [PilotParam("Id of the element to array.", Required = true)] long elementId,
        [PilotParam("Total number of instances including the original (e.g. 5 = original + 4 copies).", Required = true)] int count,
        [PilotParam("Per-step offset X (feet).", Required = false)] double spacingX = 0,
        [PilotParam("Per-step offset Y (feet).", Required = false)] double spacingY = 0,
        [PilotParam("Per-step offset Z (feet).", Required = false)] double spacingZ = 0)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return (object)ToolError.NoActiveDocument();

            // The limits, at least 2 and at most 500, are checked before the element lookup, so an
            // out-of-range count fails even when the id is bad.
            if (count < 2)
                return ToolError.Fail("count must be at least 2.", "count is the total instances including the original.", null);
            if (count > 500)
                return ToolError.Fail("count is capped at 500.", "Use a smaller array or repeat the call.", null);

            Element? element = ElementResolver.ById(doc, elementId);
            if (element is null)
                return ToolError.ElementNotFound(elementId, doc);

            XYZ step = new XYZ(spacingX, spacingY, spacingZ);
            // A zero step is rejected because every copy would land exactly on the original.
            if (step.GetLength() < 0.000001)
                return ToolError.Fail("Offset vector is zero — copies would stack.", "Set at least one of spacingX/Y/Z.", null);

            var created = new List<long>();
            try
            {
                using var tx = new Transaction(doc, "Array element");
                tx.Start();
                // Each copy is offset from the original by i times the step, not from the previous
                // copy. For example, count=5 with spacingX=10 places copies at X offsets of 10,
                // 20, 30 and 40 feet.
                for (int i = 1; i < count; i++)
                {
                    XYZ offset = step.Multiply(i);
                    ICollection<ElementId> copy = ElementTransformUtils.CopyElement(doc, element.Id, offset);
                    // Every id returned by CopyElement is recorded, so copiesCreated counts the
                    // returned ids and need not equal count minus 1.
                    foreach (ElementId cid in copy)
                        created.Add(IdUtil.ToLong(cid));
                }
                // All copies commit together as one undo step. An exception partway through the
                // loop skips Commit, so no partial array is kept.
                tx.Commit();
            }
            catch (Exception ex)
            {
                return ToolError.Fail("Array failed: " + ex.Message, null, null);
            }

            return (object)new
            {
                success = true,
                sourceElementId = elementId,
                requestedInstances = count,
                copiesCreated = created.Count,
                newElementIds = created,
                message = $"Arrayed element into {count} instances ({created.Count} copies created)."
            };
        }, "array_element");
    }
}
