/*
 * Exposes AutoCAD drawing-data operations as tools tagged with PilotTool attributes. Each tool
 * runs its body through AcadApiBridge.InvokeAsync against a document. Each returns an anonymous
 * object carrying a success flag and either results or an error message. The get_xdata and
 * set_xdata tools read and write extended entity data keyed by registered application names, which
 * list_appids enumerates. Attribute extraction walks model space block references into rows, and
 * create_table builds a filled table there. GetBlockName and XValueToSafe turn references and
 * XData payloads into names and serializable values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools
{
    /// <summary>
    /// Object-data tools: XData (extended entity data) reads/writes, registered
    /// application enumeration, and block-attribute extraction for building tables/BOMs.
    /// </summary>
    internal static class DataTools
    {
        /// <summary>
        /// Caps only the rows returned by extract_block_attributes; the matched count and per-block
        /// tallies keep counting past it.
        /// </summary>
        private const int MaxAttributeRows = 500;

        [PilotTool("get_xdata",
            "Read the Extended Entity Data (XData) attached to one entity, addressed by its hex " +
            "handle. Returns a flat list of {typeCode, value} TypedValue pairs (DXF group codes: " +
            "1001=app name, 1000=string, 1040=real, 1070=int16, 1071=int32, 1010=3D point). " +
            "Pass appName to get only that application's XData, or omit it to get XData from all " +
            "applications.",
            ReadOnly = true, Category = "Data", Summary = "Read an entity's XData")]
        public static Task<object> GetXData(
            [PilotParam("Entity handle (hex string).")] string handle,
            [PilotParam("Registered application name to filter by. Omit for all apps.",
                        Required = false)] string? appName = null)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();

                // A null id means the handle did not resolve; the early return skips Commit, so
                // the using-disposed transaction ends without committing.
                var id = AcadToolHelpers.ResolveHandle(db, handle);
                if (id.IsNull) return (object)new { success = false, error = $"No entity found for handle '{handle}'." };

                var ent = tr.GetObject(id, OpenMode.ForRead);

                var items = new List<object>();
                // With no appName the entity's whole XData comes back in one buffer, each
                // application's section led by its own 1001 entry; otherwise only the named
                // application's section is read, and xd is null when there is none.
                ResultBuffer? xd = string.IsNullOrWhiteSpace(appName)
                    ? ent.XData
                    : ent.GetXDataForApplication(appName);

                if (xd != null)
                {
                    // The buffer is disposed once its values have been copied into plain items.
                    using (xd)
                    {
                        foreach (TypedValue tv in xd.AsArray())
                        {
                            // Values go through XValueToSafe so points and byte arrays become
                            // serializable shapes; the type code is reported as its numeric DXF
                            // group code.
                            items.Add(new { typeCode = (int)tv.TypeCode, value = XValueToSafe(tv.Value) });
                        }
                    }
                }

                tr.Commit();

                return (object)new
                {
                    success = true,
                    handle = ent.Handle.ToString(),
                    appName = string.IsNullOrWhiteSpace(appName) ? null : appName,
                    count = items.Count,
                    items,
                };
            });

        [PilotTool("set_xdata",
            "Attach or replace a simple string of Extended Entity Data (XData) on one entity, " +
            "addressed by its hex handle. Registers the application (RegApp) if needed, then " +
            "writes a ResultBuffer of (1001, appName),(1000, value). NOTE: this overwrites any " +
            "existing XData for this application on the entity.",
            ReadOnly = false, Category = "Data", Summary = "Write a string of XData to an entity")]
        public static Task<object> SetXData(
            [PilotParam("Entity handle (hex string).")] string handle,
            [PilotParam("Registered application name (RegApp) for this XData.")] string appName,
            [PilotParam("String value to store (DXF code 1000).")] string value)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                // Checked before any transaction starts, so a blank name returns without touching
                // the database.
                if (string.IsNullOrWhiteSpace(appName))
                    return (object)new { success = false, error = "appName is required." };

                using var tr = db.TransactionManager.StartTransaction();

                var id = AcadToolHelpers.ResolveHandle(db, handle);
                if (id.IsNull) return (object)new { success = false, error = $"No entity found for handle '{handle}'." };

                // Register the application if it isn't already (XData is only valid
                // against a registered RegApp).
                var appTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The table is opened for read and upgraded to write only when the name is
                // missing, so an existing RegApp leaves the table unmodified.
                if (!appTable.Has(appName))
                {
                    appTable.UpgradeOpen();
                    var appRec = new RegAppTableRecord { Name = appName };
                    appTable.Add(appRec);
                    // Registering the new record with the transaction makes Commit keep it;
                    // without Commit it is discarded along with the XData change.
                    tr.AddNewlyCreatedDBObject(appRec, add: true);
                }

                var ent = tr.GetObject(id, OpenMode.ForWrite);

                // The first entry (1001) names the application the data belongs to and must match
                // a registered RegApp; a null value is stored as an empty string.
                var rb = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, value ?? string.Empty));

                // Assigning this buffer replaces the XData held for the application named in its
                // first entry.
                ent.XData = rb;
                // The buffer is not used again after the assignment, so it is released right away.
                rb.Dispose();

                tr.Commit();

                return (object)new
                {
                    success = true,
                    handle = ent.Handle.ToString(),
                    appName,
                    value = value ?? string.Empty,
                };
            });

        [PilotTool("list_appids",
            "List every registered application (RegApp) name in the drawing along with its hex " +
            "handle. RegApps are the owners of XData; use these names with get_xdata / set_xdata.",
            ReadOnly = true, Category = "Data", Summary = "List registered application (RegApp) ids")]
        public static Task<object> ListAppIds()
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();

                var appTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                var apps = new List<object>();

                foreach (ObjectId id in appTable)
                {
                    // Records that do not cast to RegAppTableRecord are skipped instead of failing
                    // the whole listing.
                    var rec = tr.GetObject(id, OpenMode.ForRead) as RegAppTableRecord;
                    if (rec == null) continue;

                    apps.Add(new
                    {
                        name = rec.Name,
                        handle = rec.Handle.ToString(),
                    });
                }

                tr.Commit();

                return (object)new
                {
                    success = true,
                    count = apps.Count,
                    applications = apps,
                };
            });

        [PilotTool("extract_block_attributes",
            "Extract attribute data from model-space block references (INSERTs), one row per " +
            "block, for building a data table / BOM. Each row is {blockName, handle, attributes} " +
            "where attributes maps attribute tag -> text value. Pass blockName to limit to a single " +
            "block definition — STRONGLY recommended, since a symbol-heavy drawing has thousands of " +
            "insertions. Rows are capped at 500 (truncated=true if more), while byBlock counts " +
            "every match. Blocks are addressed by handle for follow-up edits.",
            ReadOnly = true, Category = "Data", Summary = "Extract block attributes as data rows")]
        public static Task<object> ExtractBlockAttributes(
            [PilotParam("Block definition name to filter by (case-insensitive). Omit for all blocks.",
                        Required = false)] string? blockName = null)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();

                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: false);

                var rows = new List<object>();
                int matched = 0;
                bool truncated = false;
                // Case-insensitive keys merge spellings such as "Door" and "DOOR" into one tally,
                // kept under the first spelling seen.
                var byBlock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (ObjectId id in ms)
                {
                    // Checking the DXF class name on the ObjectId filters out non-insert entities
                    // without opening them.
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;

                    // Dynamic block insertions are counted under their base definition name, not
                    // their anonymous block name.
                    string name = GetBlockName(tr, br);
                    // The name filter applies only when blockName is non-blank, and it compares
                    // ordinally, ignoring case.
                    if (!string.IsNullOrWhiteSpace(blockName) &&
                        !string.Equals(name, blockName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Counting happens before the row cap, so with 750 matching inserts the result
                    // has 500 rows, matched = 750 and truncated = true.
                    matched++;
                    // When the name is absent, TryGetValue leaves existing at 0, so the first
                    // insertion stores 1.
                    byBlock.TryGetValue(name, out int existing);
                    byBlock[name] = existing + 1;

                    // The loop continues instead of breaking so that matched and byBlock still
                    // cover every insertion after the cap.
                    if (rows.Count >= MaxAttributeRows) { truncated = true; continue; }

                    // Tags are keyed case-sensitively; if a reference carries the same tag twice,
                    // the later attribute's text overwrites the earlier one.
                    var attributes = new Dictionary<string, string?>();
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        var attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (attRef == null) continue;
                        attributes[attRef.Tag] = attRef.TextString;
                    }

                    rows.Add(new
                    {
                        blockName = name,
                        handle = br.Handle.ToString(),
                        attributes,
                    });
                }

                tr.Commit();

                return (object)new
                {
                    success = true,
                    count = rows.Count,
                    matched,
                    truncated,
                    byBlock = byBlock.OrderByDescending(kv => kv.Value)
                        .Select(kv => new { blockName = kv.Key, insertions = kv.Value })
                        .ToList(),
                    message = truncated ? $"More than {MaxAttributeRows} insertions matched; pass blockName to narrow it down." : null,
                    rows,
                };
            });

        [PilotTool("create_table",
            "Create an AutoCAD Table in model space at insertion point (x, y) in drawing units, " +
            "sized rows x cols, using the current table style. Fill it from 'data': a string of " +
            "rows separated by ';' and cells within a row separated by ','  (e.g. " +
            "\"Item,Qty;Beam,4;Column,8\"). Extra data past rows/cols is ignored. Returns the new " +
            "table's hex handle.",
            ReadOnly = false, Category = "Data", Summary = "Create a filled model-space table")]
        public static Task<object> CreateTable(
            [PilotParam("Insertion X (drawing units) — top-left corner of the table.")] double x,
            [PilotParam("Insertion Y (drawing units) — top-left corner of the table.")] double y,
            [PilotParam("Number of rows (>= 1).")] int rows,
            [PilotParam("Number of columns (>= 1).")] int cols,
            [PilotParam("Cell contents: rows separated by ';', cells by ','. May be empty for a blank table.")] string data,
            [PilotParam("Row height in drawing units.", Required = false)] double rowHeight = 8,
            [PilotParam("Column width in drawing units.", Required = false)] double colWidth = 40)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                try
                {
                    // Validation runs inside the try but before the transaction, so a bad size
                    // returns without creating anything.
                    if (rows < 1 || cols < 1)
                        return (object)new { success = false, error = "rows and cols must both be >= 1." };

                    // Zero or negative sizes fall back to 8 and 40, the same values as the
                    // parameter defaults.
                    double rh = rowHeight <= 0 ? 8 : rowHeight;
                    double cw = colWidth <= 0 ? 40 : colWidth;

                    using var tr = db.TransactionManager.StartTransaction();

                    // Model space only, consistent with the other creation tools.
                    var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

                    var table = new Autodesk.AutoCAD.DatabaseServices.Table();
                    table.TableStyle = db.Tablestyle;
                    table.Position = new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0);
                    // The table is sized before cells are filled; the fill loops below stop at
                    // rows and cols so every index stays inside this size.
                    table.SetSize(rows, cols);
                    table.SetRowHeight(rh);
                    table.SetColumnWidth(cw);

                    if (!string.IsNullOrEmpty(data))
                    {
                        // For data "Item,Qty;Beam,4;Column,8" with rows = 2 and cols = 2, row 0
                        // gets Item|Qty and row 1 gets Beam|4, and the Column row is ignored.
                        // Short data leaves the remaining cells blank. There is no escaping, so
                        // cell text cannot contain ';' or ','.
                        string[] dataRows = data.Split(';');
                        for (int r = 0; r < dataRows.Length && r < rows; r++)
                        {
                            string[] cells = dataRows[r].Split(',');
                            for (int c = 0; c < cells.Length && c < cols; c++)
                            {
                                // Each cell's text is trimmed, so spaces around separators are
                                // dropped.
                                table.Cells[r, c].TextString = cells[c].Trim();
                            }
                        }
                    }

                    // Layout is generated after the text is set, so the layout reflects the filled
                    // cells.
                    table.GenerateLayout();

                    // The table is appended to model space and then registered with the
                    // transaction, so Commit persists it.
                    ms.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, add: true);

                    // The handle is read after the append, once the table belongs to the database,
                    // and before Commit.
                    string handle = table.Handle.ToString();

                    tr.Commit();

                    return (object)new
                    {
                        success = true,
                        handle = handle,
                        rows,
                        cols,
                    };
                }
                catch (System.Exception ex)
                {
                    // Any failure returns its message. If the transaction had started, it is
                    // disposed without Commit, so the table is not added.
                    return (object)new { success = false, error = ex.Message };
                }
            });

        /// <summary>
        /// Resolves the (possibly anonymous dynamic) block definition name of a block reference.
        /// </summary>
        private static string GetBlockName(Transaction tr, BlockReference br)
        {
            try
            {
                // A dynamic block reference points at an anonymous definition, so
                // DynamicBlockTableRecord is used to reach the definition whose name users see.
                var defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                var def = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                if (def != null) return def.Name;
            }
            catch
            {
                // fall through to the reference name below
            }

            // Used when the definition cannot be opened as a BlockTableRecord or the lookup
            // throws.
            return br.Name;
        }

        /// <summary>
        /// Converts a TypedValue payload into a safe, JSON-serializable representation:
        /// spatial/byte payloads become string/array forms, scalars pass through.
        /// </summary>
        private static object? XValueToSafe(object? v)
        {
            if (v == null) return null;

            switch (v)
            {
                // Points become x/y/z objects rather than the struct itself.
                case Autodesk.AutoCAD.Geometry.Point3d p:
                    return new { x = p.X, y = p.Y, z = p.Z };
                case Autodesk.AutoCAD.Geometry.Point2d p2:
                    return new { x = p2.X, y = p2.Y };
                // Binary chunks are returned as Base64 text.
                case byte[] bytes:
                    return Convert.ToBase64String(bytes);
                // Strings and numeric or boolean scalars are returned unchanged.
                case string _:
                case double _:
                case float _:
                case bool _:
                case int _:
                case long _:
                case short _:
                case decimal _:
                    return v;
                default:
                    // Any other payload type is reduced to its ToString text.
                    return v.ToString();
            }
        }
    }
}
