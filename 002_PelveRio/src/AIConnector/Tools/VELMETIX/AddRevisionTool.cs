/*
 * Creates a revision record in the active document, fills its text fields, optionally appends it
 * to named sheets, and reports the outcome. Sheet numbers are resolved before the transaction into
 * a target list and a not-found list. One transaction then creates the revision and sets each
 * field through Try, so a failing setter only logs a warning. Inside the same transaction, each
 * sheet is assigned individually with per-sheet errors recorded, and the Issued flag is set last
 * before commit. Only an exception outside these per-step guards produces the ok=false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelveRio.Core.Utils;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Creates a Revision (the Sheet Issues / Revisions entry) and, optionally,
    /// assigns it to sheets.
    ///
    /// A revision's description, date, issued-by/to and Issued flag are plain data the user
    /// can set in Revit's Sheet Issues dialog. The optional sheet-assignment step adds the
    /// revision to each supplied sheet's additional revision ids.
    /// </summary>
    internal static class AddRevisionTool
    {
        /// <summary>
        /// Caps how many sheet entries the response lists, while the count keeps the full total.
        /// For example, 150 sheets gives 100 listed entries, assignedSheetCount 150 and
        /// assignedSheetsTruncated true.
        /// </summary>
        private const int MaxSheetsListed = 100;

        [PilotTool("add_revision",
            "Adds a revision entry (a row in Sheet Issues/Revisions) and optionally assigns it to " +
            "sheets. Pass description; optionally date, issuedBy, issuedTo, issued (bool), and " +
            "sheetNumbers to tag. Use for 'add Rev A - IFC issue', 'add a revision dated today to " +
            "sheets A101 A102', 'create revision Construction Issue'. Does NOT draw clouds — " +
            "creates the revision record. Transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false,
            Category = "VELMETIX",
            Summary = "Creates a revision entry and optionally assigns it to sheets.")]
        public static async System.Threading.Tasks.Task<object> Execute(
            [PilotParam("Revision description (e.g. 'Construction Issue', 'IFC').", Required = true)]
            string description,
            [PilotParam("Revision date string (free text, e.g. '2026-06-13' or '13/06/26'). Default: blank.")]
            string? date = null,
            [PilotParam("Issued-by text. Default: blank.")]
            string? issuedBy = null,
            [PilotParam("Issued-to text. Default: blank.")]
            string? issuedTo = null,
            [PilotParam("Mark the revision as issued (locks clouds). Default false.")]
            bool issued = false,
            [PilotParam("Sheet numbers to assign this revision to (e.g. ['A101','A102']). Optional.")]
            string[]? sheetNumbers = null)
        {
            // A blank description is rejected before any Revit call, using the same ok/error shape
            // as the later failures.
            if (string.IsNullOrWhiteSpace(description))
                return new { ok = false, error = "Revision description is required." };

            return await RevitApiBridge.InvokeAsync(application =>
            {
                var doc = application.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                var assigned = new List<object>();
                var notFound = new List<string>(); // sheetNumbers given but absent from the model

                // Resolve sheets up-front so the transaction body stays simple.
                List<ViewSheet>? targetSheets = null;
                // A null or empty array leaves targetSheets null, so the assignment loop is
                // skipped entirely.
                if (sheetNumbers != null && sheetNumbers.Length > 0)
                {
                    // Blank entries are dropped and the rest are trimmed into a case-insensitive
                    // set. For example, ["a101", " A101 ", ""] collapses to one wanted number.
                    var wanted = new HashSet<string>(
                        sheetNumbers.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                        StringComparer.OrdinalIgnoreCase);

                    // Every sheet is scanned and kept only if its number is wanted. A null
                    // SheetNumber maps to "", which never matches because blanks were excluded
                    // from the set.
                    var sheets = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList()
                        .Where(s => wanted.Contains(s.SheetNumber ?? ""))
                        .ToList();
                    targetSheets = sheets;

                    // Each wanted number with no matching sheet is reported in its trimmed form,
                    // for example "a999".
                    foreach (var w in wanted)
                        if (!sheets.Any(s => string.Equals(s.SheetNumber, w, StringComparison.OrdinalIgnoreCase)))
                            notFound.Add(w);
                }

                Revision rev;
                try
                {
                    using (var tx = new Transaction(doc, "Add revision"))
                    {
                        tx.Start();

                        rev = Revision.Create(doc);

                        // Optional fields are set only when non-blank. Each setter runs through
                        // Try, so the revision is still committed with whatever fields succeeded.
                        Try(() => rev.Description = description.Trim());
                        if (!string.IsNullOrWhiteSpace(date))
                            Try(() => rev.RevisionDate = date.Trim());
                        if (!string.IsNullOrWhiteSpace(issuedBy))
                            Try(() => rev.IssuedBy = issuedBy.Trim());
                        if (!string.IsNullOrWhiteSpace(issuedTo))
                            Try(() => rev.IssuedTo = issuedTo.Trim());

                        if (targetSheets != null)
                        {
                            foreach (var sheet in targetSheets)
                            {
                                try
                                {
                                    // The sheet's existing additional revision ids are read, the
                                    // new id is appended only if absent, and the list is written
                                    // back. This keeps the sheet's other revisions in place.
                                    var ids = sheet.GetAdditionalRevisionIds();
                                    if (ids == null) ids = new List<ElementId>();
                                    if (!ids.Contains(rev.Id))
                                    {
                                        ids.Add(rev.Id);
                                        sheet.SetAdditionalRevisionIds(ids);
                                    }
                                    assigned.Add(new { sheetNumber = sheet.SheetNumber, sheetName = sheet.Name });
                                }
                                catch (Exception ex)
                                {
                                    // Failed sheets are also added to assigned, with an error
                                    // field. As a result, assignedSheetCount counts attempts, not
                                    // just successes.
                                    assigned.Add(new { sheetNumber = sheet.SheetNumber, error = ex.Message });
                                }
                            }
                        }

                        // Issued is set after all sheet assignments. The response's issued field
                        // echoes the request rather than reading the flag back.
                        if (issued)
                            Try(() => rev.Issued = true);

                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return (object)new { ok = false, error = "Revision creation failed: " + ex.Message };
                }

                // number comes from SafeInt, so it reads 0 if SequenceNumber throws.
                return new
                {
                    ok = true,
                    revisionId = (long)IdUtil.ToLong(rev.Id),
                    description = description.Trim(),
                    number = SafeInt(() => rev.SequenceNumber),
                    issued = issued,
                    assignedSheetCount = assigned.Count,
                    assignedSheets = assigned.Take(MaxSheetsListed).ToList(),
                    assignedSheetsTruncated = assigned.Count > MaxSheetsListed,
                    sheetNumbersNotFound = notFound,
                    message = "Created revision '" + description.Trim() + "'"
                        + (assigned.Count > 0 ? $", assigned to {assigned.Count} sheet(s)" : "")
                        + ". Undo with Ctrl+Z."
                };
            }, "add_revision");
        }

        /// <summary>
        /// Runs the action and turns any exception into a warning prefixed "add_revision set:"
        /// instead of propagating it.
        /// </summary>
        private static void Try(Action a)
        {
            try { a(); } catch (Exception ex) { PilotLog.Warn("add_revision set: " + ex.Message); }
        }

        /// <summary>
        /// Returns 0 when the getter throws for any reason.
        /// </summary>
        private static int SafeInt(Func<int> f)
        {
            try { return f(); } catch { return 0; }
        }
    }
}
