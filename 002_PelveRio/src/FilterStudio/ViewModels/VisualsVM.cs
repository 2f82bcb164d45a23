using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.FilterStudio.Core;
using PelveRio.FilterStudio.Models;
using PelveRio.FilterStudio.UI;
using Color = System.Windows.Media.Color;

namespace PelveRio.FilterStudio.ViewModels
{
	/// <summary>
	/// Main ViewModel for colorizing elements.
	/// Handles category/parameter filtering and heatmap generation.
	/// </summary>
	public class VisualsVM : INotifyPropertyChanged
	{
		private readonly Document _doc;
		private readonly UIDocument _uidoc;
		private readonly StudioHandler _handler;

		/// <summary>
		/// These fields are static so that Re-Apply survives closing and reopening the Studio. They
		/// are shared by every VisualsVM instance.
		/// </summary>
		private static Dictionary<string, SolidColorBrush> _lastColorMap = new Dictionary<string, SolidColorBrush>();
		private static string _lastCategoryName;
		private static string _lastParameterName;
		private static SearchScope _lastScope; // remembered for Re-Apply

		#region Heatmap scan cache

		// The last heatmap scan (element list + per-element value + groups). Recolouring
		// rebuilds from this instead of re-reading every element in the model.
		// Cleared on any category / parameter / scope change.
		private List<Element> _scanElements;
		private Dictionary<long, string> _scanValues;
		// Gradients are computed per UNIQUE VALUE, not per element: a model with 50k walls
		// has only a few hundred distinct values, so the colour work collapses to the
		// few hundred rows the grid actually shows.
		private Dictionary<string, List<Element>> _scanGroups;

		/// <summary>
		/// Heatmaps show at most this many distinct values — more would turn into an
		/// unreadable strip, and (unbounded) produced whole-model colour maps of
		/// thousands of values. Truncated values are simply left uncoloured.
		/// </summary>
		public const int MaxHeatmapValues = 500;

		private bool _heatmapTruncated;
		/// <summary>True when the last heatmap was cut off at MaxHeatmapValues.</summary>
		public bool HeatmapTruncated
		{
			get => _heatmapTruncated;
			private set
			{
				if (_heatmapTruncated == value) return;
				_heatmapTruncated = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(HeatmapTruncatedText));
			}
		}

		/// <summary>Note shown next to the Generate button while a heatmap is truncated.</summary>
		public string HeatmapTruncatedText => _heatmapTruncated
			? $"Showing the first {MaxHeatmapValues} values — narrow the scope or category to see the rest."
			: "";

		private void InvalidateScanCache()
		{
			_scanElements = null;
			_scanValues = null;
			_scanGroups = null;
		}

		/// <summary>The Studio window's HWND — supplied by the view so big scans can raise a Win32 progress dialog.</summary>
		public System.Func<IntPtr> OwnerHwndProvider { get; set; }

		/// <summary>
		/// Runs a potentially heavy parameter scan with a modal Win32 progress dialog on top
		/// of the Studio when the scope is big enough (more than 15k elements) to be felt. Small
		/// scopes run inline with no dialog. Returns null if cancelled.
		/// </summary>
		private T RunScan<T>(string banner, string step, IList<CategoryWrapper> cats, Func<System.Threading.CancellationToken, T> work)
		{
			IntPtr owner = IntPtr.Zero;
			// Any failure getting the window handle just means no progress dialog is shown.
			try { if (OwnerHwndProvider != null) owner = OwnerHwndProvider(); } catch { }

			// Estimate first: a cheap category lookup, not an FC scan. The 15k threshold is
			// roughly where the scan crosses ~half a second and a progress dialog earns
			// its keep; below that the dialog would just flash and close.
			int estimate = 0;
			// The 15000 passed here appears to cap the count, since only "more than the threshold"
			// matters below. A failed estimate counts as 0 and runs inline.
			try { estimate = SelectionEngine.EstimateElementCount(_doc, _uidoc, SelectedScope, cats, 15000); }
			catch { }

			// Scans run inline when no window handle is available or the estimate is at most
			// 15000. In that case the token can never be cancelled.
			if (owner == IntPtr.Zero || estimate <= 15000)
				return work(System.Threading.CancellationToken.None);

			return FsProgress.Run(owner, banner, step, work);
		}

		#endregion

		// Data collections
		public ObservableCollection<CategoryWrapper> Categories { get; } = new ObservableCollection<CategoryWrapper>();
		public ObservableCollection<ParameterWrapper> Parameters { get; } = new ObservableCollection<ParameterWrapper>();
		public ObservableCollection<HeatmapItem> HeatmapData { get; } = new ObservableCollection<HeatmapItem>();

		// Legend options, read by StudioHandler's legend creation after the options popup closes.
		// Defaults mirror the legend's own defaults (ColorizeManager.LegendSplit/LegendMaxRows).
		public bool LegendSplit { get; private set; } = true;
		public int LegendMaxRows { get; private set; } = 25;
		public int LegendScale { get; private set; } = 1;

		// Source lists
		private List<CategoryWrapper> _allCategories = new List<CategoryWrapper>();
		private List<ParameterWrapper> _allParameters = new List<ParameterWrapper>();

		public VisualsVM(Document doc, UIDocument uidoc, StudioHandler handler)
		{
			_doc = doc;
			_uidoc = uidoc;
			_handler = handler;
			_selectedScope = SearchScope.ActiveView;

			// Commands
			ApplyColorCommand = new RelayCommand(ExecuteApply, null);
			RandomizeCommand = new RelayCommand(ExecuteRandomize, CanRandomize);
			ResetViewCommand = new RelayCommand(ExecuteReset, null);
			ChangeColorCommand = new RelayCommand(ExecuteChangeColor, null);
			ReApplyCommand = new RelayCommand(ExecuteReApply, CanReApply);
			CreateFiltersCommand = new RelayCommand(ExecuteCreateFilters, null);
			CreateLegendCommand = new RelayCommand(ExecuteCreateLegend, null);

			// Gradient options
			GradientOptions = new ObservableCollection<string> { "Blue-Red (Heatmap)", "Green-Red (Performance)", "White-Black (Grayscale)", "Orange-Purple (Sunset)" };
			SelectedGradient = GradientOptions[0];

			// Initial Load
			RefreshAllData();
		}

		#region Properties

		private SearchScope _selectedScope;
		public SearchScope SelectedScope
		{
			get => _selectedScope;
			set
			{
				if (_selectedScope != value)
				{
					_selectedScope = value;
					OnPropertyChanged();
					OnPropertyChanged(nameof(IsActiveView));
					OnPropertyChanged(nameof(IsWholeModel));
					OnPropertyChanged(nameof(IsCurrentSelection));
					Refresh(); // Reload data based on new scope
				}
			}
		}

		/// <summary>
		/// Radio-button bindings. Only the checked button (value true) changes the scope, and an
		/// unchecking false is ignored.
		/// </summary>
		public bool IsActiveView { get => SelectedScope == SearchScope.ActiveView; set { if (value) SelectedScope = SearchScope.ActiveView; } }
		public bool IsWholeModel { get => SelectedScope == SearchScope.Document; set { if (value) SelectedScope = SearchScope.Document; } }
		public bool IsCurrentSelection { get => SelectedScope == SearchScope.CurrentSelection; set { if (value) SelectedScope = SearchScope.CurrentSelection; } }

		private string _searchCat;
		public string SearchCat
		{
			get => _searchCat;
			set
			{
				_searchCat = value;
				OnPropertyChanged();
				FilterCats();
			}
		}

		private CategoryWrapper _selectedCategory;
		public CategoryWrapper SelectedCategory
		{
			get => _selectedCategory;
			set
			{
				_selectedCategory = value;
				OnPropertyChanged();
				UpdateParameters();
			}
		}

		private string _searchParam;
		public string SearchParam
		{
			get => _searchParam;
			set
			{
				_searchParam = value;
				OnPropertyChanged();
				FilterParams();
			}
		}

		private ParameterWrapper _selectedParameter;
		public ParameterWrapper SelectedParameter
		{
			get => _selectedParameter;
			set
			{
				_selectedParameter = value;
				OnPropertyChanged();
				GenerateHeatmap();
			}
		}

		private bool _isGradient;
		public bool IsGradient
		{
			get => _isGradient;
			set
			{
				_isGradient = value;
				OnPropertyChanged();
				RecolorFromCache();
				// Randomize is enabled only outside gradient mode, so the command state is
				// re-queried after a toggle.
				CommandManager.InvalidateRequerySuggested();
			}
		}


		public ObservableCollection<string> GradientOptions { get; }

		private string _selectedGradient;
		public string SelectedGradient
		{
			get => _selectedGradient;
			set
			{
				_selectedGradient = value;
				OnPropertyChanged();
				if (IsGradient) RecolorFromCache();
			}
		}

		#endregion

		#region Logic

		public void Refresh()
		{
			// Remember current selections to try and restore them
			string oldCatName = SelectedCategory?.Name;
			string oldParamName = SelectedParameter?.Name;

			RefreshAllData();

			// Try to restore selection
			if (!string.IsNullOrEmpty(oldCatName))
			{
				var newCat = _allCategories.FirstOrDefault(c => c.Name == oldCatName);
				if (newCat != null)
				{
					// Setting the category rescans the parameters into _allParameters. That is why
					// the parameter lookup must come after this line.
					SelectedCategory = newCat; // This triggers UpdateParameters

					if (!string.IsNullOrEmpty(oldParamName))
					{
						var newParam = _allParameters.FirstOrDefault(p => p.Name == oldParamName);
						if (newParam != null) SelectedParameter = newParam;
					}
				}
			}
		}

		private void RefreshAllData()
		{
			// Get categories based on current scope
			_allCategories = SelectionEngine.GetCategoriesByScope(_doc, _uidoc, SelectedScope);
			FilterCats();

			// Clear params and heatmap
			_allParameters.Clear();
			Parameters.Clear();
			HeatmapData.Clear();
			InvalidateScanCache();
		}

		private void FilterCats()
		{
			Categories.Clear();
			var filtered = _allCategories.AsEnumerable();
			if (!string.IsNullOrEmpty(SearchCat))
				filtered = filtered.Where(c => SelectionEngine.ContainsCI(c.Name, SearchCat));

			foreach (var c in filtered)
				Categories.Add(c);
		}

		private void UpdateParameters()
		{
			_allParameters.Clear();
			Parameters.Clear();

			if (SelectedCategory != null)
			{
				var cats = new List<CategoryWrapper> { SelectedCategory };
				var cached = RunScan("Reading parameters", "Scanning " + SelectedCategory.Name, cats,
					token => SelectionEngine.GetParametersForColorize(_doc, _uidoc, SelectedScope, cats, token));

				if (cached != null)
					foreach (var p in cached) _allParameters.Add(p);
			}

			FilterParams();
			HeatmapData.Clear();
			InvalidateScanCache();
		}

		private void FilterParams()
		{
			Parameters.Clear();
			var filtered = _allParameters.AsEnumerable();
			if (!string.IsNullOrEmpty(SearchParam))
				filtered = filtered.Where(p => SelectionEngine.ContainsCI(p.Name, SearchParam));

			foreach (var p in filtered)
				Parameters.Add(p);
		}

		private void GenerateHeatmap()
		{
			HeatmapData.Clear();
			InvalidateScanCache();
			HeatmapTruncated = false;

			if (SelectedCategory == null || SelectedParameter == null) return;

			string pName = SelectedParameter.Name;

			var batch = RunScan("Reading values", "Scanning " + SelectedCategory.Name,
				new List<CategoryWrapper> { SelectedCategory }, token =>
				{
					var b = new ScanBatch();
					b.Elements = SelectionEngine.GetElementsOfCategory(_doc, _uidoc, SelectedScope, SelectedCategory);
					b.Values = new Dictionary<long, string>(b.Elements.Count);
					b.Groups = new Dictionary<string, List<Element>>(StringComparer.Ordinal);

					// One cheap cooperative token check every 512 elements.
					int n = 0;
					foreach (var e in b.Elements)
					{
						// Checks the token only when n is a multiple of 512 (0x1FF masks the low
						// nine bits), so the cancellation check costs almost nothing per element.
						// A cancel leaves Elements complete but Values and Groups partial.
						if ((++n & 0x1FF) == 0 && token.IsCancellationRequested) { b.Cancelled = true; break; }
						string val = SelectionEngine.GetValueForColorize(e, pName);
						b.Values[IdUtil.ToLong(e.Id)] = val;
						if (!b.Groups.TryGetValue(val, out var g))
						{
							// Once MaxHeatmapValues distinct values exist, a new value gets no
							// group, but its entry in Values was already written above. Elements
							// with values already grouped keep being added, so Count on existing
							// rows stays exact.
							if (b.Groups.Count >= MaxHeatmapValues) { b.Truncated = true; continue; }
							b.Groups[val] = g = new List<Element>();
						}
						g.Add(e);
					}
					return b;
				});
			if (batch == null) return; // cancelled or unavailable

			if (batch.Truncated) HeatmapTruncated = true;

			_scanElements = batch.Elements;
			_scanValues = batch.Values;
			_scanGroups = batch.Groups;

			// The batch was cached just above only so that this branch can clear it in one place.
			// Nothing partial survives past this return, and HeatmapTruncated may still have been
			// set from the partial scan.
			if (batch.Cancelled)
			{
				// The work token was cancelled (user closed Studio) — the batch is
				// partial, so don't cache it; the next action re-scans cleanly.
				InvalidateScanCache();
				return;
			}
			BuildRowsFromGroups();
		}

		/// <summary>Re-colours from the cached scan — no model re-read (Gradient toggle / gradient change).</summary>
		private void RecolorFromCache()
		{
			// With no cached scan (after any category, parameter or scope change), this falls back
			// to a full rescan. That path returns quietly when the category or parameter is null.
			if (_scanGroups == null) { GenerateHeatmap(); return; }
			BuildRowsFromGroups();
		}

		private sealed class ScanBatch
		{
			public List<Element> Elements;
			public Dictionary<long, string> Values;
			public Dictionary<string, List<Element>> Groups;
			public bool Truncated;
			public bool Cancelled;
		}

		/// <summary>
		/// Builds one row per unique value from the cached groups. The expensive colour
		/// work runs per GROUP (a model can hold hundreds of thousands of elements but
		/// only a few hundred distinct values), and rows are sorted once.
		/// </summary>
		private void BuildRowsFromGroups()
		{
			var groups = _scanGroups;
			if (groups == null) return;
			HeatmapData.Clear();
			bool gradient = IsGradient;

			// Gradient mode interpolates between min and max numeric value. Non-numeric
			// values (e.g. mixed/empty) are excluded from the scale and get a random colour.
			var numeric = new List<double>();
			var numericOf = new Dictionary<string, double>();
			if (gradient)
			{
				foreach (var key in groups.Keys)
				{
					double d = ExtractDouble(key);
					if (!double.IsNaN(d))
					{
						numericOf[key] = d;
						numeric.Add(d);
					}
				}
				// Needs at least two numeric values for a scale. With only one, min equals max and
				// every row would get the start colour, so random colours are used instead.
				if (numeric.Count < 2) gradient = false;
			}
			double min = gradient ? numeric.Min() : 0, max = gradient ? numeric.Max() : 0;
			// When all numeric values are equal, range is forced to 1 so the division below stays
			// finite. Every ratio then becomes 0 and all rows take the start colour.
			double range = max - min; if (range == 0) range = 1;
			var rnd = _rnd;

			var rows = new List<HeatmapItem>(groups.Count);
			foreach (var kvp in groups)
			{
				var key = kvp.Key;
				var list = kvp.Value;
				// Every group list has at least one element, because a group is created only when
				// its first element is added.
				var first = list[0];

				SolidColorBrush col;
				if (gradient && numericOf.TryGetValue(key, out var valNum))
				{
					// The ratio runs from 0 at min to 1 at max. For example, values 10, 20 and 30
					// give 0, 0.5 and 1.
					double ratio = (valNum - min) / range;
					col = GetGradientColor(ratio);
				}
				else
				{
					// Random.Next has an exclusive upper bound, so each channel falls in 50..254.
					// This keeps random colours away from near-black.
					col = new SolidColorBrush(Color.FromRgb((byte)rnd.Next(50, 255), (byte)rnd.Next(50, 255), (byte)rnd.Next(50, 255)));
				}

				rows.Add(new HeatmapItem
				{
					// Display the raw value only — the group's member elements are unchanged.
					ValueName = key,
					Count = list.Count,
					FamilyName = first.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)?.AsValueString() ?? "",
					TypeName = first.Name,
					ColorBrush = col,
				});
			}
			// One sort per build instead of OrderBy over the full element list.
			IEnumerable<HeatmapItem> ordered = gradient ? rows.OrderBy(x => ExtractDouble(x.ValueName)) : rows.OrderBy(x => NaturalSortKey(x.ValueName));
			foreach (var r in ordered)
			{
				HeatmapData.Add(r);
			}
		}

		/// <summary>Elements of the most recent heatmap scan, for commands needing the data without a re-scan.</summary>
		public List<Element> GetHeatmapElements()
		{
			// Without a cached scan, this re-reads the current category's elements. That result
			// may be empty when no category is selected.
			return _scanElements ?? GetCurrentTargetElements();
		}

		/// <summary>ElementId.Value → value string for the most recent scan — lets the Excel export map elements on large sets without a re-scan.</summary>
		public Dictionary<long, string> GetHeatmapValueMap()
		{
			// May be null when no scan is cached, or after a cancelled scan.
			return _scanValues;
		}

		private SolidColorBrush GetGradientColor(double ratio)
		{
			Color start = Colors.Blue, end = Colors.Red;
			// Matched by prefix against the GradientOptions labels. Any unmatched name falls back
			// to Blue-Red.
			if (SelectedGradient.StartsWith("Green-Red")) { start = Colors.Green; end = Colors.Red; }
			else if (SelectedGradient.StartsWith("White-Black")) { start = Colors.White; end = Colors.Black; }
			else if (SelectedGradient.StartsWith("Orange-Purple")) { start = Colors.Orange; end = Colors.Purple; }

			// A linear blend per channel. With ratio 0.5 from Blue (0,0,255) to Red (255,0,0), the
			// result is (127,0,127), because the cast truncates.
			byte r = (byte)(start.R + (end.R - start.R) * ratio);
			byte g = (byte)(start.G + (end.G - start.G) * ratio);
			byte b = (byte)(start.B + (end.B - start.B) * ratio);
			return new SolidColorBrush(Color.FromRgb(r, g, b));
		}

		private double ExtractDouble(string input)
		{
			if (string.IsNullOrEmpty(input)) return double.NaN;
			// Takes the first run of digits, dots and commas, with an optional leading minus.
			// Commas become dots, so "1,5 m" parses as 1.5. "1,234.5" becomes "1.234.5", which
			// fails to parse and yields NaN.
			var match = Regex.Match(input, @"-?[\d.,]+");
			if (match.Success)
			{
				string clean = match.Value.Replace(",", ".");
				if (double.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out double res))
				{
					return res;
				}
			}
			return double.NaN;
		}

		private string NaturalSortKey(string input)
		{
			if (string.IsNullOrEmpty(input)) return "";
			// Pads each digit run to 20 characters so that an ordinal string comparison follows
			// numeric order. For example, "A7" becomes "A00000000000000000007".
			return Regex.Replace(input, @"\d+", m => m.Value.PadLeft(20, '0'));
		}

		#endregion

		#region Commands

		// Guards applying to already-generated uniform lists.
		private bool CanRandomize(object obj) { return !IsGradient; }

		private void ExecuteApply(object obj)
		{
			// Apply work runs through the external event handler, which reads this view model and
			// its HeatmapData to do the actual model changes.
			_handler.ActiveVisualsVM = this;
			_handler.Request = StudioHandler.RequestType.ApplyHeatmap;

			// Capture colours for Re-Apply
			if (SelectedCategory != null && SelectedParameter != null && HeatmapData.Count > 0)
			{
				_lastCategoryName = SelectedCategory.Name;
				_lastParameterName = SelectedParameter.Name;
				_lastScope = SelectedScope;
				_lastColorMap.Clear();
				foreach (var item in HeatmapData)
				{
					// Keeps the first brush seen for a value if the grid somehow holds the same
					// value twice.
					if (!_lastColorMap.ContainsKey(item.ValueName))
						_lastColorMap[item.ValueName] = item.ColorBrush;
				}
				CommandManager.InvalidateRequerySuggested();
			}
		}


		private void ExecuteRandomize(object obj)
		{
			// Re-pick the gradient/random colours from the cached values — no model re-read.
			RecolorFromCache();
		}

		private void ExecuteReset(object obj)
		{
			_handler.ActiveVisualsVM = this;
			_handler.Request = StudioHandler.RequestType.ResetColor;
		}

		private void ExecuteChangeColor(object obj)
		{
			if (obj is HeatmapItem item)
			{
				var dlg = new System.Windows.Forms.ColorDialog();
				// Set initial color
				var c = item.ColorBrush.Color;
				// The alpha channel is dropped in both directions, so a chosen colour is always
				// fully opaque.
				dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
				dlg.FullOpen = true;

				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					item.ColorBrush = new SolidColorBrush(Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B));
				}
			}
		}

		public ICommand ApplyColorCommand { get; }
		public ICommand RandomizeCommand { get; }
		public ICommand ResetViewCommand { get; }
		public ICommand ChangeColorCommand { get; }

		public ICommand ReApplyCommand { get; }
		public ICommand CreateFiltersCommand { get; }
		public ICommand CreateLegendCommand { get; }

		private bool CanReApply(object obj)
		{
			return _lastColorMap != null && _lastColorMap.Count > 0;
		}

		private void ExecuteReApply(object obj)
		{
			if (_lastColorMap == null || _lastColorMap.Count == 0) return;

			// 1. Restore Scope & Category if possible
			SelectedScope = _lastScope;

			// Find just by name in current filtered list or all
			var cat = _allCategories.FirstOrDefault(c => c.Name == _lastCategoryName);
			if (cat == null)
			{
				StudioDialog.Show("VELMETIX Filter Studio",
					"Stored category not found in this scope.",
					"The category from your last coloring isn't available here. Pick a category and apply colors again.",
					DialogKind.Warning);
				return;
			}
			SelectedCategory = cat;
			var param = _allParameters.FirstOrDefault(p => p.Name == _lastParameterName);
			if (param == null)
			{
				StudioDialog.Show("VELMETIX Filter Studio",
					"Stored parameter not found.",
					"The parameter from your last coloring isn't available on this category. Pick a parameter and apply colors again.",
					DialogKind.Warning);
				return;
			}
			// Selecting the parameter regenerates HeatmapData synchronously. Stored brushes are
			// therefore applied after that rebuild, and values that were not in the stored map
			// keep their newly generated colours.
			SelectedParameter = param;

			// We update the current HeatmapData colors to match the stored color map
			foreach (var item in HeatmapData)
			{
				// Matching is by the raw value string, so a value whose text changed since the
				// last Apply keeps its new colour.
				if (_lastColorMap.ContainsKey(item.ValueName))
				{
					item.ColorBrush = _lastColorMap[item.ValueName];
				}
			}

			_handler.ActiveVisualsVM = this;
			_handler.Request = StudioHandler.RequestType.ApplyHeatmap;
		}

		// Legend name chosen in the options popup.
		public string LegendName { get; private set; }

		private void ExecuteCreateFilters(object obj)
		{
			_handler.ActiveVisualsVM = this;
			_handler.Request = StudioHandler.RequestType.CreateFiltersFromHeatmap;
		}

		private void ExecuteCreateLegend(object obj)
		{
			// One options popup: legend name and layout (split columns, rows per column, scale).
			var suggestion = "Legend - " + (SelectedParameter?.Name ?? "Colors");
			var optsWin = new LegendOptionsWindow(suggestion);
			if (optsWin.ShowDialog() != true) return; // cancelled — nothing to do

			LegendName = optsWin.LegendName;
			LegendSplit = optsWin.SplitColumns;
			LegendMaxRows = optsWin.MaxRowsPerColumn;
			LegendScale = optsWin.Scale;

			_handler.ActiveVisualsVM = this;
			_handler.Request = StudioHandler.RequestType.CreateLegend;
		}

		public List<Element> GetCurrentTargetElements()
		{
			// Returns an empty list rather than null, so callers can enumerate it without a check.
			if (SelectedCategory == null) return new List<Element>();
			return SelectionEngine.GetElementsOfCategory(_doc, _uidoc, SelectedScope, SelectedCategory);
		}

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		static readonly Random _rnd = new Random();
	}
}
