using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace PelveRio.TabTinter.Core
{
    /// <summary>
    /// The colouring applied to Revit's document tabs: one rule per coloured document (its brush
    /// and path key) and the project and family styles. A tab is matched to its document through
    /// the native document id, and restyled only when its colour or style changed, since every
    /// restyle triggers another layout pass.
    /// </summary>
    internal sealed class TabColoringTheme
    {
        private readonly Dictionary<long, DocumentTabInfo> _docsById;
        private readonly List<TabColoringRule> _rules;
        private readonly TabColoringStyle _projectStyle;
        private readonly TabColoringStyle _familyStyle;
        private readonly Dictionary<TabItem, Style> _originalStyles = new Dictionary<TabItem, Style>();
        private readonly Dictionary<TabItem, Style> _applied = new Dictionary<TabItem, Style>();
        private readonly Dictionary<TabItem, Color> _appliedColors = new Dictionary<TabItem, Color>();

        public TabColoringTheme(IEnumerable<DocumentTabInfo> coloredDocs, TabColoringStyle projectStyle, TabColoringStyle familyStyle)
        {
            var docs = coloredDocs.Where(d => d != null).ToList();
            _docsById = docs.Where(d => d.NativeDocId != 0).GroupBy(d => d.NativeDocId).ToDictionary(g => g.Key, g => g.First());
            _rules = docs.Select(d => new TabColoringRule(Frozen(d.CurrentColor), d.PathKey)).ToList();
            _projectStyle = projectStyle;
            _familyStyle = familyStyle;
        }

        public void SetTheme(UIApplication uiApp, List<TabItem> tabs)
        {
            foreach (var tab in tabs)
            {
                if (!_docsById.TryGetValue(NativePointerUtils.GetTabDocumentId(tab), out var info)) continue;
                var rule = _rules.FirstOrDefault(r => r.IsMatch(info.PathKey));
                if (rule == null) continue;
                if (_applied.TryGetValue(tab, out var mine) && ReferenceEquals(tab.Style, mine)
                    && _appliedColors[tab] == rule.Brush.Color) continue;

                if (!_originalStyles.ContainsKey(tab)) _originalStyles[tab] = tab.Style;
                var style = (info.IsFamily ? _familyStyle : _projectStyle).CreateStyle(tab, rule, _originalStyles[tab]);
                tab.Style = style;
                _applied[tab] = style;
                _appliedColors[tab] = rule.Brush.Color;
            }
        }

        /// Gives every tab this theme restyled its own style back.
        public void ClearTheme(List<TabItem> tabs)
        {
            foreach (var tab in tabs)
                if (_originalStyles.TryGetValue(tab, out var original)) tab.Style = original;
            _originalStyles.Clear();
            ResetSlots();
        }

        /// Forgets which tab holds which style, so the next pass restyles every tab.
        public void ResetSlots()
        {
            _applied.Clear();
            _appliedColors.Clear();
        }

        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
