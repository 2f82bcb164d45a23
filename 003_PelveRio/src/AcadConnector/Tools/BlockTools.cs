/*
 * Exposes seven block tools, each registered with a PilotTool attribute and run as a lambda handed
 * to AcadApiBridge.InvokeAsync, which supplies the active document. Each body opens its own
 * transaction on doc.Database and reads or writes block table records, block references and
 * attribute references through it. On the normal path it commits and returns an anonymous object
 * with a success flag, while validation failures return early with success = false or an
 * AcadNameSuggest.Miss result. Handles travel as hex strings: the listing and insertion tools
 * produce them with AcadToolHelpers.HandleOf, and the attribute tools turn them back into ids with
 * AcadToolHelpers.ResolveHandle. A caller therefore lists or inserts first, then reads or sets
 * attributes by handle.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools;

/// <summary>
/// Pilot's block workflow made callable: "put a legend of these 14 symbols on the plan", "read
/// each door's tag". Block DEFINITIONS live in the block table; INSERTIONS are BlockReference
/// entities in model space, and a block with ATTRIBUTE DEFINITIONS carries an AttributeCollection
/// of values on each insertion.
/// </summary>
internal static class BlockTools
{
    /// <summary>
    /// Caps the detail entries from list_blocks; definitions past it are still counted in
    /// totalInDrawing.
    /// </summary>
    private const int MaxBlocksReturned = 300;
    /// <summary>
    /// Caps the per-insertion detail records; totalMatching and byBlock keep counting past this
    /// cap.
    /// </summary>
    private const int MaxBlockRefsReturned = 300;

    // ---------------------------------------------------------------- list_blocks
    [PilotTool("list_blocks",
        "List user-defined block DEFINITIONS in the current drawing's block table. Skips layout blocks " +
        "(model/paper space) and anonymous blocks. Returns each block's name, handle (hex string), and the " +
        "number of entities in its definition. Use this to discover what block names exist before inserting.",
        ReadOnly = true, Category = "Blocks", Summary = "List named block definitions")]
    public static Task<object> ListBlocks() => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        // The transaction is disposed when the lambda returns; the commit below is the normal
        // exit.
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        var blocks = new List<object>();
        int total = 0; bool truncated = false;
        foreach (ObjectId id in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Layout records (model and paper space) and anonymous blocks are skipped before
            // counting, so they never affect total or the cap.
            if (btr.IsLayout || btr.IsAnonymous) continue;

            int count = 0;
            // Counts the definition's entities by enumerating their ids only, without opening any
            // of them.
            foreach (ObjectId eId in btr) count++;

            total++;
            // total is incremented before the cap check, so a drawing with 320 named blocks yields
            // 300 entries, totalInDrawing 320 and truncated true.
            if (blocks.Count >= MaxBlocksReturned) { truncated = true; continue; }

            blocks.Add(new { name = btr.Name, handle = AcadToolHelpers.HandleOf(btr), entityCount = count,
                             hasAttributes = btr.HasAttributeDefinitions });
        }
        tr.Commit();

        return new { success = true, count = blocks.Count, totalInDrawing = total,
                     truncated, blocks };
    });

    // ---------------------------------------------------------------- list_block_references
    [PilotTool("list_block_references",
        "List block INSERTIONS (BlockReference entities) in model space. Optionally filter by blockName. " +
        "Per insertion ALWAYS returns handle, blockName and position (x,y,z); rotationDegrees/rotationRadians appear only when the insertion " +
        "is rotated, and scale only when it is not 1:1:1 — an ABSENT field means rotation 0 / scale 1. Also returns byBlock, a complete count per block definition, which stays accurate even when the detail list is capped at 300 (truncated=true if more). Use the handle to read/set attributes or to move/erase the insertion.",
        ReadOnly = true, Category = "Blocks", Summary = "List block insertions in model space")]
    public static Task<object> ListBlockReferences(
        [PilotParam("Optional block definition name to filter by. Leave empty to list all block insertions.",
            Required = false)] string? blockName = null)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        // A whitespace-only name counts as no filter, and a real name is trimmed before
        // comparison.
        bool filter = !string.IsNullOrWhiteSpace(blockName);
        string? want = filter ? blockName!.Trim() : null;

        using var tr = db.TransactionManager.StartTransaction();
        // Model space is opened through the helper with false here, whereas insert_block passes
        // true because it appends.
        var ms = AcadToolHelpers.ModelSpace(tr, db, false);

        var refs = new List<object>();
        int total = 0; bool truncated = false;
        var countsByBlock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in ms)
        {
            // Only BlockReference entities are considered; every other model-space entity is
            // skipped.
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;

            // The reported name comes from the referenced definition record, falling back to
            // br.Name when that record is not a BlockTableRecord.
            string effective = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord def
                ? def.Name : br.Name;

            // The filter is case-insensitive, like the dictionary comparer above, so "door"
            // matches insertions of "Door".
            if (filter && !string.Equals(effective, want, StringComparison.OrdinalIgnoreCase)) continue;

            total++;
            // Counted before the detail cap, so byBlock covers every match. Names differing only
            // in case share the key first seen.
            countsByBlock[effective] = countsByBlock.TryGetValue(effective, out int c) ? c + 1 : 1;
            if (refs.Count >= MaxBlockRefsReturned) { truncated = true; continue; }

            var pos = br.Position;
            var scale = br.ScaleFactors;
            var rec = new Dictionary<string, object?>
            {
                ["handle"] = AcadToolHelpers.HandleOf(br),
                ["blockName"] = effective,
                ["position"] = new { x = pos.X, y = pos.Y, z = pos.Z }
            };
            // Values within 1e-9 of the defaults are treated as exactly rotation 0 or scale 1, and
            // their fields are omitted from the record.
            const double tol = 1e-9;
            if (Math.Abs(br.Rotation) > tol)
            {
                // Rotation is stored in radians, so an insertion at π/2 reports rotationDegrees 90
                // alongside rotationRadians 1.5708.
                rec["rotationDegrees"] = br.Rotation * 180.0 / Math.PI;
                rec["rotationRadians"] = br.Rotation;
            }
            // If any one axis is off 1, all three factors are reported; for example, a mirrored
            // insertion with X = -1, Y = 1, Z = 1 gets a scale entry.
            if (Math.Abs(scale.X - 1.0) > tol || Math.Abs(scale.Y - 1.0) > tol || Math.Abs(scale.Z - 1.0) > tol)
            {
                rec["scale"] = new { x = scale.X, y = scale.Y, z = scale.Z };
            }
            refs.Add(rec);
        }
        tr.Commit();

        // byBlock counts every match, also those beyond the detail cap.
        var byBlock = countsByBlock
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new { blockName = kv.Key, count = kv.Value })
            .ToList();

        return new
        {
            success = true,
            count = refs.Count,
            totalMatching = total,
            truncated,
            notes = "Absent rotation/scale means rotation 0 and scale 1:1:1.",
            byBlock,
            blockReferences = refs
        };
    });

    // ---------------------------------------------------------------- insert_block
    [PilotTool("insert_block",
        "Insert (place) a block reference in model space. Look up the block definition by name (see list_blocks). " +
        "Position is x,y,z in drawing units; scale is a uniform factor; rotationDeg is in DEGREES (converted to " +
        "radians internally). Constant/definition attributes are attached automatically with their default text. " +
        "Returns the new block reference handle. Fails if the block name does not exist.",
        ReadOnly = false, Category = "Blocks", Summary = "Insert a block reference")]
    public static Task<object> InsertBlock(
        [PilotParam("Name of the block definition to insert. Must already exist in the drawing.")] string blockName,
        [PilotParam("Insertion X coordinate (drawing units).")] double x,
        [PilotParam("Insertion Y coordinate (drawing units).")] double y,
        [PilotParam("Insertion Z coordinate (drawing units). Default 0.", Required = false)] double z = 0,
        [PilotParam("Uniform scale factor. Default 1.", Required = false)] double scale = 1,
        [PilotParam("Rotation in DEGREES, counter-clockwise. Default 0.", Required = false)] double rotationDeg = 0)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        if (string.IsNullOrWhiteSpace(blockName))
            return new { success = false, error = "blockName is required." };
        // A zero factor is refused, but negative factors pass through unchanged.
        if (scale == 0) return new { success = false, error = "scale cannot be 0." };

        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // On an unknown name, the failure result carries names from the block table, layouts
        // included, as suggestions and points to list_blocks.
        if (!bt.Has(blockName))
            return AcadNameSuggest.Miss("block definition", blockName,
                AcadNameSuggest.SymbolTableNames(tr, bt, includeLayouts: true), "list_blocks");

        ObjectId defId = bt[blockName];
        var br = new BlockReference(new Point3d(x, y, z), defId);
        br.ScaleFactors = new Scale3d(scale);
        // Degrees become radians here, so rotationDeg 90 gives Rotation ≈ 1.5708.
        br.Rotation = rotationDeg * Math.PI / 180.0;

        var ms = AcadToolHelpers.ModelSpace(tr, db, true);
        // The reference is appended to model space and registered with the transaction before any
        // attribute is created, so the attributes below are added to an owner that already belongs
        // to the database.
        ms.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        // Attach attributes from the definition's attribute definitions, so the insertion has its
        // default/constant text filled in. (Values must be instantiated per-reference.)
        int attrCount = 0;
        // The definition is opened again to walk its entities for attribute definitions.
        var def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
        if (def.HasAttributeDefinitions)
        {
            foreach (ObjectId aId in def)
            {
                // Plain geometry in the definition is skipped; only AttributeDefinition entities
                // produce attribute references.
                if (tr.GetObject(aId, OpenMode.ForRead) is not AttributeDefinition ad) continue;
                var ar = new AttributeReference();
                // BlockTransform carries this insertion's position, scale and rotation, so each
                // attribute is placed relative to the new reference rather than to the definition
                // origin.
                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                ar.TextString = ad.TextString;          // default text of the definition
                br.AttributeCollection.AppendAttribute(ar);
                // Each attribute reference is registered with the transaction just like the block
                // reference; attrCount counts one per definition found.
                tr.AddNewlyCreatedDBObject(ar, true);
                attrCount++;
            }
        }

        // The handle is read before the commit while the object is still open in the transaction.
        string hex = AcadToolHelpers.HandleOf(br);
        tr.Commit();

        return new { success = true, blockReferenceHandle = hex, blockName, attributesAdded = attrCount };
    });

    // ---------------------------------------------------------------- create_block
    [PilotTool("create_block",
        "Create a new block DEFINITION from existing model-space entities. Provide the new block name, a " +
        "comma-separated list of entity handles (hex strings) to include, and the block base point (baseX, baseY " +
        "in drawing units). The entities are cloned into the new definition (the originals are left in place). " +
        "Returns the new block definition handle. Fails if the name already exists or no handles resolve.",
        ReadOnly = false, Category = "Blocks", Summary = "Create a block definition from entities")]
    public static Task<object> CreateBlock(
        [PilotParam("Name for the new block definition. Must not already exist.")] string name,
        [PilotParam("Comma-separated entity handles (hex strings) to include in the block, e.g. \"2A1,2A2,2B0\".")] string entityHandles,
        [PilotParam("Base point X coordinate (block origin), drawing units.")] double baseX,
        [PilotParam("Base point Y coordinate (block origin), drawing units.")] double baseY)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        if (string.IsNullOrWhiteSpace(name))
            return new { success = false, error = "name is required." };

        // A null list becomes empty; empty segments are dropped, so "2A1,,2A2" yields two entries,
        // and blank ones are caught by the trim check below.
        var rawHandles = (entityHandles ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (rawHandles.Length == 0)
            return new { success = false, error = "entityHandles is empty." };

        using var tr = db.TransactionManager.StartTransaction();
        // The block table is opened for write up front because a record is added to it later.
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        if (bt.Has(name))
            return new { success = false, error = $"A block named '{name}' already exists." };

        var ids = new ObjectIdCollection();
        var missing = new List<string>();
        foreach (var raw in rawHandles)
        {
            var t = raw.Trim();
            if (t.Length == 0) continue;
            // An unresolved handle is recorded rather than fatal: for "2A1,ZZZ" with ZZZ unknown,
            // one entity is cloned and notFoundHandles lists "ZZZ".
            ObjectId id = AcadToolHelpers.ResolveHandle(db, t);
            if (id.IsNull) { missing.Add(t); continue; }
            ids.Add(id);
        }
        // The block is only created when at least one handle resolved, so no empty definition is
        // left behind.
        if (ids.Count == 0)
            return new { success = false, error = "No valid entity handles resolved.", notFoundHandles = missing };

        var btr = new BlockTableRecord();
        btr.Name = name;
        // The base point's Z is fixed at 0; only X and Y come from the caller.
        btr.Origin = new Point3d(baseX, baseY, 0);
        // The new record has to be in the table first so that newId exists as the owner for the
        // clone.
        ObjectId newId = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        var mapping = new IdMapping();
        // The resolved entities are deep-cloned into the new definition through the mapping,
        // leaving the originals in model space.
        db.DeepCloneObjects(ids, newId, mapping, false);

        string hex = AcadToolHelpers.HandleOf(btr);
        tr.Commit();

        // entitiesCloned is the number of resolved ids passed to the clone, not a count read back
        // from the mapping.
        return new { success = true, blockDefinitionHandle = hex, name, entitiesCloned = ids.Count,
                     notFoundHandles = missing };
    });

    // ---------------------------------------------------------------- get_block_attributes
    [PilotTool("get_block_attributes",
        "Read the attributes of a single block insertion (BlockReference), addressed by its handle (hex string). " +
        "Returns each attribute as tag -> text. Use this before set_block_attribute to see available tags.",
        ReadOnly = true, Category = "Blocks", Summary = "Read a block insertion's attributes")]
    public static Task<object> GetBlockAttributes(
        [PilotParam("Handle (hex string) of the block reference / insertion to read.")] string blockReferenceHandle)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // The handle is resolved inside the open transaction, and a null id means no object
        // carries that handle.
        ObjectId id = AcadToolHelpers.ResolveHandle(db, blockReferenceHandle);
        if (id.IsNull) return new { success = false, error = $"Handle '{blockReferenceHandle}' not found." };
        // A handle that exists but belongs to some other entity type is reported separately from
        // an unknown handle.
        if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br)
            return new { success = false, error = $"Handle '{blockReferenceHandle}' is not a block reference." };

        var attrs = new List<object>();
        foreach (ObjectId aId in br.AttributeCollection)
        {
            // Only AttributeReference objects are read from the collection; anything else is
            // skipped.
            if (tr.GetObject(aId, OpenMode.ForRead) is not AttributeReference ar) continue;
            attrs.Add(new { tag = ar.Tag, text = ar.TextString });
        }
        tr.Commit();

        return new { success = true, blockReferenceHandle, blockName = br.Name,
                     count = attrs.Count, attributes = attrs };
    });

    // ---------------------------------------------------------------- set_block_attribute
    [PilotTool("set_block_attribute",
        "Set the text value of one attribute on a block insertion, addressed by its handle (hex string). Matches " +
        "the attribute by tag (case-insensitive). Use get_block_attributes first to find valid tags. Fails if the " +
        "tag is not present on that insertion.",
        ReadOnly = false, Category = "Blocks", Summary = "Set a block insertion attribute value")]
    public static Task<object> SetBlockAttribute(
        [PilotParam("Handle (hex string) of the block reference / insertion to modify.")] string blockReferenceHandle,
        [PilotParam("Attribute tag to set (case-insensitive match).")] string tag,
        [PilotParam("New text value for the attribute.")] string value)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        // Only the tag is validated; a null value is written as an empty string below.
        if (string.IsNullOrWhiteSpace(tag)) return new { success = false, error = "tag is required." };

        using var tr = db.TransactionManager.StartTransaction();
        ObjectId id = AcadToolHelpers.ResolveHandle(db, blockReferenceHandle);
        if (id.IsNull) return new { success = false, error = $"Handle '{blockReferenceHandle}' not found." };
        if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br)
            return new { success = false, error = $"Handle '{blockReferenceHandle}' is not a block reference." };

        bool set = false;
        foreach (ObjectId aId in br.AttributeCollection)
        {
            if (tr.GetObject(aId, OpenMode.ForRead) is not AttributeReference ar) continue;
            if (!string.Equals(ar.Tag, tag, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the matching attribute is upgraded to write; the loop stops at the first match,
            // so with duplicate tags only the first is changed.
            ar.UpgradeOpen();
            ar.TextString = value ?? "";
            set = true;
            break;
        }
        // On a miss, a second pass collects the tags this insertion carries as suggestions, and
        // the early return leaves the transaction uncommitted, though nothing was modified.
        if (!set)
        {
            var tags = new List<string>();
            foreach (ObjectId aId in br.AttributeCollection)
            {
                if (tr.GetObject(aId, OpenMode.ForRead) is AttributeReference ar && !string.IsNullOrEmpty(ar.Tag))
                    tags.Add(ar.Tag);
            }
            return AcadNameSuggest.Miss("attribute tag", tag, tags, "get_block_attributes",
                                        "on this block reference");
        }

        tr.Commit();
        return new { success = true, blockReferenceHandle, tag, value = value ?? "" };
    });

    // ---------------------------------------------------------------- purge_blocks
    [PilotTool("purge_blocks",
        "DESTRUCTIVE: erase all UNREFERENCED block definitions from the drawing (blocks that have no insertions " +
        "and are not otherwise in use). Layout blocks are never touched. You MUST pass confirm=true to proceed; " +
        "otherwise nothing is deleted. Returns the names and count of purged blocks.",
        ReadOnly = false, Category = "Blocks", Summary = "Purge unreferenced block definitions")]
    public static Task<object> PurgeBlocks(
        [PilotParam("Must be true to actually erase unreferenced block definitions. If false, no changes are made.")] bool confirm)
        => AcadApiBridge.InvokeAsync(doc =>
    {
        var db = doc.Database;
        // Without confirm=true the tool returns before opening any transaction, so the drawing is
        // untouched.
        if (!confirm)
            return new { success = false, error = "This will erase ALL unreferenced block definitions. Pass confirm=true to proceed." };

        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        // Candidate = every non-layout block. Purge() removes from the collection every ID that is
        // still in use, so only the unreferenced ones are left in it.
        var candidates = new ObjectIdCollection();
        // Every record id in the table is gathered, and each record is opened only to test
        // IsLayout.
        foreach (ObjectId id in (SymbolTable)bt)
        {
            // Model and paper space are never made candidates, so they can never be erased here.
            if (((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsLayout) continue;
            candidates.Add(id);
        }

        // Purge only filters the id collection; nothing is erased until the loop below.
        db.Purge(candidates);

        var purged = new List<string>();
        foreach (ObjectId id in candidates)
        {
            // Each remaining definition is opened for write, and its name is captured before
            // Erase.
            if (tr.GetObject(id, OpenMode.ForWrite) is not BlockTableRecord btr) continue;
            string name = btr.Name;
            btr.Erase();
            purged.Add(name);
        }

        // The erasures take effect only when this commit runs; an exception before it leaves every
        // definition in place.
        tr.Commit();
        return new { success = true, purgedCount = purged.Count, purgedBlocks = purged };
    });
}
