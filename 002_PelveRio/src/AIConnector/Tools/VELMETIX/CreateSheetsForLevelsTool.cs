using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Tools;
using PelveRio.Core.Utils;
#pragma warning disable CS0108, CS0114, CS0219, CS0618, CS0649, CS0664, CS1061, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625, CS8629, CS8714, CS0436, CS8509

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    // create_sheets_for_levels — batch wrapper around create_sheet for
    // one-sheet-per-level automation. For each scoped level that doesn't
    // already have a matching sheet, creates a new sheet and (optionally)
    // places that level's FloorPlan view on it at the sheet's center.
    //
    // A batch tool saves the model from calling create_sheet +
    // place_view_on_sheet N times and re-deriving the viewId from each
    // response: one single call, one undo-history entry per level, and
    // one summary in the chat.
    //
    // "Already has a matching sheet" check is by exact sheet name
    // (case-insensitive). If a sheet already uses that name we skip
    // and flag it in the result summary.

    internal static class CreateSheetsForLevelsTool
    {
        // Cap on how many levels one call will materialize.
        private const int MaxBatchSize = 200;

        [PilotTool("create_sheets_for_levels",
            "Creates one sheet per level in the project (or a chosen subset). " +
            "Optionally places each level's floor plan onto its sheet. Use for " +
            "'generate plan sheets for levels 1–5'. Defaults: all levels, prefix " +
            "'A-', start number 100, places floor plans, names sheets " +
            "'<Level> - PLAN'. Sheet numbers collide-safe (suffix appended). " +
            "Capped atMaxBatchSize (200) levels per call.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Batch-creates a sheet per level, with optional auto-placement of the floor plan.")]
        public static async Task<object> Execute(
            [PilotParam("Sheet number prefix (e.g. 'A-', 'P', ''). Default 'A-'.", Required = false)] string sheetNumberPrefix = "A-",
            [PilotParam("First sheet number (integer appended after prefix). Default 100.", Required = false)] int startNumber = 100,
            [PilotParam("Sheet name pattern. Use {level} as placeholder for the level name. Default: '{level} - PLAN'.", Required = false)] string sheetNamePattern = "{level} - PLAN",
            [PilotParam("Level names to scope to (case-insensitive). Default: all levels.", Required = false)] string[] levelNames = null,
            [PilotParam("Name of the title block FamilySymbol. Default: first available.", Required = false)] string titleBlockType = null,
            [PilotParam("If true, place the level's FloorPlan on its sheet. Default: true.", Required = false)] bool placeFloorPlan = true,
            [PilotParam("Skip levels that already have a sheet whose name matches the pattern. Default: true.", Required = false)] bool skipExisting = true)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                if (string.IsNullOrWhiteSpace(sheetNamePattern)) sheetNamePattern = "{level} - PLAN";
                if (sheetNumberPrefix == null) sheetNumberPrefix = "";

                // 1. Collect levels (ascending elevation).
                var allLevels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                if (allLevels.Count == 0)
                    return (object)new { ok = false, error = "Project has no levels." };

                List<Level> targets;
                // An empty array counts as no filter and selects all levels.
                if (levelNames != null && levelNames.Length > 0)
                {
                    // Blank names are dropped and the rest trimmed; the set ignores case, so
                    // "level 1" matches "Level 1". Duplicates collapse into one entry.
                    var wanted = new HashSet<string>(
                        levelNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    targets = allLevels.Where(l => wanted.Contains(l.Name)).ToList();
                    // Names that matched nothing are only reported when no level matched at all;
                    // with a partial match they are silently dropped.
                    var missing = wanted.Except(targets.Select(l => l.Name), StringComparer.OrdinalIgnoreCase).ToList();
                    if (targets.Count == 0)
                        return (object)new { ok = false, error = "None of the requested level names matched.", requested = levelNames, missing = missing };
                }
                else
                {
                    targets = allLevels;
                }

                // The cap is checked after scoping, so a project with over 200 levels works only
                // when levelNames narrows the set.
                if (targets.Count > MaxBatchSize)
                    return (object)new { ok = false, requested = targets.Count, limit = MaxBatchSize, error = $"Batch size {targets.Count} exceeds the {MaxBatchSize}-level cap. Pass levelNames to narrow the set." };

                // 2. Resolve title block.
                var allTitleBlocks = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .Cast<FamilySymbol>()
                    .ToList();
                FamilySymbol chosenTB;
                if (!string.IsNullOrWhiteSpace(titleBlockType))
                {
                    chosenTB = allTitleBlocks.FirstOrDefault(t => string.Equals(t.Name, titleBlockType, StringComparison.OrdinalIgnoreCase));
                    if (chosenTB == null)
                        return (object)new { ok = false, error = "Title block '" + titleBlockType + "' not found. Available: " + string.Join(", ", allTitleBlocks.Select(t => t.Name).Take(8)) + (allTitleBlocks.Count > 8 ? "…" : "") };
                }
                else { chosenTB = allTitleBlocks.FirstOrDefault(); }

                // 3. Pre-index existing sheets + planar views for fast lookup.
                var existingSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .ToList();
                // Empty numbers and names are left out of the lookup sets so that blank strings
                // never count as taken.
                var existingNumbers = new HashSet<string>(
                    existingSheets.Select(s => s.SheetNumber ?? "").Where(n => n.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
                var existingNames = new HashSet<string>(
                    existingSheets.Select(s => s.Name ?? "").Where(n => n.Length > 0),
                    StringComparer.OrdinalIgnoreCase);

                var planByLevelId = new Dictionary<long, ViewPlan>();
                if (placeFloorPlan)
                {
                    foreach (var v in new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>())
                    {
                        if (v.IsTemplate) continue;
                        if (v.ViewType != ViewType.FloorPlan) continue;
                        var genLevel = v.GenLevel;
                        if (genLevel == null) continue;
                        var lvlId = genLevel.Id.ToLong();
                        // Only the first non-template floor plan per level is kept; the
                        // collector's order decides which one when a level has several.
                        if (!planByLevelId.ContainsKey(lvlId)) planByLevelId[lvlId] = v;
                    }
                }

                var created = new List<object>();
                var skipped = new List<object>();
                var failures = new List<object>();

                // Activate the title block type once, up front, before any
                // sheet creation, in its own short transaction.
                if (chosenTB != null && !chosenTB.IsActive)
                {
                    using var activateTx = new Transaction(doc, "Activate title block");
                    activateTx.Start();
                    chosenTB.Activate();
                    doc.Regenerate();
                    activateTx.Commit();
                }

                int serial = 0;
                foreach (var level in targets)
                {
                    // The pattern may lack {level}; every level then gets the same name, and with
                    // skipExisting every level after the first is skipped.
                    string targetName = sheetNamePattern.Replace("{level}", level.Name ?? "");
                    if (skipExisting && existingNames.Contains(targetName))
                    {
                        skipped.Add(new { levelId = level.Id.ToLong(), levelName = level.Name, reason = "A sheet named '" + targetName + "' already exists." });
                        continue;
                    }

                    // serial advances only for levels that are not skipped, so numbers stay
                    // consecutive. Example: prefix "A-", start 100, three created levels give
                    // when none are taken.
                    string targetNumber = NextFreeNumber(sheetNumberPrefix, startNumber + serial, existingNumbers);
                    serial++;

                    try
                    {
                        using var tx = new Transaction(doc, "Create sheet " + targetNumber);
                        tx.Start();

                        var sheet = chosenTB != null ? ViewSheet.Create(doc, chosenTB.Id) : ViewSheet.Create(doc, ElementId.InvalidElementId);
                        // Name or number failures are only logged and the sheet is still kept; the
                        // sets below record whatever name and number Revit actually stored.
                        TrySet(() => sheet.Name = targetName);
                        TrySet(() => sheet.SheetNumber = targetNumber);

                        // Adding the stored number and name makes later iterations treat them as
                        // taken, so two sheets in one batch never get the same generated number.
                        existingNumbers.Add(sheet.SheetNumber);
                        existingNames.Add(sheet.Name);

                        ElementId? placedViewId = null;
                        string placeNote = null;
                        if (placeFloorPlan && planByLevelId.TryGetValue(level.Id.ToLong(), out var plan))
                        {
                            try
                            {
                                // A view can be on only one sheet, so an existing viewport for
                                // this plan blocks placement, and the sheet is kept empty with a
                                // note.
                                var alreadyPlaced = new FilteredElementCollector(doc)
                                    .OfClass(typeof(Viewport))
                                    .Cast<Viewport>()
                                    .FirstOrDefault(v => v.ViewId == plan.Id);
                                if (alreadyPlaced != null)
                                {
                                    placeNote = "Floor plan already placed on another sheet.";
                                }
                                else
                                {
                                    var bottomLeft = sheet.Outline.Min;
                                    var topRight = sheet.Outline.Max;
                                    // Center of the sheet outline in sheet U/V; example: outline
                                    // (0,0) to (3,2) gives a viewport center of (1.5,1).
                                    var center = new XYZ((bottomLeft.U + topRight.U) / 2.0,
                                                         (bottomLeft.V + topRight.V) / 2.0, 0);
                                    if (Viewport.CanAddViewToSheet(doc, sheet.Id, plan.Id))
                                    {
                                        Viewport.Create(doc, sheet.Id, plan.Id, center);
                                        placedViewId = plan.Id;
                                    }
                                    else
                                    {
                                        placeNote = "Revit refused to place this floor plan on the sheet (CanAddViewToSheet=false).";
                                    }
                                }
                            }
                            catch (Exception plEx)
                            {
                                // Placement errors are caught here so the sheet itself is still
                                // committed and reported as created, with the error as its note.
                                placeNote = "Floor plan placement threw: " + plEx.Message;
                            }
                        }
                        else if (placeFloorPlan)
                        {
                            placeNote = "No FloorPlan view exists for this level — sheet created empty.";
                        }

                        tx.Commit();
                        created.Add(new
                        {
                            levelId = level.Id.ToLong(),
                            levelName = level.Name,
                            sheetViewId = sheet.Id.ToLong(),
                            sheetNumber = sheet.SheetNumber,
                            sheetName = sheet.Name,
                            placedViewId = placedViewId?.ToLong(),
                            placeNote = placeNote
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failure rolls back only this level's transaction; sheets already
                        // committed for earlier levels stay in the model.
                        failures.Add(new { levelId = level.Id.ToLong(), levelName = level.Name, error = ex.Message });
                    }
                }

                return (object)new
                {
                    // ok is true if anything was created even when others failed, and true for an
                    // all-skipped run with no failures; it is false when every attempt failed.
                    ok = created.Count > 0 || (skipped.Count > 0 && failures.Count == 0),
                    requestedLevels = targets.Count,
                    createdCount = created.Count,
                    skippedCount = skipped.Count,
                    failedCount = failures.Count,
                    created,
                    skipped,
                    failures,
                    note = $"Created {created.Count} sheet(s); skipped {skipped.Count}; failed {failures.Count}."
                };
            }, "create_sheets_for_levels");
        }

        /// <summary>
        /// Tries prefix+number, then suffixes _A through _Z; example: with A-100 and A-100_A taken,
        /// this returns A-100_B. It never advances to the next integer.
        /// </summary>
        private static string NextFreeNumber(string prefix, int startNum, HashSet<string> used)
        {
            string candidate = prefix + startNum.ToString();
            if (!used.Contains(candidate)) return candidate;
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                string candidate2 = candidate + "_" + letter;
                if (!used.Contains(candidate2)) return candidate2;
            }
            // Once all 26 letter suffixes are taken, a random 4-hex suffix is used; it is not
            // checked against the used set.
            return candidate + "_" + System.Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>
        /// Swallows and logs any exception so a single rejected property does not abort the sheet's
        /// transaction.
        /// </summary>
        private static void TrySet(System.Action a) { try { a(); } catch (Exception ex) { PilotLog.Warn("create_sheets_for_levels TrySet: " + ex.Message); } }
    }
}
