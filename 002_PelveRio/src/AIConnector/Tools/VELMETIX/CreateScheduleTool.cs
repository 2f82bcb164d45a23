/*
 * Creates a schedule view for one category in the active document and adds requested fields by
 * matching them against the schedule's schedulable fields, then applies an optional name.
 * CategoryResolver turns the category text into a BuiltInCategory, which must also exist in the
 * document. All edits happen in one transaction. Requested fields that do not match, or that
 * cannot be added, are collected instead of failing the call, and the result reports both the
 * added and the unknown names.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>create_schedule tool — creates a schedule and adds the listed fields.</summary>
internal static class CreateScheduleTool
{
    [PilotTool("create_schedule",
        "Creates a schedule for a category and adds the requested fields by name. Category accepts English Revit names or OST_* ids ('Walls', 'Doors', 'Rooms', 'Structural Columns'). 'fields' is a list of parameter names to include (e.g. ['Mark','Comments','Area']); unknown field names are skipped and reported. Omit fields to create an empty schedule. Use for 'create a door schedule'.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a schedule for a category with chosen fields.")]
    public static Task<object> Execute(
        [PilotParam("Category to schedule (e.g. 'Walls', 'Rooms', 'Structural Columns').", Required = true)] string category,
        [PilotParam("Field/parameter names to add, in order. Unknown names are skipped.", Required = false)] string[]? fields = null,
        [PilotParam("Optional schedule name.", Required = false)] string? name = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();

            // INVALID means the text named no known category. A null from GetCategory means the
            // category exists but is not available in this document.
            var bic = CategoryResolver.Resolve(category);
            if (bic == BuiltInCategory.INVALID)
                return ToolError.CategoryNotFound(category);

            var cat = Category.GetCategory(doc, bic);
            if (cat == null)
                return ToolError.Fail($"Category '{category}' is not available in this document.");

            var added   = new List<string>();
            var unknown = new List<string>();

            ViewSchedule? schedule;
            try
            {
                using Transaction tx = new Transaction(doc, "Create schedule");
                tx.Start();
                schedule = ViewSchedule.CreateSchedule(doc, cat.Id);

                if (fields != null && fields.Length > 0)
                {
                    var def = schedule.Definition;
                    // Available fields come from the new schedule's own definition, so they depend
                    // on the chosen category.
                    var available = def.GetSchedulableFields();
                    foreach (var want in fields)
                    {
                        // Blank entries are skipped silently and appear in neither the added nor
                        // the unknown list.
                        if (string.IsNullOrWhiteSpace(want)) continue;
                        // Each request is compared with the fields' display names, trimmed and
                        // case-insensitive. The first match wins, and a field whose name cannot be
                        // read never matches.
                        var match = available.FirstOrDefault(f =>
                            string.Equals(SafeFieldName(f, doc), want.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (match == null)
                        {
                            // Unknown entries keep the caller's original text, while added entries
                            // are stored trimmed. For example, ' Mark ' is reported as 'Mark' when
                            // found.
                            unknown.Add(want);
                            continue;
                        }
                        // A field that matches but is refused by AddField is also reported as
                        // unknown, so one bad field does not abort the schedule.
                        try { def.AddField(match); added.Add(want.Trim()); }
                        catch { unknown.Add(want); }
                    }
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The trimmed name is applied after the fields. A refused name is only logged,
                    // and the schedule keeps the name Revit assigned.
                    try { schedule.Name = name!.Trim(); }
                    catch (Exception renameEx) { PilotLog.Warn("create_schedule name: " + renameEx.Message); }
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                return ToolError.Fail("Schedule creation failed: " + ex.Message);
            }

            // unknownFields is null when every requested name was either added or skipped as
            // blank.
            return new
            {
                success    = true,
                scheduleId = IdUtil.ToLong(schedule.Id),
                name       = schedule.Name,
                category   = bic.ToString(),
                fields     = added,
                unknownFields = unknown.Count > 0 ? unknown : null,
                message    = $"Created schedule '{schedule.Name}' with {added.Count} field(s)."
            };
        }, "create_schedule");
    }

    /// <summary>
    /// Any exception from GetName yields null, and string.Equals never treats null as equal to a
    /// trimmed request string.
    /// </summary>
    private static string? SafeFieldName(SchedulableField f, Document doc)
    {
        try { return f.GetName(doc); } catch { return null; }
    }
}
