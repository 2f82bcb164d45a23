/*
 * Renders one scan result as an HTML page, a Markdown document or a CSV table, each built in a
 * single StringBuilder pass. The three public methods share the same helpers. Diags drops null
 * diagnostics. ResultText, SeverityText and BadgeClass turn a diagnostic's supported, error and
 * count state into display text. Enc escapes values for HTML and Csv escapes them for CSV.
 * Breakdown lists are cut at MaxBreakdownRows in every format, while per-element rows appear only
 * in the CSV, cut at MaxItemRows. The optional ReportMeta adds environment details to the HTML and
 * Markdown headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Turns a <see cref="ScanResult"/> into shareable artifacts: an HTML report, a Markdown
    /// report, or a CSV of every finding.
    /// </summary>
    internal static class ReportBuilder
    {
        // Cap what enters any single artifact so a dozen-thousand-element result
        // list can't balloon it past what a person can open or share comfortably.
        private const int MaxBreakdownRows = 200;
        /// <summary>
        /// Applies only to the per-element rows that ToCsv writes; the HTML and Markdown reports do
        /// not list elements at all.
        /// </summary>
        private const int MaxItemRows = 250;

        /// <summary>
        /// The style block is written before r is checked, so a null result still yields a
        /// complete, styled page containing only the heading and a "No scan data" note.
        /// </summary>
        public static string ToHtml(ScanResult r, ReportMeta? meta)
        {
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>Model Doctor Report</title>");
            sb.Append("<style>");
            sb.Append("body{font-family:Segoe UI,Arial,sans-serif;color:#111827;margin:34px;max-width:960px;}");
            sb.Append("h1{color:#021E45;margin:0 0 4px 0;} h2{color:#021E45;margin:26px 0 6px 0;font-size:18px;}");
            sb.Append("h3{color:#021E45;margin:20px 0 4px 0;font-size:15px;}");
            sb.Append(".score{font-size:44px;font-weight:bold;color:#021E45;line-height:1.1;}");
            sb.Append(".muted{color:#6B7280;font-size:13px;}");
            sb.Append(".meta{color:#6B7280;font-size:12px;margin-top:10px;line-height:1.7;}");
            sb.Append("table{border-collapse:collapse;width:100%;margin-top:12px;}");
            sb.Append("th,td{border:1px solid #E5E7EB;padding:7px 10px;text-align:left;font-size:13.5px;}");
            sb.Append("th{background:#F2F4F7;} td.n{text-align:right;white-space:nowrap;}");
            sb.Append(".b-crit{color:#9A2828;font-weight:600;} .b-warn{color:#7A4A00;font-weight:600;}");
            sb.Append(".b-clean{color:#1F6B35;font-weight:600;} .b-na{color:#6B7280;}");
            sb.Append("@media print{body{margin:12px;} h2{page-break-after:avoid;}}");
            sb.Append("</style></head><body>");
            sb.Append("<h1>Model Doctor Report</h1>");
            if (r is null) { sb.Append("<p class='muted'>No scan data.</p></body></html>"); return sb.ToString(); }

            // Score is written as-is and BandOf supplies its label, so 72 reads "72 / 100"
            // followed by "Needs work".
            sb.Append("<div class='score'>" + r.Score +
                      " / 100</div>");
            sb.Append("<div class='muted'>" + Enc(BandOf(r.Score)) + " &middot; " + Enc(Headline(r)) + "</div>");

            sb.Append("<div class='meta'>");
            AppendMeta(sb, "Project", r.ProjectTitle);
            AppendMeta(sb, "File", r.ProjectKey);
            // Invariant culture keeps the timestamp in the same yyyy-MM-dd HH:mm shape whatever
            // the machine's locale.
            AppendMeta(sb, "Scanned", r.ScannedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            // Without meta the Revit, User and Model Doctor lines are simply absent, and
            // AppendMeta also drops any line whose value is null or empty.
            if (meta is not null)
            {
                AppendMeta(sb, "Revit", meta.RevitVersion);
                AppendMeta(sb, "User", meta.UserName);
                AppendMeta(sb, "Model Doctor", meta.ToolVersion);
            }
            AppendMeta(sb, "Active view at scan", r.ActiveViewName);
            AppendMeta(sb, "Total issues", r.TotalIssues.ToString("N0", CultureInfo.InvariantCulture));
            sb.Append("</div>");

            // Score breakdown — makes the headline number auditable. Without it this
            // report is just "90/100", which invites "what does that even mean?".
            if (r.ScoreLines is { Count: > 0 })
            {
                sb.Append("<h2>Health Score breakdown</h2>");
                sb.Append("<p class='muted'>Each check is scored on its own 0-100 curve; the Health Score is their weighted average. \"Gain if clean\" is how many points the overall score would recover.</p>");
                sb.Append("<table><tr><th>Check</th><th>Issues</th><th>Check score</th><th>Weight</th><th>Gain if clean</th></tr>");
                foreach (var c in r.ScoreLines)
                {
                    if (c is null) continue;
                    // Weight uses "0.##", so 2 prints as "2" and 0.333 as "0.33"; Impact gets a
                    // leading "+" so it reads as points gained.
                    sb.Append("<tr><td>" + Enc(c.Title) + "</td><td class='n'>" + c.Count.ToString("N0", CultureInfo.InvariantCulture) +
                              "</td><td class='n'>" + c.CheckScore + "</td><td class='n'>" + c.Weight.ToString("0.##", CultureInfo.InvariantCulture) +
                              "</td><td class='n'>+" + c.Impact + "</td></tr>");
                }
                sb.Append("</table>");
            }

            sb.Append("<h2>Findings</h2>");
            sb.Append("<table><tr><th>Diagnostic</th><th>Result</th><th>Severity</th><th>Detail</th></tr>");
            // Diags is enumerated twice in this method, once for this table and once for the
            // breakdowns, and each pass reruns the null filter over r.Diagnostics.
            foreach (var d in Diags(r))
            {
                // BadgeClass goes into the class attribute without Enc because it only returns one
                // of its fixed class names or an empty string.
                sb.Append("<tr><td>" + Enc(d.Title) + "</td><td class='n " + BadgeClass(d) + "'>" + Enc(ResultText(d)) +
                          "</td><td>" + Enc(SeverityText(d)) + "</td><td class='muted'>" + Enc(d.Description) + "</td></tr>");
            }
            sb.Append("</table>");

            foreach (var d in Diags(r))
            {
                if (d.Breakdown is null || d.Breakdown.Count == 0) continue;
                sb.Append("<h3>" + Enc(d.Title) + "</h3>");
                sb.Append("<table><tr><th>Item</th><th>Count</th></tr>");
                int n = 0;
                foreach (var b in d.Breakdown)
                {
                    if (b is null) continue;
                    // The counter advances only for non-null entries; the post-increment test
                    // writes rows while n was 0 through 199 and stops at the 201st non-null entry.
                    if (n++ >= MaxBreakdownRows) break;
                    sb.Append("<tr><td>" + Enc(b.Label) + "</td><td class='n'>" + b.Count.ToString("N0", CultureInfo.InvariantCulture) + "</td></tr>");
                }
                sb.Append("</table>");
                // The note compares the raw list length, including any null entries, against the
                // cap.
                if (d.Breakdown.Count > MaxBreakdownRows)
                    sb.Append("<p class='muted'>Showing the first " + MaxBreakdownRows + " of " + d.Breakdown.Count + " rows.</p>");
            }

            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors ToHtml without escaping values; its header leaves out the tool version and the
        /// active view name, and empty project, file, Revit and user values are skipped inline
        /// rather than through AppendMeta.
        /// </summary>
        public static string ToMarkdown(ScanResult r, ReportMeta? meta)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Model Doctor Report");
            sb.AppendLine();
            if (r is null) { sb.AppendLine("_No scan data._"); return sb.ToString(); }

            sb.AppendLine("**Health Score:** " + r.Score +
                          " / 100 (" + BandOf(r.Score) + ")");
            sb.AppendLine("**Summary:** " + Headline(r));
            if (!string.IsNullOrEmpty(r.ProjectTitle)) sb.AppendLine("**Project:** " + r.ProjectTitle);
            if (!string.IsNullOrEmpty(r.ProjectKey))   sb.AppendLine("**File:** " + r.ProjectKey);
            sb.AppendLine("**Scanned:** " + r.ScannedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (meta is not null)
            {
                if (!string.IsNullOrEmpty(meta.RevitVersion)) sb.AppendLine("**Revit:** " + meta.RevitVersion);
                if (!string.IsNullOrEmpty(meta.UserName))     sb.AppendLine("**User:** " + meta.UserName);
            }
            sb.AppendLine("**Total issues:** " + r.TotalIssues.ToString("N0", CultureInfo.InvariantCulture));
            sb.AppendLine();

            if (r.ScoreLines is { Count: > 0 })
            {
                sb.AppendLine("## Health Score breakdown");
                sb.AppendLine();
                sb.AppendLine("| Check | Issues | Check score | Weight | Gain if clean |");
                sb.AppendLine("|---|---:|---:|---:|---:|");
                foreach (var c in r.ScoreLines)
                {
                    if (c is null) continue;
                    sb.AppendLine("| " + c.Title + " | " + c.Count.ToString("N0", CultureInfo.InvariantCulture) + " | " + c.CheckScore +
                                  " | " + c.Weight.ToString("0.##", CultureInfo.InvariantCulture) + " | +" + c.Impact + " |");
                }
                sb.AppendLine();
            }

            sb.AppendLine("## Findings");
            sb.AppendLine();
            sb.AppendLine("| Diagnostic | Result | Severity |");
            sb.AppendLine("|---|---|---|");
            // Unlike the HTML findings table, this one has no Detail column.
            foreach (var d in Diags(r))
                sb.AppendLine("| " + d.Title + " | " + ResultText(d) + " | " + SeverityText(d) + " |");
            sb.AppendLine();

            foreach (var d in Diags(r))
            {
                if (d.Breakdown is null || d.Breakdown.Count == 0) continue;
                sb.AppendLine("### " + d.Title);
                int n = 0;
                foreach (var b in d.Breakdown)
                {
                    if (b is null) continue;
                    if (n++ >= MaxBreakdownRows) break;
                    sb.AppendLine("- " + b.Label + ": " + b.Count.ToString("N0", CultureInfo.InvariantCulture));
                }
                if (d.Breakdown.Count > MaxBreakdownRows)
                    sb.AppendLine("- _(first " + MaxBreakdownRows + " of " + d.Breakdown.Count + " rows)_");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The header row is written before r is checked, so a null result yields a header-only
        /// CSV; meta is not read. Each diagnostic contributes one Summary row, up to
        /// MaxBreakdownRows Breakdown rows and up to MaxItemRows Element rows, all with the
        /// header's seven columns.
        /// </summary>
        public static string ToCsv(ScanResult r, ReportMeta? meta)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Section,Check,Item,Count,ElementId,Category,Severity");
            if (r is null) return sb.ToString();

            foreach (var d in Diags(r))
            {
                // In Summary rows the Item column carries the description and the Count column
                // carries ResultText, so it can hold "clean", "n/a" or "error" instead of a
                // number.
                sb.AppendLine(Row("Summary", d.Title, d.Description, ResultText(d), "", "", SeverityText(d)));

                if (d.Breakdown is not null)
                {
                    int n = 0;
                    foreach (var b in d.Breakdown)
                    {
                        if (b is null) continue;
                        if (n++ >= MaxBreakdownRows) break;
                        // Breakdown counts use plain invariant formatting with no thousands
                        // separator, unlike the "N0" used in HTML and Markdown, so 1234 stays
                        // "1234".
                        sb.AppendLine(Row("Breakdown", d.Title, b.Label, b.Count.ToString(CultureInfo.InvariantCulture), "", "", SeverityText(d)));
                    }
                }
                if (d.Items is not null)
                {
                    int n = 0;
                    foreach (var i in d.Items)
                    {
                        if (i is null) continue;
                        if (n++ >= MaxItemRows) break;
                        // A PrimaryId of 0 leaves the ElementId cell empty.
                        sb.AppendLine(Row("Element", d.Title, i.Label, "",
                            i.PrimaryId != 0 ? i.PrimaryId.ToString(CultureInfo.InvariantCulture) : "",
                            i.Category, SeverityText(d)));
                    }
                    // When items are cut, a marker row in the Item column records how many were
                    // listed in total.
                    if (d.Items.Count > MaxItemRows)
                        sb.AppendLine(Row("Element", d.Title, "(first " + MaxItemRows + " of " + d.Items.Count + " listed)", "", "", "", SeverityText(d)));
                }
            }
            return sb.ToString();
        }

        // ---------- helpers ----------
        private static IEnumerable<Diagnostic> Diags(ScanResult r)
            => r is null || r.Diagnostics is null ? new List<Diagnostic>() : r.Diagnostics.Where(d => d is not null);

        /// <summary>
        /// Counts diagnostics that are supported, error-free, not score-exempt and have at least
        /// one issue, and sets that against ScoreBasisCount. For example, 3 such diagnostics with
        /// 10 scored and CriticalCount 2 give "3 of 10 checks need attention - 2 critical".
        /// </summary>
        private static string Headline(ScanResult? r)
        {
            if (r is null) return "";
            // Keep this aligned with ScanResult.Score/ScoreLines: exempt diagnostics are
            // visible context, but they do not make a project look "needs attention".
            int found = Diags(r).Count(x => x.Supported && !x.HasError && !x.ScoreExempt && x.Count > 0);
            int scored = r.ScoreBasisCount;
            // The zero basis is tested first, so the clean message never reads "All 0 checks
            // clean".
            if (scored == 0) return "No checks contributed to the score.";
            if (found == 0) return "All " + scored + " checks clean";
            return found + " of " + scored + " checks need attention" +
                   (r.CriticalCount > 0 ? " - " + r.CriticalCount + " critical" : "");
        }

        /// <summary>
        /// Thresholds are inclusive lower bounds: 80 and above is Healthy, 50 to 79 is Needs work,
        /// and anything lower, negatives included, is Critical.
        /// </summary>
        private static string BandOf(int score)
        {
            if (score >= 80) return "Healthy";
            if (score >= 50) return "Needs work";
            return "Critical";
        }

        /// <summary>
        /// Unsupported is tested before error, and error before a zero count; SeverityText and
        /// BadgeClass test the same conditions in the same order, so the three columns agree for
        /// any diagnostic.
        /// </summary>
        private static string ResultText(Diagnostic d)
        {
            if (d is null) return "";
            if (!d.Supported) return "n/a";
            if (d.HasError) return "error";
            if (d.Count == 0) return "clean";
            return d.Count.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static string SeverityText(Diagnostic d)
        {
            if (d is null) return "";
            if (!d.Supported) return "N/A";
            if (d.HasError) return "Error";
            if (d.Count == 0) return "Clean";
            return d.Severity.ToString();
        }

        private static string BadgeClass(Diagnostic d)
        {
            if (d is null || !d.Supported) return "b-na";
            if (d.HasError) return "b-crit";
            if (d.Count == 0) return "b-clean";
            if (d.Severity == DiagnosticSeverity.Critical) return "b-crit";
            if (d.Severity == DiagnosticSeverity.Warning) return "b-warn";
            // A severity other than Critical or Warning gets no colour class when issues exist.
            return "";
        }

        private static void AppendMeta(StringBuilder sb, string label, string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sb.Append("<b>" + Enc(label) + ":</b> " + Enc(value) + "<br>");
        }

        /// <summary>
        /// Each cell goes through Csv and the cells are joined with commas; callers pass seven
        /// cells to match the header.
        /// </summary>
        private static string Row(params string[] cells)
            => string.Join(",", cells.Select(Csv).ToArray());

        /// <summary>
        /// Null or empty becomes an empty cell. A field containing a double quote, comma or
        /// semicolon is wrapped in double quotes with inner quotes doubled, so a,b is written as
        /// "a,b" with the surrounding quotes.
        /// </summary>
        private static string Csv(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A newline inside an otherwise-unquoted field can shear rows apart;
            // flatten whitespace any place quoting alone wouldn't suffice.
            string flat = s.Replace("\r", " ").Replace("\n", " ");
            if (flat.IndexOf('"') >= 0 || flat.IndexOf(',') >= 0 || flat.IndexOf(';') >= 0)
                return "\"" + flat.Replace("\"", "\"\"") + "\"";
            return flat;
        }

        /// <summary>
        /// Escapes only &amp;, &lt; and &gt;, replacing &amp; first so the entities added
        /// afterwards are not escaped again; null becomes an empty string.
        /// </summary>
        private static string Enc(string? s)
        {
            if (s is null) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }

    /// <summary>
    /// Optional environment details for the report headers; any field may be null, and ToolVersion
    /// appears only in the HTML report.
    /// </summary>
    internal sealed class ReportMeta
    {
        public string? RevitVersion;
        public string? UserName;
        public string? ToolVersion;
    }
}
