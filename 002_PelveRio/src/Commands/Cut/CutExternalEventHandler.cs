using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Utils;
using UiDoc = Autodesk.Revit.UI.UIDocument;

namespace PelveRio.Commands.Cut
{
    /// <summary>
    /// External event handler that performs the actual cut (or uncut) operation on Revit's main
    /// modeless thread. Owns scope filtering, a broad-phase bounding-box overlap test, a modal-style
    /// large-run confirmation, progress reporting, preview mode, and a rich color-coded result window
    /// with a "Select processed" action so the user can review what happened.
    /// </summary>
    public class CutExternalEventHandler : IExternalEventHandler
    {
        /// <summary>Confirm before processing above this many overlapping pairs (prevents surprise hiccups on accidental "all elements" runs).</summary>
        private const int LargeOperationThreshold = 3000;
        /// <summary>Show the progress window above this many overlapping pairs (smaller loops stay fast and unclutter the UI).</summary>
        private const int ProgressThreshold = 200;

        /// <summary>Parameters for the cut operation to perform, set before raising the event.</summary>
        public CutOperationParams Params { get; set; }

        /// <summary>Window handle of the Revit main window so the result dialog stays modal to it.</summary>
        public IntPtr MainWindowHandle { get; set; }

        /// <summary>The WPF dispatcher of the window raising this event (the confirm dialog). The result window must be created on that thread — Revit's external event thread has no dispatcher, so we marshal onto this instead.</summary>
        public System.Windows.Threading.Dispatcher OwnerDispatcher { get; set; }

        /// <summary>External event handler used to select elements in Revit (shared with the picker window).</summary>
        public CutSelectElementsEventHandler SelectHandler { get; set; }

        /// <summary>The <see cref="ExternalEvent"/> for the select-elements handler, so the result window can raise a select request.</summary>
        public ExternalEvent SelectEvent { get; set; }

        /// <summary>The <see cref="ExternalEvent"/> for this handler, so the result window can raise a "Run for real" request after a preview.</summary>
        public ExternalEvent SelfEvent { get; set; }

        /// <summary>
        /// Executes the cut/uncut operation. Collects elements per scope and category/type,
        /// uses a bounding-box broad-phase, performs the batch inside a single named transaction
        /// (with progress, cancellation and failure suppression), and reports detailed counts.
        /// </summary>
        public void Execute(UIApplication app)
        {
            Document doc = null;
            View activeView = null;
            UiDoc uiDoc = app.ActiveUIDocument;
            doc = uiDoc?.Document;
            if (doc == null || Params == null) return;

            // Capture the active view reference up front; needed for the ActiveView scope (collector filter).
            try { activeView = uiDoc.ActiveGraphicalView; } catch { }

            VelmetixProgressWindow progress = null;
            CancellationTokenSource cts = null;
            bool cancelled = false;
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                CutOperationParams p = Params;

                // Current Selection scope needs a non-empty pre-selection to be useful; bail early with a clear hint.
                if (p.Scope == CutPickerWindow.CutScope.CurrentSelection && (p.PreSelectedIds == null || p.PreSelectedIds.Count == 0))
                {
                    VelmetixConfirmDialog.ShowInfo("Batch Cut", "No elements selected", "Scope is set to 'Selection' but no elements are currently selected in Revit.", VelmetixConfirmIntent.Warning, MainWindowHandle);
                    return;
                }

                if (p.Scope == CutPickerWindow.CutScope.ActiveView && activeView == null)
                {
                    VelmetixConfirmDialog.ShowInfo("Batch Cut", "No active view", "No active view is available. Switch to a model view and try again.", VelmetixConfirmIntent.Warning, MainWindowHandle);
                    return;
                }

                // Scope-aware collector helper. Every scope is an intersection: category x type.
                long cutterCatKey = IdUtil.ToLong(p.CutterCatId);
                long targetCatKey = IdUtil.ToLong(p.TargetCatId);
                long cutterTypeKey = IdUtil.ToLong(p.CutterTypeId);
                long targetTypeKey = IdUtil.ToLong(p.TargetTypeId);

                FilteredElementCollector Scoped()
                {
                    switch (p.Scope)
                    {
                        case CutPickerWindow.CutScope.ActiveView:
                            return new FilteredElementCollector(doc, activeView.Id);
                        // The collector is built from the view's id, so elements are limited to
                        // what that view shows; activeView is non-null here because the ActiveView
                        // scope returned early when it was null.
                        case CutPickerWindow.CutScope.CurrentSelection:
                            return new FilteredElementCollector(doc, p.PreSelectedIds);
                        default:
                            return new FilteredElementCollector(doc);
                    }
                }

                // Collect cutter and target elements for the chosen categories/types.
                bool SamePair(long catA, long catB, long typeA, long typeB) => catA == catB && typeA == typeB;
                // sameSet holds only when both category and type keys match; a zero type key on
                // both sides still counts as the same set.
                bool sameSet = SamePair(cutterCatKey, targetCatKey, cutterTypeKey, targetTypeKey);

                var cutters = Scoped()
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e?.Category != null
                             && IdUtil.ToLong(e.Category.Id) == cutterCatKey
                             && MatchesType(e, cutterTypeKey))
                    .ToList();

                // When source and target are "the same" (same category and same type filter),
                // reuse the cutter list directly — avoids the duplicate collection query and
                // halves the per-element IdUtil round-trips in the hot loop below.
                var targetChoice = sameSet
                    ? cutters
                    : Scoped()
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e?.Category != null
                             && IdUtil.ToLong(e.Category.Id) == targetCatKey
                             && MatchesType(e, targetTypeKey))
                    .ToList();

                if (cutters.Count == 0 || targetChoice.Count == 0)
                {
                    VelmetixConfirmDialog.ShowInfo("Batch Cut", "No matching elements found", "No elements matching the selected categories were found within the chosen scope.", VelmetixConfirmIntent.Warning, MainWindowHandle);
                    return;
                }

                // One-time bounding-box cache: every element is queried exactly once. Cutters and
                // targets refer to the same underlying elements when sameSet is true, so a single
                // cache dictionary serves both — saves a full second round of BoundingBox queries.
                var bbCutters = BuildBbCache(cutters);
                // With sameSet, both dictionaries are the same object, so the cutter loop also
                // visits every element as a target and skips only the self-pair by id.
                var bbAll = sameSet ? bbCutters : BuildBbCache(targetChoice);
                // Elements with no bounding box, or whose query threw, are absent from both
                // caches, so they are never paired, never counted and never cut.
                BoundingBoxCache[] targetBoxes = bbAll.Values.ToArray();

                // Pre-pass: how many bbox pairs overlap (cheap, used for confirmation and progress text).
                int overlapCount = CountOverlappingPairs(bbCutters, targetBoxes, cutters, sameSet, pad: 0.01);

                int solidSuccess = 0;
                int voidSuccess = 0;
                int alreadyCut = 0;
                int cannotCut = 0;
                int errorCount = 0;

                // Family ids of cutters whose family does not cut with voids — counted in the result.
                var cuttersNoVoids = new HashSet<long>();

                // Track EVERY element the operation successfully modified (cutter AND target)
                // so the Select-processed button selects both ends of each relationship.
                var processedIdSet = new HashSet<ElementId>(new ElementIdEqualityComparer());
                // Track EVERY element where a cut add failed unexpectedly (rare — usually
                // geometry that Revit's solver refuses). Surfaced via Select-failed button.
                var failedIdSet = new HashSet<ElementId>(new ElementIdEqualityComparer());

                // Per-target caches of the EXISTING relationships, filled lazily and cleared
                // after every successful add or removal (the change alters the set itself).
                var solidCuttersCache = new Dictionary<long, HashSet<long>>();
                var voidCuttersCache = new Dictionary<long, HashSet<long>>();

                HashSet<long> BuildSolidCuttersCache(Element cutTarget)
                {
                    long targetKey = IdUtil.ToLong(cutTarget.Id);
                    if (solidCuttersCache.TryGetValue(targetKey, out HashSet<long> cutterIds)) return cutterIds;
                    cutterIds = new HashSet<long>();
                    try
                    {
                        ICollection<ElementId> ids = SolidSolidCutUtils.GetCuttingSolids(cutTarget);
                        if (ids != null)
                        {
                            foreach (ElementId id in ids) cutterIds.Add(IdUtil.ToLong(id));
                        }
                    }
                    catch { }
                    solidCuttersCache[targetKey] = cutterIds;
                    return cutterIds;
                }

                HashSet<long> BuildVoidCuttersCache(Element cutTarget)
                {
                    long targetKey = IdUtil.ToLong(cutTarget.Id);
                    if (voidCuttersCache.TryGetValue(targetKey, out HashSet<long> cutterIds)) return cutterIds;
                    cutterIds = new HashSet<long>();
                    try
                    {
                        ICollection<ElementId> ids = InstanceVoidCutUtils.GetCuttingVoidInstances(cutTarget);
                        if (ids != null)
                        {
                            foreach (ElementId id in ids) cutterIds.Add(IdUtil.ToLong(id));
                        }
                    }
                    catch { }
                    voidCuttersCache[targetKey] = cutterIds;
                    return cutterIds;
                }

                void InvalidateCutCaches(Element cutTarget)
                {
                    long targetKey = IdUtil.ToLong(cutTarget.Id);
                    solidCuttersCache.Remove(targetKey);
                    voidCuttersCache.Remove(targetKey);
                }

                if (p.PreviewOnly)
                {
                    // Read-only: no transaction. Report the exact pair count the run would process.
                    sw.Stop();
                    ShowResult(p.Action, 0, 0, 0, 0, 0, 0, overlapCount, overlapCount, sw.Elapsed, new List<ElementId>(), new List<ElementId>(), false, preview: true);
                    return;
                }

                // Large-run guard: ask before touching the model (one Undo would otherwise reverse potentially thousands of cuts).
                if (overlapCount > LargeOperationThreshold)
                {
                    bool proceed = VelmetixConfirmDialog.Show(
                        "VELMETIX Tools — Large Operation",
                        $"{overlapCount:N0} overlapping element pairs will be processed.",
                        "This may take a while. You'll get a progress window with a Cancel button, and a single Undo reverses the whole run. Tip: run Preview mode first to see exactly how many cuts will be made.",
                        confirmText: "Proceed", cancelText: "Cancel",
                        ownerHandle: MainWindowHandle);
                    if (!proceed) return;
                }

                // Holds canonical (min, max) id pairs, so in the same-set case A→B and B→A are
                // processed once; this mirrors the dedupe in CountOverlappingPairs, and the two
                // counts stay equal only while both use the same pad.
                var seenPair = sameSet ? new HashSet<(long, long)>() : null;

                string txName = BuildTxName(p);

                // Show the progress window for anything that takes more than a blink. It lives on its
                // own UI thread (the modal picker is still open on Revit's thread and Revit's external
                // event holds that thread), and it carries a Cancel button we check per cutter.
                if (overlapCount >= ProgressThreshold)
                {
                    cts = new CancellationTokenSource();
                    progress = VelmetixProgressWindow.ShowOnSeparateThread(BuildProgressTitle(p), cutters.Count, "elements", cts);
                }

                int idx = 0;
                // Reports about 200 times per run whatever its size: with 10,000 cutters, progress
                // updates every 50; with fewer than 200 cutters the divisor floors to 1, so every
                // cutter reports.
                int progressEvery = Math.Max(1, cutters.Count / 200);

                using (Transaction t = new Transaction(doc, txName))
                {
                    t.Start();

                    // Failure-handling options shared by every element-cut call below.
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    // IFailuresPreprocessor is the standard pattern for batch element-cut operations.
                    // It suppresses all warnings silently rather than prompting the user mid-transaction.
                    fho.SetFailuresPreprocessor(new DeleteWarningSuper());
                    // The preprocessor deletes warnings only; errors still go through Revit's
                    // normal failure handling.
                    t.SetFailureHandlingOptions(fho);

                    foreach (Element c in cutters)
                    {
                        // Cancellation is checked once per cutter, not per target, so one cutter's
                        // whole inner loop always finishes before the break.
                        if (cts != null && cts.IsCancellationRequested) { cancelled = true; break; }

                        idx++;
                        // The idx == cutters.Count check makes the last cutter always report, so
                        // the bar reaches 100% even when the count is not a multiple of
                        // progressEvery.
                        if (progress != null && (idx % progressEvery == 0 || idx == cutters.Count))
                        {
                            progress.Report(idx, $"{solidSuccess + voidSuccess:N0} cut(s) applied so far…");
                        }

                        // O(1) bbox lookup by element id.
                        if (!bbCutters.TryGetValue(IdUtil.ToLong(c.Id), out BoundingBoxCache cb)) continue;
                        // The same 0.01 pad as the pre-pass, so the loop visits exactly the pairs
                        // counted in overlapCount; touching boxes, or boxes up to 0.02 ft apart,
                        // still count as overlapping.
                        double cMinX = cb.MinX - 0.01;
                        double cMinY = cb.MinY - 0.01;
                        double cMinZ = cb.MinZ - 0.01;
                        double cMaxX = cb.MaxX + 0.01;
                        double cMaxY = cb.MaxY + 0.01;
                        double cMaxZ = cb.MaxZ + 0.01;
                        long cId = cb.IdValue;

                        for (int ti = 0; ti < targetBoxes.Length; ti++)
                        {
                            BoundingBoxCache tb = targetBoxes[ti];
                            if (cId == tb.IdValue) continue;
                            // Broad phase: axis-aligned 3D bbox test (0.01 ft pad on each axis).
                            if (cMaxX < tb.MinX || cMinX > tb.MaxX) continue;
                            if (cMaxY < tb.MinY || cMinY > tb.MaxY) continue;
                            if (cMaxZ < tb.MinZ || cMinZ > tb.MaxZ) continue;

                            // When the cutter and target sets are the same (same category and type),
                            // dedupe by element-id pair so A↔B is treated as one pair, not two.
                            if (sameSet && !AddPairKey(seenPair, cId, tb.IdValue)) continue;

                            Element target = tb.Element;

                        Element aEl;
                        Element bEl;
                        // In the same-set case the direction is chosen here, not by list order. A
                        // void-cutting family always cuts the other element; otherwise the smaller
                        // box volume cuts the larger. For example, a 1×1×1 box (volume 1) cuts a
                        // 2×2×2 box (volume 8). On equal volumes, the current cutter c cuts.
                        if (sameSet)
                        {
                            bool cIsVoid = IsVoidCutterFamily(c);
                            bool tIsVoid = IsVoidCutterFamily(target);
                            if (cIsVoid != tIsVoid)
                            {
                                aEl = cIsVoid ? c : target;
                                bEl = cIsVoid ? target : c;
                            }
                            else if (cb.Volume <= tb.Volume)
                            {
                                aEl = c;
                                bEl = target;
                            }
                            else
                            {
                                aEl = target;
                                bEl = c;
                            }
                        }
                        else
                        {
                            aEl = c;
                            bEl = target;
                        }

                            try
                            {
                                // Existing-relationship check from the cached inverse index —
                                // no per-pair Revit query and no failure-pipeline exception.
                                long aIdVal = IdUtil.ToLong(aEl.Id);
                                // Relationships are indexed per target (bEl), so a lookup asks
                                // whether aEl already cuts bEl.
                                bool alreadySolid = BuildSolidCuttersCache(bEl).Contains(aIdVal);
                                // When void cuts are excluded, the void cache is never built and
                                // existing void cuts are left alone, in the Uncut path as well.
                                bool alreadyVoid = p.IncludeVoidCuts && BuildVoidCuttersCache(bEl).Contains(aIdVal);

                                if (p.Action == CutPickerWindow.BulkCutAction.Uncut)
                                {
                                    bool removedAny = false;
                                    if (alreadySolid)
                                    {
                                        // Remove only the solid cut — void relationship untouched.
                                        try { SolidSolidCutUtils.RemoveCutBetweenSolids(doc, bEl, aEl); solidSuccess++; removedAny = true; }
                                        catch { errorCount++; }
                                    }
                                    if (alreadyVoid)
                                    {
                                        try { InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, bEl, aEl); voidSuccess++; removedAny = true; }
                                        catch { errorCount++; }
                                    }
                                    if (removedAny)
                                    {
                                        // The target's cached relationship set is now stale, so it
                                        // is dropped; the next pair with this target queries Revit
                                        // again.
                                        InvalidateCutCaches(bEl);
                                        processedIdSet.Add(aEl.Id);
                                        processedIdSet.Add(bEl.Id);
                                    }
                                    else alreadyCut++;
                                    continue;
                                }

                                // ---- Cut path ----
                                bool addedSolid = false;
                                bool addedVoid = false;

                                // A solid add and a void add can both succeed on one pair, and
                                // each counts separately in solidSuccess and voidSuccess.
                                if (!alreadySolid && TryAddSolidCut(doc, bEl, aEl))
                                    addedSolid = true;

                                if (p.IncludeVoidCuts && !alreadyVoid)
                                {
                                    if (TryAddVoidCut(doc, bEl, aEl))
                                    {
                                        addedVoid = true;
                                    }
                                    else
                                    {
                                        // Void-cut add failed: if the cutter's family does not cut with voids,
                                        // record that family for the result summary.
                                        if (!CutterHasCuttingVoids(aEl))
                                        {
                                            long famId = GetFamilyIdValue(aEl);
                                            // Zero means no family could be read (not a
                                            // FamilyInstance, or the lookup failed), and it is
                                            // kept out of the count.
                                            if (famId != 0L) cuttersNoVoids.Add(famId);
                                        }
                                    }
                                }

                                if (addedSolid) solidSuccess++;
                                if (addedVoid) voidSuccess++;

                                if (addedSolid || addedVoid)
                                {
                                    InvalidateCutCaches(bEl);
                                    processedIdSet.Add(aEl.Id);
                                    processedIdSet.Add(bEl.Id);
                                }
                                else if (alreadySolid || alreadyVoid)
                                {
                                    alreadyCut++;
                                }
                                else
                                {
                                    cannotCut++;
                                    failedIdSet.Add(aEl.Id);
                                    failedIdSet.Add(bEl.Id);
                                }
                            }
                            catch
                            {
                                errorCount++;
                                failedIdSet.Add(aEl.Id);
                                failedIdSet.Add(bEl.Id);
                            }
                        }
                    }

                    // Transaction always commits at this point — cancellation only stops
                    // new work from starting; the work already done stays in the model and
                    // the user gets one Undo that reverses everything cleanly.
                    t.Commit();
                }

                sw.Stop();
                // The would-process figure passed here is the actual number of cuts applied or
                // removed, not the pair count used for a preview.
                ShowResult(p.Action, solidSuccess, voidSuccess, alreadyCut, cannotCut, errorCount, cuttersNoVoids.Count, overlapCount, solidSuccess + voidSuccess, sw.Elapsed, processedIdSet.ToList(), failedIdSet.ToList(), cancelled, preview: false);
            }
            catch (Exception ex)
            {
                VelmetixConfirmDialog.ShowInfo("Batch Cut — Error", "The operation could not be completed.", ex.Message, VelmetixConfirmIntent.Danger, MainWindowHandle);
            }
            finally
            {
                // Cleanup runs on every exit path, including early returns and exceptions; the
                // swallowed exceptions keep a failing close or dispose from hiding the original
                // error.
                try { progress?.RequestClose(); } catch { }
                try { cts?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Tries to add a solid cut. Returns true if the cut was added; false when either element
        /// is not allowed for solid cuts, the cutter cannot cut the target, or Revit refuses the add.
        /// </summary>
        private static bool TryAddSolidCut(Document doc, Element target, Element cutter)
        {
            try
            {
                if (!SolidSolidCutUtils.IsAllowedForSolidCut(cutter)) return false;
                if (!SolidSolidCutUtils.IsAllowedForSolidCut(target)) return false;

                // The failure reason is not used; any refusal is simply reported as false.
                if (!SolidSolidCutUtils.CanElementCutElement(cutter, target, out CutFailureReason reason))
                {
                    // No cut was made — caller treats this as an unsuccessful add.
                    return false;
                }

                SolidSolidCutUtils.AddCutBetweenSolids(doc, target, cutter);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries to add a void cut. Returns true on success, false if the cutter is not a family
        /// instance, the target cannot be cut with a void, or Revit refuses the add.
        /// </summary>
        private static bool TryAddVoidCut(Document doc, Element target, Element cutter)
        {
            try
            {
                // Instance void cuts need a family instance as the cutter, so other elements are
                // rejected before Revit is asked.
                if (cutter is not FamilyInstance) return false;
                if (!InstanceVoidCutUtils.CanBeCutWithVoid(target)) return false;

                InstanceVoidCutUtils.AddInstanceVoidCut(doc, target, cutter);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// This pass must apply the same filters as the main loop (self skip, pad, pair dedupe) so
        /// that the preview figure and the confirm threshold match what the real run visits.
        /// </summary>
        private static int CountOverlappingPairs(Dictionary<long, BoundingBoxCache> bbCutters, BoundingBoxCache[] targetBoxes, System.Collections.Generic.IEnumerable<Element> cutters, bool sameSet, double pad)
        {
            int count = 0;
            var seen = sameSet ? new HashSet<(long, long)>() : null;
            foreach (var c in cutters)
            {
                if (c == null) continue;
                if (!bbCutters.TryGetValue(IdUtil.ToLong(c.Id), out var cb)) continue;
                double cMinX = cb.MinX - pad, cMinY = cb.MinY - pad, cMinZ = cb.MinZ - pad;
                double cMaxX = cb.MaxX + pad, cMaxY = cb.MaxY + pad, cMaxZ = cb.MaxZ + pad;
                long cId = cb.IdValue;
                for (int i = 0; i < targetBoxes.Length; i++)
                {
                    BoundingBoxCache tb = targetBoxes[i];
                    if (cId == tb.IdValue) continue;
                    if (cMaxX < tb.MinX || cMinX > tb.MaxX) continue;
                    if (cMaxY < tb.MinY || cMinY > tb.MaxY) continue;
                    if (cMaxZ < tb.MinZ || cMinZ > tb.MaxZ) continue;
                    if (sameSet && !AddPairKey(seen, cId, tb.IdValue)) continue;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Stores an unordered id pair in the dedupe set as a canonical (min, max) tuple —
        /// returns true only the first time this pair is seen.
        /// </summary>
        private static bool AddPairKey(HashSet<(long, long)> set, long va, long vb)
        {
            // Sorting gives the key (lo, hi): the pair of ids 7 and 3 is stored as (3, 7) from
            // either direction.
            long lo = va < vb ? va : vb;
            long hi = va < vb ? vb : va;
            return set.Add((lo, hi));
        }

        /// <summary>
        /// Cached per-element bounding box. Holding raw double fields (instead of <see cref="BoundingBoxXYZ"/>)
        /// avoids re-running Revit's BoundingBox query for every pairwise test this handler does in the hot loop.
        /// </summary>
        private class BoundingBoxCache
        {
            public Element Element { get; set; }
            public long IdValue;
            public double MinX, MinY, MinZ;
            public double MaxX, MaxY, MaxZ;
            public double Volume { get; set; }
        }

        /// <summary>Failures preprocessor that deletes all warnings so the batch runs without prompts.</summary>
        public class DeleteWarningSuper : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                failuresAccessor.DeleteAllWarnings();
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Self-contained value-equality comparer for <see cref="ElementId"/> — Revit doesn't expose IEqualityComparer directly.</summary>
        private class ElementIdEqualityComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return IdUtil.ToLong(x) == IdUtil.ToLong(y);
            }

            public int GetHashCode(ElementId obj)
            {
                if (obj == null) return 0;
                return IdUtil.ToLong(obj).GetHashCode();
            }
        }

        private static bool MatchesType(Element e, long typeKey)
        {
            // A type key of zero means no type filter, so any type in the chosen category passes.
            if (typeKey == 0L) return true; // no type filter = any type of the chosen category
            try { return IdUtil.ToLong(e.GetTypeId()) == typeKey; }
            catch { return false; }
        }

        private static Dictionary<long, BoundingBoxCache> BuildBbCache(List<Element> elems)
        {
            var dict = new Dictionary<long, BoundingBoxCache>(elems.Count);
            foreach (var e in elems)
            {
                if (e == null) continue;
                BoundingBoxXYZ bb;
                try { bb = e.get_BoundingBox(null); }
                catch { continue; }
                if (bb == null) continue;
                long k = IdUtil.ToLong(e.Id);
                // The first occurrence of an id wins, so duplicates in the input list are ignored.
                if (dict.ContainsKey(k)) continue;
                XYZ bmin = bb.Min;
                XYZ bmax = bb.Max;
                // Negative extents are clamped to zero, so an inverted box gives a volume of 0
                // rather than a negative or sign-flipped product; a 2×3×0.5 box has volume 3.
                double w = Math.Max(0.0, bmax.X - bmin.X);
                double d = Math.Max(0.0, bmax.Y - bmin.Y);
                double h = Math.Max(0.0, bmax.Z - bmin.Z);
                dict[k] = new BoundingBoxCache
                {
                    Element = e,
                    IdValue = k,
                    MinX = bmin.X, MinY = bmin.Y, MinZ = bmin.Z,
                    MaxX = bmax.X, MaxY = bmax.Y, MaxZ = bmax.Z,
                    Volume = w * d * h,
                };
            }
            return dict;
        }

        private static string BuildProgressTitle(CutOperationParams p)
        {
            return p.Action == CutPickerWindow.BulkCutAction.Uncut
                ? "Batch Cut — uncutting…"
                : "Batch Cut — cutting…";
        }

        private static string BuildTxName(CutOperationParams p)
        {
            string action = p.Action == CutPickerWindow.BulkCutAction.Uncut ? "Uncut" : "Cut";
            string cutName = string.IsNullOrEmpty(p.CutterCatName) ? "Cutter" : p.CutterCatName;
            string targetName = string.IsNullOrEmpty(p.TargetCatName) ? "Target" : p.TargetCatName;
            return "VELMETIX " + action + ": " + cutName + " → " + targetName;
        }

        private void ShowResult(CutPickerWindow.BulkCutAction action, int solidSuccess, int voidSuccess, int alreadyCut, int cannotCut, int errorCount, int noCuttingVoidsFamilyCount, int overlapCount, int wouldProcess, TimeSpan elapsed, List<ElementId> processedIds, List<ElementId> failedIds, bool cancelled, bool preview)
        {
            // Owner handle so the result window stays parented to Revit.
            IntPtr ownerHandle = MainWindowHandle;

            // The result window is a WPF window and must be constructed on a dispatcher-bearing thread.
            // Revit's external-event thread has none, so we marshal onto the window that raised the
            // event (the confirm dialog) instead of relying on Dispatcher.CurrentDispatcher, which
            // is only the fallback when no owner dispatcher was provided.
            System.Windows.Threading.Dispatcher dispatcher = OwnerDispatcher;
            // CurrentDispatcher creates a dispatcher for the calling thread when none exists;
            // queued work then runs only if something on that thread pumps it.
            if (dispatcher == null) dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            CutSelectElementsEventHandler selectHandlerLocal = SelectHandler;
            ExternalEvent selectEventLocal = SelectEvent;

            // "Run for real" after a preview: switch off preview and raise this handler again. Revit
            // serializes external events on its modeless thread, so the follow-up run happens later
            // without nesting a WPF modal dialog under Revit.
            Action runForReal = null;
            ExternalEvent selfEventLocal = SelfEvent;
            CutOperationParams previewedParams = Params;
            CutExternalEventHandler handlerLocal = this;
            // Run-for-real is offered only after a preview with a self event set. It reuses the
            // same params object, so the later run uses the previewed scope and filters.
            if (preview && selfEventLocal != null && previewedParams != null)
            {
                runForReal = () =>
                {
                    // This changes the shared params object in place; the follow-up Execute reads
                    // it when Revit next raises the event.
                    previewedParams.PreviewOnly = false;
                    handlerLocal.Params = previewedParams;
                    selfEventLocal.Raise();
                };
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                CutResultWindow dialog = new CutResultWindow(action, solidSuccess, voidSuccess, alreadyCut, cannotCut, errorCount, noCuttingVoidsFamilyCount, overlapCount, wouldProcess, elapsed, processedIds, failedIds, cancelled, preview, selectHandlerLocal, selectEventLocal, runForReal);
                // Setting the interop owner parents the WPF window to Revit's main window, which
                // is not itself a WPF window, so the result window stays above Revit.
                new System.Windows.Interop.WindowInteropHelper(dialog) { Owner = ownerHandle };
                dialog.Show();
            }));
        }

        private static bool CutterHasCuttingVoids(Element e)
        {
            var fam = e as FamilyInstance;
            // Defaults to true when the flag cannot be read, so an unknown family is never
            // recorded as lacking cutting voids.
            if (fam == null) return true;
            try
            {
                var f = fam.Symbol?.Family;
                if (f == null) return true;
                Parameter v = f.get_Parameter(BuiltInParameter.IS_CUTTING_VOIDS);
                if (v == null || v.StorageType != StorageType.Integer) return true;
                return v.AsInteger() != 0;
            }
            catch { return true; }
        }

        private static long GetFamilyIdValue(Element e)
        {
            var fam = e as FamilyInstance;
            if (fam == null) return 0L;
            try
            {
                var f = fam.Symbol?.Family;
                return f == null ? 0L : IdUtil.ToLong(f.Id);
            }
            catch { return 0L; }
        }

        /// <summary>
        /// The flag must read exactly 1, and any failure gives false. This default is the opposite
        /// of CutterHasCuttingVoids, so an unreadable family is treated as a non-void cutter here
        /// but as having voids there.
        /// </summary>
        private static bool IsVoidCutterFamily(Element e)
        {
            var fam = e as FamilyInstance;
            if (fam == null) return false;
            try
            {
                var f = fam.Symbol?.Family;
                if (f == null) return false;
                Parameter v = f.get_Parameter(BuiltInParameter.IS_CUTTING_VOIDS);
                return v != null && v.StorageType == StorageType.Integer && v.AsInteger() == 1;
            }
            catch { return false; }
        }

        public string GetName() => "VELMETIX Batch Cut";
    }
}
