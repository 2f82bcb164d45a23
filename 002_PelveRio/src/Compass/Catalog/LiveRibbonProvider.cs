/*
 * Walks the Revit ribbon through Autodesk.Windows ComponentManager and builds a map from button id
 * to LiveAddinInfo. CaptureLiveAddins goes through every tab and panel and passes each panel's
 * items to Collect. Collect recurses into row panels, keeping the current prefix, and into list
 * buttons, adding the list's label to the prefix. It hands each plain RibbonButton to Add. Most
 * property reads have their own guard, so one failing item is skipped without stopping the walk.
 * Any other exception is logged, and the map is returned with whatever was collected up to that
 * point.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Autodesk.Windows;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// Recursive ribbon walker over Autodesk.Windows items (RibbonButton, RibbonRowPanel,
    /// RibbonListButton); reads every add-in button (icon, label, Revit command id).
    internal static class LiveRibbonProvider
    {
        /// API thread: snapshot add-in ribbon state {commandId → live icon/text}.
        public static Dictionary<string, LiveAddinInfo> CaptureLiveAddins()
        {
            // Ordinal keys, so ids that differ only in case are kept apart, although the
            // "CustomCtrl" filter in Add ignores case.
            var map = new Dictionary<string, LiveAddinInfo>(StringComparer.Ordinal);
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return map;
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    string tabTitle = null;
                    // The title is read before the null check; a null tab is then skipped.
                    try { tabTitle = tab != null ? tab.Title : null; } catch { }
                    if (tab == null) continue;
                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        RibbonPanelSource src = null;
                        try { src = panel != null ? panel.Source : null; } catch { }
                        if (src == null) continue;
                        string panelTitle = null;
                        try { panelTitle = src.Title; } catch { }
                        // Top-level panel items start with no label prefix.
                        Collect(src.Items, tabTitle, panelTitle, null, map);
                    }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Compass: live ribbon capture failed: " + ex.Message);
            }
            return map;
        }

        private static void Collect(IEnumerable<RibbonItem> items, string tabTitle, string panelTitle, string parentPrefix, Dictionary<string, LiveAddinInfo> map)
        {
            if (items == null) return;
            foreach (RibbonItem item in items)
            {
                try
                {
                    var row = item as RibbonRowPanel;
                    // Row panels only group buttons visually, so they pass the prefix through
                    // unchanged.
                    if (row != null) { Collect(row.Items, tabTitle, panelTitle, parentPrefix, map); continue; }
                    var list = item as RibbonListButton;
                    if (list != null)
                    {
                        string listText = null;
                        try { listText = item.Text; } catch { }
                        // For example, a list labelled "Save\n As" becomes the prefix "Save As",
                        // and a button "Copy" inside it gets the text "Save As: Copy".
                        string pfx = Combine(parentPrefix, Normalize(listText));
                        Collect(list.Items, tabTitle, panelTitle, pfx, map);
                        continue;
                    }
                    var btn = item as RibbonButton;
                    if (btn != null) Add(btn, tabTitle, panelTitle, parentPrefix, map);
                }
                catch { }
            }
        }

        private static void Add(RibbonButton btn, string tabTitle, string panelTitle, string parentPrefix, Dictionary<string, LiveAddinInfo> map)
        {
            string id = null;
            string rawText = null;
            try { id = btn.Id; } catch { }
            // Falls back to Cookie when Id is blank; a button with neither is not recorded.
            if (string.IsNullOrWhiteSpace(id)) { try { id = btn.Cookie; } catch { } }
            if (string.IsNullOrWhiteSpace(id)) return;
            // Only add-in buttons are kept, meaning those whose id contains "CustomCtrl" in any
            // case.
            if (id.IndexOf("CustomCtrl", StringComparison.OrdinalIgnoreCase) < 0) return;
            // The first button found with an id wins; later duplicates are ignored.
            if (map.ContainsKey(id)) return;

            try { rawText = btn.Text; } catch { }
            string text = Combine(parentPrefix, Normalize(rawText));

            ImageSource icon = null;
            // The large image is preferred, and the small one is used only when no large image is
            // set.
            try { icon = btn.LargeImage ?? btn.Image; } catch { }
            if (icon != null)
            {
                // A frozen WPF image can be read from threads other than the one that created it.
                try { if (icon.CanFreeze && !icon.IsFrozen) icon.Freeze(); } catch { }
            }

            // The flag is set when the tab title contains the marker, or when the id contains the
            // tools panel path segment.
            bool isVelmetix =
                (!string.IsNullOrEmpty(tabTitle) && tabTitle.IndexOf("VELMETIX", StringComparison.OrdinalIgnoreCase) >= 0) ||
                id.IndexOf("%VELMETIX Tools%", StringComparison.OrdinalIgnoreCase) >= 0;

            map[id] = new LiveAddinInfo
            {
                Icon = icon,
                IsVelmetix = isVelmetix,
                TabTitle = tabTitle,
                PanelTitle = panelTitle,
                Text = text,
            };
        }

        private static string Combine(string prefix, string text)
        {
            // With no prefix, the result is the text, or "" when the text is null; with no text,
            // it is just the prefix.
            if (string.IsNullOrEmpty(prefix)) return text ?? "";
            if (string.IsNullOrEmpty(text)) return prefix;
            return prefix + ": " + text;
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Turns every run of whitespace, including line breaks, into a single space, then
            // trims the ends.
            return Regex.Replace(s, @"\s+", " ").Trim();
        }
    }
}
