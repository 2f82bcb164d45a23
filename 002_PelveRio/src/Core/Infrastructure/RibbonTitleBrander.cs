using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Windows;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Paints the titles of the add-in's ribbon panels while a tab whose title contains "VELMETIX"
    /// is active, and puts back the original brushes and font weights when another tab is selected.
    /// </summary>
    internal static class RibbonTitleBrander
    {
        /// <summary>
        /// Titles are matched case-insensitively against the trimmed TextBlock text. A panel with
        /// the same name on a VELMETIX tab from another add-in would be painted too.
        /// </summary>
        private static readonly HashSet<string> PanelTitles = new(StringComparer.OrdinalIgnoreCase)
        {
            "pelverio.com", "Data", "Modeling", "Structural", "Reinforcement", "Workspace", "Quality", "Publish",
            "Pilot AI"
        };

        private static readonly System.Windows.Media.Color BrandNavy =
            System.Windows.Media.Color.FromRgb(0x1E, 0x3A, 0x5F); // #1E3A5F
        private static readonly System.Windows.Media.Color SoftWhite =
            System.Windows.Media.Color.FromRgb(0xF5, 0xF7, 0xFA); // #F5F7FA

        private static Func<bool>? _isDark;
        private static Autodesk.Revit.UI.UIControlledApplication? _app;
        private static bool _hooked;
        private static object? _lastActiveTab;
        /// <summary>
        /// A value of -1 means "not yet applied", so the next tick repaints without waiting for the
        /// throttle.
        /// </summary>
        private static long _lastApplyMs = -1;
        private static FrameworkElement? _ribbonEl;

        /// <summary>
        /// The first value seen for an element is kept, so repainting never overwrites the original
        /// with brand colours; the entries are cleared only in RestoreAll.
        /// </summary>
        private static readonly Dictionary<Border, Brush> _stripOrigBg = new();
        private static readonly Dictionary<TextBlock, Brush> _textOrigFg = new();
        private static readonly Dictionary<TextBlock, FontWeight> _textOrigWeight = new();

        // Stopwatch (not wall-clock time) for the on-band throttle.
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static void Initialize(UIControlledApplication app, Func<bool> isDarkTheme)
        {
            _app = app;
            _isDark = isDarkTheme;
            // Subscribe directly to ComponentManager.Ribbon.LayoutUpdated.
            EnsureRibbonHook();
            // _hooked guards only the Idling subscription; the LayoutUpdated hook is tracked
            // separately through _ribbonEl.
            if (_hooked) return;
            try
            {
                // Fallback pump only — LayoutUpdated is the primary mechanism.
                app.Idling += OnIdling;
                _hooked = true;
            }
            catch { }
        }

        public static void Shutdown(UIControlledApplication? app)
        {
            try { if (_ribbonEl != null) _ribbonEl.LayoutUpdated -= OnRibbonLayoutUpdated; }
            catch { }
            finally { _ribbonEl = null; }
            if (!_hooked) return;
            // Falls back to the application captured in Initialize when no application is passed
            // in.
            try { (app ?? _app)!.Idling -= OnIdling; } catch { }
            finally { _hooked = false; }
        }

        /// <summary>
        /// Single subscription per ribbon root. The root is re-checked on every
        /// tick, and the hook moves when the root has changed.
        /// </summary>
        private static void EnsureRibbonHook()
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                // Returns when the ribbon is still the same instance, so calling this on every
                // tick never adds a duplicate handler.
                if (ribbon == null || ReferenceEquals(ribbon, _ribbonEl)) return;
                if (_ribbonEl != null)
                {
                    try { _ribbonEl.LayoutUpdated -= OnRibbonLayoutUpdated; } catch { }
                }
                // LayoutUpdated can fire very often; the 800 ms throttle in Tick limits how often
                // the tree is walked.
                ribbon.LayoutUpdated += OnRibbonLayoutUpdated;
                _ribbonEl = ribbon;
            }
            catch { }
        }

        private static void OnRibbonLayoutUpdated(object? sender, EventArgs e)
            => Tick();

        /// <summary>
        /// Drops the 800 ms throttle and the remembered active tab, then runs
        /// the full walk again.
        /// </summary>
        public static void ForceReapply()
        {
            _lastApplyMs = -1;
            // Moves _lastActiveTab off the current tab, so the next tick sees a tab change and
            // repaints at once.
            _lastActiveTab = null; // force the idle-branch restore pass
            Tick();
        }

        private static void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            try { Tick(); }
            catch { }
        }

        /// <summary>
        /// Cheap idle pass. The visual tree is not walked while no VELMETIX* tab is
        /// active. While an VELMETIX* tab is selected, the panel titles are repainted
        /// at most once per 800 ms.
        /// </summary>
        private static void Tick()
        {
            try
            {
                var rb = ComponentManager.Ribbon;
                if (rb == null) return;
                EnsureRibbonHook();

                var activeTab = rb.ActiveTab;
                string? activeTitle = null;
                try { activeTitle = activeTab?.Title; } catch { }
                var activeIsVelmetix = !string.IsNullOrEmpty(activeTitle)
                                  && activeTitle.IndexOf("VELMETIX", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!activeIsVelmetix)
                {
                    // Non-VELMETIX tabs are also recorded, so returning to a VELMETIX tab counts as
                    // a tab change and repaints immediately.
                    _lastActiveTab = activeTab;
                    // Leaving an VELMETIX tab: put the strips and texts back to
                    // their original look.
                    if (_stripOrigBg.Count > 0 || _textOrigFg.Count > 0) RestoreAll();
                    return;
                }

                var tabChanged = !ReferenceEquals(activeTab, _lastActiveTab);
                _lastActiveTab = activeTab;
                var now = _clock.ElapsedMilliseconds;
                // Repaints on a tab switch, on the first pass, or when more than 800 ms have
                // passed; for example, at 1000 ms after a repaint at 100 ms.
                if (tabChanged || _lastApplyMs < 0 || now - _lastApplyMs > ThrottleMs)
                {
                    // Only stamp the throttle when panel titles were found —
                    // an empty pass is retried next tick.
                    _lastApplyMs = Apply(rb) > 0 ? now : -1;
                }
            }
            catch { /* never break ribbon rendering over chrome branding */ }
        }

        private const long ThrottleMs = 800;

        /// <summary>Walks the visual tree and repaints title bands + text. Returns how many panel titles it found.</summary>
        private static int Apply(object ribbonObj)
        {
            if (ribbonObj is not DependencyObject rb) return 0;

            bool dark = false;
            try { dark = _isDark?.Invoke() ?? false; } catch { }

            // LIGHT mode: each panel title's strip becomes #1E3A5F and the title
            // text turns white.
            // DARK mode: inverted — soft-white strip, navy text.
            var band   = new SolidColorBrush(dark ? SoftWhite : BrandNavy);
            // Title text on a strip gets the contrasting colour, while a title with no strip found
            // gets the band colour, to show against the panel's own background.
            var onBand = new SolidColorBrush(dark ? BrandNavy : System.Windows.Media.Colors.White);
            var bare   = new SolidColorBrush(dark ? SoftWhite : BrandNavy);
            // Freezing makes the brushes read-only and shareable, since the same instance is
            // assigned to many elements.
            band.Freeze(); onBand.Freeze(); bare.Freeze();

            int found = 0;
            Paint(rb, band, onBand, bare, ref found);
            return found;
        }

        private static void Paint(DependencyObject node, Brush band, Brush onBand, Brush bare, ref int found)
        {
            if (node == null) return;

            if (node is TextBlock tb && tb.Text != null && PanelTitles.Contains(tb.Text.Trim()))
            {
                // Only visible titles are branded, so titles on hidden tabs
                // stay untouched until their tab is shown.
                bool visible = false;
                try { visible = tb.IsVisible; } catch { }
                if (visible)
                {
                    found++;
                    var strip = FindTitleStrip(tb);
                    if (strip != null)
                    {
                        // The originals are captured before anything is painted, and only on the
                        // first sighting, so RestoreAll puts back Revit's own look and never a
                        // brand colour.
                        if (!_stripOrigBg.ContainsKey(strip)) _stripOrigBg[strip] = strip.Background;
                        strip.Background = band;
                    }

                    if (!_textOrigFg.ContainsKey(tb)) _textOrigFg[tb] = tb.Foreground;
                    if (!_textOrigWeight.ContainsKey(tb)) _textOrigWeight[tb] = tb.FontWeight;
                    tb.Foreground = (strip != null) ? onBand : bare;
                    tb.FontWeight = FontWeights.SemiBold;
                }
            }

            int n = 0;
            // If the children cannot be counted, this subtree is skipped; a title already painted
            // in this node stays painted.
            try { n = VisualTreeHelper.GetChildrenCount(node); } catch { return; }
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = null;
                try { child = VisualTreeHelper.GetChild(node, i); } catch { }
                Paint(child, band, onBand, bare, ref found);
            }
        }

        /// <summary>Put every stripped Border and text back to its captured original.</summary>
        private static void RestoreAll()
        {
            foreach (var kv in _stripOrigBg) { try { kv.Key.Background = kv.Value; } catch { } }
            foreach (var kv in _textOrigFg) { try { kv.Key.Foreground = kv.Value; } catch { } }
            foreach (var kv in _textOrigWeight) { try { kv.Key.FontWeight = kv.Value; } catch { } }
            // The maps are emptied after the restore, so the next visit captures the originals
            // afresh and holds no references to elements that may have been discarded.
            _stripOrigBg.Clear();
            _textOrigFg.Clear();
            _textOrigWeight.Clear();
        }

        // Walk up from the title TextBlock to its enclosing strip Border. The
        // first Border with a non-zero height under 40 is taken as the strip.
        // Zero-height borders are skipped, the 40 ceiling keeps the walk from
        // painting a whole tab body, and the walk stops after 6 steps.
        private static Border? FindTitleStrip(DependencyObject start)
        {
            DependencyObject cur = start;
            // At most 6 ancestors are checked; the start element itself is never returned, even
            // when it is a Border.
            for (int d = 0; d < 6 && cur != null; d++)
            {
                DependencyObject parent = null;
                try { parent = VisualTreeHelper.GetParent(cur); } catch { }
                cur = parent;
                if (cur is Border b && b.ActualHeight > 0 && b.ActualHeight < 40)
                    return b;
            }
            return null;
        }
    }
}
