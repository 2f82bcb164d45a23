/*
 * Draws a small status dot in the top-right corner of a tab and decides which dot applies.
 * TabBadgeService records save times per path key. Compute returns RecentlySaved for four seconds
 * after NoteSave, otherwise ReadOnly for read-only documents, and otherwise None. The adorner
 * redraws only when SetBadge changes the badge.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelveRio.TabTinter.Core
{
    internal sealed class TabBadgeAdorner : Adorner
    {
        private TabBadge _badge = TabBadge.None;

        public TabBadgeAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Not hit-testable, so clicks pass through to the tab underneath.
            IsHitTestVisible = false;
        }

        public void SetBadge(TabBadge badge)
        {
            // Skipping an unchanged badge avoids a redraw on every refresh.
            if (_badge == badge) return;
            _badge = badge;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_badge == TabBadge.None) return;

            var size = AdornedElement.RenderSize;
            if (size.Width <= 0 || size.Height <= 0) return;

            // The center sits 8.5 units in from the right edge (5 margin plus 3.5 radius) and 8.5
            // down, so on a 120-wide tab it is at x = 111.5.
            var center = new Point(size.Width - 5.0 - 3.5, 8.5);

            Brush fill;
            switch (_badge)
            {
                case TabBadge.WorkshareUnsynced: fill = Brushes.DarkOrange;      break;
                case TabBadge.ReadOnly:          fill = Brushes.Gray;            break;
                case TabBadge.RecentlySaved:     fill = Brushes.MediumSeaGreen;  break;
                case TabBadge.WorkshareConflict: fill = Brushes.Crimson;         break;
                default: return;
            }

            // A mostly opaque white disc of radius 5 is drawn first, leaving a 1.5-unit halo
            // around the 3.5-radius colored dot.
            var ring = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
            ring.Freeze();
            dc.DrawEllipse(ring, null, center, 5.0, 5.0);
            dc.DrawEllipse(fill, null, center, 3.5, 3.5);
        }
    }

    internal static class TabBadgeService
    {
        /// <summary>
        /// Keys compare case-insensitively. Entries stay until Forget is called, and Compute only
        /// checks their age.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _recentSaves =
            new Dictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan SavedBadgeWindow = TimeSpan.FromSeconds(4.0);

        public static void NoteSave(string pathKey)
        {
            if (string.IsNullOrEmpty(pathKey)) return;
            _recentSaves[pathKey] = DateTime.UtcNow;
        }

        public static void Forget(string pathKey)
        {
            if (string.IsNullOrEmpty(pathKey)) return;
            _recentSaves.Remove(pathKey);
        }

        public static TabBadge Compute(DocumentTabInfo info)
        {
            if (info == null) return TabBadge.None;

            // A recent save wins over read-only: a read-only file noted 2 seconds ago shows
            // RecentlySaved, and after 4 seconds it falls back to ReadOnly.
            if (info.PathKey != null
                && _recentSaves.TryGetValue(info.PathKey, out var t)
                && DateTime.UtcNow - t < SavedBadgeWindow)
                return TabBadge.RecentlySaved;

            if (info.IsReadOnly) return TabBadge.ReadOnly;

            return TabBadge.None;
        }
    }
}
