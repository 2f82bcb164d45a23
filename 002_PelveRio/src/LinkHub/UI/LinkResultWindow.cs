/*
 * Builds and shows a modal summary of a finished link run, along with shared type-colour helpers
 * and two binding converters for model lists. Show creates the window. Build turns the run result
 * into a plain view model of counts, captions, a shared-site line and one row per item, and also
 * prepares the text report that Copy puts on the clipboard. Each item gets a single status,
 * checked in the order skipped, failed, warnings, linked, and the report tags use the same order.
 * LinkTypeVisual maps file extensions, managed link kinds and source kinds to one of five families
 * and returns frozen brushes for each. The converters call into it, or into the queue item's own
 * flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveRio.Common.UI;
using PelveRio.LinkHub.Core;

namespace PelveRio.LinkHub.UI
{
    /// <summary>Summary shown after a LinkHub run — banner, metric strip, shared-site groups and a
    /// per-model table. Green/amber/red tints mark linked, warning and failed models.</summary>
    public partial class LinkResultWindow : Window
    {
        /// <summary>
        /// Private, so instances are created only through Show, which fills the view model before
        /// the window is displayed.
        /// </summary>
        LinkResultWindow()
        {
            InitializeComponent();
        }

        /// <summary>Build and show a run result. <paramref name="owner"/> (nullable) makes the modal
        /// anchor to the Link Hub window.</summary>
        public static void Show(LinkRunResult result, string hostName, Window owner)
        {
            // A null result shows nothing and returns at once.
            if (result == null) return;
            var w = new LinkResultWindow();
            w.Build(result, hostName);
            if (owner != null) w.Owner = owner;
            // Blocks the caller until the user closes the window.
            w.ShowDialog();   // WindowStartupLocation=CenterOwner centres it over the owner
        }

        /// <summary>
        /// Throws if the key is not found; the Velmetix keys are declared in this window's XAML
        /// resources.
        /// </summary>
        Brush Res(string key) => (Brush)FindResource(key);

        /// <summary>
        /// The view model is a plain object filled once; DataContext is set last, so bindings only
        /// ever see complete data.
        /// </summary>
        void Build(LinkRunResult r, string hostName)
        {
            // Header counts come from the result's own totals rather than from counting Items, so
            // the header and the table are computed separately.
            var vm = new ResultVm
            {
                LinkedCount = r.LinkedCount,
                FailedCount = r.FailedCount,
                SkippedCount = r.SkippedCount,
                IsAnyLinked = r.LinkedCount > 0,
                ShowFailed = r.FailedCount > 0,
                ShowSkipped = r.SkippedCount > 0,
                LinkedCaption = r.LinkedCount == 1 ? "model linked" : "models linked",
                HostCaption = string.IsNullOrWhiteSpace(hostName) ? "" : "into " + hostName,
                WasCancelled = r.Cancelled,
                CancelledNote = "Run cancelled — some models were not processed.",
            };

            // Linked models that aligned to a shared site, grouped by site name.
            var siteGroups = r.Items
                .Where(i => i.Linked && !string.IsNullOrEmpty(i.SharedSiteName))
                .GroupBy(i => i.SharedSiteName)
                .Select(g => "“" + g.Key + "” × " + g.Count())
                .ToList();
            // Only linked items with a site name are grouped, in first-seen order; for example,
            // two items on site North and one on South give “North” × 2, “South” × 1.
            vm.HasSharedSite = siteGroups.Count > 0;
            vm.SiteSummary = siteGroups.Count > 0
                ? "Aligned to shared site: " + string.Join(", ", siteGroups) + " — no per-model prompts."
                : "";

            // Each brush is looked up once before the loop; Res throws on a missing key, which
            // aborts Build before any row is added or DataContext is set.
            var okBrush = Res("VelmetixSuccess"); var okBg = Res("VelmetixSuccessTint");
            var warnBrush = Res("VelmetixWarning"); var warnBg = Res("VelmetixWarningTint");
            var errBrush = Res("VelmetixDanger"); var errBg = Res("VelmetixDangerTint");
            var skippedBrush = Res("VelmetixSurfaceMuted"); var skippedText = Res("VelmetixTextMuted");
            var mutedBrush = Res("VelmetixTextMuted");

            foreach (var i in r.Items)
            {
                // Chip colours come from the item's source kind, so an unrecognised kind gets the
                // RVT colours rather than the neutral ones.
                var fam = LinkTypeVisual.FromSourceKind(i.Kind);
                var row = new ResultRow
                {
                    TypeBg = LinkTypeVisual.Background(fam),
                    TypeFg = LinkTypeVisual.Foreground(fam),
                    TypeLabel = LinkTypeVisual.ShortLabel(i.Kind),
                    Name = i.Name,
                    SiteText = i.SharedSiteName ?? "",
                    HasSite = !string.IsNullOrEmpty(i.SharedSiteName),
                    RowBg = Brushes.Transparent,
                    DetailFg = mutedBrush,
                };

                // Skipped takes precedence over errors, and a failed final phase counts as failed
                // even with no error text; in that case the joined detail is empty and HasDetail
                // is false.
                if (i.Skipped)
                {
                    row.StatusText = "Skipped"; row.StatusBg = skippedBrush; row.StatusFg = skippedText; row.StatusDot = mutedBrush;
                    row.DetailText = i.SkipReason ?? "";
                }
                else if (i.HasError || i.FinalPhase == LinkPhase.Failed)
                {
                    row.StatusText = "Failed"; row.StatusBg = errBg; row.StatusFg = errBrush; row.StatusDot = errBrush;
                    row.DetailText = string.Join("; ", i.Errors);
                    row.DetailFg = errBrush;
                }
                else if (i.Warnings.Count > 0)
                {
                    // Items with warnings keep the status text "Linked" but use the amber colours
                    // and list their warnings joined with "; ".
                    row.StatusText = "Linked"; row.StatusBg = warnBg; row.StatusFg = warnBrush; row.StatusDot = warnBrush;
                    row.DetailText = string.Join("; ", i.Warnings);
                    row.DetailFg = warnBrush;
                }
                else
                {
                    // A clean link leaves DetailText unset, so HasDetail is false and no detail
                    // line shows.
                    row.StatusText = "Linked"; row.StatusBg = okBg; row.StatusFg = okBrush; row.StatusDot = okBrush;
                }

                // Whitespace-only text is treated as no detail, so an empty skip reason hides the
                // detail line.
                row.HasDetail = !string.IsNullOrWhiteSpace(row.DetailText);
                vm.Rows.Add(row);
            }

            // Uses the same site groups as the on-screen summary, so the copied text and the
            // window name the same sites.
            _reportText = BuildReport(r, hostName, siteGroups);
            DataContext = vm;
        }

        /// <summary>
        /// First line example: 3 linked, 1 failed, 0 skipped, host "Main", cancelled gives "LinkHub
        /// — 3 linked, 1 failed  (into Main)  [cancelled]"; a blank line then separates the header
        /// from the item lines.
        /// </summary>
        static string BuildReport(LinkRunResult r, string hostName, System.Collections.Generic.List<string> siteGroups)
        {
            var sb = new StringBuilder();
            sb.Append("LinkHub — ").Append(r.LinkedCount).Append(" linked");
            if (r.FailedCount > 0) sb.Append(", ").Append(r.FailedCount).Append(" failed");
            if (r.SkippedCount > 0) sb.Append(", ").Append(r.SkippedCount).Append(" skipped");
            if (!string.IsNullOrWhiteSpace(hostName)) sb.Append("  (into ").Append(hostName).Append(')');
            if (r.Cancelled) sb.Append("  [cancelled]");
            sb.AppendLine();
            if (siteGroups != null && siteGroups.Count > 0)
                sb.Append("Shared site: ").AppendLine(string.Join(", ", siteGroups));
            sb.AppendLine();
            foreach (var i in r.Items)
            {
                // Uses the same precedence as the status column in Build, so a tag always matches
                // the status shown for that item.
                string tag = i.Skipped ? "SKIP"
                    : (i.HasError || i.FinalPhase == LinkPhase.Failed) ? "FAIL"
                    : (i.Warnings.Count > 0 ? "WARN" : "OK");
                sb.Append('[').Append(tag).Append("] ")
                  .Append(LinkTypeVisual.ShortLabel(i.Kind)).Append("  ").Append(i.Name);
                if (!string.IsNullOrEmpty(i.SharedSiteName)) sb.Append("  · site: ").Append(i.SharedSiteName);
                sb.AppendLine();
                // Under each item line, errors are indented with a dash, and warnings and skip
                // reasons with a middle dot.
                foreach (var e in i.Errors) sb.Append("      - ").AppendLine(e);
                foreach (var w in i.Warnings) sb.Append("      · ").AppendLine(w);
                if (i.Skipped && !string.IsNullOrEmpty(i.SkipReason)) sb.Append("      · ").AppendLine(i.SkipReason);
            }
            return sb.ToString();
        }

        // ---------- chrome ----------

        void Banner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts dragging; DragMove requires the left button to be
            // down, and this check ensures it is.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Starts empty, so Copy still has a string before Build runs.
        /// </summary>
        string _reportText = "";

        void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can fail while another process holds it; the error is swallowed, so
            // a failed copy simply does nothing.
            try { Clipboard.SetText(_reportText ?? ""); } catch { }
        }

        void BtnDone_Click(object sender, RoutedEventArgs e) => Close();

        // ---------- view-models ----------

        sealed class ResultVm
        {
            /// <summary>
            /// Plain properties with no change notification; all values are set once in Build
            /// before DataContext is assigned.
            /// </summary>
            public int LinkedCount { get; set; }
            public int FailedCount { get; set; }
            public int SkippedCount { get; set; }
            public bool IsAnyLinked { get; set; }
            public bool ShowFailed { get; set; }
            public bool ShowSkipped { get; set; }
            public string LinkedCaption { get; set; }
            public string HostCaption { get; set; }
            public bool HasSharedSite { get; set; }
            public string SiteSummary { get; set; }
            public bool WasCancelled { get; set; }
            public string CancelledNote { get; set; }
            public ObservableCollection<ResultRow> Rows { get; } = new ObservableCollection<ResultRow>();
        }

        /// <summary>
        /// One table row's text and brushes, set once per item in Build; like ResultVm, it raises
        /// no change notifications.
        /// </summary>
        sealed class ResultRow
        {
            public Brush TypeBg { get; set; }
            public Brush TypeFg { get; set; }
            public string TypeLabel { get; set; }
            public string Name { get; set; }
            public string SiteText { get; set; }
            public bool HasSite { get; set; }
            public string StatusText { get; set; }
            public Brush StatusBg { get; set; }
            public Brush StatusFg { get; set; }
            public Brush StatusDot { get; set; }
            public string DetailText { get; set; }
            public Brush DetailFg { get; set; }
            public bool HasDetail { get; set; }
            public Brush RowBg { get; set; }
        }
    }

    // =====================================================================================

    /// <summary>Shared model-type colour language.</summary>
    public static class LinkTypeVisual
    {
        /// <summary>
        /// Freezing makes each brush read-only and usable across threads and dispatchers, so the
        /// static instances can be shared by any window.
        /// </summary>
        static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
            b2.Freeze();
            return b2;
        }

        /// <summary>
        /// Each family has a light background paired with a darker foreground for text on it.
        /// </summary>
        static readonly Brush RvtBg = Frozen(230, 235, 243), RvtFg = Frozen(2, 30, 69);
        static readonly Brush IfcBg = Frozen(217, 239, 241), IfcFg = Frozen(14, 124, 134);
        static readonly Brush CadBg = Frozen(250, 238, 222), CadFg = Frozen(180, 95, 12);
        static readonly Brush PcgBg = Frozen(236, 230, 245), PcgFg = Frozen(91, 60, 135);
        static readonly Brush NeuBg = Frozen(238, 240, 243), NeuFg = Frozen(107, 114, 128);

        /// <summary>Type family — the one colour decision, made once.</summary>
        public enum Family { Rvt, Ifc, Cad, PointCloud, Neutral }

        /// <summary>
        /// Accepts an extension with or without the dot and in any case, so ".dwg" and "DWG" both
        /// give Cad; null and unlisted extensions give Neutral.
        /// </summary>
        public static Family FromExtension(string ext)
        {
            switch ((ext ?? "").TrimStart('.').ToUpperInvariant())
            {
                case "RVT": case "RFA": return Family.Rvt;
                case "IFC": return Family.Ifc;
                case "DWG": case "DXF": case "DGN": case "SAT": return Family.Cad;
                case "RCP": case "RCS": case "PCG": case "PTS": case "XYZ": case "E57": return Family.PointCloud;
                default: return Family.Neutral;
            }
        }

        /// <summary>
        /// Kinds not listed here give Neutral.
        /// </summary>
        public static Family FromManagedKind(ManagedLinkKind kind)
        {
            switch (kind)
            {
                case ManagedLinkKind.RevitLink: return Family.Rvt;
                case ManagedLinkKind.IfcLink: return Family.Ifc;
                case ManagedLinkKind.CadLink: return Family.Cad;
                case ManagedLinkKind.PointCloud: return Family.PointCloud;
                default: return Family.Neutral;
            }
        }

        /// <summary>
        /// Unlike FromManagedKind, unlisted source kinds fall back to Rvt rather than Neutral.
        /// </summary>
        public static Family FromSourceKind(SourceKind kind)
        {
            switch (kind)
            {
                case SourceKind.Ifc: return Family.Ifc;
                case SourceKind.Cad: return Family.Cad;
                case SourceKind.PointCloud: return Family.PointCloud;
                default: return Family.Rvt;
            }
        }

        /// <summary>Compact 3-letter type tag for dense cells.</summary>
        public static string ShortLabel(SourceKind kind)
        {
            // Same fallback as FromSourceKind: anything other than IFC, CAD or point cloud is
            // labelled RVT.
            switch (kind)
            {
                case SourceKind.Ifc: return "IFC";
                case SourceKind.Cad: return "CAD";
                case SourceKind.PointCloud: return "PCG";
                default: return "RVT";
            }
        }

        /// <summary>Resolve any model-ish value (queue file/cloud item, placed link, run result,
        /// source kind, raw path) to a type family.</summary>
        public static Family FamilyOf(object value)
        {
            // Dispatches on the runtime type. Cloud queue items are Rvt without looking at a path,
            // local items go by the extension of their path, and any other type, including null,
            // is Neutral.
            switch (value)
            {
                case PelveRio.Deliver.Batch.BatchModelInfo q:
                    return q.IsCloud ? Family.Rvt
                        : FromExtension(System.IO.Path.GetExtension(q.Path ?? ""));
                case ManagedLink l:
                    return FromManagedKind(l.Kind);
                case LinkItemResult r:
                    return FromSourceKind(r.Kind);
                case SourceKind sk:
                    return FromSourceKind(sk);
                case string s:
                    return FromExtension(s);   // raw path/file name
                default:
                    return Family.Neutral;
            }
        }

        /// <summary>
        /// The default branch covers Family.Rvt and any value outside the enum.
        /// </summary>
        public static Brush Background(Family f)
        {
            switch (f)
            {
                case Family.Ifc: return IfcBg;
                case Family.Cad: return CadBg;
                case Family.PointCloud: return PcgBg;
                case Family.Neutral: return NeuBg;
                default: return RvtBg;
            }
        }

        /// <summary>
        /// Uses the same mapping as Background, so each family's foreground and background always
        /// come from the same pair.
        /// </summary>
        public static Brush Foreground(Family f)
        {
            switch (f)
            {
                case Family.Ifc: return IfcFg;
                case Family.Cad: return CadFg;
                case Family.PointCloud: return PcgFg;
                case Family.Neutral: return NeuFg;
                default: return RvtFg;
            }
        }
    }

    /// <summary>Binding converter: any model-ish value → its type-family background/foreground.
    /// Pass ConverterParameter="fg" for foreground, otherwise background.</summary>
    public class LinkTypeBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only the string "fg", in any case, selects the foreground; any other parameter,
        /// including none, yields the background brush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var fam = LinkTypeVisual.FamilyOf(value);
            bool fg = string.Equals(parameter as string, "fg", StringComparison.OrdinalIgnoreCase);
            return fg ? LinkTypeVisual.Foreground(fam) : LinkTypeVisual.Background(fam);
        }
        /// <summary>
        /// Returning DoNothing makes the binding one-way; a two-way binding leaves its source
        /// unchanged.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            System.Windows.Data.Binding.DoNothing;
    }

    // =====================================================================================

    /// <summary>Value converter for queue rows: shows a type tag or a storage label
    /// instead of the raw <c>BatchModelInfo</c>.</summary>
    public class ModelDisplayConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>convert(obj) → type tag; convert(obj, "source") → storage label.</summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not queue items bind as an empty string.
            if (!(value is PelveRio.Deliver.Batch.BatchModelInfo m)) return "";
            // The parameter is lowercased, so "Source" and "source" both select the storage label.
            string mode = (parameter as string ?? "").ToLowerInvariant();
            if (mode == "source")                       // where the model lives
            {
                if (m.IsCloud) return "Cloud";
                // Cloud takes precedence over workshared; a workshared file shows "Central" when
                // its central flag is set and "Workshared" otherwise.
                if (m.IsWorkshared) return m.IsCentral ? "Central" : "Workshared";
                return "Local";
            }
            return TypeOf(m);                           // default: type tag (RVT / IFC / DWG …)
        }

        /// <summary>Short type tag for a queue item — RVT for cloud, otherwise the file
        /// extension in upper case.</summary>
        public static string TypeOf(PelveRio.Deliver.Batch.BatchModelInfo m)
        {
            // Examples: a cloud item gives "RVT", a path ending in ".dwg" gives "DWG", and a path
            // with no extension gives "?".
            if (m == null) return "?";
            if (m.IsCloud) return "RVT";
            string ext = "";
            try { ext = (System.IO.Path.GetExtension(m.Path) ?? "").TrimStart('.').ToUpperInvariant(); }
            catch { /* malformed path — fall through */ }
            return string.IsNullOrEmpty(ext) ? "?" : ext;
        }

        /// <summary>
        /// Like the other converter, this one is one-way, and write-backs are ignored.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }
}
