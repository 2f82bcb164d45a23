/*
 * Runs the palette's search-and-run loop. Typing restarts a 40 ms timer whose tick calls the
 * search engine, and the result's rows and category counts fill the list and the filter chip bar.
 * The current filter lives in _filter and resets to All when the palette is shown, when the box
 * empties, or when the chosen category has no hits. Enter or a row click runs the selected action,
 * and Tab hands the raw text to the pilot fallback; both dismiss the window before CompassExecutor
 * runs. Placement reads the owner rectangle and the palette's DPI through Win32 calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Catalog;
using PelveRio.Compass.Execution;
using PelveRio.Compass.Persistence;
using PelveRio.Compass.Search;

namespace PelveRio.Compass.UI
{
    /// <summary>
    /// Floating Command Palette. When a Revit owner window handle is supplied, the palette is
    /// centred over the Revit window (with a slight upward bias) and the owner is set so the OS keeps
    /// it above Revit. Behaviour: auto-focus search, debounced live search, arrow/Enter/Esc handling, pilot
    /// fallback row, dismiss on focus loss (configurable).
    /// </summary>
    public partial class CompassWindow : Window
    {
        private readonly CompassSearchEngine _engine = new CompassSearchEngine();
        private readonly DispatcherTimer _debounce;
        /// <summary>
        /// Kept from ShowPalette for PositionOverOwner; zero means there is no owner and the
        /// palette is centred on the work area.
        /// </summary>
        private IntPtr _ownerHandle;
        /// <summary>
        /// Keeps a Deactivated event that arrives before the first Activated from closing the
        /// palette.
        /// </summary>
        private bool _activatedOnce;
        /// <summary>
        /// Close can be reached from Esc, Enter, Tab, a chip-less focus loss and the close it
        /// triggers itself; this flag makes every call after the first return at once.
        /// </summary>
        private bool _closing;

        private CompassFilter _filter = CompassFilter.All;

        public CompassWindow()
        {
            InitializeComponent();
            // The timer acts as a one-shot: each tick stops it before searching, and each
            // keystroke stops and restarts it, so a burst of typing runs one search 40 ms after
            // the last key.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _debounce.Tick += (s, e) => { _debounce.Stop(); RunSearch(); };
            Activated += (s, e) => _activatedOnce = true;
            Deactivated += OnDeactivated;
        }

        // ------------------------- Window API -------------------------

        /// <summary>Show the palette owned by the Revit window.</summary>
        public void ShowPalette(IntPtr ownerHandle)
        {
            // The owner is assigned before Show; a zero handle leaves the palette unowned.
            _ownerHandle = ownerHandle;
            try
            {
                var helper = new WindowInteropHelper(this);
                if (ownerHandle != IntPtr.Zero)
                    helper.Owner = ownerHandle;
            }
            catch { }

            // Show comes before positioning so the window has a handle, which GetScale needs to
            // read the DPI.
            if (!IsVisible) Show();
            PositionOverOwner();

            // If the box held text, clearing it also raises TextChanged and queues a second,
            // identical search. The direct RunSearch shows results without waiting for the timer.
            SearchBox.Text = "";
            Watermark.Visibility = Visibility.Visible;
            _filter = CompassFilter.All;
            RunSearch();

            // Activate raises Activated, which sets _activatedOnce and arms close-on-focus-loss.
            Activate();
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        private void Dismiss()
        {
            if (_closing) return;
            _closing = true;
            try { _debounce.Stop(); } catch { }
            try { Close(); } catch { }
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
            if (!_activatedOnce)
                return;
            if (CompassConfig.Current.CloseOnFocusLoss)
                Dismiss();
        }

        // ------------------------- Search -------------------------

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box resets the filter to All, so a chip picked for an earlier query does
            // not carry over to a fresh one.
            var emptyNow = string.IsNullOrEmpty(SearchBox.Text);
            Watermark.Visibility = emptyNow ? Visibility.Visible : Visibility.Collapsed;
            if (emptyNow)
                _filter = CompassFilter.All;
            _debounce.Stop();
            _debounce.Start();
        }

        private void RunSearch()
        {
            CompassSearchResult result;
            try
            {
                // Search failures are logged and replaced by a default CompassSearchResult, so the
                // rendering below still has a result to work with.
                result = _engine.Search(SearchBox.Text, _filter);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass search failed: " + ex.Message);
                result = new CompassSearchResult();
            }

            // If a filter chip emptied the bucket, fall back to All so the user is not stuck.
            if (_filter != CompassFilter.All && result.ShowChips && BucketCount(result, _filter) == 0)
            {
                _filter = CompassFilter.All;
                // A failure on the retry is ignored, which leaves the filtered result in place
                // while _filter already reads All.
                try { result = _engine.Search(SearchBox.Text, _filter); } catch { }
            }

            RenderChips(result);
            ResultsList.ItemsSource = result.Rows;
            // The first row is preselected so Enter runs the top hit without an arrow press.
            if (result.Rows.Count > 0)
                ResultsList.SelectedIndex = 0;
        }

        /// <summary>
        /// Maps a filter to its hit count; All and any unlisted value use TotalCount.
        /// </summary>
        private static int BucketCount(CompassSearchResult r, CompassFilter f)
        {
            switch (f)
            {
                case CompassFilter.Commands: return r.CommandsCount;
                case CompassFilter.Addins: return r.AddinsCount;
                case CompassFilter.Velmetix: return r.VelmetixCount;
                case CompassFilter.Views: return r.ViewsCount;
                case CompassFilter.Sheets: return r.SheetsCount;
                case CompassFilter.Schedules: return r.SchedulesCount;
                default: return r.TotalCount;
            }
        }

        private void RenderChips(CompassSearchResult res)
        {
            // Counts the categories that have at least one hit. For example, 3 commands and 2
            // views give 2, which shows the bar; a single non-empty category hides it because its
            // chip would only repeat All.
            int categories = (res.CommandsCount > 0 ? 1 : 0)
                           + (res.AddinsCount > 0 ? 1 : 0)
                           + (res.VelmetixCount > 0 ? 1 : 0)
                           + (res.ViewsCount > 0 ? 1 : 0)
                           + (res.SheetsCount > 0 ? 1 : 0)
                           + (res.SchedulesCount > 0 ? 1 : 0);
            if (!res.ShowChips || categories <= 1)
            {
                ChipBar.Visibility = Visibility.Collapsed;
                ChipBar.ItemsSource = null;
                return;
            }

            var chips = new List<CompassChip>();
            // When the bar is shown, All is the first chip and carries TotalCount. Only non-empty
            // categories get a chip, and IsActive marks the one matching _filter.
            chips.Add(new CompassChip { Label = "All", Filter = CompassFilter.All, Count = res.TotalCount, IsActive = _filter == CompassFilter.All });
            if (res.CommandsCount > 0) chips.Add(new CompassChip { Label = "Commands", Filter = CompassFilter.Commands, Count = res.CommandsCount, IsActive = _filter == CompassFilter.Commands });
            if (res.AddinsCount > 0) chips.Add(new CompassChip { Label = "Add-ins", Filter = CompassFilter.Addins, Count = res.AddinsCount, IsActive = _filter == CompassFilter.Addins });
            if (res.VelmetixCount > 0) chips.Add(new CompassChip { Label = "VELMETIX Tools", Filter = CompassFilter.Velmetix, Count = res.VelmetixCount, IsActive = _filter == CompassFilter.Velmetix });
            if (res.ViewsCount > 0) chips.Add(new CompassChip { Label = "Views", Filter = CompassFilter.Views, Count = res.ViewsCount, IsActive = _filter == CompassFilter.Views });
            if (res.SheetsCount > 0) chips.Add(new CompassChip { Label = "Sheets", Filter = CompassFilter.Sheets, Count = res.SheetsCount, IsActive = _filter == CompassFilter.Sheets });
            if (res.SchedulesCount > 0) chips.Add(new CompassChip { Label = "Schedules", Filter = CompassFilter.Schedules, Count = res.SchedulesCount, IsActive = _filter == CompassFilter.Schedules });

            ChipBar.ItemsSource = chips;
            ChipBar.Visibility = Visibility.Visible;
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            var chip = b?.DataContext as CompassChip;
            if (chip == null) return;
            // Clicking a chip takes focus from the search box, so focus is handed back for further
            // typing and arrow keys.
            _filter = chip.Filter;
            RunSearch();
            try { SearchBox.Focus(); } catch { }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in PreviewKeyDown and marked Handled, so the TextBox does not act on these
            // keys: Up and Down would otherwise move the caret, and Tab would move focus.
            switch (e.Key)
            {
                case Key.Escape:
                    Dismiss();
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoveSelection(+1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    ExecuteSelected();
                    e.Handled = true;
                    break;
                case Key.Tab:
                    ForcePilot();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Selection wraps around. Down on the last row selects the first, and Up on the first
        /// selects the last. With no selection (index -1), Down gives 0 and Up gives -2, which
        /// wraps to the last row.
        /// </summary>
        private void MoveSelection(int delta)
        {
            int count = ResultsList.Items.Count;
            if (count == 0) return;
            int idx = ResultsList.SelectedIndex + delta;
            if (idx < 0) idx = count - 1;
            else if (idx >= count) idx = 0;
            ResultsList.SelectedIndex = idx;
            if (ResultsList.SelectedItem != null)
                ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        }

        private void ResultsList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click
            // on empty list space finds none and is ignored.
            var lbi = ItemsControl.ContainerFromElement(ResultsList, dep) as ListBoxItem;
            if (lbi == null) return;
            if (!(lbi.DataContext is CompassResultRow row)) return;

            // Pin toggle clicked? Handle it and DO NOT run the command.
            if (IsWithinPin(dep))
            {
                TogglePin(row);
                e.Handled = true;
                return;
            }

            ResultsList.SelectedItem = row;
            ExecuteSelected();
        }

        /// <summary>
        /// Climbs the visual tree from the click target, and an ancestor whose Tag is the string
        /// "pin" marks the pin toggle. GetParent returns null at the root, which ends the loop.
        /// </summary>
        private static bool IsWithinPin(DependencyObject d)
        {
            while (d != null)
            {
                if (d is FrameworkElement fe && fe.Tag as string == "pin")
                    return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        private void TogglePin(CompassResultRow row)
        {
            if (row == null || row.Action == null) return;
            try
            {
                // Pins are keyed on the action's Id and stored with its Title. The search is rerun
                // so the rows show the new pin state.
                CompassRecentStore.Instance.TogglePin(row.Action.Id, row.Action.Title);
                RunSearch();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass pin toggle failed: " + ex.Message);
            }
        }

        private void ExecuteSelected()
        {
            // The action is read before Dismiss, and Dismiss runs before the command, so the
            // palette is already closing when the command starts.
            var row = ResultsList.SelectedItem as CompassResultRow;
            if (row == null) return;
            var action = row.Action;
            Dismiss();
            try
            {
                CompassExecutor.Run(action);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass run failed: " + ex.Message);
            }
        }

        private void ForcePilot()
        {
            // Tab sends the raw query as the CommandId of a PilotFallback action with the fixed id
            // "pilot:ask". Blank text does nothing and keeps the palette open.
            var q = SearchBox.Text;
            if (string.IsNullOrWhiteSpace(q)) return;
            var pilot = new CompassAction
            {
                Kind = CompassActionKind.PilotFallback,
                Id = "pilot:ask",
                CommandId = q
            };
            Dismiss();
            try
            {
                CompassExecutor.Run(pilot);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass pilot failed: " + ex.Message);
            }
        }

        // ------------------------- DPI-aware placement -------------------------

        /// <summary>
        /// Centres the palette horizontally over the owner window, slightly above its middle.
        /// Falls back to the work area when there is no owner or its rectangle cannot be read.
        /// </summary>
        private void PositionOverOwner()
        {
            try
            {
                RECT r;
                // GetWindowRect gives physical pixels, and dividing by the scale converts them to
                // WPF units. Example: an owner at Left 0, Right 3840, Top 0, Bottom 2160 with
                // scale 2 gives centre 960, top 0 and height 1080, so Top is 237.6 and Left is 960
                // minus half the palette width.
                if (_ownerHandle != IntPtr.Zero && GetWindowRect(_ownerHandle, out r))
                {
                    double scale = GetScale();
                    double centerX = (r.Left + (r.Right - r.Left) / 2.0) / scale;
                    double ownerTop = r.Top / scale;
                    double ownerHeight = (r.Bottom - r.Top) / scale;
                    Left = centerX - Width / 2;
                    Top = ownerTop + ownerHeight * 0.22;
                }
                else
                {
                    CenterOnScreen();
                }
            }
            catch
            {
                try { CenterOnScreen(); } catch { }
            }
        }

        /// <summary>Current monitor scale factor, read from the palette's own window DPI.</summary>
        private double GetScale()
        {
            try
            {
                // Before the window is shown the handle is zero, and the scale stays 1.0.
                IntPtr hPalette = new WindowInteropHelper(this).Handle;
                if (hPalette != IntPtr.Zero)
                {
                    uint dpi = GetDpiForWindow(hPalette);
                    // Values below 48 dpi are treated as 100% scale, including the 0 that
                    // GetDpiForWindow returns for an invalid handle.
                    if (dpi >= 48) return dpi / 96.0;
                }
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Sequential layout matches the field order of the Win32 RECT that GetWindowRect writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);

        /// <summary>
        /// If this entry point cannot be found, the call throws and the catch in GetScale returns
        /// 1.0.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        private void CenterOnScreen()
        {
            // WorkArea excludes the taskbar and is already in WPF units, so no scaling is applied.
            // The same 22% upward bias as the owner placement is used.
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + wa.Height * 0.22;
        }
    }
}
