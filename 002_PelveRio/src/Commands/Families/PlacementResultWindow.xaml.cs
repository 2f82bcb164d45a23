/*
 * Shows the result of one placement from a PlacementResultData. The constructor sets the window's
 * owner to whichever window is in the foreground, then Populate fills a status banner, the
 * identity fields and three coordinate rows. Lengths are formatted through LengthInput in the
 * chosen display unit, falling back to meters when none is set. Each delta is shown in
 * millimetres, colored by size.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Families;

public partial class PlacementResultWindow : Window
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public PlacementResultWindow(PlacementResultData data)
    {
        InitializeComponent();

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this);
        // Making the current foreground window the owner keeps this window above it.
        hwnd.Owner = GetForegroundWindow();

        Populate(data);
    }

    private void Populate(PlacementResultData d)
    {
        // If all three deltas are under 0.001 (1 mm when they are in meters), the placement counts
        // as exact and the success banner shows; otherwise the warning banner shows.
        bool exact = d.DeltaN < 0.001 && d.DeltaE < 0.001 && d.DeltaZ < 0.001;

        SuccessBanner.Visibility = exact ? Visibility.Visible : Visibility.Collapsed;
        WarningBanner.Visibility = exact ? Visibility.Collapsed : Visibility.Visible;

        ForgeTypeId unit = d.DisplayUnit ?? UnitTypeId.Meters;

        string northFmt = LengthInput.FormatFromMeters(d.ActualNorth, unit, 4);
        string eastFmt = LengthInput.FormatFromMeters(d.ActualEast, unit, 4);

        BannerSubtitle.Text = $"N {northFmt}  ·  E {eastFmt}";

        TxtFamilyName.Text = d.FamilyName;
        TxtTypeName.Text = d.TypeName;
        TxtElementId.Text = $"#{d.ElementId}";
        TxtLevel.Text = string.IsNullOrEmpty(d.LevelName) ? "—" : d.LevelName;
        // Any mode other than SurveyPoint is shown as the project base point.
        TxtRefMode.Text = d.ReferenceMode == CoordinateReferenceMode.SurveyPoint
            ? "Survey Point\n(Shared Coordinates)"
            : "Project Base Point\n(Internal Coordinates)";

        SetCoordRow(TxtNorthEntered, TxtNorthActual, TxtNorthDelta, d.EnteredNorth, d.ActualNorth, d.DeltaN, unit);
        SetCoordRow(TxtEastEntered, TxtEastActual, TxtEastDelta, d.EnteredEast, d.ActualEast, d.DeltaE, unit);
        SetCoordRow(TxtElevEntered, TxtElevActual, TxtElevDelta, d.EnteredElev, d.ActualElev, d.DeltaZ, unit);
    }

    private static void SetCoordRow(
        System.Windows.Controls.TextBlock entered,
        System.Windows.Controls.TextBlock actual,
        System.Windows.Controls.TextBlock delta,
        double enteredVal, double actualVal, double deltaVal,
        ForgeTypeId unit)
    {
        entered.Text = LengthInput.FormatFromMeters(enteredVal, unit, 4);
        actual.Text = LengthInput.FormatFromMeters(actualVal, unit, 4);

        // Example: a delta of 0.0032 gives 3.20, which falls in the middle band (1 up to under 5);
        // 0.0008 gives 0.80, which falls in the first band.
        double deltaMm = deltaVal * 1000.0;
        delta.Text = $"{deltaMm:F2}";

        if (deltaMm < 1.0)
            delta.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0x7C, 0x41));
        else if (deltaMm < 5.0)
            delta.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06));
        else
            delta.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts dragging the window by its title bar.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Close();
}
