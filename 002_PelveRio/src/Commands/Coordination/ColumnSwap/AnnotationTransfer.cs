using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Coordination.ColumnSwap;

/// <summary>
/// Transfers annotations tied to columns (Tags and Dimensions) from old family instances
/// to the freshly created ones after a swap.
///
/// Goal: preserve the user-facing documentation work that lives on top of a column —
/// callouts, level dimensions, layer tags — instead of leaving orphans on the host.
/// </summary>
internal static class AnnotationTransfer
{
    /// <summary>
    /// Build a one-shot index from oldIds →tag(s) tagging them. Done once per
    /// document-run; iterating ALL tags per column would be O(columns × tags).
    /// </summary>
    public static Dictionary<ElementId, List<IndependentTag>> BuildTagIndex(Document doc)
    {
        var idx = new Dictionary<ElementId, List<IndependentTag>>();
        // Scans every tag once, so each column lookup afterwards is a single dictionary access.
        foreach (var tag in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
        {
            ICollection<ElementId> hostIds;
            try { hostIds = tag.GetTaggedLocalElementIds(); }
            catch { continue; }
            if (hostIds == null) continue;
            foreach (var id in hostIds)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                // A tag hosted on several elements is listed under each of their ids.
                if (!idx.TryGetValue(id, out var list)) { list = new List<IndependentTag>(); idx[id] = list; }
                list.Add(tag);
            }
        }
        return idx;
    }

    /// <summary>
    /// Build a one-shot index from oldIds → dimension(s) whose references touch them.
    /// </summary>
    public static Dictionary<ElementId, List<Dimension>> BuildDimensionIndex(Document doc)
    {
        var idx = new Dictionary<ElementId, List<Dimension>>();
        foreach (var dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
        {
            ReferenceArray refs;
            try { refs = dim.References; }
            catch { continue; }
            if (refs == null || refs.Size == 0) continue;

            // Collect unique host ids per dimension to avoid double-indexing
            // when the same element appears multiple times in one reference array
            // (Left + Right of an opening side, etc).
            var seen = new HashSet<ElementId>();
            foreach (Reference r in refs)
            {
                if (r == null) continue;
                var eid = r.ElementId;
                if (eid == null || eid == ElementId.InvalidElementId) continue;
                // One dimension touching the same element twice is indexed once under that
                // element.
                if (!seen.Add(eid)) continue;

                if (!idx.TryGetValue(eid, out var list)) { list = new List<Dimension>(); idx[eid] = list; }
                list.Add(dim);
            }
        }
        return idx;
    }

    /// <summary>
    /// Move every IndependentTag bound to <paramref name="oldColId"/> over to the
    /// supplied <paramref name="newCol"/>. Strategy:
    ///   1. AddReferences(new Reference(newCol))  — tag becomes multi-host
    ///   2. Find the Reference matching old element and RemoveReferences(old)
    /// Tag head lands at the same coordinates as original; user adjusts arrow visuals
    /// later if needed.
    /// </summary>
    public static void TransferTagsForColumn(ElementId oldColId, FamilyInstance newCol,
        Dictionary<ElementId, List<IndependentTag>> tagIndex, Document doc, ColumnSwapResult result)
    {
        if (tagIndex == null || newCol == null) return;
        // A column with no tags is a no-op and changes no counters.
        if (!tagIndex.TryGetValue(oldColId, out var tags) || tags == null) return;

        var newRef = new Reference(newCol);
        foreach (var tag in tags)
        {
            try
            {
                // The new reference is added before the old one is removed, so the tag never has
                // zero hosts during the swap.
                if (!TryAddTagReference(tag, newRef))
                {
                    result.TagsLost++;
                    continue;
                }

                // Remove any reference belonging to the old column (matched by element id).
                // If remove fails the tag still works bound to the new column,
                // which is the desired state.
                ICollection<Reference> refs = null;
                try { refs = tag.GetTaggedReferences(); } catch { refs = null; }
                if (refs != null)
                {
                    var toRemove = refs.Where(r => r != null && r.ElementId == oldColId).ToList();
                    if (toRemove.Count > 0)
                    {
                        try { tag.RemoveReferences(toRemove); } catch { }
                    }
                }
                // Counted as transferred once the new host is added, even if removing the old
                // reference failed.
                result.TagsTransferred++;
            }
            catch { result.TagsLost++; }
        }
    }

    private static bool TryAddTagReference(IndependentTag tag, Reference newRef)
    {
        try { tag.AddReferences(new List<Reference> { newRef }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Re-create every Dimension that references the column being swapped.
    /// Strategy:
    ///   1. Pull DimensionType / Curve / View from the old dim.
    ///   2. Walk old references — for any that points at the old column, 
    ///      replace with the new column's matching geometry (by FamilyInstanceReferenceType).
    ///      Other references (other elements the dim was hooked to) are passed unchanged.
    ///   3. Create the new dim, then delete the old one.
    /// If creation fails we count a loss, but the original dim is preserved (not deleted on failure).
    ///
    /// Dedupe: <paramref name="dimensionsAlreadyHandled"/> guards double processing
    /// when the same dim is indexed under several column ids.
    /// </summary>
    public static void TransferDimensionsForColumn(ElementId oldColId, FamilyInstance oldCol,
        FamilyInstance newCol, Dictionary<ElementId, List<Dimension>> dimIndex,
        HashSet<ElementId> dimensionsAlreadyHandled, Document doc, ColumnSwapResult result)
    {
        if (dimIndex == null || newCol == null) return;
        if (!dimIndex.TryGetValue(oldColId, out var dims) || dims == null) return;

        foreach (var dim in dims)
        {
            // HashSet.Add returns false for a dimension already processed under another column id.
            if (!dimensionsAlreadyHandled.Add(dim.Id)) continue;     // already done by an earlier call
            try
            {
                if (TryRebuildDimension(dim, doc, oldColId, oldCol, newCol, out var rebuilt))
                {
                    result.DimensionsTransferred++;
                    // Index the rebuilt dim under its other hosts so a later swap of one of them reaches it.
                    IndexRebuiltDimension(rebuilt, oldColId, dimIndex);
                }
                else result.DimensionsLost++;
            }
            catch { result.DimensionsLost++; }
        }
    }

    private static void IndexRebuiltDimension(Dimension newDim, ElementId oldColId,
        Dictionary<ElementId, List<Dimension>> dimIndex)
    {
        ReferenceArray refs;
        try { refs = newDim?.References; }
        catch { return; }
        if (refs == null) return;
        foreach (Reference r in refs)
        {
            var eid = r?.ElementId;
            if (eid == null || eid == ElementId.InvalidElementId || eid == oldColId) continue;
            if (!dimIndex.TryGetValue(eid, out var list)) { list = new List<Dimension>(); dimIndex[eid] = list; }
            if (!list.Contains(newDim)) list.Add(newDim);
        }
    }

    private static bool TryRebuildDimension(Dimension dim, Document doc,
        ElementId oldColId, FamilyInstance oldCol, FamilyInstance newCol, out Dimension rebuilt)
    {
        rebuilt = null;
        ReferenceArray oldRefs;
        try { oldRefs = dim.References; }
        catch { return false; }
        if (oldRefs == null || oldRefs.Size == 0) return false;

        var view = dim.View;
        if (view == null) return false;
        var curve = dim.Curve as Autodesk.Revit.DB.Line;
        if (curve == null) return false;

        // Reference-type map for the OLD column → build the listing once.
        var oldRefMap = BuildReferenceTypeMap(oldCol, doc);

        // Build the new reference array. 
        var newArray = new ReferenceArray();
        int colMappedCount = 0;     // we only count refs that actually pointed at the OLD column
        foreach (Reference oldRef in oldRefs)
        {
            // A single null reference abandons the rebuild so the dimension is never recreated
            // with fewer references.
            if (oldRef == null) return false;

            if (oldRef.ElementId == oldColId)
            {
                var mapped = ResolveColumnReferenceOnNewColumn(oldRef, oldRefMap, newCol, doc);
                // Returning false here leaves the original dimension in place and counts it as
                // lost.
                if (mapped == null) return false;       // unmappable — bail (don't lose the dim silently)
                newArray.Append(mapped);
                colMappedCount++;
            }
            else
            {
                // Reference to some other element the dim hooked onto. Keep as-is.
                newArray.Append(oldRef);
            }
        }

        // No reference pointed at the old column, so rebuilding would only duplicate the
        // dimension.
        if (colMappedCount == 0) return false; // dim doesn't even point at our column.

        Dimension newDim;
        try { newDim = doc.Create.NewDimension(view, curve, newArray, dim.DimensionType); }
        catch { return false; }
        if (newDim == null) return false;

        // Restore display / naming overrides on the new dim.
        try
        {
            if (!string.IsNullOrEmpty(dim.Above))         newDim.Above = dim.Above;
            if (!string.IsNullOrEmpty(dim.Below))         newDim.Below = dim.Below;
            if (!string.IsNullOrEmpty(dim.Prefix))        newDim.Prefix = dim.Prefix;
            if (!string.IsNullOrEmpty(dim.Suffix))        newDim.Suffix = dim.Suffix;
            if (!string.IsNullOrEmpty(dim.ValueOverride)) newDim.ValueOverride = dim.ValueOverride;
        }
        catch { /* API revision dependent — override caps optional */ }

        // Soft-replace: only delete the original once the new one exists.
        try { doc.Delete(dim.Id); } catch { /* leaving orphan dim is better than no dim */ }
        rebuilt = newDim;
        return true;
    }

    /// <summary>
    /// Snapshot the OLD column's references keyed by stable representation,
    /// remembering each reference's original type + index. The map is consulted
    /// whenever a dim references the old column — the same key lookup on the
    /// NEW column yields a structurally-identical reference.
    /// </summary>
    private static Dictionary<string, (FamilyInstanceReferenceType Type, int Index)> BuildReferenceTypeMap(FamilyInstance col, Document doc)
    {
        var map = new Dictionary<string, (FamilyInstanceReferenceType, int)>();
        if (col == null) return map;
        foreach (FamilyInstanceReferenceType t in Enum.GetValues(typeof(FamilyInstanceReferenceType)))
        {
            IList<Reference> refs;
            try { refs = col.GetReferences(t); }
            catch { continue; }
            if (refs == null) continue;
            for (int i = 0; i < refs.Count; i++)
            {
                var rf = refs[i];
                if (rf == null) continue;
                string key;
                try { key = rf.ConvertToStableRepresentation(doc); }
                catch { continue; }
                if (string.IsNullOrEmpty(key)) continue;
                // The first type that yields a given stable key wins, so the map keeps one entry
                // per key.
                if (!map.ContainsKey(key)) map[key] = (t, i);
            }
        }
        return map;
    }

    /// <summary>
    /// Resolve the analog of <paramref name="oldRef"/> on the NEW column by three fallback strategies:
    ///   (a) Match by FamilyInstanceReferenceType via the OLD→TYPE map captured up-front
    ///       (most accurate).
    ///   (b) Old reference stable-formatted; fallback "old element id" → "new element id" substitution
    ///       between two instances of the same family — both stable representations
    ///       share geometry suffix.
    ///   (c) Last resort — whole-element reference (better than nothing, dimension validates).
    /// Returns null if neither strategy found a candidate — caller skips that dim.
    /// </summary>
    private static Reference ResolveColumnReferenceOnNewColumn(Reference oldRef,
        Dictionary<string, (FamilyInstanceReferenceType Type, int Index)> oldRefMap,
        FamilyInstance newCol, Document doc)
    {
        string oldStable;
        try { oldStable = oldRef.ConvertToStableRepresentation(doc); }
        catch { oldStable = null; }

        // (a) From the old column's reference-type map
        if (!string.IsNullOrEmpty(oldStable) && oldRefMap != null
            && oldRefMap.TryGetValue(oldStable, out var entry))
        {
            IList<Reference> typed;
            try { typed = newCol.GetReferences(entry.Type); }
            catch { typed = null; }
            if (typed != null && typed.Count > 0)
            {
                var idx = entry.Index;
                // An index beyond the new column's list for that type falls back to its first
                // reference.
                if (idx < 0 || idx >= typed.Count) idx = 0;     // clamp to something participating
                var candidate = typed[idx];
                if (candidate != null) return candidate;
            }
        }

        // (b) Direct stable-rep id replacement (symmetric family instances share suffix geometry)
        if (!string.IsNullOrEmpty(oldStable))
        {
            var oldIdStr = oldRef.ElementId.ToLong().ToString();
            int colon = oldStable.IndexOf(':');
            // The id swap is tried only when the stable string begins with the old element id
            // followed by a colon; the text after the colon is reused unchanged.
            if (colon > 0 && oldStable.Substring(0, colon) == oldIdStr)
            {
                var transformed = newCol.Id.ToLong().ToString() + oldStable.Substring(colon);
                try
                {
                    var parsed = Reference.ParseFromStableRepresentation(doc, transformed);
                    if (parsed != null) return parsed;
                }
                catch { /* fall through */ }
            }
        }

        // (c) Whole-element reference — at least preserves the host linkage so the dim still
        //     validates and auto-updates when the column moves.
        try { return new Reference(newCol); }
        catch { return null; }
    }
}
