using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.TabTinter.Persistence;

namespace PelveRio.TabTinter.Core
{
    /// <summary>
    /// Core engine that subscribes to <c>DockingManager.LayoutUpdated</c>
    /// and applies the active tab colouring theme on every layout pass.
    /// </summary>
    internal static class TabColoringEngine
    {
        private static UIApplication _uiApp;
        private static DependencyObject _dockingManager;
        private static EventHandler _layoutUpdatedHandler;
        private static volatile bool _suspended;

        // Persistent status-badge adorners, keyed by their hosting document tab.
        private static readonly Dictionary<TabItem, TabBadgeAdorner>
            _badgeAdorners = new Dictionary<TabItem, TabBadgeAdorner>();

        /// <summary>
        /// Temporarily stop applying the styles on layout passes.
        /// </summary>
        public static void Suspend() => _suspended = true;
        public static void Resume()  => _suspended = false;

        public static bool IsRunning { get; private set; }

        /// <summary>The theme currently applied to the document tabs.</summary>
        public static TabColoringTheme ActiveTheme { get; set; }

        /// <summary>Fired after the theme has been applied to the tabs.</summary>
        public static event EventHandler ThemeApplied;

        /// <summary>
        /// Hook the dockingmanager LayoutUpdated event. Idempotent.
        /// </summary>
        public static void Start(UIApplication uiApp)
        {
            // A second Start while running does nothing. A failed Start leaves IsRunning false, so
            // a later call retries from scratch.
            if (IsRunning) return;
            if (uiApp == null) return;

            _uiApp = uiApp;
            _suspended = false;

            try
            {
                var wnd = uiApp.MainWindowHandle;
                if (wnd == IntPtr.Zero)
                {
                    TabTinterLog.Warn("Engine.Start: MainWindowHandle is zero.");
                    return;
                }
                var source = HwndSource.FromHwnd(wnd);
                var rootVisual = source?.RootVisual;
                if (rootVisual == null)
                {
                    TabTinterLog.Warn("Engine.Start: WPF root visual not resolvable.");
                    return;
                }

                _dockingManager = ResolveDockRoot(rootVisual);
                if (_dockingManager == null)
                {
                    TabTinterLog.Warn("Engine.Start: dock root (DockingManager / LayoutDocumentPaneControl) not found.");
                    return;
                }
                TabTinterLog.Info($"Engine.Start: dock root resolved as '{_dockingManager.GetType().Name}'.");

                // The dock root's LayoutUpdated event is reached via
                // reflection because its type is not referenced directly.
                var eventInfo = _dockingManager.GetType()
                    .GetEvent("LayoutUpdated", BindingFlags.Public | BindingFlags.Instance);
                if (eventInfo == null)
                {
                    TabTinterLog.Warn("Engine.Start: LayoutUpdated event not found.");
                    return;
                }

                // The delegate is kept in a field because RemoveEventHandler in Stop needs the
                // same delegate instance to unsubscribe.
                _layoutUpdatedHandler = OnLayoutUpdated;
                eventInfo.AddEventHandler(_dockingManager, _layoutUpdatedHandler);
                IsRunning = true;
                TabTinterLog.Info("Engine started — DockingManager.LayoutUpdated subscribed.");

                // First sweep right away so the user sees colours even
                // before they touch the view.
                RefreshNow();
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("Engine.Start failed", ex);
                IsRunning = false;
            }
        }

        public static void Stop()
        {
            try
            {
                if (_dockingManager != null && _layoutUpdatedHandler != null)
                {
                    var eventInfo = _dockingManager.GetType()
                        .GetEvent("LayoutUpdated", BindingFlags.Public | BindingFlags.Instance);
                    eventInfo?.RemoveEventHandler(_dockingManager, _layoutUpdatedHandler);
                }
            }
            catch (Exception ex)
            {
                TabTinterLog.Warn($"Engine.Stop: unsubscribe failed: {ex.Message}");
            }

            // The theme is cleared before the dock root reference is nulled, since
            // LocateDocumentTabs yields nothing once it is null.
            try { ActiveTheme?.ClearTheme(LocateDocumentTabs().ToList()); } catch { }
            ClearAllBadges();
            _layoutUpdatedHandler = null;
            _dockingManager = null;
            IsRunning = false;
            TabTinterLog.Info("Engine stopped.");
        }

        /// <summary>Force an immediate re-apply of the colouring.</summary>
        public static void RefreshNow()
        {
            // RefreshNow passes a null sender. OnLayoutUpdated must not rely on sender.
            if (!IsRunning) return;
            OnLayoutUpdated(null, EventArgs.Empty);
        }

        private static void OnLayoutUpdated(object sender, EventArgs e)
        {
            // This handler runs on every layout pass of the dock root, so it must stay cheap.
            // Suspend is the way to skip a pass, for example while the theme itself changes the
            // tabs, which would re-trigger layout.
            if (_suspended) return;
            try
            {
                if (ActiveTheme == null) return;
                var tabs = LocateDocumentTabs().ToList();
                // With no tabs found, badges are left as they are rather than cleared, and
                // ThemeApplied is not raised.
                if (tabs.Count == 0) return;

                ActiveTheme.SetTheme(_uiApp, tabs);
                if (TabTinterSettingsStore.Current.ShowStatusBadges)
                    UpdateBadges(tabs);
                else
                    ClearAllBadges();
                ThemeApplied?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                TabTinterLog.Warn($"OnLayoutUpdated: {ex.Message}");
            }
        }

        /// <summary>
        /// Walk the visual tree of the docking manager and return every
        /// <see cref="TabItem"/> child.
        /// </summary>
        private static IEnumerable<TabItem> LocateDocumentTabs()
        {
            if (_dockingManager == null) yield break;
            foreach (var child in VisualTreeWalker.Walk(_dockingManager))
            {
                if (child is TabItem tab)
                    yield return tab;
            }
        }

        /// <summary>
        /// Find the first descendant whose type name matches
        /// <paramref name="typeName"/>. Used to reach <c>DockingManager</c>
        /// without a hard reference.
        /// </summary>
        private static DependencyObject FindByTypeName(DependencyObject root, string typeName)
        {
            // Returns the first match in VisualTreeWalker's order. The name comparison is exact,
            // without namespace or case folding.
            foreach (var child in VisualTreeWalker.Walk(root))
                if (child.GetType().Name == typeName)
                    return child;
            return null;
        }

        /// <summary>
        /// Resolve the host the engine subscribes to.
        ///
        /// We try DockingManager first, then fall back to the
        /// <c>LayoutDocumentPaneControl</c> (anywhere in the tree),
        /// preferring an ancestor of it whose type name contains
        /// <c>DockingManager</c>.
        /// </summary>
        private static DependencyObject ResolveDockRoot(DependencyObject root)
        {
            // A DockingManager found anywhere in the tree wins. The pane lookup runs only when
            // none exists.
            var dm = FindByTypeName(root, "DockingManager");
            if (dm != null) return dm;

            var pane = FindByTypeName(root, "LayoutDocumentPaneControl");
            if (pane == null) return null;

            // Prefer the nearest ancestor that looks like DockingManager.
            // Fall back to the pane.
            for (DependencyObject cur = pane; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur.GetType().Name.IndexOf("DockingManager", StringComparison.Ordinal) >= 0)
                    return cur;
            }
            return pane;
        }

        /// <summary>
        /// Recompute badges for every owned document tab and refresh (or strip) adorners.
        /// Ownership is resolved via the native document id read from the TabItem.
        /// </summary>
        private static void UpdateBadges(IEnumerable<TabItem> tabs)
        {
            // Documents with id 0 are dropped because 0 also means no id could be read from a tab.
            // Duplicate ids keep the first entry rather than making ToDictionary throw.
            var byDocId = TabTinterService.Instance.CurrentDocs
                .Where(d => d != null && d.NativeDocId != 0)
                .GroupBy(d => d.NativeDocId)
                .ToDictionary(g => g.Key, g => g.First());
            var alive = new HashSet<TabItem>();
            foreach (var tab in tabs)
            {
                var id = NativePointerUtils.GetTabDocumentId(tab);
                if (id != 0 && byDocId.TryGetValue(id, out var info))
                {
                    TabBadge b = TabBadgeService.Compute(info);
                    EnsureBadgeAdorner(tab)?.SetBadge(b);
                    alive.Add(tab);
                }
            }
            // Remove badges for tabs that no longer hold an owned document.
            foreach (var stale in _badgeAdorners.Keys.Where(t => !alive.Contains(t)).ToList())
                RemoveBadgeAdorner(stale);
        }

        /// <summary>Lazily host a <see cref="TabBadgeAdorner"/> on the tab's <see cref="AdornerLayer"/>.</summary>
        private static TabBadgeAdorner EnsureBadgeAdorner(TabItem tab)
        {
            if (_badgeAdorners.TryGetValue(tab, out var existing)) return existing;
            var layer = AdornerLayer.GetAdornerLayer(tab);
            // A tab with no adorner layer yet, for example before it is loaded, gets no badge and
            // no dictionary entry, so it is retried on the next layout pass.
            if (layer == null) return null;
            var adorner = new TabBadgeAdorner(tab);
            layer.Add(adorner);
            _badgeAdorners[tab] = adorner;
            return adorner;
        }

        private static void RemoveBadgeAdorner(TabItem tab)
        {
            if (!_badgeAdorners.TryGetValue(tab, out var adorner)) return;
            // The entry is dropped before the layer removal is tried, so a failure there cannot
            // leave a stale key behind.
            _badgeAdorners.Remove(tab);
            try { AdornerLayer.GetAdornerLayer(tab)?.Remove(adorner); } catch { }
        }

        private static void ClearAllBadges()
        {
            foreach (var t in _badgeAdorners.Keys.ToList()) RemoveBadgeAdorner(t);
        }
    }

    /// <summary>
    /// A single colouring rule held by the active theme. A rule matches
    /// a tab when the tab's stored PathKey equals the rule's filter.
    /// </summary>
    internal sealed class TabColoringRule
    {
        public SolidColorBrush Brush { get; set; }
        public string PathKeyFilter { get; set; }

        public TabColoringRule(SolidColorBrush brush, string pathKeyFilter = null)
        {
            Brush = brush;
            PathKeyFilter = pathKeyFilter;
        }

        public bool IsMatch(string pathKey)
        {
            // An empty filter never matches, so a rule built without a filter colours nothing. The
            // comparison ignores case, so "A\B" matches "a\b".
            if (string.IsNullOrEmpty(PathKeyFilter)) return false;
            if (string.IsNullOrEmpty(pathKey)) return false;
            return string.Equals(pathKey, PathKeyFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds a style that can be applied to the TabItem
    /// so the accent mode matches the user's preference.
    /// </summary>
    internal sealed class TabColoringStyle
    {
        public string Name { get; }
        public Thickness BorderThickness { get; set; }
        public bool FillBackground { get; set; }

        public TabColoringStyle(string name)
        {
            Name = name;
        }

        public static TabColoringStyle From(TintMode mode, double thickness)
        {
            // Thickness is rounded and clamped to at least 1 pixel, so 0.4 becomes 1 and 2.6
            // becomes 3. A tinted edge therefore never disappears.
            int t = Math.Max(1, (int)Math.Round(thickness));
            switch (mode)
            {
                case TintMode.Fill:
                    return new TabColoringStyle("Fill")
                    {
                        BorderThickness = new Thickness(t),
                        FillBackground = true
                    };
                case TintMode.Border:
                    return new TabColoringStyle("Border")
                    {
                        BorderThickness = new Thickness(t),
                        FillBackground = false
                    };
                case TintMode.Underline:
                    return new TabColoringStyle("Underline")
                    {
                        BorderThickness = new Thickness(0, 0, 0, t),
                        FillBackground = false
                    };
                case TintMode.AccentBar:
                // Any mode not listed, including a future enum value, falls back to the accent
                // bar, which is a border on the left edge only.
                default:
                    return new TabColoringStyle("AccentBar")
                    {
                        BorderThickness = new Thickness(t, 0, 0, 0),
                        FillBackground = false
                    };
            }
        }

        public Style CreateStyle(TabItem ctrl, TabColoringRule rule, Style basedOn = null)
        {
            // When no base style is passed, the new style is based on the tab's current Style.
            // Passing the tab's own generated style back in on each call could chain styles, so
            // callers should supply a stable base.
            var style = new Style(typeof(TabItem), basedOn ?? ctrl.Style);
            var brush = rule.Brush;
            var color = new HSLColor(brush.Color);
            Trigger isSelectedTrigger = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
            Trigger isMouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };

            if (FillBackground)
            {
                style.Setters.Add(new Setter
                {
                    Property = Control.BackgroundProperty,
                    Value = brush
                });
                // Both the hover and selected backgrounds use the 1.1 lightened colour. Freezing
                // the brush lets it be shared by every style built from this rule without change
                // tracking.
                var hover = new SolidColorBrush(color.Lighten(1.1).ToRgb());
                hover.Freeze();
                isMouseOverTrigger.Setters.Add(new Setter
                {
                    Property = Control.BackgroundProperty,
                    Value = hover
                });
                isSelectedTrigger.Setters.Add(new Setter
                {
                    Property = Control.BackgroundProperty,
                    Value = hover
                });

                // Luminance-aware foreground: black text on light
                // backgrounds and white on dark ones. Set both as the
                // Foreground and as the ClientAreaForegroundBrush resource.
                var fgBrush = color.Luminance > 127f ? Brushes.Black : Brushes.White;
                style.Setters.Add(new Setter
                {
                    Property = Control.ForegroundProperty,
                    Value = fgBrush
                });
                // The same brush is also published as a style resource so that templated parts
                // reading ClientAreaForegroundBrush follow the text colour, not only the
                // Foreground property.
                style.Resources["ClientAreaForegroundBrush"] = fgBrush;
            }

            style.Setters.Add(new Setter
            {
                Property = Control.BorderBrushProperty,
                Value = brush
            });
            style.Setters.Add(new Setter
            {
                Property = Control.BorderThicknessProperty,
                Value = BorderThickness
            });
            var thicknessSelected = BorderThickness;
            // In fill mode the selected tab drops to a uniform 1-pixel border so the lightened
            // background carries the selection. Other modes keep the mode's own thickness.
            isSelectedTrigger.Setters.Add(new Setter
            {
                Property = Control.BorderThicknessProperty,
                Value = FillBackground
                    ? new Thickness(1)
                    : thicknessSelected
            });
            var borderSelected = new SolidColorBrush(color.Lighten(0.9).ToRgb());
            borderSelected.Freeze();
            isSelectedTrigger.Setters.Add(new Setter
            {
                Property = Control.BorderBrushProperty,
                Value = FillBackground
                    ? (Brush)Brushes.White
                    : borderSelected
            });
            isMouseOverTrigger.Setters.Add(new Setter
            {
                Property = Control.BorderBrushProperty,
                Value = borderSelected
            });

            // Trigger order matters: WPF applies later triggers over earlier ones, so when a tab
            // is both selected and hovered the mouse-over setters win for the border brush and, in
            // fill mode, the background.
            style.Triggers.Add(isSelectedTrigger);
            style.Triggers.Add(isMouseOverTrigger);
            return style;
        }
    }
}
