/*
 * Creates an empty Civil 3D pipe network for a caller-supplied name. It returns an anonymous
 * result with an ok flag, and every failure, including a thrown exception, comes back as ok=false
 * with an error message instead of propagating. On success it reports the new network's hex handle
 * and the name the create call settled on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    internal static class CivilPipeCreateTools
    {
        [PilotTool("create_pipe_network", "CIVIL 3D: create a new, EMPTY gravity pipe network with the given name. This is the container; pipes and structures are added afterwards (from the drawing's parts list). Returns the new network's hex handle and its final name (Civil may adjust it to avoid a name collision).", ReadOnly = false, Category = "Civil", Summary = "Create an empty gravity pipe network")]
        public static Task<object> CreatePipeNetwork(
            [PilotParam("Name for the new pipe network.")] string name)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    // A blank or whitespace-only name is rejected before any database work, so no
                    // transaction is opened for it.
                    if (string.IsNullOrWhiteSpace(name))
                        return new { ok = false, error = "name is required." } as object;

                    var db   = doc.Database;
                    var civ  = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                    if (civ == null)
                        return new { ok = false, error = "No active Civil 3D document." } as object;

                    using var tr = db.TransactionManager.StartTransaction();

                    string finalName = name;
                    // Network.Create takes the name by ref, so finalName holds whatever name the
                    // call leaves behind, and that is the name reported back rather than the
                    // requested one.
                    var id  = Autodesk.Civil.DatabaseServices.Network.Create(civ, ref finalName);
                    var net = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;

                    // If the new object does not cast to Network, the handle is taken from the
                    // ObjectId instead, so a handle is still returned.
                    string h = net != null ? net.Handle.ToString() : id.Handle.ToString();
                    tr.Commit();
                    return new { ok = true, networkHandle = h, name = finalName } as object;
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }
    }
}
