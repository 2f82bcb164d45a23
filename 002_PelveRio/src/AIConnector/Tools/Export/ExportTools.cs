// Document export / link tools. IFC export, PDF export, and
// linking external files (DWG / DXF / DGN / Revit). Imports are explicit-opt-in
// only — they never fire unless the LLM (or a human) actually asks for it.

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Export;

/// <summary>
/// Holds three tools that run through RevitApiBridge.InvokeAsync with explicit timeouts. The two
/// export tools share the folder and file-name helpers at the bottom of the class.
/// </summary>
internal static class ExportTools
{
    // ─────────────────────────────────────────────────────── export_ifc
    [PilotTool("export_ifc",
        "Exports the model to IFC. ifcVersion = 'IFC4' (default) or 'IFC2x3'. " +
        "Defaults: folder → project folder (or Documents if unsaved); fileName → project title. " +
        "Returns the output path. Use for 'IFC al', 'export to IFC'.",
        ReadOnly = true, Category = "Export", Summary = "Exports the model to IFC (IFC4/IFC2x3).")]
    public static Task<object?> ExportIfc(
        [PilotParam("Output folder. Default: project folder or Documents.", Required = false)] string? folderPath = null,
        [PilotParam("Output file name (without extension). Default: project title.", Required = false)] string? fileName = null,
        [PilotParam("IFC version: 'IFC4' (default) or 'IFC2x3'.", Required = false)] string? ifcVersion = "IFC4")
    {
        // The 180-second timeout is passed to the bridge together with the tool label.
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return (object?)ToolError.NoActiveDocument();

            // ResolveFolder always returns a folder, so its error output has to be checked before
            // the folder is used.
            var folder = ResolveFolder(doc, folderPath, out var folderError);
            if (folderError is not null) return folderError;

            // Caller-supplied names are sanitized the same way as the default title.
            var baseName = string.IsNullOrWhiteSpace(fileName) ? SafeTitle(doc) : SanitizeName(fileName);

            var opts = new IFCExportOptions();
            // Only "IFC2x3", compared after trimming and without regard to case, selects IFC2x3.
            // Null, "IFC4" and any unrecognised text such as "IFC4x3" all give IFC4.
            opts.FileVersion = string.Equals(ifcVersion?.Trim(), "IFC2x3", StringComparison.OrdinalIgnoreCase)
                ? IFCVersion.IFC2x3
                : IFCVersion.IFC4;

            try
            {
                // IFC export only works inside a transaction (no modification committed).
                using var tx = new Transaction(doc, "Export IFC");
                tx.Start();
                doc.Export(folder, baseName, opts);
                // The rollback discards only changes made to the document; the IFC file written to
                // disk by Export remains.
                tx.RollBack();
            }
            catch (Exception ex)
            {
                return (object?)ToolError.Fail("IFC export failed: " + ex.Message);
            }

            // The path is built from the folder and name rather than returned by Export. The
            // exists field reports whether a file is actually there.
            var expected = Path.Combine(folder, baseName + ".ifc");
            return new
            {
                ok = true,
                path = expected,
                exists = File.Exists(expected),
                ifcVersion = opts.FileVersion.ToString(),
                message = $"Exported IFC to {expected}.",
            };
        }, "export_ifc", TimeSpan.FromSeconds(180));
    }

    // ───────────────────────────────────────────────────── export_document
    [PilotTool("export_document",
        "Exports one or more views to a single PDF. viewNames = views to export (default: active view). " +
        "Defaults: folder → project folder; fileName → project title. Returns the output path. Use for 'PDF al', 'export sheets to PDF'. " +
        "(For a quick on-screen image use get_revit_view instead.)",
        ReadOnly = true, Category = "Export", Summary = "Exports views to a combined PDF.")]
    public static Task<object?> ExportDocument(
        [PilotParam("View names to export. Default: active view.", Required = false)] string[]? viewNames = null,
        [PilotParam("Output folder. Default: project folder or Documents.", Required = false)] string? folderPath = null,
        [PilotParam("Output file name (without extension). Default: project title.", Required = false)] string? fileName = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return (object?)ToolError.NoActiveDocument();

            var folder = ResolveFolder(doc, folderPath, out var folderError);
            if (folderError is not null) return folderError;

            var baseName = string.IsNullOrWhiteSpace(fileName) ? SafeTitle(doc) : SanitizeName(fileName);

            // Resolve views.
            var ids = new System.Collections.Generic.List<ElementId>();
            var notFound = new System.Collections.Generic.List<string>();
            // With no view names given, only the active view is used, and it must be printable.
            if (viewNames is null || viewNames.Length == 0)
            {
                var av = doc.ActiveView;
                if (av is null || !av.CanBePrinted)
                    return (object?)ToolError.Fail("Active view cannot be printed.", "Open a printable view or pass viewNames.");
                ids.Add(av.Id);
            }
            else
            {
                // Templates and non-printable views are excluded here. A requested name that
                // matches only such a view is therefore reported as not found.
                var all = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted)
                    .ToList();
                foreach (var vn in viewNames)
                {
                    // Matching trims the requested name and ignores case. If several views share a
                    // name, the first one collected is used.
                    var match = all.FirstOrDefault(x => string.Equals(x.Name, vn?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (match is null) notFound.Add(vn!);
                    else ids.Add(match.Id);
                }
                // The export fails only if no name matched. A partial match exports the views it
                // found and lists the rest in notFound.
                if (ids.Count == 0)
                    return (object?)ToolError.NotFound("View", string.Join(", ", notFound), all.Select(v => v.Name));
            }

            try
            {
                // With Combine set, every view goes into one PDF named after baseName, which is
                // why the expected path below uses baseName.
                var pdfOpts = new PDFExportOptions { FileName = baseName, Combine = true };
                // Unlike the IFC export, the PDF export is not wrapped in a transaction.
                doc.Export(folder, ids, pdfOpts);
            }
            catch (Exception ex)
            {
                return (object?)ToolError.Fail("PDF export failed: " + ex.Message);
            }

            var expected = Path.Combine(folder, baseName + ".pdf");
            return new
            {
                ok = true,
                path = expected,
                exists = File.Exists(expected),
                viewCount = ids.Count,
                notFound = notFound.Count == 0 ? null : notFound,
                message = $"Exported {ids.Count} view(s) to {expected}.",
            };
        }, "export_document", TimeSpan.FromSeconds(180));
    }

    // ────────────────────────────────────────────────────────── link_file
    [PilotTool("link_file",
        "Links (or imports) an external file into the active document. Supported: .rvt (Revit link), .dwg/.dxf (CAD), .dgn (MicroStation). " +
        "Set importInsteadOfLink=true to import CAD geometry instead of linking. CAD is placed in the active view. " +
        "Use for 'dwg link et', 'link a Revit model'.",
        ReadOnly = false, Category = "Export", Summary = "Links or imports a DWG/DXF/DGN/RVT file.")]
    public static Task<object?> LinkFile(
        [PilotParam("Full path to the file to link/import.", Required = true)] string filePath,
        [PilotParam("If true, import CAD geometry instead of linking. Ignored for .rvt. Default false.", Required = false)] bool importInsteadOfLink = false)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return (object?)ToolError.NoActiveDocument();

            // The file's existence is checked before Revit is called, so a bad path returns a hint
            // instead of an exception.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return (object?)ToolError.Fail("File not found: " + filePath, "Pass a full, existing path.");

            // The extension is lowercased, so ".DWG" and ".dwg" take the same branch.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            try
            {
                if (ext == ".rvt")
                {
                    // A Revit link needs a ModelPath rather than a plain string, and it is created
                    // inside its own transaction. The CAD calls below open their own transaction.
                    var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
                    using var tx = new Transaction(doc, "Link Revit model");
                    tx.Start();
                    var linkType = RevitLinkType.Create(doc, modelPath, new RevitLinkOptions(false));
                    // The link instance is created from the new link type's id, so the type must
                    // exist first within the same transaction.
                    var linkInstance = RevitLinkInstance.Create(doc, linkType.ElementId);
                    var lid = linkInstance.Id;
                    tx.Commit();
                    return new
                    {
                        ok = true,
                        linked = true,
                        kind = "rvt",
                        linkInstanceId = IdUtil.ToLong(lid),
                        path = filePath,
                        message = $"Linked Revit model {Path.GetFileName(filePath)}.",
                    };
                }
                else
                {
                    // CAD is placed into a view, so an active view is required here; the .rvt
                    // branch does not need one.
                    var view = doc.ActiveView;
                    if (view is null) return (object?)ToolError.Fail("No active view to place the CAD file into.");

                    // The transaction starts before the extension is checked. Early returns below
                    // leave it uncommitted, and disposing it rolls back any partial link or
                    // import.
                    using var tx = new Transaction(doc, importInsteadOfLink ? "Import CAD file" : "Link CAD file");
                    tx.Start();

                    if (ext == ".dwg" || ext == ".dxf")
                    {
                        // ThisViewOnly=false means the CAD geometry is not limited to the active
                        // view, even though the view is passed to the call.
                        var opts = new DWGImportOptions { ThisViewOnly = false };
                        // Both branches write to the same out variable, so the check below is the
                        // same for link and import.
                        var ok = importInsteadOfLink
                            ? doc.Import(filePath, opts, view, out var imported)
                            : doc.Link(filePath, opts, view, out imported);
                        if (!ok || imported == ElementId.InvalidElementId)
                            return (object?)ToolError.Fail($"Revit refused to {(importInsteadOfLink ? "import" : "link")} {ext}.");
                        tx.Commit();
                        return new
                        {
                            ok = true,
                            linked = !importInsteadOfLink,
                            imported = importInsteadOfLink,
                            kind = ext.TrimStart('.'),
                            importId = IdUtil.ToLong(imported),
                            viewName = view.Name,
                            path = filePath,
                            message = $"{(importInsteadOfLink ? "Imported" : "Linked")} {Path.GetFileName(filePath)} into view '{view.Name}'.",
                        };
                    }
                    // DGN uses the same flow as DWG/DXF, only with DGNImportOptions.
                    if (ext == ".dgn")
                    {
                        var opts = new DGNImportOptions { ThisViewOnly = false };
                        var ok = importInsteadOfLink
                            ? doc.Import(filePath, opts, view, out var imported)
                            : doc.Link(filePath, opts, view, out imported);
                        if (!ok || imported == ElementId.InvalidElementId)
                            return (object?)ToolError.Fail($"Revit refused to {(importInsteadOfLink ? "import" : "link")} {ext}.");
                        tx.Commit();
                        return new
                        {
                            ok = true,
                            linked = !importInsteadOfLink,
                            imported = importInsteadOfLink,
                            kind = ext.TrimStart('.'),
                            importId = IdUtil.ToLong(imported),
                            viewName = view.Name,
                            path = filePath,
                            message = $"{(importInsteadOfLink ? "Imported" : "Linked")} {Path.GetFileName(filePath)} into view '{view.Name}'.",
                        };
                    }
                    // An unsupported extension returns without Commit, so nothing from the started
                    // transaction is kept.
                    return (object?)ToolError.Fail($"Unsupported file type '{ext}'.", "Supported: .rvt, .dwg, .dxf, .dgn.");
                }
            }
            catch (Exception ex)
            {
                // The catch covers both the .rvt branch and the CAD branches; an exception leaves
                // any open transaction uncommitted.
                return (object?)ToolError.Fail("Link/import failed: " + ex.Message);
            }
        }, "link_file", TimeSpan.FromSeconds(120));
    }

    /// <summary>
    /// Folder order: the explicit folderPath if given; otherwise the saved document's directory;
    /// otherwise, for an unsaved document with an empty PathName or if the lookup throws, My
    /// Documents. The folder is returned even when error is set.
    /// </summary>
    private static string ResolveFolder(Document doc, string? folderPath, out object? error)
    {
        error = null;
        var folder = folderPath;
        if (string.IsNullOrWhiteSpace(folder))
        {
            try
            {
                folder = string.IsNullOrWhiteSpace(doc.PathName)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Path.GetDirectoryName(doc.PathName)!;
            }
            catch { folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
        }
        try
        {
            // CreateDirectory does nothing for an existing folder, so this only creates missing
            // folders and surfaces paths that cannot be used.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            error = ToolError.Fail("Cannot use output folder '" + folder + "': " + ex.Message);
        }
        return folder;
    }

    /// <summary>
    /// Example: the title "Tower.rvt" gives "Tower". An empty title, or an exception while reading
    /// it, gives "export".
    /// </summary>
    private static string SafeTitle(Document doc)
    {
        try
        {
            var t = doc.Title;
            return string.IsNullOrWhiteSpace(t) ? "export" : SanitizeName(Path.GetFileNameWithoutExtension(t));
        }
        catch { return "export"; }
    }

    /// <summary>
    /// Each invalid file-name character is replaced by '_' before trimming, so "A/B:C" becomes
    /// "A_B_C". Leading and trailing spaces are removed afterwards.
    /// </summary>
    private static string SanitizeName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim();
    }
}
