/*
 * Creates, lists, edits and restyles single-line and multi-line text in model space, each tool
 * doing its work in one transaction inside a callback passed to AcadApiBridge.InvokeAsync. The
 * create tools fall back to default sizes, append the entity and return its handle, while the list
 * tools only read and either cap their output or tolerate unreadable fonts. Unless confirm is set,
 * find_replace_text first runs a read-only preview pass and hands the hit count to
 * DrareRa.Safety.BulkChangeGate, and only then does a second pass rewrite the changed entities.
 * Both passes use the private ReplaceAll, so preview and apply agree on what counts as a change.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools;

/// <summary>
/// Model-space text tools: single-line (DBText) and multi-line (MText) text.
/// Six tools: create_text, create_mtext, list_text, find_replace_text,
/// set_text_style, list_text_styles.
///
/// find_replace_text requires <c>confirm=true</c> when 25 or more text
/// objects would change; otherwise it changes nothing and returns a
/// summary of the texts that would be replaced.
/// </summary>
internal static class TextTools
{
    [PilotTool("create_text", "Create a single-line text (DBText) in model space at (x, y) in drawing units. height is the text height in drawing units; rotationDeg is the text rotation in degrees (counter-clockwise, 0 = horizontal). Returns the new entity handle.", ReadOnly = false, Category = "Text", Summary = "Create single-line text")]
    public static Task<object> CreateText(
        [PilotParam("Insertion X in drawing units")] double x,
        [PilotParam("Insertion Y in drawing units")] double y,
        [PilotParam("Text content")] string text,
        [PilotParam("Text height in drawing units", Required = false)] double height = 2.5,
        [PilotParam("Rotation in degrees (CCW, 0 = horizontal)", Required = false)] double rotationDeg = 0)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            // A null text becomes empty, and a zero or negative height falls back to 2.5, so the
            // entity always gets a positive height.
            text ??= "";
            if (height <= 0) height = 2.5;

            var db = doc.Database;

            using var tr = db.TransactionManager.StartTransaction();
            var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

            var dbText = new DBText();
            // SetDatabaseDefaults fills the drawing's current defaults first, and the explicit
            // position, height, string and rotation set below then override them.
            dbText.SetDatabaseDefaults();
            dbText.Position = new Point3d(x, y, 0);
            dbText.Height = height;
            dbText.TextString = text;
            // Rotation is stored in radians; for example, 90 degrees becomes 90 × π / 180 ≈
            // 1.5708.
            dbText.Rotation = rotationDeg * Math.PI / 180.0;

            // The entity is appended to model space and registered with the transaction before its
            // handle is read and the transaction commits.
            ms.AppendEntity(dbText);
            tr.AddNewlyCreatedDBObject(dbText, true);
            var handle = dbText.Handle.ToString();
            tr.Commit();
            return (object)new { success = true, handle };
        });
    }

    [PilotTool("create_mtext", "Create a multi-line text (MText) in model space with its top-left insertion at (x, y) in drawing units. width is the wrap/column width in drawing units (0 = no wrapping / flows on one line); height is the text height in drawing units. contents may include MText formatting codes and \\P for a new paragraph. Returns the new entity handle.", ReadOnly = false, Category = "Text", Summary = "Create multi-line text (MText)")]
    public static Task<object> CreateMText(
        [PilotParam("Insertion X in drawing units")] double x,
        [PilotParam("Insertion Y in drawing units")] double y,
        [PilotParam("MText contents (supports \\P paragraph breaks)")] string contents,
        [PilotParam("Wrap width in drawing units (0 = no wrapping)", Required = false)] double width = 0,
        [PilotParam("Text height in drawing units", Required = false)] double height = 2.5)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            contents ??= "";
            // Height gets the same 2.5 fallback as create_text, and a negative width is clamped to
            // 0, which the tool description treats as no wrapping.
            if (height <= 0) height = 2.5;
            if (width < 0) width = 0;

            var db = doc.Database;

            using var tr = db.TransactionManager.StartTransaction();
            var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

            var mtext = new MText();
            mtext.SetDatabaseDefaults();
            mtext.Location = new Point3d(x, y, 0);
            mtext.TextHeight = height;
            mtext.Width = width;
            // Contents is stored as given, so formatting codes and \P paragraph breaks pass
            // through untouched.
            mtext.Contents = contents;

            ms.AppendEntity(mtext);
            tr.AddNewlyCreatedDBObject(mtext, true);
            var handle = mtext.Handle.ToString();
            tr.Commit();
            return (object)new { success = true, handle };
        });
    }

    [PilotTool("list_text", "List single-line (DBText) and multi-line (MText) text objects in model space. Returns each object's handle, its text contents, layer name, and text height (in drawing units). Capped at 500 results. Address a returned item by its handle in other tools.", ReadOnly = true, Category = "Text", Summary = "List model-space text/MText")]
    public static Task<object> ListText()
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var results = new List<object>();
            bool truncated = false;

            using var tr = db.TransactionManager.StartTransaction();
            var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: false);
            foreach (ObjectId id in ms)
            {
                // The cap is checked before each object is read. So truncated turns true once 500
                // texts are collected and any further model-space object remains, even if that
                // object is not text.
                if (results.Count >= 500) { truncated = true; break; }
                // Every model-space entity is opened, but only DBText and MText are kept; other
                // entity types are skipped without a message.
                var obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is DBText dbText)
                {
                    results.Add(new
                    {
                        handle = dbText.Handle.ToString(),
                        kind = "DBText",
                        text = dbText.TextString,
                        layer = dbText.Layer,
                        height = dbText.Height,
                    });
                }
                else if (obj is MText mtext)
                {
                    // MText reports its raw Contents, formatting codes included, and uses
                    // TextHeight where DBText uses Height.
                    results.Add(new
                    {
                        handle = mtext.Handle.ToString(),
                        kind = "MText",
                        text = mtext.Contents,
                        layer = mtext.Layer,
                        height = mtext.TextHeight,
                    });
                }
            }
            tr.Commit();
            return (object)new { success = true, count = results.Count, truncated, texts = results };
        });
    }

    [PilotTool("find_replace_text", "Find and replace a substring across all single-line (DBText) and multi-line (MText) text in model space. matchCase controls case sensitivity (default false = case-insensitive). Returns the number of text objects changed. Note: for MText this operates on the raw contents string (formatting codes included).", ReadOnly = false, Category = "Text", Summary = "Find/replace text in model space")]
    public static Task<object> FindReplaceText(
        [PilotParam("Substring to find")] string find,
        [PilotParam("Replacement text")] string replace,
        [PilotParam("Match case (default false)", Required = false)] bool matchCase = false,
        [PilotParam("Required when 25 or more text objects would change. Without it the tool reports exactly what would be replaced and changes nothing.", Required = false)] bool confirm = false)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            // An empty find is refused before any database work, since ReplaceAll would return
            // every string unchanged anyway.
            if (string.IsNullOrEmpty(find))
                return (object)new { success = false, error = "'find' cannot be empty." };
            // A null replacement becomes empty, so each match is deleted.
            replace ??= "";

            var db = doc.Database;

            // Safety gate: require explicit confirmation when 25+
            // entities would change so a single agent call can never
            // silently rewrite a huge pile of model-space text.
            if (!confirm)
            {
                // hits collects the original string of every text that would change. Its count
                // decides the gate, and its contents feed the refusal summary.
                var hits = new System.Collections.Generic.List<string>();
                using (var trPreview = db.TransactionManager.StartTransaction())
                {
                    var msPreview = AcadToolHelpers.ModelSpace(trPreview, db, forWrite: false);
                    foreach (ObjectId idPreview in msPreview)
                    {
                        var obj = trPreview.GetObject(idPreview, OpenMode.ForRead);
                        string? curPreview = null;
                        if (obj is DBText dbPreview) curPreview = dbPreview.TextString;
                        else if (obj is MText mtPreview) curPreview = mtPreview.Contents;
                        if (curPreview is null) continue;
                        string nextPreview = ReplaceAll(curPreview, find, replace, matchCase);
                        // A change is detected by ordinal comparison, so a case-only replacement
                        // counts. With matchCase false, replacing abc with ABC turns 'abc' into a
                        // hit, while replacing a with a is never a hit.
                        if (!string.Equals(nextPreview, curPreview, StringComparison.Ordinal))
                            hits.Add(curPreview);
                    }
                    // The preview transaction is closed before the apply transaction starts, so
                    // the two passes never overlap.
                    trPreview.Commit();
                }
                // The hit count and the threshold 25 go to BulkChangeGate.NeedsConfirmation. When
                // it asks for confirmation, the refusal built from the count, a description of the
                // edit and a summary of the hits is returned, and nothing is written.
                if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(
                        hits.Count, false, 25))
                {
                    return DrareRa.Safety.BulkChangeGate.Refuse(
                        "find_replace_text",
                        hits.Count,
                        $"replace '{find}' with '{replace}' in model-space text",
                        DrareRa.Safety.BulkChangeGate.Summarise(hits));
                }
            }

            // The apply pass scans model space again because hits keeps only strings, not object
            // ids. With confirm true, this is the only pass.
            int changed = 0;
            using var tr = db.TransactionManager.StartTransaction();
            // Model space and each text are opened for read, and a text is upgraded to write only
            // when its string actually changes, so unchanged entities are never opened for write.
            var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: false);
            foreach (ObjectId id in ms)
            {
                var obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is DBText dbText)
                {
                    var cur = dbText.TextString;
                    var next = ReplaceAll(cur, find, replace, matchCase);
                    if (!string.Equals(next, cur, StringComparison.Ordinal))
                    {
                        dbText.UpgradeOpen();
                        dbText.TextString = next;
                        changed++;
                    }
                }
                else if (obj is MText mtext)
                {
                    var cur = mtext.Contents;
                    var next = ReplaceAll(cur, find, replace, matchCase);
                    if (!string.Equals(next, cur, StringComparison.Ordinal))
                    {
                        mtext.UpgradeOpen();
                        mtext.Contents = next;
                        changed++;
                    }
                }
            }
            tr.Commit();
            // changed counts the entities rewritten, not the number of substring replacements
            // inside them.
            return (object)new { success = true, changed };
        });
    }

    [PilotTool("set_text_style", "Set the text style of a text entity (DBText or MText), addressed by its hex handle, to a named style from the drawing's text-style table. Returns success=false if the entity or the style is not found.", ReadOnly = false, Category = "Text", Summary = "Assign a text style to a text entity")]
    public static Task<object> SetTextStyle(
        [PilotParam("Handle (hex) of the DBText or MText entity")] string entityHandle,
        [PilotParam("Name of the text style to apply")] string styleName)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            // Only styleName is checked up front. entityHandle goes straight to ResolveHandle, and
            // a null ObjectId is reported below.
            if (string.IsNullOrWhiteSpace(styleName))
                return (object)new { success = false, error = "'styleName' cannot be empty." };

            var db = doc.Database;

            using var tr = db.TransactionManager.StartTransaction();

            var handleId = AcadToolHelpers.ResolveHandle(db, entityHandle);
            if (handleId.IsNull)
                return (object)new { success = false, error = $"No entity with handle '{entityHandle}'." };

            // Has is checked before the indexer lookup. A missing name returns
            // AcadNameSuggest.Miss, built from the table's style names and pointing to
            // list_text_styles.
            var styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (!styleTable.Has(styleName))
                return AcadNameSuggest.Miss("text style", styleName,
                    AcadNameSuggest.SymbolTableNames(tr, styleTable), "list_text_styles");
            var styleId = styleTable[styleName];

            // The entity is opened for write before its type is known. If it is neither DBText nor
            // MText, the method returns without Commit, and the disposed transaction discards the
            // open.
            var entity = tr.GetObject(handleId, OpenMode.ForWrite);

            if (entity is DBText dbText)
            {
                dbText.TextStyleId = styleId;
                tr.Commit();
                return (object)new { success = true, handle = dbText.Handle.ToString(), styleName };
            }
            if (entity is MText mtext)
            {
                mtext.TextStyleId = styleId;
                tr.Commit();
                return (object)new { success = true, handle = mtext.Handle.ToString(), styleName };
            }

            return (object)new { success = false, error = $"Entity '{entityHandle}' is not a DBText or MText." };
        });
    }

    [PilotTool("list_text_styles", "List the text styles defined in the drawing's text-style table. Returns each style's name, handle, and font typeface (best-effort). Use a style name with set_text_style.", ReadOnly = true, Category = "Text", Summary = "List drawing text styles")]
    public static Task<object> ListTextStyles()
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var results = new List<object>();

            using var tr = db.TransactionManager.StartTransaction();
            var styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            foreach (ObjectId id in styleTable)
            {
                // Any record that is not a TextStyleTableRecord is skipped.
                if (tr.GetObject(id, OpenMode.ForRead) is not TextStyleTableRecord record)
                    continue;

                string? typeface = null;
                // Reading Font can throw for some styles. The exception is swallowed, and the
                // style is still listed with a null typeface.
                try
                {
                    typeface = record.Font.TypeFace;
                }
                catch
                {
                    typeface = null;
                }

                results.Add(new
                {
                    name = record.Name,
                    handle = record.Handle.ToString(),
                    typeface,
                });
            }
            tr.Commit();
            return (object)new { success = true, count = results.Count, textStyles = results };
        });
    }

    // ── Private helpers ──

    private static string ReplaceAll(string source, string find, string replace, bool matchCase)
    {
        // Null or empty input is returned unchanged. An empty find must stop here, because IndexOf
        // with an empty string matches at the current position and pos would never advance.
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(find))
            return source;

        // matchCase chooses between ordinal and ordinal-ignore-case comparison, so no culture
        // rules apply.
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int idx = source.IndexOf(find, cmp);
        // When there is no match, the original string comes back, which the callers' equality
        // checks treat as unchanged.
        if (idx < 0)
            return source;

        var sb = new System.Text.StringBuilder();
        int pos = 0;
        // Each loop copies the text from the previous match end up to this match, adds the
        // replacement and resumes after the match, so matches never overlap. For example, 'abcABC'
        // with find 'bc', replace 'X' and case-insensitive matching gives 'aXAX', and 'aaa' with
        // find 'aa' gives the replacement plus 'a'.
        while (idx >= 0)
        {
            sb.Append(source, pos, idx - pos);
            sb.Append(replace);
            pos = idx + find.Length;
            idx = source.IndexOf(find, pos, cmp);
        }
        // The tail after the last match is appended last; it is empty when the final match ends
        // the string.
        sb.Append(source, pos, source.Length - pos);
        return sb.ToString();
    }
}
