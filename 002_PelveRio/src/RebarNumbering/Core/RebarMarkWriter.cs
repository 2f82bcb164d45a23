/*
 * Writes rebar marks, assignment labels and computed quantities onto Revit rebar elements, and
 * creates the project parameters those writes depend on. The write methods take element ids as
 * longs, resolve them through IdUtil.FromLong, set parameters element by element inside one named
 * Transaction, tally outcomes in a small result object and turn a thrown exception into its Error
 * text. Parameters are provisioned through CreateRebarParam, which binds a ParameterEntry to the
 * Structural Rebar category in its own transaction, so it has to run before, not inside, another
 * open transaction. Binding checks scan the document's ParameterBindings by name, ignoring case. A
 * static set remembers which documents have already had RN_RebarSide rebound during this session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelveRio.RebarNumbering.Core
{
    /// <summary>
    /// Writes the reinforcement mark back to the model. Two storage modes:
    ///  • BuiltIn — the instance Mark parameter (no parameter to create).
    ///  • SharedParameter — the "RN_RebarMark" project parameter, which is
    ///    created and bound to the Structural Rebar category on demand.
    /// </summary>
    public static class RebarMarkWriter
    {
        /// <summary>
        /// Parameter names are what LookupParameter and IsParamBound match on, so renaming one
        /// makes existing bindings in saved projects invisible to this code.
        /// </summary>
        public const string SharedParamName = "RN_RebarMark";
        public const string AssignmentParamName = "RN_RebarAssignment";
        public const string GroupParamName = "RN_RebarGroup";
        public const string ProjectBucket = "Whole Project";
        /// <summary>
        /// Fixed GUIDs go into the ParameterEntry passed to ProjectParamService, so each parameter
        /// is created with the same identity every time it is provisioned.
        /// </summary>
        private static readonly Guid SharedParamGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8B11");
        private static readonly Guid AssignmentParamGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8B12");
        private static readonly Guid GroupParamGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8B13");

        /// <summary>
        /// Outcome of Apply. Written and Skipped count Set attempts per id per row, so an id listed
        /// in two rows is counted twice.
        /// </summary>
        public class WriteResult
        {
            public int Written;
            public int Skipped;
            public int Cleared;   // bars pulled OUT of the selection, mark blanked
            public bool ParamCreated;
            public string Error;
            /// <summary>
            /// Success is defined purely as an empty Error, so counts stay meaningful even when Ok
            /// is false.
            /// </summary>
            public bool Ok { get { return string.IsNullOrEmpty(Error); } }
        }

        /// <summary>Silent failures preprocessor: lets every failure
        /// continue without showing a dialog.</summary>
        private class WarningSwallower : IFailuresPreprocessor
        {
            /// <summary>
            /// Returns Continue for every failure without inspecting, deleting or resolving any of
            /// them.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Write marks on the active MarkStorage. The caller decides
        /// which rows to pass.</summary>
        public static WriteResult Apply(
            Document doc,
            IList<PelveRio.RebarNumbering.Models.RebarMarkRow> rows,
            PelveRio.RebarNumbering.Models.RebarNumberingOptions opt,
            IList<long> ungroupedIds = null)
        {
            var result = new WriteResult();
            // Returns before any parameter is created or any transaction opened, so an empty scan
            // leaves the model untouched.
            if (doc == null || rows == null || rows.Count == 0)
            {
                result.Error = "Nothing to write — scan first.";
                return result;
            }

            // The shared parameter has to be created first because CreateSharedParam opens and
            // commits its own transaction, and a second transaction cannot be started while tx is
            // open.
            if (opt.Storage == PelveRio.RebarNumbering.Models.MarkStorage.SharedParameter
                && !IsParamBound(doc, SharedParamName))
            {
                string err;
                // On failure nothing is written and ParamCreated stays false; on success the
                // binding is committed even if the marking transaction later fails.
                if (!CreateSharedParam(doc, out err))
                {
                    result.Error = "Could not create the " + SharedParamName + " shared parameter: " + err;
                    return result;
                }
                result.ParamCreated = true;
            }

            // An exception anywhere inside leaves tx uncommitted when the using block disposes it,
            // and only the message reaches the caller through Error.
            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Rebar Numbering"))
                {
                    tx.Start();
                    // Silent, content-free preprocessor; SetClearAfterRollback
                    // prevents the failure dialog from blocking the run.
                    var fho = tx.GetFailureHandlingOptions();
                    // Non-modal handling together with the swallowing preprocessor keeps warnings
                    // raised by the Set calls from stopping the run for user input.
                    fho.SetForcedModalHandling(false);
                    fho.SetFailuresPreprocessor(new WarningSwallower());
                    fho.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fho);
                    // Union of ids that WILL receive a fresh non-empty mark on
                    // this Apply — a bar both a shape group and an "Other
                    // Rebars" bucket claimed appears in two rows' ElementIds;
                    // whichever row writes first must not have its mark blanked
                    // by the other row's later Written==0 clear path.
                    var willBeWritten = new HashSet<long>();
                    // Every id from every non-null row is collected, including rows whose Mark is
                    // empty and are skipped later, so none of them is counted as Cleared.
                    foreach (var row in rows)
                    {
                        if (row == null || row.ElementIds == null) continue;
                        foreach (var id in row.ElementIds) willBeWritten.Add(id);
                    }
                    // In RenumberAll mode, blank ALL marks (the full ungrouped bucket
                    // too) inside this same tx BEFORE writing, so the preview's
                    // reallocation is what Apply actually commits and no stale
                    // marks stay on bars the next scan classifies as ungrouped.
                    if (opt.Mode == PelveRio.RebarNumbering.Models.NumberingMode.RenumberAll)
                    {
                        // Example: rows hold ids 1 and 2, ungroupedIds holds 5 and 6. All four are
                        // blanked if they carry a mark, Cleared counts only 5 and 6, and the write
                        // loop then stamps new marks on 1 and 2.
                        var clearAll = new HashSet<long>(willBeWritten);
                        if (ungroupedIds != null)
                        {
                            foreach (var id in ungroupedIds) clearAll.Add(id);
                        }
                        foreach (var lid in clearAll)
                        {
                            var e = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(lid));
                            if (e == null) continue;
                            // The same storage switch as the write loop, so clearing always
                            // targets the parameter that will be written next.
                            var pEx = opt.Storage == PelveRio.RebarNumbering.Models.MarkStorage.SharedParameter
                                ? e.LookupParameter(SharedParamName)
                                : e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            if (pEx == null || pEx.IsReadOnly || pEx.StorageType != StorageType.String) continue;
                            // Already-empty values are not touched, which keeps Cleared limited to
                            // bars that actually lost a mark.
                            if (string.IsNullOrEmpty(pEx.AsString())) continue;
                            // Blanking an id that is about to be rewritten is still required,
                            // because a row with an empty Mark would otherwise leave its old value
                            // in place.
                            if (pEx.Set(string.Empty) && !willBeWritten.Contains(lid)) result.Cleared++;
                        }
                    }
                    foreach (var row in rows)
                    {
                        // Rows with no Mark write nothing, so in modes other than RenumberAll
                        // their bars keep whatever mark they already had.
                        if (row == null || string.IsNullOrEmpty(row.Mark) || row.ElementIds == null) continue;
                        foreach (var longId in row.ElementIds)
                        {
                            var el = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(longId));
                            // A stale id whose element has been deleted since the scan counts as
                            // skipped rather than failing the run.
                            if (el == null) { result.Skipped++; continue; }
                            var p = opt.Storage == PelveRio.RebarNumbering.Models.MarkStorage.SharedParameter
                                ? el.LookupParameter(SharedParamName)
                                : el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            // Read-only parameters, for example marks driven by another element,
                            // and non-string storage are skipped instead of throwing on Set.
                            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                            { result.Skipped++; continue; }
                            // When an id appears in two rows the later row's mark overwrites the
                            // earlier one inside this transaction.
                            if (p.Set(row.Mark)) result.Written++; else result.Skipped++;
                        }
                    }
                    // Clearing and writing share this one commit, so undo restores the previous
                    // marks in a single step.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Counts gathered before the exception stay in the result although the transaction
                // was not committed.
                result.Error = ex.Message;
            }
            return result;
        }

        // ==================================================================
        #region Assignment (VELMETIX-owned column — NEVER the Mark)
        // ==================================================================

        public class AssignResult
        {
            /// <summary>
            /// Written counts successful Set calls, including ones that stored an empty string.
            /// </summary>
            public int Written;
            public int Skipped;
            /// <summary>
            /// Subset of Written where the stored value was non-empty; AssignBucket never raises
            /// it.
            /// </summary>
            public int NonEmpty;
            public string Error;
            public bool Ok { get { return string.IsNullOrEmpty(Error); } }
        }

        /// <summary>Assign every rebar in <paramref name="ids"/> to the host
        /// it sits inside (<see cref="Rebar.GetHostId"/>) — the
        /// \"per-element assignment by host\" basis. Elements whose host is
        /// invalid/deleted get an empty assignment value.</summary>
        public static AssignResult AssignByHost(Document doc, IList<long> ids)
        {
            // Each Assign and Sync method refuses to run without the RN_RebarAssignment binding,
            // since LookupParameter would return null for every element.
            var result = new AssignResult();
            if (doc == null || ids == null || ids.Count == 0)
            {
                result.Error = "No rebars in scope to assign.";
                return result;
            }
            if (!IsAssignmentParamBound(doc))
            {
                result.Error = "Add the RN_RebarAssignment parameter first.";
                return result;
            }

            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Assign Rebar by Host"))
                {
                    tx.Start();
                    foreach (var longId in ids)
                    {
                        var el = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(longId));
                        if (el == null) { result.Skipped++; continue; }
                        // The label is computed before the parameter check, so HostLabel runs even
                        // for elements that are skipped afterwards.
                        string label = HostLabel(doc, el);
                        var p = el.LookupParameter(AssignmentParamName);
                        if (p == null || p.StorageType != StorageType.String)
                        { result.Skipped++; continue; }
                        // Set() can THROW (read-only/hosted rebar); one bad
                        // element must not abort the whole tx.
                        try
                        {
                            // An empty label still counts as Written, because unhosted bars
                            // deliberately have their assignment cleared.
                            if (p.Set(label)) { result.Written++; if (label.Length > 0) result.NonEmpty++; }
                            else result.Skipped++;
                        }
                        catch { result.Skipped++; }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>Resolve the host an element is placed in into a short,
        /// human label (host element\'s Mark param if it has one, else the
        /// category name and element id). Empty string when the element isn\'t hosted at all.</summary>
        private static string HostLabel(Document doc, Element rebar)
        {
            try
            {
                // Elements that are not Rebar get an invalid host id and therefore an empty label.
                var rb = rebar as Rebar;
                var hostId = rb != null ? rb.GetHostId() : ElementId.InvalidElementId;
                // Covers both a bar with no host and GetHostId returning null.
                if (hostId == null || hostId == ElementId.InvalidElementId) return string.Empty;
                var host = doc.GetElement(hostId);
                if (host == null) return string.Empty;

                // Prefer the host element\'s Mark param when it has one — a
                // human-assigned host label beats a raw element id.
                var mark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // Only a non-blank string Mark is used, trimmed. A host whose Mark is "C1 " yields
                // "C1".
                if (mark != null && mark.StorageType == StorageType.String)
                {
                    var t = mark.AsString();
                    if (!string.IsNullOrWhiteSpace(t)) return t.Trim();
                }
                // Fallback example: an unmarked host in a category named "Walls" with id 4521
                // yields "Walls 4521"; a host with no category yields "Host 4521".
                return host.Category != null ? host.Category.Name + " " + PelveRio.Core.Utils.IdUtil.ToLong(host.Id) : "Host " + PelveRio.Core.Utils.IdUtil.ToLong(host.Id);
            }
            catch { return string.Empty; }
        }

        /// <summary>Copy each rebar\'s current <paramref name="sourceParamName"/>
        /// value into the tool-owned assignment column — the tab\'s "Sync these
        /// fields with Assignment" action. Writes ONLY the assignment column;
        /// the source parameter is NEVER modified. An element that doesn't
        /// carry the chosen source parameter gets an empty assignment value.</summary>
        public static AssignResult SyncAssignment(Document doc, IList<long> ids, string sourceParamName)
        {
            // The source parameter is only read and the assignment column is the only thing
            // written, so running the sync repeatedly gives the same result.
            var result = new AssignResult();
            if (doc == null || ids == null || ids.Count == 0)
            {
                result.Error = "No rebars in scope to sync.";
                return result;
            }
            // A blank source name is rejected up front, since LookupParameter would miss on every
            // element and blank every assignment.
            if (string.IsNullOrWhiteSpace(sourceParamName))
            {
                result.Error = "No source parameter selected.";
                return result;
            }
            if (!IsAssignmentParamBound(doc))
            {
                result.Error = "Add the RN_RebarAssignment parameter first.";
                return result;
            }

            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Sync Rebar Assignment"))
                {
                    tx.Start();
                    foreach (var longId in ids)
                    {
                        var el = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(longId));
                        if (el == null) { result.Skipped++; continue; }

                        // Lookup is by name, so the first parameter on the element with that name
                        // supplies the value.
                        var src = el.LookupParameter(sourceParamName);
                        string value = (src != null && src.StorageType == StorageType.String)
                            ? (src.AsString() ?? string.Empty)
                            : string.Empty;
                        // Trimming makes a whitespace-only source value count as empty, so it is
                        // not added to NonEmpty.
                        value = value.Trim();

                        var p = el.LookupParameter(AssignmentParamName);
                        if (p == null || p.StorageType != StorageType.String)
                        { result.Skipped++; continue; }
                        // Set() can THROW (read-only/hosted rebar); one bad
                        // element must not abort the whole tx.
                        try
                        {
                            // A non-string source, such as a number or an id, is written as an
                            // empty value rather than converted.
                            if (p.Set(value)) { result.Written++; if (value.Length > 0) result.NonEmpty++; }
                            else result.Skipped++;
                        }
                        catch { result.Skipped++; }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>Assign every rebar in <paramref name="ids"/> to an
        /// EXPLICIT bucket label — what "Assign now" applies. The caller
        /// supplies the target bucket directly.</summary>
        public static AssignResult AssignBucket(Document doc, IList<long> ids, string value)
        {
            var result = new AssignResult();
            if (doc == null || ids == null || ids.Count == 0)
            {
                result.Error = "No rebars in scope to assign.";
                return result;
            }
            if (!IsAssignmentParamBound(doc))
            {
                result.Error = "Add the RN_RebarAssignment parameter first.";
                return result;
            }
            // A null label becomes an empty string, so passing null clears the assignment on every
            // element in scope.
            string bucket = value ?? string.Empty;

            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Assign Rebar Bucket"))
                {
                    tx.Start();
                    foreach (var longId in ids)
                    {
                        var el = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(longId));
                        if (el == null) { result.Skipped++; continue; }
                        var p = el.LookupParameter(AssignmentParamName);
                        if (p == null || p.StorageType != StorageType.String)
                        { result.Skipped++; continue; }
                        // Set() can THROW (read-only/hosted rebar); one bad
                        // element must not abort the whole tx.
                        try
                        {
                            // NonEmpty is not updated here; callers read Written only.
                            if (p.Set(bucket)) result.Written++; else result.Skipped++;
                        }
                        catch { result.Skipped++; }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }
        #endregion

        // ==================================================================
        #region Binding plumbing
        // ==================================================================

        public static bool IsAssignmentParamBound(Document doc)
        {
            // Every binding probe delegates to IsParamBound, so they all share its name-only,
            // case-insensitive match.
            return IsParamBound(doc, AssignmentParamName);
        }

        public static bool IsGroupParamBound(Document doc)
        {
            return IsParamBound(doc, GroupParamName);
        }

        public static bool IsMarkParamBound(Document doc)
        {
            return IsParamBound(doc, SharedParamName);
        }

        /// <summary>Create + bind the RN_RebarMark parameter
        /// (public wrapper so the Write Marks tab can provision it on demand).</summary>
        public static bool EnsureMarkParam(Document doc, out string error)
        {
            // Creates even when the parameter is already bound; callers that may repeat should
            // check IsMarkParamBound first.
            return CreateSharedParam(doc, out error);
        }

        /// <summary>Create + bind the RN_RebarAssignment parameter (a
        /// parameter separate from Structural Rebar Mark),
        /// so the Scan tab can ask before writing anything.</summary>
        public static bool EnsureAssignmentParam(Document doc, out string error)
        {
            // Created as not user-modifiable, so only this tool is expected to fill the assignment
            // column.
            return CreateRebarParam(doc, AssignmentParamName, AssignmentParamGuid, userModifiable: false,
                group: "Identity Data", description: "VELMETIX rebar assignment bucket (tool-managed)",
                error: out error);
        }

        /// <summary>Create + bind the RN_RebarGroup parameter — the
        /// editable value the user types once per named bar to link them
        /// across shapes (e.g. \"Column A\" matching L-01 and L-06).</summary>
        public static bool EnsureGroupParam(Document doc, out string error)
        {
            // User-modifiable, unlike the assignment column, because people enter these values by
            // hand.
            return CreateRebarParam(doc, GroupParamName, GroupParamGuid, userModifiable: true,
                group: "Identity Data", description: "VELMETIX rebar group (user-defined assignment value)",
                error: out error);
        }

        /// <summary>Passive probe — does <paramref name="doc"/> already bind
        /// the RN_RebarSide parameter? Unlike
        /// <see cref="EnsureSideParamEditable"/> this never creates or
        /// rebinds anything.</summary>
        public static bool IsSideParamBound(Document doc)
        {
            return IsParamBound(doc, SideParam);
        }

        /// <summary>Create + bind the RN_RebarSide parameter — the
        /// editable face + layer code.</summary>
        public static bool EnsureSideParam(Document doc, out string error)
        {
            // Unconditional create; EnsureSideParamEditable decides whether provisioning or
            // rebinding is needed.
            return CreateRebarParam(doc, SideParam, SideGuid, userModifiable: true,
                group: "Identity Data", description: "Rebar face + layer code (editable)",
                error: out error);
        }

        /// <summary>
        /// Ensure <c>RN_RebarSide</c> is bound and editable. When unbound it
        /// is provisioned; when already bound it is rebound at most ONCE per
        /// document session (existing values preserved) to recover from a
        /// stale binding.
        /// </summary>
        public static bool EnsureSideParamEditable(Document doc, out string error)
        {
            // Safe to call repeatedly: the first call on a bound document rebinds, later calls
            // with the same signature return at once.
            error = null;
            if (doc == null) { error = "No document."; return false; }

            if (!IsSideParamBound(doc))
                return EnsureSideParam(doc, out error);   // unbound → provision

            // Already bound: rebind at most once per document session.
            string sig = (doc.PathName ?? "") + "|" + doc.GetHashCode();
            // The set is static and never cleared here, so the gate lasts as long as the loaded
            // assembly.
            if (_sideEditableEnsured.Contains(sig)) return true;   // once-per-session gate

            // A document is only marked done after a successful rebind, so a failed attempt is
            // retried on the next call.
            if (RebindSideParamEditable(doc, out error))
            {
                _sideEditableEnsured.Add(sig);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebind RN_RebarSide: save the existing per-bar values, remove the
        /// current binding (in its own tx), recreate the parameter, then
        /// restore the saved values.
        /// </summary>
        private static bool RebindSideParamEditable(Document doc, out string error)
        {
            error = null;
            try
            {
                // 1) Preserve existing per-bar Side values keyed by element id.
                var saved = new Dictionary<ElementId, string>();
                // The snapshot covers every rebar instance in the document, not just a selection,
                // because dropping the binding affects all of them.
                var rbCol = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rebar)
                    .WhereElementIsNotElementType();
                foreach (Element e in rbCol)
                {
                    var p = e.LookupParameter(SideParam);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    string v = p.AsString();
                    // Empty values are left out; after the rebind those bars simply have an empty
                    // parameter.
                    if (!string.IsNullOrEmpty(v)) saved[e.Id] = v;
                }

                // 2) Remove the existing binding in its own transaction so the
                //    rebind starts clean.
                var existing = FindBoundDefinition(doc, SideParam);
                // The old binding is removed in a transaction that is committed before
                // CreateRebarParam opens its own, since transactions cannot nest.
                if (existing != null)
                {
                    using (var tx = new Transaction(doc, "VELMETIX Unbind RN_RebarSide"))
                    {
                        tx.Start();
                        // A failed Remove is ignored and creation is still attempted on the
                        // existing binding.
                        try { doc.ParameterBindings.Remove(existing); } catch { }
                        tx.Commit();
                    }
                }

                // 3) Bind the parameter fresh.
                if (!CreateRebarParam(doc, SideParam, SideGuid, userModifiable: true,
                        group: "Identity Data", description: "Rebar face + layer code (editable)",
                        error: out error))
                    return false;

                // 4) Restore preserved values.
                if (saved.Count > 0)
                {
                    using (var tx = new Transaction(doc, "VELMETIX Restore RN_RebarSide"))
                    {
                        tx.Start();
                        foreach (var kv in saved)
                        {
                            // Restoring by ElementId relies on the bars still existing; ids that
                            // now resolve to nothing or to a read-only parameter are skipped
                            // silently.
                            var el2 = doc.GetElement(kv.Key);
                            var p2 = el2 == null ? null : el2.LookupParameter(SideParam);
                            if (p2 != null && !p2.IsReadOnly && p2.StorageType == StorageType.String)
                                p2.Set(kv.Value);
                        }
                        tx.Commit();
                    }
                }
                // Returns true even when some restored values failed to set, because their Set
                // results are not checked.
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Returns the Definition key of the first binding whose name matches ignoring case, or
        /// null when none matches or enumeration throws.
        /// </summary>
        private static Definition FindBoundDefinition(Document doc, string name)
        {
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    var d = it.Key;
                    if (d == null || d.Name == null) continue;
                    if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }
            catch { /* enumeration failed — no existing binding */ }
            return null;
        }

        /// <summary>
        /// Identity handed to CreateRebarParam for RN_RebarSide by provisioning, rebinding and
        /// EnsureNamedParam alike.
        /// </summary>
        private static readonly Guid SideGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8D11");
        /// <summary>
        /// Keys are the path|hash signatures built in EnsureSideParamEditable.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _sideEditableEnsured =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Create + bind the RN_RebarMark parameter.
        /// </summary>
        private static bool CreateSharedParam(Document doc, out string error)
        {
            // Used by Apply on demand and by EnsureMarkParam; the mark column is user-modifiable
            // so people can still edit marks by hand.
            return CreateRebarParam(doc, SharedParamName, SharedParamGuid, userModifiable: true,
                group: "Identity Data", description: "VELMETIX rebar position mark",
                error: out error);
        }

        /// <summary>
        /// Builds a ParameterEntry and binds it to the Structural Rebar category only. dataType is
        /// passed through as a string such as "Text", "Mass" or "Integer", and isInstance false
        /// makes it a type parameter.
        /// </summary>
        private static bool CreateRebarParam(Document doc, string name, Guid guid,
            bool userModifiable, string group, string description, out string error,
            string dataType = "Text", bool isInstance = true)
        {
            error = null;
            try
            {
                // A document without the rebar category, such as a family document of another
                // kind, fails here before any transaction is opened.
                var rebarCat = Category.GetCategory(doc, BuiltInCategory.OST_Rebar);
                if (rebarCat == null) { error = "Structural Rebar category is not available in this document."; return false; }

                var spec = new PelveRio.DataBuild.Models.ParameterEntry
                {
                    Name = name,
                    Guid = guid,
                    ParameterType = dataType,
                    IsInstance = isInstance,
                    GroupUnder = group,
                    Visible = true,
                    UserModifiable = userModifiable,
                    Description = description
                };
                // Exactly one category, so the parameter shows up only on rebar elements and rebar
                // types.
                var cats = new List<ElementId> { rebarCat.Id };
                bool ok;
                using (var tx = new Transaction(doc, "VELMETIX Create " + name))
                {
                    tx.Start();
                    // error is filled by the service, and the return value decides whether the
                    // transaction is kept.
                    ok = PelveRio.DataBuild.Core.ProjectParamService.CreateProjectParameter(
                        doc, spec, cats, out error);
                    // Rolling back on failure leaves no partially created definition or binding
                    // behind.
                    if (ok) tx.Commit();
                    else tx.RollBack();
                }
                // error holds the service's message on failure, or null or the service's output on
                // success.
                return ok;                                   // caller reads error directly
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// ITERATE bindings once, match by Definition.Name (case-insensitive).
        /// </summary>
        private static bool IsParamBound(Document doc, string name)
        {
            // The match ignores category, so a same-named parameter bound to other categories only
            // still counts as bound here.
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    var d = it.Key;
                    if (d == null || d.Name == null) continue;
                    // The first match ends the scan, so the cost grows with the number of bindings
                    // before it.
                    if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { /* enumeration failed — not bound */ }
            return false;
        }
        #endregion

        // ==================================================================
        #region Quantities + type sizes
        // ==================================================================

        public static readonly int[] StandardDiameters = { 6, 8, 10, 12, 14, 16, 20, 25, 28, 32, 40 };
        /// <summary>
        /// Names of the computed quantity parameters written by ComputeQuantities and created by
        /// EnsureQuantityParams or EnsureNamedParam.
        /// </summary>
        public const string MassPerLengthParam = "RN_MassPerLength";
        public const string WeightParam = "RN_Weight";
        public const string MarkQtyParam = "RN_Mark_TotalQuantity";
        public const string MarkLengthParam = "RN_Mark_TotalLength";
        public const string MarkWeightParam = "RN_Mark_TotalWeight";
        public const string ShapeParam = "RN_Shape";
        /// <summary>
        /// Shared by the side-parameter provisioning, rebinding and catalog code above and below.
        /// </summary>
        public const string SideParam = "RN_RebarSide";
        /// <summary>
        /// Steel density in kg/m³, used by MassPerMetre to turn bar cross-section into mass per
        /// metre.
        /// </summary>
        private const double SteelDensity = 7850.0; // kg/m3

        /// <summary>
        /// Fixed identities for the quantity parameters, passed through CreateRebarParam like the
        /// mark GUIDs.
        /// </summary>
        private static readonly Guid MassPerLengthGuid = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C11");
        private static readonly Guid WeightGuid        = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C12");
        private static readonly Guid MarkQtyGuid       = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C13");
        private static readonly Guid MarkLengthGuid    = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C14");
        private static readonly Guid MarkWeightGuid    = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C15");
        private static readonly Guid ShapeGuid         = new Guid("7E1C9A40-3B6D-4F2A-9C58-2D1B4E6F8C16");

        /// <summary>True when ALL quantity params are bound.</summary>
        public static bool AreQuantityParamsBound(Document doc)
        {
            // Requires all six; runs up to six binding scans and stops at the first one missing.
            return IsParamBound(doc, MassPerLengthParam)
                && IsParamBound(doc, WeightParam)
                && IsParamBound(doc, MarkQtyParam)
                && IsParamBound(doc, MarkLengthParam)
                && IsParamBound(doc, MarkWeightParam)
                && IsParamBound(doc, ShapeParam);
        }

        /// <summary>True when at least one quantity param is bound.</summary>
        public static bool AnyQuantityParamBound(Document doc)
        {
            // ComputeQuantities only needs this weaker check, writing whichever of the quantity
            // parameters happen to be bound.
            return IsParamBound(doc, MassPerLengthParam)
                || IsParamBound(doc, WeightParam)
                || IsParamBound(doc, MarkQtyParam)
                || IsParamBound(doc, MarkLengthParam)
                || IsParamBound(doc, MarkWeightParam)
                || IsParamBound(doc, ShapeParam);
        }

        /// <summary>Create any missing quantity params, one by one.</summary>
        public static bool EnsureQuantityParams(Document doc,
            out List<string> created, out string error)
        {
            created = new List<string>();
            error = null;
            // Each row is name, GUID, data-type string, instance flag and description, unpacked by
            // index and cast below. MassPerLength is the only type-level parameter.
            var defs = new object[][] {
                // name, guid, dataType, isInstance, desc
                new object[] { MassPerLengthParam, MassPerLengthGuid, "MassPerUnitLength",   false, "Unit mass (computed from diameter, ρ=7850)" },
                new object[] { WeightParam,        WeightGuid,        "Mass",                true,  "Rebar weight (computed)" },
                new object[] { MarkQtyParam,       MarkQtyGuid,       "Integer",             true,  "Total bars sharing this mark (computed)" },
                new object[] { MarkLengthParam,    MarkLengthGuid,    "ReinforcementLength", true,  "Total length of this mark (computed)" },
                new object[] { MarkWeightParam,    MarkWeightGuid,    "Mass",                true,  "Total weight of this mark (computed)" },
                new object[] { ShapeParam,         ShapeGuid,         "Text",                true,  "Rebar shape name (computed)" },
            };
            foreach (var d in defs)
            {
                var name = (string)d[0];
                // Already-bound names are skipped, so repeated calls only fill in gaps.
                if (IsParamBound(doc, name)) continue;
                string err;
                // Each parameter is created in its own transaction; a failure stops the loop, but
                // those already created stay bound and remain listed in created.
                if (CreateRebarParam(doc, name, (Guid)d[1], false,
                        "Identity Data", (string)d[4], out err, (string)d[2], (bool)d[3]))
                    created.Add(name);
                else
                { error = name + ": " + err; return false; }
            }
            return true;
        }

        /// <summary>Catalog of rebar param usage for the infographic.</summary>
        public class ParamInfo
        {
            /// <summary>
            /// Descriptive catalog entry; ReadOnly and Role are display text and do not control how
            /// any parameter is created.
            /// </summary>
            public string Name;
            public string Kind;       // Instance / Type
            public string DataType;   // Text, Mass, Length, Integer…
            public string Role;       // what the parameter holds
            public bool ReadOnly;     // tool fills it
            public bool Present;      // currently bound in the active doc
        }
        /// <summary>
        /// Present is evaluated live, costing one binding scan per entry; a null doc makes each
        /// scan throw internally and report false.
        /// </summary>
        public static List<ParamInfo> GetParamCatalog(Document doc)
        {
            // Ten entries: the three mark and assignment columns, the six quantity parameters and
            // RN_RebarSide.
            return new List<ParamInfo>
            {
                new ParamInfo { Name = AssignmentParamName, Kind = "Instance", DataType = "Text", ReadOnly = true, Role = "Assignment bucket (sheet / parameter / host)", Present = IsParamBound(doc, AssignmentParamName) },
                new ParamInfo { Name = GroupParamName,      Kind = "Instance", DataType = "Text", ReadOnly = false, Role = "User group value (by-parameter basis)", Present = IsParamBound(doc, GroupParamName) },
                new ParamInfo { Name = SharedParamName,     Kind = "Instance", DataType = "Text", ReadOnly = true, Role = "Mark target (optional, instead of built-in Mark)", Present = IsParamBound(doc, SharedParamName) },
                new ParamInfo { Name = MassPerLengthParam,  Kind = "Type",     DataType = "Mass/length", ReadOnly = true, Role = "Unit mass (from diameter)", Present = IsParamBound(doc, MassPerLengthParam) },
                new ParamInfo { Name = WeightParam,         Kind = "Instance", DataType = "Mass",   ReadOnly = true, Role = "Rebar weight", Present = IsParamBound(doc, WeightParam) },
                new ParamInfo { Name = MarkQtyParam,        Kind = "Instance", DataType = "Integer", ReadOnly = true, Role = "Total bars sharing this mark", Present = IsParamBound(doc, MarkQtyParam) },
                new ParamInfo { Name = MarkLengthParam,     Kind = "Instance", DataType = "Length", ReadOnly = true, Role = "Total length of this mark", Present = IsParamBound(doc, MarkLengthParam) },
                new ParamInfo { Name = MarkWeightParam,     Kind = "Instance", DataType = "Mass",   ReadOnly = true, Role = "Total weight of this mark", Present = IsParamBound(doc, MarkWeightParam) },
                new ParamInfo { Name = ShapeParam,          Kind = "Instance", DataType = "Text",   ReadOnly = true, Role = "Rebar shape name", Present = IsParamBound(doc, ShapeParam) },
                new ParamInfo { Name = SideParam,           Kind = "Instance", DataType = "Text",   ReadOnly = false, Role = "Face + layer code (Rebar Side tab; editable)", Present = IsParamBound(doc, SideParam) },
            };
        }

        /// <summary>Create a single named rebar parameter (used by the infographic's Fix button).</summary>
        public static bool EnsureNamedParam(Document doc, string name, out string error)
        {
            error = null;
            // Already bound counts as success, matched ignoring case as in IsParamBound, while the
            // dispatch below compares names exactly.
            if (IsParamBound(doc, name)) return true;
            // Each branch uses the same GUID, data type and instance flag as the bulk creators, so
            // a single fix creates the same parameter.
            if (name == AssignmentParamName) return EnsureAssignmentParam(doc, out error);
            if (name == GroupParamName)     return EnsureGroupParam(doc, out error);
            if (name == SharedParamName)    return EnsureMarkParam(doc, out error);
            if (name == MassPerLengthParam) return CreateRebarParam(doc, name, MassPerLengthGuid, false, "Identity Data", "Unit mass from diameter", out error, "MassPerUnitLength", false);
            if (name == WeightParam)        return CreateRebarParam(doc, name, WeightGuid, false, "Identity Data", "Rebar weight", out error, "Mass", true);
            if (name == MarkQtyParam)       return CreateRebarParam(doc, name, MarkQtyGuid, false, "Identity Data", "Total bars of mark", out error, "Integer", true);
            if (name == MarkLengthParam)    return CreateRebarParam(doc, name, MarkLengthGuid, false, "Identity Data", "Total length of mark", out error, "ReinforcementLength", true);
            if (name == MarkWeightParam)    return CreateRebarParam(doc, name, MarkWeightGuid, false, "Identity Data", "Total weight of mark", out error, "Mass", true);
            if (name == ShapeParam)         return CreateRebarParam(doc, name, ShapeGuid, false, "Identity Data", "Rebar shape name", out error, "Text", true);
            if (name == SideParam)          return CreateRebarParam(doc, name, SideGuid, true, "Identity Data", "Rebar face + layer code", out error, "Text", true);
            // A name outside the catalog is reported rather than created with guessed settings.
            error = "Unknown parameter: " + name; return false;
        }

        /// <summary>
        /// Create standard rebar bar types for all standard diameters (plus
        /// Ø50 when <paramref name="include50"/>). Without variants each
        /// diameter gets one type with a bend diameter of 4d (≤Ø16) or 7d;
        /// with <paramref name="includeVariants"/> it additionally gets 10d
        /// and 15d variants. All three bend diameter fields are filled.
        /// </summary>
        public static bool CreateStandardBarTypes(Document doc, bool includeVariants,
            bool include50, out List<string> created, out string error)
        {
            // Bar types with unconverted names or without mass data can be produced here, so
            // created lists only names that got through every step in the per-type try.
            created = new List<string>();
            error = null;
            try
            {
                // Diameters are millimetres; Ø50 is added only on request and, being above 16,
                // uses the 7d rule.
                var diameters = new List<int>(StandardDiameters);
                if (include50) diameters.Add(50);

                // Check which types already exist
                var existing = new HashSet<string>(
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(RebarBarType))
                        .Cast<RebarBarType>()
                        .Select(b => b.Name),
                    StringComparer.OrdinalIgnoreCase);

                // Checked once; when the mass parameter is not bound, new types are created
                // without it.
                bool hasMpl = IsParamBound(doc, MassPerLengthParam);

                // Every new type is created in one transaction, so a single undo removes the whole
                // batch.
                using (var tx = new Transaction(doc, "RN Create Standard Bar Types"))
                {
                    tx.Start();

                    foreach (int d in diameters)
                    {
                        // Determine which bend multipliers to create for this diameter
                        var heap = new List<int>();
                        // Example with variants: Ø20 gives "Ø20 (7d)", "Ø20 (10d)" and "Ø20
                        // (15d)"; without variants Ø12 gives only "Ø12" with a 4d bend.
                        if (includeVariants)
                        {
                            // 4d applies to diameters up to 16 mm and 7d from 20 mm upward in the
                            // standard list.
                            heap.Add(d <= 16 ? 4 : 7);   // short
                            heap.Add(10);                 // main
                            heap.Add(15);                 // long
                        }
                        else
                        {
                            heap.Add(d <= 16 ? 4 : 7);
                        }

                        // Every multiplier becomes its own bar type; in plain mode the list holds
                        // a single entry.
                        foreach (int bendMulti in heap)
                        {
                            // Only variant names carry the multiplier, so a plain "Ø12" and a
                            // variant "Ø12 (4d)" can exist side by side.
                            string name = includeVariants
                                ? "Ø" + d + " (" + bendMulti + "d)"
                                : "Ø" + d;

                            // Matching ignores case, so a type named "ø12" already in the project
                            // blocks creation of "Ø12".
                            if (existing.Contains(name)) continue;

                            try
                            {
                            // An exception for one type is swallowed by the catch below, so that
                            // name is missing from created while the loop carries on.
                            var bt = RebarBarType.Create(doc);
                            bt.Name = name;
                            // Nominal and model diameter are set to the same value, converted from
                            // millimetres to internal units.
                            double diaInt = UnitUtils.ConvertToInternalUnits((double)d, UnitTypeId.Millimeters);
                            bt.BarNominalDiameter = diaInt;
                            bt.BarModelDiameter = diaInt;

                            // Example: Ø20 at 10d gives a 200 mm bend diameter, stored in internal
                            // units on all three bend fields.
                            double bendInt = UnitUtils.ConvertToInternalUnits((double)(bendMulti * d), UnitTypeId.Millimeters);
                            bt.StandardBendDiameter = bendInt;
                            bt.StandardHookBendDiameter = bendInt;
                            bt.StirrupTieBendDiameter = bendInt;

                            bt.DeformationType = RebarDeformationType.Deformed;

                            // The type-comments field receives the fixed text "B500", and only
                            // when it is string-typed.
                            var gradeParam = bt.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
                            TrySet(gradeParam, "B500");

                            // MassPerMetre(d) for Ø10 gives about 0.617 kg/m.
                            if (hasMpl)
                            {
                                SetMplParam(bt.LookupParameter(MassPerLengthParam),
                                    MassPerMetre(d));
                            }

                            // Recorded only after every step above has succeeded.
                            created.Add(name);
                            // Keeps the duplicate check current within this run.
                            existing.Add(name);
                            }
                            catch { }
                        }
                    }

                    // Committed even when some types failed, so the ones that were created are
                    // kept.
                    tx.Commit();
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
            return true;
        }

        private static double MassPerMetre(double diaMm)
        {
            // A missing diameter arrives as 0 from DiaMm and produces zero mass instead of a
            // negative or meaningless value.
            if (diaMm <= 0) return 0;
            // Area in mm² times 1e-6 gives m², times 7850 gives kg/m. Example: 10 mm gives 78.54
            // mm², then 7.854e-5 m², then about 0.6165 kg/m.
            return Math.PI / 4.0 * diaMm * diaMm * 1e-6 * SteelDensity;
        }

        private static void SetMassParam(Parameter p, double kg)
        {
            // Unbound, read-only or non-numeric targets are skipped silently.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            try
            {
                // Only a Mass-typed parameter gets the kg conversion; any other double parameter
                // receives the raw kilogram number.
                double v = p.Definition.GetDataType() == SpecTypeId.Mass
                    ? UnitUtils.ConvertToInternalUnits(kg, UnitTypeId.Kilograms)
                    : kg; // assume already internal
                p.Set(v);
            }
            catch { }
        }

        private static void SetMplParam(Parameter p, double kgPerM)
        {
            // Same guard and fallback pattern as SetMassParam, for mass per length.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            try
            {
                // Converts kg/m to internal units only when the parameter's spec is
                // MassPerUnitLength.
                double v = p.Definition.GetDataType() == SpecTypeId.MassPerUnitLength
                    ? UnitUtils.ConvertToInternalUnits(kgPerM, UnitTypeId.KilogramsPerMeter)
                    : kgPerM;
                p.Set(v);
            }
            catch { }
        }

        private static double DiaMm(Document doc, ElementId barTypeId)
        {
            // Returns 0 for a missing or non-bar type, which MassPerMetre turns into zero weight.
            var bt = doc.GetElement(barTypeId) as RebarBarType;
            if (bt == null) return 0;
            // Reads the type's bar diameter parameter and converts it back to millimetres so it
            // fits MassPerMetre.
            var p = bt.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
            if (p == null || p.StorageType != StorageType.Double) return 0;
            return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
        }

        private static string ReadMarkValue(Element e, PelveRio.RebarNumbering.Models.MarkStorage storage)
        {
            try
            {
                // Uses the same storage switch as Apply, so quantities are grouped by whichever
                // column the marks were written to.
                Parameter p = storage == PelveRio.RebarNumbering.Models.MarkStorage.SharedParameter
                    ? e.LookupParameter(SharedParamName)
                    : e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // A missing or null mark reads as an empty string, which puts all unmarked bars
                // under one shared key.
                return p != null && p.StorageType == StorageType.String ? (p.AsString() ?? "") : "";
            }
            catch { return ""; }
        }

        private static void TrySet(Parameter p, double v)
        {
            // Each overload writes only when the parameter's storage type matches the value's type
            // and ignores any exception.
            try { if (p != null && p.StorageType == StorageType.Double) p.Set(v); } catch { }
        }
        private static void TrySet(Parameter p, int v)
        {
            try { if (p != null && p.StorageType == StorageType.Integer) p.Set(v); } catch { }
        }
        private static void TrySet(Parameter p, string v)
        {
            // A null string is written as empty.
            try { if (p != null && p.StorageType == StorageType.String) p.Set(v ?? ""); } catch { }
        }
        #endregion

        /// <summary>
        /// Summary of ComputeQuantities: Elements is the number of Rebar instances processed, Marks
        /// the number of distinct mark keys.
        /// </summary>
        public class QtyResult
        {
            /// <summary>
            /// Zero when the run failed or ended early.
            /// </summary>
            public int Elements;
            /// <summary>
            /// Includes the empty key when any bar in scope has no mark.
            /// </summary>
            public int Marks;
            public string Error;
            public bool Ok { get { return string.IsNullOrEmpty(Error); } }
        }

        /// <summary>
        /// Compute and write quantity params for every rebar in the given
        /// element-id set. Uses the given MarkStorage to determine mark
        /// grouping. ONE transaction.
        /// </summary>
        public static QtyResult ComputeQuantities(Document doc, IList<long> ids,
            PelveRio.RebarNumbering.Models.MarkStorage storage)
        {
            // Like the other methods, failures are reported through Error and the result is
            // returned rather than thrown.
            var r = new QtyResult();
            if (doc == null || ids == null || ids.Count == 0)
            {
                r.Error = "No rebars in scope.";
                return r;
            }
            // Goes ahead when at least one quantity parameter is bound; the flags below decide
            // which ones get written.
            if (!AnyQuantityParamBound(doc))
            {
                r.Error = "Quantity parameters are not set up.";
                return r;
            }

            // Binding flags are read once before the transaction and stay fixed for the whole run.
            bool hasMassPerLengthParam = IsParamBound(doc, MassPerLengthParam);
            bool hasWeight    = IsParamBound(doc, WeightParam);
            bool hasMarkQty   = IsParamBound(doc, MarkQtyParam);
            bool hasMarkLen   = IsParamBound(doc, MarkLengthParam);
            bool hasMarkWt    = IsParamBound(doc, MarkWeightParam);
            bool hasShape     = IsParamBound(doc, ShapeParam);

            try
            {
                // Collect elements and detect ids that are actually Rebar.
                var rebars = new List<Rebar>();
                // Ids that resolve to nothing or to elements that are not Rebar are dropped
                // without being counted.
                foreach (var lid in ids)
                {
                    var el = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(lid));
                    var rc = el as Rebar;
                    // Only Rebar instances are handled because the length, quantity and shape
                    // reads below rely on the Rebar API.
                    if (rc != null) rebars.Add(rc);
                }
                // Returns before opening a transaction when nothing in scope is rebar.
                if (rebars.Count == 0) { r.Error = "No structural rebar in scope."; return r; }

                // ---- pass 1: per-element derived values ---------------------
                // mark key → [total bars, total length, total weight]
                var sums = new Dictionary<string, double[]>(StringComparer.Ordinal);

                // Both passes run in this one transaction, so the per-element values and the mark
                // totals are committed together.
                using (var tx = new Transaction(doc, "RN Update Quantities"))
                {
                    tx.Start();

                    // 1a — MassPerLength on bar TYPES
                    if (hasMassPerLengthParam)
                    {
                        // Several bars share one bar type, so each type's mass per length is
                        // written only once.
                        var typeDone = new HashSet<long>();
                        foreach (var rb in rebars)
                        {
                            var typeId = rb.GetTypeId();
                            long tl = PelveRio.Core.Utils.IdUtil.ToLong(typeId);
                            // HashSet.Add returning false means the type has already been handled.
                            if (!typeDone.Add(tl)) continue;
                            var bt = doc.GetElement(typeId) as RebarBarType;
                            if (bt == null) continue;
                            var p = bt.LookupParameter(MassPerLengthParam);
                            // A type whose diameter reads as 0 receives 0 kg/m.
                            if (p != null) SetMplParam(p, MassPerMetre(DiaMm(doc, typeId)));
                        }
                    }

                    // 1b — per element: Weight, Shape + accumulate mark sums
                    foreach (var rb in rebars)
                    {
                        // Recomputed from the type's diameter for every bar rather than read back
                        // from the type parameter, so weights do not depend on the type parameter
                        // being bound.
                        double mpl = MassPerMetre(DiaMm(doc, rb.GetTypeId()));

                        // Total bar length in metres (internal = ft)
                        var lenP = rb.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);
                        // The total-length parameter is in internal feet and covers the whole bar
                        // set; a missing value counts as 0.
                        double lenFt = lenP != null && lenP.StorageType == StorageType.Double
                            ? lenP.AsDouble() : 0;
                        // Converted to metres only to get the weight; the sums keep the length in
                        // feet.
                        double lenM = UnitUtils.ConvertFromInternalUnits(lenFt, UnitTypeId.Meters);
                        // Example: a Ø10 set 12 m long weighs 12 × 0.6165, about 7.40 kg.
                        double wtKg = lenM * mpl;

                        // Quantity for grouping
                        var qtyP = rb.get_Parameter(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
                        // Number of bars in the set; a missing value defaults to 1.
                        int qty = qtyP != null && qtyP.StorageType == StorageType.Integer
                            ? qtyP.AsInteger() : 1;
                        // Zero or negative counts are raised to 1, so every set adds at least one
                        // bar to its mark.
                        if (qty <= 0) qty = 1;

                        if (hasWeight)
                            SetMassParam(rb.LookupParameter(WeightParam), wtKg);

                        if (hasShape)
                            TrySet(rb.LookupParameter(ShapeParam), ShapeName(doc, rb));

                        // Mark key: read the current mark from the right storage
                        string key = ReadMarkValue(rb, storage);
                        // Accumulator slots: 0 holds the bar count, 1 the length in internal feet
                        // and 2 the weight in kg.
                        double[] tot;
                        // The first bar seen with a given key creates that key's totals.
                        if (!sums.TryGetValue(key, out tot)) { tot = new double[3]; sums[key] = tot; }
                        // Example: marks "A" on a set of 4 bars, 12 m, 7.40 kg and on a set of 2
                        // bars, 6 m, 3.70 kg total 6 bars, 18 m and 11.10 kg.
                        tot[0] += qty;
                        // Kept in internal units because TrySet writes this double straight into
                        // the length parameter, which stores internal values.
                        tot[1] += lenFt;
                        tot[2] += wtKg;
                    }

                    // ---- pass 2: broadcast mark totals back ---------------------
                    if (hasMarkQty || hasMarkLen || hasMarkWt)
                    {
                        // Totals are broadcast only after all sums are complete, so every bar with
                        // a given mark receives the same figures.
                        foreach (var rb in rebars)
                        {
                            // The mark is read again, not cached; nothing between the passes
                            // changes it, so the keys match pass 1.
                            string key = ReadMarkValue(rb, storage);
                            double[] tot;
                            // A miss cannot happen for bars from pass 1, so this only guards the
                            // lookup.
                            if (!sums.TryGetValue(key, out tot)) continue;
                            // The count is summed as a double and rounded to the nearest integer
                            // for the Integer parameter.
                            if (hasMarkQty) TrySet(rb.LookupParameter(MarkQtyParam), (int)System.Math.Round(tot[0]));
                            // Total length goes through the plain double TrySet with no unit
                            // conversion, because it is already internal.
                            if (hasMarkLen) TrySet(rb.LookupParameter(MarkLengthParam), tot[1]);
                            if (hasMarkWt)  SetMassParam(rb.LookupParameter(MarkWeightParam), tot[2]);
                        }
                    }

                    tx.Commit();
                }

                // Set only after the commit, so a failure leaves both counts at zero.
                r.Elements = rebars.Count;
                // Counts the empty key as well when any unmarked bars were processed.
                r.Marks = sums.Count;
            }
            catch (Exception ex)
            {
                // The uncommitted transaction is discarded when the using block exits, so none of
                // the quantity values from this run remain.
                r.Error = ex.Message;
            }
            return r;
        }

        private static string ShapeName(Document doc, Rebar rb)
        {
            try
            {
                // Returns the rebar shape's name, or an empty string when the bar has no shape or
                // the lookup throws.
                var sh = doc.GetElement(rb.GetShapeId()) as RebarShape;
                return sh != null && !string.IsNullOrEmpty(sh.Name) ? sh.Name : "";
            }
            catch { return ""; }
        }
    }
}
