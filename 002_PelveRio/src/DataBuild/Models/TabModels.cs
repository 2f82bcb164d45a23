using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.DataBuild.Models
{
    // ─── Multi-select filter chip (File tab Model Categories) ────
    //
    // Shared multi-select chip primitive. Identical in shape to
    // FamilyInspectorTab.CategoryChip but lives in the host so the File
    // tab can use the same interaction grammar (toggle, Ctrl+toggle,
    // Shift+range, suppression-on-bulk-clear).
    //
    public class FilterChip : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared chip model for multi-select filters; IsChecked changes notify bindings and then,
        /// unless suppressed, call OnCheckedChanged once.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Count has no change notification, so CountDisplay refreshes only when the whole item is
        /// rebound.
        /// </summary>
        public int Count { get; set; }
        /// <summary>Empty string when Count == 0. Avoids the WPF
        /// StringFormat.Empty IValueConverter pitfall.</summary>
        public string CountDisplay => Count > 0 ? Count.ToString() : string.Empty;
        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                // Bindings are always told of the change; only the filter callback is held back by
                // SuppressCheckedNotify.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                if (!SuppressCheckedNotify)
                {
                    // Callback exceptions are swallowed so a failing filter pass cannot undo or
                    // abort the tick change already stored.
                    try { OnCheckedChanged?.Invoke(); } catch { }
                }
            }
        }

        /// <summary>Auxiliary toggle. Bulk operations set this so they
        /// can mutate IsChecked without a per-row dispatcher round-trip.
        /// Caller fires OnCheckedChanged once itself.</summary>
        public bool SuppressCheckedNotify { get; set; }
        /// <summary>Callback that simply re-applies the global filter pass.
        /// Used instead of `SelectedItem=` style coupling.</summary>
        public System.Action? OnCheckedChanged;
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // ─── Module 2 models ────────────────────────────────────────

    public class CategoryUsage
    {
        public string CategoryName { get; set; } = "";
        public ElementId? CategoryId { get; set; }

        public int Total { get; set; }
        public int Filled { get; set; }
        /// <summary>
        /// Negative if Filled is set above Total; nothing here enforces Filled &lt;= Total.
        /// </summary>
        public int Empty => Total - Filled;

        public string FilledOverTotal => $"{Filled} / {Total}";

        /// <summary>
        /// Percent from 0 to 100, with 0 for an empty category rather than a divide by zero; e.g. 3
        /// filled of 12 gives 25.0.
        /// </summary>
        public double Coverage => Total == 0 ? 0 : Filled * 100.0 / Total;

        /// <summary>Element IDs of all elements in this category that have an empty value. Used for drill-down selection.</summary>
        public List<ElementId> EmptyElementIds { get; set; } = new();

        /// <summary>Every element id we scanned for this category — filled OR empty. Used by the
        /// value-centric drill-down (ListView) to look up value rows in idle mode without re-enumerating elements.</summary>
        public List<ElementId> AllElementIds { get; set; } = new();
    }

    /// <summary>One element's value of the parameter currently picked in the ListView.
    /// Bound to the ValueList ListView in idle drill-down state.</summary>
    public class ElementValueRow
    {
        public ElementId? ElementId { get; set; }
        /// <summary>
        /// Shows a dash for rows without an element id instead of a blank cell.
        /// </summary>
        public string IdDisplay => ElementId == null ? "—" : ElementId.ToString();
        public string TypeName { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public ElementId? CategoryId { get; set; }
        public string Value { get; set; } = "";
        public bool IsFilled { get; set; }
        /// <summary>Shown in the Value cell. Empty values bind to a centrally-styled
        /// italic grey "(empty)" — replaces the per-row {x:NULL} DataTrigger that
        /// otherwise forced WPF to mutate the style on every big grid repaint.</summary>
        public string ValueDisplay => IsFilled ? Value : "(empty)";
    }

    public class ValueBucket
    {
        public string Value { get; set; } = "";
        public int Count { get; set; }
        public double Percent { get; set; }
        /// <summary>True when this bucket represents empty (no-value) elements. Coloured grey and shown in italics.</summary>
        public bool IsEmptyBucket { get; set; }
    }

    public class ParameterReferences
    {
        public List<string> ScheduleNames { get; set; } = new();
        public List<string> FilterNames { get; set; } = new();
    }

    public class ParameterUsageStat : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public Guid? Guid { get; set; }
        public string Discipline { get; set; } = "";
        public string ParameterType { get; set; } = "";
        public bool IsShared { get; set; }
        public string GroupUnder { get; set; } = "";

        // ─── Instance / Type binding ────────────────────────
        // Decoupled from the grid categories. Drives the Qty display
        // dimension ("instances" vs "types") and the Type/Instance
        // disambiguation chip in the master grid. Param-centric mode's
        // category-axis segments ignore this — they always use the
        // category's natural scope.
        private bool _isInstanceBinding = true;
        public bool IsInstanceBinding
        {
            get => _isInstanceBinding;
            // ScopeLabel is derived from this flag, so both names are raised together.
            set { if (_isInstanceBinding == value) return; _isInstanceBinding = value; OnPropertyChanged(nameof(IsInstanceBinding)); OnPropertyChanged(nameof(ScopeLabel)); }
        }
        public string ScopeLabel => IsInstanceBinding ? "Instance" : "Type";

        // ─── Category breakdown ─────────────────────────────
        public List<CategoryUsage> ByCategory { get; set; } = new();

        // ─── Value distribution ─────────────────────────────
        public List<ValueBucket> ValueDistribution { get; set; } = new();

        // ─── Typo clusters ──
        public List<TypoCluster> TypoClusters { get; set; } = new();

        /// <summary>
        /// Null-tolerant because the list setter accepts null.
        /// </summary>
        public bool HasTypoClusters => TypoClusters != null && TypoClusters.Count > 0;

        public string TypoSummary
        {
            get
            {
                if (TypoClusters == null || TypoClusters.Count == 0) return "";
                int variants = 0;
                // Sums variants over all clusters; a cluster with a null Variants list counts as
                // zero. E.g. 2 clusters holding 3 and 1 variants give "2 clusters · 4 variants".
                foreach (var c in TypoClusters) variants += c.Variants?.Count ?? 0;
                return $"{TypoClusters.Count} cluster{(TypoClusters.Count == 1 ? "" : "s")} · {variants} variant{(variants == 1 ? "" : "s")}";
            }
        }

        // ─── Schedules / Filters referencing this parameter ─
        // Surfaced in the Final panel as a middle row before the diff
        // bar. Module 2's ScanParameterReferences populates these via
        // the PMR → Schedule / Filter detour. Empty when the parameter
        // is unreferenced — the row hides rather than rendering an
        // empty state.
        public ParameterReferences References { get; set; } = new();

        public string ReferencesDisplay
        {
            get
            {
                // Returns an empty string when there are no references, so a bound row can
                // collapse instead of showing "0 schedules".
                if (References == null) return "";
                int schedules = References.ScheduleNames?.Count ?? 0;
                int filters   = References.FilterNames?.Count ?? 0;
                if (schedules == 0 && filters == 0) return "";
                var parts = new List<string>();
                if (schedules > 0) parts.Add($"{schedules} schedule{(schedules == 1 ? "" : "s")}");
                // E.g. 1 schedule and 3 filters give "1 schedule · 3 filters".
                if (filters   > 0) parts.Add($"{filters} filter{(filters == 1 ? "" : "s")}");
                return string.Join(" · ", parts);
            }
        }

        public bool HasReferences =>
            References != null && ((References.ScheduleNames?.Count ?? 0) > 0
                                 || (References.FilterNames?.Count ?? 0) > 0);

        // ─── Aggregates ─────────────────────────────────────
        private int _categoryCount;
        public int CategoryCount
        {
            get => _categoryCount;
            set
            {
                if (_categoryCount == value) return;
                _categoryCount = value;
                OnPropertyChanged(nameof(CategoryCount));
                // HealthLevel depends on CategoryCount, so it is raised as well; each setter must
                // raise every property derived from its field.
                OnPropertyChanged(nameof(HealthLevel));
            }
        }

        private int _totalElements;
        public int TotalElements
        {
            get => _totalElements;
            set
            {
                if (_totalElements == value) return;
                _totalElements = value;
                // Every property computed from TotalElements is raised here; a new derived
                // property must be added to this list and to FilledElements.
                OnPropertyChanged(nameof(TotalElements));
                OnPropertyChanged(nameof(EmptyElements));
                OnPropertyChanged(nameof(Coverage));
                OnPropertyChanged(nameof(CoverageDisplay));
                OnPropertyChanged(nameof(HealthLevel));
            }
        }

        private int _filledElements;
        public int FilledElements
        {
            get => _filledElements;
            set
            {
                if (_filledElements == value) return;
                _filledElements = value;
                OnPropertyChanged(nameof(FilledElements));
                OnPropertyChanged(nameof(EmptyElements));
                OnPropertyChanged(nameof(Coverage));
                OnPropertyChanged(nameof(CoverageDisplay));
                OnPropertyChanged(nameof(HealthLevel));
            }
        }

        public int EmptyElements => TotalElements - FilledElements;

        /// <summary>
        /// Percent 0 to 100; zero elements yield 0, not NaN. E.g. 45 filled of 60 gives 75.0.
        /// </summary>
        public double Coverage => TotalElements == 0 ? 0 : FilledElements * 100.0 / TotalElements;

        /// <summary>Coverage for display: "—" when no elements have ever reported this parameter,
        /// rounded integer percent otherwise. Module 3 left panel switched to this so it shows
        /// the same numbers the Module 2 grid's "Inst / Type" column does.</summary>
        public string CoverageDisplay => TotalElements == 0 ? "—" : ((int)Math.Round(Coverage)).ToString() + "%";

        /// <summary>Lightweight health bucket label. Backed by Healthy / Inconsistent / Underused /
        /// Orphan / Unbound — used by the stat popup's quality bar to colour-code at a glance, and by
        /// the left-panel sort toggle to pin "bad" params to the top of the list. Unbound =
        /// zero category bindings (no instance AND no type binding) → no elements can ever
        /// expose this parameter; the strongest "safe to delete" signal. Orphan = bound but
        /// 0% filled (still defined but unreachable) — second-strongest. The popup's
        /// TotalElements and Coverage are filtered by the current element-scope radio,
        /// while CategoryCount is the unfiltered physical cat-binding count.</summary>
        public string HealthLevel
        {
            get
            {
                // Order matters: the Unbound check comes before the element checks, so an unbound
                // parameter is never reported as Orphan.
                if (CategoryCount == 0) return "Unbound";
                if (TotalElements == 0) return "Orphan";
                double cov = Coverage;
                // Thresholds: below 30 is Underused, 30 up to below 80 is Inconsistent, 80 and
                // above is Healthy. E.g. 29.9 is Underused and 80.0 is Healthy.
                if (cov == 0) return "Orphan";
                if (cov < 30) return "Underused";
                if (cov < 80) return "Inconsistent";
                return "Healthy";
            }
        }

        // ─── Bulk-operation checkbox state ──────────────────
        // Per-row "selected for bulk action" toggle. Set by the Final-panel
        // Select all / Clear and by the row chips (IN USE / EMPTY).
        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set { if (_isChecked == value) return; _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
