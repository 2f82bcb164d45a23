/*
 * Builds and raises a schedule-driven Excel import request, and runs the window's chrome, shutdown
 * and progress display. TriggerScheduleLinkedImport turns the schedule's visible fields into
 * parameter descriptors, fills the shared _request, calls SetBusy, ShowProgress and
 * UpdateProgress, then raises _extEvent. Worker status text reaches UpdateProgress, which strips
 * an optional "[step:key]" tag. The first recognisable message fixes _overlayKind and builds the
 * step rows, and later tagged messages move the Active marker along those rows. HideProgressLater
 * later resets that shared state (_overlayKind, _overlaySteps, _lastActiveStepKey) so the next run
 * reclassifies from scratch.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Windows;
using PelveRio;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.Common.UI;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Forms = System.Windows.Forms;
using PelveRio.ParaFlow.Core;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        private void TriggerScheduleLinkedImport(Autodesk.Revit.DB.ViewSchedule schedule, string filePath)
        {
            // Any exception while reading the schedule or filling the request clears the busy
            // state and reports the message in a toast instead of escaping into Revit.
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                // With no open document or no schedule nothing is queued and no progress UI is
                // shown.
                if (doc == null || schedule == null) return;
                var def = schedule.Definition;

                // Harvest the schedule's visible columns as the parameter scope.
                // Read-only slots (Category, Level, Area, Volume, ...) are
                // pulled in as read-only descriptors so the table reports them
                // and ExcelParameterTransfer skips them during apply time.
                var paramDescs = new System.Collections.Generic.List<Core.ParamDescriptor>();
                // GetFieldOrder gives the columns in their on-screen order, so the descriptor list
                // follows the schedule's column order.
                foreach (Autodesk.Revit.DB.ScheduleFieldId fid in def.GetFieldOrder())
                {
                    Autodesk.Revit.DB.ScheduleField field = def.GetField(fid);
                    if (field == null || field.IsHidden) continue;

                    string name = field.GetName();
                    Guid? shared = null;
                    BuiltInParameter? bip = null;

                    // The parameter id's numeric value decides how the column is identified:
                    // negative values are built-in parameters, and positive ones are elements in
                    // the document.
                    long pidValue = PelveRio.Core.Utils.IdUtil.ToLong(field.ParameterId);
                    if (pidValue < 0)
                    {
                        // A negative id is cast straight to BuiltInParameter, so bip stays null
                        // for every non-built-in column.
                        try { bip = (BuiltInParameter)pidValue; } catch { }
                    }
                    else if (field.ParameterId != ElementId.InvalidElementId)
                    {
                        try
                        {
                            // For project or shared parameters the element's own name replaces the
                            // column heading. A SharedParameterElement also yields its GUID, which
                            // later marks the descriptor as shared.
                            Autodesk.Revit.DB.Element pe = doc.GetElement(field.ParameterId);
                            if (pe is Autodesk.Revit.DB.ParameterElement pelem) name = pelem.Name;
                            if (pe is Autodesk.Revit.DB.SharedParameterElement sp) shared = sp.GuidValue;
                        }
                        catch { }
                    }

                    // IsShared is derived from the GUID rather than set on its own, so the two
                    // fields cannot disagree.
                    paramDescs.Add(new Core.ParamDescriptor
                    {
                        Name = name,
                        IsInstance = field.FieldType == Autodesk.Revit.DB.ScheduleFieldType.Instance,
                        SharedGuid = shared,
                        IsShared = shared.HasValue,
                        BuiltIn = bip,
                        IsReadOnly = Core.ParamReadOnlyHints.IsAlwaysReadOnly(bip, name),
                    });
                }

                // The busy state and the progress overlay go up before the event is raised.
                // Clearing them after a successful raise is left to later progress handling such
                // as HideProgressLater.
                SetBusy(true);
                ShowProgress();
                // This untagged text contains no import or export keyword, so the step list is
                // still unbuilt after this call.
                UpdateProgress(0, "Schedule sync (linked file)…");

                _request.Type = ParamSyncRequestType.Import;
                // WholeModel scope plus a single category id limits the import to elements of the
                // schedule's own category.
                _request.Scope = ScopeMode.WholeModel;
                _request.CategoryIds = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> { def.CategoryId };
                // Legacy path still reads this, but it's OK to leave populated
                // — the combined path fires first.
                _request.Categories = new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>
                {
                    (Autodesk.Revit.DB.BuiltInCategory)PelveRio.Core.Utils.IdUtil.ToLong(def.CategoryId)
                };
                _request.Parameters = paramDescs;
                _request.FilePath = filePath;
                // Raising the external event only queues the request. The handler runs later in
                // Revit's API context and reads the fields set above, so they must all be assigned
                // before this call.
                _extEvent.Raise();
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowToast("Schedule sync", "Failed: " + ex.Message);
            }
        }
        private void BtnRefreshSchedules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads the schedule list from the active document. A failure is shown as a
                // toast rather than thrown.
                LoadSchedulesFromDocument();
                ShowToast("Refreshed", "Schedule list reloaded from Revit.");
            }
            catch (Exception ex) { ShowToast("Refresh failed", ex.Message); }
        }
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        /// <summary>
        /// Maximize and restore are handed to the shared title-bar helper. The visual changes
        /// follow through Window_StateChanged.
        /// </summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) => VelmetixTitleBarBehavior.ToggleMaximize(this);
        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists by Loaded, so the message hook can be attached here. It
            // lets WM_GETMINMAXINFO be intercepted for every later maximize.
            var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource?.AddHook(WndProcHook);
        }

        // ==================================================================
        // Maximize-state UI sync. CornerRadius on RootShell drops to 0 while
        // maximized (otherwise the OS-clipped corners render as sharp white
        // chunks at the monitor edges); the maximize button's Path flips
        // between the "square" outline and the "restore" glyph.
        // ==================================================================
        private void Window_StateChanged(object sender, EventArgs e)
        {
            bool maximized = WindowState == WindowState.Maximized;
            if (RootShell != null)
            {
                // Corner radii come back from the named resources on restore, so the rounded look
                // stays defined in XAML rather than in code.
                RootShell.CornerRadius = maximized ? new CornerRadius(0) : (CornerRadius)FindResource("VelmetixWindowCorner");
                RootShell.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
            }
            if (BannerBar != null)
            {
                BannerBar.CornerRadius = maximized ? new CornerRadius(0) : (CornerRadius)FindResource("VelmetixBannerCorner");
            }
            UpdateMaximizeGlyph(maximized);
        }

        private void UpdateMaximizeGlyph(bool maximized)
        {
            if (BtnMaximize == null) return;
            // The button uses an VelmetixRoundCaptionButton template that stamps
            // out two Path children — ensure template applied so x:Name lives.
            BtnMaximize.ApplyTemplate();
            // Both glyphs are looked up by name inside the button's template. A template without
            // them simply leaves the glyphs untouched while the tooltip still updates.
            var maxGlyph = BtnMaximize.Template?.FindName("MaximizeGlyph", BtnMaximize) as System.Windows.Shapes.Path;
            var restoreGlyph = BtnMaximize.Template?.FindName("RestoreGlyph", BtnMaximize) as System.Windows.Shapes.Path;
            // Hidden rather than Collapsed keeps both glyphs' layout space, so the button does not
            // resize when they swap.
            if (maxGlyph != null) maxGlyph.Visibility = maximized ? Visibility.Hidden : Visibility.Visible;
            if (restoreGlyph != null) restoreGlyph.Visibility = maximized ? Visibility.Visible : Visibility.Hidden;
            BtnMaximize.ToolTip = maximized ? "Restore" : "Maximize";
        }

        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the min/max-info query is touched. Every other message passes through
            // unchanged.
            if (msg == WM_GETMINMAXINFO)
            {
                ClampMaximizedToWorkArea(hwnd, lParam);
                // handled stays false so default processing continues and reads the adjusted
                // structure written back by ClampMaximizedToWorkArea.
                handled = false;
            }
            return IntPtr.Zero;
        }

        private void ClampMaximizedToWorkArea(IntPtr hwnd, IntPtr lParam)
        {
            // The OS-provided MINMAXINFO is copied out, edited, and copied back at the end, so any
            // field not assigned keeps the system's value.
            var info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            // MONITOR_DEFAULTTONEAREST picks the monitor the window mostly overlaps, so maximizing
            // fills the screen the window is on.
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                var mi = new MONITORINFO();
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (GetMonitorInfo(monitor, ref mi))
                {
                    RECT work = mi.rcWork;
                    RECT scr = mi.rcMonitor;
                    // Max position is relative to the monitor's origin. For a 1920x1080 monitor at
                    // (0,0) with a 40-pixel taskbar on top, the work area's top is 40, so y = 40
                    // and the size becomes 1920x1040, leaving the taskbar uncovered.
                    info.ptMaxPosition.x = Math.Abs(work.left - scr.left);
                    info.ptMaxPosition.y = Math.Abs(work.top - scr.top);
                    info.ptMaxSize.x = Math.Abs(work.right - work.left);
                    info.ptMaxSize.y = Math.Abs(work.bottom - work.top);
                    // The WPF MinWidth/MinHeight values are cast to int, which truncates
                    // fractions, and become the smallest size the user can drag the window to.
                    info.ptMinTrackSize.x = (int)MinWidth;
                    info.ptMinTrackSize.y = (int)MinHeight;
                }
            }
            // fDeleteOld is true, so the old contents at lParam are released before the edited
            // copy is written back.
            Marshal.StructureToPtr(info, lParam, true);
        }

        private void BtnPresetsDropdown_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn?.ContextMenu == null) return;
            // The menu is anchored to the clicked button and opened below it, so a left click
            // opens it the same way a right click would.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen    = true;
        }

        /// <summary>Collapse the Presets caption split-button's popup (toggle off).</summary>
        private void ClosePresetsPopup()
        {
            // Unchecking the toggle closes the popup bound to IsChecked. A missing button makes
            // this a no-op.
            if (BtnPresetsActions != null) BtnPresetsActions.IsChecked = false;
        }

        private void ShowToast(string title, string body)
        {
            // Invoke marshals to the UI thread and blocks the caller until the toast closes,
            // because ShowDialog is modal. Callers on a worker thread therefore wait for the user.
            Dispatcher.Invoke(() =>
            {
                var toast = new ToastWindow(title, body) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                toast.ShowDialog();
            });
        }
        protected override void OnClosed(EventArgs e)
        {
            // Each cleanup step below has its own try so that one failing dispose cannot skip the
            // rest. Each reference is nulled afterwards so a repeated call does nothing.
            base.OnClosed(e);

            try { _watchService?.Dispose(); } catch { }
            _watchService = null;

            try { _xlsEngine?.Dispose(); } catch { }  // releases any open .xlsx file lock
            _xlsEngine = null;

            try { _dirtyPollTimer?.Stop(); } catch { }
            _dirtyPollTimer = null;

            try
            {
                if (_uiapp != null)
                {
                    // Detaching the Revit event handlers stops them from running against this
                    // closed window and drops the application's references to it.
                    _uiapp.Idling -= Uiapp_Idling;
                    _uiapp.ApplicationClosing -= OnApplicationClosing;
                    _uiapp.Application.DocumentClosing -= OnDocumentClosing;
                }
            }
            catch { }

            try { _apiActionEvent?.Dispose(); } catch { }
            _apiActionEvent = null;
        }
        private void SetBusy(bool busy)
        {
            // _isBusy records the state for other handlers. Only the four action controls below
            // are disabled, and any that are missing are skipped.
            _isBusy = busy;
            // NOTE: the project list + the 4 folder path textboxes are
            // intentionally NOT greyed out — the bottom Output Folder and
            // "Data from…" summary should stay visible while a long job runs
            // so the user can see where files are being read/written.
            if (BtnExport != null) BtnExport.IsEnabled = !busy;
            if (BtnImport != null) BtnImport.IsEnabled = !busy;
            if (BtnExportSchedule != null) BtnExportSchedule.IsEnabled = !busy;
            if (ProfileCombo != null) ProfileCombo.IsEnabled = !busy;
        }
        private void ShowProgress(OverlayKind kind = OverlayKind.None)
        {
            if (ProgressHost != null) ProgressHost.Visibility = Visibility.Visible;
            // Any value below 0.01, including a negative one, snaps to 0 so a new run starts from
            // an empty bar. Larger leftover values are kept until the next UpdateProgress.
            if (ProgressBarOp != null && ProgressBarOp.Value < 0.01)
                ProgressBarOp.Value = 0;


            // The overlay is reset only when it is not already showing. A second ShowProgress
            // during a run keeps the fill, percent and sub-text as they are.
            if (BusyOverlay != null && BusyOverlay.Visibility != Visibility.Visible)
            {
                BusyOverlay.Visibility = Visibility.Visible;
                if (OverlayFill    != null) OverlayFill.Width = 0;
                if (OverlayPercent != null) OverlayPercent.Text = "0%";
                if (OverlaySubText != null) OverlaySubText.Text = "";
                // Steps are not pre-populated here: UpdateProgress classifies
                // the first worker message and builds the steps then, unless
                // the caller passes a kind below.
            }

            // Passing a kind fixes the overlay kind up front. UpdateProgress then skips its own
            // classification because _overlayKind is no longer None.
            if (kind != OverlayKind.None)
            {
                _overlayKind = kind;
                BuildStepList(kind);
            }
        }

        /// <summary>
        /// Parse the structured "[step:key]" prefix that the worker emits.
        /// Returns (key, text) — key is null when no tag is present.
        /// </summary>
        private static (string key, string text) ParseStepTag(string message)
        {
            // Blank input yields no key and empty text.
            if (string.IsNullOrWhiteSpace(message)) return (null, "");
            if (message.StartsWith("[step:", StringComparison.OrdinalIgnoreCase))
            {
                int end = message.IndexOf(']');
                // "[step:" is six characters, so end > 6 needs at least one key character.
                // "[step:reading] Reading data" gives ("reading", "Reading data"). "[step:]" falls
                // through and is returned unchanged with no key.
                if (end > 6)
                {
                    // Lower-casing the key lets ClassifyOverlayKind's case-sensitive switch match
                    // tags written in any case.
                    string key = message.Substring(6, end - 6).Trim().ToLowerInvariant();
                    string rest = (end + 1 < message.Length) ? message.Substring(end + 1).TrimStart() : "";
                    return (key, rest);
                }
            }
            return (null, message);
        }

        /// <summary>
        /// Picks the overlay kind from the worker's step key, falling back to
        /// keywords in the message text when no known key is present.
        /// </summary>
        private static OverlayKind ClassifyOverlayKind(string stepKey, string msg)
        {
            // A known step key wins over the text. An unknown key such as "foo" falls through to
            // keyword matching on the message.
            if (!string.IsNullOrWhiteSpace(stepKey))
            {
                switch (stepKey)
                {
                    case "reading":
                    case "parsing":
                    case "applying":
                    case "committing":
                        return OverlayKind.Importing;
                    case "writing":
                    case "metadata":
                    case "preparing":
                    case "saving":
                        return OverlayKind.Exporting;
                }
            }
            if (string.IsNullOrWhiteSpace(msg)) return OverlayKind.None;
            // Import keywords are checked first, so text containing both "reading" and "export"
            // classifies as Importing. No branch here returns Applying; that kind only comes from
            // a caller passing it to ShowProgress.
            string m = msg.ToLowerInvariant();
            if (m.Contains("import") || m.Contains("applying") || m.Contains("committing") || m.Contains("reading") || m.Contains("parsing"))
                return OverlayKind.Importing;
            if (m.Contains("export") || m.Contains("writing") || m.Contains("saving") || m.Contains("preparing"))
                return OverlayKind.Exporting;
            return OverlayKind.None;
        }

        /// <summary>
        /// Materialise the step list rows in OverlaySteps based on the kind.
        /// All steps start in the Pending state.
        /// </summary>
        private void BuildStepList(OverlayKind kind)
        {
            // The tracked steps are cleared even when the panel is missing, so SetActiveStep then
            // finds nothing and does nothing.
            _overlaySteps.Clear();
            if (OverlaySteps == null) return;
            OverlaySteps.Children.Clear();

            (string key, string label)[] source = kind switch
            {
                OverlayKind.Applying => ApplySteps,
                OverlayKind.Exporting => ExportSteps,
                _ => ImportSteps,
            };

            foreach (var (key, label) in source)
            {
                var step = new OverlayStep { Key = key, Label = label, State = StepState.Pending };

                // Each row has three columns: a 22-pixel icon, the stretching label, and an
                // auto-width trailing text for counts or "done".
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // ---- icon: 18x18 round badge, hosts either hollow ring dot or filled check path
                var iconBox = new Border
                {
                    Width = 18, Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xE1, 0xE7)),
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var iconDot = new Ellipse
                {
                    Width = 5, Height = 5,
                    Fill = new SolidColorBrush(Color.FromRgb(0xB0, 0xB8, 0xC4)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // New rows show the pending dot. UpdateStepVisual later swaps the badge's child
                // between this dot and the check path.
                iconBox.Child = iconDot;

                // Check mark path is created up-front, just not attached.
                var iconCheck = new Path
                {
                    Data = Geometry.Parse("M 2,6 L 6,10 L 12,3"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Width = 14, Height = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                Grid.SetColumn(iconBox, 0);
                row.Children.Add(iconBox);

                var labelTb = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontFamily = new FontFamily("Segoe UI"),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                Grid.SetColumn(labelTb, 1);
                row.Children.Add(labelTb);

                var trailingTb = new TextBlock
                {
                    Text = "",
                    FontSize = 11,
                    FontFamily = new FontFamily("Segoe UI"),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(trailingTb, 2);
                row.Children.Add(trailingTb);

                // The row's controls are stored on the step so later state changes restyle them in
                // place instead of rebuilding the list.
                step.IconBox = iconBox;
                step.IconCheck = iconCheck;
                step.IconDot = iconDot;
                step.LabelText = labelTb;
                step.TrailingText = trailingTb;

                OverlaySteps.Children.Add(row);
                _overlaySteps.Add(step);
            }
        }

        private void UpdateStepVisual(OverlayStep step)
        {
            if (step?.IconBox == null) return;

            // The accent brush comes from the "Accent" resource. The other brushes are created on
            // each call.
            var accent   = (SolidColorBrush)FindResource("Accent");
            var pendingStroke = new SolidColorBrush(Color.FromRgb(0xDD, 0xE1, 0xE7));
            var pendingLabel  = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
            var activeLabel   = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37));
            var doneLabel     = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63));

            switch (step.State)
            {
                case StepState.Pending:
                    step.IconBox.Background = Brushes.Transparent;
                    step.IconBox.BorderBrush = pendingStroke;
                    // Re-attaching the dot is needed because a step can return to Pending after
                    // showing the check when an earlier key is reported.
                    step.IconBox.Child = step.IconDot;
                    step.IconDot.Fill = new SolidColorBrush(Color.FromRgb(0xB0, 0xB8, 0xC4));
                    step.LabelText.Foreground = pendingLabel;
                    step.LabelText.FontWeight = FontWeights.Normal;
                    step.TrailingText.Text = "";
                    break;

                case StepState.Active:
                    step.IconBox.Background = Brushes.Transparent;
                    step.IconBox.BorderBrush = accent;
                    step.IconBox.Child = step.IconDot;
                    step.IconDot.Fill = accent;
                    step.LabelText.Foreground = activeLabel;
                    step.LabelText.FontWeight = FontWeights.SemiBold;
                    // An Active row shows the count fragment captured by SetActiveStep, or nothing
                    // when the message had none.
                    step.TrailingText.Text = step.Trailing ?? "";
                    step.TrailingText.Foreground = accent;
                    step.TrailingText.FontWeight = FontWeights.SemiBold;
                    break;

                case StepState.Done:
                    step.IconBox.Background = accent;
                    step.IconBox.BorderBrush = accent;
                    // Done fills the badge with the accent colour and shows the white check, which
                    // is only visible against that fill.
                    step.IconBox.Child = step.IconCheck;
                    step.LabelText.Foreground = doneLabel;
                    step.LabelText.FontWeight = FontWeights.Normal;
                    step.TrailingText.Text = "done";
                    step.TrailingText.Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
                    step.TrailingText.FontWeight = FontWeights.Normal;
                    break;
            }
        }

        /// <summary>
        /// Advance the step list so `stepKey` becomes Active and everything
        /// upstream flips to Done. Also pushes the trailing "N / M" count from
        /// the message onto the Active row. No-op if the key doesn't match any
        /// step in the current overlay (defensive when kinds disagree).
        /// </summary>
        private void SetActiveStep(string stepKey, string message)
        {
            // Untagged messages and an unbuilt list leave the rows unchanged.
            if (string.IsNullOrWhiteSpace(stepKey) || _overlaySteps.Count == 0) return;
            // Keys are compared case-insensitively and the first matching row is used. A key from
            // a different kind's list matches nothing and changes nothing.
            int idx = _overlaySteps.FindIndex(s => string.Equals(s.Key, stepKey, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return;

            string trailing = ExtractCountFragment(message);
            // Every row is restyled on each call. With four rows and a match on the third, rows
            // one and two become Done, row three Active, and row four Pending, which also covers a
            // key moving backwards.
            for (int i = 0; i < _overlaySteps.Count; i++)
            {
                var s = _overlaySteps[i];
                if (i < idx)
                {
                    s.State = StepState.Done;
                }
                else if (i == idx)
                {
                    s.State = StepState.Active;
                    s.Trailing = trailing;
                }
                else
                {
                    s.State = StepState.Pending;
                }
                UpdateStepVisual(s);
            }
            // Records the last key applied to the rows. HideProgressLater clears it.
            _lastActiveStepKey = stepKey;
        }

        /// <summary>
        /// Pull a "N / M" or "(N/M)" count out of the raw message so the user
        /// sees it next to the Active step (a un-obtrusive liveness signal).
        /// </summary>
        private static string ExtractCountFragment(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            // The first pattern takes precedence: "Applying 12/40 rows" gives "12 / 40",
            // normalised with single spaces around the slash.
            var m = Regex.Match(message, @"\b(\d+)\s*/\s*(\d+)\b");
            if (m.Success) return m.Groups[1].Value + " / " + m.Groups[2].Value;
            m = Regex.Match(message, @"\((\d+)\s*/\s*(\d+)\)");
            if (m.Success) return m.Groups[1].Value + " / " + m.Groups[2].Value;
            // Text with no N/M pair leaves the Active row's trailing text blank.
            return "";
        }
        private void UpdateProgress(int percent, string messageRaw)
        {
            // Percent is clamped to 0..100, so 130 shows as 100% and -5 as 0%.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            // Worker-side step tagging. Messages that originate inside
            // ExcelParameterTransfer / ScheduleExcelTransfer arrive with a
            // "[step:KEY]" prefix; strip it off and use the key to drive the
            // step list without depending on the English phrase colliding
            // with our keyword matching.
            var (stepKey, message) = ParseStepTag(messageRaw);

            if (ProgressBarOp != null)
                ProgressBarOp.Value = percent;

            // The status bar shows the message with the tag removed, not the raw worker text.
            if (ProgressText != null)
                ProgressText.Text = string.IsNullOrWhiteSpace(message) ? "" : message;

            // Without the overlay only the status bar is updated. Classification, steps and the
            // fill bar are all skipped.
            if (BusyOverlay == null) return;

            // First status message decides which step-list to show. If we're
            // already in an overlay we never overwrite — keeps the list stable
            // across a single transfer.
            if (_overlayKind == OverlayKind.None)
            {
                // Once a kind is set it is kept until HideProgressLater resets it, so later
                // messages with other keywords cannot switch the step list mid-run.
                var inferred = ClassifyOverlayKind(stepKey, message);
                if (inferred != OverlayKind.None)
                {
                    _overlayKind = inferred;
                    BuildStepList(inferred);
                }
            }

            if (OverlayEyebrow != null)
                OverlayEyebrow.Text = _overlayKind == OverlayKind.Importing ? "IMPORTING"
                                  : _overlayKind == OverlayKind.Exporting ? "EXPORTING"
                                  : _overlayKind == OverlayKind.Applying  ? "APPLYING"
                                  : "WORKING";
            if (OverlayTitle != null)
                OverlayTitle.Text = _overlayKind == OverlayKind.Importing ? "Importing from Excel"
                                  : _overlayKind == OverlayKind.Exporting ? "Exporting to Excel"
                                  : _overlayKind == OverlayKind.Applying  ? "Applying to Revit"
                                  : "Please wait…";

            // Advance the step list when the worker tagged the message.
            if (!string.IsNullOrWhiteSpace(stepKey))
            {
                SetActiveStep(stepKey, message);
            }

            if (OverlayPercent != null) OverlayPercent.Text = $"{percent}%";
            if (OverlayFill != null && OverlayTrack != null)
            {
                double trackWidth = OverlayTrack.ActualWidth;
                // A track that has not been laid out yet (zero width) leaves the fill as it is.
                // Otherwise a 300-pixel track at 40% gives a 120-pixel fill.
                if (trackWidth > 0) OverlayFill.Width = trackWidth * (percent / 100.0);
            }
            if (OverlaySubText != null)
                OverlaySubText.Text = ExtractOverlaySubText(message);
        }

        /// <summary>
        /// Pull the trailing " • " item count off a worker message (e.g.
        /// "Reading data from Excel… • 20 Parameters / 70 Rows" -> "20
        /// Parameters / 70 Rows"). The worker emits these as separators and
        /// the user wants to see counts that grow under the bar, not just a
        /// single static label.
        /// </summary>
        private static string ExtractOverlaySubText(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            // The last bullet is used, so only the final segment shows. A bullet as the very last
            // character gives an empty sub-text.
            int idx = message.LastIndexOf('•');
            if (idx >= 0 && idx < message.Length - 1)
            {
                return message.Substring(idx + 1).Trim();
            }
            return "";
        }

        private void HideProgressLater(int ms)
        {
            // The timer and its Tick handler are created once and reused, so the handler is never
            // attached twice.
            if (_hideProgressTimer == null)
            {
                _hideProgressTimer = new System.Windows.Threading.DispatcherTimer();
                _hideProgressTimer.Tick += (s, e) =>
                {
                    // Stopping first makes the reset a one-shot: it runs once per
                    // HideProgressLater call.
                    _hideProgressTimer.Stop();
                    if (ProgressHost != null) { ProgressHost.Visibility = Visibility.Collapsed; }
                    if (ProgressBarOp != null) { ProgressBarOp.Value = 0; }
                    if (ProgressText != null) { ProgressText.Text = ""; }
                    if (BusyOverlay != null) { BusyOverlay.Visibility = Visibility.Collapsed; }
                    if (OverlayFill != null) { OverlayFill.Width = 0; }
                    if (OverlaySteps != null) { OverlaySteps.Children.Clear(); }
                    _overlaySteps.Clear();
                    // Resetting the kind and the step list means the next run's first message
                    // classifies again and builds a fresh list.
                    _overlayKind = OverlayKind.None;
                    _lastActiveStepKey = null;
                };
            }
            // Stop then Start restarts the countdown, so repeated calls postpone the hide and the
            // latest delay wins.
            _hideProgressTimer.Stop();
            _hideProgressTimer.Interval = TimeSpan.FromMilliseconds(ms);
            _hideProgressTimer.Start();
        }
        private static long GetElementIdValueCompat(Autodesk.Revit.DB.ElementId id)
        {
            // A null id and any id whose value cannot be read both yield 0.
            if (id == null) return 0;
            try
            {
                // Revit >= 2024 (ElementId.Value)
                var pVal = typeof(Autodesk.Revit.DB.ElementId).GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                if (pVal != null)
                {
                    object v = pVal.GetValue(id, null);
                    if (v is long l) return l;
                    if (v is int i) return i;
                }
            }
            catch { }
            try
            {
                // Revit <= 2023 (ElementId.IntegerValue)
                var pInt = typeof(Autodesk.Revit.DB.ElementId).GetProperty("IntegerValue", BindingFlags.Public | BindingFlags.Instance);
                if (pInt != null)
                {
                    object v = pInt.GetValue(id, null);
                    if (v is int i) return i;
                    if (v is long l) return l;
                }
            }
            catch { }
            return 0;
        }
        private static bool TryGetBuiltInCategoryCompat(Autodesk.Revit.DB.Category c, out Autodesk.Revit.DB.BuiltInCategory bic)
        {
            // bic is set to zero before any early return, so callers must rely on the return
            // value, not on bic.
            bic = (Autodesk.Revit.DB.BuiltInCategory)0;
            if (c == null || c.Id == null) return false;
            // An id whose value cannot be read becomes 0 here and is then judged by the same enum
            // check as any other value.
            long idVal = GetElementIdValueCompat(c.Id);
            Type t = typeof(Autodesk.Revit.DB.BuiltInCategory);
            Type under = Enum.GetUnderlyingType(t);
            object raw;
            try
            {
                // The value is converted to the enum's underlying type. For an int-based enum the
                // unchecked cast truncates the high bits instead of throwing.
                if (under == typeof(long)) raw = idVal;
                else if (under == typeof(int)) raw = unchecked((int)idVal);
                else raw = Convert.ChangeType(idVal, under);
            }
            catch { return false; }

            // Only values named in BuiltInCategory pass. A category whose id has no named member
            // returns false.
            if (!Enum.IsDefined(t, raw)) return false;

            try
            {
                bic = (Autodesk.Revit.DB.BuiltInCategory)Enum.ToObject(t, raw);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disable the Schedules tab when the active document is a family.
        /// </summary>
        private void ApplyFamilyDocumentGuards()
        {
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                // Project documents leave every tab as it is. Only family documents are guarded.
                if (doc == null || !doc.IsFamilyDocument) return;

                // Schedules tab — family documents have no ViewSchedules at all.
                if (TabSchedules != null)
                {
                    // The tab is disabled rather than hidden, and the tooltip points the user to
                    // the Categories tab instead.
                    TabSchedules.IsEnabled = false;
                    TabSchedules.ToolTip = "Schedules are a project-document feature. " +
                        "The Family Editor has no schedules — use the Categories tab to read and write parameters on the elements inside this family.";
                }
            }
            catch { /* defensive — never let UI guarding break load */ }
        }
    }
}
