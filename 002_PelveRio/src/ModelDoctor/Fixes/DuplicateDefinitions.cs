/*
 * Finds groups of duplicate element types and either merges them onto one kept type or deletes the
 * unused numbered copies. DuplicateManagerEngine.Analyze counts instances per type id in one
 * collector pass. It asks DuplicateTypeRules for type groups, keeps only the real duplicate
 * groups, and adds instance counts, a suggested keeper and the parameter differences. Merge
 * repoints instances to the keeper and counts again. It then drops emptied types that have other
 * dependents or that ownership filtering removes, and deletes the rest, with both transactions
 * inside one TransactionGroup that is assimilated. DuplicateTypesPurgeFix builds its live preview
 * and its Apply from the same Targets selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    /// <summary>Outcome of a duplicate-type merge.</summary>
    public sealed class DupMergeResult
    {
        /// <summary>
        /// Set true only when Merge reaches its end; every early exit and the outer catch leave it
        /// false.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Counts instances whose ChangeTypeId call did not throw, not the number found by the
        /// scan.
        /// </summary>
        public int Repointed { get; set; }
        /// <summary>
        /// One per type for which doc.Delete returned a non-empty id set, regardless of how many
        /// cascaded elements went with it.
        /// </summary>
        public int DeletedTypes { get; set; }
        /// <summary>
        /// Sums member types still holding instances, types with other dependents, types removed by
        /// the ownership filter, and types whose delete threw; ids that fail to convert are dropped
        /// without being counted.
        /// </summary>
        public int Skipped { get; set; }
        /// <summary>
        /// Filled on every path, failures included, so the caller can always show it.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Duplicate-type MANAGER engine. Wraps the
    /// <see cref="DuplicateTypeRules"/> detection with the extra data the dialog needs
    /// (instance counts per type, parameter differences between the members) and a safe merge:
    /// repoint every instance to a chosen "keeper" type, then delete only the types that end up
    /// with ZERO instances and no other live dependents. Single undo item via TransactionGroup.
    /// </summary>
    public static class DuplicateManagerEngine
    {
        /// <summary>
        /// Analyze the current document. Returns the duplicate groups with per-type instance
        /// counts, parameter-diff metadata, and a suggestion for which type
        /// to keep (most instances first, then the shorter name).
        /// </summary>
        public static List<DupGroup> Analyze(Document doc, Action<string, int, int> phase = null,
            CancellationToken token = default)
        {
            List<DupGroup> outList = new List<DupGroup>();
            // A null document gives an empty list while cancellation gives null, so callers can
            // tell "nothing found" from "stopped".
            if (doc == null) return outList;

            /* 1. Instance counts per type - one pass over the model, tick-per-2048 beats. */
            Dictionary<long, int> counts = InstanceCounts(doc, phase, token);
            // InstanceCounts returns null only when the token fires mid-pass.
            if (counts == null) return null;   /* cancelled */

            /* 2. All real-duplicate groups. */
            Dictionary<string, List<Element>> groups;
            // Cancellation inside grouping arrives as OperationCanceledException and maps to null;
            // any other grouping failure yields the empty list.
            try
            {
                groups = DuplicateTypeRules.GroupAllTypes(doc, (done, total) => Beat(phase, "Grouping types", done, total), token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch
            {
                return outList;
            }

            foreach (KeyValuePair<string, List<Element>> kv in groups)
            {
                // Cancellation is checked between groups, so one group's member build and
                // parameter comparison always run to completion.
                if (token.IsCancellationRequested) return null;

                string baseName;
                // Groups the rules do not treat as real duplicates are skipped; baseName is filled
                // by the same call.
                if (!DuplicateTypeRules.IsRealDuplicateGroup(kv.Value, out baseName)) continue;

                List<DupType> members = new List<DupType>();
                foreach (Element el in kv.Value)
                {
                    long id = IdUtil.ToLong(el.Id);
                    int inst;
                    // Types with nothing placed never appear in counts, so they get zero here.
                    if (!counts.TryGetValue(id, out inst)) inst = 0;
                    members.Add(new DupType
                    {
                        Id = id,
                        Name = SafeStr(() => el.Name) ?? "(unnamed)",
                        InstanceCount = inst,
                        Category = SafeStr(() => el.Category == null ? null : el.Category.Name) ?? "?"
                    });
                }

                /* Suggestion: most instances first, shorter (cleaner) name breaks ties. */
                members = members
                    .OrderByDescending(m => m.InstanceCount)
                    .ThenBy(m => m.Name.Length)
                    .ToList();
                // Members are sorted by instance count descending, then by name length. With "Wall
                // (1)" at 5, "Wall" at 5 and "Wall 2" at 2, the order is Wall, Wall (1), Wall 2,
                // and Wall's id becomes the suggestion.
                long suggested = members.Count > 0 ? members[0].Id : 0L;

                // The group's Category is copied from the first sorted member, which is the
                // suggested keeper.
                outList.Add(new DupGroup
                {
                    Key = kv.Key,
                    BaseName = string.IsNullOrEmpty(baseName) ? "(group)" : baseName,
                    Category = members.Count > 0 ? members[0].Category : "?",
                    Members = members,
                    SuggestedKeeperId = suggested,
                    Differences = CompareMembers(doc, members)
                });
            }

            // Groups come out sorted by category without regard to case, and larger groups come
            // first within a category.
            return outList
                .OrderBy(g => g.Category, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(g => g.Members.Count)
                .ToList();
        }

        /// <summary>
        /// Merge: repoint every instance whose type is one of <paramref name="memberIds"/> to
        /// <paramref name="keeperId"/>, then delete the member types that are now unused AND have
        /// no other live dependents. One undo item.
        /// </summary>
        public static DupMergeResult Merge(Document doc, long keeperId, List<long> memberIds,
            Action<string, int, int> phase = null)
        {
            DupMergeResult res = new DupMergeResult();
            // A zero keeper id is treated as "none chosen"; the result keeps Success false.
            if (doc == null || keeperId == 0L || memberIds == null)
            {
                res.Message = "Nothing to merge.";
                return res;
            }

            // The conversion may give null or the invalid id, and either one stops the merge
            // before anything is touched.
            ElementId keeper = IdUtil.FromLong(keeperId);
            if (keeper == null || keeper == ElementId.InvalidElementId)
            {
                res.Message = "Keeper type not found.";
                return res;
            }

            // The set collapses repeated ids and drops the keeper. Example: keeper 10 with members
            // [10, 11, 11, 12] leaves {11, 12}.
            HashSet<long> memberSet = new HashSet<long>(memberIds);
            memberSet.Remove(keeperId);    /* never re-point the keeper onto itself */
            if (memberSet.Count == 0)
            {
                res.Message = "Nothing to merge - the keeper is the only type.";
                return res;
            }

            /* 1. Re-point every instance of a member type to the keeper. */
            Beat(phase, "Finding instances to repoint", 0, 0);
            // Targets are collected before any transaction starts. If the collector throws, the
            // empty catch keeps whatever was gathered so far.
            List<ElementId> toRepoint = new List<ElementId>();
            try
            {
                int scanned = 0;
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    // Progress ticks every 2048 elements with zero totals, since the element count
                    // is not known in advance.
                    if (++scanned % 2048 == 0)
                        Beat(phase, "Finding instances (" + scanned + " scanned)", 0, 0);
                    ElementId tid = null;
                    // Elements whose GetTypeId throws are treated as having no type and skipped.
                    try { tid = e.GetTypeId(); } catch { }
                    if (tid == null || tid == ElementId.InvalidElementId) continue;
                    if (memberSet.Contains(IdUtil.ToLong(tid))) toRepoint.Add(e.Id);
                }
            }
            catch { }

            int repointed = 0;
            int deleted = 0;
            int kept = 0;

            try
            {
                // Both transactions sit inside this group. If an exception escapes before
                // Assimilate, the group is disposed unfinished and Revit rolls it back.
                using (TransactionGroup g = new TransactionGroup(doc, "Model Doctor - Merge Duplicate Types"))
                {
                    g.Start();

                    /* Re-point in one transaction. */
                    using (Transaction t = new Transaction(doc, "Repoint instances"))
                    {
                        t.Start();
                        int idx = 0;
                        foreach (ElementId eid in toRepoint)
                        {
                            // Reports every 64th item and the last one. With 200 instances it
                            // reports at 64, 128, 192 and 200.
                            if (++idx % 64 == 0 || idx == toRepoint.Count)
                                Beat(phase, "Repointing instances", idx, toRepoint.Count);
                            try
                            {
                                Element el = doc.GetElement(eid);
                                // The element may no longer resolve; it is skipped without
                                // counting.
                                if (el == null) continue;
                                // An instance that refuses the change keeps its old type, so the
                                // recount below still sees that member as used and keeps it.
                                el.ChangeTypeId(keeper);
                                repointed++;
                            }
                            catch { /* one un-changeable instance, keep going */ }
                        }
                        // Committing before the recount makes the new type ids visible to the
                        // second collector pass.
                        t.Commit();
                    }

                    /* 2. Which member types are now empty? Single fresh count pass. */
                    Beat(phase, "Re-counting instances");
                    HashSet<long> stillUsed = new HashSet<long>();
                    // Uses a default token, so this recount cannot be cancelled halfway through a
                    // merge.
                    Dictionary<long, int> after = InstanceCounts(doc, phase, default(CancellationToken)) ?? new Dictionary<long, int>();
                    // Only the keys matter: any type id with at least one instance counts as still
                    // used.
                    foreach (KeyValuePair<long, int> kv in after) stillUsed.Add(kv.Key);

                    List<ElementId> empties = new List<ElementId>();
                    foreach (long mid in memberSet)
                    {
                        // Still used here covers members whose instances failed to repoint.
                        if (stillUsed.Contains(mid))
                        {
                            kept++;
                            continue;   /* still has instances */
                        }

                        ElementId mId = IdUtil.FromLong(mid);
                        // Ids that do not convert are skipped without adding to kept.
                        if (mId == null || mId == ElementId.InvalidElementId) continue;

                        /* Never remove if ANYTHING else still depends on it. */
                        if (HasExternalDependents(doc, mId))
                        {
                            // Anything besides the type itself depending on it, or a failed check,
                            // keeps the type.
                            kept++;
                            continue;
                        }

                        empties.Add(mId);
                    }

                    /* Workshared: only types we own */
                    empties = WorksharingGuard.FilterEditable(doc, empties, out int skippedOwnership);
                    // Types removed by the ownership filter are reported as kept.
                    kept += skippedOwnership;

                    /* 3. Delete the empties. */
                    using (Transaction t = new Transaction(doc, "Delete merged types"))
                    {
                        // The deletions run in a second transaction so that a single failing type
                        // cannot undo the repointing already committed inside the group.
                        t.Start();
                        int done = 0;
                        foreach (ElementId eid in empties)
                        {
                            Beat(phase, "Deleting emptied types", ++done, empties.Count);
                            // A delete that throws counts the type as kept and moves on to the
                            // next.
                            try
                            {
                                ICollection<ElementId> gone = doc.Delete(eid);
                                if (gone != null && gone.Count > 0) deleted++;
                            }
                            catch { kept++; }
                        }
                        t.Commit();
                    }

                    // Assimilate folds both inner transactions into one undo entry under the
                    // group's name.
                    g.Assimilate();
                }
            }
            catch (Exception ex)
            {
                // Counts are not copied into the result on failure, so they stay zero.
                res.Message = "Merge failed: " + ex.Message;
                return res;
            }

            // The audit log is written only when something was deleted, and any logging exception
            // is swallowed.
            try { if (deleted > 0) FixAuditLog.Append(doc.Title, "Merge duplicate types", deleted); }
            catch { /* never escalate from a log write */ }

            res.Success = true;
            res.Repointed = repointed;
            res.DeletedTypes = deleted;
            res.Skipped = kept;
            // Example: 12 repointed, 2 deleted, 1 kept gives "Repointed 12 instance(s); removed 2
            // duplicate type(s) (1 kept - still in use or locked)."
            res.Message = "Repointed " + repointed + " instance(s); removed " + deleted
                + " duplicate type(s)" + (kept > 0 ? " (" + kept + " kept - still in use or locked)" : "") + ".";
            return res;
        }

        /// <summary>
        /// True when something other than the element itself still depends on it. The element's
        /// own GetDependentElements list includes itself, hence the "more than just me" test.
        /// </summary>
        internal static bool HasExternalDependents(Document doc, ElementId id)
        {
            try
            {
                Element el = doc.GetElement(id);
                // An element that cannot be found counts as having dependents, so callers leave it
                // alone.
                if (el == null) return true;
                // A null filter asks for every dependent. The list includes the element itself, so
                // only a count above one means something else depends on it.
                ICollection<ElementId> deps = el.GetDependentElements(null);
                return deps != null && deps.Count > 1;
            }
            catch { return true; }
        }

        /* ---------------------- metadata ---------------------- */

        /// <summary>
        /// Instance count per type id (element-type id -> count), one collector pass adding a
        /// Beat tick every 2048 elements. Returns null when the user cancels mid-pass.
        /// </summary>
        private static Dictionary<long, int> InstanceCounts(Document doc, Action<string, int, int> phase = null,
            CancellationToken token = default)
        {
            // Keys are type ids as longs, and each value is the number of non-type elements whose
            // GetTypeId returns that id.
            Dictionary<long, int> dict = new Dictionary<long, int>();
            try
            {
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    // Cancellation is checked for every element, and returning null tells the
                    // caller the dictionary is incomplete.
                    if (token.IsCancellationRequested) return null;
                    n++;
                    // Sends only a label, with done and total left at zero.
                    if (n % 2048 == 0) Beat(phase, "Counting instances (" + n + " so far)" );
                    ElementId tid = null;
                    try { tid = e.GetTypeId(); } catch { }
                    if (tid == null || tid == ElementId.InvalidElementId) continue;
                    long key = IdUtil.ToLong(tid);
                    int cur;
                    if (!dict.TryGetValue(key, out cur)) cur = 0;
                    dict[key] = cur + 1;
                }
            }
            catch { }
            // A collector failure is swallowed and returns the partial counts gathered up to that
            // point.
            return dict;
        }

        private static void Beat(Action<string, int, int> phase, string label, int done = 0, int total = 0)
        {
            // Progress is optional, and a throwing callback is swallowed so a UI error cannot
            // abort a scan or merge.
            if (phase == null) return;
            try { phase(label, done, total); } catch { }
        }

        /// <summary>
        /// Parameter values that differ across group members. Caller passes the members in
        /// group order; a parameter is reported when 2+ distinct values exist. Values are
        /// rendered Revit-style (AsValueString first, storage-type fallback).
        /// </summary>
        private static List<DupParamDiff> CompareMembers(Document doc, List<DupType> members)
        {
            List<DupParamDiff> diffs = new List<DupParamDiff>();
            // Fewer than two members leaves nothing to compare, so the list is empty.
            if (doc == null || members == null || members.Count < 2) return diffs;

            /* name => values[member index], '' for missing */
            Dictionary<string, string[]> byName = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Each name maps to an array indexed by member position. A member whose element cannot
            // be loaded contributes nothing, so its slot stays "" for every name.
            for (int m = 0; m < members.Count; m++)
            {
                Element el;
                try { el = doc.GetElement(IdUtil.FromLong(members[m].Id)); }
                catch { continue; }
                if (el == null) continue;

                foreach (Parameter p in Params(el))
                {
                    string pname = SafeStr(() => p.Definition == null ? null : p.Definition.Name);
                    if (string.IsNullOrEmpty(pname)) continue;
                    if (IsIdentityParam(pname)) continue;

                    string[] arr;
                    if (!byName.TryGetValue(pname, out arr))
                    {
                        // Arrays are created on first sight of a name and prefilled with "". A
                        // parameter present on only some members therefore reads as "" elsewhere
                        // and counts as a difference. Example: a parameter only on member 0 with
                        // "12" gives ["12", ""] and is reported.
                        arr = new string[members.Count];
                        for (int i = 0; i < arr.Length; i++) arr[i] = "";
                        byName[pname] = arr;
                    }
                    // If one element has two parameters with the same definition name, the later
                    // one overwrites the earlier.
                    arr[m] = ValueOf(p);
                }
            }

            foreach (KeyValuePair<string, string[]> kv in byName)
            {
                string[] vals = kv.Value;
                bool differ = false;
                // Every value is compared ordinally against the first member's value, so any
                // mismatch marks the name.
                for (int i = 1; i < vals.Length; i++)
                    if (!string.Equals(vals[i], vals[0], StringComparison.Ordinal)) { differ = true; break; }
                if (!differ) continue;
                // Values stay in member order, which is the sorted order Analyze passes in.
                diffs.Add(new DupParamDiff { Name = kv.Key, Values = vals.ToList() });
            }

            return diffs
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IEnumerable<Parameter> Params(Element el)
        {
            // Materializing inside the try means an enumeration failure yields an empty list, not
            // an exception in the caller.
            try { return el.Parameters != null ? el.Parameters.Cast<Parameter>().ToList() : new List<Parameter>(); }
            catch { return new List<Parameter>(); }
        }

        /// <summary>Type identity params - excluded from difference reporting.</summary>
        private static bool IsIdentityParam(string name)
        {
            // Matches these four names without regard to case.
            return string.Equals(name, "Type Name", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Family Name", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Family and Type", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Type Id", StringComparison.OrdinalIgnoreCase);
        }

        private static string ValueOf(Parameter p)
        {
            try
            {
                // A parameter without a value renders as "", the same as a missing parameter.
                if (p == null || !p.HasValue) return "";
                // The display string is tried first; the raw storage value is used only when it is
                // empty.
                string vs = p.AsValueString();
                if (!string.IsNullOrEmpty(vs)) return vs;
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // Up to six decimals with trailing zeros dropped: 2.5 gives "2.5" and 1/3
                    // gives "0.333333", formatted in the current culture.
                    case StorageType.Double: return p.AsDouble().ToString("0.######");
                    // Element id values render as their long number.
                    case StorageType.ElementId: return IdUtil.ToLong(p.AsElementId()).ToString();
                }
            }
            catch { }
            // Exceptions and storage types outside the four cases fall through to "".
            return "";
        }

        private static string SafeStr(Func<string> f)
        {
            // Any exception from the getter becomes null, which callers replace with their own
            // placeholder.
            try { return f(); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Fix action for the duplicate-types diagnostic: deletes only the unused
    /// numbered-suffix copies.
    /// </summary>
    public sealed class DuplicateTypesPurgeFix : IFixAction, IFixPreviewProbe
    {
        /// <summary>
        /// Shown as the safety note in both preview variants.
        /// </summary>
        private const string Note = "Deletes only the numbered-suffix duplicate types that have NO instances placed and nothing "
            + "else depending on them. Used types and the clean base name are always kept. Undo with Ctrl+Z.";

        public string DiagnosticId { get { return "duplicate_types"; } }
        public string Title { get { return "Delete unused duplicate types"; } }
        public string ButtonText { get { return "Delete unused"; } }

        /// <summary>
        /// Offered only for a supported diagnostic with no error and at least one counted item.
        /// </summary>
        public bool IsAvailable(Diagnostic d)
        {
            return d != null && d.Supported && !d.HasError && d.Count > 0;
        }

        /// <summary>
        /// Built from the diagnostic alone without touching the document, so its count may differ
        /// from what Apply will delete.
        /// </summary>
        public FixPreview BuildPreview(Diagnostic d)
        {
            FixPreview p = new FixPreview
            {
                Title = "Delete Unused Duplicates",
                AffectedCount = d != null ? d.Count : 0,
                IsDestructive = true,
                SafetyNote = Note,
                ApplyButtonText = "Delete & Re-scan",
                Summary = "Unused 'X (1)' / 'X 2' style duplicate types will be deleted."
            };
            if (d != null && d.Breakdown != null)
            {
                // Shows at most the first 20 breakdown rows.
                foreach (Breakdown b in d.Breakdown.Take(20))
                    p.Lines.Add(b.Label + "    " + b.Count);
            }
            return p;
        }

        /// <summary>
        /// Computes the real targets from the document, so the count matches what Apply would
        /// select right now.
        /// </summary>
        public FixPreview BuildLivePreview(Diagnostic d, ScanContext ctx)
        {
            List<string> names = new List<string>();
            List<ElementId> targets = Targets(ctx == null ? null : ctx.Doc, names);
            FixPreview p = new FixPreview
            {
                Title = "Delete Unused Duplicates",
                AffectedCount = targets.Count,
                IsDestructive = true,
                SafetyNote = Note,
                ApplyButtonText = "Delete & Re-scan",
                Summary = targets.Count == 0
                    ? "Nothing to delete - every duplicate variant is either in use or referenced elsewhere."
                    : targets.Count + " unused duplicate type(s) will be deleted."
            };
            foreach (string nm in names.Take(30)) p.Lines.Add(nm);
            // Example: 45 names give 30 lines plus "+ 15 more...".
            if (names.Count > 30) p.Lines.Add("+ " + (names.Count - 30) + " more...");
            return p;
        }

        /// <summary>
        /// Types safe to delete: numbered-suffix copies, zero instances, no external dependents,
        /// never a group's clean base name. Shared by preview and Apply.
        /// </summary>
        private static List<ElementId> Targets(Document doc, List<string> namesOut)
        {
            List<ElementId> list = new List<ElementId>();
            if (doc == null) return list;

            /* type ids that have instances */
            HashSet<long> used = new HashSet<long>();
            // Collects every type id that has at least one non-type element placed.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    ElementId tid = e.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId)
                        used.Add(IdUtil.ToLong(tid));
                }
                catch { }
            }

            // Runs without progress or cancellation; exceptions reach the caller, and Apply
            // catches them.
            Dictionary<string, List<Element>> groups = DuplicateTypeRules.GroupAllTypes(doc, null, default(CancellationToken));
            foreach (KeyValuePair<string, List<Element>> kv in groups)
            {
                string baseName;
                if (!DuplicateTypeRules.IsRealDuplicateGroup(kv.Value, out baseName)) continue;

                foreach (Element ty in kv.Value)
                {
                    string nm = SafeStr(() => ty.Name) ?? "";
                    // Names without a copy suffix, such as a group's base name, are never targets.
                    if (!DuplicateTypeRules.HasCopySuffix(nm)) continue;      /* never base names */
                    if (used.Contains(IdUtil.ToLong(ty.Id))) continue;        /* in use */
                    // Types that anything else depends on, or that fail the check, are skipped.
                    if (DuplicateManagerEngine.HasExternalDependents(doc, ty.Id)) continue;

                    list.Add(ty.Id);
                    // Apply passes null because it needs only the ids.
                    if (namesOut != null)
                        namesOut.Add((SafeStr(() => ty.Category == null ? null : ty.Category.Name) ?? "?")
                                     + "    " + nm);
                }
            }
            return list;
        }

        public FixResult Apply(ScanContext ctx)
        {
            FixResult res = new FixResult();
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null)
            {
                res.Message = "No active document.";
                return res;
            }

            List<ElementId> targets;
            // Any selection failure becomes the message, and Success stays false.
            try { targets = Targets(doc, null); }
            catch (Exception ex) { res.Message = ex.Message; return res; }

            if (targets.Count == 0)
            {
                // Finding nothing to delete still counts as success.
                res.Success = true;
                res.Message = "No unused duplicate types to delete (all are in use).";
                return res;
            }

            int skippedOwnership;
            // Targets owned by other users are removed here and reported as skipped.
            List<ElementId> editable = WorksharingGuard.FilterEditable(doc, targets, out skippedOwnership);
            if (editable.Count == 0)
            {
                res.Success = true;
                res.Message = "Nothing deletable (all owned by other users).";
                return res;
            }

            int deleted = 0;
            try
            {
                // A single Delete call carries all editable ids. If it throws, Commit is skipped
                // and the disposed transaction rolls back, so nothing is deleted.
                using (Transaction t = new Transaction(doc, "Model Doctor - Delete Unused Duplicate Types"))
                {
                    t.Start();
                    ICollection<ElementId> gone = doc.Delete(editable);
                    // Delete returns every removed id, including cascaded dependents, so this can
                    // exceed the target count.
                    deleted = gone != null ? gone.Count : 0;
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                res.Message = "Delete failed: " + ex.Message;
                return res;
            }

            res.Success = true;
            // The affected count is the number of targeted types, not the cascaded total.
            res.AffectedCount = editable.Count;
            res.SkippedCount = skippedOwnership;
            // Example: 5 editable, 8 ids returned, 2 skipped gives "Deleted 5 unused duplicate
            // type(s) (8 elements total incl. dependents) (2 skipped)."
            res.Message = "Deleted " + editable.Count + " unused duplicate type(s)"
                + (deleted > editable.Count ? " (" + deleted + " elements total incl. dependents)" : "")
                + (skippedOwnership > 0 ? " (" + skippedOwnership + " skipped)" : "") + ".";
            return res;
        }

        private static string SafeStr(Func<string> f)
        {
            // Same swallow-to-null behaviour as the engine's private helper, which this class
            // cannot call.
            try { return f(); }
            catch { return null; }
        }
    }
}
