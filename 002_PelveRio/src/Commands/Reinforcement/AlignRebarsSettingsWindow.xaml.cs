/*
 * Runs a modeless WPF dialog that collects a reference rebar, a set of moving rebars and an
 * overlap value, then passes them to Revit through two external events. Picking hides the window
 * and raises the pick event; the pick handler's callback brings the window back and stores
 * whatever the handler picked. OK packs the picks and inputs into a RebarAlignRequest on the align
 * handler and raises the align event. The align callback either closes the dialog and opens a
 * result window, or shows the error and re-enables OK. A readiness check enables OK only when
 * there is a reference bar, at least one moving bar and a valid overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Reinforcement
{
    public partial class AlignRebarsSettingsWindow : Window
    {
        /// <summary>
        /// These brushes are shared by all instances: green marks success, red marks invalid input,
        /// gray means no reference yet, and amber means moving bars are still needed.
        /// </summary>
        private static readonly SolidColorBrush _green = new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50));
        private static readonly SolidColorBrush _red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));
        private static readonly SolidColorBrush _gray = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 225, 231));
        private static readonly SolidColorBrush _amber = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0));

        private Rebar _referenceBar;
        /// <summary>
        /// Stays false until the constructor has wired the handlers, so change events raised while
        /// InitializeComponent builds the controls do nothing.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// BtnOk_Click turns this text into its index in MovingEndOptions, so the list order Auto,
        /// Start, End gives MovingBarEndIndex 0, 1 and 2.
        /// </summary>
        public string SelectedMovingEnd { get; set; } = "Auto — nearest end (recommended)";
        public List<string> MovingEndOptions { get; } = new List<string>
    {
        "Auto — nearest end (recommended)",
        "Start",
        "End"
    };

        private readonly Document _doc;
        private readonly ExternalEvent _pickEvent;
        private readonly RebarPickHandler _pickHandler;
        private readonly ExternalEvent _alignEvent;
        private readonly RebarAlignHandler _alignHandler;

        public AlignRebarsSettingsWindow(
            Document doc,
            ExternalEvent pickEvent,
            RebarPickHandler pickHandler,
            ExternalEvent alignEvent,
            RebarAlignHandler alignHandler)
        {
            InitializeComponent();
            _doc = doc;
            _pickEvent = pickEvent;
            _pickHandler = pickHandler;
            _alignEvent = alignEvent;
            _alignHandler = alignHandler;

            // The handlers call these after their Revit work; Dispatcher.Invoke runs the updates
            // on the window's own thread. Assigning here replaces any callbacks left by an earlier
            // window.
            _pickHandler.OnPickFinished = () => Dispatcher.Invoke(OnPickFinished);
            _alignHandler.OnAlignFinished = (success, msg) => Dispatcher.Invoke(() => OnAlignFinished(success, msg));

            _isInitialized = true;
            // Runs once after the flag is set, so the window opens gray with "Select reference bar
            // to begin" and the overlap field already checked.
            Validate(TxtOverlap.Text);
            UpdateReadyState();
        }

        /// <summary>
        /// Holds the bars from the latest moving pick. Each new pick replaces the whole list rather
        /// than adding to it.
        /// </summary>
        private List<Rebar> _movingBars = new();

        // ── Drag ─────────────────────────────────────────────────────────
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnPickRef_Click(object sender, RoutedEventArgs e)
        {
            _pickHandler.Mode = RebarPickMode.Reference;
            // The window is hidden so the user can pick in the Revit view, and OnPickFinished
            // shows it again.
            Hide();
            _pickEvent.Raise();
        }

        private void BtnPickMoving_Click(object sender, RoutedEventArgs e)
        {
            _pickHandler.Mode = RebarPickMode.Moving;
            Hide();
            _pickEvent.Raise();
        }

        private void OnPickFinished()
        {
            Show();
            Activate();

            // A cancelled pick clears nothing picked earlier; only the readiness display is
            // refreshed.
            if (_pickHandler.WasCancelled)
            {
                UpdateReadyState();
                return;
            }

            // Both blocks can run in one callback, taking whichever of PickedReference and
            // PickedMoving the handler filled. A reference pick also unlocks the moving-bar pick.
            if (_pickHandler.PickedReference != null)
            {
                _referenceBar = _pickHandler.PickedReference;
                long id = GetIdValue(_referenceBar.Id);
                TxtRefBarStatus.Text = $"Bar ID {id} selected ✓";
                TxtRefBarStatus.Foreground = _green;

                // Show diameter chip
                double dia = GetBarDiameterFeet(_referenceBar);
                // A diameter of 0 means it could not be read, so the chip stays hidden. For
                // example, 0.065617 internal feet converts to 20.0 mm and shows "Ø20 mm".
                if (dia > 0)
                {
                    double mm = UnitUtils.ConvertFromInternalUnits(dia, UnitTypeId.Millimeters);
                    TxtDiameter.Text = $"Ø{Math.Round(mm)} mm";
                    DiameterChip.Visibility = Visibility.Visible;
                }

                BtnPickMoving.IsEnabled = true;
                TxtMovingHint.Visibility = Visibility.Collapsed;
            }

            if (_pickHandler.PickedMoving != null && _pickHandler.PickedMoving.Count > 0)
            {
                // The handler's list is kept as is; BtnOk_Click copies it into the request.
                _movingBars = _pickHandler.PickedMoving;
                int n = _movingBars.Count;
                TxtMovingBarStatus.Text = $"{n} rebar{(n != 1 ? "s" : "")} selected ✓";
                TxtMovingBarStatus.Foreground = _green;
            }

            UpdateReadyState();
        }

        // ── OK ────────────────────────────────────────────────────────────
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here even though UpdateReadyState normally keeps OK disabled in these
            // cases.
            if (!Validate(TxtOverlap.Text)) return;
            if (_referenceBar == null || _movingBars == null || _movingBars.Count == 0) return;

            // A null or unknown selection falls back to 0, the Auto option.
            int endIdx = MovingEndOptions.IndexOf(SelectedMovingEnd ?? "");
            if (endIdx < 0) endIdx = 0;

            // The overlap is passed as trimmed text and is not parsed here. RefBarEndIsStart is
            // true only when the Start radio is explicitly checked.
            _alignHandler.Request = new RebarAlignRequest
            {
                ReferenceBar = _referenceBar,
                MovingBars = new List<Rebar>(_movingBars),
                OverlapText = TxtOverlap.Text.Trim(),
                RefBarEndIsStart = RbRefStart.IsChecked == true,
                MovingBarEndIndex = endIdx
            };

            // Disabling OK stops a second click from raising another align while this one runs.
            // Only the failure path in OnAlignFinished enables it again.
            BtnOk.IsEnabled = false;
            TxtReadyState.Text = "Running...";
            _alignEvent.Raise();
        }

        private void OnAlignFinished(bool success, string message)
        {
            if (success)
            {
                // message = "aligned|skipped"
                int aligned = 0; int skipped = 0;
                // For example, "5|2" gives aligned 5 and skipped 2. Any other shape, or a part
                // that is not a number, leaves that count at 0.
                var parts = message.Split('|');
                if (parts.Length == 2) { int.TryParse(parts[0], out aligned); int.TryParse(parts[1], out skipped); }
                // The dialog closes first, and the result window is owned by the Revit main window
                // handle rather than by this closed dialog.
                Close();
                var rw = new RebarAlignResultWindow(aligned, skipped);
                new System.Windows.Interop.WindowInteropHelper(rw).Owner = PelveRio.Common.UI.RevitWindowOwner.Handle;
                rw.Show();
            }
            else
            {
                MessageBox.Show(message, "Rebar Overlap Align — Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnOk.IsEnabled = true;
                TxtReadyState.Text = "Ready";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        // ── State ─────────────────────────────────────────────────────────
        private void UpdateReadyState()
        {
            if (!_isInitialized) return;
            bool hasRef = _referenceBar != null;
            bool hasMov = _movingBars != null && _movingBars.Count > 0;
            // A missing overlap box is treated as empty text, which fails validation.
            bool overlapOk = Validate(TxtOverlap?.Text ?? "");

            // Checks run in order (reference, then moving bars, then overlap), and the first
            // failure sets the dot and message and disables OK. For example, with a reference and
            // no moving bars the state is amber whatever the overlap.
            if (!hasRef)
            {
                ReadyDot.Fill = _gray; TxtReadyState.Text = "Select reference bar to begin";
                BtnOk.IsEnabled = false; return;
            }
            if (!hasMov)
            {
                ReadyDot.Fill = _amber; TxtReadyState.Text = "Select moving bars";
                BtnOk.IsEnabled = false; return;
            }
            if (!overlapOk)
            {
                ReadyDot.Fill = _red; TxtReadyState.Text = "Fix overlap value";
                BtnOk.IsEnabled = false; return;
            }

            ReadyDot.Fill = _green;
            TxtReadyState.Text = $"Ready — {_movingBars.Count} bar{(_movingBars.Count != 1 ? "s" : "")} will be aligned";
            BtnOk.IsEnabled = true;
        }

        private bool Validate(string text)
        {
            // Before initialization it reports the value as valid without touching any controls.
            if (!_isInitialized) return true;
            TxtError.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(text))
            {
                SetDot(false);
                TxtError.Text = "Please enter an overlap value.";
                TxtError.Visibility = Visibility.Visible;
                return false;
            }
            string t = text.Trim().ToLowerInvariant();
            // Diameter-multiplier form: "50D" becomes "50d", the trailing d is dropped, and 50 is
            // parsed. The parse uses the invariant culture, so "12.5d" works and a comma is not
            // read as a decimal point. The number must be greater than 0.
            if (t.EndsWith("d"))
            {
                if (!double.TryParse(t[..^1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double m) || m <= 0)
                {
                    SetDot(false);
                    TxtError.Text = "Invalid format. Use a number followed by 'd', e.g. 50d";
                    TxtError.Visibility = Visibility.Visible;
                    return false;
                }
                SetDot(true);
                return true;
            }
            // Millimetre form: every "mm" is removed, so "400 mm" becomes "400". Zero, negative
            // numbers and other text fail.
            if (!double.TryParse(t.Replace("mm", "").Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double mm2) || mm2 <= 0)
            {
                SetDot(false);
                TxtError.Text = "Invalid value. Use mm (e.g. 400) or diameter multiplier (e.g. 50d).";
                TxtError.Visibility = Visibility.Visible;
                return false;
            }
            SetDot(true);
            return true;
        }

        private void SetDot(bool valid)
        {
            if (ValidationDot != null) ValidationDot.Fill = valid ? _green : _red;
        }

        private void TxtOverlap_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            Validate(TxtOverlap.Text);
            UpdateReadyState();
        }

        private void RefEnd_Changed(object sender, RoutedEventArgs e)
        {
            // Only the hint text changes here; BtnOk_Click reads the chosen end from RbRefStart.
            if (!_isInitialized || TxtDirectionHint == null || RbRefStart == null) return;
            string end = RbRefStart.IsChecked == true ? "Start" : "End";
            TxtDirectionHint.Text = $"Moving bar's nearest end will meet the {end} of the reference bar, then shift inward by the overlap amount.";
        }

        // ── Revit helpers ─────────────────────────────────────────────────
        private double GetBarDiameterFeet(Rebar rb)
        {
            if (rb == null || _doc == null) return 0.0;
            RebarBarType type = null;
            try
            {
                // GetBarTypeId is looked up by reflection and any error is swallowed. Without it,
                // the element's own type id is used to find the RebarBarType.
                var m = typeof(Rebar).GetMethod("GetBarTypeId", BindingFlags.Public | BindingFlags.Instance);
                if (m != null) type = _doc.GetElement((ElementId)m.Invoke(rb, null)) as RebarBarType;
            }
            catch { }
            if (type == null) type = _doc.GetElement(rb.GetTypeId()) as RebarBarType;
            if (type == null) return 0.0;

            // The REBAR_BAR_DIAMETER parameter, in internal feet, is tried first. If it is missing
            // or not a double, a BarDiameter property read by reflection is used, and 0 means
            // neither worked.
            var p = type.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            try
            {
                var prop = typeof(RebarBarType).GetProperty("BarDiameter");
                if (prop != null && prop.PropertyType == typeof(double)) return (double)prop.GetValue(type);
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Reads the id for display through a long Value property if it exists, otherwise through
        /// IntegerValue widened from int. It returns 0 if neither can be read.
        /// </summary>
        private static long GetIdValue(ElementId id)
        {
            try
            {
                var p = typeof(ElementId).GetProperty("Value");
                if (p != null) return (long)p.GetValue(id);
            }
            catch { }
            try
            {
                var p = typeof(ElementId).GetProperty("IntegerValue");
                if (p != null) return (int)p.GetValue(id);
            }
            catch { }
            return 0L;
        }
    }
}
