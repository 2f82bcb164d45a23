/*
 * Lets the user edit the tab-tinting settings held in TabTinterSettingsStore.Current and shows the
 * documents that TabTinterService currently reports. On load, stored settings are copied into the
 * controls while _suppressEvents is set. The window then subscribes to DocsRefreshed, asks the
 * service to refresh, and builds the document rows, tab previews and palette swatches. Each
 * control handler writes one setting, saves the store and calls Refresh. The document list is
 * rebuilt whenever DocsRefreshed is raised. Colour pickers set either a per-document manual colour
 * or a palette slot, and _sessionPending records which manual colours were picked in this window
 * so that only those rows offer an undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelveRio.ParaFlow.UI;
using PelveRio.TabTinter.Core;
using PelveRio.TabTinter.Persistence;

namespace PelveRio.TabTinter.UI
{
    internal partial class TabTinterWindow : Window
    {
        /// <summary>
        /// Fallback colours for the four preview tabs, used when fewer than two project or two
        /// family documents are open. For example, with one project open, Project A shows that
        /// document's colour and Project B shows SampleProjB.
        /// </summary>
        private static readonly Color SampleProjA = Color.FromRgb(45, 108, 223);
        private static readonly Color SampleProjB = Color.FromRgb(16, 134, 110);
        private static readonly Color SampleFamA = Color.FromRgb(232, 130, 38);
        private static readonly Color SampleFamB = Color.FromRgb(192, 76, 51);

        /// <summary>
        /// While true, every change handler returns at once, so control values written by code are
        /// not saved back or followed by a refresh.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// PathKeys of documents whose manual colour was picked in this window, compared ignoring
        /// case; a row shows its undo button only when its key is in this set. The set is emptied
        /// on close, so a reopened window offers no undo for earlier picks.
        /// </summary>
        private readonly HashSet<string> _sessionPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public TabTinterWindow()
        {
            // Set before InitializeComponent so that change events raised while the markup assigns
            // initial control values are ignored; it stays set until LoadSettingsToUi finishes
            // during Loaded.
            _suppressEvents = true;
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// Adds the grip's drag delta to the window size, handling each axis separately and
        /// accepting a new value only when it is at or above the minimum. For example, with Width
        /// 600, MinWidth 500 and a delta of -150, 450 is rejected and the width stays at 600 rather
        /// than stopping at 500. Drags are ignored while the window is maximized.
        /// </summary>
        private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                return;
            }
            double newWidth = Width + e.HorizontalChange;
            double newHeight = Height + e.VerticalChange;
            if (newWidth >= MinWidth)
            {
                Width = newWidth;
            }
            if (newHeight >= MinHeight)
            {
                Height = newHeight;
            }
        }

        /// <summary>
        /// Settings go into the controls before the subscription and refresh, so the rows and
        /// previews are built against the stored modes. Any exception is logged and the remaining
        /// steps of this method are skipped, but the window still opens.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadSettingsToUi();
                TabTinterService.Instance.DocsRefreshed += OnDocsRefreshed;
                TabTinterService.Instance.Refresh();
                RebuildDocList();
                RebuildPaletteSwatches();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("OnLoaded failed", ex);
            }
        }

        /// <summary>
        /// Unsubscribes so the service instance no longer calls into or references the closed
        /// window; a failure here is ignored so closing always completes.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                TabTinterService.Instance.DocsRefreshed -= OnDocsRefreshed;
            }
            catch
            {
            }
            _sessionPending.Clear();
        }

        /// <summary>
        /// Lets the window be dragged by its title bar. DragMove throws when the left button is no
        /// longer down at the moment it runs, and that exception is swallowed.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pushes every stored setting into its control. Thicknesses are clamped to 0.5–4.0 before
        /// they reach the sliders, and the readouts format the slider's resulting Value. The
        /// finally block clears the guard even when a step throws, so the handlers become active
        /// after the first load either way.
        /// </summary>
        private void LoadSettingsToUi()
        {
            _suppressEvents = true;
            try
            {
                TabTinterSettings settings = TabTinterSettingsStore.Current;
                ChkMasterEnabled.IsChecked = settings.Enabled;
                LblMasterState.Text = settings.Enabled ? "Tab Tinter is ON" : "Tab Tinter is OFF";
                SetPill(settings.ProjectMode, PillProjFill, PillProjBorder, PillProjUnderline, PillProjAccent);
                SetPill(settings.FamilyMode, PillFamFill, PillFamBorder, PillFamUnderline, PillFamAccent);
                SldProjThickness.Value = ClampPx(settings.ProjectThickness);
                SldFamThickness.Value = ClampPx(settings.FamilyThickness);
                LblProjThicknessValue.Text = FormatPx(SldProjThickness.Value);
                LblFamThicknessValue.Text = FormatPx(SldFamThickness.Value);
                ChkLiveMode.IsChecked = settings.LiveMode;
                ChkBadges.IsChecked = settings.ShowStatusBadges;
                UpdateThicknessAvailability();
                UpdatePreviews();
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Any use of the master switch also sets FirstRunCompleted. The settings are saved before
        /// Refresh so the service works from the persisted state.
        /// </summary>
        private void MasterEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }
            TabTinterSettings settings = TabTinterSettingsStore.Current;
            settings.Enabled = ChkMasterEnabled.IsChecked.GetValueOrDefault();
            settings.FirstRunCompleted = true;
            LblMasterState.Text = settings.Enabled ? "Tab Tinter is ON" : "Tab Tinter is OFF";
            TabTinterSettingsStore.Save();
            TabTinterService.Instance.Refresh();
        }

        /// <summary>
        /// Shared by the live-mode and badge checkboxes: both boxes are read on every call, so it
        /// does not matter which one raised the event. Live mode is applied to the service before
        /// the refresh.
        /// </summary>
        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }
            TabTinterSettings settings = TabTinterSettingsStore.Current;
            settings.LiveMode = ChkLiveMode.IsChecked.GetValueOrDefault();
            settings.ShowStatusBadges = ChkBadges.IsChecked.GetValueOrDefault();
            TabTinterSettingsStore.Save();
            TabTinterService.Instance.ApplyLiveModeFromSettings();
            TabTinterService.Instance.Refresh();
        }

        /// <summary>
        /// The pill choice is written to the settings before UpdateThicknessAvailability runs,
        /// because that method reads the mode from the settings rather than from the controls.
        /// </summary>
        private void ProjectStyle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }
            TabTinterSettingsStore.Current.ProjectMode = ReadPill(PillProjFill, PillProjBorder, PillProjUnderline, PillProjAccent);
            UpdateThicknessAvailability();
            TabTinterSettingsStore.Save();
            UpdatePreviews();
            TabTinterService.Instance.Refresh();
        }

        private void FamilyStyle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }
            TabTinterSettingsStore.Current.FamilyMode = ReadPill(PillFamFill, PillFamBorder, PillFamUnderline, PillFamAccent);
            UpdateThicknessAvailability();
            TabTinterSettingsStore.Save();
            UpdatePreviews();
            TabTinterService.Instance.Refresh();
        }

        /// <summary>
        /// Stores the snapped value rather than e.NewValue, so the saved thickness and the readout
        /// are always a multiple of 0.1 within 0.5–4.0. The slider itself keeps whatever value it
        /// was dragged to.
        /// </summary>
        private void ProjectThickness_Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents)
            {
                return;
            }
            double value = SnapToStep(e.NewValue);
            if (LblProjThicknessValue != null)
            {
                LblProjThicknessValue.Text = FormatPx(value);
            }
            // The preview and the live tabs are refreshed only after the new thickness has been
            // saved, since both read it from the settings.
            TabTinterSettingsStore.Current.ProjectThickness = value;
            TabTinterSettingsStore.Save();
            UpdatePreviews();
            TabTinterService.Instance.Refresh();
        }

        private void FamilyThickness_Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents)
            {
                return;
            }
            // Same snapping and save order as the project slider, applied to the family thickness.
            double value = SnapToStep(e.NewValue);
            if (LblFamThicknessValue != null)
            {
                LblFamThicknessValue.Text = FormatPx(value);
            }
            TabTinterSettingsStore.Current.FamilyThickness = value;
            TabTinterSettingsStore.Save();
            UpdatePreviews();
            TabTinterService.Instance.Refresh();
        }

        /// <summary>
        /// Keeps a thickness within 0.5–4.0 px; for example, 0 becomes 0.5, 6 becomes 4.0, and 2.2
        /// is returned unchanged.
        /// </summary>
        private static double ClampPx(double v)
        {
            if (v < 0.5)
            {
                return 0.5;
            }
            if (v > 4.0)
            {
                return 4.0;
            }
            return v;
        }

        /// <summary>
        /// Clamps first, then rounds to one decimal place. For example, 2.34 becomes 23.4, which
        /// rounds to 23 and gives 2.3, while 7 clamps to 4.0. Midpoints follow Math.Round's default
        /// round-to-even.
        /// </summary>
        private static double SnapToStep(double v)
        {
            return Math.Round(ClampPx(v) * 10.0) / 10.0;
        }

        /// <summary>
        /// Uses the invariant culture so the readout always shows one decimal with a dot separator,
        /// for example 2 becomes "2.0".
        /// </summary>
        private static string FormatPx(double v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fill mode paints no line whose width could vary, since PaintPreviewTab ignores thickness
        /// for Fill. Each group's slider row is therefore disabled whenever that group's mode is
        /// Fill.
        /// </summary>
        private void UpdateThicknessAvailability()
        {
            TabTinterSettings settings = TabTinterSettingsStore.Current;
            bool projectEnabled = settings.ProjectMode != TintMode.Fill;
            bool familyEnabled = settings.FamilyMode != TintMode.Fill;
            SetSliderRowEnabled(projectEnabled, SldProjThickness, LblProjThicknessLabel, LblProjThicknessValue);
            SetSliderRowEnabled(familyEnabled, SldFamThickness, LblFamThicknessLabel, LblFamThicknessValue);
        }

        /// <summary>
        /// A disabled row keeps its value, but its label and readout are dimmed to 40% opacity.
        /// </summary>
        private static void SetSliderRowEnabled(bool enabled, Slider slider, TextBlock label, TextBlock readout)
        {
            slider.IsEnabled = enabled;
            label.Opacity = enabled ? 1.0 : 0.4;
            readout.Opacity = enabled ? 1.0 : 0.4;
        }

        /// <summary>
        /// Any mode outside Fill, Border and Underline, including AccentBar, selects the accent
        /// pill.
        /// </summary>
        private static void SetPill(TintMode mode, RadioButton fill, RadioButton border, RadioButton underline, RadioButton accent)
        {
            switch (mode)
            {
                case TintMode.Fill:
                    fill.IsChecked = true;
                    return;
                case TintMode.Border:
                    border.IsChecked = true;
                    return;
                case TintMode.Underline:
                    underline.IsChecked = true;
                    return;
                case TintMode.AccentBar:
                default:
                    accent.IsChecked = true;
                    return;
            }
        }

        /// <summary>
        /// Checks fill, border and underline in that order; when none is checked it returns
        /// AccentBar, which matches SetPill's default branch.
        /// </summary>
        private static TintMode ReadPill(RadioButton fill, RadioButton border, RadioButton underline, RadioButton accent)
        {
            if (fill.IsChecked.GetValueOrDefault())
            {
                return TintMode.Fill;
            }
            if (border.IsChecked.GetValueOrDefault())
            {
                return TintMode.Border;
            }
            if (underline.IsChecked.GetValueOrDefault())
            {
                return TintMode.Underline;
            }
            return TintMode.AccentBar;
        }

        /// <summary>
        /// Takes the first two project documents and the first two family documents in the
        /// service's order, and fills any missing slot with a sample colour. Each pair is drawn
        /// with its own group's mode and thickness. Failures only log a warning, so a broken
        /// preview never stops the caller.
        /// </summary>
        private void UpdatePreviews()
        {
            try
            {
                TabTinterSettings settings = TabTinterSettingsStore.Current;
                IReadOnlyList<DocumentTabInfo> docs = TabTinterService.Instance.CurrentDocs;
                List<DocumentTabInfo> projects = docs.Where(d => !d.IsFamily).ToList();
                List<DocumentTabInfo> families = docs.Where(d => d.IsFamily).ToList();
                Color projA = projects.Count >= 1 ? projects[0].CurrentColor : SampleProjA;
                Color projB = projects.Count >= 2 ? projects[1].CurrentColor : SampleProjB;
                Color famA = families.Count >= 1 ? families[0].CurrentColor : SampleFamA;
                Color famB = families.Count >= 2 ? families[1].CurrentColor : SampleFamB;
                PaintPreviewTab(PreviewProj1, settings.ProjectMode, settings.ProjectThickness, "Project A", projA);
                PaintPreviewTab(PreviewProj2, settings.ProjectMode, settings.ProjectThickness, "Project B", projB);
                PaintPreviewTab(PreviewFam1, settings.FamilyMode, settings.FamilyThickness, "Family A", famA);
                PaintPreviewTab(PreviewFam2, settings.FamilyMode, settings.FamilyThickness, "Family B", famB);
            }
            catch (Exception ex)
            {
                TabTinterLog.Warn("UpdatePreviews failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the container to a plain white tab with a grey border on every call, so switching
        /// modes leaves nothing from the previous style behind. Fill tints the background with
        /// alpha 140 of 255, about 55%, and ignores thickness. Border uses thickness as the border
        /// width. Underline draws a bar of that height along the bottom, and AccentBar or any other
        /// mode draws a bar of that width at the left. The label is added last, so it sits above
        /// the bar in the grid.
        /// </summary>
        private static void PaintPreviewTab(Border container, TintMode mode, double thickness, string label, Color color)
        {
            if (container == null)
            {
                return;
            }
            container.Background = new SolidColorBrush(Colors.White);
            container.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 225, 231));
            container.BorderThickness = new Thickness(1.0);
            container.CornerRadius = new CornerRadius(4.0, 4.0, 0.0, 0.0);
            Grid grid = new Grid();
            SolidColorBrush brush = new SolidColorBrush(color);
            // The frozen brush cannot be changed afterwards and is shared by whichever border or
            // bar uses it.
            brush.Freeze();
            switch (mode)
            {
                case TintMode.Fill:
                    container.Background = new SolidColorBrush(Color.FromArgb(140, color.R, color.G, color.B));
                    break;
                case TintMode.Border:
                    container.BorderBrush = brush;
                    container.BorderThickness = new Thickness(thickness);
                    break;
                case TintMode.Underline:
                    grid.Children.Add(new Border
                    {
                        Background = brush,
                        Height = thickness,
                        VerticalAlignment = VerticalAlignment.Bottom
                    });
                    break;
                case TintMode.AccentBar:
                default:
                    grid.Children.Add(new Border
                    {
                        Background = brush,
                        Width = thickness,
                        HorizontalAlignment = HorizontalAlignment.Left
                    });
                    break;
            }
            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 42, 58)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            container.Child = grid;
        }

        /// <summary>
        /// The service event may be raised off the UI thread. In that case the rebuild is queued on
        /// the window's dispatcher without waiting; otherwise it runs directly.
        /// </summary>
        private void OnDocsRefreshed(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RebuildDocList));
                return;
            }
            RebuildDocList();
        }

        /// <summary>
        /// Rebuilds every row from scratch from CurrentDocs rather than patching existing rows. An
        /// empty list shows the empty-state panel and hides the scroller. The previews and swatches
        /// are also redrawn because they depend on the same document colours and settings.
        /// </summary>
        private void RebuildDocList()
        {
            try
            {
                if (DocList == null)
                {
                    return;
                }
                DocList.Children.Clear();
                IReadOnlyList<DocumentTabInfo> docs = TabTinterService.Instance.CurrentDocs;
                LblDocCount.Text = docs.Count.ToString();
                EmptyState.Visibility = docs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                DocScroll.Visibility = docs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                foreach (DocumentTabInfo doc in docs)
                {
                    DocList.Children.Add(BuildDocRow(doc));
                }
                UpdatePreviews();
                RebuildPaletteSwatches();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("RebuildDocList failed", ex);
            }
        }

        /// <summary>
        /// Shows one clickable swatch for each colour that ResolveEffectivePalette returns for the
        /// current settings, replacing any swatches already present.
        /// </summary>
        private void RebuildPaletteSwatches()
        {
            try
            {
                if (PaletteSwatches == null)
                {
                    return;
                }
                Color[] palette = TabTinterService.ResolveEffectivePalette(TabTinterSettingsStore.Current);
                PaletteSwatches.Items.Clear();
                for (int i = 0; i < palette.Length; i++)
                {
                    int slot = i;
                    PaletteSwatches.Items.Add(BuildPaletteSwatch(slot, palette[i]));
                }
            }
            catch (Exception ex)
            {
                TabTinterLog.Warn("RebuildPaletteSwatches failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The number under the swatch is the 1-based slot, and the click handler receives the
        /// 0-based index. The handler is attached to the whole panel, so clicking the number also
        /// opens the picker.
        /// </summary>
        private FrameworkElement BuildPaletteSwatch(int slotIndex, Color color)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(2.0, 0.0, 2.0, 0.0),
                Cursor = Cursors.Hand
            };
            Border swatch = new Border
            {
                Width = 28.0,
                Height = 28.0,
                CornerRadius = new CornerRadius(5.0),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1.0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                ToolTip = string.Format("Slot {0} — click to change", slotIndex + 1)
            };
            panel.Children.Add(swatch);
            TextBlock number = new TextBlock
            {
                Text = (slotIndex + 1).ToString(),
                FontSize = 9.5,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 163, 176)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
            };
            panel.Children.Add(number);
            panel.MouseLeftButtonUp += (s, e) => OnPaletteSwatchClicked(slotIndex);
            return panel;
        }

        /// <summary>
        /// Resolves the palette again at click time and ignores an index that is now out of range.
        /// The picker starts at the slot's current colour, and only RGB is kept. When CustomPalette
        /// is shorter than the slot index, it is first padded with the hex of the current effective
        /// colours. For example, with an empty list and slot 2 clicked, entries 0 to 2 are filled
        /// from the effective palette, then entry 2 is overwritten with the picked colour. The
        /// change is saved, tabs are refreshed and swatches are redrawn.
        /// </summary>
        private void OnPaletteSwatchClicked(int slotIndex)
        {
            try
            {
                TabTinterSettings settings = TabTinterSettingsStore.Current;
                Color[] palette = TabTinterService.ResolveEffectivePalette(settings);
                if (slotIndex < 0 || slotIndex >= palette.Length)
                {
                    return;
                }
                Color current = palette[slotIndex];
                using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog())
                {
                    dialog.AllowFullOpen = true;
                    dialog.FullOpen = true;
                    dialog.AnyColor = true;
                    dialog.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    string hex = TabTinterService.ColorToHex(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
                    while (settings.CustomPalette.Count <= slotIndex)
                    {
                        int index = settings.CustomPalette.Count;
                        settings.CustomPalette.Add(index < palette.Length ? TabTinterService.ColorToHex(palette[index]) : "#FFFFFF");
                    }
                    settings.CustomPalette[slotIndex] = hex;
                    TabTinterSettingsStore.Save();
                    TabTinterService.Instance.Refresh();
                    RebuildPaletteSwatches();
                }
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("OnPaletteSwatchClicked failed", ex);
            }
        }

        /// <summary>
        /// Does nothing when no custom palette entries are stored. Otherwise, after confirmation,
        /// it empties the stored list, saves, refreshes the tabs and redraws the swatches.
        /// </summary>
        private void ResetPalette_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabTinterSettings settings = TabTinterSettingsStore.Current;
                if (settings.CustomPalette.Count == 0)
                {
                    return;
                }
                if (!ConfirmDialog.Ask(this, "Reset palette colours?", "Every slot goes back to its default colour.", "Reset", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Tab Tinter"))
                {
                    return;
                }
                settings.CustomPalette.Clear();
                TabTinterSettingsStore.Save();
                TabTinterService.Instance.Refresh();
                RebuildPaletteSwatches();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("ResetPalette_Click failed", ex);
            }
        }

        /// <summary>
        /// Lays out a row in four columns: a 20 px swatch, a 10 px gap, the title and meta text
        /// filling the remaining width, and an auto-sized column for the optional undo button.
        /// FindResource throws if a named style is missing, and RebuildDocList catches that.
        /// </summary>
        private FrameworkElement BuildDocRow(DocumentTabInfo info)
        {
            Border row = new Border { Style = (Style)FindResource("DocRow") };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20.0) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10.0) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border swatch = new Border
            {
                Width = 18.0,
                Height = 18.0,
                CornerRadius = new CornerRadius(4.0),
                BorderThickness = new Thickness(1.0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                Background = new SolidColorBrush(info.CurrentColor),
                Cursor = Cursors.Hand,
                ToolTip = "Pick a custom color",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The lambda captures this row's info, so the picker always targets the document the
            // row was built for.
            swatch.MouseLeftButtonUp += (s, e) => OnSwatchClicked(info);
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock title = new TextBlock
            {
                Text = info.Title,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 42, 58)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(title);
            string meta = BuildMetaLine(info);
            if (!string.IsNullOrEmpty(meta))
            {
                textPanel.Children.Add(new TextBlock
                {
                    Text = meta,
                    FontSize = 10.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(154, 163, 176)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0.0, 1.0, 0.0, 0.0)
                });
            }
            Grid.SetColumn(textPanel, 2);
            grid.Children.Add(textPanel);

            // The undo button appears only for a manual colour picked in this window. Overrides
            // from earlier sessions get no button here, and the reset-all button clears those.
            // Clicking removes the key before asking the service to clear the colour.
            if (info.HasManualOverride && _sessionPending.Contains(info.PathKey))
            {
                Button undo = new Button
                {
                    Style = (Style)FindResource("GhostBtn"),
                    Content = "↺",
                    ToolTip = "Undo this manual color (back to auto)",
                    VerticalAlignment = VerticalAlignment.Center
                };
                undo.Click += (s, e) =>
                {
                    _sessionPending.Remove(info.PathKey);
                    TabTinterService.Instance.ClearManualColor(info);
                };
                Grid.SetColumn(undo, 3);
                grid.Children.Add(undo);
            }
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Always starts with the document kind, then adds the folder hint, "active" and
        /// "read-only" when they apply, joined by a spaced middle dot. For example, a result might
        /// be "Project  ·  …\Alpha\Beta  ·  active".
        /// </summary>
        private static string BuildMetaLine(DocumentTabInfo info)
        {
            List<string> parts = new List<string>();
            parts.Add(info.IsFamily ? "Family" : "Project");
            string folder = MakeFolderHint(info);
            if (!string.IsNullOrEmpty(folder))
            {
                parts.Add(folder);
            }
            if (info.IsActiveDocument)
            {
                parts.Add("active");
            }
            if (info.IsReadOnly)
            {
                parts.Add("read-only");
            }
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Returns "unsaved" for keys with the unsaved prefix. Otherwise it returns the key's
        /// directory, shortened to its last two backslash-separated segments. For example,
        /// "C:\Work\Alpha\Beta\plan.x" has directory segments C:, Work, Alpha and Beta, giving
        /// "…\Alpha\Beta". A directory such as "C:\Work" has two segments and is returned whole. A
        /// key that GetDirectoryName rejects produces null, so that row shows no folder.
        /// </summary>
        private static string MakeFolderHint(DocumentTabInfo info)
        {
            if (info?.PathKey == null)
            {
                return null;
            }
            if (info.PathKey.StartsWith("unsaved::", StringComparison.Ordinal))
            {
                return "unsaved";
            }
            try
            {
                string directory = System.IO.Path.GetDirectoryName(info.PathKey);
                if (string.IsNullOrEmpty(directory))
                {
                    return null;
                }
                string[] segments = directory.TrimEnd('\\').Split(new[] { '\\' }, StringSplitOptions.None);
                if (segments.Length <= 2)
                {
                    return directory;
                }
                return "…\\" + segments[segments.Length - 2] + "\\" + segments[segments.Length - 1];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the picker at the document's current colour, and cancelling changes nothing. The
        /// key is recorded before the service call so that any row rebuild following the change
        /// already sees it and shows the undo button.
        /// </summary>
        private void OnSwatchClicked(DocumentTabInfo info)
        {
            try
            {
                using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog())
                {
                    dialog.AllowFullOpen = true;
                    dialog.FullOpen = true;
                    dialog.AnyColor = true;
                    dialog.Color = System.Drawing.Color.FromArgb(info.CurrentColor.R, info.CurrentColor.G, info.CurrentColor.B);
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    Color picked = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    _sessionPending.Add(info.PathKey);
                    TabTinterService.Instance.SetManualColor(info, picked);
                }
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("OnSwatchClicked failed", ex);
            }
        }

        /// <summary>
        /// After confirmation, clears all manual colours, sets the palette seed back to 0 and drops
        /// the stored slot assignments. It also asks the active theme, if there is one, to reset
        /// its slots, then saves and refreshes. The custom palette is left untouched. Keys left in
        /// _sessionPending show no undo afterwards, because the rows no longer report a manual
        /// override.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ConfirmDialog.Ask(this, "Reset all auto colours?", "Clears manual pins and resets the palette rotation.", "Reset", ConfirmDialog.Kind.Warning, "VELMETIX Tools — Tab Tinter"))
                {
                    return;
                }
                TabTinterSettings settings = TabTinterSettingsStore.Current;
                settings.ManualColors.Clear();
                settings.PaletteSeed = 0;
                settings.ColorSlots.Clear();
                TabColoringEngine.ActiveTheme?.ResetSlots();
                TabTinterSettingsStore.Save();
                TabTinterService.Instance.Refresh();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("ClearAll_Click failed", ex);
            }
        }

        /// <summary>
        /// Reshuffling is left entirely to the service; this handler only logs a failure.
        /// </summary>
        private void Reshuffle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabTinterService.Instance.ReshufflePalette();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("Reshuffle_Click failed", ex);
            }
        }

        /// <summary>
        /// Closing raises Closed, which detaches the window from the service and empties the
        /// session set.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch
            {
            }
        }
    }
}
