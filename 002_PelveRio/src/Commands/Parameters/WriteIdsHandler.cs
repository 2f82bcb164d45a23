/*
 * Writes each target element's own id into a chosen parameter inside one transaction. The window
 * sets the public properties, then raises the external event. Execute resets the counters, and Run
 * picks elements by scope: the selection, the active view or the whole model. Run resolves the
 * parameter for each element and writes the id by storage type. It either overwrites the value or
 * appends to it with a separator. Counts and any error message are left on the handler, and
 * Completed is invoked so the caller can read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Parameters
{
    public class WriteIdsHandler : IExternalEventHandler
    {
        /// <summary>
        /// "Comments" and "Mark" are first looked up as built-in parameters; any other name, or a
        /// built-in miss, falls back to a lookup by name.
        /// </summary>
        public string TargetParamName { get; set; }

        /// <summary>
        /// A null separator is treated as empty, which switches duplicate detection to a suffix
        /// check.
        /// </summary>
        public string Separator { get; set; } = "_";

        public bool OverwriteMode { get; set; }

        public WriteIdsScope Scope { get; set; }

        /// <summary>
        /// These counters are reset at the start of each Execute. An element that already holds its
        /// id counts as updated even though nothing is written.
        /// </summary>
        public int UpdatedCount { get; private set; }
        public int FailedCount { get; private set; }
        public string ScopeLabel { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Invoked from the finally block, so it runs after success, early returns and exceptions
        /// alike; anything it throws is swallowed.
        /// </summary>
        public Action Completed { get; set; }

        public void Execute(UIApplication app)
        {
            UpdatedCount = 0;
            FailedCount = 0;
            ErrorMessage = null;

            try { Run(app); }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            finally { try { Completed?.Invoke(); } catch { } }
        }

        private void Run(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            List<ElementId> elementIds;
            // The default case returns with no error message and leaves ScopeLabel as it was after
            // the previous run.
            switch (Scope)
            {
                case WriteIdsScope.Selected:
                    var sel = uidoc.Selection.GetElementIds().ToList();
                    if (sel.Count == 0)
                    {
                        ErrorMessage = "No elements selected. Please select elements first.";
                        return;
                    }
                    elementIds = sel;
                    ScopeLabel = "Selected Elements";
                    break;

                case WriteIdsScope.ActiveView:
                    // Limited to elements visible in the active view; element types are excluded
                    // in every scope.
                    elementIds = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WhereElementIsNotElementType()
                        .ToElementIds().ToList();
                    ScopeLabel = "Active View";
                    break;

                case WriteIdsScope.EntireModel:
                    elementIds = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .ToElementIds().ToList();
                    ScopeLabel = "Entire Model";
                    break;

                default:
                    return;
            }

            if (elementIds.Count == 0)
            {
                ErrorMessage = "No elements found in the selected scope.";
                return;
            }

            string sep = Separator ?? string.Empty;

            // All writes share one transaction, which is committed even when some elements fail,
            // so the successful writes are kept.
            using (Transaction t = new Transaction(doc,
                $"Write IDs to {TargetParamName}"))
            {
                t.Start();

                foreach (ElementId eid in elementIds)
                {
                    Element elem = doc.GetElement(eid);
                    // Ids that no longer resolve to an element are skipped and counted nowhere.
                    if (elem == null) continue;

                    Parameter param = null;
                    if (TargetParamName == "Comments")
                        param = elem.get_Parameter(
                            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    else if (TargetParamName == "Mark")
                        param = elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);

                    if (param == null)
                        param = elem.LookupParameter(TargetParamName);

                    // An element that lacks the parameter is skipped silently and does not raise
                    // FailedCount.
                    if (param == null) continue;

                    if (param.IsReadOnly)
                    {
                        FailedCount++;
                        continue;
                    }

                    // Append example: the old value is "A", the separator "_" and the id 123, so
                    // the new value is "A_123". With an empty old value the result is just "123".
                    if (param.StorageType == StorageType.String)
                    {
                        string idStr = IdUtil.ToStringId(eid);
                        string newVal;
                        if (OverwriteMode)
                        {
                            newVal = idStr;
                        }
                        else
                        {
                            string oldVal = param.AsString() ?? string.Empty;
                            if (string.IsNullOrEmpty(oldVal))
                                newVal = idStr;
                            else
                            {
                                // This check makes repeated runs idempotent: running twice on
                                // "A_123" leaves it unchanged instead of giving "A_123_123".
                                if (AlreadyCarriesId(oldVal, idStr, sep))
                                {
                                    UpdatedCount++;
                                    continue;
                                }
                                newVal = oldVal + sep + idStr;
                            }
                        }

                        if (param.Set(newVal)) UpdatedCount++;
                        else FailedCount++;
                    }
                    else if (param.StorageType == StorageType.Integer)
                    {
                        // Without overwrite, an integer is written only when its current value is
                        // 0. Any other value counts as failed rather than being replaced.
                        if (OverwriteMode || param.AsInteger() == 0)
                        {
                            long idLong = IdUtil.ToLong(eid);
                            if (param.Set((int)idLong)) UpdatedCount++;
                            else FailedCount++;
                        }
                        else FailedCount++;
                    }
                    else
                    {
                        // Other storage types, such as double or ElementId, are counted as failed.
                        FailedCount++;
                    }
                }

                t.Commit();
            }
        }
        /// <summary>
        /// Example: old "A_123_B" with separator "_" gives the tokens A, 123 and B, so id "123" is
        /// found. Tokens are trimmed, so "A _ 123" also matches. With no separator the check is
        /// only whether the value ends with the id.
        /// </summary>
        private static bool AlreadyCarriesId(string oldVal, string idStr, string sep)
        {
            if (string.IsNullOrEmpty(sep))
                return oldVal.EndsWith(idStr, StringComparison.Ordinal);

            foreach (string tok in oldVal.Split(new[] { sep }, StringSplitOptions.None))
                if (string.Equals(tok.Trim(), idStr, StringComparison.Ordinal))
                    return true;
            return false;
        }

        public string GetName() => "WriteIdsHandler";
    }
}
