/*
 * Collects the options for a formwork run in a WPF window over a Revit document. The options are
 * target categories shown as checkbox chips, a writable Area-type parameter to write into, an
 * optional material, DirectShape and concrete-only flags, and a scope of either the active view or
 * hand-picked elements. Area parameter names come from the project's parameter bindings and from
 * sample elements, and two view models feed them to the combo boxes. Creating a parameter and
 * picking elements go through ExternalEvent handlers, whose callbacks return through the
 * Dispatcher to refresh the lists, the busy state and the pick status. On OK the choices are
 * validated, copied into the public properties and saved as settings, then the window closes and
 * Confirmed fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Commands.Formwork.FaceArea;

namespace PelveRio.Commands.Formwork
{
    public partial class FormworkOptionsWindow : Window
    {
        /// <summary>
        /// ActiveView runs on the view's elements; Selection depends on _pickedIds, and OK refuses
        /// Selection while that list is empty.
        /// </summary>
        public enum ScopeMode { ActiveView, Selection }

        /// <summary>
        /// Assigned in BtnOk_Click once an area parameter has been chosen, before the category
        /// check, so read it only after Confirmed has fired.
        /// </summary>
        public IList<BuiltInCategory> SelectedCategories { get; private set; }
        public string SelectedAreaParamName { get; private set; }
        /// <summary>
        /// Stays InvalidElementId when no material is selected at OK time.
        /// </summary>
        public ElementId SelectedMaterialId { get; private set; } = ElementId.InvalidElementId;
        public bool CreateDirectShapes { get; private set; }
        /// <summary>
        /// Overwritten from ChkSkipNonConcrete in BtnOk_Click; the true default only applies if OK
        /// never runs.
        /// </summary>
        public bool SkipNonConcrete { get; private set; } = true;
        public ScopeMode Scope => _scopeMode;
        /// <summary>
        /// Returns a fresh copy on each read, so callers cannot change the window's own list.
        /// </summary>
        public IList<ElementId> PickedElementIds => _pickedIds.ToList();
        /// <summary>
        /// Raised only at the end of BtnOk_Click, after every check has passed and the window has
        /// closed; Close and Cancel never raise it.
        /// </summary>
        public event Action Confirmed;

        /// <summary>
        /// The same list instance is passed to _areaVm, and ReloadAreaParams refills it in place
        /// because the field is readonly.
        /// </summary>
        private readonly List<string> _allAreaParams;
        private readonly List<Material> _allMaterials;
        private readonly Document _doc;
        private readonly View _view;

        /// <summary>
        /// Both stay null until WirePickerEvent is called, and until then the Pick and Add-more
        /// handlers return without doing anything.
        /// </summary>
        private FormworkPickerEventHandler _pickerHandler;
        private ExternalEvent              _pickerEvent;

        // Area-parameter creation through an ExternalEvent
        private readonly FormworkAreaParamVM _areaVm = new FormworkAreaParamVM();
        private readonly FormworkMaterialVM _materialVm = new FormworkMaterialVM();
        private readonly FormworkParamCreateEventHandler _createHandler = new FormworkParamCreateEventHandler();
        private ExternalEvent _createEvent;
        /// <summary>
        /// Blocks a second Create click while a raised request is still pending; OnFinished clears
        /// it through SetCreateBusy.
        /// </summary>
        private bool _createInFlight;
        private const string AreaParamEmptyMessage =
            "No writable Area-type parameter is bound to the target categories — click Create to add one.";

        private ScopeMode _scopeMode = ScopeMode.ActiveView;
        private readonly List<ElementId> _pickedIds = new List<ElementId>();

        /// <summary>
        /// Fills the material and area-parameter lists before restoring saved settings, so the
        /// restored names can be matched against entries that already exist.
        /// </summary>
        public FormworkOptionsWindow(Document doc, View activeView)
        {
            InitializeComponent();

            _doc  = doc;
            _view = activeView;

            // Reading the view name is allowed to fail silently; the fallback text covers a null
            // view.
            try { TxtActiveViewDetail.Text = activeView?.Name ?? "the active view"; } catch { }

            CmbAreaParam.DataContext = _areaVm;
            CmbMaterial.DataContext = _materialVm;

            // Materials are sorted by name using a case-insensitive, current-culture comparison
            // before they are handed to the material view model.
            _allMaterials = new FilteredElementCollector(doc)
                               .OfClass(typeof(Material))
                               .Cast<Material>()
                               .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                               .ToList();
            _materialVm.SetMaterials(_allMaterials, "No materials found in the project.");

            _allAreaParams = CollectWritableAreaParamNames(doc);
            _areaVm.SetParameters(_allAreaParams, AreaParamEmptyMessage);

            // Wire the create handler; build the ExternalEvent. If the host can't
            // create an event, hide the button rather than leaving a dead control.
            try
            {
                // After a successful create, the list is re-enumerated and the new name is
                // selected; only then is the info dialog queued.
                _createHandler.OnCreated  = (name, msg) =>
                {
                    ReloadAreaParams(name);
                    PostInfo("Area parameter ready", msg);
                };
                _createHandler.OnFailed   = (main, details) => PostError(main, details);
                // OnFinished is the only path that re-enables the Create button after a click has
                // set the busy state.
                _createHandler.OnFinished = () => SetCreateBusy(false);
                // If ExternalEvent.Create throws, _createEvent stays null and the click handler
                // returns early even if hiding the button also fails.
                _createEvent = ExternalEvent.Create(_createHandler);
            }
            catch
            {
                try { BtnCreateAreaParam.Visibility = System.Windows.Visibility.Collapsed; } catch { }
            }

            // Settings must be applied after both view models are filled, because SelectByValue
            // and SelectByName look up entries that are already loaded.
            var saved = FormworkSettings.Load();
            ApplySettings(saved);

            // Syncs the count label, scope styling and filter text with the checkbox states that
            // ApplySettings just set.
            UpdateSelectedCount();
            UpdateScopeUI();
            UpdatePickFilterText();
        }

        /// <summary>
        /// Hooks OnPickerCompleted into the handler so that pick results come back to this window;
        /// pass null to leave the picker unwired.
        /// </summary>
        public void WirePickerEvent(FormworkPickerEventHandler handler, ExternalEvent exEvent)
        {
            _pickerHandler = handler;
            _pickerEvent   = exEvent;
            if (_pickerHandler != null)
                _pickerHandler.OnCompleted = OnPickerCompleted;
        }

        private void BtnCreateAreaParam_Click(object sender, RoutedEventArgs e)
        {
            if (_createInFlight) return;
            if (_createEvent == null) return;

            // If the document can't be queried, the dialog is told this is a project document.
            bool isFamilyDoc = false;
            try { isFamilyDoc = _doc != null && _doc.IsFamilyDocument; } catch { }

            string name = FaceAreaCreateParamDialog.Show(this, "FW_FormworkArea",
                isFamilyDoc,
                "Walls, Floors, Structural Framing, Structural Columns, Structural Foundations, Stairs, Ramps and Generic Models - every category Formwork can target, plus the DirectShapes it creates.",
                "Follows the project's Area unit — set it under Manage > Project Units.",
                FormworkParamCreator.ValidateName,
                "Formwork needs a writable Area parameter to write the calculated contact areas into.");
            if (name == null) return;   // user cancelled

            // Busy is set and ParamName assigned before Raise, because the handler reads ParamName
            // when Revit later runs the event.
            SetCreateBusy(true);
            _createHandler.ParamName = name;
            _createEvent.Raise();
        }

        // Re-enumerates writable Area params, optionally selecting one by name.
        private void ReloadAreaParams(string preferred)
        {
            // Invoke runs the body synchronously on the window's thread, whichever thread the
            // handler callback arrives on, so the list and view model are only touched there.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    var names = CollectWritableAreaParamNames(_doc);
                    _allAreaParams.Clear();
                    _allAreaParams.AddRange(names);
                    _areaVm.SetParameters(_allAreaParams, AreaParamEmptyMessage);

                    if (!string.IsNullOrWhiteSpace(preferred))
                    {
                        // Matching ignores case, so a name entered in the create dialog still
                        // selects the collected entry when only its casing differs.
                        var match = _allAreaParams.FirstOrDefault(p =>
                            string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase));
                        if (match != null) _areaVm.SelectByValue(match);
                    }
                }
                catch { }
            });
        }

        private void SetCreateBusy(bool busy)
        {
            // The flag and the button state change together on the UI thread, which keeps the
            // guard in BtnCreateAreaParam_Click consistent with what the user sees.
            Dispatcher.Invoke(() =>
            {
                _createInFlight = busy;
                if (BtnCreateAreaParam != null) BtnCreateAreaParam.IsEnabled = !busy;
            });
        }

        private void PostDialog(string title, string message, FormworkConfirmDialog.DialogIcon icon)
        {
            // BeginInvoke at Background priority queues the dialog instead of showing it inline,
            // so the calling handler callback returns first. The dialog is parented to this
            // window's owner handle.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    FormworkConfirmDialog.Show(title, message ?? string.Empty, "OK",
                        "VELMETIX Tools — Formwork", icon,
                        new WindowInteropHelper(this).Owner);
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PostInfo(string title, string message)
        {
            PostDialog(title, message, FormworkConfirmDialog.DialogIcon.Success);
        }

        private void PostError(string title, string message)
        {
            PostDialog(title, message, FormworkConfirmDialog.DialogIcon.Warning);
        }

        /// <summary>
        /// Empty or missing saved categories count as "nothing saved": Walls, Floors, Framing and
        /// Columns are then checked and the other four are cleared. For example, saved
        /// ["Floors","Stairs"] checks only Floors and Stairs.
        /// </summary>
        private void ApplySettings(FormworkSettings s)
        {
            // Categories — apply saved selection, or fall back to the same defaults
            // the XAML starts with (Walls/Floors/Framing/Columns).
            var defaultKeys = new HashSet<string> { "ChkWalls", "ChkFloors", "ChkFraming", "ChkColumns" };
            bool hasSaved = s != null && s.Categories != null && s.Categories.Count > 0;
            SetChipChecked(ChkWalls,         hasSaved ? s.Categories.Contains("Walls")         : defaultKeys.Contains("ChkWalls"));
            SetChipChecked(ChkFloors,        hasSaved ? s.Categories.Contains("Floors")        : defaultKeys.Contains("ChkFloors"));
            SetChipChecked(ChkFraming,       hasSaved ? s.Categories.Contains("Framing")       : defaultKeys.Contains("ChkFraming"));
            SetChipChecked(ChkColumns,       hasSaved ? s.Categories.Contains("Columns")       : defaultKeys.Contains("ChkColumns"));
            SetChipChecked(ChkFoundations,   hasSaved && s.Categories.Contains("Foundations"));
            SetChipChecked(ChkStairs,        hasSaved && s.Categories.Contains("Stairs"));
            SetChipChecked(ChkRamps,         hasSaved && s.Categories.Contains("Ramps"));
            SetChipChecked(ChkGenericModels, hasSaved && s.Categories.Contains("GenericModels"));

            // Area param — restore last choice if still present
            if (s != null && !string.IsNullOrWhiteSpace(s.AreaParamName))
                _areaVm.SelectByValue(s.AreaParamName);

            // Material — restore last choice by name
            if (s != null && !string.IsNullOrWhiteSpace(s.MaterialName))
                _materialVm.SelectByName(s.MaterialName);

            // With no saved settings, DirectShape creation starts unchecked.
            ChkCreateDS.IsChecked       = s != null && s.CreateDirectShapes;

            // SkipNonConcrete — optional FormworkSettings member; default true.
            bool skip = true;
            try
            {
                if (s != null)
                {
                    // The property is looked up by name at run time. If it is missing or not a
                    // bool, skip stays true, and any exception from the getter is swallowed.
                    var prop = s.GetType().GetProperty("SkipNonConcrete");
                    if (prop != null && prop.PropertyType == typeof(bool)) skip = (bool)prop.GetValue(s);
                }
            }
            catch { }
            ChkSkipNonConcrete.IsChecked = skip;
        }

        private static void SetChipChecked(CheckBox cb, bool isChecked)
        {
            if (cb != null) cb.IsChecked = isChecked;
        }

        /// <summary>
        /// Writes the same key strings that ApplySettings reads back. Any failure, including one
        /// from Save, is swallowed, so OK still closes the window.
        /// </summary>
        private void PersistSettings()
        {
            try
            {
                var s = new FormworkSettings
                {
                    Categories         = CheckedCategoryKeys(),
                    AreaParamName      = _areaVm.SelectedParam,
                    MaterialName       = _materialVm.SelectedMaterial?.Name,
                    CreateDirectShapes = ChkCreateDS.IsChecked.GetValueOrDefault()
                };

                // SkipNonConcrete — optional FormworkSettings member.
                try
                {
                    var prop = s.GetType().GetProperty("SkipNonConcrete");
                    // CanWrite is checked as well, so a read-only SkipNonConcrete property is left
                    // alone rather than throwing.
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                        prop.SetValue(s, ChkSkipNonConcrete.IsChecked.GetValueOrDefault());
                }
                catch { }

                s.Save();
            }
            catch { }
        }

        /// <summary>
        /// Produces the settings keys in a fixed chip order; the count label, the pick filter text
        /// and the button states all depend on it.
        /// </summary>
        private List<string> CheckedCategoryKeys()
        {
            var keys = new List<string>();
            if (ChkWalls.IsChecked.GetValueOrDefault())         keys.Add("Walls");
            if (ChkFloors.IsChecked.GetValueOrDefault())        keys.Add("Floors");
            if (ChkFraming.IsChecked.GetValueOrDefault())       keys.Add("Framing");
            if (ChkColumns.IsChecked.GetValueOrDefault())       keys.Add("Columns");
            if (ChkFoundations.IsChecked.GetValueOrDefault())   keys.Add("Foundations");
            if (ChkStairs.IsChecked.GetValueOrDefault())        keys.Add("Stairs");
            if (ChkRamps.IsChecked.GetValueOrDefault())         keys.Add("Ramps");
            if (ChkGenericModels.IsChecked.GetValueOrDefault()) keys.Add("GenericModels");
            return keys;
        }

        /// <summary>
        /// Each chip click refreshes every view that depends on the category set, because nothing
        /// here is data-bound.
        /// </summary>
        private void CatChip_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectedCount();
            UpdatePickFilterText();
            UpdatePickButtonsState();
        }

        private void BtnSelectAllCats_Click(object sender, RoutedEventArgs e)
        {
            SetAllCategoryChecks(true);
        }

        private void BtnClearCats_Click(object sender, RoutedEventArgs e)
        {
            SetAllCategoryChecks(false);
        }

        /// <summary>
        /// Setting IsChecked from code does not raise the chips' Click event, so the dependent
        /// refreshes have to be called explicitly here.
        /// </summary>
        private void SetAllCategoryChecks(bool isChecked)
        {
            ChkWalls.IsChecked         = isChecked;
            ChkFloors.IsChecked        = isChecked;
            ChkFraming.IsChecked       = isChecked;
            ChkColumns.IsChecked       = isChecked;
            ChkFoundations.IsChecked   = isChecked;
            ChkStairs.IsChecked        = isChecked;
            ChkRamps.IsChecked         = isChecked;
            ChkGenericModels.IsChecked = isChecked;
            UpdateSelectedCount();
            UpdatePickFilterText();
            UpdatePickButtonsState();
        }

        private void UpdateSelectedCount()
        {
            try
            {
                int n = CheckedCategoryKeys().Count;
                // The 8 matches the eight category checkboxes read by CheckedCategoryKeys.
                TxtSelectedCount.Text = $"{n} of 8 selected";
            }
            catch { }
        }

        /// <summary>
        /// The scope cards handle mouse-down rather than button clicks. Switching scope leaves
        /// _pickedIds intact, so callers should check Scope before they use PickedElementIds.
        /// </summary>
        private void ScopeActiveView_Click(object sender, MouseButtonEventArgs e)
        {
            _scopeMode = ScopeMode.ActiveView;
            UpdateScopeUI();
        }

        private void ScopeSelection_Click(object sender, MouseButtonEventArgs e)
        {
            _scopeMode = ScopeMode.Selection;
            UpdateScopeUI();
        }

        /// <summary>
        /// Styles the two cards as mirror images: the active card gets the selection background, an
        /// accent border 1.5 thick and a filled dot, and the other card is reset. FindResource
        /// throws if a resource key is missing.
        /// </summary>
        private void UpdateScopeUI()
        {
            bool activeView = (_scopeMode == ScopeMode.ActiveView);

            ScopeActiveViewCard.Background = activeView
                ? (Brush)FindResource("SelectionBg")
                : Brushes.White;
            ScopeActiveViewCard.BorderBrush = activeView
                ? (Brush)FindResource("Accent")
                : (Brush)FindResource("Border");
            ScopeActiveViewCard.BorderThickness = new Thickness(activeView ? 1.5 : 1);
            // A new Ellipse is created on every call for the selected card; setting Child to null
            // removes the dot from the other card.
            ScopeActiveViewRadio.Child = activeView
                ? new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = (Brush)FindResource("Accent") }
                : null;
            ScopeActiveViewRadio.BorderBrush = activeView
                ? (Brush)FindResource("Accent")
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 184, 196));

            ScopeSelectionCard.Background = !activeView
                ? (Brush)FindResource("SelectionBg")
                : Brushes.White;
            ScopeSelectionCard.BorderBrush = !activeView
                ? (Brush)FindResource("Accent")
                : (Brush)FindResource("Border");
            ScopeSelectionCard.BorderThickness = new Thickness(!activeView ? 1.5 : 1);
            ScopeSelectionRadio.Child = !activeView
                ? new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = (Brush)FindResource("Accent") }
                : null;
            ScopeSelectionRadio.BorderBrush = !activeView
                ? (Brush)FindResource("Accent")
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 184, 196));
            TxtSelectionTitle.Foreground = !activeView
                ? (Brush)FindResource("Accent")
                : (Brush)FindResource("TextPrimary");

            // The Pick, Add-more and Clear panel is shown only in Selection scope.
            SelectionActionPanel.Visibility = activeView
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

            if (activeView)
            {
                try { TxtActiveViewDetail.Text = _view?.Name ?? "Visible elements in view"; }
                catch { TxtActiveViewDetail.Text = "Visible elements in view"; }
            }

            // Button states and status text depend on the scope, so both are refreshed after every
            // scope change.
            UpdatePickButtonsState();
            UpdatePickStatus();
        }

        private void UpdatePickFilterText()
        {
            try
            {
                var keys = CheckedCategoryKeys();
                if (keys.Count == 0) TxtPickFilter.Text = "Select categories to enable picking";
                else TxtPickFilter.Text = "Filtered by: " + string.Join(", ", keys);
            }
            catch { }
        }

        /// <summary>
        /// For example, in Selection scope with 2 categories checked and nothing picked, Pick is
        /// enabled while Add more and Clear are disabled. In ActiveView scope all three are
        /// disabled.
        /// </summary>
        private void UpdatePickButtonsState()
        {
            bool selMode        = (_scopeMode == ScopeMode.Selection);
            bool hasCategories  = CheckedCategoryKeys().Count > 0;
            bool hasPicked      = _pickedIds.Count > 0;

            BtnPick.IsEnabled           = selMode && hasCategories;
            BtnAddMore.IsEnabled        = selMode && hasCategories && hasPicked;
            BtnClearSelection.IsEnabled = selMode && hasPicked;
        }

        private void UpdatePickStatus()
        {
            int n = _pickedIds.Count;
            // Uses the singular for exactly one element and the plural for any other count,
            // including 0.
            TxtPickStatus.Text = n == 1 ? "1 element selected" : $"{n} elements selected";

            if (_scopeMode == ScopeMode.Selection)
                TxtSelectionDetail.Text = n > 0 ? $"{n} element{(n == 1 ? "" : "s")} picked" : "No elements picked yet";
            else
                TxtSelectionDetail.Text = "Manually picked elements";
        }

        /// <summary>
        /// Starts a fresh pick. AppendMode is off and no existing ids are passed, so the result
        /// replaces the whole selection.
        /// </summary>
        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            if (_pickerHandler == null || _pickerEvent == null) return;

            var cats = GetCheckedCategories();
            if (cats == null || cats.Count == 0)
            {
                FormworkConfirmDialog.Show(
                    "Category selection required",
                    "At least one target category must be selected before picking elements.",
                    "OK", "VELMETIX Tools — Formwork",
                    FormworkConfirmDialog.DialogIcon.Warning,
                    new WindowInteropHelper(this).Owner);
                return;
            }

            // The filter, mode and existing selection must be set before Raise, because the
            // handler reads them when Revit runs the event.
            _pickerHandler.CategoryFilter     = cats;
            _pickerHandler.AppendMode         = false;
            _pickerHandler.ExistingSelection  = null;
            _pickerEvent.Raise();
        }

        /// <summary>
        /// Same as Pick, except that a copy of the current ids is passed so the handler can extend
        /// them; with no categories checked it returns without a message.
        /// </summary>
        private void BtnAddMore_Click(object sender, RoutedEventArgs e)
        {
            if (_pickerHandler == null || _pickerEvent == null) return;

            var cats = GetCheckedCategories();
            if (cats == null || cats.Count == 0) return;

            _pickerHandler.CategoryFilter     = cats;
            _pickerHandler.AppendMode         = true;
            _pickerHandler.ExistingSelection  = _pickedIds.ToList();
            _pickerEvent.Raise();
        }

        private void BtnClearSelection_Click(object sender, RoutedEventArgs e)
        {
            _pickedIds.Clear();
            UpdatePickButtonsState();
            UpdatePickStatus();
        }

        // Fired by the picker handler after a pick completes.
        // A non-empty ErrorMessage signals a failed pick.
        private void OnPickerCompleted()
        {
            // On an error the dialog is shown and _pickedIds is left as it was.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_pickerHandler == null) return;

                    if (!string.IsNullOrEmpty(_pickerHandler.ErrorMessage))
                    {
                        FormworkConfirmDialog.Show(
                            "Selection failed",
                            _pickerHandler.ErrorMessage,
                            "OK", "VELMETIX Tools — Formwork",
                            FormworkConfirmDialog.DialogIcon.Error,
                            new WindowInteropHelper(this).Owner);
                        return;
                    }

                    // The list is replaced, not appended to. In Add-more mode the earlier ids only
                    // reach the handler through ExistingSelection, so whatever Result holds
                    // becomes the whole selection.
                    _pickedIds.Clear();
                    if (_pickerHandler.Result != null)
                        _pickedIds.AddRange(_pickerHandler.Result);

                    UpdatePickButtonsState();
                    UpdatePickStatus();
                }
                catch { }
            });
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, since WPF's DragMove needs the left
            // button to be pressed.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)  => Close();
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The checks run in this order: area parameter, categories, then picked elements in
        /// Selection scope. Material and the two flags are copied between the second and third
        /// checks.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string areaParam = _areaVm.SelectedParam;
            if (string.IsNullOrWhiteSpace(areaParam))
            {
                FormworkConfirmDialog.Show(
                    "Area parameter required",
                    "An Area-type parameter must be bound to the target categories before running the calculation.",
                    "OK", "VELMETIX Tools — Formwork",
                    FormworkConfirmDialog.DialogIcon.Warning,
                    new WindowInteropHelper(this).Owner);
                return;
            }

            SelectedAreaParamName = areaParam;
            SelectedCategories    = GetCheckedCategories();

            if (SelectedCategories == null || SelectedCategories.Count == 0)
            {
                FormworkConfirmDialog.Show(
                    "Category selection required",
                    "At least one target category must be selected to run the calculation.",
                    "OK", "VELMETIX Tools — Formwork",
                    FormworkConfirmDialog.DialogIcon.Warning,
                    new WindowInteropHelper(this).Owner);
                return;
            }

            var mat = _materialVm.SelectedMaterial;
            // No selected material maps to InvalidElementId.
            SelectedMaterialId = mat?.Id ?? ElementId.InvalidElementId;
            CreateDirectShapes = ChkCreateDS.IsChecked.GetValueOrDefault();
            SkipNonConcrete    = ChkSkipNonConcrete.IsChecked.GetValueOrDefault();

            if (_scopeMode == ScopeMode.Selection && _pickedIds.Count == 0)
            {
                FormworkConfirmDialog.Show(
                    "Selection required",
                    "Selection scope is active but no elements have been picked. Use the Pick button, or switch scope to Active View.",
                    "OK", "VELMETIX Tools — Formwork",
                    FormworkConfirmDialog.DialogIcon.Warning,
                    new WindowInteropHelper(this).Owner);
                return;
            }

            // Settings are saved before closing, and Confirmed fires only after Close, so
            // subscribers run once the window has gone.
            PersistSettings();
            Close();
            Confirmed?.Invoke();
        }

        /// <summary>
        /// Maps the chips to Revit categories in the same order as CheckedCategoryKeys.
        /// </summary>
        private IList<BuiltInCategory> GetCheckedCategories()
        {
            var cats = new List<BuiltInCategory>();
            if (ChkWalls.IsChecked.GetValueOrDefault())         cats.Add(BuiltInCategory.OST_Walls);
            if (ChkFloors.IsChecked.GetValueOrDefault())        cats.Add(BuiltInCategory.OST_Floors);
            if (ChkFraming.IsChecked.GetValueOrDefault())       cats.Add(BuiltInCategory.OST_StructuralFraming);
            if (ChkColumns.IsChecked.GetValueOrDefault())       cats.Add(BuiltInCategory.OST_StructuralColumns);
            if (ChkFoundations.IsChecked.GetValueOrDefault())   cats.Add(BuiltInCategory.OST_StructuralFoundation);
            if (ChkStairs.IsChecked.GetValueOrDefault())        cats.Add(BuiltInCategory.OST_Stairs);
            if (ChkRamps.IsChecked.GetValueOrDefault())         cats.Add(BuiltInCategory.OST_Ramps);
            if (ChkGenericModels.IsChecked.GetValueOrDefault()) cats.Add(BuiltInCategory.OST_GenericModel);
            return cats;
        }

        // ── Area-parameter enumeration ────────────

        // True if the parameter stores a double and its definition is an Area type.
        public static bool IsAreaParameter(Parameter p)
        {
            // Null parameters and non-double storage are rejected before the more costly
            // reflection-based definition test.
            if (p == null) return false;
            if (p.StorageType != StorageType.Double) return false;
            return IsAreaDefinition(p.Definition);
        }

        /// <summary>
        /// Tries three probes in turn, each found by reflection and each in its own try block. A
        /// missing member or an exception moves on to the next probe, and the first
        /// case-insensitive "area" substring found returns true.
        /// </summary>
        private static bool IsAreaDefinition(Definition def)
        {
            if (def == null) return false;

            // Revit 2022+: GetDataType().TypeId contains "area"
            try
            {
                var getDataType = def.GetType().GetMethod("GetDataType", BindingFlags.Public | BindingFlags.Instance);
                if (getDataType != null)
                {
                    var dt = getDataType.Invoke(def, null);
                    if (dt != null)
                    {
                        var typeIdProp = dt.GetType().GetProperty("TypeId", BindingFlags.Public | BindingFlags.Instance);
                        if (typeIdProp != null)
                        {
                            var typeId = typeIdProp.GetValue(dt) as string;
                            if (!string.IsNullOrEmpty(typeId) &&
                                typeId.ToLower().Contains("area")) return true;
                        }
                        // When TypeId is missing or lacks "area", the data type object's own
                        // ToString text is tested instead.
                        var s = dt.ToString();
                        if (!string.IsNullOrEmpty(s) && s.ToLower().Contains("area")) return true;
                    }
                }
            }
            catch { }

            // Revit 2020 / 2021: UnitType property
            try
            {
                var unitTypeProp = def.GetType().GetProperty("UnitType", BindingFlags.Public | BindingFlags.Instance);
                if (unitTypeProp != null)
                {
                    var val = unitTypeProp.GetValue(def);
                    if (val != null && val.ToString().ToLower().Contains("area")) return true;
                }
            }
            catch { }

            // Older Revit: ParameterType property
            try
            {
                var ptProp = def.GetType().GetProperty("ParameterType", BindingFlags.Public | BindingFlags.Instance);
                if (ptProp != null)
                {
                    var val = ptProp.GetValue(def);
                    if (val != null && val.ToString().ToLower().Contains("area")) return true;
                }
            }
            catch { }

            // None of the three probes found "area", or none of them existed on this definition
            // type.
            return false;
        }

        // Collects unique writable Area-double parameter names: first from the
        // project's ParameterBindings, then from one sample element per likely-bound class.
        private static List<string> CollectWritableAreaParamNames(Document doc)
        {
            // Names are compared ignoring case, so two names differing only in casing keep just
            // the first one added.
            var found = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // 1) ParameterBindings — canonical source for writable project parameters
            try
            {
                var iterator = doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    var def = iterator.Key;
                    if (def == null) continue;
                    // Only element bindings (instance or type) are counted. This pass tests the
                    // definition alone and does not check whether the parameter is read-only.
                    if (!(iterator.Current is ElementBinding)) continue;
                    if (string.IsNullOrWhiteSpace(def.Name)) continue;
                    if (IsAreaDefinition(def)) found.Add(def.Name);
                }
            }
            catch { }

            // 2) Sample one element per likely-bound class
            try
            {
                // Walls, floors, family instances and roofs are the classes sampled for parameters
                // that are not in the binding map.
                var samplableClasses = new Type[]
                {
                    typeof(Wall),
                    typeof(Floor),
                    typeof(FamilyInstance),
                    typeof(RoofBase)
                };

                foreach (Type cls in samplableClasses)
                {
                    Element sample = null;
                    // Only the first element of each class is examined, so an Area parameter
                    // present only on other elements of that class is not found here.
                    try { sample = new FilteredElementCollector(doc)
                                        .WhereElementIsNotElementType()
                                        .OfClass(cls)
                                        .FirstOrDefault(); } catch { }
                    if (sample == null) continue;

                    foreach (Parameter p in sample.Parameters)
                    {
                        // Read-only and non-double parameters are skipped before the definition
                        // test runs.
                        if (p == null || p.IsReadOnly) continue;
                        if (p.StorageType != StorageType.Double) continue;
                        if (!IsAreaParameter(p)) continue;
                        string name = p.Definition?.Name;
                        if (!string.IsNullOrWhiteSpace(name)) found.Add(name);
                    }
                }
            }
            catch { }

            // Sorted with the same case-insensitive culture comparer used by the set, so the combo
            // box lists names alphabetically.
            return found.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
