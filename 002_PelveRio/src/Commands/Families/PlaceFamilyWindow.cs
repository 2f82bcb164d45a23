using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using Color = System.Windows.Media.Color;

namespace PelveRio.Commands.Families;

/// <summary>
/// WPF code-behind for the modeless "Place Families at XYZ" dialog.
///
/// The user picks a family type, enters N/E/Z coordinates and clicks Place; the dialog
/// stays open for multiple placements. Survey point and project base point references
/// are selected via radio buttons.
///
/// Architecture: this window is a thin shell. All list data lives in <see cref="PlaceFamilyVM"/>.
/// The PlaceRequested event is subscribed by <see cref="PlaceFamilyAtXYZCommand"/> so the
/// ExternalEvent raise happens in the command's scope where it has the right lifetime.
/// </summary>
public partial class PlaceFamilyWindow : Window
{
    // -----------------------------------------------------------------------
    // Palette constants

    private static readonly SolidColorBrush _brandBrush  = new(Color.FromRgb(45, 108, 223));
    private static readonly SolidColorBrush _borderBrush = new(Color.FromRgb(221, 221, 221));
    private static readonly SolidColorBrush _textBrush   = new(Color.FromRgb(30, 30, 30));

    // Allowed characters for numeric inputs: digits, dot, comma, letters (for unit suffix), signs, spaces.
    private static readonly Regex _allowedChars = new(@"^[0-9A-Za-z\.\,\-\+\ \t''""]+$");

    // Reference to the view-model; set in the constructor.
    private readonly PlaceFamilyVM _vm;

    // -----------------------------------------------------------------------
    // Public result properties — set when the user clicks Place.

    /// <summary>North coordinate of the placement point, in decimal metres.</summary>
    public double NorthM { get; private set; }

    /// <summary>East coordinate of the placement point, in decimal metres.</summary>
    public double EastM { get; private set; }

    /// <summary>Elevation of the placement point, in decimal metres.</summary>
    public double ElevM { get; private set; }

    /// <summary>Coordinate reference mode selected by the user.</summary>
    public CoordinateReferenceMode RefMode { get; private set; }

    /// <summary>The <see cref="FamilySymbol"/> element the user chose to place.</summary>
    public FamilySymbol SelectedSymbol { get; private set; }

    /// <summary>True after the user clicked Place with valid input; false after close or cancel.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// The project's current length unit, used to parse typed coordinate values into metres.
    /// Users type in their project's preferred unit (e.g. mm for a metric project).
    /// </summary>
    public ForgeTypeId ProjectLengthUnit { get; private set; }

    // -----------------------------------------------------------------------
    // Events

    /// <summary>
    /// Raised when the user clicks the Place button.
    /// The command subscribes to this event and raises its external event,
    /// keeping the dialog free of any reference to the ExternalEvent itself.
    /// </summary>
    public event EventHandler<PlaceRequestedEventArgs> PlaceRequested;

    // -----------------------------------------------------------------------
    // P/Invoke

    [DllImport("user32.dll", SetLastError = false)]
    private static extern nint GetForegroundWindow();

    // -----------------------------------------------------------------------
    // Constructor

    /// <param name="doc">
    /// Active Revit document — used to enumerate loaded family types and read project units.
    /// </param>
    public PlaceFamilyWindow(Document doc)
    {
        // The named controls exist only after InitializeComponent runs, so it must stay first.
        InitializeComponent();

        // Read the project's length unit for the placeholder and parsing logic.
        ProjectLengthUnit = LengthInput.GetProjectLengthUnit(doc);

        // Show localized unit label in the Coordinates header — e.g. "COORDINATES (mm)".
        var unitName = LengthInput.GetUnitName(ProjectLengthUnit);
        UnitHeader.Text = $"COORDINATES  ({unitName})";

        // Seed default coordinate boxes — no unit suffix needed; parser defaults to project unit.
        NorthText.Text = "0";
        EastText.Text  = "0";
        ElevText.Text  = "0";

        // Owner: the current foreground window, so the dialog stays above Revit.
        var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
        // The owner is whatever window is in the foreground at construction, which is usually the
        // Revit main window.
        interopHelper.Owner = GetForegroundWindow();

        // Build list of family symbols: loaded families, sorted by FamilyName then TypeName.
        var allItems = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .OrderBy(s => s.FamilyName)
            .ThenBy(s => s.Name)
            .Select(s => new FamilySymbolItem(s))
            .ToList();

        // The view-model must exist before DataContext is set so the bindings resolve against it.
        _vm = new PlaceFamilyVM(allItems);
        DataContext = _vm;
    }

    // -----------------------------------------------------------------------
    // Public method used by the command class.

    /// <summary>Shows the dialog without blocking Revit (modeless).</summary>
    public void ShowModeless()
    {
        Show();
    }

    // -----------------------------------------------------------------------
    // Card click handlers

    private void SurveyCard_Click(object sender, MouseButtonEventArgs e)
    {
        SurveyRadio.IsChecked = true;
    }

    private void PBPCard_Click(object sender, MouseButtonEventArgs e)
    {
        PBPRadio.IsChecked = true;
    }

    private void SurveyRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent for the XAML IsChecked="True" default, before
        // the cards exist, so this guard prevents a null reference.
        if (SurveyCard == null || PBPCard == null) return;
        SurveyCard.BorderBrush = _brandBrush;
        SurveyCard.BorderThickness = new Thickness(1.5);
        PBPCard.BorderBrush = _borderBrush;
        PBPCard.BorderThickness = new Thickness(1);
        SurveyRadio.Foreground = _brandBrush;
        PBPRadio.Foreground  = _textBrush;
    }

    private void PBPRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (SurveyCard == null || PBPCard == null) return;
        PBPCard.BorderBrush = _brandBrush;
        PBPCard.BorderThickness = new Thickness(1.5);
        SurveyCard.BorderBrush = _borderBrush;
        SurveyCard.BorderThickness = new Thickness(1);
        PBPRadio.Foreground    = _brandBrush;
        SurveyRadio.Foreground = _textBrush;
    }

    // -----------------------------------------------------------------------
    // Custom title bar

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    // -----------------------------------------------------------------------
    // Input sanitisation — character filter on keystroke.

    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        // Allow digits, letters (for unit suffix), and number separator characters.
        e.Handled = !_allowedChars.IsMatch(e.Text);
    }

    private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Non-text pastes are refused; pasted text skips the keystroke filter.
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }
        // Full validation happens in OK_Click via TryParseAsMeters.
    }

    // -----------------------------------------------------------------------
    // Validate + collect results into public properties, then request placement.

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Each field optionally carries a unit suffix (e.g. "1250 mm", "5 ft", "12.5").
        if (!LengthInput.TryParseAsMeters(NorthText.Text, ProjectLengthUnit, out double northDecimal))
        { ShowInputError("North"); return; }

        // Fields are checked in order and only the first bad one is reported.
        if (!LengthInput.TryParseAsMeters(EastText.Text, ProjectLengthUnit, out double eastDecimal))
        { ShowInputError("East"); return; }

        if (!LengthInput.TryParseAsMeters(ElevText.Text, ProjectLengthUnit, out double elevDecimal))
        { ShowInputError("Elevation"); return; }

        if (_vm.SelectedFamily == null)
        {
            MessageBox.Show("Please select a family type.", "VELMETIX Tools",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        NorthM = northDecimal;
        EastM  = eastDecimal;
        ElevM  = elevDecimal;
        // Anything other than Survey checked counts as ProjectBasePoint.
        RefMode = SurveyRadio.IsChecked == true
            ? CoordinateReferenceMode.SurveyPoint
            : CoordinateReferenceMode.ProjectBasePoint;
        SelectedSymbol = _vm.SelectedFamily.Symbol;
        // Confirmed stays true and the window stays open, so later clicks each raise another
        // placement request.
        Confirmed = true;

        // Raise the event — the command subscribed in its Execute() method raises the ExternalEvent.
        PlaceRequested?.Invoke(this, new PlaceRequestedEventArgs(
            NorthM, EastM, ElevM, RefMode, SelectedSymbol, ProjectLengthUnit));
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    private static void ShowInputError(string field)
    {
        MessageBox.Show(
            $"Invalid {field} value.\nEnter a number; optionally append a unit (mm, cm, m, ft, in).\nExample: 1250 mm  or  12.5  or  5 ft",
            "VELMETIX Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

// --- Public event args ---

/// <summary>
/// Carries the validated placement data from the dialog window to the command class.
/// All coordinate values are in decimal metres.
/// </summary>
public class PlaceRequestedEventArgs : EventArgs
{
    /// <summary>North coordinate (y-axis) in decimal metres.</summary>
    public double North { get; }

    /// <summary>East coordinate (x-axis) in decimal metres.</summary>
    public double East { get; }

    /// <summary>Elevation (z-axis) in decimal metres.</summary>
    public double Elev { get; }

    /// <summary>Radio button selection — survey point vs. project base point.</summary>
    public CoordinateReferenceMode Mode { get; }

    /// <summary>The family type the user wants to place.</summary>
    public FamilySymbol Symbol { get; }

    /// <summary>The project's current length unit — forwarded so the result window can format units.</summary>
    public ForgeTypeId DisplayUnit { get; }

    public PlaceRequestedEventArgs(double n, double e, double z, CoordinateReferenceMode mode, FamilySymbol sym, ForgeTypeId displayUnit)
    {
        North = n; East = e; Elev = z; Mode = mode; Symbol = sym; DisplayUnit = displayUnit;
    }
}
