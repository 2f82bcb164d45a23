using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;
using PelveRio.SheetBridge.Renderers;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Main import pipeline:
    ///   CreateAndRender — read source → create view → render rows
    ///   UpdateRender    — re-read source and clear/redraw (view already exists)
    ///
    /// Failures surface as a (success, error) pair so handlers can show
    /// friendly messages without crashing Revit.
    /// </summary>
    public static class ImportEngine
    {
        public static bool CreateAndRender(Document doc, BridgeLink link, out string error)
        {
            string warning;
            return CreateAndRender(doc, link, out error, out warning);
        }

        public static bool CreateAndRender(Document doc, BridgeLink link, out string error, out string warning)
        {
            error   = null;
            warning = null;
            if (doc == null || link == null)
            {
                error = "Missing document or link.";
                return false;
            }

            // Excel/CSV schedule views are built as a real ViewSchedule rather
            // than through ViewBuilder. Branch early.
            if (link.ViewKind == ViewKind.Schedule &&
                (link.Source == SourceType.Excel || link.Source == SourceType.CSV))
                return CreateScheduleView(doc, link, out error);

            SheetBridgeLog.Write("ImportEngine", $"CreateView start — kind={link.ViewKind}");
            var view = ViewBuilder.CreateView(doc, link, out error, out warning);
            if (view == null)
            {
                SheetBridgeLog.Write("ImportEngine", $"ViewBuilder FAIL: {error}");
                return false;
            }
            SheetBridgeLog.Write("ImportEngine",
                $"view created — name={view.Name} id={view.Id.ToLong()}");

            // The id and name are written before rendering, so a render failure still leaves the
            // link pointing at the newly created view.
            link.ViewId   = view.Id.ToLong();
            link.ViewName = view.Name;

            return RenderInto(doc, view, link, out error);
        }

        /// <summary>
        /// Excel/CSV → ViewSchedule path. Reads the full source range, builds a
        /// schedule view, and stores the view id + sync timestamps.
        /// </summary>
        private static bool CreateScheduleView(Document doc, BridgeLink link, out string error)
            => BuildScheduleLink(doc, link, reuse: null, out error);

        /// <summary>
        /// Read the source + build (or rebuild) a schedule view, committing
        /// success state onto the link. Used by both Create and Update.
        /// </summary>
        private static bool BuildScheduleLink(Document doc, BridgeLink link, ViewSchedule reuse, out string error)
        {
            error = null;
            SheetBridgeLog.Write("ImportEngine.Schedule",
                $"{(reuse != null ? "rebuild-in-place id=" + reuse.Id.ToLong() : "create")}" +
                $" — source={link.Source} path={link.SourcePath}");

            // The file is checked first, so a missing source marks the link Broken before any
            // schedule is created or rebuilt.
            if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            {
                link.Status = LinkStatus.Broken;
                error = "Source file not found: " + link.SourcePath;
                return false;
            }

            PreviewData data = null;
            var reader = ResolveReader(link.Source);
            if (reader != null)
            {
                try
                {
                    // Full-range read — the schedule builder needs every cell.
                    data = reader.ReadPreview(
                        link.SourcePath,
                        link.WorksheetName, link.Region, link.RegionName,
                        maxRows: int.MaxValue, maxCols: int.MaxValue);
                }
                catch (Exception ex)
                {
                    // A read failure marks the link Broken and leaves any existing schedule
                    // untouched.
                    SheetBridgeLog.Exception("ImportEngine.Schedule.ReadPreview", ex);
                    link.Status = LinkStatus.Broken;
                    error = "Could not read source: " + ex.Message;
                    return false;
                }
                // Apply shaping (sort/filter) before pasting.
                if (data != null && data.RowCount > 0)
                    data = PreviewDataTransform.Apply(data, link);
            }

            // A null result marks the link Broken, while the error text comes from the builder.
            var schedule = ScheduleViewBuilder.BuildSchedule(doc, link, data, reuse, out error);
            if (schedule == null)
            {
                link.Status = LinkStatus.Broken;
                return false;
            }

            link.ViewId   = schedule.Id.ToLong();
            link.ViewName = schedule.Name;
            link.LastSyncUtc = DateTime.UtcNow;
            // The source timestamp is best-effort. If it cannot be read, the previous value is
            // kept and the sync still counts as successful.
            try
            {
                link.SourceLastModifiedUtc = File.GetLastWriteTimeUtc(link.SourcePath);
            }
            catch { /* snapshot loses detail; not fatal */ }
            link.Status = LinkStatus.Synced;

            SheetBridgeLog.Write("ImportEngine.Schedule",
                $"committed schedule view={schedule.Name} id={schedule.Id.ToLong()} " +
                $"data={(data == null ? "<none>" : $"{data.RowCount}x{data.ColumnCount}")}");
            SnapshotService.Save(link);
            return true;
        }

        /// <summary>
        /// Re-read source and redraw the linked view from scratch.
        /// Caller is responsible for wrapping this in a transaction.
        ///
        /// If the link's ViewKind doesn't match what the cached view was built
        /// for (e.g. user switched Schedule → Drafting), the old view is deleted
        /// and a fresh one is created — Revit can't change view kind post-hoc.
        /// </summary>
        public static bool UpdateRender(Document doc, BridgeLink link, out string error)
        {
            error = null;
            if (doc == null || link == null)
            {
                error = "Missing document or link.";
                return false;
            }
            // Export mode is handled by the caller; anything reaching here in
            // export mode is a programming error.
            if (link.Mode == BridgeMode.Export)
            {
                error = "Export-mode update must be routed through the handler, not ImportEngine.";
                return false;
            }
            // A stale or zero ViewId resolves to null and is reported as a deleted view, with no
            // attempt to recreate it.
            var view = doc.GetElement(IdUtil.FromLong(link.ViewId)) as View;
            if (view == null)
            {
                link.Status = LinkStatus.Broken;
                error = "View has been deleted or is no longer valid.";
                return false;
            }

            if (!ViewKindMatches(view, link.ViewKind))
            {
                SheetBridgeLog.Write("ImportEngine.UpdateRender",
                    $"view-kind mismatch (was {view.ViewType}, want {link.ViewKind}) — delete + recreate");
                // A failed delete is only logged. The link is cleared and a new view is created
                // anyway, so the old view may be left orphaned in the document.
                try { doc.Delete(view.Id); }
                catch (Exception ex) { SheetBridgeLog.Exception("ImportEngine.UpdateRender.DeleteOnKindChange", ex); }
                link.ViewId   = 0;
                link.ViewName = string.Empty;
                // The recreate call uses the two-out overload, so any ViewBuilder warning is
                // dropped on this path.
                return CreateAndRender(doc, link, out error);
            }

            // Schedule views live in a real ViewSchedule; the rest
            // go through the renderers. Route accordingly.
            if (view is ViewSchedule schedule)
                return BuildScheduleLink(doc, link, schedule, out error);

            return RenderInto(doc, view, link, out error);
        }

        /// <summary>
        /// True if the cached view's concrete type matches the requested
        /// ViewKind. Used by UpdateRender to decide whether the user flipped
        /// the kind in the config panel and the cached view needs replacing.
        /// </summary>
        private static bool ViewKindMatches(View view, ViewKind want)
        {
            if (view == null) return false;
            switch (want)
            {
                case ViewKind.Schedule: return view is ViewSchedule;
                case ViewKind.Legend:   return view.ViewType == ViewType.Legend;
                case ViewKind.Drafting: return view.ViewType == ViewType.DraftingView;
                // Unknown kinds report a match, so an existing view is never deleted because of
                // them.
                default:                return true;   // auto / unknown — don't force re-create
            }
        }

        private static bool RenderInto(Document doc, View view, BridgeLink link, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            {
                link.Status = LinkStatus.Broken;
                error = "Source file not found: " + link.SourcePath;
                return false;
            }

            // ----- Document path: rasterise to PNG then render via ImageViewRenderer -----
            if (link.Source == SourceType.Word || link.Source == SourceType.PDF)
            {
                // Page numbers are 1-based. Zero or a negative number is clamped to page 1.
                int requestedPage = Math.Max(1, link.SelectedPage);
                if (!DocumentRasterCache.EnsurePagePng(link, requestedPage, out string pngPath, out error))
                {
                    link.Status = LinkStatus.Broken;
                    return false;
                }
                // The cache path has to be set before ImageViewRenderer runs, because null data is
                // passed and the image is taken from the link.
                link.RenderCachePath = pngPath;
                // Keep the link semantically honest — this is rendering as an image now.
                if (link.Mode != BridgeMode.Image)
                    link.Mode = BridgeMode.Image;

                SheetBridgeLog.Write("ImportEngine",
                    $"raster cache ready — page={requestedPage} png={Path.GetFileName(pngPath)}");

                try
                {
                    var imgRenderer = new ImageViewRenderer();
                    imgRenderer.Render(doc, view, link, null);
                }
                catch (Exception ex)
                {
                    error = "Image render failed: " + ex.Message;
                    SheetBridgeLog.Exception("ImportEngine.RenderImage", ex);
                    link.Status = LinkStatus.Broken;
                    return false;
                }

                link.LastSyncUtc = DateTime.UtcNow;
                try { link.SourceLastModifiedUtc = File.GetLastWriteTimeUtc(link.SourcePath); }
                catch { }
                link.Status = LinkStatus.Synced;
                SnapshotService.Save(link);
                return true;
            }

            // ----- Excel image mode: rasterise the range to a PNG and insert as image -----
            if ((link.Source == SourceType.Excel || link.Source == SourceType.CSV)
                && link.Mode == BridgeMode.Image)
            {
                // A DPI of zero or less falls back to 200. The same fallback has to be used for
                // both the cache path and the rasteriser, or the file written and the file
                // rendered will differ.
                string dest = SheetBridgePaths.PageCachePng(link.Id, 1, link.Dpi > 0 ? link.Dpi : 200);
                // A directory-creation failure is ignored, and the rasteriser then reports the
                // write error.
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)); } catch { }
                if (!ExcelImageRasterizer.Render(
                        link.SourcePath, link.WorksheetName, link.Region, link.RegionName,
                        link.Dpi > 0 ? link.Dpi : 200, dest, out error))
                {
                    link.Status = LinkStatus.Broken;
                    return false;
                }
                link.RenderCachePath = dest;
                SheetBridgeLog.Write("ImportEngine",
                    $"Excel rasterised — sheet={link.WorksheetName} png={System.IO.Path.GetFileName(dest)}");
                try
                {
                    new PelveRio.SheetBridge.Renderers.ImageViewRenderer().Render(doc, view, link, null);
                }
                catch (Exception ex)
                {
                    error = "Image render failed: " + ex.Message;
                    SheetBridgeLog.Exception("ImportEngine.RenderExcelImage", ex);
                    link.Status = LinkStatus.Broken;
                    return false;
                }
                link.LastSyncUtc = DateTime.UtcNow;
                try { link.SourceLastModifiedUtc = System.IO.File.GetLastWriteTimeUtc(link.SourcePath); }
                catch { }
                link.Status = LinkStatus.Synced;
                SnapshotService.Save(link);
                return true;
            }

            var reader = ResolveReader(link.Source);
            // This path does not set Status to Broken, so the link keeps its previous status.
            if (reader == null)
            {
                error = $"No reader available for source type {link.Source}";
                return false;
            }

            PreviewData data;
            try
            {
                data = reader.ReadPreview(link.SourcePath, link.WorksheetName, link.Region,
                    link.RegionName, maxRows: int.MaxValue, maxCols: int.MaxValue);
            }
            catch (Exception ex)
            {
                link.Status = LinkStatus.Broken;
                error = "Could not read source: " + ex.Message;
                return false;
            }
            // The table path, unlike the schedule path, treats an empty read as a failure.
            if (data == null || data.RowCount == 0)
            {
                link.Status = LinkStatus.Broken;
                error = "Source returned no rows.";
                SheetBridgeLog.Write("ImportEngine", "no data returned by reader");
                return false;
            }
            SheetBridgeLog.Write("ImportEngine",
                $"data read — rows={data.RowCount} cols={data.ColumnCount} (full {data.FullRowCount}x{data.FullColumnCount})");

            // Shaping happens after the emptiness check, so a filter that removes every body row
            // still renders a header-only table.
            data = PreviewDataTransform.Apply(data, link);

            var renderer = ResolveRenderer(link.Mode);
            // An unknown mode also leaves Status unchanged.
            if (renderer == null)
            {
                error = $"No renderer for mode {link.Mode}";
                SheetBridgeLog.Write("ImportEngine", error);
                return false;
            }
            try
            {
                renderer.Render(doc, view, link, data);
                SheetBridgeLog.Write("ImportEngine", "render complete");
            }
            catch (Exception ex)
            {
                error = "Render failed: " + ex.Message;
                SheetBridgeLog.Exception("ImportEngine.Render", ex);
                link.Status = LinkStatus.Broken;
                return false;
            }

            link.LastSyncUtc = DateTime.UtcNow;
            try { link.SourceLastModifiedUtc = File.GetLastWriteTimeUtc(link.SourcePath); }
            catch { /* snapshot loses detail; not fatal */ }
            link.Status      = LinkStatus.Synced;
            SnapshotService.Save(link);

            // Keep the content snapshot next to the link in case Update Preview
            // needs it later.
            ContentSnapshotService.Save(link.Id, data);

            return true;
        }

        private static ISourceReader ResolveReader(SourceType type)
        {
            switch (type)
            {
                case SourceType.Excel:  return new ExcelSourceReader();
                case SourceType.CSV:    return new CsvSourceReader();
                case SourceType.Image:  return new ImageSourceReader();
                case SourceType.Word:   return new WordSourceReader();
                case SourceType.PDF:    return new PdfSourceReader();
            }
            return null;
        }

        private static IViewRenderer ResolveRenderer(BridgeMode mode)
        {
            switch (mode)
            {
                case BridgeMode.Table: return new TableViewRenderer();
                case BridgeMode.Image: return new ImageViewRenderer();
            }
            return null;
        }
    }

    /// <summary>
    /// Resolves simple placeholders such as "{{ProjectName}}" against the
    /// host document and (optionally) the link.
    ///
    /// Supported tokens (case-insensitive):
    ///   {{ProjectName}}      — ProjectInfo.Name
    ///   {{ProjectNumber}}    — ProjectInfo.Number
    ///   {{ClientName}}       — ProjectInfo.ClientName
    ///   {{ProjectAddress}}   — ProjectInfo.Address
    ///   {{Date}}             — today, yyyy-MM-dd
    ///   {{Date:yyyy-MM-dd}}  — today, custom format
    ///   {{ViewName}}         — current link view name
    ///   {{User}}             — Environment.UserName
    ///   {{SheetCount}}       — number of sheets in the doc
    ///   {{ElementCount:Doors}} — count of elements in the named category
    ///
    /// Unknown tokens are left as-is so the user notices something is wrong.
    /// </summary>
    public static class PlaceholderResolver
    {
        // Token names are alphanumeric. Arg portion covers category names +
        // format strings and stops at the closing brace.
        private static readonly Regex TokenRegex = new Regex(
            @"\{\{(?<name>[A-Za-z][A-Za-z0-9]*)(?::(?<arg>[^}]+))?\}\}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns <paramref name="input"/> with every recognised token replaced
        /// by its resolved value. Unrecognised tokens are passed through unchanged
        /// so the user can see something is off.
        /// </summary>
        public static string Resolve(string input, Document doc, BridgeLink link)
        {
            if (string.IsNullOrEmpty(input)) return input;
            if (input.IndexOf("{{", StringComparison.Ordinal) < 0) return input;
            // Only the name-and-arg shape matches. "{{ }}" or "{{1x}}" is never touched, and
            // neither is a token whose arg is empty, as in "{{Date:}}".
            return TokenRegex.Replace(input, m =>
            {
                string name = m.Groups["name"].Value;
                string arg  = m.Groups["arg"].Success ? m.Groups["arg"].Value : null;
                // A null result, meaning an unknown token or missing project info, and any
                // exception both put back the original token text, so one bad token never aborts
                // the whole string.
                try { return ResolveOne(name, arg, doc, link) ?? m.Value; }
                catch { return m.Value; }
            });
        }

        private static string ResolveOne(string name, string arg, Document doc, BridgeLink link)
        {
            // Token names are lowered with the invariant culture, which makes matching
            // case-insensitive and independent of the user's locale.
            switch (name.ToLowerInvariant())
            {
                case "projectname":    return ProjectInfo(doc)?.Name;
                case "projectnumber":  return ProjectInfo(doc)?.Number;
                case "clientname":     return ProjectInfo(doc)?.ClientName;
                case "projectaddress": return ProjectInfo(doc)?.Address;
                // The arg is used as a .NET format string for DateTime. A malformed format throws,
                // and the catch above then leaves the token unchanged.
                case "date":           return DateTime.Now.ToString(string.IsNullOrEmpty(arg) ? "yyyy-MM-dd" : arg,
                                                                     CultureInfo.CurrentCulture);
                case "user":           return Environment.UserName;
                case "viewname":       return link?.ViewName;
                case "sheetcount":     return CountSheets(doc).ToString(CultureInfo.InvariantCulture);
                // A missing or unknown category gives 0, not the raw token, so
                // "{{ElementCount:Typo}}" shows "0".
                case "elementcount":   return CountElements(doc, arg).ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        private static ProjectInfo ProjectInfo(Document doc) => doc?.ProjectInformation;

        private static int CountSheets(Document doc)
        {
            try { return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount(); }
            catch { return 0; }
        }

        private static int CountElements(Document doc, string categoryHint)
        {
            if (doc == null || string.IsNullOrEmpty(categoryHint)) return 0;
            BuiltInCategory bic = ResolveCategory(categoryHint);
            // -1 is the "not found" result from ResolveCategory, and it is checked here before
            // querying the collector.
            if ((long)bic == -1) return 0;
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(bic).WhereElementIsNotElementType().GetElementCount();
            }
            catch { return 0; }
        }

        // Loose category aliases — covers the most common BICs with friendlier
        // names. Anything not in this table falls through to BuiltInCategory
        // parse so power users can still pass "OST_Furniture".
        private static readonly System.Collections.Generic.Dictionary<string, BuiltInCategory> Aliases =
            new System.Collections.Generic.Dictionary<string, BuiltInCategory>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "doors",            BuiltInCategory.OST_Doors     },
            { "door",             BuiltInCategory.OST_Doors     },
            { "windows",          BuiltInCategory.OST_Windows   },
            { "window",           BuiltInCategory.OST_Windows   },
            { "walls",            BuiltInCategory.OST_Walls     },
            { "wall",             BuiltInCategory.OST_Walls     },
            { "rooms",            BuiltInCategory.OST_Rooms     },
            { "room",             BuiltInCategory.OST_Rooms     },
            { "floors",           BuiltInCategory.OST_Floors    },
            { "floor",            BuiltInCategory.OST_Floors    },
            { "columns",          BuiltInCategory.OST_Columns   },
            { "column",           BuiltInCategory.OST_Columns   },
            { "structuralcolumns", BuiltInCategory.OST_StructuralColumns },
            { "framing",          BuiltInCategory.OST_StructuralFraming },
            { "beams",            BuiltInCategory.OST_StructuralFraming },
            { "rebar",            BuiltInCategory.OST_Rebar     },
            { "ceilings",         BuiltInCategory.OST_Ceilings  },
            { "roofs",            BuiltInCategory.OST_Roofs     },
            { "stairs",           BuiltInCategory.OST_Stairs    },
            { "areas",            BuiltInCategory.OST_Areas     },
            { "casework",         BuiltInCategory.OST_Casework  },
            { "furniture",        BuiltInCategory.OST_Furniture },
        };

        private static BuiltInCategory ResolveCategory(string hint)
        {
            if (Aliases.TryGetValue(hint, out var aliased)) return aliased;
            // Enum.TryParse also accepts numeric strings, so a hint such as "123" parses to a
            // category value even when no such name exists.
            if (Enum.TryParse(hint, ignoreCase: true, out BuiltInCategory direct)) return direct;
            // "OST_" prefix tolerance
            if (Enum.TryParse("OST_" + hint, ignoreCase: true, out BuiltInCategory withOst)) return withOst;
            return (BuiltInCategory)(-1);
        }
    }

    // ----------------------------------------------------------------------
    // PreviewData shapers — applied between read and render for every import.
    // Sort orders the body rows by one header column; filter is a
    // single-clause expression evaluated per row before render.
    // ----------------------------------------------------------------------
    internal static class PreviewDataTransform
    {
        public static PreviewData Apply(PreviewData data, BridgeLink link)
        {
            // A single row is header only, so there is nothing to shape. That row, or null, is
            // returned unchanged even when a filter or sort is set.
            if (data == null || data.RowCount <= 1) return data;
            bool hasFilter = !string.IsNullOrWhiteSpace(link?.FilterExpression);
            bool hasSort   = !string.IsNullOrWhiteSpace(link?.SortColumn);
            if (!hasFilter && !hasSort) return data;

            // Row 0 is the header — keep it pinned and only shape the body rows.
            var header = data.Cells[0];
            var fullHeights = data.RowHeightsFt;
            // Heights are carried along only when there is exactly one per row. Otherwise the
            // output drops RowHeightsFt instead of letting heights misalign with the reordered
            // rows.
            bool haveHeights = fullHeights != null && fullHeights.Count == data.Cells.Count;
            // Each body row is paired with its height so that filtering and sorting move both
            // together.
            var body = new List<RowWithHeight>(data.Cells.Count - 1);
            for (int r = 1; r < data.Cells.Count; r++)
                body.Add(new RowWithHeight {
                    Row    = data.Cells[r],
                    Height = haveHeights ? fullHeights[r] : 0.0
                });

            // A filter expression that does not parse is silently ignored, and all body rows are
            // kept.
            if (hasFilter && TryParseFilter(link.FilterExpression, out var clause))
            {
                var col = FindColumn(header, clause.Column);
                if (col >= 0)
                    body = body.Where(p => Match(p.Row, col, clause)).ToList();
                else
                    SheetBridgeLog.Write("PreviewDataTransform", "filter column not found: " + clause.Column);
            }

            if (hasSort)
            {
                int col = FindColumn(header, link.SortColumn);
                if (col >= 0)
                {
                    // LINQ OrderBy is a stable sort, so rows with equal keys keep their source
                    // order, or their filtered order.
                    var comparer = Comparer<object>.Create(CompareSortKeys);
                    body = (link.SortDescending
                        ? body.OrderByDescending(p => SortKey(p.Row, col), comparer)
                        : body.OrderBy(p => SortKey(p.Row, col), comparer)).ToList();
                }
                else
                {
                    SheetBridgeLog.Write("PreviewDataTransform", "sort column not found: " + link.SortColumn);
                }
            }

            // Re-prepend the pinned header and rebuild row heights so they
            // stay aligned with the new order.
            var rebuilt   = new List<List<PreviewCell>>(body.Count + 1) { header };
            var newHeight = new List<double>(body.Count + 1);
            // Index 0 of the height list is the header height. It is pinned at the top, just like
            // the header row.
            if (haveHeights) newHeight.Add(fullHeights[0]);
            foreach (var p in body)
            {
                rebuilt.Add(p.Row);
                if (haveHeights) newHeight.Add(p.Height);
            }

            // RowCount is the shaped count, and FullRowCount keeps the source count, so a filtered
            // table can report fewer rows than were read.
            return new PreviewData
            {
                RowCount         = rebuilt.Count,
                ColumnCount      = data.ColumnCount,
                FullRowCount     = data.FullRowCount,
                FullColumnCount  = data.FullColumnCount,
                WasTruncated     = data.WasTruncated,
                Cells            = rebuilt,
                ColumnWidthsFt   = data.ColumnWidthsFt,  // columns unaffected by row sort/filter
                RowHeightsFt     = haveHeights ? newHeight : null,
                ThumbnailImagePath = data.ThumbnailImagePath
            };
        }

        /// <summary>
        /// Two-character operators are listed before their one-character prefixes so that at the
        /// same index "&gt;=" is picked before "&gt;" and "!=" before "=".
        /// </summary>
        private static readonly string[] OpsLongFirst = { "!=", "!~", ">=", "<=", "=", "~", ">", "<" };

        private static bool TryParseFilter(string expr, out FilterClause clause)
        {
            clause = default;
            if (string.IsNullOrWhiteSpace(expr)) return false;
            int idx = int.MaxValue;
            string chosen = null;
            foreach (var op in OpsLongFirst)
            {
                int i = expr.IndexOf(op, StringComparison.Ordinal);
                // Because the op list is scanned in full and the smallest index wins, the operator
                // nearest the start is chosen even if a longer one appears later. "A=x!=y" splits
                // at "=" into column "A" and value "x!=y". At a tie the earlier list entry is
                // kept, so "!=" beats "=" when both start at the same index only if "!=" starts
                // first; for "a>=1", ">=" is found at index 1 before ">" and is kept.
                if (i > 0 && i < idx) { idx = i; chosen = op; }
            }
            if (chosen == null) return false;
            string col   = expr.Substring(0, idx).Trim();
            string rhs   = expr.Substring(idx + chosen.Length).Trim();
            if (col.Length == 0) return false;
            clause = new FilterClause { Column = col, Op = chosen, Value = rhs };
            return true;
        }

        private static int FindColumn(List<PreviewCell> header, string name)
        {
            if (header == null || string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < header.Count; i++)
                if (string.Equals(header[i].Text?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        private static bool Match(List<PreviewCell> row, int col, FilterClause c)
        {
            // A short row with no cell at the filter column never matches any operator, "!=" and
            // "!~" included, so it is always dropped.
            if (col < 0 || col >= row.Count) return false;
            string v = row[col].Text ?? string.Empty;
            switch (c.Op)
            {
                case "=":  return CompareEq(v, c.Value);
                case "!=": return !CompareEq(v, c.Value);
                // An empty filter value, as in "Name~", is found in every string, so "~" keeps
                // every row and "!~" drops every row.
                case "~":  return v.IndexOf(c.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "!~": return v.IndexOf(c.Value, StringComparison.OrdinalIgnoreCase) <  0;
                case ">":  return CompareNum(v, c.Value) >  0;
                case "<":  return CompareNum(v, c.Value) <  0;
                case ">=": return CompareNum(v, c.Value) >= 0;
                case "<=": return CompareNum(v, c.Value) <= 0;
            }
            return false;
        }

        private static bool CompareEq(string a, string b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// If either side fails to parse, the comparison falls back to ordinal-ignore-case text.
        /// "&gt;" on mixed data can then compare strings such as "abc" &gt; "10".
        /// </summary>
        private static int CompareNum(string a, string b)
        {
            if (TryParseDouble(a, out double da) && TryParseDouble(b, out double db))
                return da.CompareTo(db);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The invariant culture is tried first without thousands separators, so "1,5" is left to
        /// the current culture, where a comma decimal separator reads it as 1.5.
        /// </summary>
        private static bool TryParseDouble(string s, out double v)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            || double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v);

        private static object SortKey(List<PreviewCell> row, int col)
        {
            if (col < 0 || col >= row.Count) return string.Empty;
            string v = row[col].Text ?? string.Empty;
            // Each cell becomes a boxed double when it parses in either culture, and stays a
            // string otherwise. The comparer below depends on exactly these two key types.
            return TryParseDouble(v, out double d) ? (object)d : v;
        }

        /// <summary>
        /// Numbers always sort before text, whichever direction is used. OrderByDescending reverses
        /// this comparer, so a descending sort puts text rows first.
        /// </summary>
        private static int CompareSortKeys(object x, object y)
        {
            // Two numbers compare numerically, so "10" sorts after "9". As plain text it would
            // sort before.
            if (x is double dx && y is double dy) return dx.CompareTo(dy);
            if (x is double)        return -1;
            if (y is double)        return  1;
            return string.Compare(x?.ToString(), y?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private sealed class RowWithHeight
        {
            public List<PreviewCell> Row;
            public double Height;
        }

        private struct FilterClause
        {
            public string Column;
            public string Op;
            public string Value;
        }
    }
}
