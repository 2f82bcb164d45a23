/*
 * A write tool restyles a Civil 3D alignment, surface or profile by style name. It resolves the
 * handle, opens the object ForWrite and picks the style collection that matches the object's type.
 * FindStyleByName then opens each style in that same transaction to compare names. On a match the
 * object's StyleId is set and the transaction committed. Otherwise the error carries the style
 * names that were scanned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    internal static class CivilStyleTools
    {
        [PilotTool("set_civil_object_style", "CIVIL 3D: change the display style of an alignment, surface, or profile by style NAME. Give the object's hex handle and an exact style name from that object type's style collection (if the name is not found the available names are returned). Returns the applied style.",
            ReadOnly = false, Category = "Civil", Summary = "Restyle an alignment/surface/profile by style name")]
        public static Task<object> SetCivilObjectStyle(
            [PilotParam("Hex handle of the alignment, surface, or profile.")] string objectHandle,
            [PilotParam("Exact style name to apply.")] string styleName)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(styleName)) return new { ok = false, error = "styleName is required." };
                    var db = doc.Database;
                    var civ = CivilDocument.GetCivilDocument(db);
                    if (civ == null) return new { ok = false, error = "No active Civil 3D document." };

                    using var tr = db.TransactionManager.StartTransaction();
                    var id = AcadToolHelpers.ResolveHandle(db, objectHandle);
                    if (id.IsNull || id.IsErased) return new { ok = false, error = "No object for handle '" + objectHandle + "'." };
                    // The object is opened ForWrite before its type is known, so the StyleId
                    // assignment below needs no reopen. An unsupported type returns without
                    // Commit.
                    var ent = tr.GetObject(id, OpenMode.ForWrite);

                    IEnumerable styles; string kind;
                    // An object that is none of the three types is refused before any style
                    // collection is scanned.
                    if (ent is Alignment) { styles = civ.Styles.AlignmentStyles; kind = "alignment"; }
                    else if (ent is Surface) { styles = civ.Styles.SurfaceStyles; kind = "surface"; }
                    else if (ent is Profile) { styles = civ.Styles.ProfileStyles; kind = "profile"; }
                    else return new { ok = false, error = "Handle is not an alignment, surface, or profile." };

                    var available = new List<string>();
                    var target = FindStyleByName(styles, tr, styleName, out available);
                    if (target.IsNull)
                        return new { ok = false, error = kind + " style '" + styleName + "' not found.", available };

                    // TinSurface is matched ahead of the general Surface case, and other surface
                    // kinds fall to the Surface branch; every branch sets StyleId to the same
                    // target.
                    if (ent is Alignment a) a.StyleId = target;
                    else if (ent is TinSurface ts) ts.StyleId = target;
                    else if (ent is Surface sf) sf.StyleId = target;
                    else if (ent is Profile pr) pr.StyleId = target;

                    string resultHandle = ent.Handle.ToString();
                    tr.Commit();
                    // style echoes the caller's styleName, which can differ in letter case from
                    // the stored name because matching ignores case.
                    return new { ok = true, handle = resultHandle, kind, style = styleName };
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }

        // Scans the style collection and matches on each style's Name,
        // collecting the available names along the way.
        private static ObjectId FindStyleByName(IEnumerable styles, Transaction tr, string name, out List<string> available)
        {
            // Because the scan returns at the first match, available is complete only when no
            // style matched.
            available = new List<string>();
            try
            {
                foreach (ObjectId sid in styles)
                {
                    if (sid.IsNull || sid.IsErased) continue;
                    // Styles are opened in the caller's transaction as StyleBase. Ids that do not
                    // cast, or that have empty names, are neither listed nor matched.
                    var s = tr.GetObject(sid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                    string n = s != null ? s.Name : null;
                    if (string.IsNullOrEmpty(n)) continue;
                    available.Add(n);
                    // The comparison is ordinal and ignores case, so "Existing" matches
                    // "EXISTING"; the first such style in collection order wins.
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return sid;
                }
            }
            catch { }
            // Any exception during the scan is swallowed. The caller then sees Null and reports
            // not found, along with whatever names were collected before the failure.
            return ObjectId.Null;
        }
    }
}
