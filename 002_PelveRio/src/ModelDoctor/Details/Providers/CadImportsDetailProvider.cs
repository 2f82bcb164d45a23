/*
 * Lists every ImportInstance in the document as one row, labelled linked or embedded, with its CAD
 * type name, the view that owns it or a model-wide label, its level, workset and pinned state.
 * Build sets up the columns, grouping and delete action first, then collects the instances and
 * fills the rows. It calls ctx.Beat once per instance and stops early if the token is cancelled.
 * CadFileName and WhereItLives are per-row helpers that swallow API errors and fall back to a
 * general label, so one unreadable instance does not stop the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// Covers both CAD imports and links. A drop-in import is the one that bloats the file;
    /// a link is a reference.
    /// </summary>
    public sealed class CadImportsDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "cad_imports"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "CAD imports and links",
                Description = "Embedded imports bloat the model and drag in stray styles. Linked CAD is fine - it is listed here for completeness." };
            t.Columns.Add(new DetailColumn("File", "CAD file", 0, false));
            t.Columns.Add(new DetailColumn("Mode", "Mode", 110));
            t.Columns.Add(new DetailColumn("Where", "Where it lives", 220));
            t.Columns.Add(new DetailColumn("Level", "Level", 130));
            t.Columns.Add(new DetailColumn("Workset", "Workset", 130));
            t.Columns.Add(new DetailColumn("Pinned", "Pinned", 70));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            // Rows are grouped by Mode first and then by Where, so embedded imports cluster apart
            // from links before being split by view.
            t.GroupByKeys.Add("Mode");
            t.GroupByKeys.Add("Where");
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Removes the ticked CAD instances. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            List<ImportInstance> imports;
            // If the collector fails, the method returns an empty table carrying the error text
            // instead of throwing to the caller.
            try
            {
                imports = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
                return t;
            }

            int i = 0;
            foreach (ImportInstance imp in imports)
            {
                // Rows built before the cancel stay in the table, and Cancelled marks it as
                // partial.
                if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; break; }
                ctx.Beat(++i, imports.Count);

                bool linked = false;
                // If IsLinked throws, linked stays false and the instance is reported as an
                // embedded import.
                try { linked = imp.IsLinked; } catch { }

                // The row key and the Id column come from the same ToLong value, so an action on
                // ticked rows can map each one back to its element.
                DetailRow r = t.AddRow(imp.Id.ToLong());
                r.Set("File", CadFileName(doc, imp));
                r.Set("Mode", linked ? "Linked" : "Imported (embedded)");
                r.Set("Where", WhereItLives(doc, imp));
                r.Set("Level", DetailUtil.LevelOf(doc, imp));
                r.Set("Workset", DetailUtil.WorksetOf(doc, imp));
                r.Set("Pinned", DetailUtil.SafeStr(delegate { return imp.Pinned ? "Yes" : ""; }) ?? "");
                r.Set("Id", imp.Id.ToLong().ToString());
            }
            return t;
        }

        /// <summary>The CAD type name, which usually carries the real filename.</summary>
        private static string CadFileName(Document doc, ImportInstance imp)
        {
            try
            {
                // Three sources are tried in turn: the CADLinkType name, then the Name of whatever
                // element the type id resolves to, then the instance's own name.
                ElementId typeId = imp.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    CADLinkType ct = doc.GetElement(typeId) as CADLinkType;
                    if (ct != null)
                    {
                        string n = DetailUtil.SafeStr(delegate { return ct.Name; });
                        if (!string.IsNullOrEmpty(n)) return n;
                    }
                    // This is reached when the type is not a CADLinkType or its name came back
                    // null or empty.
                    Element any = doc.GetElement(typeId);
                    string n2 = DetailUtil.SafeStr(delegate { return any == null ? (string)null : any.Name; });
                    if (!string.IsNullOrEmpty(n2)) return n2;
                }
            }
            catch { }
            // This is also the result when the type id is invalid or any lookup above throws.
            return DetailUtil.NameOf(imp);
        }

        /// <summary>An import owned by a view (or template) sits in one place; otherwise model-wide.</summary>
        private static string WhereItLives(Document doc, ImportInstance imp)
        {
            try
            {
                ElementId vid = imp.OwnerViewId;
                // An invalid OwnerViewId means no view owns the instance, so it falls through to
                // the model-wide label.
                if (vid != null && vid != ElementId.InvalidElementId)
                {
                    View v = doc.GetElement(vid) as View;
                    string vn = DetailUtil.SafeStr(delegate { return v == null ? (string)null : v.Name; });
                    string vt = PelveRio.ModelDoctor.Checks.ViewSheetUtil.FriendlyViewType(v);
                    // Example: a view named "L1" whose friendly type is "Plan" gives "View: L1
                    // (Plan)". An empty friendly type drops the parentheses.
                    if (!string.IsNullOrEmpty(vn))
                        return "View: " + vn + (string.IsNullOrEmpty(vt) ? "" : " (" + vt + ")");
                    // The owner view id is valid, but the view's name is missing or unreadable, so
                    // only the fact that the import belongs to a view is reported.
                    return "View-specific";
                }
            }
            catch { }
            // An exception while reading the owner view also ends here.
            return "Model-wide (all views)";
        }
    }
}
