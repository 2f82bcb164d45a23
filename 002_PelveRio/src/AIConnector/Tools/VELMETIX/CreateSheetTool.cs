/*
 * Creates one Revit sheet for the tool call and reports its id, number, name and title block back
 * to the caller. The work runs inside RevitApiBridge.InvokeAsync. It validates the document and
 * name, picks a title block by name (case-insensitive) or falls back to the first one found, then
 * creates and labels the sheet in one transaction. A failed rename or renumber is only logged, so
 * the sheet still exists with Revit's own values. Only a failure of the whole transaction returns
 * ok = false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Tools;
using PelveRio.Core.Utils;
#pragma warning disable CS0108, CS0114, CS0219, CS0618, CS0649, CS0664, CS1061, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625, CS8629, CS8714, CS0436, CS8509

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    // Phase B — sheet auto-creation.
    //
    // create_sheet: wraps ViewSheet.Create with a title block. Picks the
    // project's first available TitleBlock FamilySymbol if not specified.
    // Post-create rename/renumber lets the model name the sheet and set a
    // sheet number in one call instead of two.

    internal static class CreateSheetTool
    {
        [PilotTool("create_sheet",
            "Creates a new sheet (ViewSheet) with a title block. Use for 'new " +
            "sheet called X', 'create A101'. Smart defaults: omit titleBlockType " +
            "→ first available; omit sheetNumber → Revit auto-numbers. Returns " +
            "the new sheet's id, number, and name so a follow-up place_view_on_sheet " +
            "call can use them.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Creates a new sheet with a title block and optional explicit number.")]
        public static async Task<object> Execute(
            [PilotParam("Display name for the sheet (e.g. 'Floor Plan — Level 1').", Required = true)] string sheetName,
            [PilotParam("Sheet number (e.g. 'A101'). Default: Revit auto-numbers to the next free slot.", Required = false)] string sheetNumber = null,
            [PilotParam("Name of the title block FamilySymbol to use (e.g. 'E1 30x42 Horizontal'). Default: first available title block.", Required = false)] string titleBlockType = null)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };
                if (string.IsNullOrWhiteSpace(sheetName))
                    return (object)new { ok = false, error = "Sheet name is required." };

                // Title block types are gathered as element types in the title-block category and
                // cast to FamilySymbol; the list also feeds the "Available" hint in the not-found
                // error.
                var allTitleBlocks = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .Cast<FamilySymbol>()
                    .ToList();

                FamilySymbol chosenTB;
                if (!string.IsNullOrWhiteSpace(titleBlockType))
                {
                    chosenTB = allTitleBlocks.FirstOrDefault(t => string.Equals(t.Name, titleBlockType, StringComparison.OrdinalIgnoreCase));
                    // The hint lists at most 8 names and adds an ellipsis when more exist; with 10
                    // title blocks, 8 names are shown followed by "…".
                    if (chosenTB == null)
                        return (object)new { ok = false, error = "Title block '" + titleBlockType + "' not found. Available: " + string.Join(", ", allTitleBlocks.Select(t => t.Name).Take(8)) + (allTitleBlocks.Count > 8 ? "…" : "") };
                }
                else
                {
                    // Null when the project has no title blocks, which routes creation to the
                    // InvalidElementId branch below.
                    chosenTB = allTitleBlocks.FirstOrDefault();
                }

                ViewSheet sheet;
                try
                {
                    // Any exception before Commit leaves the transaction uncommitted; the using
                    // disposal then rolls it back, so a failed call leaves no half-made sheet.
                    using var tx = new Transaction(doc, "Create sheet");
                    tx.Start();
                    if (chosenTB != null)
                    {
                        // Some Revit setups refuse to create a sheet with an
                        // inactive TB — activate first. Skipped when the
                        // family is already active.
                        if (!chosenTB.IsActive)
                        {
                            chosenTB.Activate();
                            doc.Regenerate();
                        }
                        // Activation and regeneration happen in the same transaction as the sheet
                        // creation, so both are undone together on failure.
                        sheet = ViewSheet.Create(doc, chosenTB.Id);
                    }
                    else
                    {
                        // InvalidElementId produces a sheet with no title block.
                        sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
                    }
                    // The name is set after creation and its failure is tolerated, leaving Revit's
                    // default name on the sheet.
                    try { sheet.Name = sheetName; }
                    catch (Exception ex)
                    { PilotLog.Warn("create_sheet: setting name '" + sheetName + "' threw: " + ex.Message); }
                    if (!string.IsNullOrWhiteSpace(sheetNumber))
                    {
                        // A number already used by another sheet makes this setter throw; the
                        // sheet then keeps the number Revit assigned at creation.
                        try { sheet.SheetNumber = sheetNumber; }
                        catch (Exception ex)
                        { PilotLog.Warn("create_sheet: setting number '" + sheetNumber + "' threw (collision?): " + ex.Message); }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = "Sheet creation failed: " + ex.Message };
                }

                // Number and name are read back from the sheet, so the caller sees the actual
                // values even when a setter above failed.
                return new
                {
                    ok = true,
                    sheetViewId = sheet.Id.ToLong(),
                    sheetNumber = sheet.SheetNumber,
                    sheetName = sheet.Name,
                    titleBlockType = chosenTB?.Name,
                    note = "Created sheet '" + sheet.SheetNumber + " - " + sheet.Name + "'."
                };
            }, "create_sheet");
        }
    }
}
