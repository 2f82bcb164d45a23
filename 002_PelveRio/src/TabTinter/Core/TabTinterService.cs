using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.TabTinter.Persistence;
using Color = System.Windows.Media.Color;

namespace PelveRio.TabTinter.Core
{
    /// <summary>
    /// Tab Tinter's state on the Revit side: the open documents with their colours (a manual pin,
    /// else the palette slot kept for the file, rotated by the palette seed) and the theme handed
    /// to <see cref="TabColoringEngine"/> while tinting is enabled.
    /// </summary>
    internal sealed class TabTinterService
    {
        public static TabTinterService Instance { get; } = new TabTinterService();

        private UIApplication _uiApp;
        private IReadOnlyList<DocumentTabInfo> _docs = new List<DocumentTabInfo>();

        /// Snapshot of the open documents as of the last Refresh.
        public IReadOnlyList<DocumentTabInfo> CurrentDocs => _docs;

        /// Raised after every Refresh.
        public event EventHandler DocsRefreshed;

        private TabTinterService() { }

        public void Bind(UIApplication uiApp)
        {
            if (uiApp == null || ReferenceEquals(uiApp, _uiApp)) return;
            Unbind();
            _uiApp = uiApp;
            try
            {
                uiApp.Application.DocumentSaved += OnDocumentSaved;
                uiApp.Application.DocumentClosed += OnDocumentClosed;
            }
            catch (Exception ex) { TabTinterLog.Warn("Bind: document events not hooked: " + ex.Message); }
            TabTinterLog.Info("Service bound.");
        }

        public void Unbind()
        {
            if (_uiApp == null) return;
            try
            {
                _uiApp.Application.DocumentSaved -= OnDocumentSaved;
                _uiApp.Application.DocumentClosed -= OnDocumentClosed;
            }
            catch { }
            TabColoringEngine.Stop();
            TabColoringEngine.ActiveTheme = null;
            _uiApp = null;
            _docs = new List<DocumentTabInfo>();
        }

        /// <summary>
        /// Re-reads the open documents, assigns their colours and, when enabled, hands the new
        /// theme to the engine, which paints at once (live mode keeps repainting on layout passes).
        /// </summary>
        public void Refresh()
        {
            if (_uiApp == null) return;
            var settings = TabTinterSettingsStore.Current;
            var palette = ResolveEffectivePalette(settings);
            var docs = new List<DocumentTabInfo>();
            try
            {
                Document active = null;
                try { active = _uiApp.ActiveUIDocument?.Document; } catch { }
                foreach (Document doc in _uiApp.Application.Documents)
                {
                    if (doc == null || doc.IsLinked) continue;
                    var info = DocumentTabInfo.Capture(doc, active);
                    if (info == null) continue;
                    if (settings.ManualColors.TryGetValue(info.PathKey, out var hex) && TryParseHex(hex, out var manual))
                    {
                        info.CurrentColor = manual;
                        info.HasManualOverride = true;
                    }
                    else if (settings.AutoColorEnabled)
                    {
                        int slot = TabTinterSettingsStore.AcquireSlot(info.PathKey, palette.Length);
                        info.CurrentColor = palette[(slot + settings.PaletteSeed) % palette.Length];
                    }
                    docs.Add(info);
                }
            }
            catch (Exception ex) { TabTinterLog.Warn("Refresh: document scan failed: " + ex.Message); }

            _docs = docs;
            try { DocsRefreshed?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { TabTinterLog.Warn("DocsRefreshed subscriber threw: " + ex.Message); }

            if (!settings.Enabled)
            {
                TabColoringEngine.Stop();
                TabColoringEngine.ActiveTheme = null;
                return;
            }
            // Stop restores the tabs' own styles under the old theme before the new one applies.
            TabColoringEngine.Stop();
            TabColoringEngine.ActiveTheme = new TabColoringTheme(
                docs.Where(d => d.HasManualOverride || settings.AutoColorEnabled),
                TabColoringStyle.From(settings.ProjectMode, settings.ProjectThickness),
                TabColoringStyle.From(settings.FamilyMode, settings.FamilyThickness));
            TabColoringEngine.Start(_uiApp);
            ApplyLiveModeFromSettings();
        }

        /// Live mode repaints on every layout pass of the dock; otherwise only on Refresh.
        public void ApplyLiveModeFromSettings()
        {
            if (TabTinterSettingsStore.Current.LiveMode) TabColoringEngine.Resume();
            else TabColoringEngine.Suspend();
        }

        public void SetManualColor(DocumentTabInfo info, Color color)
        {
            if (info?.PathKey == null) return;
            TabTinterSettingsStore.Current.ManualColors[info.PathKey] = ColorToHex(color);
            TabTinterSettingsStore.Save();
            Refresh();
        }

        public void ClearManualColor(DocumentTabInfo info)
        {
            if (info?.PathKey == null) return;
            if (!TabTinterSettingsStore.Current.ManualColors.Remove(info.PathKey)) return;
            TabTinterSettingsStore.Save();
            Refresh();
        }

        /// Rotates every automatic colour one palette slot on.
        public void ReshufflePalette()
        {
            var settings = TabTinterSettingsStore.Current;
            settings.PaletteSeed = (settings.PaletteSeed + 1) % ResolveEffectivePalette(settings).Length;
            TabTinterSettingsStore.Save();
            Refresh();
        }

        /// The built-in palette with each readable custom colour in its slot.
        public static Color[] ResolveEffectivePalette(TabTinterSettings settings)
        {
            var palette = (Color[])TabPaletteEngine.DefaultPalette.Clone();
            var custom = settings?.CustomPalette;
            if (custom == null) return palette;
            for (int i = 0; i < custom.Count && i < palette.Length; i++)
                if (TryParseHex(custom[i], out var c)) palette[i] = c;
            return palette;
        }

        public static string ColorToHex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        private static bool TryParseHex(string hex, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#'
                || !int.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return false;
            color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }

        private void OnDocumentSaved(object sender, Autodesk.Revit.DB.Events.DocumentSavedEventArgs e)
        {
            try { TabBadgeService.NoteSave(e.Document?.PathName?.ToLowerInvariant()); } catch { }
        }

        private void OnDocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs e)
        {
            Refresh();
        }
    }
}
