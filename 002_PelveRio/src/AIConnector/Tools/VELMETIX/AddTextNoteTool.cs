/*
 * Places a text note in a view at a given XY. It first checks the document and the text, then
 * picks the view (explicit id or active) and a TextNoteType (by case-insensitive name, or the
 * first one found). The note is created in a single transaction, and the tool returns its id, view
 * name, position and type. Every failure stage returns an ok=false object rather than throwing.
 */
using System;
using System.Linq;
using PelveRio.Core.Utils;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Drops a TextNote into a view at a given XY. Use for "put a text note saying X here"
    /// requests. Coordinates are in view coordinate space (feet, internal units). Smart
    /// defaults: omit viewId → active view; omit textType → first available TextNoteType.
    /// </summary>
    internal static class AddTextNoteTool
    {
        [PilotTool("add_text_note",
            "Adds a text annotation (TextNote) to a view at a given XY. Use for 'put a note saying " +
            "X here', 'mark this with text'. Coordinates are in Revit internal feet within the view's " +
            "coordinate space. Smart defaults: omit viewId for active view; omit textType for the " +
            "project's first available TextNoteType. Returns the new note's id.",
            ReadOnly = false,
            Category = "VELMETIX",
            Summary = "Adds a text annotation to a view at a given XY.")]
        public static async System.Threading.Tasks.Task<object> Execute(
            [PilotParam("Text content of the note (line breaks allowed).", Required = true)]
            string text,
            [PilotParam("X position in the view, in feet.", Required = true)]
            double x,
            [PilotParam("Y position in the view, in feet.", Required = true)]
            double y,
            [PilotParam("Id of the view to drop the note in. Default: active view.")]
            long viewId = 0,
            [PilotParam("Name of the TextNoteType to use. Default: first available text type.")]
            string? textType = null)
        {
            return await RevitApiBridge.InvokeAsync(application =>
            {
                var doc = application.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                // IsNullOrEmpty is used, so whitespace-only text passes this check.
                if (string.IsNullOrEmpty(text))
                    return (object)new { ok = false, error = "Text is empty — nothing to write." };

                View? view;
                // A viewId of 0 or below selects the active view. An id that resolves to a
                // non-View element also fails, because the as cast yields null.
                if (viewId > 0)
                {
                    view = doc.GetElement(IdUtil.FromLong(viewId)) as View;
                    if (view == null)
                        return (object)new { ok = false, error = $"View with id {viewId} not found." };
                }
                else
                {
                    view = doc.ActiveView;
                    if (view == null)
                        return (object)new { ok = false, error = "No active view to drop the note into." };
                }

                // All text types are collected once and reused both for the lookup and for the
                // list of names in the error.
                var types = new FilteredElementCollector(doc)
                    .OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();

                TextNoteType? resolvedType;
                if (!string.IsNullOrWhiteSpace(textType))
                {
                    // The requested name is compared as given, without trimming, and
                    // case-insensitively.
                    resolvedType = types.FirstOrDefault(t =>
                        string.Equals(t.Name, textType, StringComparison.OrdinalIgnoreCase));
                    if (resolvedType == null)
                        return (object)new
                        {
                            // At most 8 available names are listed, with an ellipsis if there are
                            // more. For example, 10 types show 8 names followed by "…".
                            ok = false,
                            error = "TextNoteType '" + textType + "' not found. Available: " +
                                    string.Join(", ", types.Select(t => t.Name).Take(8)) +
                                    (types.Count > 8 ? "…" : "")
                        };
                }
                else
                {
                    resolvedType = types.FirstOrDefault();
                    if (resolvedType == null)
                        return (object)new { ok = false, error = "No TextNoteType loaded in this project." };
                }

                TextNote note;
                try
                {
                    using var tx = new Transaction(doc, "Add text note");
                    tx.Start();
                    // The note's anchor point is built with Z fixed at 0.
                    note = TextNote.Create(doc, view.Id, new XYZ(x, y, 0), text, resolvedType.Id);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Creation or commit exceptions come back as an ok=false message and are not
                    // rethrown.
                    return (object)new { ok = false, error = "Note creation failed: " + ex.Message };
                }

                // position echoes the requested x and y as passed in.
                return new
                {
                    ok = true,
                    noteId = (long)IdUtil.ToLong(note.Id),
                    viewName = view.Name,
                    position = new { x = x, y = y },
                    textType = resolvedType.Name,
                    message = "Placed note in '" + view.Name + "'."
                };
            }, "add_text_note");
        }
    }
}
