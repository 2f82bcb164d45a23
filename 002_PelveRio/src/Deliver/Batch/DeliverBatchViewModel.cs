using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Util;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;

namespace PelveRio.Deliver.Batch
{
	// View model for the multi-model batch export: the model queue plus the
	// export settings (formats, destination, view scope, naming, worksets).
	public class DeliverBatchViewModel : INotifyPropertyChanged
	{
		// A file ending .####.rvt is a Revit backup snapshot and is filtered from the queue.
		private static readonly Regex BackupRx = new Regex(@"\.\d{4}\.rvt$", RegexOptions.IgnoreCase);

		private bool _exportNwc;
		private bool _settingsExpanded;
		private string _selectedIfcSetupName;
		private string _selectedNwcProfileName;

		public DeliverBatchViewModel()
		{
			// Subscribe before any loading, so later additions hook each model's Include changes.
			Models.CollectionChanged += OnModelsChanged;
			// The catalogues load before the saved settings. LoadSettings only restores a saved
			// setup or profile name when it appears in these lists.
			LoadIfcCatalogue();
			LoadNwcCatalogue();
			LoadSettings();
			// This runs last, so the preview reflects the restored prefix, separator and filter
			// values.
			RefreshNamePreview();

			// Watch the current IFC setup exactly once.
			if (_ifcSetup != null)
			{
				// The IfcSetup setter may already have subscribed during the catalogue load.
				// Removing first keeps exactly one handler.
				_ifcSetup.PropertyChanged -= OnIfcSetupChanged; // never double-subscribe
				_ifcSetup.PropertyChanged += OnIfcSetupChanged;
			}
		}

		// ----------------------------------------------------------------- models queue

		public ObservableCollection<BatchModelInfo> Models { get; } = new ObservableCollection<BatchModelInfo>();

		private void OnModelsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.NewItems != null)
			{
				foreach (BatchModelInfo m in e.NewItems)
				{
					m.PropertyChanged += OnModelPropChanged;
				}
			}
			if (e.OldItems != null)
			{
				foreach (BatchModelInfo m in e.OldItems)
				{
					m.PropertyChanged -= OnModelPropChanged;
				}
			}
			RaiseModelDependents();
		}

		// A model's Include toggled → the gates/summary/ready count must refresh too.
		private void OnModelPropChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Include")
			{
				RaiseModelDependents();
			}
		}

		private void RaiseModelDependents()
		{
			OnPropertyChanged("IncludedCount");
			OnPropertyChanged("ModelSummary");
			OnPropertyChanged("RecipeSummary");
			OnPropertyChanged("CanExport");
			OnPropertyChanged("HasModels");
			OnPropertyChanged("NoModels");
			OnPropertyChanged("SelectAllModels");
			RefreshNamePreview();
		}

		// True when the queue holds at least one model.
		public bool HasModels { get { return Models.Count > 0; } }
		// True while the queue is empty — shows the empty-state card.
		public bool NoModels { get { return Models.Count == 0; } }

		// True if every model that can be included is included; false if none;
		// null if some but not all. Models that cannot be included are ignored.
		public bool? SelectAllModels
		{
			get
			{
				List<BatchModelInfo> eligible = Models.Where(m => m.CanInclude).ToList();
				// With no eligible models the header checkbox reads unchecked, not indeterminate.
				if (eligible.Count == 0) return false;
				if (eligible.All(m => m.Include)) return true;
				if (eligible.Any(m => m.Include)) return null;
				return false;
			}
			set
			{
				// Only true selects all. Both false and the indeterminate null clear every
				// eligible model.
				bool want = value == true;
				// Models that cannot be included are never touched, so they stay out of
				// IncludedCount.
				foreach (BatchModelInfo m in Models.Where(x => x.CanInclude)) m.Include = want;
			}
		}

		// Number of queued models that are both included and able to be included.
		public int IncludedCount
		{
			get { return Models.Count(m => m.Include && m.CanInclude); }
		}

		// e.g. "2 of 4 selected · 1 will upgrade · 1 can't open".
		public string ModelSummary
		{
			get
			{
				int selected = IncludedCount;
				// Blocked models are counted whether or not they are ticked, while upgrades count
				// only ticked models. For example, 4 queued with 2 ticked (1 of them upgrading)
				// and 1 blocked gives "2 of 4 selected · 1 will upgrade · 1 can't open".
				int blocked = Models.Count(m => m.Readiness == BatchModelReadiness.NewerBlocked);
				int upgrading = Models.Count(m => m.Include && m.Readiness == BatchModelReadiness.WillUpgrade);
				var parts = new List<string> { selected + " of " + Models.Count + " selected" };
				if (upgrading > 0) parts.Add(upgrading + " will upgrade");
				if (blocked > 0) parts.Add(blocked + " can't open");
				return string.Join(" · ", parts);
			}
		}

		// The "what runs" sentence: N models → formats → destination. The destination
		// tail shows the leaf folder only; a one-line preview can't hold a full path.
		public string RecipeSummary
		{
			get
			{
				int n = IncludedCount;
				// For example, 1 gives "1 model" and 3 gives "3 models".
				string models = n == 0 ? "No models" : n + (n == 1 ? " model" : " models");
				var formats = new System.Collections.Generic.List<string>();
				if (ExportIfc) formats.Add("IFC");
				if (ExportNwc) formats.Add("NWC");
				string fmtText = formats.Count == 0 ? "no format" : string.Join(" + ", formats);
				string dest = string.IsNullOrWhiteSpace(OutputFolder) ? "no destination" : ShortDest(OutputFolder);
				return models + "   →   " + fmtText + "   →   " + dest;
			}
		}

		private static string ShortDest(string path)
		{
			try
			{
				// Trailing separators are trimmed first, so "C:\Jobs\Out\" yields the leaf "Out"
				// and shows as "…\Out". A drive root has no leaf, so the full path is shown.
				string leaf = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
				return string.IsNullOrEmpty(leaf) ? path : "…\\" + leaf;
			}
			catch { return path; }
		}

		// Add .rvt files by explicit path (drag-drop of files). Dedupes by path and
		// skips Revit's .####.rvt backups.
		public void AddPaths(IEnumerable<string> paths)
		{
			if (paths == null) return;
			// The set is seeded with queued paths and grows as paths are added. Duplicates are
			// dropped case-insensitively, both against the queue and within the incoming batch.
			var have = new HashSet<string>(Models.Select(m => m.Path ?? ""), StringComparer.OrdinalIgnoreCase);
			foreach (string p in paths)
			{
				if (string.IsNullOrWhiteSpace(p)) continue;
				// Only .rvt files are accepted; anything else dropped in is ignored silently.
				if (!p.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) continue;
				if (BackupRx.IsMatch(p)) continue;
				if (!have.Add(p)) continue;
				// Each accepted file is scanned as it is added. That scan decides its readiness
				// and whether it can be included.
				Models.Add(BatchModelScanner.Scan(p));
			}
		}

		// Add every .rvt in a folder, optionally recursing into subfolders.
		public void AddFolder(string folder, bool recursive)
		{
			// A missing or blank folder is ignored without a message.
			if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return;
			try
			{
				var opt = recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
				AddPaths(System.IO.Directory.GetFiles(folder, "*.rvt", opt));
			}
			catch { /* unreadable folder — skip */ }
		}

		/// <summary>
		/// Add already-built cloud models (from the cloud-open dialog) as queue
		/// entries. Idempotent: a cloud model already queued (same ModelGuid) is skipped, so
		/// re-running the picker never duplicates a row.
		/// </summary>
		public void AddCloudModels(IEnumerable<BatchModelInfo> cloudModels)
		{
			if (cloudModels == null) return;
			// Only cloud rows take part in this check, keyed by ModelGuid ignoring case. Local
			// rows never block a cloud entry.
			var have = new HashSet<string>(
				Models.Where(m => m.IsCloud).Select(m => m.ModelGuid ?? ""),
				StringComparer.OrdinalIgnoreCase);
			foreach (BatchModelInfo cm in cloudModels)
			{
				if (cm == null || !cm.IsCloud) continue;
				// An entry without a ModelGuid cannot be de-duplicated and is skipped.
				if (string.IsNullOrEmpty(cm.ModelGuid) || !have.Add(cm.ModelGuid)) continue;  // de-dup
				cm.Include = true;                      // chosen in the open-dialog → included
				Models.Add(cm);
			}
		}

		public void RemoveModels(IEnumerable<BatchModelInfo> items)
		{
			if (items == null) return;
			// The list is copied first, so passing Models itself or a view over it does not change
			// the sequence while it is being enumerated.
			foreach (BatchModelInfo m in items.ToList()) Models.Remove(m);
		}

		public void ClearModels() { Models.Clear(); }

		// ------------------------------------------------------------ export settings

		private string _outputFolder = "";
		public string OutputFolder
		{
			get { return _outputFolder; }
			set
			{
				// Set returns false for an unchanged value, so dependents are only re-raised on a
				// real change.
				if (Set(ref _outputFolder, value))
				{
					OnPropertyChanged("CanExport");
					RefreshNamePreview();
					OnPropertyChanged("RecipeSummary");
				}
			}
		}

		private bool _subfolderPerModel = true;
		public bool SubfolderPerModel { get { return _subfolderPerModel; } set { Set(ref _subfolderPerModel, value); } }

		private bool _writeReport = true;
		public bool WriteReport { get { return _writeReport; } set { Set(ref _writeReport, value); } }

		private bool _isTitlesContain = true;
		public bool IsTitlesContain
		{
			get { return _isTitlesContain; }
			set
			{
				// IsEntireModel is the inverse of this flag and has no field of its own, so it
				// must be raised here.
				if (Set(ref _isTitlesContain, value)) { OnPropertyChanged("IsEntireModel"); RefreshNamePreview(); }
			}
		}
		/// <summary>
		/// Both radio buttons bind to one bool. Setting either side flips the other.
		/// </summary>
		public bool IsEntireModel { get { return !_isTitlesContain; } set { IsTitlesContain = !value; } }

		private string _titleFilter = "3D_Export";
		public string TitleFilter
		{
			get { return _titleFilter; }
			set { if (Set(ref _titleFilter, value)) RefreshNamePreview(); }
		}

		private bool _exportIfc = true;
		public bool ExportIfc
		{
			get { return _exportIfc; }
			// Format switches change the export gate and may invalidate the active tab, so both
			// are re-synced.
			set { if (Set(ref _exportIfc, value)) { OnPropertyChanged("CanExport"); SyncFormatTabs(); } }
		}
		public bool ExportNwc
		{
			get { return _exportNwc; }
			set { if (Set(ref _exportNwc, value)) { OnPropertyChanged("CanExport"); SyncFormatTabs(); } }
		}

		private string _activeSettingsTab = "IFC";
		// Which format's settings pane is showing. Setting the tab doesn't expand the pane.
		public string ActiveSettingsTab
		{
			get { return _activeSettingsTab; }
			set { if (Set(ref _activeSettingsTab, value)) RaiseTabProps(); }
		}

		// Whether the single shared settings pane is open.
		public bool SettingsExpanded
		{
			get { return _settingsExpanded; }
			set { if (Set(ref _settingsExpanded, value)) RaiseTabProps(); }
		}

		public bool HasAnyFormat { get { return ExportIfc || ExportNwc; } }
		public bool IfcTabVisible { get { return ExportIfc; } }
		public bool NwcTabVisible { get { return ExportNwc; } }
		public bool IsIfcTabActive { get { return ActiveSettingsTab == "IFC"; } }
		public bool IsNwcTabActive { get { return ActiveSettingsTab == "NWC"; } }
		public bool IsIfcPaneVisible { get { return ExportIfc && ActiveSettingsTab == "IFC"; } }
		public bool IsNwcPaneVisible { get { return ExportNwc && ActiveSettingsTab == "NWC"; } }
		public bool SettingsPaneVisible { get { return SettingsExpanded && HasAnyFormat; } }
		public bool IfcBeingEdited { get { return SettingsExpanded && ExportIfc && ActiveSettingsTab == "IFC"; } }
		public bool NwcBeingEdited { get { return SettingsExpanded && ExportNwc && ActiveSettingsTab == "NWC"; } }
		public string IfcEditLabel { get { return IfcBeingEdited ? "Hide settings  ▲" : "Settings  ▾"; } }
		public string NwcEditLabel { get { return NwcBeingEdited ? "Hide settings  ▲" : "Settings  ▾"; } }
		public string SettingsPaneTitle { get { return ActiveSettingsTab == "NWC" ? "NWC export settings" : "IFC export settings"; } }
		// Short summary of the active IFC setup: the friendly version name when known.
		public string IfcSummary
		{
			get
			{
				string v = IfcSetup?.IfcVersion;
				// The summary shows the friendly name for a known version key. An unknown key is
				// shown raw, and a missing one shows the default text.
				FriendlyOption<string> opt = AvailableIfcVersions.FirstOrDefault(o => o.Key == v);
				if (opt != null) return opt.Display;          // "IFC 2x3 Coordination View 2.0"
				return string.IsNullOrEmpty(v) ? "Default IFC settings" : v;
			}
		}
		// Short summary: the active profile name. Falls back only when no profile is selected.
		public string NwcSummary
		{
			get { return string.IsNullOrWhiteSpace(SelectedNwcProfileName) ? "Standard profile" : SelectedNwcProfileName + " profile"; }
		}

		public void SetActiveTab(string tab) { ActiveSettingsTab = tab; }
		// Opens (or closes, if already showing) the given format's settings pane,
		// switching that format on if it was off.
		public void ToggleFormatSettings(string fmt)
		{
			// Capture whether this format's pane is already showing before anything changes, so a
			// second click on the same format's button closes the pane instead of reopening it.
			bool open = SettingsExpanded && ActiveSettingsTab == fmt;
			// Opening a format's settings also switches that format on, so the pane never shows
			// settings for a format that won't run.
			if (fmt == "NWC") { if (!ExportNwc) ExportNwc = true; }
			else { if (!ExportIfc) ExportIfc = true; }
			// The backing field is written directly and its notifications are raised by hand. The
			// remaining tab-dependent properties are raised here as well, since the expanded
			// state may not flip on the next line.
			_activeSettingsTab = fmt; OnPropertyChanged("ActiveSettingsTab"); OnPropertyChanged("SettingsPaneTitle"); RaiseTabProps();
			// With open true the pane collapses; otherwise it expands on the tab chosen above.
			SettingsExpanded = !open;
		}

		private void RaiseTabProps()
		{
			OnPropertyChanged("IsIfcTabActive"); OnPropertyChanged("IsNwcTabActive");
			OnPropertyChanged("IsIfcPaneVisible"); OnPropertyChanged("IsNwcPaneVisible");
			OnPropertyChanged("SettingsPaneVisible"); OnPropertyChanged("SettingsPaneTitle");
			OnPropertyChanged("IfcBeingEdited"); OnPropertyChanged("NwcBeingEdited");
			OnPropertyChanged("IfcEditLabel"); OnPropertyChanged("NwcEditLabel");
		}

		// A shown tab always points at an enabled format; collapse when neither is on.
		private void SyncFormatTabs()
		{
			// The tab is moved off a format that was just switched off onto the one still on. When
			// exactly one format is on, the tab is forced to it. When both are on and the tab is
			// still valid, it stays put.
			if (ActiveSettingsTab == "IFC" && !ExportIfc && ExportNwc) _activeSettingsTab = "NWC";
			else if (ActiveSettingsTab == "NWC" && !ExportNwc && ExportIfc) _activeSettingsTab = "IFC";
			else if (ExportIfc && !ExportNwc) _activeSettingsTab = "IFC";
			else if (ExportNwc && !ExportIfc) _activeSettingsTab = "NWC";
			// The field is written without its setter, so the notifications below are raised
			// explicitly. They cover every flag that depends on the format switches.
			if (!HasAnyFormat) _settingsExpanded = false;
			OnPropertyChanged("ActiveSettingsTab"); OnPropertyChanged("HasAnyFormat");
			OnPropertyChanged("IfcTabVisible"); OnPropertyChanged("NwcTabVisible");
			OnPropertyChanged("SettingsExpanded"); OnPropertyChanged("RecipeSummary");
			RaiseTabProps();
		}

		// ----------------------------------------------------- IFC setup selector

		public ObservableCollection<string> IfcSetupNames { get; } = new ObservableCollection<string>();

		public string SelectedIfcSetupName
		{
			get { return _selectedIfcSetupName; }
			set
			{
				// An unchanged name does not reload, so edits to the current setup survive
				// reselecting the same entry.
				if (!Set(ref _selectedIfcSetupName, value)) return;
				LoadIfcSetupModel(value);
			}
		}

		private IfcSetupModel _ifcSetup = new IfcSetupModel();
		public IfcSetupModel IfcSetup
		{
			get { return _ifcSetup; }
			private set
			{
				if (_ifcSetup != null)
					_ifcSetup.PropertyChanged -= OnIfcSetupChanged;     // unsubscribe old

				if (Set(ref _ifcSetup, value))
				{
					if (_ifcSetup != null)
						_ifcSetup.PropertyChanged += OnIfcSetupChanged; // subscribe new
					OnPropertyChanged("IfcSummary");
				}
			}
		}

		// Any change to the current setup may change its summary.
		private void OnIfcSetupChanged(object s, PropertyChangedEventArgs e)
		{
			OnPropertyChanged("IfcSummary");
		}

		public bool IfcExporterAvailable { get { return IfcExporterBridge.IsAvailable; } }
		// True when no IFC setups were found; the UI can then offer an import.
		public bool IfcSetupsMissing { get { return IfcSetupNames.Count == 0; } }

		private void LoadIfcCatalogue()
		{
			IfcSetupNames.Clear();
			try
			{
				if (!IfcExporterBridge.IsAvailable) return;
				foreach (string n in IfcExporterBridge.ListSetupNames(null))
					if (!string.IsNullOrWhiteSpace(n)) IfcSetupNames.Add(n);
			}
			catch { /* exporter unavailable → stay empty */ }

			// Prefer the "Coordination View 2.0" setup → else any 2x3 → else the first
			// name → else an in-session fallback.
			string preferred =
				IfcSetupNames.FirstOrDefault(n => n.IndexOf("Coordination View 2.0", StringComparison.OrdinalIgnoreCase) >= 0)
				?? IfcSetupNames.FirstOrDefault(n => n.IndexOf("2x3", StringComparison.OrdinalIgnoreCase) >= 0)
				?? IfcSetupNames.FirstOrDefault();

			string pick = preferred;
			// Going through the setter loads the setup. With no names at all a blank in-session
			// setup is used, so IfcSetup is never left null here.
			if (pick != null)
				SelectedIfcSetupName = pick;   // updates IfcSetup
			else
				IfcSetup = new IfcSetupModel(); // fallback: never null

			OnPropertyChanged(nameof(IfcExporterAvailable));
			OnPropertyChanged(nameof(IfcSetupsMissing));
		}

		private void LoadIfcSetupModel(string name)
		{
			IfcSetupModel loaded = null;
			try
			{
				if (!string.IsNullOrWhiteSpace(name) && IfcExporterBridge.IsAvailable)
					loaded = IfcExporterBridge.ReadModel(null, name);
			}
			catch { /* file unreadable → fall back below */ }

			// When reading fails or the exporter is absent, a blank setup named after the
			// selection is used instead. With no name it gets the in-session label.
			IfcSetup = loaded ?? new IfcSetupModel { Name = name ?? "<In-Session Setup>" };
			// The IfcSetup setter subscribes OnIfcSetupChanged automatically.
		}

		// Imports a setup JSON and selects it. Returns the imported name, or null.
		public string ImportIfcSetup(string jsonPath)
		{
			string name = null;
			try { name = IfcExporterBridge.ImportSetupFromJson(null, jsonPath); }
			catch { /* caller surfaces guidance */ }

			if (!string.IsNullOrWhiteSpace(name))
			{
				// The name is added only once, even when the same file is imported twice.
				if (!IfcSetupNames.Contains(name)) IfcSetupNames.Add(name);
				SelectedIfcSetupName = name;   // updates IfcSetup
				OnPropertyChanged("IfcSetupsMissing");
			}
			// Null or blank means the import failed; nothing has been selected in that case.
			return name;
		}

		// ----------------------------------------------------- NWC profile selector

		public ObservableCollection<string> NwcProfileNames { get; } = new ObservableCollection<string>();

		public string SelectedNwcProfileName
		{
			get { return _selectedNwcProfileName; }
			set
			{
				if (Set(ref _selectedNwcProfileName, value))
				{
					LoadNwcProfileModel(value);
					OnPropertyChanged("NwcSummary");
				}
			}
		}

		private NwcProfile _nwcProfile = new NwcProfile();
		public NwcProfile NwcProfile
		{
			get { return _nwcProfile; }
			private set { Set(ref _nwcProfile, value); }
		}

		public bool NwcExporterAvailable { get { return NwcExportService.IsExporterAvailable(); } }
		public bool NwcExporterMissing { get { return !NwcExporterAvailable; } }

		private void LoadNwcProfileModel(string name)
		{
			NwcProfile loaded = null;
			try
			{
				if (!string.IsNullOrWhiteSpace(name))
					loaded = NwcProfileStore.Load(name);
			}
			catch { /* fall back below */ }

			// When the profile cannot be loaded, a default profile carries the selected name, or
			// "Custom" when there is none.
			NwcProfile = loaded ?? new NwcProfile { Name = name ?? "Custom" };
		}

		// Adopt an externally imported NWC profile as the current one.
		public void ApplyImportedNwcProfile(NwcProfile p)
		{
			// A null profile is ignored and the current one kept.
			if (p != null) NwcProfile = p;
		}

		private void LoadNwcCatalogue()
		{
			NwcProfileNames.Clear();
			try
			{
				foreach (NwcProfile p in NwcProfileStore.ListAll())
					if (!string.IsNullOrWhiteSpace(p.Name)) NwcProfileNames.Add(p.Name);
			}
			catch { /* profile store unreadable → user can still import one */ }

			// "Coordination" is preferred (ignoring case), then the first listed name. An empty
			// store leaves the selection null, and NwcSummary then shows the standard text.
			SelectedNwcProfileName = NwcProfileNames.FirstOrDefault(n => n.Equals("Coordination", StringComparison.OrdinalIgnoreCase))
			                         ?? NwcProfileNames.FirstOrDefault();
			OnPropertyChanged(nameof(NwcExporterAvailable));
		}

		// ------------------------------------------------------------ naming

		public ObservableCollection<FriendlyOption<string>> AvailableIfcVersions { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("IFC2x3CV2", "IFC 2x3 Coordination View 2.0"),
			new FriendlyOption<string>("IFC2x3", "IFC 2x3 Coordination View"),
			new FriendlyOption<string>("IFC2x3FM", "IFC 2x3 GSA Concept Design BIM 2010"),
			new FriendlyOption<string>("IFCBCA", "IFC 2x3 Basic FM Handover View"),
			new FriendlyOption<string>("IFCCOBIE", "IFC 2x3 COBie 2.4 Design Deliverable"),
			new FriendlyOption<string>("IFC2x2", "IFC 2x2 Coordination View"),
			new FriendlyOption<string>("IFC4", "IFC 4"),
			new FriendlyOption<string>("IFC4DTV", "IFC 4 Design Transfer View"),
			new FriendlyOption<string>("IFC4RV", "IFC 4 Reference View"),
			new FriendlyOption<string>("IFC4x3", "IFC 4x3")
		};

		public ObservableCollection<FriendlyOption<string>> AvailableIfcFileTypes { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("Ifc", "IFC"),
			new FriendlyOption<string>("IfcXML", "IFC XML"),
			new FriendlyOption<string>("IfcZIP", "IFC Zip"),
			new FriendlyOption<string>("IfcXMLZIP", "IFC XML Zip")
		};

		public ObservableCollection<FriendlyOption<int>> AvailableSpaceBoundaryLevels { get; } = new ObservableCollection<FriendlyOption<int>>
		{
			new FriendlyOption<int>(0, "None"),
			new FriendlyOption<int>(1, "1st Level"),
			new FriendlyOption<int>(2, "2nd Level")
		};

		public ObservableCollection<FriendlyOption<string>> AvailableSitePlacements { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("Shared", "Current Shared Coordinates"),
			new FriendlyOption<string>("Site", "Default Site"),
			new FriendlyOption<string>("Project", "Project Base Point"),
			new FriendlyOption<string>("Internal", "Internal Origin"),
			new FriendlyOption<string>("ProjectInTN", "Project Base Point (True North)"),
			new FriendlyOption<string>("InternalInTN", "Internal Origin (True North)")
		};

		public ObservableCollection<FriendlyOption<string>> AvailableExchangeRequirements { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("NotDefined", "(not defined)"),
			new FriendlyOption<string>("Architecture", "Architectural Reference Exchange"),
			new FriendlyOption<string>("Structural", "Structural Reference Exchange"),
			new FriendlyOption<string>("BuildingService", "Building Service Reference Exchange")
		};

		public ObservableCollection<FriendlyOption<string>> AvailableLinkedFilesPolicies { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("DontExport", "Do not export"),
			new FriendlyOption<string>("ExportAsSeparate", "Export as separate IFCs"),
			new FriendlyOption<string>("ExportSameProject", "Export in same project file"),
			new FriendlyOption<string>("ExportSameSite", "Export in same site file")
		};

		public ObservableCollection<FriendlyOption<double>> AvailableDetailLevels { get; } = new ObservableCollection<FriendlyOption<double>>
		{
			new FriendlyOption<double>(0.25, "Extra Low"),
			new FriendlyOption<double>(0.5, "Low"),
			new FriendlyOption<double>(0.75, "Medium"),
			new FriendlyOption<double>(1.0, "High")
		};

		// No model is open here, so only the default phase is offered.
		public ObservableCollection<string> AvailableIfcPhases { get; } = new ObservableCollection<string>
		{
			"Default phase to export"
		};

		public ObservableCollection<FriendlyOption<string>> AvailableNwcCoordinates { get; } = new ObservableCollection<FriendlyOption<string>>
		{
			new FriendlyOption<string>("Shared", "Shared"),
			new FriendlyOption<string>("Internal", "Internal"),
			new FriendlyOption<string>("ProjectInternal", "Project Internal")
		};

		public ObservableCollection<string> AvailableNwcConvertParamModes { get; } = new ObservableCollection<string>
		{
			"All", "Elements", "None"
		};

		private string _prefix = "";
		private string _suffix = "";
		private string _separator = "_";
		private bool _includeModelName = true;
		private bool _includeViewName = true;
		private string _namePreview = "";

		public string Prefix { get { return _prefix; } set { if (Set(ref _prefix, value)) RefreshNamePreview(); } }
		public string Suffix { get { return _suffix; } set { if (Set(ref _suffix, value)) RefreshNamePreview(); } }
		public string Separator { get { return _separator; } set { if (Set(ref _separator, value)) RefreshNamePreview(); } }
		public bool IncludeModelName { get { return _includeModelName; } set { if (Set(ref _includeModelName, value)) RefreshNamePreview(); } }
		public bool IncludeViewName { get { return _includeViewName; } set { if (Set(ref _includeViewName, value)) RefreshNamePreview(); } }

		// Worksets: open all vs open last-viewed. The radio pair is two properties over one bool.
		private bool _openAllWorksets = true;
		public bool OpenAllWorksets
		{
			get { return _openAllWorksets; }
			set { if (Set(ref _openAllWorksets, value)) OnPropertyChanged("OpenLastViewed"); }
		}
		public bool OpenLastViewed { get { return !_openAllWorksets; } set { OpenAllWorksets = !value; } }

		public string NamePreview
		{
			get { return _namePreview; }
			private set { Set(ref _namePreview, value); }
		}

		// Live name preview: model name and view name pieces joined with Separator,
		// wrapped in Prefix/Suffix. Always renders the .ifc form.
		private void RefreshNamePreview()
		{
			var parts = new List<string>();
			// Only the first ticked, includable model is previewed. Without one, "Model" stands
			// in.
			string modelForPreview = Models.FirstOrDefault(m => m.Include && m.CanInclude)?.FileName;
			if (!string.IsNullOrEmpty(modelForPreview) &&
			    modelForPreview.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
				modelForPreview = modelForPreview.Substring(0, modelForPreview.Length - 4);
			if (string.IsNullOrEmpty(modelForPreview)) modelForPreview = "Model";
			// For example, Prefix "P-", model "Tower.rvt", filter "3D_Export" and separator "_"
			// give "P-Tower_3D_Export.ifc".
			string viewPiece = !string.IsNullOrWhiteSpace(TitleFilter) ? TitleFilter.Trim() : "3D View";
			if (IncludeModelName) parts.Add(modelForPreview);
			if (IncludeViewName) parts.Add(viewPiece);
			// At least one piece is always present: with both toggles off, the view name is used.
			if (parts.Count == 0) parts.Add(viewPiece);
			// An empty separator falls back to "_", the same as in BuildNamingRule.
			string sep = string.IsNullOrEmpty(Separator) ? "_" : Separator;
			NamePreview = Prefix + string.Join(sep, parts) + Suffix + ".ifc";
		}

		// The naming rule resolved per model: model name before view name.
		private PelveRio.Deliver.Core.Naming.NamingRule BuildNamingRule()
		{
			// This must stay in step with RefreshNamePreview: model before view, and the view name
			// alone when both toggles are off.
			var parts = new List<string>();
			if (IncludeModelName) parts.Add("{ModelName}");
			if (IncludeViewName) parts.Add("View Name");
			if (parts.Count == 0) parts.Add("View Name");
			return new PelveRio.Deliver.Core.Naming.NamingRule
			{
				Parameters = parts,
				Separator = string.IsNullOrEmpty(Separator) ? "_" : Separator,
				Prefix = Prefix ?? "",
				Suffix = Suffix ?? ""
			};
		}

		#region Gates

		public bool CanExport
		{
			get
			{
				// This mirrors the first three checks in Validate. The exporter checks are left to
				// Validate.
				return IncludedCount > 0 && !string.IsNullOrWhiteSpace(OutputFolder)
				       && (ExportIfc || ExportNwc);
			}
		}

		// Returns null when ready to export, otherwise a user-facing message.
		public string Validate()
		{
			// The message depends on whether the queue is empty or has models but none of them
			// count as included.
			if (IncludedCount == 0)
				return Models.Count == 0
					? "Add at least one Revit model to export."
					: "None of the added models can be exported by this Revit version. Open the matching Revit version, or add same-version files.";
			if (string.IsNullOrWhiteSpace(OutputFolder)) return "Choose an output folder.";
			if (!ExportIfc && !ExportNwc) return "Select at least one format — IFC or NWC.";
			if (ExportIfc && IfcSetup == null) return "IFC setup could not be prepared. Pick a setup or disable IFC.";
			// NWC availability is checked here rather than in CanExport, so the user gets an
			// explanatory message.
			if (ExportNwc && !NwcExporterAvailable)
				return "NWC is selected but the Navisworks NWC Exporter add-in isn't installed for this Revit. Install it (free from Autodesk) and restart Revit, or turn NWC off.";
			return null;
		}

		#endregion

		#region Request

		public MultiModelExportRequest BuildRequest()
		{
			return new MultiModelExportRequest
			{
				Models = Models.ToList(),
				OutputFolder = OutputFolder,
				SubfolderPerModel = SubfolderPerModel,
				Scope = IsEntireModel ? BatchViewScope.EntireModel : BatchViewScope.TitlesContain,
				TitleFilter = TitleFilter ?? "",
				ExportIfc = ExportIfc,
				ExportNwc = ExportNwc,
				IfcSetup = ExportIfc ? IfcSetup : null,
				NwcProfile = ExportNwc ? NwcProfile : null,
				NamingRule = BuildNamingRule(),
				WriteReport = WriteReport,
				Worksets = OpenAllWorksets
					? WorksetConfigurationOption.OpenAllWorksets
					: WorksetConfigurationOption.OpenLastViewed
			};
		}

		#endregion

		#region Settings persistence

		private void LoadSettings()
		{
			MultiModelExportSettings s = MultiModelExportSettingsStore.Load();
			if (s == null) return;
			try
			{
				// Each setter here raises its own notifications and refreshes the preview, so the
				// UI is consistent even if a later line throws.
				OutputFolder = s.OutputFolder ?? "";
				SubfolderPerModel = s.SubfolderPerModel;
				WriteReport = s.WriteReport;
				IsTitlesContain = s.IsTitlesContain;
				TitleFilter = s.TitleFilter ?? "";
				ExportIfc = s.ExportIfc;
				ExportNwc = s.ExportNwc;
				Prefix = s.Prefix ?? "";
				Suffix = s.Suffix ?? "";
				// An empty saved separator is normalised to "_", matching the fallback used by the
				// preview and the naming rule.
				Separator = string.IsNullOrEmpty(s.Separator) ? "_" : s.Separator;
				IncludeModelName = s.IncludeModelName;
				IncludeViewName = s.IncludeViewName;
				OpenAllWorksets = s.OpenAllWorksets;

				if (!string.IsNullOrWhiteSpace(s.SelectedIfcSetupName) &&
				    IfcSetupNames.Contains(s.SelectedIfcSetupName))
					SelectedIfcSetupName = s.SelectedIfcSetupName;   // updates IfcSetup
				// The saved setup object replaces whatever the catalogue selection above loaded.
				// This keeps the user's edited values. The order matters: selecting the name
				// afterwards would reload the catalogue copy over them.
				if (s.IfcSetup != null) IfcSetup = s.IfcSetup;       // overrides the catalogue load with the saved settings

				if (!string.IsNullOrWhiteSpace(s.SelectedNwcProfileName) &&
				    NwcProfileNames.Contains(s.SelectedNwcProfileName))
					SelectedNwcProfileName = s.SelectedNwcProfileName;
				// The saved profile likewise overrides the one loaded by selecting its name.
				if (s.NwcProfile != null) NwcProfile = s.NwcProfile;
			}
			catch { /* corrupt settings → defaults + catalogue selection stay */ }
		}

		public void SaveSettings()
		{
			try
			{
				// This is called explicitly by the owner; nothing in this class saves
				// automatically.
				MultiModelExportSettingsStore.Save(new MultiModelExportSettings
				{
					OutputFolder = OutputFolder,
					SubfolderPerModel = SubfolderPerModel,
					WriteReport = WriteReport,
					IsTitlesContain = IsTitlesContain,
					TitleFilter = TitleFilter,
					ExportIfc = ExportIfc,
					ExportNwc = ExportNwc,
					SelectedIfcSetupName = SelectedIfcSetupName,
					IfcSetup = IfcSetup,
					SelectedNwcProfileName = SelectedNwcProfileName,
					NwcProfile = NwcProfile,
					Prefix = Prefix,
					Suffix = Suffix,
					Separator = Separator,
					IncludeModelName = IncludeModelName,
					IncludeViewName = IncludeViewName,
					OpenAllWorksets = OpenAllWorksets
				});
			}
			catch { /* settings persistence is best-effort */ }
		}

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			// The default equality comparer is used, so for reference types like IfcSetup only a
			// different instance counts as a change.
			if (EqualityComparer<T>.Default.Equals(field, value)) return false;
			field = value;
			// The name defaults to the calling property through CallerMemberName, so Set must be
			// called from inside that property's setter.
			OnPropertyChanged(name);
			return true;
		}

		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#endregion
	}
}
