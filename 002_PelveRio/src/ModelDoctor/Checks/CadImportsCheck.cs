/*
 * Counts ImportInstance elements in the document and splits them by IsLinked. Embedded imports
 * become the diagnostic's Count and up to 200 itemised rows. Linked ones only add an informational
 * breakdown entry and a note in the description. A failure while collecting elements is reported
 * through ErrorMessage instead of being thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Core;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>
    /// Flags imported (embedded) CAD instances - imported DWGs add weight and usually arrive with
    /// stray styles - unlike linked CAD, which is informational only (linking is good practice).
    /// </summary>
    public sealed class CadImportsCheck : IDiagnosticCheck
    {
        public string Id => "cad_imports";
        public string Title => "CAD imports";
        /// <summary>
        /// Caps itemised rows only; Count and the breakdown still report the full total, so 250
        /// imports give a Count of 250 but list only 200.
        /// </summary>
        private const int MaxItems = 200;

        public Diagnostic Run(ScanContext ctx)
        {
            var d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Cleanup, FixKind = FixKind.ManualOnly };
            var doc = ctx?.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }

            List<ImportInstance> all;
            try
            {
                all = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
            }
            catch (System.Exception ex) { d.ErrorMessage = ex.Message; return d; }

            int linked = 0, imported = 0;
            foreach (var imp in all)
            {
                bool isLinked = false;
                // If reading IsLinked throws, the instance stays counted as an embedded import.
                try { isLinked = imp.IsLinked; } catch { }
                if (isLinked) { linked++; continue; }
                imported++;
                if (d.Items.Count < MaxItems)
                {
                    // Label falls back to "CAD" when the instance has no category, and becomes
                    // null if reading the category throws.
                    d.Items.Add(new DiagnosticItem
                    {
                        PrimaryId = imp.Id.ToLong(),
                        Category = "Imported CAD",
                        Label = SafeStr(() => imp.Category != null ? imp.Category.Name : "CAD")
                    });
                }
            }

            d.Count = imported;
            if (imported > 0) d.Breakdown.Add(new Breakdown("Imported (embedded) CAD", imported));
            if (linked > 0) d.Breakdown.Add(new Breakdown("Linked CAD (informational)", linked));
            // Example: 3 imported and 2 linked gives "3 embedded CAD import(s) - ... (2 linked,
            // which is fine.)", while 0 and 0 gives the no-CAD text.
            d.Description = imported == 0
                ? (linked == 0 ? "No CAD imports or links in the model." : "No embedded CAD imports. " + linked + " linked CAD file(s) (linking is fine).")
                : imported + " embedded CAD import(s) - imported DWGs bloat the model and bring in stray styles." + (linked > 0 ? " (" + linked + " linked, which is fine.)" : "");
            return d;
        }

        /// <summary>
        /// Runs the getter and turns any exception into null, so one unreadable element property
        /// does not abort the check.
        /// </summary>
        private static string SafeStr(System.Func<string> f) { try { return f(); } catch { return null; } }
    }
}
