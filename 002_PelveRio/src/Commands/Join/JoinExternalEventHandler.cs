using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;

using JoinGeometry = Autodesk.Revit.DB.JoinGeometryUtils;
using System.Threading;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// External-event handler that executes batch join / unjoin / switch-join-order
    /// operations on the Revit UI thread. Carries the user's parameters
    /// (JoinOperationParams) from the picker dialog back to the main
    /// Revit context where a Transaction is safe to start.
    ///
    /// Thread-safety contract: Execute() ONLY runs on the Revit UI thread because
    /// it is invoked by the registered IExternalEvent. Do not start a transaction
    /// from a WPF button click handler.
    /// </summary>
    public class JoinExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Operation scope above which the user gets a Yes/No confirmation
        /// before we run.
        /// </summary>
        private const int LargeOperationThreshold = 3000;

        /// <summary>
        /// Operation scope above which we open a progress window. Below this
        /// the process is fast enough (and the WPF round-trip is pointless).
        /// </summary>
        private const int ProgressThreshold = 200;

        public JoinOperationParams? Params { get; set; }

        /// <summary>
        /// Stored main-window HWND so the result dialog can be owned via WindowInteropHelper.
        /// IExternalEventHandler exposes no UIApplication-level HWND getter, so the
        /// command must capture this once at construction time.
        /// </summary>
        public nint MainWindowHandle { get; set; }

        /// <summary>
        /// Dispatcher captured on the UI thread so the result dialog can be
        /// re-marshalled to the dispatcher even if Execute happens to run on a
        /// background thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher? OwnerDispatcher { get; set; }

        /// <summary>
        /// Passed to the result dialog so it can select the processed or
        /// failed elements in Revit.
        /// </summary>
        public PelveRio.Commands.Cut.CutSelectElementsEventHandler? SelectHandler { get; set; }
        public ExternalEvent? SelectEvent { get; set; }

        /// <summary>
        /// Self external-event, stored so the preview → confirm flow can re-run
        /// the operation with preview switched off.
        /// </summary>
        public ExternalEvent? SelfEvent { get; set; }

        public void Execute(UIApplication app)
        {
            UIDocument? uiDoc = app.ActiveUIDocument;
            Document? doc = uiDoc?.Document;
            if (doc == null || Params == null)
                return;

            // ActiveGraphicalView can throw, so any failure is treated as no active view.
            View? activeView = null;
            try { activeView = uiDoc!.ActiveGraphicalView; }
            catch { /* leaves activeView null; the Active-View scope check reports it */ }

            VelmetixProgressWindow? progressWin = null;
            CancellationTokenSource? cts = null;
            bool cancelled = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                JoinOperationParams p = Params;

                FilteredElementCollector CreateScopedCollector()
                {
                    switch (p.Scope)
                    {
                        case CategoryPickerWindow.JoinScope.ActiveView:
                            // activeView is non-null here because the Active-View check below
                            // returns first; the collector is built only after that check.
                            return new FilteredElementCollector(doc, activeView!.Id);
                        case CategoryPickerWindow.JoinScope.CurrentSelection:
                            return new FilteredElementCollector(doc, p.PreSelectedIds);
                        default:
                            return new FilteredElementCollector(doc);
                    }
                }

                // ----- 1. Scope validation -----
                if (p.Scope == CategoryPickerWindow.JoinScope.CurrentSelection)
                {
                    if (p.PreSelectedIds == null || p.PreSelectedIds.Count == 0)
                    {
                        VelmetixConfirmDialog.ShowInfo("Batch Join", "No elements selected",
                            "Scope is set to 'Selection' but no elements are currently selected in Revit.",
                            VelmetixConfirmIntent.Warning, MainWindowHandle);
                        return;
                    }
                }
                if (p.Scope == CategoryPickerWindow.JoinScope.ActiveView && activeView == null)
                {
                    VelmetixConfirmDialog.ShowInfo("Batch Join", "No active view",
                        "No active view is available. Switch to a model view and try again.",
                        VelmetixConfirmIntent.Warning, MainWindowHandle);
                    return;
                }

                // ----- 2. Collect candidates -----
                // Scope-filtered collectors, narrowed by category and type.

                long cat1Key = ElementIdCompat.GetIdValue(p.Cat1Id);
                long cat2Key = ElementIdCompat.GetIdValue(p.Cat2Id);
                long type1Key = ElementIdCompat.GetIdValue(p.Cat1TypeId);
                long type2Key = ElementIdCompat.GetIdValue(p.Cat2TypeId);

                // Same category and same type means one element list serves both sides, so each
                // unordered pair must be visited only once (see AddPairKey).
                bool sameCategory = (cat1Key == cat2Key) && (type1Key == type2Key);
                // Same category on both sides means the two lists can share elements even when the
                // types differ (for example all types against one type), so pairs are deduped.
                bool overlappingSets = cat1Key == cat2Key;

                var elems1 = CreateScopedCollector()
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e?.Category != null
                             && ElementIdCompat.GetIdValue(e.Category.Id) == cat1Key
                             && MatchesType(e, type1Key))
                    .ToList();

                List<Element> elems2 = sameCategory
                    ? elems1
                    : CreateScopedCollector()
                          .WhereElementIsNotElementType()
                          .ToElements()
                          .Where(e => e?.Category != null
                                   && ElementIdCompat.GetIdValue(e.Category.Id) == cat2Key
                                   && MatchesType(e, type2Key))
                          .ToList();

                if (elems1.Count == 0 || elems2.Count == 0)
                {
                    VelmetixConfirmDialog.ShowInfo("Batch Join", "No matching elements found",
                        "No elements matching the selected categories were found within the chosen scope.",
                        VelmetixConfirmIntent.Warning, MainWindowHandle);
                    return;
                }

                // ----- 3. AABB cache for second-category elements -----
                var bbCache2 = BuildBbCache(elems2);
                // Elements without a bounding box are left out of the cache and are never paired
                // or counted.
                var bbCache1 = sameCategory ? bbCache2 : BuildBbCache(elems1);
                var targetsArr = bbCache2.Values.ToArray();

                // ----- 4. Count pairs for the confirmation prompt -----
                int totalAabbPairs = CountOverlappingPairs(bbCache1, targetsArr, elems1, sameSet: overlappingSets, pad: 0.01);

                // ----- 5. Counters -----
                int successCount = 0;
                int skippedCount = 0;
                int failedCount = 0;

                var processedIds = new HashSet<ElementId>(new ElementIdEqualityComparer());
                var failedIds = new HashSet<ElementId>(new ElementIdEqualityComparer());
                // Only filled when overlappingSets is true; it stops A-B and B-A from both being
                // processed.
                var pairKeys = new HashSet<(long a, long b)>();

                var joinedCache = new Dictionary<long, HashSet<long>>();

                if (p.PreviewOnly)
                {
                    sw.Stop();
                    // Preview reports the overlap count as both totals and processes nothing, so
                    // no transaction is opened.
                    ShowResult(p.Action, p.CutDirection, 0, 0, 0, totalAabbPairs, totalAabbPairs, sw.Elapsed,
                        new List<ElementId>(), new List<ElementId>(), false, preview: true);
                    return;
                }

                // Above 3000 pairs the user must confirm; declining returns before any transaction
                // starts.
                if (totalAabbPairs > LargeOperationThreshold
                    && !VelmetixConfirmDialog.Show("VELMETIX Tools — Large Operation",
                        $"{totalAabbPairs:N0} overlapping element pairs will be processed.",
                        "This may take a while. You'll get a progress window with a Cancel " +
                        "button, and a single Undo reverses the whole run. Tip: run Preview " +
                        "mode first to see exactly how many pairs are affected.",
                        "Proceed", "Cancel", ownerHandle: MainWindowHandle))
                    return;

                string txName = BuildTxName(p);

                if (totalAabbPairs >= ProgressThreshold)
                {
                    cts = new CancellationTokenSource();
                    progressWin = VelmetixProgressWindow.ShowOnSeparateThread(
                        BuildProgressTitle(p),
                        elems1.Count, "elements",
                        cts);
                }

                // ----- 6. Transaction loop -----
                int progressCounter = 0;
                // Reports about 200 times in total; for example 10,000 elements gives a report
                // every 50 elements, and under 200 elements every one.
                int progressEvery = Math.Max(1, elems1.Count / ProgressThreshold);

                using (var trans = new Transaction(doc, txName))
                {
                    trans.Start();

                    FailureHandlingOptions foHandling = trans.GetFailureHandlingOptions();
                    // Every warning raised while joining is deleted so the commit is not
                    // interrupted by warning dialogs.
                    foHandling.SetFailuresPreprocessor(new DeleteWarningSuper());
                    trans.SetFailureHandlingOptions(foHandling);

                    foreach (var elem1 in elems1)
                    {
                        // Cancelling breaks the loop but still commits, so pairs already processed
                        // stay in the model.
                        if (cts != null && cts.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }

                        progressCounter++;
                        if (progressWin != null && (progressCounter % progressEvery == 0 || progressCounter == elems1.Count))
                        {
                            progressWin.Report(progressCounter, $"{successCount:N0} pair(s) processed so far…");
                        }

                        if (!bbCache1.TryGetValue(ElementIdCompat.GetIdValue(elem1.Id), out BoundingBoxCache? bb1))
                            continue;

                        // Boxes are widened by 0.01 on every side so elements that only touch
                        // still count as overlapping.
                        double bMinX = bb1.MinX - 0.01, bMinY = bb1.MinY - 0.01, bMinZ = bb1.MinZ - 0.01;
                        double bMaxX = bb1.MaxX + 0.01, bMaxY = bb1.MaxY + 0.01, bMaxZ = bb1.MaxZ + 0.01;

                        var bId1 = bb1.IdValue;

                        for (int ti = 0; ti < targetsArr.Length; ti++)
                        {
                            var bb2 = targetsArr[ti];
                            var bId2 = bb2.IdValue;

                            // Skips an element paired with itself, which happens when both lists
                            // are the same.
                            if (bId1 == bId2) continue;

                            if (bMaxX < bb2.MinX || bMinX > bb2.MaxX) continue;
                            if (bMaxY < bb2.MinY || bMinY > bb2.MaxY) continue;
                            if (bMaxZ < bb2.MinZ || bMinZ > bb2.MaxZ) continue;

                            // The dedupe runs after the overlap tests so that only overlapping
                            // pairs take up room in pairKeys.
                            if (overlappingSets && !AddPairKey(pairKeys, bId1, bId2)) continue;

                            Element elem2 = bb2.Element;

                            try
                            {
                                long elem2Id = ElementIdCompat.GetIdValue(elem2.Id);

                                // The joined set is cached per elem1, so it is queried once per
                                // element unless a join or unjoin invalidates it.
                                bool isAlreadyJoined = GetJoinedSet(elem1, doc, joinedCache).Contains(elem2Id);

                                if (p.Action == CategoryPickerWindow.BulkJoinAction.Unjoin)
                                {
                                    if (isAlreadyJoined)
                                    {
                                        JoinGeometry.UnjoinGeometry(doc, elem1, elem2);
                                        InvalidateJoinCache(elem1, elem2, joinedCache);

                                        successCount++;
                                        processedIds.Add(elem1.Id);
                                        processedIds.Add(elem2.Id);
                                    }
                                    else
                                    {
                                        skippedCount++;
                                    }
                                }
                                else if (p.Action == CategoryPickerWindow.BulkJoinAction.Join)
                                {
                                    if (!isAlreadyJoined)
                                    {
                                        JoinGeometry.JoinGeometry(doc, elem1, elem2);
                                        InvalidateJoinCache(elem1, elem2, joinedCache);
                                        successCount++;
                                        processedIds.Add(elem1.Id);
                                        processedIds.Add(elem2.Id);
                                        // Marks the pair as joined so the cut direction is also
                                        // applied to pairs this run has just joined.
                                        isAlreadyJoined = true;
                                    }
                                    else
                                    {
                                        skippedCount++;
                                    }

                                    // The cut direction is applied to pairs that were joined
                                    // before as well, not only new ones.
                                    if (isAlreadyJoined)
                                    {
                                        ApplyCutDirection(doc, elem1, elem2, bb1, bb2, p.CutDirection, processedIds);
                                    }
                                }
                                else if (p.Action == CategoryPickerWindow.BulkJoinAction.SwitchOrder)
                                {
                                    if (isAlreadyJoined)
                                    {
                                        // Join order is switched only for pairs that are already
                                        // joined; other pairs count as skipped.
                                        JoinGeometry.SwitchJoinOrder(doc, elem1, elem2);
                                        successCount++;
                                        processedIds.Add(elem1.Id);
                                        processedIds.Add(elem2.Id);
                                    }
                                    else
                                    {
                                        skippedCount++;
                                    }
                                }
                            }
                            catch
                            {
                                // One failing pair is counted and the loop goes on; it never rolls
                                // back the rest of the transaction.
                                failedCount++;
                                failedIds.Add(elem1.Id);
                                failedIds.Add(elem2.Id);
                            }
                        }
                    }

                    trans.Commit();
                }

                sw.Stop();
                // A preview uses the overlap count as its would-process figure; a real run passes
                // the number of successes instead.
                ShowResult(p.Action, p.CutDirection, successCount, skippedCount, failedCount, totalAabbPairs, successCount, sw.Elapsed,
                    processedIds.ToList(), failedIds.ToList(), cancelled, preview: false);
            }
            catch (System.Exception ex)
            {
                VelmetixConfirmDialog.ShowInfo("Batch Join — Error", "The operation could not be completed.",
                    ex.Message, VelmetixConfirmIntent.Danger, ownerHandle: MainWindowHandle);
            }
            finally
            {
                // Closing and disposing run on every exit path, including early returns, and any
                // error here is ignored so the original outcome still shows.
                try { progressWin?.RequestClose(); } catch { /* no-op */ }
                try { cts?.Dispose(); } catch { /* no-op */ }
            }
        }

        /// <summary>
        /// Counts the bounding-box overlapping pairs between the first-category
        /// elements and the targets, with the same padding and pair dedupe as the
        /// main loop, so the preview count matches what a run visits.
        /// </summary>
        private static int CountOverlappingPairs(
            Dictionary<long, BoundingBoxCache> bbCache1,
            BoundingBoxCache[] targets,
            List<Element> elems1,
            bool sameSet,
            double pad)
        {
            int count = 0;
            // Needs its own set: sharing pairKeys with the run would mark every pair as seen
            // before the loop reaches it.
            HashSet<(long, long)>? seen = sameSet ? new HashSet<(long, long)>() : null;
            foreach (var e1 in elems1)
            {
                if (e1 == null || !bbCache1.TryGetValue(ElementIdCompat.GetIdValue(e1.Id), out var bb1))
                    continue;
                double bMinX = bb1.MinX - pad;
                double bMinY = bb1.MinY - pad;
                double bMinZ = bb1.MinZ - pad;
                double bMaxX = bb1.MaxX + pad;
                double bMaxY = bb1.MaxY + pad;
                double bMaxZ = bb1.MaxZ + pad;
                var bId1 = bb1.IdValue;

                for (int i = 0; i < targets.Length; i++)
                {
                    var bb2 = targets[i];
                    var bId2 = bb2.IdValue;
                    if (bId1 == bId2) continue;
                    if (bMaxX < bb2.MinX || bMinX > bb2.MaxX) continue;
                    if (bMaxY < bb2.MinY || bMinY > bb2.MaxY) continue;
                    if (bMaxZ < bb2.MinZ || bMinZ > bb2.MaxZ) continue;
                    if (sameSet && !AddPairKey(seen!, bId1, bId2)) continue;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// True when the element's type id matches the wanted key. Key 0 is the
        /// all-types sentinel.
        /// </summary>
        private static bool MatchesType(Element e, long typeKey)
        {
            // Key 0 comes from a null or zero type id, which here means any type.
            if (typeKey == 0L) return true;
            try { return ElementIdCompat.GetIdValue(e.GetTypeId()) == typeKey; }
            catch { return false; }
        }

        /// <summary>
        /// Builds a dictionary of elements keyed by their ElementId integer value
        /// with cached bounding-box coordinates. Skips elements with null bounding boxes.
        /// </summary>
        private static Dictionary<long, BoundingBoxCache> BuildBbCache(List<Element> elems)
        {
            var cache = new Dictionary<long, BoundingBoxCache>(elems.Count);
            foreach (var e in elems)
            {
                if (e == null) continue;
                BoundingBoxXYZ bb;
                // get_BoundingBox(null) gives the model-space box rather than one for a view;
                // elements that throw or return null are skipped.
                try { bb = e.get_BoundingBox(null); }
                catch { continue; }
                if (bb == null) continue;
                var key = ElementIdCompat.GetIdValue(e.Id);
                // Only the first element with a given id is kept when the same id appears twice.
                if (cache.ContainsKey(key)) continue;
                XYZ min = bb.Min, max = bb.Max;
                // Volume is computed once per element here; the cut-direction
                // check reads it per joined pair.
                double volume = Math.Max(0, max.X - min.X)
                              * Math.Max(0, max.Y - min.Y)
                              * Math.Max(0, max.Z - min.Z);
                cache[key] = new BoundingBoxCache
                {
                    Element = e,
                    IdValue = key,
                    MinX = min.X, MinY = min.Y, MinZ = min.Z,
                    MaxX = max.X, MaxY = max.Y, MaxZ = max.Z,
                    Volume = volume
                };
            }
            return cache;
        }

        /// <summary>
        /// Canonical (smaller id first) key for BOTH sets: the pair dedupe and
        /// the emit-count preview share it, so the preview's count is exactly
        /// what the run processes.
        /// </summary>
        private static bool AddPairKey(HashSet<(long, long)> set, long va, long vb)
        {
            // Orders the pair smaller id first, so (7, 3) and (3, 7) map to the same key (3, 7).
            var (l, h) = va < vb ? (va, vb) : (vb, va);
            return set.Add((l, h));
        }

        /// <summary>
        /// The join cache is keyed by first-category element; a key's set holds
        /// the ids IT is joined to. Joins are symmetric, so whenever this PAIR
        /// joins or unjoins, BOTH ends' rows go stale — dropping just elem1's
        /// row leaves a stale entry under elem2 within the same operation.
        /// </summary>
        private static void InvalidateJoinCache(Element elem1, Element elem2,
                                                Dictionary<long, HashSet<long>> cache)
        {
            cache.Remove(ElementIdCompat.GetIdValue(elem1.Id));
            cache.Remove(ElementIdCompat.GetIdValue(elem2.Id));
        }

        /// <summary>
        /// Cut direction control — after joining, applies the user's chosen cut direction.
        /// "First cuts second": cat1Id element cuts into cat2Id element.
        /// "Second cuts first": cat2Id element cuts into cat1Id element.
        /// Otherwise the element with the smaller bounding-box volume cuts the larger one.
        /// </summary>
        private static void ApplyCutDirection(
            Document doc,
            Element a, Element b,
            BoundingBoxCache bbA, BoundingBoxCache bbB,
            CategoryPickerWindow.CutDirection direction,
            HashSet<ElementId> processedIds)
        {
            if (direction == CategoryPickerWindow.CutDirection.None)
                return;

            try
            {
                // Reads the current cut order so SwitchJoinOrder runs only when it differs from
                // the wanted one.
                bool aCuts = JoinGeometry.IsCuttingElementInJoin(doc, a, b);
                bool wantACut;

                switch (direction)
                {
                    case CategoryPickerWindow.CutDirection.FirstCutsSecond:
                        wantACut = true;
                        break;
                    case CategoryPickerWindow.CutDirection.SecondCutsFirst:
                        wantACut = false;
                        break;
                    case CategoryPickerWindow.CutDirection.SmallerCutsLarger:
                    default:
                        // a cuts b when a is not larger than b
                        wantACut = bbA.Volume <= bbB.Volume;
                        break;
                }

                // Switching when the order already matches would reverse it, so the switch is
                // conditional.
                if (aCuts != wantACut)
                {
                    JoinGeometry.SwitchJoinOrder(doc, a, b);
                    processedIds.Add(a.Id);
                    processedIds.Add(b.Id);
                }
            }
            catch
            {
                // Swallow cut-direction errors — the join itself already succeeded.
            }
        }

        /// <summary>
        /// Lazily computes and caches the set of element ids that element (first-category) is already joined to.
        /// GetJoinedElements is not free; the cache avoids re-querying per pair
        /// (significant on models with thousands of pairs).
        /// </summary>
        private static HashSet<long> GetJoinedSet(Element elem1, Document doc, Dictionary<long, HashSet<long>> cache)
        {
            var key = ElementIdCompat.GetIdValue(elem1.Id);
            if (cache.TryGetValue(key, out var set))
                return set;

            set = new HashSet<long>();
            try
            {
                // Ids are stored as long values so lookups match the keys used by the bounding-box
                // cache.
                foreach (ElementId eid in JoinGeometry.GetJoinedElements(doc, elem1))
                {
                    set.Add(ElementIdCompat.GetIdValue(eid));
                }
            }
            catch
            {
                // Element not joinable — treated as joined to nothing.
            }
            // The set is cached even when empty, so a failing query is not retried for the same
            // element until invalidated.
            cache[key] = set;
            return set;
        }

        /// <summary>
        /// Title of the progress window for the chosen action.
        /// </summary>
        private static string BuildProgressTitle(JoinOperationParams p)
        {
            switch (p.Action)
            {
                case CategoryPickerWindow.BulkJoinAction.Unjoin:
                    return "Batch Join — unjoining…";
                case CategoryPickerWindow.BulkJoinAction.SwitchOrder:
                    return "Batch Join — switching join order…";
                default:
                    return "Batch Join — joining…";
            }
        }

        /// <summary>
        /// Builds the transaction name shown in Revit's Undo dropdown. One single
        /// transaction is used for the whole loop so a single undo reverses the
        /// entire operation — naming it after the action it performs makes
        /// "Edit ▸ Undo" unambiguous for the user.
        /// </summary>
        private static string BuildTxName(JoinOperationParams p)
        {
            string actionLabel;
            switch (p.Action)
            {
                case CategoryPickerWindow.BulkJoinAction.Unjoin:
                    actionLabel = "Unjoin";
                    break;
                case CategoryPickerWindow.BulkJoinAction.SwitchOrder:
                    actionLabel = "Switch Join Order";
                    break;
                default:
                    actionLabel = "Join";
                    break;
            }

            string cat1 = string.IsNullOrEmpty(p.Cat1Name) ? "Cat 1" : p.Cat1Name;
            string cat2 = string.IsNullOrEmpty(p.Cat2Name) ? "Cat 2" : p.Cat2Name;
            return "VELMETIX " + actionLabel + ": " + cat1 + " ↔ " + cat2;
        }

        private void ShowResult(
            CategoryPickerWindow.BulkJoinAction action,
            CategoryPickerWindow.CutDirection cutDir,
            int successCount,
            int skippedCount,
            int failedCount,
            int overlapCount,
            int wouldProcess,
            TimeSpan elapsed,
            List<ElementId> processedIds,
            List<ElementId> failedIds,
            bool cancelled,
            bool preview)
        {
            var ownerHandle = MainWindowHandle;
            // Without OwnerDispatcher this falls back to the current thread's dispatcher.
            var dispatcher = OwnerDispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var selectHandlerLocal = SelectHandler;
            var selectEventLocal = SelectEvent;

            // Preview → Confirm: re-raises THIS external event with preview off.
            System.Action? runForReal = null;
            var selfEventLocal = SelfEvent;
            // Captures this same params object; confirming flips PreviewOnly on it and re-raises,
            // so the real run uses identical settings.
            var previewedParams = Params;
            var handlerLocal = this;
            if (preview && selfEventLocal != null && previewedParams != null)
            {
                runForReal = () =>
                {
                    previewedParams.PreviewOnly = false;
                    handlerLocal.Params = previewedParams;
                    selfEventLocal.Raise();
                };
            }

            // The window is built on the dispatcher thread because WPF windows belong to the
            // thread that creates them.
            dispatcher.BeginInvoke(new System.Action(() =>
            {
                var win = new JoinResultWindow(
                    action, successCount, skippedCount, failedCount,
                    overlapCount, wouldProcess,
                    elapsed, processedIds, failedIds, cancelled, preview,
                    selectHandlerLocal, selectEventLocal, runForReal);
                // Owning the window by HWND keeps it above the Revit main window.
                new System.Windows.Interop.WindowInteropHelper(win).Owner = ownerHandle;
                win.Show();
            }));
        }

        public string GetName() => "VELMETIX Batch Join";

        private class BoundingBoxCache
        {
            public double MinX;
            public double MinY;
            public double MinZ;
            public double MaxX;
            public double MaxY;
            public double MaxZ;
            public long IdValue;
            public Element Element { get; set; } = null!;
            public double Volume { get; set; }
        }

        public class DeleteWarningSuper : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                // Only warnings are removed; errors still go through Revit's normal failure
                // handling.
                failuresAccessor.DeleteAllWarnings();
                return FailureProcessingResult.Continue;
            }
        }

        private class ElementIdEqualityComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId? x, ElementId? y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x is null || y is null) return false;
                // Ids are equal when their numeric values match, even if the ElementId instances
                // differ.
                return ElementIdCompat.GetIdValue(x) == ElementIdCompat.GetIdValue(y);
            }

            public int GetHashCode(ElementId obj)
            {
                if (obj is null) return 0;
                // Hashes the same long value that Equals compares, so equal ids always share a
                // hash.
                return ElementIdCompat.GetIdValue(obj).GetHashCode();
            }
        }
    }
}
