/*
 * Produces three transmittal outputs for a bundled model package from the same inputs: a CSV, an
 * HTML cover sheet and an XLSX workbook, built from host model details, the link inventory, copy
 * results and the chosen options. Write creates the bundle folder, runs each writer inside its own
 * try/catch so one failure cannot stop the others, then lists whichever output files exist on disk
 * in the run result. An item's status comes from matching the leaf file name of its original path
 * against the copied file paths. The CSV works this out inline, while the HTML and XLSX writers
 * share StatusText. In all three outputs the host model is prepended as a fixed BUNDLED row
 * outside the inventory, and KindOrder sets the order of the remaining rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Writes a package transmittal (inventory + copy results) as CSV, as an
    /// XLSX sheet and as a styled HTML cover sheet. The HTML sheet has a stats
    /// banner, grouped manifest tables with status pills, a settings card and
    /// a notes section. It is self-contained (inline CSS only) and
    /// print-friendly via the browser's Print → PDF flow.
    ///
    /// Input strings are HTML-escaped. Model and file names can contain
    /// <c>&lt;</c>, <c>&amp;</c> and other characters that would break tags
    /// or let a hostile project name inject markup.
    /// </summary>
    public static class TransmittalReport
    {
        /// <summary>
        /// Entry point for all three outputs. A null or blank bundleRoot skips everything without
        /// adding a warning. res may be null, and then warnings and output paths are silently
        /// dropped rather than reported.
        /// </summary>
        public static void Write(
            string                           bundleRoot,
            ModelTypeInfo                     modelType,
            InventoryResult                   inventory,
            PackageCopier.CopyResult          copyResult,
            TransmitOptions                   options,
            string                            hostBundlePath,
            DeliverRunResult                  res)
        {
            // Returns here before any folder is created or any file is touched.
            if (string.IsNullOrWhiteSpace(bundleRoot)) return;
            // Has no effect if the folder already exists. It has to run before any writer opens a
            // file under bundleRoot.
            Directory.CreateDirectory(bundleRoot);

            // The stamp is computed once and passed to every writer, so the CSV, HTML and XLSX
            // show the same minute even if writing spans a clock tick. It uses local machine time.
            string stamp    = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // The file names are fixed, so running twice into the same bundleRoot overwrites the
            // earlier outputs.
            string csvPath  = Path.Combine(bundleRoot, "Transmittal.csv");
            string htmlPath = Path.Combine(bundleRoot, "Transmittal.html");
            string xlsxPath = Path.Combine(bundleRoot, "Transmittal.xlsx");

            // Each writer gets its own try/catch, so a failure here only adds a warning, and the
            // HTML and XLSX writers still run.
            try { WriteCsv(csvPath, stamp, modelType, inventory, copyResult, options, hostBundlePath); }
            catch (Exception ex) { res?.Warnings.Add("Transmittal CSV failed — " + ex.Message); }

            try { WriteHtml(htmlPath, stamp, modelType, inventory, copyResult, options, hostBundlePath); }
            catch (Exception ex) { res?.Warnings.Add("Transmittal HTML failed — " + ex.Message); }

            // Runtime errors are surfaced as warnings, never fatal.
            try { WriteXlsx(xlsxPath, stamp, modelType, inventory, copyResult, options, hostBundlePath); }
            catch (Exception ex) { res?.Warnings.Add("Transmittal XLSX skipped — " + (ex.InnerException ?? (Exception)ex).Message); }

            // Whether a file is listed depends on its presence on disk, not on whether the writer
            // above threw an exception.
            if (File.Exists(csvPath))  res?.Files.Add(csvPath);
            if (File.Exists(htmlPath)) res?.Files.Add(htmlPath);
            if (File.Exists(xlsxPath)) res?.Files.Add(xlsxPath);
        }

        // ---- CSV ------------------------------------------------------------

        private static void WriteCsv(
            string                  path,
            string                  stamp,
            ModelTypeInfo            modelType,
            InventoryResult          inventory,
            PackageCopier.CopyResult copyResult,
            TransmitOptions          options,
            string                   hostBundlePath)
        {
            // The CSV layout is '#'-prefixed key/value metadata lines, one blank line, a column
            // header, the host row, and then one row per inventory item.
            var sb = new StringBuilder();
            // Header lines run through Csv as well, so a value containing a comma or a quote is
            // wrapped in quotes and does not split the key/value pair.
            sb.AppendLine("# VELMETIX Tools — Deliver · RVT Package Transmittal");
            sb.AppendLine("# Schema, v3.2");
            sb.AppendLine("# Generated," + Csv(stamp));
            sb.AppendLine("# Host file," + Csv(modelType?.HostFileName ?? ""));
            sb.AppendLine("# Host path," + Csv(modelType?.HostPath ?? ""));
            // With a null modelType, ?. yields null and the value falls back to "?", while the
            // other host fields fall back to an empty string.
            sb.AppendLine("# Source kind," + Csv(modelType?.Kind.ToString() ?? "?"));
            sb.AppendLine("# Revit version," + Csv(modelType?.RevitVersion ?? ""));
            sb.AppendLine("# Worksharing mode," + Csv(options?.WorksharingMode ?? ""));
            sb.AppendLine("# Cloud mode," + Csv(options?.CloudConvertMode ?? ""));
            // Boolean options compare with == true, so a null options object reads as "no" rather
            // than throwing.
            sb.AppendLine("# Relative paths," + Csv(options?.SetLinkPathsRelative == true ? "yes" : "no"));
            sb.AppendLine("# Audit on open," + Csv(options?.AuditOnOpen == true ? "yes" : "no"));
            sb.AppendLine("# Compact saved," + Csv(options?.CompactCentral == true ? "yes" : "no"));
            sb.AppendLine("# Purge unused," + Csv(options?.PurgeUnused == true ? "yes" : "no"));
            // The count adds one for the host model, which is not in CopiedFiles. For example, 4
            // copied files gives 5, the same figure as the HTML "Bundled files" card.
            sb.AppendLine("# Bundled files," + Csv((copyResult?.CopiedFiles.Count ?? 0) + 1));
            sb.AppendLine("# Warnings," + Csv(copyResult?.Warnings.Count ?? 0));
            sb.AppendLine("# Errors," + Csv(copyResult?.Errors.Count ?? 0));
            // The note line is written only when the note has visible text. Embedded line breaks
            // are kept inside a quoted field by Csv.
            if (!string.IsNullOrWhiteSpace(options?.RecipientNote))
                sb.AppendLine("# Recipient note," + Csv(options.RecipientNote));
            sb.AppendLine();
            sb.AppendLine("Kind,Name,Status,OriginalPath,BundledFile,SizeBytes,Notes");
            // The host row is written before the inventory loop and is hard-coded as BUNDLED. Its
            // size is read from the bundled copy on disk and is 0 when that file is absent.
            sb.AppendLine(string.Join(",", new[]
            {
                Csv("HostRvt"),
                Csv(modelType?.HostFileName ?? ""),
                Csv("BUNDLED"),
                Csv(modelType?.HostPath ?? ""),
                Csv(hostBundlePath ?? ""),
                Csv(SafeFileSize(hostBundlePath)),
                Csv("Source model"),
            }));

            // Rows are sorted by KindOrder and then by display name, ignoring case. A null
            // inventory makes the whole chain null, so the ?? substitutes an empty sequence and
            // only the host row is written.
            foreach (var item in inventory?.Items.OrderBy(i => KindOrder(i.Kind)).ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
                          ?? Enumerable.Empty<LinkedItem>())
            {
                // Match by leaf filename rather than full path.
                string bundled = "";
                // SKIPPED stays as the status when the item is neither excluded nor cloud and
                // there is no copyResult or no original path to match.
                string itemStatus = "SKIPPED";
                // The order of checks is excluded, then cloud, then a copy match. An excluded
                // cloud item therefore reports EXCLUDED.
                if (item.Excluded)                         itemStatus = "EXCLUDED";
                else if (item.IsCloud)                     itemStatus = "CLOUD";
                else if (copyResult != null && !string.IsNullOrWhiteSpace(item.OriginalPath))
                {
                    // Takes the first copied path whose file name equals the item's file name,
                    // ignoring case and folder. For example, C:\Links\Site.RVT matches
                    // D:\Bundle\Links\site.rvt. Two items that share a leaf name in different
                    // folders both resolve to the same copied file.
                    bundled = copyResult.CopiedFiles.FirstOrDefault(p =>
                        string.Equals(Path.GetFileName(p),
                                      Path.GetFileName(item.OriginalPath ?? ""),
                                      StringComparison.OrdinalIgnoreCase)) ?? "";
                    // With no match, an original path that begins with '(' gives SKIPPED instead
                    // of MISSING. Every other unmatched path gives MISSING.
                    if (!string.IsNullOrEmpty(bundled))                          itemStatus = "BUNDLED";
                    else if (item.OriginalPath.StartsWith("(", StringComparison.Ordinal)) itemStatus = "SKIPPED";
                    else                                                          itemStatus = "MISSING";
                }

                // A negative SizeBytes leaves the size cell empty. Excluded items get a prefix on
                // their notes so the reason stays visible after filtering.
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(item.Kind.ToString()),
                    Csv(item.DisplayName ?? ""),
                    Csv(itemStatus),
                    Csv(item.OriginalPath ?? ""),
                    Csv(bundled),
                    Csv(item.SizeBytes >= 0 ? item.SizeBytes.ToString() : ""),
                    Csv(item.Excluded ? "(excluded by user) " + item.Notes : item.Notes),
                }));
            }

            // The file is written as UTF-8 without a byte-order mark. File.WriteAllText replaces
            // any existing file in full.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        // ---- HTML -----------------------------------------------------------

        private static void WriteHtml(
            string                  path,
            string                  stamp,
            ModelTypeInfo            modelType,
            InventoryResult          inventory,
            PackageCopier.CopyResult copyResult,
            TransmitOptions          options,
            string                   hostBundlePath)
        {
            // The whole page is assembled in memory and written in one call, with styles inline,
            // so the file opens correctly on its own.
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang='en'><head><meta charset='utf-8'>");
            sb.AppendLine("<title>RVT Package — Transmittal</title>");
            sb.AppendLine("<style>");
            // These custom properties drive the whole sheet. The pill classes ok, warn, err and
            // skip each read one background/foreground pair defined here.
            sb.AppendLine("  :root {");
            sb.AppendLine("    --brand: #1e3a5f;");
            sb.AppendLine("    --brand-soft: #e7eef7;");
            sb.AppendLine("    --accent: #c1933a;");
            sb.AppendLine("    --ink: #161a22;");
            sb.AppendLine("    --ink-soft: #5e6776;");
            sb.AppendLine("    --line: #e3e7ec;");
            sb.AppendLine("    --bg: #f6f8fb;");
            sb.AppendLine("    --card: #ffffff;");
            sb.AppendLine("    --ok-bg: #e1f4e3; --ok-fg: #1f6b35;");
            sb.AppendLine("    --warn-bg: #fff2cf; --warn-fg: #7a4a00;");
            sb.AppendLine("    --err-bg: #fde6e6; --err-fg: #9a2828;");
            sb.AppendLine("    --skip-bg: #eef1f5; --skip-fg: #6c7280;");
            sb.AppendLine("  }");
            sb.AppendLine("  * { box-sizing: border-box; }");
            sb.AppendLine("  body { font-family: 'Segoe UI', system-ui, sans-serif; background: var(--bg); color: var(--ink); margin: 0; padding: 0; line-height: 1.5; }");
            sb.AppendLine("  main { max-width: 1100px; margin: 0 auto; padding: 0 24px 60px; }");
            sb.AppendLine("  .hero { background: linear-gradient(135deg, var(--brand) 0%, #0f2440 100%); color: white; padding: 36px 24px 32px; }");
            sb.AppendLine("  .hero-inner { max-width: 1100px; margin: 0 auto; display: flex; align-items: center; justify-content: space-between; flex-wrap: wrap; gap: 16px; }");
            sb.AppendLine("  .hero h1 { font-size: 28px; font-weight: 600; margin: 0 0 4px; }");
            sb.AppendLine("  .hero .sub { font-size: 13.5px; opacity: 0.78; }");
            sb.AppendLine("  .hero .brand-mark { font-size: 11px; letter-spacing: 0.18em; opacity: 0.7; text-transform: uppercase; }");
            // The negative top margin pulls the stat cards upward so they overlap the bottom edge
            // of the hero banner.
            sb.AppendLine("  .stats { display: grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 12px; margin: -28px auto 28px; max-width: 1052px; padding: 0 24px; position: relative; }");
            sb.AppendLine("  .stat { background: var(--card); border-radius: 10px; box-shadow: 0 2px 6px rgba(20,30,50,.06); padding: 14px 16px; border: 1px solid var(--line); }");
            sb.AppendLine("  .stat .label { font-size: 11px; text-transform: uppercase; letter-spacing: 0.06em; color: var(--ink-soft); margin-bottom: 4px; }");
            sb.AppendLine("  .stat .value { font-size: 22px; font-weight: 600; color: var(--brand); }");
            sb.AppendLine("  .stat .sub { font-size: 11.5px; color: var(--ink-soft); margin-top: 2px; }");
            sb.AppendLine("  .card { background: var(--card); border-radius: 10px; border: 1px solid var(--line); padding: 18px 22px; margin-bottom: 16px; }");
            sb.AppendLine("  .card h2 { font-size: 11.5px; text-transform: uppercase; letter-spacing: 0.08em; margin: 0 0 12px; color: var(--ink-soft); font-weight: 600; }");
            sb.AppendLine("  .kv { display: grid; grid-template-columns: 150px 1fr; row-gap: 6px; column-gap: 12px; font-size: 13px; }");
            sb.AppendLine("  .kv .k { color: var(--ink-soft); }");
            sb.AppendLine("  .kv .v { word-break: break-word; }");
            sb.AppendLine("  .kv .v.mono { font-family: 'Consolas','Menlo',monospace; font-size: 12px; color: var(--ink); }");
            sb.AppendLine("  .note { background: #fffbef; border: 1px solid #ecd994; border-left: 4px solid var(--accent); border-radius: 10px; padding: 16px 22px; margin-bottom: 16px; }");
            sb.AppendLine("  .note h2 { color: #7a4a00; font-size: 11.5px; text-transform: uppercase; letter-spacing: 0.08em; margin: 0 0 8px; font-weight: 600; }");
            sb.AppendLine("  .note .body { white-space: pre-wrap; font-size: 13.5px; line-height: 1.55; }");
            sb.AppendLine("  .group { background: var(--card); border-radius: 10px; border: 1px solid var(--line); margin-bottom: 12px; overflow: hidden; }");
            sb.AppendLine("  .group-head { display: flex; align-items: center; justify-content: space-between; padding: 12px 18px; background: var(--brand-soft); border-bottom: 1px solid var(--line); }");
            sb.AppendLine("  .group-head h3 { margin: 0; font-size: 13px; color: var(--brand); font-weight: 600; }");
            sb.AppendLine("  .group-head .count { font-size: 11px; color: var(--ink-soft); }");
            sb.AppendLine("  table { width: 100%; border-collapse: collapse; }");
            sb.AppendLine("  th, td { padding: 10px 14px; border-bottom: 1px solid var(--line); vertical-align: top; text-align: left; font-size: 12.5px; }");
            sb.AppendLine("  tr:last-child td { border-bottom: none; }");
            sb.AppendLine("  th { background: #fafbfc; font-weight: 600; font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; color: var(--ink-soft); }");
            sb.AppendLine("  td.name { font-weight: 600; }");
            sb.AppendLine("  td.path { font-family: 'Consolas','Menlo',monospace; font-size: 11px; color: var(--ink-soft); word-break: break-all; }");
            sb.AppendLine("  td.size { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }");
            sb.AppendLine("  .pill { display: inline-block; padding: 3px 10px; border-radius: 10px; font-size: 10.5px; font-weight: 600; letter-spacing: 0.04em; }");
            sb.AppendLine("  .pill.ok   { background: var(--ok-bg); color: var(--ok-fg); }");
            sb.AppendLine("  .pill.warn { background: var(--warn-bg); color: var(--warn-fg); }");
            sb.AppendLine("  .pill.err  { background: var(--err-bg); color: var(--err-fg); }");
            sb.AppendLine("  .pill.skip { background: var(--skip-bg); color: var(--skip-fg); }");
            sb.AppendLine("  .issues table { border: 1px solid var(--line); border-radius: 8px; overflow: hidden; }");
            sb.AppendLine("  .footer { text-align: center; color: var(--ink-soft); font-size: 11.5px; margin-top: 28px; padding-top: 16px; border-top: 1px solid var(--line); }");
            sb.AppendLine("  .footer strong { color: var(--brand); }");
            sb.AppendLine("  .small-note { color: var(--ink-soft); font-size: 11px; margin-top: 4px; }");
            // In print, the hero background is forced with print-color-adjust so the banner does
            // not drop out, and cards and groups avoid breaking across pages.
            sb.AppendLine("  @media print { body { background: white; } .hero { background: var(--brand) !important; -webkit-print-color-adjust: exact; print-color-adjust: exact; } .stat, .card, .group, .note { page-break-inside: avoid; } }");
            sb.AppendLine("</style></head><body>");

            // Hero
            sb.AppendLine("<header class='hero'><div class='hero-inner'>");
            sb.AppendLine("<div>");
            sb.AppendLine("  <div class='brand-mark'>VELMETIX Tools · Deliver</div>");
            sb.AppendLine("  <h1>RVT Package Transmittal</h1>");
            // A null host name or version shows an em dash. The dash is applied before Html, which
            // returns an empty string for null.
            sb.AppendLine("  <div class='sub'>" + Html(modelType?.HostFileName ?? "—") + " · Revit " + Html(modelType?.RevitVersion ?? "—") + "</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("<div style='text-align:right;'>");
            sb.AppendLine("  <div class='brand-mark'>Generated</div>");
            sb.AppendLine("  <div style='font-size:15px;font-weight:600;'>" + Html(stamp) + "</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</div></header>");

            // Totals
            int    nFiles  = (copyResult?.CopiedFiles.Count ?? 0) + 1;
            // Total size is the copied bytes plus the size of the bundled host file. For example,
            // 150 MB copied plus a 50 MB host gives 200.0 MB. A missing host copy adds 0.
            long   nBytes  = (copyResult?.TotalBytes ?? 0) + SafeFileSizeLong(hostBundlePath);
            // Issues are errors plus warnings from the copy step. Warnings collected in the run
            // result are not counted.
            int    nIssues = (copyResult?.Errors.Count ?? 0) + (copyResult?.Warnings.Count ?? 0);
            // Only linked Revit models that are not excluded are counted. Other link kinds and
            // excluded links do not raise this number.
            int    nLinked = inventory?.Items.Count(i => i.Kind == LinkContentKind.LinkedRvt && !i.Excluded) ?? 0;

            sb.AppendLine("<section class='stats'>");
            sb.AppendLine($"  <div class='stat'><div class='label'>Bundled files</div><div class='value'>{nFiles}</div><div class='sub'>incl. host model</div></div>");
            // The "skipped" subtitle comes from copyResult.SkippedItems, not from the status
            // computed per row, so it can differ from the number of SKIPPED pills.
            sb.AppendLine($"  <div class='stat'><div class='label'>Total size</div><div class='value'>{FormatBytes(nBytes)}</div><div class='sub'>{copyResult?.SkippedItems.Count ?? 0} skipped</div></div>");
            sb.AppendLine($"  <div class='stat'><div class='label'>Linked models</div><div class='value'>{nLinked}</div><div class='sub'>nested up to {options?.MaxNestedLinkDepth ?? 0} level(s)</div></div>");
            sb.AppendLine($"  <div class='stat'><div class='label'>Issues</div><div class='value'>{nIssues}</div><div class='sub'>{copyResult?.Errors.Count ?? 0} errors · {copyResult?.Warnings.Count ?? 0} warnings</div></div>");
            sb.AppendLine("</section>");

            sb.AppendLine("<main>");

            // Recipient note
            if (!string.IsNullOrWhiteSpace(options?.RecipientNote))
            {
                sb.AppendLine("<section class='note'>");
                sb.AppendLine("<h2>Note from sender</h2>");
                // The note body uses pre-wrap styling, so line breaks in the note appear as typed
                // once the text is escaped.
                sb.AppendLine("<div class='body'>" + Html(options.RecipientNote) + "</div>");
                sb.AppendLine("</section>");
            }

            // Source + settings side by side
            sb.AppendLine("<div style='display:grid;grid-template-columns:1fr 1fr;gap:16px;'>");
            sb.AppendLine("<section class='card'>");
            sb.AppendLine("<h2>Source model</h2><div class='kv'>");
            KvHtml(sb, "Kind",            modelType?.Kind.ToString(), false);
            KvHtml(sb, "Host file",       modelType?.HostFileName, false);
            KvHtml(sb, "Source path",     modelType?.HostPath,     true);
            KvHtml(sb, "Revit version",   modelType?.RevitVersion, false);
            // A negative workset count, or a null modelType (which ?? turns into -1), shows an em
            // dash. The direct modelType access only runs when the count is 0 or more, which
            // requires modelType to be non-null.
            KvHtml(sb, "Worksets",        (modelType?.UserWorksetCount ?? -1) >= 0 ? modelType.UserWorksetCount.ToString() : "—", false);
            // Yes is shown only when the flag is true, so a null modelType reads as No.
            KvHtml(sb, "Unsaved at bundle", modelType?.HasUnsavedChanges == true ? "Yes (warning)" : "No", false);
            KvHtml(sb, "Bundled at",      hostBundlePath,           true);
            sb.AppendLine("</div></section>");

            sb.AppendLine("<section class='card'>");
            sb.AppendLine("<h2>Bundle settings</h2><div class='kv'>");
            KvHtml(sb, "Worksharing",     options?.WorksharingMode, false);
            KvHtml(sb, "Relative paths",  options?.SetLinkPathsRelative == true ? "Yes" : "No", false);
            KvHtml(sb, "Audit on open",   options?.AuditOnOpen == true ? "Yes" : "No", false);
            KvHtml(sb, "Compact saved",   options?.CompactCentral == true ? "Yes" : "No", false);
            // A null options object reads as depth 0, matching the "nested up to" subtitle on the
            // stat card.
            KvHtml(sb, "Nested depth",    (options?.MaxNestedLinkDepth ?? 0).ToString(), false);
            KvHtml(sb, "Cloud mode",      options?.CloudConvertMode, false);
            KvHtml(sb, "Purge unused",    options?.PurgeUnused == true ? "Yes" : "No", false);
            KvHtml(sb, "Strip view filters", options?.RemoveViewFiltersTemplates == true ? "Yes" : "No", false);
            sb.AppendLine("</div></section>");
            sb.AppendLine("</div>");

            // Manifest — grouped by kind
            sb.AppendLine("<section style='margin-top:8px;'>");
            sb.AppendLine("<h2 style='font-size:14px;color:var(--brand);margin:24px 0 12px;font-weight:600;'>Bundle contents</h2>");

            // Host model group — one row.
            sb.AppendLine("<div class='group'>");
            sb.AppendLine("<div class='group-head'><h3>Source model</h3><span class='count'>1 file</span></div>");
            sb.AppendLine("<table><thead><tr><th>Name</th><th>Status</th><th>Original path</th><th class='size'>Size</th></tr></thead><tbody>");
            // Unlike KvHtml, a null name or path here produces an empty cell rather than an em
            // dash, because Html returns an empty string for null.
            sb.AppendLine("<tr><td class='name'>" + Html(modelType?.HostFileName) + "</td>"
                + "<td><span class='pill ok'>BUNDLED</span></td>"
                + "<td class='path'>" + Html(modelType?.HostPath) + "</td>"
                + "<td class='size'>" + FormatBytes(SafeFileSizeLong(hostBundlePath)) + "</td></tr>");
            sb.AppendLine("</tbody></table></div>");

            // Linked-content groups
            var byKind = (inventory?.Items ?? Enumerable.Empty<LinkedItem>()).GroupBy(i => i.Kind).OrderBy(g => KindOrder(g.Key));
            foreach (var group in byKind)
            {
                // Excluded items are still listed in the table. This count only adds the "· N
                // excluded" suffix to the group header.
                int exCount = group.Count(i => i.Excluded);

                sb.AppendLine("<div class='group'>");
                sb.AppendLine($"<div class='group-head'><h3>{Html(KindLabel(group.Key))}</h3>" +
                              $"<span class='count'>{group.Count()} item(s)" +
                              (exCount > 0 ? $" · {exCount} excluded" : "") + "</span></div>");
                sb.AppendLine("<table><thead><tr><th>Name</th><th>Status</th><th>Original path</th><th class='size'>Size</th></tr></thead><tbody>");
                // Inside a group, rows sort by display name ignoring case, which matches the
                // secondary sort in the CSV and XLSX.
                foreach (var item in group.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    // The pill markup comes from StatusPillFor, so the HTML statuses follow
                    // StatusText's order of checks rather than the CSV's inline logic.
                    string pill  = StatusPillFor(item, copyResult);
                    // Notes appear as a small line under the name only when they have visible
                    // text, so rows without notes keep their height.
                    string notes = string.IsNullOrWhiteSpace(item.Notes) ? "" : "<div class='small-note'>" + Html(item.Notes) + "</div>";
                    sb.AppendLine("<tr><td class='name'>" + Html(item.DisplayName) + notes + "</td>"
                        + "<td>" + pill + "</td>"
                        + "<td class='path'>" + Html(item.OriginalPath) + "</td>"
                        + "<td class='size'>" + (item.SizeBytes >= 0 ? FormatBytes(item.SizeBytes) : "—") + "</td></tr>");
                }
                sb.AppendLine("</tbody></table></div>");
            }
            sb.AppendLine("</section>");

            // Errors and warnings
            if (copyResult != null && (copyResult.Errors?.Count ?? 0) > 0 || (copyResult?.Warnings?.Count ?? 0) > 0)
            {
                sb.AppendLine("<section class='card issues' style='margin-top:24px;'>");
                sb.AppendLine("<h2>Issues encountered</h2>");
                sb.AppendLine("<table><thead><tr><th style='width:80px'>Level</th><th>Message</th></tr></thead><tbody>");
                // Null error or warning lists are replaced by empty lists. Errors are listed
                // before warnings.
                foreach (var er in copyResult.Errors ?? new List<string>())
                    sb.AppendLine("<tr><td><span class='pill err'>ERROR</span></td><td>" + Html(er) + "</td></tr>");
                foreach (var w in copyResult.Warnings ?? new List<string>())
                    sb.AppendLine("<tr><td><span class='pill warn'>WARN</span></td><td>" + Html(w) + "</td></tr>");
                sb.AppendLine("</tbody></table>");
                sb.AppendLine("</section>");
            }

            sb.AppendLine("<footer class='footer'>");
            sb.AppendLine("Generated by <strong>VELMETIX Tools</strong> · Deliver · RVT Package · v3.2 — Open this file in any browser, or print as a PDF cover sheet for the package.");
            sb.AppendLine("</footer>");

            sb.AppendLine("</main></body></html>");
            // The output encoding matches the CSV, UTF-8 without a byte-order mark, which agrees
            // with the charset meta tag.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes one label/value pair into the two-column kv grid. A null value shows an em dash,
        /// and mono switches to a fixed-width font, which the callers use for file paths.
        /// </summary>
        private static void KvHtml(StringBuilder sb, string k, string v, bool mono)
        {
            sb.AppendLine("<div class='k'>" + Html(k) + "</div>");
            sb.AppendLine("<div class='v" + (mono ? " mono" : "") + "'>" + Html(v ?? "—") + "</div>");
        }

        /// <summary>
        /// Gives the heading text for each group. Any kind not listed falls back to its enum name.
        /// </summary>
        private static string KindLabel(LinkContentKind k)
        {
            switch (k)
            {
                case LinkContentKind.LinkedRvt:           return "Linked Revit models";
                case LinkContentKind.LinkedCad:           return "Linked CAD files";
                case LinkContentKind.LinkedImage:         return "Linked images";
                case LinkContentKind.LinkedPdf:           return "Linked PDFs";
                case LinkContentKind.PointCloud:          return "Point clouds";
                case LinkContentKind.KeynoteFile:         return "Keynote file";
                case LinkContentKind.SharedParameterFile: return "Shared parameters";
                case LinkContentKind.LookupTable:         return "Lookup tables";
                case LinkContentKind.MaterialTexture:     return "Material textures";
                case LinkContentKind.Decal:               return "Decals";
                default:                                  return k.ToString();
            }
        }

        /// <summary>
        /// Sets the order of groups and rows in all three outputs. The order does not follow
        /// KindLabel's listing. Unlisted kinds get 99 and sort after every known kind.
        /// </summary>
        private static int KindOrder(LinkContentKind k)
        {
            switch (k)
            {
                case LinkContentKind.LinkedRvt:           return 1;
                case LinkContentKind.LinkedCad:           return 2;
                case LinkContentKind.PointCloud:          return 3;
                case LinkContentKind.LinkedImage:         return 4;
                case LinkContentKind.LinkedPdf:           return 5;
                case LinkContentKind.Decal:               return 6;
                case LinkContentKind.MaterialTexture:     return 7;
                case LinkContentKind.KeynoteFile:         return 8;
                case LinkContentKind.SharedParameterFile: return 9;
                case LinkContentKind.LookupTable:         return 10;
                default:                                  return 99;
            }
        }

        /// <summary>
        /// Works out an item's status from the first check that applies: a null item gives an em
        /// dash, then excluded gives EXCLUDED, a blank or '('-prefixed path gives SKIPPED, a cloud
        /// item gives CLOUD, and a leaf-name match gives BUNDLED. Anything else, including every
        /// case with a null copy, gives MISSING.
        /// </summary>
        private static string StatusText(LinkedItem item, PackageCopier.CopyResult copy)
        {
            if (item == null) return "—";
            if (item.Excluded)                         return "EXCLUDED";
            if (string.IsNullOrWhiteSpace(item.OriginalPath)) return "SKIPPED";
            // Because this check comes before IsCloud, a cloud item whose path starts with '(' is
            // SKIPPED here. The CSV's inline logic would report CLOUD for the same item.
            if (item.OriginalPath.StartsWith("(", StringComparison.Ordinal)) return "SKIPPED";
            if (item.IsCloud)                          return "CLOUD";
            if (copy != null && !string.IsNullOrWhiteSpace(item.OriginalPath))
            {
                // Match by leaf-name rather than full path.
                string leaf = Path.GetFileName(item.OriginalPath);
                // Matches on file name only, ignoring case, in the same way as the CSV. For
                // example, C:\X\a.rvt matches any copied path ending in A.RVT.
                if (copy.CopiedFiles.Any(p => string.Equals(Path.GetFileName(p), leaf, StringComparison.OrdinalIgnoreCase)))
                    return "BUNDLED";
            }
            return "MISSING";
        }

        /// <summary>
        /// Wraps the status in a pill span. BUNDLED is green, MISSING is amber, and every other
        /// status, including the em dash for a null item, gets the grey skip style.
        /// </summary>
        private static string StatusPillFor(LinkedItem item, PackageCopier.CopyResult copy)
        {
            string s = StatusText(item, copy);
            string cls;
            switch (s)
            {
                case "BUNDLED":  cls = "ok";   break;
                case "MISSING":  cls = "warn"; break;
                default:         cls = "skip"; break; // SKIPPED, EXCLUDED, CLOUD
            }
            // The status text is inserted without escaping. That holds up only because StatusText
            // returns fixed strings.
            return $"<span class='pill {cls}'>{s}</span>";
        }

        // ---- XLSX -----------------------------------------------------------

        private static void WriteXlsx(
            string                  path,
            string                  stamp,
            ModelTypeInfo            modelType,
            InventoryResult          inventory,
            PackageCopier.CopyResult copyResult,
            TransmitOptions          options,
            string                   hostBundlePath)
        {
            // These colours repeat the HTML custom properties so the workbook matches the cover
            // sheet. There is no error colour because the workbook has no issues table.
            var brand     = XLColor.FromHtml("#1E3A5F");
            var brandSoft = XLColor.FromHtml("#E7EEF7");
            var okBg      = XLColor.FromHtml("#E1F4E3");
            var okFg      = XLColor.FromHtml("#1F6B35");
            var warnBg    = XLColor.FromHtml("#FFF2CF");
            var warnFg    = XLColor.FromHtml("#7A4A00");
            var skipBg    = XLColor.FromHtml("#EEF1F5");
            var skipFg    = XLColor.FromHtml("#6C7280");
            var inkSoft   = XLColor.FromHtml("#5E6776");

            // The workbook is disposed when the using block ends. SaveAs is called inside the
            // block so the save happens before disposal.
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Transmittal");
                // r is the current row cursor. The Meta closure captures it, and WriteXlsxRow
                // advances it through ref, so every block writes below the previous one.
                int r = 1;

                // Title
                ws.Cell(r, 1).Value = "RVT PACKAGE TRANSMITTAL";
                // The title is merged across columns 1–6, which is the width of the manifest table
                // below.
                var t = ws.Range(r, 1, r, 6);
                t.Merge();
                t.Style.Fill.BackgroundColor = brand;
                t.Style.Font.FontColor = XLColor.White;
                t.Style.Font.Bold = true;
                t.Style.Font.FontSize = 16;
                t.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Row(r).Height = 28;
                r++;

                ws.Cell(r, 1).Value = $"{modelType?.HostFileName ?? "—"}  ·  Revit {modelType?.RevitVersion ?? "—"}  ·  Generated {stamp}";
                var st = ws.Range(r, 1, r, 6);
                st.Merge();
                st.Style.Font.FontColor = inkSoft;
                st.Style.Font.FontSize = 10;
                // Moving forward two rows leaves one empty row between the subtitle and the
                // metadata block.
                r += 2;

                // Meta block
                void Meta(string k, string v)
                {
                    // Meta writes a bold label in column 1, merges columns 2–6 for the value, and
                    // moves r down one row. A null value shows an em dash.
                    ws.Cell(r, 1).Value = k;
                    ws.Cell(r, 1).Style.Font.FontColor = inkSoft;
                    ws.Cell(r, 1).Style.Font.Bold = true;
                    var vCell = ws.Range(r, 2, r, 6);
                    vCell.Merge();
                    vCell.FirstCell().Value = v ?? "—";
                    r++;
                }
                Meta("Source kind",      modelType?.Kind.ToString());
                Meta("Source path",      modelType?.HostPath);
                Meta("Bundled at",       hostBundlePath);
                Meta("Worksharing",      options?.WorksharingMode);
                Meta("Relative paths",   options?.SetLinkPathsRelative == true ? "Yes" : "No");
                // The three flags share one row. Each shows its word when set and an em dash when
                // not, for example "Purge / — / Compact".
                Meta("Purge / Audit / Compact",
                     $"{(options?.PurgeUnused == true ? "Purge" : "—")} / " +
                     $"{(options?.AuditOnOpen  == true ? "Audit" : "—")} / " +
                     $"{(options?.CompactCentral == true ? "Compact" : "—")}");
                // The note row appears only when the note has visible text. It sits in a single
                // merged cell, so long notes stay on one row.
                if (!string.IsNullOrWhiteSpace(options?.RecipientNote))
                    Meta("Note from sender", options.RecipientNote);
                // Adds a blank spacer row before the manifest header.
                r++;

                // Manifest header
                var headers = new[] { "Kind", "Name", "Status", "Original path", "Size", "Notes" };
                // Styles the six header cells one at a time rather than as a range, so only
                // columns 1–6 of that row get the fill.
                for (int i = 0; i < headers.Length; i++)
                {
                    var c = ws.Cell(r, i + 1);
                    c.Value = headers[i];
                    c.Style.Fill.BackgroundColor = brandSoft;
                    c.Style.Font.Bold = true;
                    c.Style.Font.FontColor = brand;
                    c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                }
                // The header row is recorded before r moves, because the freeze and autofilter
                // steps both need it after all rows are written.
                int headerRow = r;
                r++;

                // The host row uses the literal BUNDLED status and the size of the bundled host
                // file. A missing file reads as 0 and shows as "0 B".
                WriteXlsxRow(ws, ref r, "HostRvt", modelType?.HostFileName, "BUNDLED", modelType?.HostPath,
                             SafeFileSizeLong(hostBundlePath), "Source model",
                             okBg, okFg, warnBg, warnFg, skipBg, skipFg);

                // Uses the same ordering as the CSV, KindOrder and then name ignoring case. A null
                // inventory leaves only the host row.
                foreach (var item in (inventory?.Items ?? Enumerable.Empty<LinkedItem>())
                                         .OrderBy(i => KindOrder(i.Kind))
                                         .ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    // Status comes from the shared StatusText, so the workbook agrees with the
                    // HTML pills row for row.
                    string status = StatusText(item, copyResult);
                    WriteXlsxRow(ws, ref r, item.Kind.ToString(), item.DisplayName, status, item.OriginalPath,
                                 item.SizeBytes, item.Excluded ? "(excluded) " + item.Notes : item.Notes,
                                 okBg, okFg, warnBg, warnFg, skipBg, skipFg);
                }

                // Freeze header row and apply autofilter.
                try { ws.SheetView.FreezeRows(headerRow); } catch { /* not critical */ }
                // Widths are in Excel character units. The path column is the widest because full
                // paths are written there.
                try
                {
                    ws.Column(1).Width = 16;
                    ws.Column(2).Width = 42;
                    ws.Column(3).Width = 12;
                    ws.Column(4).Width = 60;
                    ws.Column(5).Width = 12;
                    ws.Column(6).Width = 40;
                }
                catch { /* not critical */ }
                // The filter range covers the header through the last written row. r already
                // points one row past the end, so the last row is r - 1.
                try { ws.Range(headerRow, 1, r - 1, 6).SetAutoFilter(); } catch { /* not critical */ }

                // SaveAs writes the workbook to the target path, replacing any earlier
                // Transmittal.xlsx. An exception here propagates up to Write's catch block.
                wb.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes one six-column manifest row at r and moves the caller's cursor down through ref.
        /// Colours are passed in so every row uses the palette defined in WriteXlsx.
        /// </summary>
        private static void WriteXlsxRow(
            IXLWorksheet ws, ref int r, string kind, string name, string status, string path, long sizeBytes, string notes,
            XLColor okBg, XLColor okFg, XLColor warnBg, XLColor warnFg, XLColor skipBg, XLColor skipFg)
        {
            ws.Cell(r, 1).Value = kind ?? "";
            ws.Cell(r, 2).Value = name ?? "";

            var statusCell = ws.Cell(r, 3);
            statusCell.Value = status ?? "";
            statusCell.Style.Font.Bold = true;
            statusCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Only BUNDLED and MISSING get their own colours. EXCLUDED, SKIPPED, CLOUD and the em
            // dash all use the skip colours.
            switch (status)
            {
                case "BUNDLED":
                    statusCell.Style.Fill.BackgroundColor = okBg;
                    statusCell.Style.Font.FontColor = okFg;
                    break;
                case "MISSING":
                    statusCell.Style.Fill.BackgroundColor = warnBg;
                    statusCell.Style.Font.FontColor = warnFg;
                    break;
                default:
                    statusCell.Style.Fill.BackgroundColor = skipBg;
                    statusCell.Style.Font.FontColor = skipFg;
                    break;
            }

            ws.Cell(r, 4).Value = path ?? "";
            ws.Cell(r, 4).Style.Font.FontColor = skipFg;

            // The size is stored as formatted text such as "12.3 MB", not as a number, so Excel
            // sorts this column as text. A negative size shows an em dash.
            ws.Cell(r, 5).Value = sizeBytes >= 0 ? FormatBytes(sizeBytes) : "—";
            ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(r, 6).Value = notes ?? "";
            ws.Cell(r, 6).Style.Font.FontColor = skipFg;
            r++;
        }

        // ---- Helpers --------------------------------------------------------

        private static string Csv(string s)
        {
            // A null or empty input gives an empty field. The value is wrapped in quotes only when
            // it contains a comma, a quote, CR or LF, and inner quotes are doubled. For example,
            // 5" pipe becomes "5"" pipe".
            if (string.IsNullOrEmpty(s)) return "";
            bool needsQuotes = s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0;
            string esc = s.Replace("\"", "\"\"");
            return needsQuotes ? "\"" + esc + "\"" : esc;
        }

        /// <summary>
        /// The numeric overload needs no quoting because a long's string form has no comma, quote
        /// or line break.
        /// </summary>
        private static string Csv(long n) => n.ToString();

        /// <summary>
        /// &amp; is replaced first so the entities added for &lt; and &gt; are not escaped a second
        /// time. For example, A&lt;B&amp;C becomes A&amp;lt;B&amp;amp;C. Null or empty input gives
        /// an empty string.
        /// </summary>
        private static string Html(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;");
        }

        /// <summary>
        /// Returns 0 for a blank path, a path that does not exist, or any exception while reading
        /// the size, so a missing bundled host file adds nothing to the totals.
        /// </summary>
        private static long SafeFileSizeLong(string p)
        {
            try { return string.IsNullOrWhiteSpace(p) || !File.Exists(p) ? 0 : new FileInfo(p).Length; }
            catch { return 0; }
        }
        /// <summary>
        /// Another name for SafeFileSizeLong. It is used for the CSV host row and is resolved by
        /// Csv's long overload.
        /// </summary>
        private static long SafeFileSize(string p) => SafeFileSizeLong(p);

        /// <summary>
        /// Uses 1024-based steps and the current culture's decimal separator. For example, 1536
        /// gives "1.5 KB" and 5368709120 gives "5.00 GB". Negative values show an em dash.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0)                return "—";
            if (bytes < 1024)             return bytes + " B";
            if (bytes < 1024 * 1024)      return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
        }
    }
}
