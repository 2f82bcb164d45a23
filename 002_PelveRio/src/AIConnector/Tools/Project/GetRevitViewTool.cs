using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// "See what you build" tool: rasterises a graphical view (floor/ceiling plan,
/// section, elevation, 3D view, drafting view) to a PNG that the model is shown
/// directly, as a real image content part.
///
/// This closes a real feedback gap: without it the model can change the model
/// but has no way to verify the result.
///
/// Privacy note: rendering goes through Revit's local export API. No file is left
/// on disk afterwards; the PNG is read into memory and only travels to the provider
/// as part of the user's existing, explicitly-initiated conversation.
/// </summary>
internal static class GetRevitViewTool
{
    /// <summary>
    /// DefaultPixelSize and MaxPixelSize bound the image size, which drives the token cost of the
    /// returned image.
    /// </summary>
    private const int DefaultPixelSize = 1100;
    private const int MaxPixelSize = 2000;

    [PilotTool(
        name: "get_revit_view",
        description:
            "Renders a picture of a view in the open Revit project so the result of your " +
            "own work can be checked by eye - use it after placing or editing something to " +
            "confirm it looks right, or when the user asks 'show me' / 'how does it look'. " +
            "Renders the active view by default; pass viewName to render a different one " +
            "(it becomes active). " +
            "Graphical views only - plans, sections, elevations, 3D, drafting - not " +
            "schedules. The picture comes from the model the user already has open and is " +
            "shown back in this same conversation; it is not saved to disk and not sent " +
            "anywhere else. Call it when you need to look, not after every step - images " +
            "are token-expensive.",
        ReadOnly = true,
        Category = "Project",
        Summary = "Renders a view as a picture so model changes can be checked visually.")]
    public static async System.Threading.Tasks.Task<object> Execute(
        [PilotParam("Name of the view to export. Omit to export the currently active view.", Required = false)]
        string? viewName = null,
        [PilotParam("Image size in pixels along the longer side. Default 1100, max 2000. Smaller = fewer tokens.", Required = false)]
        int pixelSize = DefaultPixelSize)
    {
        // Zero or negative sizes fall back to the default and large ones clamp to the max, e.g.
        // 5000 becomes 2000 and -1 becomes 1100.
        if (pixelSize <= 0) pixelSize = DefaultPixelSize;
        if (pixelSize > MaxPixelSize) pixelSize = MaxPixelSize;

        // Uses a 60-second timeout because an image export can take far longer than a plain read.
        return await RevitApiBridge.InvokeAsync<object>((System.Func<UIApplication, object>)(app =>
        {
            UIDocument? uidoc = app.ActiveUIDocument;
            Document? doc = uidoc?.Document;
            if (doc is null) return ToolError.NoActiveDocument();

            // ----------------------------------------------------------------
            // Resolve the target view: by name when given, else the active one
            // ----------------------------------------------------------------
            View? target = doc.ActiveView;

            if (!string.IsNullOrWhiteSpace(viewName))
            {
                // Matching trims the input and ignores case; templates are skipped, and if two
                // views share a name the first one the collector returns wins.
                View? match = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate &&
                                         string.Equals(v.Name, viewName.Trim(), System.StringComparison.OrdinalIgnoreCase));

                if (match is null)
                {
                    // Lists only printable, non-template views as suggestions, so the model is
                    // offered names it can actually render.
                    System.Collections.Generic.IEnumerable<string> available = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => !v.IsTemplate && v.CanBePrinted)
                        .Select(v => v.Name);
                    return ToolError.NotFound("View", viewName, available,
                        "Pick one of the exportable views below, or omit viewName for the active view.");
                }

                target = match;

                // The exporter works on the active view; switch to it so the render is right.
                try { uidoc!.ActiveView = target; }
                catch (System.Exception ex)
                {
                    return ToolError.Fail(
                        $"Revit could not activate view '{target.Name}': {ex.Message}",
                        "Try a different view, or omit viewName to render the active view.");
                }
            }

            if (target is null)
            {
                return ToolError.Fail("No view to export.", "Open a graphical view in Revit first.");
            }

            // Schedules cannot be rasterised.
            if (target.ViewType == ViewType.Schedule ||
                target.ViewType == ViewType.ColumnSchedule ||
                target.ViewType == ViewType.PanelSchedule)
            {
                return ToolError.Fail(
                    $"View '{target.Name}' is a schedule and cannot be exported as an image.",
                    "Use a graphical view (plan, section, elevation, 3D, drafting) or query the schedule data instead.");
            }

            // ----------------------------------------------------------------
            // Export to a throwaway directory, pick up the file ourselves
            // ----------------------------------------------------------------
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PelveRio", "PilotViewExport");
            // CreateDirectory does nothing if the folder already exists, so repeated calls reuse
            // the same folder.
            System.IO.Directory.CreateDirectory(dir);

            // Clean previous exports so we never pick up a stale file.
            foreach (string f in SafeEnumerate(dir))
                try { System.IO.File.Delete(f); } catch { /* best effort */ }

            // Passed without an extension, because Revit adds the extension and may add a suffix
            // to the name.
            string basePath = System.IO.Path.Combine(dir, "pilot_view");

            try
            {
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.CurrentView,
                    FilePath = basePath,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = pixelSize,
                    FitDirection = FitDirectionType.Horizontal
                };

                // ExportRange.CurrentView exports the active view, which is why the view switch
                // above must come first.
                doc.ExportImage(options);
            }
            catch (System.Exception ex)
            {
                return ToolError.Fail(
                    $"Revit could not export view '{target.Name}': {ex.Message}",
                    "Some view types or empty views can't be rasterized. Try a different view.");
            }

            // Newest PNG in the export folder; Revit may append a suffix to the file name.
            string? png = SafeEnumerate(dir)
                .Where(f => f.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => SafeWriteTime(f))
                .FirstOrDefault();

            // An export can succeed yet write no file, so both a missing match and a vanished file
            // count as failure.
            if (png is null || !System.IO.File.Exists(png))
            {
                return ToolError.Fail("Export produced no image file.", 
                    "Try a different view or smaller pixelSize.");
            }

            string base64;
            try
            {
                // The whole PNG is read into memory before the delete in finally, so the file can
                // go while the image is still returned.
                base64 = System.Convert.ToBase64String(System.IO.File.ReadAllBytes(png));
            }
            catch (System.Exception ex)
            {
                return ToolError.Fail($"Could not read exported image: {ex.Message}");
            }
            finally
            {
                // Privacy: no trace of the model is kept on disk after this tool returns
                try { System.IO.File.Delete(png); } catch { /* best effort */ }
            }
            // The image goes back as an image part rather than as text.
            return new PilotImageResult(
                base64,
                "image/png",
                $"View '{target.Name}' ({target.ViewType}), {pixelSize}px.");
        }), "get_revit_view", System.TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Returns an empty array instead of throwing, so the cleanup and lookup steps cannot abort the
    /// tool.
    /// </summary>
    private static string[] SafeEnumerate(string dir)
    {
        try { return System.IO.Directory.GetFiles(dir); } catch { return System.Array.Empty<string>(); }
    }

    /// <summary>
    /// Files whose time cannot be read sort last, because MinValue is the earliest possible time.
    /// </summary>
    private static System.DateTime SafeWriteTime(string path)
    {
        try { return System.IO.File.GetLastWriteTimeUtc(path); } catch { return System.DateTime.MinValue; }
    }
}
