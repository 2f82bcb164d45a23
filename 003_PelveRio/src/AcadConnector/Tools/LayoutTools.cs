/*
 * Exposes AutoCAD paper-space operations as tools: listing and creating layouts, adding and
 * scaling floating viewports, plotting a layout to PDF, and saving the whole database as DWG or
 * DXF. Each public method hands a lambda to AcadApiBridge.InvokeAsync, which supplies the document
 * whose Database the lambda reads or writes inside its own transaction. Results are anonymous
 * objects carrying a success flag, and invalid input is rejected with an early return before
 * anything in the drawing changes. Every tool except list_layouts catches exceptions and reports
 * the message in an error field. Layouts are addressed by name through the layout dictionary,
 * while viewports are addressed by the hex handle that create_viewport returns, which
 * set_viewport_scale then takes. The class has no fields, so calls share no state beyond the
 * drawing itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools
{
    /// <summary>
    /// Paper Space Layouts tools: list / create layouts, viewport management, plot to PDF and full
    /// drawing export. Per‑layout VIEWPORT tools also live here because each viewport is owned by a
    /// specific layout.
    ///
    /// Plotting uses the built‑in 'DWG To PDF.pc3' plotter and is best‑effort — check the returned
    /// success flag. All work runs via <see cref="AcadApiBridge"/>; plotting is wrapped in a
    /// try/catch so an unavailable plotter returns success=false rather than crashing the host.
    /// </summary>
    internal static class LayoutTools
    {
        [PilotTool(
            "list_layouts",
            "List every paper-space layout in the active drawing. Returns each layout's name, tab order (its left-to-right position in the layout tabs), whether it is the Model tab, and its persistent hex handle. Read-only.",
            ReadOnly = true,
            Category = "Layouts",
            Summary = "List paper-space layouts")]
        public static Task<object> ListLayouts()
        {
            // Unlike the other tools this one has no try/catch, so an exception from a lookup or
            // the transaction is not turned into a success=false result here.
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                // Each row is paired with its tab order as the key, because the dictionary walk
                // below yields entries in dictionary order rather than tab order; the keys let the
                // rows be sorted afterwards.
                var rows = new List<KeyValuePair<int, object>>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lm = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in lm)
                    {
                        // Entries that do not open as a Layout are skipped rather than failing the
                        // whole listing.
                        if (!(tr.GetObject(entry.Value, OpenMode.ForRead) is Layout lay))
                            continue;
                        // The Model tab is a Layout whose ModelType is true.
                        rows.Add(new KeyValuePair<int, object>(lay.TabOrder, new
                        {
                            name = lay.LayoutName,
                            tabOrder = lay.TabOrder,
                            isModel = lay.ModelType,
                            handle = AcadToolHelpers.HandleOf(lay),
                        }));
                    }
                    // Nothing was opened for write, so committing only ends the transaction; no
                    // objects change.
                    tr.Commit();
                }

                // Sort by ascending tab order (left-to-right) to give a sensible reading order.
                var layouts = rows.OrderBy(r => r.Key).Select(r => r.Value).ToList();
                // count includes the Model tab, so a drawing with Model, Layout1 and Layout2
                // reports 3, and OrderBy is stable, so two entries with equal tab order keep their
                // dictionary order.
                return (object)new
                {
                    success = true,
                    count = layouts.Count,
                    layouts = layouts,
                };
            });
        }

        [PilotTool(
            "create_layout",
            "Create a new empty paper-space layout (a plot sheet) with the given name. Fails (success=false) if a layout with that name already exists. Returns the new layout's hex handle and tab order.",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Create a paper-space layout")]
        public static Task<object> CreateLayout(
            [PilotParam("Name for the new layout tab (must be unique in the drawing).")]
            string name)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    // Blank or whitespace-only names are rejected before LayoutManager is touched.
                    if (string.IsNullOrWhiteSpace(name))
                        return (object)new { success = false, error = "Layout name is required." };

                    // A duplicate name returns success=false before CreateLayout is called, so an
                    // existing layout is never altered.
                    var lm = LayoutManager.Current;
                    if (lm.LayoutExists(name))
                        return (object)new { success = false, error = $"A layout named '{name}' already exists." };

                    // CreateLayout gives back only the new ObjectId, so the handle and tab order
                    // are read in a separate short transaction afterwards.
                    var id = lm.CreateLayout(name);

                    string handle;
                    int tabOrder;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lay = (Layout)tr.GetObject(id, OpenMode.ForRead);
                        handle = AcadToolHelpers.HandleOf(lay);
                        tabOrder = lay.TabOrder;
                        tr.Commit();
                    }

                    return (object)new { success = true, name = name, handle = handle, tabOrder = tabOrder };
                }
                catch (Exception e)
                {
                    // Any exception, including one raised by CreateLayout for a name it refuses,
                    // becomes success=false carrying the exception's message.
                    return (object)new { success = false, error = e.Message };
                }
            });
        }

        [PilotTool(
            "create_viewport",
            "Add a rectangular floating viewport to the paper space of the named layout. centerX/centerY position the viewport center on the sheet and width/height are its size, all in the layout's paper units (typically mm or inches). The viewport is switched on so model-space geometry shows through. Returns the new viewport's hex handle (pass it to set_viewport_scale).",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Add a viewport to a layout")]
        public static Task<object> CreateViewport(
            [PilotParam("Target layout name whose paper space receives the viewport.")]
            string layoutName,
            [PilotParam("Viewport center X on the sheet, in paper units.")]
            double centerX,
            [PilotParam("Viewport center Y on the sheet, in paper units.")]
            double centerY,
            [PilotParam("Viewport width, in paper units (must be positive).")]
            double width,
            [PilotParam("Viewport height, in paper units (must be positive).")]
            double height)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    if (string.IsNullOrWhiteSpace(layoutName))
                        return (object)new { success = false, error = "layoutName is required." };
                    // Zero or negative sizes are rejected before any transaction opens, e.g.
                    // width=0 with height=50 returns at once.
                    if (width <= 0 || height <= 0)
                        return (object)new { success = false, error = "width and height must be positive." };

                    string handle;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lm = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                        // Lookup uses the exact dictionary key; on a miss the result of
                        // AcadNameSuggest.Miss is returned, built from all existing layout names
                        // and pointing at list_layouts, and the transaction is disposed
                        // uncommitted so nothing is written.
                        if (!lm.Contains(layoutName))
                        {
                            var lmCand = AcadNameSuggest.DictionaryKeys(lm);
                            return (object)AcadNameSuggest.Miss("layout", layoutName, lmCand, "list_layouts");
                        }
                        var lay = (Layout)tr.GetObject(lm.GetAt(layoutName), OpenMode.ForRead);
                        // Each layout owns a block table record that holds its paper-space
                        // entities; opening it for write is what allows the viewport to be
                        // appended.
                        var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);

                        var vp = new Viewport();
                        // The viewport is appended and registered with the transaction before its
                        // geometry is set, so every property write goes to an object already in
                        // the database, and the commit below persists them together.
                        btr.AppendEntity(vp);
                        tr.AddNewlyCreatedDBObject(vp, true);

                        // Values are paper-space coordinates; e.g. centerX=150, centerY=100,
                        // width=200, height=120 gives a viewport spanning X 50 to 250 and Y 40 to
                        // 160 on the sheet, at Z=0.
                        vp.CenterPoint = new Autodesk.AutoCAD.Geometry.Point3d(centerX, centerY, 0);
                        vp.Width = width;
                        vp.Height = height;

                        // Turning the viewport on is what makes model space actually appear;
                        // a failure here must not abort the tool.
                        try { vp.On = true; } catch { }

                        // The handle is read before commit; it is the string a caller later passes
                        // to set_viewport_scale.
                        handle = AcadToolHelpers.HandleOf(vp);
                        tr.Commit();
                    }

                    return (object)new { success = true, handle = handle, layoutName = layoutName };
                }
                catch (Exception e)
                {
                    return (object)new { success = false, error = e.Message };
                }
            });
        }

        [PilotTool(
            "set_viewport_scale",
            "Set the model-to-paper scale of a paper-space viewport, addressed by its hex handle. 'scale' is the decimal ratio model:paper — e.g. 0.01 for 1:100, 0.02 for 1:50, 1.0 for 1:1. Fails (success=false) if the handle is not a viewport.",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Set a viewport's scale")]
        public static Task<object> SetViewportScale(
            [PilotParam("Hex handle of the viewport to scale.")]
            string viewportHandle,
            [PilotParam("Scale as a decimal ratio model:paper (0.01 = 1:100).")]
            double scale)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    if (scale <= 0)
                        return (object)new { success = false, error = "scale must be a positive decimal (e.g. 0.01 for 1:100)." };

                    // The handle is resolved to an ObjectId before any transaction opens; a null
                    // id means nothing in this database carries that handle.
                    var id = AcadToolHelpers.ResolveHandle(db, viewportHandle);
                    if (id.IsNull)
                        return (object)new { success = false, error = $"No object found for handle '{viewportHandle}'." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // The as-cast turns any non-viewport entity into a success=false result
                        // instead of an InvalidCastException; that early return disposes the
                        // transaction uncommitted.
                        var vp = tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                        if (vp == null)
                            return (object)new { success = false, error = $"Handle '{viewportHandle}' is not a viewport." };

                        // CustomScale takes the ratio as given, e.g. scale 0.02 (1:50) means one
                        // paper unit shows 50 model units.
                        vp.CustomScale = scale;
                        tr.Commit();
                    }

                    return (object)new { success = true, viewportHandle = viewportHandle, scale = scale };
                }
                catch (Exception e)
                {
                    return (object)new { success = false, error = e.Message };
                }
            });
        }

        [PilotTool(
            "plot_to_pdf",
            "Plot the named layout to a PDF file using the built-in 'DWG To PDF.pc3' plotter, fitted and centered to the sheet extents. outputPath is the full path of the .pdf to write. Best-effort: the whole operation is guarded and returns success=false with an error message if plotting fails or a plot is already running.",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Plot a layout to PDF")]
        public static Task<object> PlotToPdf(
            [PilotParam("Layout name to plot.")]
            string layoutName,
            [PilotParam("Full output path for the .pdf file.")]
            string outputPath)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    if (string.IsNullOrWhiteSpace(layoutName))
                        return (object)new { success = false, error = "layoutName is required." };
                    if (string.IsNullOrWhiteSpace(outputPath))
                        return (object)new { success = false, error = "outputPath is required." };
                    // Checked before the layout is opened: if the process reports any plot state
                    // other than NotPlotting, no second publish engine is started and
                    // success=false is returned.
                    if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                        return (object)new { success = false, error = "A plot is already in progress; try again shortly." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lm = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                        // Same name lookup as create_viewport: a miss returns the
                        // AcadNameSuggest.Miss result with all layout names and leaves the
                        // transaction uncommitted.
                        if (!lm.Contains(layoutName))
                        {
                            var plCand = AcadNameSuggest.DictionaryKeys(lm);
                            return (object)AcadNameSuggest.Miss("layout", layoutName, plCand, "list_layouts");
                        }
                        var lay = (Layout)tr.GetObject(lm.GetAt(layoutName), OpenMode.ForRead);

                        // PlotInfo wraps the per-layout settings; the PlotSettings are
                        // seeded from the layout's current configuration.
                        var pi = new PlotInfo();
                        pi.Layout = lay.ObjectId;

                        // The constructor gets the layout's ModelType so the settings match a
                        // model or paper layout. This PlotSettings object is never added to the
                        // database, so the overrides below apply only to this plot and leave the
                        // layout's saved settings unchanged.
                        var ps = new PlotSettings(lay.ModelType);
                        ps.CopyFrom(lay);

                        var psv = PlotSettingsValidator.Current;
                        // Unrelated settings are preserved by copying the layout first, then
                        // overriding the plot essentials: printer, area, centering, and scale.
                        psv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", null);
                        // Extents with ScaleToFit and centering sizes the layout's drawn extents
                        // to the printable area, enlarging a small drawing and shrinking a large
                        // one, then centers it on the sheet.
                        psv.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Extents);
                        psv.SetUseStandardScale(ps, true);
                        psv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
                        psv.SetPlotCentered(ps, true);

                        pi.OverrideSettings = ps;

                        var validator = new PlotInfoValidator();
                        // Validate checks the override settings against the PDF device before the
                        // engine starts, using the MatchEnabledCustom media policy; if it throws,
                        // control goes straight to the catch below and no file is written.
                        validator.MediaMatchingPolicy = MatchingPolicy.MatchEnabledCustom;
                        validator.Validate(pi);

                        // The using blocks dispose the engine and the progress dialog even when a
                        // Begin or End call throws, before the catch reports the error.
                        using (var engine = PlotFactory.CreatePublishEngine())
                        {
                            // The dialog is set up as a non-preview job for one sheet, matching
                            // the single page generated below.
                            using (var progress = new PlotProgressDialog(false, 1, false))
                            {
                                engine.BeginPlot(progress, null);
                                // One copy is plotted to file at outputPath, and doc.Name is
                                // passed to the engine as the document name.
                                engine.BeginDocument(pi, doc.Name, null, 1, true, outputPath);

                                var pageInfo = new PlotPageInfo();
                                // The true argument marks this as the last page, which fits the
                                // one-page job before EndPage and EndDocument run.
                                engine.BeginPage(pageInfo, pi, true, null);
                                // A single page is generated before the document is sealed.
                                engine.BeginGenerateGraphics(null);
                                engine.EndGenerateGraphics(null);
                                engine.EndPage(null);

                                // The End calls unwind in reverse of the Begin calls: page first,
                                // then document, then the whole plot.
                                engine.EndDocument(null);
                                engine.EndPlot(null);
                            }
                        }

                        tr.Commit();
                    }

                    return (object)new { success = true, layoutName = layoutName, outputPath = outputPath, message = "Layout plotted to PDF." };
                }
                catch (System.Exception e)
                {
                    // Failures from validation or the engine both land here, and the error text
                    // always begins with "plot API not available or plot failed: " followed by the
                    // exception message.
                    return (object)new { success = false, error = "plot API not available or plot failed: " + e.Message };
                }
            });
        }

        [PilotTool(
            "export_dwg",
            "Save the current drawing to a DWG file at outputPath. 'version' is an optional DWG format name (e.g. AC1027 for 2013, AC1032 for 2018); leave empty to use the current default format. This writes a copy of the whole database to the given path.",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Export drawing to DWG")]
        public static Task<object> ExportDwg(
            [PilotParam("Full output path for the .dwg file.")]
            string outputPath,
            [PilotParam("Optional DWG version name (e.g. AC1027, AC1032); empty = current default.", Required = false)]
            string version = null)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    if (string.IsNullOrWhiteSpace(outputPath))
                        return (object)new { success = false, error = "outputPath is required." };

                    // Parse the optional version name leniently; an empty or unknown
                    // value falls back to AC1032.
                    var dwgVer = DwgVersion.AC1032;
                    // TryParse ignores case, so "ac1027" selects AC1027, while a name it cannot
                    // match, such as "abc", leaves AC1032 in place.
                    if (!string.IsNullOrWhiteSpace(version)
                        && Enum.TryParse(version, true, out DwgVersion parsed))
                    {
                        dwgVer = parsed;
                    }

                    // SaveAs writes the whole database to outputPath in the chosen format, and the
                    // result echoes the version actually used, so a caller can see when its value
                    // was not recognised.
                    db.SaveAs(outputPath, dwgVer);
                    return (object)new { success = true, outputPath = outputPath, version = dwgVer.ToString() };
                }
                catch (System.Exception e)
                {
                    // Any exception from SaveAs, such as one about the output path, is returned as
                    // success=false with its message.
                    return (object)new { success = false, error = e.Message };
                }
            });
        }

        [PilotTool(
            "export_dxf",
            "Export the current drawing to a DXF file at outputPath (16 decimal places of precision, current DWG format). This writes the whole database in DXF text form.",
            ReadOnly = false,
            Category = "Layouts",
            Summary = "Export drawing to DXF")]
        public static Task<object> ExportDxf(
            [PilotParam("Full output path for the .dxf file.")]
            string outputPath)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                try
                {
                    if (string.IsNullOrWhiteSpace(outputPath))
                        return (object)new { success = false, error = "outputPath is required." };

                    // 16 is the number of decimal places written for real values, and the format
                    // is fixed at AC1032 because this tool takes no version input.
                    db.DxfOut(outputPath, 16, DwgVersion.AC1032);
                    return (object)new { success = true, outputPath = outputPath };
                }
                catch (System.Exception e)
                {
                    // The error text always starts with "DXF export not available or failed: ", so
                    // callers can tell a DXF failure from the plain messages the other tools
                    // return.
                    return (object)new { success = false, error = "DXF export not available or failed: " + e.Message };
                }
            });
        }
    }
}
