/*
 * Builds the whole window in code rather than markup. InitializeComponent creates every named
 * control, attaches each one to a handler in the rest of the partial class, and nests them into a
 * title bar, three tabs (categories, schedules, live edit), a status bar and a busy overlay. Small
 * static helpers compose the panels so each call reads like a layout tree. The nested types
 * support the same window: a handler that runs a delegate when Revit raises an external event,
 * records for overlay steps and cell edits, and a fill controller that routes spreadsheet fill
 * copies back through the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Syncfusion.Licensing;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.XlsIO;
using PelveRio;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Forms = System.Windows.Forms;
using xlsio = Syncfusion.XlsIO;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Popup = System.Windows.Controls.Primitives.Popup;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PelveRio.ParaFlow.UI
{
	public partial class ParamSyncWindow : Window
	{
		/// <summary>
		/// Applied as MinWidth and MinHeight at the start of InitializeComponent.
		/// </summary>
		private static double this_MinWidth = 860.0;

		private static double this_MinHeight = 520.0;

		/// <summary>
		/// Each entry pairs a short key with the label shown to the user for one import stage.
		/// There are five stages here, five in ExportSteps and three in ApplySteps.
		/// </summary>
		private static readonly (string key, string label)[] ImportSteps = new(string, string)[5]
		{
			ValueTuple.Create("reading", "Reading Excel"),
			ValueTuple.Create("parsing", "Parsing sheets"),
			ValueTuple.Create("applying", "Applying rows to Revit"),
			ValueTuple.Create("committing", "Committing changes"),
			ValueTuple.Create("finalizing", "Finalizing")
		};

		private static readonly (string key, string label)[] ExportSteps = new(string, string)[5]
		{
			ValueTuple.Create("preparing", "Preparing"),
			ValueTuple.Create("writing", "Writing sheets"),
			ValueTuple.Create("metadata", "Writing metadata"),
			ValueTuple.Create("saving", "Saving file"),
			ValueTuple.Create("finalizing", "Finalizing")
		};


		private static readonly (string key, string label)[] ApplySteps = new(string, string)[3]
		{
			ValueTuple.Create("la_read", "Reading edited cells"),
			ValueTuple.Create("la_write", "Writing values to Revit"),
			ValueTuple.Create("la_final", "Finalizing")
		};
		/// <summary>
		/// Reads the clipboard text and strips trailing CR/LF characters, so "12.5\r\n" is stored
		/// as "12.5". If the clipboard has no text, the field is set to null.
		/// </summary>
		private void CaptureCopyClipText()
		{
			// Clipboard calls can throw while the clipboard is held elsewhere. Any exception sets
			// the field to null rather than leaving an earlier value.
			try
			{
				_copyClipText = (Clipboard.ContainsText() ? Clipboard.GetText()?.TrimEnd('\r', '\n') : null);
			}
			catch
			{
				_copyClipText = null;
			}
		}

		/// <summary>
		/// Revit calls Execute in a valid API context when the linked external event is raised.
		/// Action must be assigned before the event is raised, and a null Action does nothing.
		/// </summary>
		private sealed class ApiActionHandler : IExternalEventHandler
		{
			public Action<UIApplication> Action;

			public void Execute(UIApplication app)
			{
				// Exceptions from the action are caught and discarded here, so no failure reaches
				// Revit or the caller.
				try
				{
					Action?.Invoke(app);
				}
				catch
				{
				}
			}

			public string GetName()
			{
				return "VELMETIX ParaFlow API Action";
			}
		}

		/// <summary>
		/// One row of the busy overlay's step list. It holds the step's key, label, state and
		/// trailing text, together with the visuals that display them.
		/// </summary>
		private class OverlayStep
		{
			public string Key { get; set; }

			public string Label { get; set; }

			public StepState State { get; set; }

			public string Trailing { get; set; }

			public Border IconBox { get; set; }

			public Path IconCheck { get; set; }

			public System.Windows.Shapes.Ellipse IconDot { get; set; }

			public TextBlock LabelText { get; set; }

			public TextBlock TrailingText { get; set; }
		}

		/// <summary>
		/// Records one cell edit as its content before (Old) and after (New), located by worksheet,
		/// row and column.
		/// </summary>
		private sealed class CellSnapshot
		{
			public IWorksheet Ws;

			public int Row;

			public int Col;

			public CellContent Old;

			public CellContent New;
		}

		/// <summary>
		/// Groups the snapshots of one edit so that many cells can be handled as a single unit.
		/// </summary>
		private sealed class EditBatch
		{
			public readonly List<CellSnapshot> Cells = new List<CellSnapshot>();
		}

		private sealed class FormulaFillSeriesController : FillSeriesController
		{
			private readonly ParamSyncWindow _owner;

			private readonly SpreadsheetGrid _grid;

			public FormulaFillSeriesController(SpreadsheetGrid grid, ParamSyncWindow owner)
				: base(grid)
			{
				_grid = grid;
				_owner = owner;
			}

			/// <summary>
			/// When an owner is present, the window's FillCopyCells decides how the fill is done.
			/// It receives a delegate that runs the spreadsheet's default copy, so it can fall back
			/// to that behavior.
			/// </summary>
			protected override void CopyCells(GridRangeInfo sourceRange, GridRangeInfo fillRange)
			{
				if (_owner != null)
				{
					_owner.FillCopyCells(_grid, sourceRange, fillRange, delegate
					{
						base.CopyCells(sourceRange, fillRange);
					});
				}
				else
				{
					base.CopyCells(sourceRange, fillRange);
				}
			}
		}

		internal Border RootShell;

		internal Border BannerBar;

		internal Button BtnMinimize;

		internal Button BtnMaximize;

		internal Button BtnClose;

		internal TabControl MainTabs;

		internal ComboBox ProfileCombo;

		internal ToggleButton BtnPresetsActions;

		internal Popup PresetsPopup;

		internal Button LinkBarShowChip;

		internal Button BtnRefreshCategories;

		internal RadioButton RbSelection;

		internal RadioButton RbActiveView;

		internal RadioButton RbWholeModel;

		internal Border LinkBar;

		internal Border LinkStatusDot;

		internal TextBlock LinkIcon;

		internal TextBlock LinkFileLabel;

		internal ToggleButton ChkAutoSync;

		internal Button BtnLinkSync;

		internal Button BtnLinkOpen;

		internal Button BtnLinkRefresh;

		internal Button BtnLinkPick;

		internal Button BtnLinkReloadFrom;

		internal Button BtnLinkUnlink;

		internal Button BtnLinkHide;

		internal GroupBox GbCategories;

		internal TextBox CategorySearch;

		internal CheckBox CbShowSelectedOnlyCategories;

		internal ListBox CategoryList;

		internal GroupBox GbSourcePool;

		internal ComboBox ParamFilter;

		internal CheckBox CbOnlyEditable;

		internal TextBox ParamSearch;

		internal ListBox AvailableParams;

		internal Button BtnAdd;

		internal Button BtnRemove;

		internal GroupBox GbActiveFields;

		internal TextBox SelectedSearch;

		internal ListBox SelectedParams;

		internal Button BtnOpenLiveEditFromCategories;

		internal Button BtnMoveTop;

		internal Button BtnMoveUp;

		internal Button BtnMoveDown;

		internal Button BtnMoveBottom;

		internal TextBlock TxtParamHint;

		internal Button BtnResetParaFlowCat;

		internal ToggleButton ChkOpenExcelAfterExport;

		internal ToggleButton ChkCleanExport;

		internal Button BtnExport;

		internal Button BtnImport;

		internal TabItem TabSchedules;

		internal GroupBox GbSchedules;

		internal TextBox TxtScheduleSearch;

		internal CheckBox CbShowSelectedOnlySchedules;

		internal Button BtnRefreshSchedules;

		internal ListBox ListSchedules;

		internal Border SchedLinkBar;

		internal Ellipse SchedLinkStatusDot;

		internal TextBlock SchedLinkStatusLabel;

		internal CheckBox SchedChkAutoSync;

		internal Button SchedBtnLinkSync;

		internal Button SchedBtnLinkPick;

		internal Button SchedBtnLinkOpen;

		internal Button SchedBtnLinkUnlink;

		internal TextBlock TxtSummaryTitle;

		internal TextBlock TxtSummarySubtitle;

		internal TextBlock TxtChipSelectedCount;

		internal TextBlock TxtChipTotalFields;

		internal GroupBox GbScheduleFields;

		internal Button BtnOpenLiveEditFromSchedules;

		internal ListBox ListScheduleFields;

		internal StackPanel TxtFieldsPlaceholder;

		internal TextBlock TxtScheduleHint;

		internal Button BtnResetParaFlowSch;

		internal ToggleButton ChkOpenExcelSchedule;

		internal ToggleButton ChkCleanExportSchedule;

		internal Button BtnExportSchedule;

		internal TabItem TabLiveEdit;

		internal Border LiveEditEmptyState;

		internal Border LinkedProfilesSection;

		internal TextBlock LinkedProfilesEmptyHint;

		internal ItemsControl LinkedProfilesList;

		internal Grid LiveEditDataState;

		internal TextBlock LiveEditSheetTitle;

		internal Button BtnCloseLiveEditSheet;

		internal TextBox LiveEditMathOperand;

		internal Button BtnMathRound;

		internal Button BtnMathAdd;

		internal Button BtnMathSub;

		internal Button BtnMathMul;

		internal Border LiveEditAggChip;

		internal TextBlock LiveEditSelectionAgg;

		internal TextBlock LiveEditRowCount;

		internal Border LiveEditDirtyChip;

		internal TextBlock LiveEditDirtyCount;

		internal SfSpreadsheet LiveEditGrid;

		internal TextBlock LiveEditFooterHint;

		internal Button BtnUndo;

		internal Button BtnRedo;

		internal Button BtnLiveEditRefresh;

		internal Button BtnLiveEditApply;

		internal TextBlock StatusText;

		internal StackPanel ProgressHost;

		internal TextBlock ProgressText;

		internal ProgressBar ProgressBarOp;

		internal Grid BusyOverlay;

		internal TextBlock OverlayEyebrow;

		internal TextBlock OverlayTitle;

		internal StackPanel OverlaySteps;

		internal Border OverlayTrack;

		internal Border OverlayFill;

		internal TextBlock OverlaySubText;

		internal TextBlock OverlayPercent;

		/// <summary>
		/// Controls are created and stored in their fields before they are nested into parents, so
		/// every field is set by the time Content is assigned. LiveEditDataState shares a grid cell
		/// with LiveEditEmptyState and starts collapsed. TxtFieldsPlaceholder likewise overlaps
		/// ListScheduleFields in one cell. BusyOverlay is added to the root grid last, so it draws
		/// above the tabs, and it starts collapsed. The presets popup's IsOpen is bound two-way to
		/// the toggle's IsChecked, so each one follows the other. Both Reset buttons use
		/// BtnResetParaFlow_Click.
		/// </summary>
		public void InitializeComponent()
		{
			MinWidth = this_MinWidth;
			MinHeight = this_MinHeight;
			Loaded += Window_Loaded;
			StateChanged += Window_StateChanged;

			// Title bar
			BtnMinimize = NewButton("_", BtnMinimize_Click);
			BtnMaximize = NewButton("[ ]", BtnMaximize_Click);
			BtnClose = NewButton("X", BtnClose_Click);
			StackPanel windowButtons = StackOf(Orientation.Horizontal, BtnMinimize, BtnMaximize, BtnClose);
			windowButtons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
			BannerBar = new Border { Child = windowButtons };
			BannerBar.MouseLeftButtonDown += TitleBar_MouseDown;

			// Categories tab: profiles and scope
			ProfileCombo = new ComboBox { MinWidth = 200.0 };
			ProfileCombo.SelectionChanged += ProfileCombo_SelectionChanged;
			BtnPresetsActions = new ToggleButton { Content = "..." };
			PresetsPopup = new Popup
			{
				PlacementTarget = BtnPresetsActions,
				StaysOpen = false,
				Child = new Border
				{
					Background = SystemColors.WindowBrush,
					Child = StackOf(Orientation.Vertical,
						NewButton("Save", BtnSaveProfile_Click),
						NewButton("Save as...", BtnSaveAsProfile_Click),
						NewButton("Import...", BtnImportProfile_Click),
						NewButton("Rename...", BtnRenameProfile_Click),
						NewButton("Delete", BtnDeleteProfile_Click))
				}
			};
			PresetsPopup.SetBinding(Popup.IsOpenProperty, new Binding("IsChecked") { Source = BtnPresetsActions, Mode = BindingMode.TwoWay });
			LinkBarShowChip = NewButton("Link", BtnLinkShow_Click);
			BtnRefreshCategories = NewButton("Refresh", BtnRefreshCategories_Click);
			RbSelection = new RadioButton { Content = "Selection" };
			RbSelection.Checked += Scope_Checked;
			RbActiveView = new RadioButton { Content = "Active view" };
			RbActiveView.Checked += Scope_Checked;
			RbWholeModel = new RadioButton { Content = "Whole model" };
			RbWholeModel.Checked += Scope_Checked;
			UIElement profileBar = DockPanelOf(
				DockTo(StackOf(Orientation.Horizontal, LinkBarShowChip, BtnRefreshCategories, RbSelection, RbActiveView, RbWholeModel), Dock.Right),
				StackOf(Orientation.Horizontal, ProfileCombo, BtnPresetsActions, PresetsPopup));

			// Categories tab: linked workbook bar
			LinkStatusDot = new Border { Width = 8.0, Height = 8.0, CornerRadius = new CornerRadius(4.0) };
			LinkIcon = new TextBlock();
			LinkFileLabel = new TextBlock();
			ChkAutoSync = new ToggleButton { Content = "Auto sync" };
			ChkAutoSync.Click += ChkAutoSync_Click;
			BtnLinkSync = NewButton("Sync", BtnLinkSync_Click);
			BtnLinkOpen = NewButton("Open", BtnLinkOpen_Click);
			BtnLinkRefresh = NewButton("Refresh", BtnLinkRefresh_Click);
			BtnLinkPick = NewButton("Pick...", BtnLinkPick_Click);
			BtnLinkReloadFrom = NewButton("Reload from...", BtnLinkReloadFrom_Click);
			BtnLinkUnlink = NewButton("Unlink", BtnLinkUnlink_Click);
			BtnLinkHide = NewButton("Hide", BtnLinkHide_Click);
			LinkBar = new Border
			{
				Child = StackOf(Orientation.Horizontal, LinkStatusDot, LinkIcon, LinkFileLabel, ChkAutoSync, BtnLinkSync, BtnLinkOpen, BtnLinkRefresh, BtnLinkPick, BtnLinkReloadFrom, BtnLinkUnlink, BtnLinkHide)
			};

			// Categories tab: categories
			CategorySearch = new TextBox();
			CategorySearch.TextChanged += CategorySearch_TextChanged;
			CbShowSelectedOnlyCategories = new CheckBox { Content = "Show selected only" };
			CbShowSelectedOnlyCategories.Click += CbShowSelectedOnlyCategories_Click;
			CategoryList = new ListBox { ItemTemplate = ItemTemplateOf(typeof(CheckBox), CategoryCheckBox_Click) };
			GbCategories = new GroupBox
			{
				Header = "Categories",
				Content = DockPanelOf(DockTo(CategorySearch, Dock.Top), DockTo(CbShowSelectedOnlyCategories, Dock.Top), CategoryList)
			};

			// Categories tab: available parameters
			ParamFilter = new ComboBox();
			ParamFilter.SelectionChanged += ParamFilter_SelectionChanged;
			CbOnlyEditable = new CheckBox { Content = "Only editable" };
			CbOnlyEditable.Click += CbOnlyEditable_Click;
			ParamSearch = new TextBox();
			ParamSearch.TextChanged += ParamSearch_TextChanged;
			AvailableParams = new ListBox();
			AvailableParams.MouseDoubleClick += AvailableParams_MouseDoubleClick;
			GbSourcePool = new GroupBox
			{
				Header = "Parameters",
				Content = DockPanelOf(DockTo(ParamFilter, Dock.Top), DockTo(CbOnlyEditable, Dock.Top), DockTo(ParamSearch, Dock.Top), AvailableParams)
			};

			BtnAdd = NewButton(">", BtnAdd_Click);
			BtnRemove = NewButton("<", BtnRemove_Click);
			StackPanel transferButtons = StackOf(Orientation.Vertical, BtnAdd, BtnRemove);
			transferButtons.VerticalAlignment = System.Windows.VerticalAlignment.Center;

			// Categories tab: active fields
			SelectedSearch = new TextBox();
			SelectedSearch.TextChanged += SelectedSearch_TextChanged;
			SelectedParams = new ListBox();
			SelectedParams.MouseDoubleClick += SelectedParams_MouseDoubleClick;
			BtnOpenLiveEditFromCategories = NewButton("Live edit", BtnOpenLiveEditFromCategories_Click);
			BtnMoveTop = NewButton("Top", BtnMoveTop_Click);
			BtnMoveUp = NewButton("Up", BtnMoveUp_Click);
			BtnMoveDown = NewButton("Down", BtnMoveDown_Click);
			BtnMoveBottom = NewButton("Bottom", BtnMoveBottom_Click);
			GbActiveFields = new GroupBox
			{
				Header = "Active fields",
				Content = DockPanelOf(
					DockTo(SelectedSearch, Dock.Top),
					DockTo(StackOf(Orientation.Horizontal, BtnOpenLiveEditFromCategories, BtnMoveTop, BtnMoveUp, BtnMoveDown, BtnMoveBottom), Dock.Bottom),
					SelectedParams)
			};

			// Categories tab: footer
			TxtParamHint = new TextBlock();
			BtnResetParaFlowCat = NewButton("Reset", BtnResetParaFlow_Click);
			ChkOpenExcelAfterExport = new ToggleButton { Content = "Open Excel" };
			ChkCleanExport = new ToggleButton { Content = "Clean export" };
			BtnExport = NewButton("Export", BtnExport_Click);
			BtnImport = NewButton("Import", BtnImport_Click);
			UIElement categoriesFooter = DockPanelOf(
				DockTo(StackOf(Orientation.Horizontal, BtnResetParaFlowCat, ChkOpenExcelAfterExport, ChkCleanExport, BtnExport, BtnImport), Dock.Right),
				TxtParamHint);

			TabItem tabCategories = new TabItem
			{
				Header = "Categories",
				Content = DockPanelOf(
					DockTo(profileBar, Dock.Top),
					DockTo(LinkBar, Dock.Top),
					DockTo(categoriesFooter, Dock.Bottom),
					ColumnsOf(GbCategories, GbSourcePool, transferButtons, GbActiveFields))
			};

			// Schedules tab: schedule list
			TxtScheduleSearch = new TextBox();
			TxtScheduleSearch.TextChanged += TxtScheduleSearch_TextChanged;
			CbShowSelectedOnlySchedules = new CheckBox { Content = "Show selected only" };
			CbShowSelectedOnlySchedules.Click += CbShowSelectedOnlySchedules_Click;
			BtnRefreshSchedules = NewButton("Refresh", BtnRefreshSchedules_Click);
			ListSchedules = new ListBox { ItemTemplate = ItemTemplateOf(typeof(CheckBox), ScheduleCheckBox_Click) };
			ListSchedules.SelectionChanged += ListSchedules_SelectionChanged;
			GbSchedules = new GroupBox
			{
				Header = "Schedules",
				Content = DockPanelOf(
					DockTo(TxtScheduleSearch, Dock.Top),
					DockTo(StackOf(Orientation.Horizontal,
						NewButton("All", BtnScheduleSelectAll_Click),
						NewButton("None", BtnScheduleSelectNone_Click),
						CbShowSelectedOnlySchedules,
						BtnRefreshSchedules), Dock.Top),
					ListSchedules)
			};

			// Schedules tab: linked workbook bar
			SchedLinkStatusDot = new Ellipse { Width = 8.0, Height = 8.0 };
			SchedLinkStatusLabel = new TextBlock();
			SchedChkAutoSync = new CheckBox { Content = "Auto sync" };
			SchedChkAutoSync.Click += SchedChkAutoSync_Click;
			SchedBtnLinkSync = NewButton("Sync", SchedBtnLinkSync_Click);
			SchedBtnLinkPick = NewButton("Pick...", SchedBtnLinkPick_Click);
			SchedBtnLinkOpen = NewButton("Open", SchedBtnLinkOpen_Click);
			SchedBtnLinkUnlink = NewButton("Unlink", SchedBtnLinkUnlink_Click);
			SchedLinkBar = new Border
			{
				Child = StackOf(Orientation.Horizontal, SchedLinkStatusDot, SchedLinkStatusLabel, SchedChkAutoSync, SchedBtnLinkSync, SchedBtnLinkPick, SchedBtnLinkOpen, SchedBtnLinkUnlink)
			};

			// Schedules tab: summary and fields
			TxtSummaryTitle = new TextBlock();
			TxtSummarySubtitle = new TextBlock();
			TxtChipSelectedCount = new TextBlock();
			TxtChipTotalFields = new TextBlock();
			UIElement summary = StackOf(Orientation.Vertical, TxtSummaryTitle, TxtSummarySubtitle, StackOf(Orientation.Horizontal, TxtChipSelectedCount, TxtChipTotalFields));
			BtnOpenLiveEditFromSchedules = NewButton("Live edit", BtnOpenLiveEditFromSchedules_Click);
			ListScheduleFields = new ListBox();
			TxtFieldsPlaceholder = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
			Grid fieldsArea = new Grid();
			fieldsArea.Children.Add(ListScheduleFields);
			fieldsArea.Children.Add(TxtFieldsPlaceholder);
			GbScheduleFields = new GroupBox
			{
				Header = "Fields",
				Content = DockPanelOf(DockTo(BtnOpenLiveEditFromSchedules, Dock.Top), fieldsArea)
			};

			// Schedules tab: footer
			TxtScheduleHint = new TextBlock();
			BtnResetParaFlowSch = NewButton("Reset", BtnResetParaFlow_Click);
			ChkOpenExcelSchedule = new ToggleButton { Content = "Open Excel" };
			ChkCleanExportSchedule = new ToggleButton { Content = "Clean export" };
			BtnExportSchedule = NewButton("Export", BtnExportSchedule_Click);
			UIElement schedulesFooter = DockPanelOf(
				DockTo(StackOf(Orientation.Horizontal, BtnResetParaFlowSch, ChkOpenExcelSchedule, ChkCleanExportSchedule, BtnExportSchedule, NewButton("Import", BtnImportSchedule_Click)), Dock.Right),
				TxtScheduleHint);

			TabSchedules = new TabItem
			{
				Header = "Schedules",
				Content = DockPanelOf(
					DockTo(schedulesFooter, Dock.Bottom),
					ColumnsOf(GbSchedules, DockPanelOf(DockTo(SchedLinkBar, Dock.Top), DockTo(summary, Dock.Top), GbScheduleFields)))
			};

			// Live edit tab: empty state
			LinkedProfilesEmptyHint = new TextBlock();
			LinkedProfilesList = new ItemsControl { ItemTemplate = ItemTemplateOf(typeof(Button), OpenLinkedProfile_Click) };
			LinkedProfilesSection = new Border { Child = StackOf(Orientation.Vertical, LinkedProfilesEmptyHint, LinkedProfilesList) };
			LiveEditEmptyState = new Border
			{
				Child = StackOf(Orientation.Vertical,
					StackOf(Orientation.Horizontal,
						NewButton("Categories", BtnLiveEditGoToCategories_Click),
						NewButton("Schedules", BtnLiveEditGoToSchedules_Click)),
					LinkedProfilesSection)
			};

			// Live edit tab: sheet header and toolbar
			LiveEditSheetTitle = new TextBlock();
			BtnCloseLiveEditSheet = NewButton("Close", BtnCloseLiveEditSheet_Click);
			LiveEditMathOperand = new TextBox { MinWidth = 60.0 };
			BtnMathRound = NewButton("Round", BtnMathRound_Click);
			BtnMathAdd = NewButton("+", BtnMathAdd_Click);
			BtnMathSub = NewButton("-", BtnMathSub_Click);
			BtnMathMul = NewButton("*", BtnMathMul_Click);
			LiveEditSelectionAgg = new TextBlock();
			LiveEditAggChip = new Border { Child = LiveEditSelectionAgg };
			LiveEditRowCount = new TextBlock();
			LiveEditDirtyCount = new TextBlock();
			LiveEditDirtyChip = new Border { Child = LiveEditDirtyCount };
			UIElement sheetHeader = DockPanelOf(DockTo(BtnCloseLiveEditSheet, Dock.Right), LiveEditSheetTitle);
			UIElement sheetToolbar = StackOf(Orientation.Horizontal, LiveEditMathOperand, BtnMathRound, BtnMathAdd, BtnMathSub, BtnMathMul, LiveEditAggChip, LiveEditRowCount, LiveEditDirtyChip);

			// Live edit tab: grid and footer
			LiveEditGrid = new SfSpreadsheet();
			LiveEditFooterHint = new TextBlock();
			BtnUndo = NewButton("Undo", BtnUndo_Click);
			BtnRedo = NewButton("Redo", BtnRedo_Click);
			BtnLiveEditRefresh = NewButton("Refresh", LiveEditRefresh_Click);
			BtnLiveEditApply = NewButton("Apply", LiveEditApply_Click);
			UIElement sheetFooter = DockPanelOf(
				DockTo(StackOf(Orientation.Horizontal,
					NewButton("Select", BtnSelectInRevit_Click),
					NewButton("Isolate", BtnIsolateInRevit_Click),
					NewButton("Show", BtnShowInRevit_Click),
					BtnUndo,
					BtnRedo,
					BtnLiveEditRefresh,
					NewButton("Reset", LiveEditReset_Click),
					BtnLiveEditApply), Dock.Right),
				LiveEditFooterHint);
			LiveEditDataState = new Grid { Visibility = System.Windows.Visibility.Collapsed };
			LiveEditDataState.Children.Add(DockPanelOf(DockTo(sheetHeader, Dock.Top), DockTo(sheetToolbar, Dock.Top), DockTo(sheetFooter, Dock.Bottom), LiveEditGrid));

			Grid liveEditHost = new Grid();
			liveEditHost.Children.Add(LiveEditEmptyState);
			liveEditHost.Children.Add(LiveEditDataState);
			TabLiveEdit = new TabItem { Header = "Live edit", Content = liveEditHost };

			MainTabs = new TabControl();
			MainTabs.Items.Add(tabCategories);
			MainTabs.Items.Add(TabSchedules);
			MainTabs.Items.Add(TabLiveEdit);

			// Status bar
			StatusText = new TextBlock();
			ProgressText = new TextBlock();
			ProgressBarOp = new ProgressBar { Width = 160.0 };
			ProgressHost = StackOf(Orientation.Horizontal, ProgressText, ProgressBarOp);
			UIElement statusBar = DockPanelOf(DockTo(ProgressHost, Dock.Right), StatusText);

			// Busy overlay
			OverlayEyebrow = new TextBlock();
			OverlayTitle = new TextBlock();
			OverlaySteps = new StackPanel();
			OverlayFill = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
			OverlayTrack = new Border { Height = 6.0, Child = OverlayFill };
			OverlaySubText = new TextBlock();
			OverlayPercent = new TextBlock();
			Border overlayCard = new Border
			{
				Background = SystemColors.WindowBrush,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Child = StackOf(Orientation.Vertical, OverlayEyebrow, OverlayTitle, OverlaySteps, OverlayTrack,
					DockPanelOf(DockTo(OverlayPercent, Dock.Right), OverlaySubText))
			};
			BusyOverlay = new Grid
			{
				Visibility = System.Windows.Visibility.Collapsed,
				Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0))
			};
			BusyOverlay.Children.Add(overlayCard);

			Grid rootGrid = new Grid();
			rootGrid.Children.Add(DockPanelOf(DockTo(BannerBar, Dock.Top), DockTo(statusBar, Dock.Bottom), MainTabs));
			rootGrid.Children.Add(BusyOverlay);
			RootShell = new Border { Child = rootGrid };
			Content = RootShell;
		}

		private static Button NewButton(object content, RoutedEventHandler click)
		{
			// Attaches the handler before returning, so callers can nest the button inline.
			Button button = new Button { Content = content };
			button.Click += click;
			return button;
		}

		private static StackPanel StackOf(Orientation orientation, params UIElement[] children)
		{
			StackPanel panel = new StackPanel { Orientation = orientation };
			// Children are added in argument order, which is their on-screen order.
			foreach (UIElement child in children)
			{
				panel.Children.Add(child);
			}
			return panel;
		}

		private static UIElement DockTo(UIElement element, Dock dock)
		{
			// Sets the Dock attached property and returns the same element, so it can be wrapped
			// inline. The setting only has effect once the element is placed in a DockPanel.
			DockPanel.SetDock(element, dock);
			return element;
		}

		private static DockPanel DockPanelOf(params UIElement[] children)
		{
			// With LastChildFill set, the last argument takes the remaining space, so docked
			// children must come first. For example, DockPanelOf(DockTo(a, Top), DockTo(b,
			// Bottom), c) puts c in the middle.
			DockPanel panel = new DockPanel { LastChildFill = true };
			foreach (UIElement child in children)
			{
				panel.Children.Add(child);
			}
			return panel;
		}

		private static Grid ColumnsOf(params UIElement[] children)
		{
			Grid grid = new Grid();
			for (int i = 0; i < children.Length; i++)
			{
				// A StackPanel child gets an Auto column sized to its content, and every other
				// child gets one star. For the categories tab, the three group boxes each get a
				// third of the width left after the transfer buttons.
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = children[i] is StackPanel ? GridLength.Auto : new GridLength(1.0, GridUnitType.Star)
				});
				Grid.SetColumn(children[i], i);
				grid.Children.Add(children[i]);
			}
			return grid;
		}

		private static DataTemplate ItemTemplateOf(Type controlType, RoutedEventHandler click)
		{
			FrameworkElementFactory factory = new FrameworkElementFactory(controlType);
			// A Binding with no path binds Content to the item itself.
			factory.SetBinding(ContentControl.ContentProperty, new Binding());
			// Click is attached as the routed ButtonBase.ClickEvent, so the same code works for
			// both CheckBox and Button templates.
			factory.AddHandler(ButtonBase.ClickEvent, click);
			return new DataTemplate { VisualTree = factory };
		}

	}
}
