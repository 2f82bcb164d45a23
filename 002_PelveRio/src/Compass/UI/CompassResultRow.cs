/*
 * Supplies the rows shown in the palette result list and their 16-pixel icons. CompassIcons caches
 * one image per icon base name under a lock and substitutes the compass icon when a named one
 * fails to load. CompassResultRow takes the action's own image first and otherwise falls back to
 * that cache. Its Has flags combine the row's text with the breadcrumb and shortcut display
 * settings.
 */
using System;
using System.Collections.Generic;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Catalog;
using PelveRio.Compass.Persistence;
using PelveRio.Core.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelveRio.Compass.UI
{
    internal static class CompassIcons
    {
        /// <summary>
        /// Failed loads are cached as null as well, so a name whose image and fallback both fail is
        /// not retried.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly Dictionary<string, ImageSource?> _cache = new();

        public static ImageSource? Get(string? baseName)
        {
            // Null or empty names share the "compass" cache entry.
            if (string.IsNullOrEmpty(baseName)) baseName = "compass";
            lock (_lock)
            {
                if (_cache.TryGetValue(baseName!, out var cached)) return cached;
                var img = IconLoader.LoadPngByFileName(baseName + "_light16.png");
                if (img == null && baseName != "compass")
                    img = IconLoader.LoadPngByFileName("compass_light16.png");
                _cache[baseName!] = img;
                return img;
            }
        }
    }

    /// <summary>
    /// Result row wrapper over a CompassAction for the palette list; resolves the 16px
    /// icon once.
    /// </summary>
    internal sealed class CompassResultRow
    {
        public CompassAction? Action { get; }
        public CompassResultRow(CompassAction? action)
        {
            Action = action;
            // The icon is resolved once at construction. A null action still gets the default
            // compass icon.
            Icon = action?.IconImage ?? CompassIcons.Get(action?.IconKey);
        }
        public string Title => Action != null ? Action.Title : "";
        public string Breadcrumb => Action != null ? Action.Breadcrumb : "";
        public string Shortcut => Action != null ? Action.Shortcut : "";
        public string KindBadge => Action != null ? Action.KindBadge : "";
        public ImageSource? Icon { get; }
        /// <summary>
        /// The config is read on each get, so the flag follows the setting in force when the
        /// binding reads it, not when the row was created.
        /// </summary>
        public bool HasBreadcrumb => CompassConfig.Current.ShowBreadcrumb && !string.IsNullOrEmpty(Breadcrumb);
        public bool HasShortcut => CompassConfig.Current.ShowShortcutChips && !string.IsNullOrEmpty(Shortcut);
        public bool HasBadge => !string.IsNullOrEmpty(KindBadge);

        /// <summary>True when this row shows the pin toggle.</summary>
        public bool ShowPin { get; set; }
        public bool IsPinned { get; set; }
    }
}
