/*
 * Builds a settings page over CompassConfig.Current. The constructor fills each control from the
 * config, and the change handlers write all control states back into the same config object and
 * save it. A _loading flag blocks those writes while the controls are being filled. The lower list
 * merges pinned items from CompassRecentStore with up to twelve recent ones, drops duplicate ids,
 * and is rebuilt after every pin toggle or clear. Hotkey names and result counts are stored as
 * strings and integers, and small helpers map them to and from combo-box indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Persistence;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Compass.UI
{
    /// <summary>
    /// Compass home window. Hosts the Compass settings (enable, hotkey, search sources,
    /// result count, display options), lists pinned and recently used items with a pin
    /// toggle, and opens the palette. Edits persist immediately.
    /// </summary>
    public partial class CompassHomeWindow : Window
    {
        /// <summary>
        /// True only while LoadFromConfig pushes values into the controls. Setting IsChecked or
        /// SelectedIndex raises the change handlers, and without this flag the first assignment
        /// would save a config built from controls that are still half filled, such as a default
        /// hotkey index.
        /// </summary>
        private bool _loading;

        public CompassHomeWindow()
        {
            InitializeComponent();
            // A failed icon load is swallowed, so the window still opens without the hero image.
            try { HeroIcon.Source = IconLoader.LoadPngByFileName("compass_light32.png"); } catch { }
            LoadFromConfig();
        }

        // ------------------------------------------------------------------ settings I/O

        private void LoadFromConfig()
        {
            // Set before any control is touched and cleared in finally, so a failure part-way
            // through the load still re-enables saving.
            _loading = true;
            try
            {
                var c = CompassConfig.Current;
                EnabledCheck.IsChecked = c.Enabled;
                // Unknown hotkey names map to index 0 (double Shift). MaxToIndex rounds a stored
                // count up to the nearest offered bucket, e.g. 15 selects index 1 (20).
                HotkeyCombo.SelectedIndex = HotkeyToIndex(c.Hotkey);
                SrcNative.IsChecked = c.IncludeNativeCommands;
                SrcAddin.IsChecked = c.IncludeAddinCommands;
                SrcVelmetix.IsChecked = c.IncludeVelmetixCommands;
                SrcNav.IsChecked = c.IncludeNavigation;
                SrcPilot.IsChecked = c.IncludePilotFallback;
                MaxCombo.SelectedIndex = MaxToIndex(c.MaxResults);
                ShowCrumb.IsChecked = c.ShowBreadcrumb;
                ShowChips.IsChecked = c.ShowShortcutChips;
                PilotAlways.IsChecked = c.ShowPilotRowAlways;
                CloseOnBlur.IsChecked = c.CloseOnFocusLoss;
                // UpdateHotkeyChip reads the hotkey from the config rather than the combo, and
                // UpdateEnabledSub reads the checkbox, so both run after the controls are filled.
                UpdateHotkeyChip();
                UpdateEnabledSub();
                RefreshRecents();
            }
            catch (Exception ex) { PilotLog.Warn("Compass home load failed: " + ex.Message); }
            finally { _loading = false; }
        }

        private void ApplyAndSave()
        {
            if (_loading) return;
            try
            {
                // Every setting is rewritten from the current control state on each change, not
                // just the one that changed. IsChecked is a nullable bool, so an indeterminate box
                // counts as false.
                var c = CompassConfig.Current;
                c.Enabled = EnabledCheck.IsChecked == true;
                c.Hotkey = IndexToHotkey(HotkeyCombo.SelectedIndex);
                c.IncludeNativeCommands = SrcNative.IsChecked == true;
                c.IncludeAddinCommands = SrcAddin.IsChecked == true;
                c.IncludeVelmetixCommands = SrcVelmetix.IsChecked == true;
                c.IncludeNavigation = SrcNav.IsChecked == true;
                c.IncludePilotFallback = SrcPilot.IsChecked == true;
                // IndexToMax turns an unexpected index, such as -1 for no selection, into 30.
                c.MaxResults = IndexToMax(MaxCombo.SelectedIndex);
                c.ShowBreadcrumb = ShowCrumb.IsChecked == true;
                c.ShowShortcutChips = ShowChips.IsChecked == true;
                c.ShowPilotRowAlways = PilotAlways.IsChecked == true;
                c.CloseOnFocusLoss = CloseOnBlur.IsChecked == true;
                c.Save();
                // UpdateHotkeyChip reads the hotkey back from the config object assigned just
                // above, so the chip follows the new choice.
                UpdateHotkeyChip();
                UpdateEnabledSub();
            }
            catch (Exception ex) { PilotLog.Warn("Compass home save failed: " + ex.Message); }
        }

        /// <summary>
        /// Pinned items go first, in store order. Recent items follow, and any id already listed is
        /// skipped, so an item that is both pinned and recent appears once, as pinned. Only 12
        /// recents are requested, so after duplicates are skipped there can be fewer than 12
        /// unpinned rows.
        /// </summary>
        private void RefreshRecents()
        {
            try
            {
                var store = CompassRecentStore.Instance;
                var rows = new List<CompassPinRow>();
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var p in store.GetPinned())
                {
                    rows.Add(new CompassPinRow { Id = p.Id, Name = p.Name, IsPinned = true });
                    seen.Add(p.Id);
                }
                foreach (var r in store.GetRecent(12))
                {
                    if (seen.Contains(r.Id)) continue;
                    rows.Add(new CompassPinRow { Id = r.Id, Name = r.Name, IsPinned = false });
                    seen.Add(r.Id);
                }
                RecentList.ItemsSource = rows;
                // The pin count comes from a second GetPinned call. The placeholder text is shown
                // only when both pinned and recent lists produced no rows.
                int total = store.TotalLaunches();
                StatText.Text = rows.Count == 0
                    ? "Nothing yet — your most used and pinned items will show here."
                    : total + " launches  ·  " + store.GetPinned().Count + " pinned";
            }
            catch { }
        }

        private void UpdateEnabledSub()
        {
            try { EnabledSub.Text = EnabledCheck.IsChecked == true
                ? "Active — press your shortcut anytime" : "Turned off — the shortcut won’t open Compass"; } catch { }
        }

        private void UpdateHotkeyChip()
        {
            try
            {
                // Any value other than the two Space combinations, including null, shows the
                // double-Shift label, matching the default in HotkeyToIndex.
                switch (CompassConfig.Current.Hotkey)
                {
                    case "CtrlSpace": HotkeyChip.Text = "Ctrl + Space"; break;
                    case "ShiftSpace": HotkeyChip.Text = "Shift + Space"; break;
                    default: HotkeyChip.Text = "Shift + Shift"; break;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ handlers

        private void Setting_Changed(object sender, RoutedEventArgs e) => ApplyAndSave();
        private void Hotkey_Changed(object sender, SelectionChangedEventArgs e) => ApplyAndSave();

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // OpenPalette performs its own enabled and activation checks and may return without
            // showing anything.
            try { CompassApp.OpenPalette(); }
            catch (Exception ex) { PilotLog.Warn(ex.Message); }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt after clearing the store so the placeholder text replaces the
            // old rows.
            try { CompassRecentStore.Instance.Clear(); RefreshRecents(); } catch { }
        }

        private void PinRow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked button's DataContext must be a CompassPinRow; clicks from any other
                // source are ignored. The row's Id and Name are passed to TogglePin, and the list
                // is then reloaded to show the new state.
                if (!(sender is Button b) || !(b.DataContext is CompassPinRow row)) return;
                CompassRecentStore.Instance.TogglePin(row.Id, row.Name);
                RefreshRecents();
            }
            catch (Exception ex) { PilotLog.Warn("Compass home pin toggle failed: " + ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Common.UI.VelmetixTitleBarBehavior.HandleMouseDown(this, e);
        }

        // ------------------------------------------------------------------ mapping

        private static int HotkeyToIndex(string h)
        {
            // Matching ignores case; anything else, including null, selects index 0.
            if (string.Equals(h, "CtrlSpace", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(h, "ShiftSpace", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0; // DoubleShift
        }
        /// <summary>
        /// Any index other than 1 or 2, including -1 for no selection, yields DoubleShift.
        /// </summary>
        private static string IndexToHotkey(int i) => i == 1 ? "CtrlSpace" : (i == 2 ? "ShiftSpace" : "DoubleShift");

        /// <summary>
        /// The buckets are 10, 20, 30 and 50. A stored 25 selects index 2 (30), 40 selects index 3
        /// (50), and 0 or any negative value selects index 0, so the next save writes the rounded
        /// value.
        /// </summary>
        private static int MaxToIndex(int max) { if (max <= 10) return 0; if (max <= 20) return 1; if (max <= 30) return 2; return 3; }
        private static int IndexToMax(int i) => i == 0 ? 10 : (i == 1 ? 20 : (i == 3 ? 50 : 30));
    }

    /// <summary>
    /// Row model for the pinned and recent list. Id is the key used for de-duplication and pin
    /// toggling, and Name is the label shown and passed back to TogglePin.
    /// </summary>
    internal sealed class CompassPinRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsPinned { get; set; }
    }
}
