/*
 * Holds the state behind the LinkHub window: a masterlist of models to link, the link options
 * chosen for them, and named presets and saved settings for both. Rows come in through AddPaths,
 * AddFolder, AddCloudModels or LoadPreset, and every change to Models rebuilds the per-type filter
 * chips and re-raises the computed counts and summaries. A filtered collection view over Models,
 * driven by TypeFilter and SearchText, decides which rows the select-all header touches. The
 * option properties are plain fields whose setters re-raise their radio, index and summary views.
 * BuildRequest, SavePreset and SaveSettings each copy these fields out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Data;
using PelveRio.Deliver.Batch;
using PelveRio.LinkHub.Core;
using PelveRio.LinkHub.UI;

namespace PelveRio.LinkHub
{
    /// <summary>MVVM state for LinkHub.xaml — the model list plus the link options.</summary>
    public class LinkHubViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Lists the same twelve extensions as SupportedExtensions. The dialog only narrows what
        /// the user can pick, while AddPaths still checks SupportedExtensions for drag-drop and
        /// folder input, so both lists must change together.
        /// </summary>
        public const string FileDialogFilter = "All linkable files|*.rvt;*.ifc;*.rcp;*.rcs;*.dwg;*.dxf;*.dgn;*.sat;*.skp;*.obj;*.stl;*.3dm|Revit models (*.rvt)|*.rvt|IFC (*.ifc)|*.ifc|Point clouds (*.rcp;*.rcs)|*.rcp;*.rcs|CAD (*.dwg;*.dxf;*.dgn;*.sat;*.skp;*.obj;*.stl;*.3dm)|*.dwg;*.dxf;*.dgn;*.sat;*.skp;*.obj;*.stl;*.3dm";

        /// <summary>
        /// Lowercase with a leading dot, because callers compare them against Path.GetExtension
        /// output after ToLowerInvariant.
        /// </summary>
        public static readonly string[] SupportedExtensions = new string[] { ".rvt", ".ifc", ".rcp", ".rcs", ".dwg", ".dxf", ".dgn", ".sat", ".skp", ".obj", ".stl", ".3dm" };

        /// <summary>
        /// Matches a dot, exactly four digits and ".rvt" at the very end, ignoring case.
        /// "Tower.0007.rvt" matches; "Tower.rvt" and "Tower.07.rvt" do not.
        /// </summary>
        private static readonly Regex BackupRx = new Regex("\\.\\d{4}\\.rvt$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Hooks CollectionChanged and builds the view before any rows or settings can arrive.
        /// RebuildChips may set TypeFilter, which refreshes ModelsView, so the view must exist
        /// first.
        /// </summary>
        public LinkHubViewModel()
        {
            Models.CollectionChanged += OnModelsChanged;
            ModelsView = CollectionViewSource.GetDefaultView(Models);
            ModelsView.Filter = RowPassesFilter;
            LoadSettings();
            RefreshPresetNames();
            RebuildChips();
        }

        /// <summary>
        /// The single source of rows. Chips, counts and the view are all derived from it and are
        /// never stored separately.
        /// </summary>
        public ObservableCollection<BatchModelInfo> Models { get; } = new ObservableCollection<BatchModelInfo>();

        /// <summary>
        /// Index 0 is always the "All" chip with an empty key. Each later chip is one type group.
        /// </summary>
        public ObservableCollection<FilterChip> TypeChips { get; } = new ObservableCollection<FilterChip>();

        /// <summary>The masterlist's filtered view — chip + search applied, so the select-all
        /// header and the saved list address exactly what is on screen.</summary>
        public ICollectionView ModelsView { get; }

        /// <summary>
        /// An empty string means "All". The setter turns null into "", so the field is never null.
        /// </summary>
        private string _typeFilter = "";
        public string TypeFilter
        {
            get { return _typeFilter; }
            set
            {
                // Set returns false when the value is unchanged, so re-clicking the active chip
                // does no refresh.
                if (!Set(ref _typeFilter, value ?? "")) return;
                foreach (FilterChip c in TypeChips)
                    c.IsActive = string.Equals(c.Key, _typeFilter, StringComparison.OrdinalIgnoreCase);
                // SelectAllModels and the counts depend on which rows are visible, so the view
                // refresh must come before the dependents are raised.
                ModelsView.Refresh();
                RaiseModelDependents();
            }
        }

        /// <summary>
        /// Stored untrimmed. RowPassesFilter trims it at match time, so a whitespace-only search
        /// shows every row.
        /// </summary>
        private string _searchText = "";
        public string SearchText
        {
            get { return _searchText; }
            set { if (Set(ref _searchText, value ?? "")) { ModelsView.Refresh(); RaiseModelDependents(); } }
        }

        /// <summary>
        /// Filter callback for ModelsView. A row must pass the type test and the search test.
        /// Anything that is not a BatchModelInfo is hidden.
        /// </summary>
        private bool RowPassesFilter(object o)
        {
            BatchModelInfo m = o as BatchModelInfo;
            if (m == null) return false;
            // The type key comes from ModelDisplayConverter.TypeOf, the same function RebuildChips
            // groups by, so a chip and its filter always agree.
            if (!string.IsNullOrEmpty(_typeFilter) &&
                !string.Equals(ModelDisplayConverter.TypeOf(m), _typeFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            // Searches the file name and path joined by a space, ignoring case. A search of "
            // tower " trims to "tower" and matches a row whose path is "D:\Jobs\TOWER.rvt".
            if (!string.IsNullOrWhiteSpace(_searchText) &&
                (m.FileName + " " + m.Path).IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        /// <summary>Per-type strip, rebuilt on add/remove/clear. The filter resets to All if its
        /// type has no rows left, so the list can't be filtered to a type with nothing in it.</summary>
        private void RebuildChips()
        {
            // Groups rows by type key, ignoring case and sorted by name. Two rows keyed "RVT" and
            // "rvt" fall into one chip.
            List<IGrouping<string, BatchModelInfo>> groups = Models.GroupBy(ModelDisplayConverter.TypeOf, StringComparer.OrdinalIgnoreCase)
                                                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                                                                   .ToList();

            // The strip is rebuilt from scratch, so any flags set on the old chips are lost.
            // IsActive is recomputed from _typeFilter below.
            TypeChips.Clear();
            TypeChips.Add(new FilterChip { Key = "", Label = "All", Count = Models.Count,
                                           IsActive = string.IsNullOrEmpty(_typeFilter) });
            foreach (IGrouping<string, BatchModelInfo> g in groups)
                TypeChips.Add(new FilterChip { Key = g.Key, Label = g.Key, Count = g.Count(),
                                               IsActive = string.Equals(g.Key, _typeFilter, StringComparison.OrdinalIgnoreCase) });

            // Assigning through the TypeFilter property rather than the field also re-flags the
            // "All" chip as active and refreshes the view.
            if (!string.IsNullOrEmpty(_typeFilter) &&
                !groups.Any(g => string.Equals(g.Key, _typeFilter, StringComparison.OrdinalIgnoreCase)))
                TypeFilter = "";

            // ShowChips has no setter and reads TypeChips.Count, so it must be raised after every
            // rebuild.
            OnPropertyChanged(nameof(ShowChips));
        }

        /// <summary>The type strip earns its row only when there are ≥2 distinct link kinds to
        /// filter between; a one-type (or empty) list keeps the header above the grid.</summary>
        public bool ShowChips { get { return TypeChips.Count > 2; } }

        // ---- Collapsible options header ------------------------------------------------------
        // Expanded by default: the options are the feature's whole reason to exist and the link
        // reads wrong without them — one click folds them away to a one-line readout to reclaim
        // the height for the masterlist; folding is the exception, not the entry point.

        private bool _optionsExpanded = true;
        /// <summary>
        /// Folding changes the toggle caption, so OptionsToggleText is raised alongside it.
        /// </summary>
        public bool OptionsExpanded
        {
            get { return _optionsExpanded; }
            set { if (Set(ref _optionsExpanded, value)) OnPropertyChanged(nameof(OptionsToggleText)); }
        }
        public string OptionsToggleText { get { return _optionsExpanded ? "Hide options" : "Change"; } }

        /// <summary>One-line readout of the chosen options, kept above the fold.</summary>
        public string OptionsSummary
        {
            get
            {
                List<string> bits = new List<string>();
                // The default branch covers OriginToOrigin and any other value, all shown as
                // "Internal origin". The CurrentSite policy adds no extra text.
                switch (Positioning)
                {
                    case LinkPositioning.CenterToCenter:    bits.Add("Center to center"); break;
                    case LinkPositioning.SharedCoordinates:
                        bits.Add("Shared coordinates");
                        if (SharedSite == SharedSitePolicy.MatchHostSiteName) bits.Add("Match host site");
                        else if (SharedSite == SharedSitePolicy.Ask)          bits.Add("Ask per model");
                        break;
                    case LinkPositioning.Site:              bits.Add("Project base point"); break;
                    default:                                bits.Add("Internal origin"); break;
                }
                // Any value other than Attachment reads as "Overlay".
                bits.Add(Attachment == LinkAttachment.Attachment ? "Attachment" : "Overlay");
                if (PathType == LinkPathType.Relative) bits.Add("Relative path");
                if (LinkWorksets == LinkWorksets.LastViewed) bits.Add("Last-viewed worksets");
                if (Pin) bits.Add("Pinned");
                // Workset text appears only for a workshared host, and WorksetMode.None adds
                // nothing.
                if (HostIsWorkshared)
                {
                    if (WorksetMode == WorksetMode.OnePerLink) bits.Add("Workset per link");
                    else if (WorksetMode == WorksetMode.SharedWorkset) bits.Add("Shared workset");
                }
                if (HasCadInList && CadThisViewOnly) bits.Add("CAD in active view");
                // Example: SharedCoordinates, MatchHostSiteName, Overlay and Pin give "Shared
                // coordinates  ·  Match host site  ·  Overlay  ·  Pinned".
                return string.Join("  ·  ", bits);
            }
        }

        /// <summary>
        /// Affects only the summary text here. When it changes, OptionsSummary is raised so the
        /// workset part appears or disappears.
        /// </summary>
        private bool _hostIsWorkshared;
        /// <summary>Set by the host before the window opens — gates the workset controls.</summary>
        public bool HostIsWorkshared
        {
            get { return _hostIsWorkshared; }
            set { if (Set(ref _hostIsWorkshared, value)) OnPropertyChanged(nameof(OptionsSummary)); }
        }

        /// <summary>Whether any CAD format is in the list — gates the "this view only" toggle.</summary>
        public bool HasCadInList
        {
            get
            {
                // Skips cloud rows and null entries. A null path yields a null extension, which
                // becomes "", so that row is not counted. The lowercased extension is looked up in
                // LinkEngine.CadExtensions.
                return Models.Any(m => m != null && !m.IsCloud &&
                    Array.IndexOf(LinkEngine.CadExtensions, (Path.GetExtension(m.Path) ?? "").ToLowerInvariant()) >= 0);
            }
        }

        private void OnModelsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Subscribes each new row so that ticking Include updates the counts and the header.
            // Removed rows are unsubscribed.
            if (e.NewItems != null) foreach (object o in e.NewItems) ((BatchModelInfo)o).PropertyChanged += OnModelPropChanged;
            if (e.OldItems != null) foreach (object o in e.OldItems) ((BatchModelInfo)o).PropertyChanged -= OnModelPropChanged;
            RebuildChips();
            RaiseModelDependents();
        }
        private void OnModelPropChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Include changes affect the dependents. Other row properties are ignored here.
            if (e.PropertyName == nameof(BatchModelInfo.Include)) RaiseModelDependents();
        }
        /// <summary>
        /// Each property raised here is computed from Models or the view and has no backing field.
        /// Bindings learn of a change only through this method, so any new model-derived property
        /// must be added to the list.
        /// </summary>
        private void RaiseModelDependents()
        {
            OnPropertyChanged(nameof(IncludedCount));
            OnPropertyChanged(nameof(ModelSummary));
            OnPropertyChanged(nameof(CanLink));
            OnPropertyChanged(nameof(HasModels));
            OnPropertyChanged(nameof(NoModels));
            OnPropertyChanged(nameof(SelectAllModels));
            OnPropertyChanged(nameof(HasCadInList));
            OnPropertyChanged(nameof(OptionsSummary));
        }

        // ---- Models ---------------------------------------------------------------------------

        public bool HasModels { get { return Models.Count > 0; } }
        /// <summary>
        /// The opposite of HasModels, so the view can bind an empty-state placeholder without a
        /// converter.
        /// </summary>
        public bool NoModels  { get { return Models.Count == 0; } }

        /// <summary>Checkable rows visible through the current filters — everything when no view
        /// is attached (preview harness), else the view's survivors.</summary>
        private List<BatchModelInfo> VisibleModels
        {
            get
            {
                // Enumerates the view, which yields only rows that pass RowPassesFilter. Without a
                // view, every row counts as visible.
                if (ModelsView != null) return ModelsView.Cast<BatchModelInfo>().ToList();
                return Models.ToList();
            }
        }

        /// <summary>Header tri-state: toggles the CHECKABLE VISIBLE rows only — filtered-out and
        /// unsupported rows are never ticked.</summary>
        public bool? SelectAllModels
        {
            get
            {
                // Only visible rows that CanInclude are counted. Example: three such rows with two
                // ticked gives null, the indeterminate header state. No checkable rows reads as
                // false.
                List<BatchModelInfo> ticks = VisibleModels.Where(m => m.CanInclude).ToList();
                if (ticks.Count == 0) return false;
                if (ticks.All(m => m.Include)) return true;
                if (ticks.Any(m => m.Include)) return null;
                return false;
            }
            set
            {
                // Null from an indeterminate click counts as false, so that click clears the
                // visible rows rather than ticking them.
                bool on = value == true;
                foreach (BatchModelInfo m in VisibleModels.Where(x => x.CanInclude)) m.Include = on;
                RaiseModelDependents();
            }
        }

        /// <summary>
        /// Counts across all of Models, not just the visible rows. A ticked row hidden by a chip or
        /// search still counts and is still linked.
        /// </summary>
        public int IncludedCount { get { return Models.Count(m => m.Include && m.CanInclude); } }

        public string ModelSummary
        {
            get
            {
                // Example: five rows, three ticked and includable (one of them cloud), and one
                // NewerBlocked row gives "3 of 5 selected · 1 cloud · 1 can't link". Blocked rows
                // are counted whether ticked or not.
                int selected = IncludedCount;
                int cloud    = Models.Count(m => m.Include && m.CanInclude && m.IsCloud);
                int blocked  = Models.Count(m => m.Readiness == BatchModelReadiness.NewerBlocked);
                List<string> bits = new List<string> { selected + " of " + Models.Count + " selected" };
                if (cloud > 0)   bits.Add(cloud + " cloud");
                if (blocked > 0) bits.Add(blocked + " can't link");
                return string.Join(" · ", bits);
            }
        }

        /// <summary>Adds local file paths. .rvt goes through the real scanner; IFC/ReCap/CAD are just
        /// recognised so they can be dropped straight in (Revit decodes them at link time).
        ///
        /// Revit's own ".####.rvt" backups are skipped here too — drag-drop and folder import
        /// bypass the dialog's filter, and a nightly backup beside the model would otherwise
        /// slip in as a selectable link.</summary>
        public void AddPaths(IEnumerable<string> paths)
        {
            // A null sequence does nothing. Paths are compared as written, ignoring case, with no
            // normalisation: "C:\a\m.rvt" and "c:\A\M.RVT" are duplicates, but a forward-slash
            // spelling is not.
            if (paths == null) return;
            HashSet<string> existing = new HashSet<string>(Models.Select(m => m.Path ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (string p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // Lowercased so that ".RVT" or ".Ifc" pass the SupportedExtensions check.
                string ext = (Path.GetExtension(p) ?? "").ToLowerInvariant();
                if (Array.IndexOf(SupportedExtensions, ext) < 0) continue;
                // The backup test applies to .rvt only, so "Site.0001.ifc" is still added.
                if (ext == ".rvt" && BackupRx.IsMatch(p)) continue;
                // HashSet.Add returns false for a path already present. The set is seeded from the
                // current rows and grows as paths are accepted, which also drops repeats within
                // the same batch.
                if (!existing.Add(p)) continue;
                // Revit files go through BatchModelScanner.Scan. Every other supported extension
                // gets the lightweight ScanNonRevit row.
                Models.Add(ext == ".rvt" ? BatchModelScanner.Scan(p) : ScanNonRevit(p, ext));
            }
        }

        /// <summary>Whole-file recognition for non-Revit inputs — size + timestamp so the row is
        /// identifiable, with the format-specific note the Readiness column will show.</summary>
        private static BatchModelInfo ScanNonRevit(string path, string ext)
        {
            // Starts as Ready. Only a missing file downgrades it, and format is not checked beyond
            // the extension.
            BatchModelInfo m = new BatchModelInfo { Path = path, Readiness = BatchModelReadiness.Ready };
            // A missing file becomes an unticked Unreadable row with no size or date, rather than
            // being dropped.
            if (!File.Exists(path))
            {
                m.Readiness = BatchModelReadiness.Unreadable;
                m.Include = false;
                m.Detail = "File not found.";
                return m;
            }
            // Only non-.rvt extensions reach this switch, so the default branch is the CAD
            // extensions from SupportedExtensions.
            switch (ext)
            {
                case ".ifc": m.Detail = "IFC — Revit builds a shadow .rvt cache beside the file on first link."; break;
                case ".rcp": case ".rcs": m.Detail = "ReCap point cloud — placed at the internal origin."; break;
                default: m.Detail = "CAD — linked into the active view (Revit places CAD per view)."; break;
            }
            // If the size or date cannot be read, both columns stay blank but the row stays Ready.
            try
            {
                FileInfo fi = new FileInfo(path);
                m.SizeText = FormatSize(fi.Length);
                // Uses the file's local last-write time as a day only, for example "2023-04-18".
                m.ModifiedText = fi.LastWriteTime.ToString("yyyy-MM-dd");
            }
            catch { }
            return m;
        }
        /// <summary>
        /// Uses binary units, picking the largest unit the size reaches. GB keeps one decimal and
        /// the others none: 5,242,880 bytes gives "5 MB", 1,610,612,736 gives "1.5 GB", 900 gives
        /// "900 B". The decimal mark follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Quietly does nothing for a blank or absent folder. All filtering is left to AddPaths.
        /// </summary>
        public void AddFolder(string folder, bool recursive)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            try
            {
                SearchOption so = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                List<string> found = new List<string>();
                // Runs one search per extension. A failed search for one pattern is swallowed, so
                // the other patterns still contribute their files.
                foreach (string ext in SupportedExtensions)
                {
                    try { found.AddRange(LinkManageEngine.FilesUnder(folder, "*" + ext, so)); } catch { }
                }
                // Everything found goes through AddPaths, so backups, duplicates and rows already
                // listed are filtered there.
                AddPaths(found);
            }
            catch { }
        }

        /// <summary>Hub cloud picks arrive already resolved (no .rvt to scan).</summary>
        public void AddCloudModels(IEnumerable<BatchModelInfo> cloudModels)
        {
            // Cloud rows are deduplicated by ModelGuid against the existing cloud rows only,
            // ignoring case. Local paths are not compared.
            if (cloudModels == null) return;
            HashSet<string> have = new HashSet<string>(
                Models.Where(m => m.IsCloud).Select(m => m.ModelGuid ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (BatchModelInfo c in cloudModels)
            {
                // Skips nulls, non-cloud rows and rows without a ModelGuid, because the ModelGuid
                // is the row's identity.
                if (c == null || !c.IsCloud || string.IsNullOrEmpty(c.ModelGuid)) continue;
                if (!have.Add(c.ModelGuid)) continue;
                // Forces the row ticked regardless of what the caller passed. LoadPreset relies on
                // reapplying saved ticks after this call.
                c.Include = true;
                Models.Add(c);
            }
        }

        /// <summary>Removes exactly the rows the caller passes (a snapshot of the selection).</summary>
        public void RemoveModels(IEnumerable<BatchModelInfo> items)
        {
            if (items == null) return;
            // Copies the input first, so passing Models itself, or a live selection that shrinks
            // as rows leave, does not break enumeration.
            foreach (BatchModelInfo m in items.ToList()) Models.Remove(m);
        }
        /// <summary>
        /// Clearing raises CollectionChanged like any other change, so the chips and counts rebuild
        /// through OnModelsChanged.
        /// </summary>
        public void ClearModels() { Models.Clear(); }

        // ---- Placement ------------------------------------------------------------------------

        private LinkPositioning _positioning;
        /// <summary>Placement is ONE axis: Internal origin | Center to center | Shared coordinates |
        /// Project base point. No side choices exist or surface.</summary>
        public LinkPositioning Positioning
        {
            get { return _positioning; }
            set
            {
                // The four radio booleans are computed, so each must be raised on every real
                // change.
                if (!Set(ref _positioning, value)) return;
                OnPropertyChanged(nameof(IsOriginToOrigin));
                OnPropertyChanged(nameof(IsCenterToCenter));
                OnPropertyChanged(nameof(IsSharedCoordinates));
                OnPropertyChanged(nameof(IsSite));
                OnPropertyChanged(nameof(OptionsSummary));
            }
        }
        /// <summary>
        /// These setters act only on true. WPF also writes false to the radio being unchecked, and
        /// ignoring that keeps the new choice from being undone.
        /// </summary>
        public bool IsOriginToOrigin { get { return _positioning == LinkPositioning.OriginToOrigin; } set { if (value) Positioning = LinkPositioning.OriginToOrigin; } }
        public bool IsCenterToCenter { get { return _positioning == LinkPositioning.CenterToCenter; } set { if (value) Positioning = LinkPositioning.CenterToCenter; } }
        public bool IsSharedCoordinates { get { return _positioning == LinkPositioning.SharedCoordinates; } set { if (value) Positioning = LinkPositioning.SharedCoordinates; } }
        public bool IsSite { get { return _positioning == LinkPositioning.Site; } set { if (value) Positioning = LinkPositioning.Site; } }

        /// <summary>
        /// Defaults to CurrentSite, which SharedSiteIndex shows as 0.
        /// </summary>
        private SharedSitePolicy _sharedSite = SharedSitePolicy.CurrentSite;
        /// <summary>What shared-coordinates placement does when an attached model's site is unfit
        /// (missing or unnamed): keep it, match the host's site NAME, or ask per model. Slightly-unfit
        /// sites always ask. Named sites are always preserved.</summary>
        public SharedSitePolicy SharedSite
        {
            get { return _sharedSite; }
            set { if (Set(ref _sharedSite, value)) { OnPropertyChanged(nameof(SharedSiteIndex)); OnPropertyChanged(nameof(OptionsSummary)); } }
        }
        public int SharedSiteIndex
        {
            // Index mapping: 0 is CurrentSite, 1 is MatchHostSiteName, 2 is Ask.
            get { return _sharedSite == SharedSitePolicy.MatchHostSiteName ? 1 : (_sharedSite == SharedSitePolicy.Ask ? 2 : 0); }
            // Negative indexes, such as a ComboBox with no selection, are ignored. Any other index
            // that is not 1 or 2, for example 5, falls back to CurrentSite.
            set { if (value >= 0) SharedSite = value == 2 ? SharedSitePolicy.Ask : (value == 1 ? SharedSitePolicy.MatchHostSiteName : SharedSitePolicy.CurrentSite); }
        }

        private LinkAttachment _attachment;
        public LinkAttachment Attachment
        {
            get { return _attachment; }
            set { if (Set(ref _attachment, value)) { OnPropertyChanged(nameof(AttachmentIndex)); OnPropertyChanged(nameof(OptionsSummary)); } }
        }
        public int AttachmentIndex
        {
            // 1 is Attachment and 0 is Overlay.
            get { return _attachment == LinkAttachment.Attachment ? 1 : 0; }
            // As with the other index setters, negative values are ignored and any non-negative
            // value other than 1 means Overlay.
            set { if (value >= 0) Attachment = value == 1 ? LinkAttachment.Attachment : LinkAttachment.Overlay; }
        }

        /// <summary>
        /// Defaults to Absolute, so PathTypeIndex starts at 0.
        /// </summary>
        private LinkPathType _pathType = LinkPathType.Absolute;
        public LinkPathType PathType
        {
            get { return _pathType; }
            set { if (Set(ref _pathType, value)) { OnPropertyChanged(nameof(PathTypeIndex)); OnPropertyChanged(nameof(OptionsSummary)); } }
        }
        public int PathTypeIndex
        {
            get { return _pathType == LinkPathType.Relative ? 1 : 0; }
            // 1 is Relative. Any other non-negative index means Absolute.
            set { if (value >= 0) PathType = value == 1 ? LinkPathType.Relative : LinkPathType.Absolute; }
        }

        /// <summary>
        /// Defaults to AllOpen, which adds nothing to OptionsSummary.
        /// </summary>
        private LinkWorksets _linkWorksets = LinkWorksets.AllOpen;
        public LinkWorksets LinkWorksets
        {
            get { return _linkWorksets; }
            set { if (Set(ref _linkWorksets, value)) { OnPropertyChanged(nameof(LinkWorksetsIndex)); OnPropertyChanged(nameof(OptionsSummary)); } }
        }
        public int LinkWorksetsIndex
        {
            get { return _linkWorksets == LinkWorksets.LastViewed ? 1 : 0; }
            // 1 is LastViewed. Any other non-negative index means AllOpen.
            set { if (value >= 0) LinkWorksets = value == 1 ? LinkWorksets.LastViewed : LinkWorksets.AllOpen; }
        }

        /// <summary>
        /// New links are pinned unless settings or a preset say otherwise.
        /// </summary>
        private bool _pin = true;
        public bool Pin
        {
            get { return _pin; }
            set { if (Set(ref _pin, value)) OnPropertyChanged(nameof(OptionsSummary)); }
        }

        /// <summary>
        /// Shown in the summary only while a CAD row is listed, although the value is kept either
        /// way.
        /// </summary>
        private bool _cadThisViewOnly;
        public bool CadThisViewOnly
        {
            get { return _cadThisViewOnly; }
            set { if (Set(ref _cadThisViewOnly, value)) OnPropertyChanged(nameof(OptionsSummary)); }
        }

        // ---- Workset placement ----------------------------------------------------------------

        private WorksetMode _worksetMode = WorksetMode.OnePerLink;
        /// <summary>How the imported geometry is separated when the host file is a workshared RVT
        /// — an imported model can't join a host workset (Revit error from the link log).</summary>
        public WorksetMode WorksetMode
        {
            get { return _worksetMode; }
            set
            {
                // Same pattern as Positioning: the three radio booleans and the summary are raised
                // only on a real change.
                if (!Set(ref _worksetMode, value)) return;
                OnPropertyChanged(nameof(WsNone));
                OnPropertyChanged(nameof(WsOnePerLink));
                OnPropertyChanged(nameof(WsShared));
                OnPropertyChanged(nameof(OptionsSummary));
            }
        }
        /// <summary>
        /// Each setter reacts only to true, for the same radio reason as the placement setters.
        /// </summary>
        public bool WsNone       { get { return _worksetMode == WorksetMode.None; }           set { if (value) WorksetMode = WorksetMode.None; } }
        public bool WsOnePerLink { get { return _worksetMode == WorksetMode.OnePerLink; }     set { if (value) WorksetMode = WorksetMode.OnePerLink; } }
        public bool WsShared     { get { return _worksetMode == WorksetMode.SharedWorkset; }  set { if (value) WorksetMode = WorksetMode.SharedWorkset; } }

        /// <summary>
        /// Not shown in OptionsSummary, so its setter raises nothing besides itself.
        /// </summary>
        private string _worksetPrefix = "LINK_";
        /// <summary>EXACTLY what the user typed — no implicit underscore. The engine decides where
        /// one is needed.</summary>
        public string WorksetPrefix
        {
            get { return _worksetPrefix; }
            // May be set to null. BuildRequest sends "" in that case.
            set { Set(ref _worksetPrefix, value); }
        }

        /// <summary>
        /// A blank value is kept here but replaced with "Linked Models" in BuildRequest.
        /// </summary>
        private string _sharedWorksetName = "Linked Models";
        public string SharedWorksetName
        {
            get { return _sharedWorksetName; }
            set { Set(ref _sharedWorksetName, value); }
        }

        /// <summary>
        /// True only when at least one row is both ticked and includable, anywhere in the list.
        /// </summary>
        public bool CanLink { get { return IncludedCount > 0; } }

        /// <summary>Validation message for the link button, or null when ready-to-proceed.</summary>
        public string Validate()
        {
            // An empty list gets the "add a model" message. Any list where no row is both ticked
            // and includable gets the version message.
            if (IncludedCount == 0)
                return Models.Count == 0
                    ? "Add at least one Revit model to link."
                    : "None of the added models can be linked by this Revit version. Add same-version files, or open the matching Revit version.";
            return null;
        }

        /// <summary>
        /// Every row is sent, including unticked and filtered-out ones, and each row carries its
        /// own Include flag. The option values are copied at call time.
        /// </summary>
        public LinkRequest BuildRequest()
        {
            // Only WorksetPrefix and SharedWorksetName are adjusted on the way out. The other
            // options are passed as they are.
            return new LinkRequest
            {
                Models = Models.ToList(),
                Options = new LinkOptions
                {
                    Positioning = Positioning,
                    Attachment = Attachment,
                    PathType = PathType,
                    Worksets = LinkWorksets,
                    SharedSite = SharedSite,
                    Pin = Pin,
                    CadThisViewOnly = CadThisViewOnly,
                    // verbatim — the engine owns where the separator goes
                    WorksetMode = WorksetMode,
                    WorksetPrefix = WorksetPrefix ?? "",
                    SharedWorksetName = string.IsNullOrWhiteSpace(SharedWorksetName) ? "Linked Models" : SharedWorksetName
                }
            };
        }

        // ---- Presets --------------------------------------------------------------------------

        public ObservableCollection<string> PresetNames { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Null or whitespace means no preset is selected, which HasSelectedPreset reports.
        /// </summary>
        private string _selectedPresetName;
        public string SelectedPresetName
        {
            get { return _selectedPresetName; }
            set { if (Set(ref _selectedPresetName, value)) OnPropertyChanged(nameof(HasSelectedPreset)); }
        }
        public bool HasSelectedPreset { get { return !string.IsNullOrWhiteSpace(_selectedPresetName); } }

        public void RefreshPresetNames()
        {
            // Keeps the current choice if the store still lists that name, and otherwise clears
            // it. Using keep ?? "" avoids a null lookup.
            string keep = SelectedPresetName;
            PresetNames.Clear();
            foreach (string n in LinkHubPresetStore.Names()) PresetNames.Add(n);
            SelectedPresetName = PresetNames.Contains(keep ?? "") ? keep : null;
        }

        public void SavePreset(string name)
        {
            // Blank names are ignored. Other names are trimmed, so " Site A " is stored as "Site
            // A".
            if (string.IsNullOrWhiteSpace(name)) return;
            // Enums are stored as their names through ToString, which is the form LoadPreset reads
            // back with Enum.TryParse.
            LinkHubPreset preset = new LinkHubPreset
            {
                Name = name.Trim(),
                Positioning = Positioning.ToString(),
                Attachment = Attachment.ToString(),
                PathType = PathType.ToString(),
                LinkWorksets = LinkWorksets.ToString(),
                SharedSite = SharedSite.ToString(),
                WorksetMode = WorksetMode.ToString(),
                WorksetPrefix = WorksetPrefix,
                SharedWorksetName = SharedWorksetName,
                Pin = Pin,
                CadThisViewOnly = CadThisViewOnly
            };
            // Saves every row with its tick state, whatever the current filter shows. Cloud rows
            // keep their ids, so they can be rebuilt without a scan.
            foreach (BatchModelInfo m in Models)
            {
                if (m == null) continue;
                preset.Items.Add(new LinkHubPresetItem
                {
                    Path = m.Path ?? "",
                    IsCloud = m.IsCloud,
                    ProjectGuid = m.ProjectGuid,
                    ModelGuid = m.ModelGuid,
                    Region = m.Region,
                    Include = m.Include
                });
            }
            // After storing, the name list is reloaded and the saved preset is selected, so the
            // picker shows what was just written.
            LinkHubPresetStore.Upsert(preset);
            RefreshPresetNames();
            SelectedPresetName = preset.Name;
        }

        /// <summary>Replaces the options + masterlist from a preset. Local paths that no longer
        /// exist are dropped and counted in <paramref name="missing"/>; cloud rows survive.</summary>
        public bool LoadPreset(string name, out int restored, out int missing)
        {
            // Both counts are zeroed before any early return, so a false result still leaves them
            // defined.
            restored = 0; missing = 0;
            LinkHubPreset preset = LinkHubPresetStore.Get(name);
            // An unknown name returns false with the options and list untouched.
            if (preset == null) return false;

            LinkPositioning pos;
            // A value that fails to parse leaves the current option as it is, rather than falling
            // back to a default.
            if (Enum.TryParse(preset.Positioning, out pos)) Positioning = pos;
            LinkAttachment att;
            if (Enum.TryParse(preset.Attachment, out att)) Attachment = att;
            LinkPathType pt;
            if (Enum.TryParse(preset.PathType, out pt)) PathType = pt;
            LinkWorksets wk;
            if (Enum.TryParse(preset.LinkWorksets, out wk)) LinkWorksets = wk;
            SharedSitePolicy sp;
            if (Enum.TryParse(preset.SharedSite, out sp)) SharedSite = sp;
            WorksetMode wm;
            if (Enum.TryParse(preset.WorksetMode, out wm)) WorksetMode = wm;
            // An empty prefix or blank shared name in the preset keeps the current text. Pin and
            // CadThisViewOnly are always overwritten.
            if (!string.IsNullOrEmpty(preset.WorksetPrefix)) WorksetPrefix = preset.WorksetPrefix;
            if (!string.IsNullOrWhiteSpace(preset.SharedWorksetName)) SharedWorksetName = preset.SharedWorksetName;
            Pin = preset.Pin;
            CadThisViewOnly = preset.CadThisViewOnly;

            // The old list is cleared only after the options are applied and the preset has been
            // found.
            ClearModels();
            // Maps each row's identity, ModelGuid for cloud rows and path for local ones, to its
            // saved tick, ignoring case. This matches the keys built in the loop below.
            Dictionary<string, bool> states = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            List<string> paths = new List<string>();
            List<BatchModelInfo> cloud = new List<BatchModelInfo>();
            int invalid = 0;
            foreach (LinkHubPresetItem it in preset.Items ?? new List<LinkHubPresetItem>())
            {
                if (it == null) continue;
                if (it.IsCloud)
                {
                    // A cloud item without a ModelGuid cannot be rebuilt, so it is counted as
                    // invalid.
                    if (string.IsNullOrEmpty(it.ModelGuid)) { invalid++; continue; }
                    states[it.ModelGuid] = it.Include;
                    cloud.Add(new BatchModelInfo
                    {
                        IsCloud = true,
                        ProjectGuid = it.ProjectGuid,
                        ModelGuid = it.ModelGuid,
                        Region = it.Region,
                        Path = it.Path,
                        Readiness = BatchModelReadiness.Ready
                    });
                }
                else if (!string.IsNullOrWhiteSpace(it.Path))
                {
                    // Local files that no longer exist are counted as missing and never scanned.
                    if (!File.Exists(it.Path)) { missing++; continue; }
                    states[it.Path] = it.Include;
                    paths.Add(it.Path);
                }
                else invalid++;
            }
            // Local paths go through AddPaths, so extension, backup and duplicate filtering plus a
            // fresh scan all apply again.
            AddPaths(paths);
            AddCloudModels(cloud);
            // AddCloudModels ticked every cloud row, so the saved ticks are reapplied here. Rows
            // the scanner made unincludable keep the tick state the scan gave them.
            foreach (BatchModelInfo m in Models)
            {
                string id = m.IsCloud ? (m.ModelGuid ?? "") : (m.Path ?? "");
                bool inc;
                if (states.TryGetValue(id, out inc) && m.CanInclude) m.Include = inc;
            }
            restored = Models.Count;
            // Counts non-null items that did not become rows. This also catches items that
            // AddPaths dropped silently, such as duplicates or backup names.
            int notRestored = (preset.Items ?? new List<LinkHubPresetItem>()).Count(i => i != null) - restored;
            // Example: six items with one missing file, one blank path and one repeated path give
            // three rows. notRestored is then 3, missing plus invalid is 2, and missing is
            // reported as 3.
            missing = Math.Max(missing + invalid, notRestored);
            SelectedPresetName = preset.Name;
            return true;
        }

        public void DeletePreset(string name)
        {
            // Blank names are ignored. The name list is reloaded afterwards, which clears the
            // selection if the deleted preset was selected.
            if (string.IsNullOrWhiteSpace(name)) return;
            LinkHubPresetStore.Delete(name);
            RefreshPresetNames();
        }

        private void LoadSettings()
        {
            // With no stored settings, the field defaults stay. Only options are restored, never
            // rows.
            LinkHubSettings s = LinkHubSettingsStore.Load();
            if (s == null) return;
            // Values assigned before an exception keep their new state, so a partial load is
            // possible.
            try
            {
                LinkPositioning pos;
                if (Enum.TryParse(s.Positioning, out pos)) Positioning = pos;
                LinkAttachment att;
                if (Enum.TryParse(s.Attachment, out att)) Attachment = att;
                LinkPathType pt;
                if (Enum.TryParse(s.PathType, out pt)) PathType = pt;
                LinkWorksets wk;
                if (Enum.TryParse(s.LinkWorksets, out wk)) LinkWorksets = wk;
                SharedSitePolicy sp;
                if (Enum.TryParse(s.SharedSite, out sp)) SharedSite = sp;
                Pin = s.Pin;
                CadThisViewOnly = s.CadThisViewOnly;
                WorksetMode wm;
                if (Enum.TryParse(s.WorksetMode, out wm)) WorksetMode = wm;
                if (!string.IsNullOrEmpty(s.WorksetPrefix)) WorksetPrefix = s.WorksetPrefix;
                if (!string.IsNullOrWhiteSpace(s.SharedWorksetName)) SharedWorksetName = s.SharedWorksetName;
            }
            catch { }
        }

        /// <summary>
        /// Saves the options only. The masterlist is stored only through presets.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                // Uses the same enum-name form as SavePreset, which LoadSettings parses back.
                LinkHubSettingsStore.Save(new LinkHubSettings
                {
                    Positioning = Positioning.ToString(),
                    Attachment = Attachment.ToString(),
                    PathType = PathType.ToString(),
                    LinkWorksets = LinkWorksets.ToString(),
                    SharedSite = SharedSite.ToString(),
                    Pin = Pin,
                    CadThisViewOnly = CadThisViewOnly,
                    WorksetMode = WorksetMode.ToString(),
                    WorksetPrefix = WorksetPrefix,
                    SharedWorksetName = SharedWorksetName
                });
            }
            catch { }
        }

        // ---- INotifyPropertyChanged ----
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns whether the value changed, so setters raise their dependent properties only on a
        /// real change. CallerMemberName supplies the calling property's name, for example
        /// "SharedSite" from that setter.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
        protected void OnPropertyChanged(string name)
        {
            // Copies the handler to a local before the null check, so a listener removed between
            // the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
