/*
 * Builds a list of CompassAction entries from two sources: the KeyboardShortcuts.xml under the
 * roaming Autodesk Revit folder, and a dictionary of add-in buttons read from the live ribbon.
 * Provide reads the xml first, turning built-in commands into RevitCommand actions; add-in ids
 * become add-in actions only when the live dictionary holds them. It then adds each live entry the
 * xml pass did not claim. A seen set keyed by command id links the two passes, and helpers turn
 * the xml attribute strings into names, breadcrumbs and shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// <summary>
    /// Parses KeyboardShortcuts.xml into every native Revit command
    /// (+ contextual tabs) with breadcrumb and shortcut.
    /// CustomCtrl = AddinCommandBinding ids are only kept when the live
    /// ribbon knows them; add-in buttons missing from the xml come from the live ribbon.
    /// </summary>
    internal static class RevitCommandProvider
    {
        public static System.Collections.Generic.IEnumerable<CompassAction> Provide(int revitVersion, System.Collections.Generic.IReadOnlyDictionary<string, LiveAddinInfo> liveAddins)
        {
            var list = new List<CompassAction>();
            // Command ids already emitted, compared case-sensitively; shared by both passes so the
            // live pass skips ids the xml pass claimed.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // ── 1. KeyboardShortcuts.xml path (has shortcuts + breadcrumbs) ──
            try
            {
                var xmlPath = FindShortcutsFile(revitVersion);
                if (xmlPath != null)
                {
                    var doc = XDocument.Load(xmlPath);
                    // A second filter on title plus breadcrumb, ignoring case, so entries with
                    // different ids but the same visible label and path appear only once.
                    var seenLabel = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // dedupe across languages
                    foreach (var el in doc.Descendants("ShortcutItem"))
                    {
                        var id = (string)el.Attribute("CommandId");
                        if (string.IsNullOrWhiteSpace(id)) continue;
                        // The prefix check ignores case, while seen compares ids exactly.
                        var isCustom = id.StartsWith("CustomCtrl", StringComparison.OrdinalIgnoreCase);
                        var name = Normalize((string)el.Attribute("CommandName"));
                        var crumb = BreadcrumbFrom((string)el.Attribute("Paths"));
                        var sc = ShortcutFrom((string)el.Attribute("Shortcuts"));

                        // AddinCommandBinding: only kept when the live ribbon knows it
                        if (isCustom)
                        {
                            // An add-in id missing from the live dictionary is dropped without
                            // being added to seen, and a repeated id is dropped by seen.Add.
                            if (liveAddins != null && liveAddins.TryGetValue(id, out var info) && seen.Add(id))
                            {
                                // The name falls back from the xml name to the live button text,
                                // then to the last segment of the id.
                                if (string.IsNullOrWhiteSpace(name)) name = string.IsNullOrWhiteSpace(info.Text) ? PrettyFromId(id) : info.Text;
                                if (string.IsNullOrWhiteSpace(crumb)) crumb = BuildCrumb(info);
                                list.Add(MakeAddin(id, name, crumb, sc, info));
                            }
                            continue;
                        }

                        // The id is recorded before the label check, so an id rejected as a
                        // duplicate label stays claimed.
                        if (!seen.Add(id)) continue;
                        if (string.IsNullOrWhiteSpace(name)) name = PrettyFromId(id);
                        if (!seenLabel.Add(name + "|" + crumb)) continue;

                        list.Add(new CompassAction
                        {
                            Kind = CompassActionKind.RevitCommand,
                            Id = "cmd:" + id,
                            Title = name,
                            Breadcrumb = crumb,
                            Shortcut = sc,
                            KindBadge = "Command",
                            IconKey = "compass_cmd",
                            CommandId = id,
                            SearchBlob = (name + " " + crumb).ToLowerInvariant(),
                        });
                    }
                }
            }
            catch (Exception ex) { PilotLog.Warn("Compass: parsing KeyboardShortcuts failed: " + ex.Message); }

            // ── 2. Live ribbon fallback: any AddinCommandBinding button the
            //      xml path didn't already provide
            if (liveAddins != null)
            {
                // Runs even when the xml was missing or failed to parse, so add-in buttons still
                // appear; entries added here have no shortcut.
                foreach (var kv in liveAddins)
                {
                    if (seen.Contains(kv.Key)) continue;
                    var info = kv.Value;
                    var name = string.IsNullOrWhiteSpace(info.Text) ? PrettyFromId(kv.Key) : info.Text;
                    var crumb = BuildCrumb(info);
                    list.Add(MakeAddin(kv.Key, name, crumb, null, info));
                }
            }

            return list;
        }

        /// <summary>
        /// Kind and badge depend on IsVelmetix, and the live icon image is used instead of an icon
        /// key.
        /// </summary>
        private static CompassAction MakeAddin(string id, string name, string crumb, string sc, LiveAddinInfo info)
        {
            return new CompassAction
            {
                Kind = info.IsVelmetix ? CompassActionKind.PelveRio : CompassActionKind.OtherPlugin,
                Id = "cmd:" + id,
                Title = name,
                Breadcrumb = crumb,
                Shortcut = sc,
                KindBadge = info.IsVelmetix ? "VELMETIX Tools" : "Add-in",
                CommandId = id,
                IconImage = info.Icon,
                SearchBlob = (name + " " + crumb).ToLowerInvariant(),
            };
        }

        /// <summary>Tab › Panel from the live ribbon for this command.</summary>
        private static string BuildCrumb(LiveAddinInfo info)
        {
            if (info == null) return "";
            var tab = info.TabTitle;
            var panel = info.PanelTitle;
            // When both are non-empty they are joined, e.g. "Add-Ins › Tools"; otherwise the
            // result is the first non-null of tab and panel, or an empty string.
            if (!string.IsNullOrEmpty(tab) && !string.IsNullOrEmpty(panel)) return tab + " › " + panel;
            return tab ?? panel ?? "";
        }

        private static string FindShortcutsFile(int version)
        {
            try
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var baseDir = Path.Combine(roaming, "Autodesk", "Revit");
                if (!Directory.Exists(baseDir)) return null;

                // Each subfolder counts as a candidate only when it holds a KeyboardShortcuts.xml.
                var candidates = Directory.GetDirectories(baseDir)
                    .Select(d => Path.Combine(d, "KeyboardShortcuts.xml"))
                    .Where(File.Exists).ToList();
                if (candidates.Count == 0) return null;

                if (version > 0)
                {
                    // The first candidate whose full path contains the version digits, e.g. 2024,
                    // is returned; otherwise the newest year wins.
                    var exact = candidates.FirstOrDefault(p => p.IndexOf(version.ToString(), StringComparison.Ordinal) >= 0);
                    if (exact != null) return exact;
                }
                // newest by year folder
                return candidates.OrderByDescending(ExtractYear).First();
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes the first 20xx run anywhere in the path, e.g. 2025; paths without one sort last
        /// with 0.
        /// </summary>
        private static int ExtractYear(string path)
        {
            var m = Regex.Match(path, @"(20\d{2})");
            return m.Success ? int.Parse(m.Value) : 0;
        }

        private static string Normalize(string s)
        {
            // Collapses whitespace runs such as line breaks or double spaces into one space, so
            // names compare equal in the label filter.
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>Paths chain (Tab>Panel>Pulldown) → "Tab › Panel › …" without the command itself.</summary>
        private static string BreadcrumbFrom(string paths)
        {
            if (string.IsNullOrWhiteSpace(paths)) return "";
            // Paths holds alternative locations separated by ';'; the first non-contextual one
            // wins, and a contextual one is used only when no other path exists.
            var parts = paths.Split(new[] { ';' });
            string best = null;
            foreach (var raw in parts)
            {
                var p = raw.Trim();
                if (p.Length == 0) continue;
                if (p.StartsWith("Contextual Tabs", StringComparison.OrdinalIgnoreCase))
                {
                    if (best == null) best = p; // keep contextual as fallback
                    continue;
                }
                best = p;
                break;
            }
            if (best == null) best = "";
            // E.g. "Architecture>Build;Contextual Tabs>Modify" gives "Architecture › Build".
            return best.Replace(">", " › ");
        }

        private static string ShortcutFrom(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Several shortcuts are joined by '#' and only the first is kept, e.g. "VV#F2" gives
            // "VV".
            var first = s.Split(new[] { '#' })[0].Trim();
            return string.IsNullOrWhiteSpace(first) ? null : first;
        }

        private static string PrettyFromId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "(command)";
            if (id.StartsWith("CustomCtrl", StringComparison.OrdinalIgnoreCase))
            {
                // For add-in ids the last '%' segment is used as the name, e.g. "A%B%Button" gives
                // "Button".
                var segs = id.Split(new[] { '%' });
                return segs.Length > 0 ? segs[segs.Length - 1] : id;
            }
            var t = id;
            // Built-in ids lose an ID_ prefix and become title case, e.g. ID_OBJECTS_WALL gives
            // "Objects Wall".
            if (t.StartsWith("ID_")) t = t.Substring(3);
            t = t.Replace('_', ' ').ToLowerInvariant();
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t);
        }
    }
}
