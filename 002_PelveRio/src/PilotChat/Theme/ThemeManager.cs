using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PelveRio.AIConnector.Core;
using WpfApp = System.Windows.Application;

namespace PelveRio.PilotChat.Theme
{
    // Chat-pane theming. Supports light, dark, and auto (follow Revit). Brushes
    // are injected into Application.Resources (app-wide), which every WPF
    // {DynamicResource} lookup walks, and into every registered scope.
    // Auto is refreshed by a polling timer and by Revit's theme-changed event
    // when one can be found.
    internal static class ThemeManager
    {
        /// <summary>
        /// Guarded by _lock on read and in RegisterScope, but EnsureApplied and DoApply write it
        /// without the lock, so a read reflects the last completed apply at best.
        /// </summary>
        private static ThemeKind _activeKind = ThemeKind.Light;
        private static readonly object _lock = new();
        /// <summary>
        /// Weak references let a closed dialog's dictionary be collected; dead entries are trimmed
        /// in RegisterScope and DoApply.
        /// </summary>
        private static readonly List<WeakReference<ResourceDictionary>> _scopes = new();

        /// <summary>
        /// Nothing shown here assigns this field, so the removal block in DoApply only acts if some
        /// other code sets it.
        /// </summary>
        private static ResourceDictionary? _activeDict;
        /// <summary>
        /// Stays false until the first apply so ApplyResolved cannot skip that apply just because
        /// the desired kind equals the initial Light.
        /// </summary>
        private static bool _hasApplied;
        private static bool _initialized;
        private static DispatcherTimer? _pollTimer;

        private static ResourceDictionary BuildLight()
        {
            var d = new ResourceDictionary();
            // Both palettes must define the same keys; a key present in only one would keep its
            // stale brush after a switch, because applies overwrite keys and never remove them.
            Add(d, "ChatPaneBg",        0xFFFFFFu);
            Add(d, "ContentBg",         0xFFFFFFu);
            Add(d, "ToolbarBg",         0xFAFAFAu);
            Add(d, "ChromeBg",          0xF9FAFBu);
            Add(d, "HoverBg",           0xF4F6FAu);
            Add(d, "InputBg",           0xFFFFFFu);
            Add(d, "BadgeClaude",       0xD97757u);
            Add(d, "BadgeGemini",       0x4285F4u);
            Add(d, "BadgeOpenAI",       0x10A37Fu);
            Add(d, "BadgeDeepSeek",     0x8B5CF6u);
            Add(d, "BadgeGeneric",      0x8892A0u);
            Add(d, "Brand",             0x021E45u);
            Add(d, "BrandDark",         0x01163Au);
            Add(d, "BrandSoft",         0xE6EBF3u);
            Add(d, "BorderColor",       0xE5E7EBu);
            Add(d, "BorderBrush",       0xDDE1E7u);
            Add(d, "DividerColor",      0xE5E7EBu);
            Add(d, "HeaderText",        0x111827u);
            Add(d, "BodyText",          0x374151u);
            Add(d, "MutedText",         0x6B7280u);
            Add(d, "Success",           0x16A34Au);
            Add(d, "Warning",           0xE8A000u);
            Add(d, "WarningSoft",       0xFEF3C7u);
            Add(d, "Danger",            0xDC2626u);
            Add(d, "DangerSoft",        0xFEE2E2u);
            Add(d, "UserBubble",        0x021E45u);
            Add(d, "AssistantBubble",   0xF4F4F5u);
            Add(d, "ToolBubble",        0xE6EBF3u);
            Add(d, "ToolErrBubble",     0xFEE2E2u);
            Add(d, "SystemBubble",      0xFEF3C7u);
            Add(d, "InlineCodeBg",      0xE8EAEDu);
            Add(d, "AttachChipBg",      0xEEF2F8u);
            Add(d, "AttachChipBorder",  0xD0D7E2u);
            Add(d, "AttachChipText",    0x111827u);
            // Alpha 204 of 255 makes the overlay about 80% opaque so the pane below stays faintly
            // visible.
            AddArgb(d, "DragOverlayBg", 204, 230, 235, 243);
            Add(d, "DragOverlayBorder", 0x021E45u);
            return d;
        }

        private static ResourceDictionary BuildDark()
        {
            var d = new ResourceDictionary();
            Add(d, "ChatPaneBg",        0x1F2937u);
            Add(d, "ContentBg",         0x2A3441u);
            Add(d, "ToolbarBg",         0x232E3Du);
            Add(d, "ChromeBg",          0x232E3Du);
            Add(d, "HoverBg",           0x374151u);
            Add(d, "InputBg",           0x1A2330u);
            Add(d, "BadgeClaude",       0xD97757u);
            Add(d, "BadgeGemini",       0x4285F4u);
            Add(d, "BadgeOpenAI",       0x10A37Fu);
            Add(d, "BadgeDeepSeek",     0x8B5CF6u);
            Add(d, "BadgeGeneric",      0x8892A0u);
            Add(d, "Brand",             0x4A7AB8u);
            Add(d, "BrandDark",         0x5B8BC8u);
            Add(d, "BrandSoft",         0x1F3A52u);
            Add(d, "BorderColor",       0x374151u);
            Add(d, "BorderBrush",       0x374151u);
            Add(d, "DividerColor",      0x374151u);
            Add(d, "HeaderText",        0xE5E7EBu);
            Add(d, "BodyText",          0xB8C0CCu);
            Add(d, "MutedText",         0x9CA3AFu);
            Add(d, "Success",           0x34D399u);
            Add(d, "Warning",           0xF59E0Bu);
            Add(d, "WarningSoft",       0x4A3D1Au);
            Add(d, "Danger",            0xF87171u);
            Add(d, "DangerSoft",        0x4A2424u);
            Add(d, "UserBubble",        0x4A7AB8u);
            Add(d, "AssistantBubble",   0x2A3441u);
            Add(d, "ToolBubble",        0x1F3A52u);
            Add(d, "ToolErrBubble",     0x4A2424u);
            Add(d, "SystemBubble",      0x4A3D1Au);
            Add(d, "InlineCodeBg",      0x374151u);
            Add(d, "AttachChipBg",      0x1F3A52u);
            Add(d, "AttachChipBorder",  0x2F5378u);
            Add(d, "AttachChipText",    0xE5E7EBu);
            AddArgb(d, "DragOverlayBg", 204, 31, 58, 82);
            Add(d, "DragOverlayBorder", 0x4A7AB8u);
            return d;
        }

        // Frozen solid brush from a 0xRRGGBB value.
        private static void Add(ResourceDictionary d, string key, uint rgb)
        {
            // Example: 0x021E45 splits into r = 0x02, g = 0x1E, b = 0x45; bits above 24 are
            // ignored.
            var r = (byte)((rgb >> 16) & 0xFF);
            var g = (byte)((rgb >> 8) & 0xFF);
            var b = (byte)(rgb & 0xFF);
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only and may be shared across threads, which the
            // background-priority apply path and copying one brush into many scopes depend on.
            brush.Freeze();
            d[key] = brush;
        }

        private static void AddArgb(ResourceDictionary d, string key, byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            d[key] = brush;
        }

        // When on, dialogs hold the fixed BuildLight() palette in their own
        // resource scope instead of following the active theme. Off by default,
        // which leaves the register path unchanged.
        public static bool DialogsUseFixedLight { get; set; }

        // Copies every brush of the fixed light palette into the scope. Returns
        // true when the scope was seeded so a caller can skip RegisterScope.
        public static bool TryHoldDialogLight(ResourceDictionary scope)
        {
            // Returning false sends the caller down the RegisterScope path, so with the flag off
            // or a null scope the dialog still follows the theme.
            if (!DialogsUseFixedLight || scope is null) return false;
            try
            {
                var fixedLight = BuildLight();
                foreach (var key in fixedLight.Keys)
                {
                    // Keys copied into a dialog's own Resources take precedence over
                    // Application.Resources for lookups inside that dialog, which keeps it light
                    // whatever the app palette.
                    scope[key] = fixedLight[key];
                }
                return true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("TryHoldDialogLight failed: " + ex.Message);
                // On failure the scope may be partly seeded; the caller then registers it, and the
                // next populate overwrites every key.
                return false;
            }
        }

        // Exposes the active theme so callers can adapt themed UI.
        public static ThemeKind ActiveTheme
        {
            get { lock (_lock) return _activeKind; }
        }

        public static event Action<ThemeKind>? ThemeChanged;

        public static Func<ThemeKind?>? HostThemeProbe { get; set; }

        public static void RegisterScope(ResourceDictionary? scope)
        {
            if (scope is null) return;
            lock (_lock)
            {
                // Trim dead refs lazily.
                _scopes.RemoveAll(wr => !wr.TryGetTarget(out _));

                var alreadyRegistered = false;
                foreach (var wr in _scopes)
                {
                    // Compared by reference, so registering the same dictionary twice neither adds
                    // a second entry nor pushes the palette twice on later applies.
                    if (wr.TryGetTarget(out var existing) && ReferenceEquals(existing, scope))
                    {
                        alreadyRegistered = true;
                        break;
                    }
                }

                if (!alreadyRegistered)
                    _scopes.Add(new WeakReference<ResourceDictionary>(scope));

                // Populate immediately so the scope is correct even if
                // ApplyTheme(...) already ran in the past.
                PopulateScope(scope, _activeKind);
            }
        }

        private static void PopulateScope(ResourceDictionary scope, ThemeKind kind)
        {
            if (scope is null) return;
            try
            {
                var palette = (kind == ThemeKind.Dark) ? BuildDark() : BuildLight();
                foreach (var key in palette.Keys) scope[key] = palette[key];
            }
            catch (Exception ex)
            {
                PilotLog.Warn("PopulateScope: " + ex.Message);
            }
        }

        public static void Initialize()
        {
            lock (_lock)
            {
                // The flag is set before the apply steps run, so an exception in them does not
                // allow a retry on a later call.
                if (_initialized) return;
                _initialized = true;
            }
            try { ApplyResolved(); } catch (Exception ex)
                { PilotLog.Warn("ThemeManager.Initialize apply failed: " + ex.Message); }
            // Start polling timer after first apply so its first tick is meaningful.
            try { StartPollingTimer(); } catch (Exception ex)
                { PilotLog.Warn("ThemeManager.Initialize timer start failed: " + ex.Message); }
            // Subscribe to Revit's theme-changed event via reflection. Best-
            // effort -- when it is not exposed the polling timer covers the gap.
            try { TrySubscribeToRevitThemeChanged(); } catch (Exception ex)
                { PilotLog.Warn("ThemeManager.Initialize subscribe failed: " + ex.Message); }
        }

        // Poll the resolver every 1.5s while the theme preference is auto (or
        // unset), so a change of the Revit or Windows theme is picked up
        // without reopening the chat panel.
        private static void StartPollingTimer()
        {
            void StartOnUi()
            {
                // Check and assignment both run on the UI thread, so a second Initialize path
                // cannot start a second timer.
                if (_pollTimer != null) return;
                _pollTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(1500),
                };
                _pollTimer.Tick += (_, _) =>
                {
                    var pref = PilotChatApp.Settings?.Theme;
                    // An explicit light or dark setting stops the poller from applying; null,
                    // empty or "auto" keep it resolving.
                    if (!string.IsNullOrEmpty(pref) && !pref.Equals("auto", StringComparison.OrdinalIgnoreCase)) return;
                    try { ApplyResolved(); } catch { /* swallow inside poller */ }
                };
                _pollTimer.Start();
                PilotLog.Info("ThemeManager: polling timer started (1.5s interval).");
            }

            try
            {
                var dispatcher = WpfApp.Current?.Dispatcher;
                // Without a WPF application there is no timer, and auto mode then changes only
                // through the Revit event or RefreshFromRevit.
                if (dispatcher is null) return;
                if (dispatcher.CheckAccess()) StartOnUi();
                else dispatcher.BeginInvoke(new Action(StartOnUi));
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.StartPollingTimer: " + ex.Message);
            }
        }

        // External trigger. Cheap; resolves + applies only if it changed.
        public static void RefreshFromRevit()
        {
            try { ApplyResolved(); }
            catch (Exception ex) { PilotLog.Warn("ThemeManager.RefreshFromRevit: " + ex.Message); }
        }

        // Seed Application.Resources with the resolved palette synchronously,
        // so DynamicResource lookups resolve on first paint.
        public static void EnsureApplied()
        {
            try
            {
                var app = WpfApp.Current;
                var desired = ResolveDesiredTheme();
                var palette = (desired == ThemeKind.Dark) ? BuildDark() : BuildLight();
                if (app != null)
                {
                    foreach (var key in palette.Keys) app.Resources[key] = palette[key];
                }
                // Written without _lock and without touching registered scopes, so a scope
                // registered earlier keeps its old palette until the next DoApply.
                _activeKind = desired;
                _hasApplied = true;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.EnsureApplied: " + ex.Message);
            }
        }

        // Short-circuits if the desired theme matches what was already applied.
        private static void ApplyResolved()
        {
            var desired = ResolveDesiredTheme();
            // Because EnsureApplied sets _hasApplied, a later Initialize of the same kind skips
            // DoApply and ThemeChanged is not raised.
            if (desired == _activeKind && _hasApplied) return; // no-op fast path
            ApplyTheme(desired);
        }

        // Explicit user choice in settings wins. Otherwise: Auto.
        private static ThemeKind ResolveDesiredTheme()
        {
            var pref = PilotChatApp.Settings?.Theme;
            // Settings are compared case-insensitively; any other text, including "auto", falls
            // through to detection.
            if (string.Equals(pref, "light", StringComparison.OrdinalIgnoreCase)) return ThemeKind.Light;
            if (string.Equals(pref, "dark", StringComparison.OrdinalIgnoreCase)) return ThemeKind.Dark;

            // 1) Host probe, when one is installed.
            try
            {
                var hostProbe = HostThemeProbe;
                if (hostProbe != null)
                {
                    var hostDetected = hostProbe();
                    // A null from the probe means it could not tell, and detection continues with
                    // Revit.
                    if (hostDetected.HasValue) return hostDetected.Value;
                }
            }
            catch { /* fall through to internal Revit probes */ }

            // 2) Revit: Autodesk.Revit.UI.UIThemeManager.CurrentTheme.
            var revit = TryDetectRevitTheme();
            if (revit.HasValue) return revit.Value;

            // 3) Windows fallback: HKCU AppsUseLightTheme registry value.
            var win = DetectWindowsTheme();
            if (win.HasValue) return win.Value;

            // 4) Hard fallback: light.
            return ThemeKind.Light;
        }

        public static void ApplyTheme(ThemeKind kind)
        {
            // Apply synchronously when already on the UI thread (or when there
            // is no dispatcher); otherwise queue onto the UI dispatcher.
            try
            {
                var dispatcher = WpfApp.Current?.Dispatcher;
                // With no dispatcher the palette is applied on the calling thread and only
                // registered scopes receive it.
                if (dispatcher is null || dispatcher.CheckAccess())
                {
                    DoApply(kind);
                }
                else
                {
                    // Queued applies run later, so _activeKind and _hasApplied keep their old
                    // values until then and a second ApplyResolved in between may queue the same
                    // kind again.
                    dispatcher.BeginInvoke(new Action(() => DoApply(kind)));
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.ApplyTheme dispatch failed: " + ex.Message);
            }
        }

        // Dark/Light detection via Autodesk.Revit.UI.UIThemeManager.CurrentTheme
        // through reflection. The manager type and property are looked up once
        // per process and cached.
        private static Type?         _cachedManagerType;
        private static PropertyInfo? _cachedCurrentThemeProp;

        private static ThemeKind? TryDetectRevitTheme()
        {
            try
            {
                // Hot-path cache: skip type discovery if we already have it.
                if (_cachedManagerType == null)
                {
                    // The assembly-qualified lookup fails unless RevitAPIUI resolves by name, so
                    // the loaded assemblies are scanned as a second try.
                    _cachedManagerType = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI", false)
                                      ?? AppDomain.CurrentDomain.GetAssemblies()
                                           .Select(a => a.GetName().Name == "RevitAPIUI" ? a.GetType("Autodesk.Revit.UI.UIThemeManager", false) : null)
                                           .FirstOrDefault(t => t != null);
                }
                // A miss is not cached, so every call repeats the scan and writes this info line,
                // including each poll tick in auto mode.
                if (_cachedManagerType == null)
                {
                    PilotLog.Info("ThemeManager: UIThemeManager not exposed in this Revit (likely 2023 or earlier).");
                    return null;
                }

                if (_cachedCurrentThemeProp == null)
                {
                    _cachedCurrentThemeProp = _cachedManagerType.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static)
                                          ?? _cachedManagerType.GetProperty("Theme",        BindingFlags.Public | BindingFlags.Static);
                }
                if (_cachedCurrentThemeProp == null) return null;

                var enumValue = _cachedCurrentThemeProp.GetValue(null);
                if (enumValue == null) return null;

                // Match the enum's name case-insensitively.
                var label = enumValue.ToString();
                // Any enum value other than Dark or Light yields null so the Windows setting
                // decides instead.
                if (string.Equals(label, "Dark", StringComparison.OrdinalIgnoreCase)) return ThemeKind.Dark;
                if (string.Equals(label, "Light", StringComparison.OrdinalIgnoreCase)) return ThemeKind.Light;

                return null;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.TryDetectRevitTheme: " + ex.Message);
                return null;
            }
        }

        // Windows-side dark-mode detection. Reads
        //   HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize
        //   AppsUseLightTheme  (DWORD: 0 = dark, 1 = light)
        private static ThemeKind? DetectWindowsTheme()
        {
            try
            {
                using var key = Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                if (key is null) return null;
                // A missing value or one not stored as a DWORD returns null, which ends in the
                // Light fallback.
                if (key.GetValue("AppsUseLightTheme") is int light)
                {
                    // Any nonzero value counts as light; only 0 means dark.
                    return light == 0 ? ThemeKind.Dark : ThemeKind.Light;
                }
                return null;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.DetectWindowsTheme: " + ex.Message);
                return null;
            }
        }

        // Best-effort subscribe to Autodesk.Revit.UI.UIThemeManager's
        // theme-changed event via reflection. Probes a few event names, then
        // any public static event whose name contains "Theme", and binds
        // OnRevitThemeChanged. The polling timer covers the case where nothing
        // matches.
        private static void TrySubscribeToRevitThemeChanged()
        {
            Type? mgr = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                if (t != null) { mgr = t; break; }
            }
            if (mgr == null) return;

            string[] candidateEventNames =
            {
                "ApplicationThemeChanged",
                "ThemeChanged",
                "UIThemeChanged",
            };

            EventInfo? ev = null;
            foreach (var name in candidateEventNames)
            {
                ev = mgr.GetEvent(name, BindingFlags.Public | BindingFlags.Static);
                if (ev != null) break;
            }
            // Last-gasp: enumerate all public static events and pick one whose
            // name contains "Theme".
            if (ev == null)
            {
                foreach (var e in mgr.GetEvents(BindingFlags.Public | BindingFlags.Static))
                {
                    // The first matching event in reflection order wins, which is not guaranteed
                    // to be stable.
                    if (e.Name.IndexOf("Theme", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ev = e; break;
                    }
                }
            }
            if (ev == null) return;

            var handler = typeof(ThemeManager).GetMethod(
                nameof(OnRevitThemeChanged),
                BindingFlags.Static | BindingFlags.NonPublic);
            if (handler == null) return;

            try
            {
                // Binding fails when the event's delegate does not accept (object?, EventArgs);
                // the catch turns that into a warning and the poller remains the only auto
                // refresh.
                var del = Delegate.CreateDelegate(ev.EventHandlerType!, handler);
                ev.AddEventHandler(null, del);
                PilotLog.Info($"ThemeManager: subscribed to UIThemeManager.{ev.Name}");
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager subscribe bind failed: " + ex.Message);
            }
        }

        private static void OnRevitThemeChanged(object? sender, EventArgs e)
        {
            // The Revit event may be raised off the UI thread; ApplyTheme inside marshals the
            // write onto the dispatcher.
            try { ApplyResolved(); }
            catch (Exception ex) { PilotLog.Warn("OnRevitThemeChanged: " + ex.Message); }
        }

        private static void DoApply(ThemeKind kind)
        {
            try
            {
                var app = WpfApp.Current;

                // Inject the palette directly into Application.Resources.
                var palette = (kind == ThemeKind.Dark) ? BuildDark() : BuildLight();
                if (app != null)
                {
                    foreach (var key in palette.Keys)
                    {
                        // Assignment replaces each key's brush, so existing DynamicResource
                        // references are re-resolved to the new colour.
                        app.Resources[key] = palette[key];
                    }
                }

                // Also push the palette into every registered scope that is
                // still alive.
                lock (_lock)
                {
                    _scopes.RemoveAll(wr => !wr.TryGetTarget(out _));
                    foreach (var wr in _scopes)
                    {
                        if (wr.TryGetTarget(out var scopeDict))
                        {
                            foreach (var key in palette.Keys) scopeDict[key] = palette[key];
                        }
                    }
                }

                // Drop the previously active merged dictionary, if any.
                if (_activeDict is not null)
                {
                    // The null-forgiving operator relies on app being non-null; when it is null
                    // the resulting exception is swallowed by the empty catch.
                    try { app!.Resources.MergedDictionaries.Remove(_activeDict); }
                    catch { /* not in app dicts, ignore */ }
                    _activeDict = null;
                }

                _activeKind = kind;
                // State is committed before ThemeChanged runs, so handlers reading ActiveTheme see
                // the new kind.
                _hasApplied = true;
                PilotLog.Info($"ThemeManager: applied {kind} ({palette.Count} brushes written to Application.Resources).");

                // Wrapped so a faulty subscriber cannot abort the theme switch.
                try { ThemeChanged?.Invoke(kind); }
                catch { /* swallow: theming must never break on stray handler */ }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ThemeManager.ApplyTheme failed: " + ex.Message);
            }
        }
    }

    internal enum ThemeKind
    {
        Dark,
        Light,
    }
}
