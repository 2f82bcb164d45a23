/*
 * Creates Civil 3D alignments through the Civil API, either by tracing an existing polyline or by
 * offsetting a parent alignment. Both tools follow one flow. They validate the string inputs, get
 * the Civil document for the drawing database, and resolve the hex handle inside a transaction.
 * Then they call the Civil create method with a style from CivilStyleDefaults, read back the new
 * object's handle and commit. Every failure, whether thrown or checked, comes back as an object
 * with success false and an error message rather than as an exception.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// CIVIL 3D alignment creation: builds alignments from a polyline or as an
/// offset of a parent alignment, resolving the default style/label-set via
/// CivilStyleDefaults.
/// </summary>
internal static class CivilAlignmentCreateTools
{
    /// <summary>
    /// The work runs in the callback given to AcadApiBridge.InvokeAsync, so validation errors and
    /// success results come back through the same returned Task.
    /// </summary>
    [PilotTool("create_alignment_from_polyline",
        "CIVIL 3D: create a horizontal alignment from an existing polyline (its geometry becomes the alignment). Give the polyline's hex handle and a name; curves between tangents are added automatically and the source polyline is kept. Uses the drawing's default site/layer/style. Returns the new alignment's hex handle.",
        ReadOnly = false, Category = "Civil",
        Summary = "Create an alignment from a polyline")]
    public static Task<object> CreateAlignmentFromPolyline(
        [PilotParam("Hex handle of the source polyline.")] string polylineHandle,
        [PilotParam("Name for the new alignment.")] string name)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // A blank or whitespace handle or name stops the tool before any database work, so
                // no transaction is opened for bad input.
                if (string.IsNullOrWhiteSpace(polylineHandle)) return new { success = false, error = "polylineHandle is required." };
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required." };
                var db = doc.Database;
                var civ = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                // GetCivilDocument is checked for null so that a drawing without a Civil document
                // yields an error result before any Civil call is made.
                if (civ is null) return new { success = false, error = "No active Civil 3D document." };
                using var tr = db.TransactionManager.StartTransaction();
                var plId = AcadToolHelpers.ResolveHandle(db, polylineHandle);
                // An unknown or erased handle returns here. Leaving the using scope disposes the
                // transaction without Commit, so nothing is written.
                if (plId.IsNull || plId.IsErased) return new { success = false, error = $"No entity for handle '{polylineHandle}'." };
                // The polyline stays in the drawing because EraseExistingEntities is false, and
                // AddCurvesBetweenTangents lets the Civil API insert curves where tangents meet.
                var options = new Autodesk.Civil.DatabaseServices.PolylineOptions
                {
                    PlineId = plId,
                    EraseExistingEntities = false,
                    AddCurvesBetweenTangents = true,
                };
                // The alignment goes on layer 0 with ObjectId.Null passed as the site. Style and
                // label set come from CivilStyleDefaults for this Civil document.
                var id = Autodesk.Civil.DatabaseServices.Alignment.Create(
                    civ, options, name,
                    ObjectId.Null,                      // siteId
                    db.LayerZero,                       // layerId
                    CivilStyleDefaults.AlignmentStyle(civ),
                    CivilStyleDefaults.AlignmentLabelSet(civ));
                // The object is read back only for its handle. If the cast to Alignment fails, the
                // handle is taken from the ObjectId instead, so a handle is returned either way.
                var aln = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                var handle = aln is not null ? aln.Handle.ToString() : id.Handle.ToString();
                tr.Commit();
                return (object)new { success = true, alignmentHandle = handle, name };
            }
            catch (System.Exception ex) { return (object)new { success = false, error = ex.Message }; }
        });
    }

    [PilotTool("create_offset_alignment",
        "CIVIL 3D: create an OFFSET alignment parallel to an existing (parent) alignment at a signed offset distance in drawing units (positive = right, negative = left of the parent direction). Give the parent alignment's hex handle, a name and the offset. Uses the default style. Returns the new offset alignment's hex handle.",
        ReadOnly = false, Category = "Civil",
        Summary = "Create an offset alignment from a parent")]
    public static Task<object> CreateOffsetAlignment(
        [PilotParam("Hex handle of the parent alignment (from list_alignments).")] string parentAlignmentHandle,
        [PilotParam("Name for the new offset alignment.")] string name,
        [PilotParam("Signed offset distance in drawing units (+ right / - left).")] double offset)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // This repeats the polyline tool's validation and Civil-document check. The offset
                // itself is not range-checked, so zero or any sign reaches the Civil API as given.
                if (string.IsNullOrWhiteSpace(parentAlignmentHandle)) return new { success = false, error = "parentAlignmentHandle is required." };
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required." };
                var db = doc.Database;
                var civ = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                if (civ is null) return new { success = false, error = "No active Civil 3D document." };
                using var tr = db.TransactionManager.StartTransaction();
                var parentId = AcadToolHelpers.ResolveHandle(db, parentAlignmentHandle);
                if (parentId.IsNull || parentId.IsErased) return new { success = false, error = $"No object for handle '{parentAlignmentHandle}'." };
                // The handle must point to an Alignment. Any other object type is reported here
                // rather than passed to CreateOffsetAlignment.
                if (tr.GetObject(parentId, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Alignment)
                    return new { success = false, error = $"Handle '{parentAlignmentHandle}' is not an alignment." };
                // Only a style is passed; no label set, site or layer is supplied on this path.
                // Per the tool description, an offset of -5.0 asks for an alignment five drawing
                // units to the left of the parent.
                var id = Autodesk.Civil.DatabaseServices.Alignment.CreateOffsetAlignment(
                    name, parentId, offset, CivilStyleDefaults.AlignmentStyle(civ));
                var aln = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                var handle = aln is not null ? aln.Handle.ToString() : id.Handle.ToString();
                tr.Commit();
                // The echoed offset is the caller's value, not one read back from the new
                // alignment.
                return (object)new { success = true, alignmentHandle = handle, name, offset };
            }
            catch (System.Exception ex) { return (object)new { success = false, error = ex.Message }; }
        });
    }
}
