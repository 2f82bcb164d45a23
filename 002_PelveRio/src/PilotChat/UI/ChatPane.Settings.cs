using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Infrastructure;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Theme;

using WpfMessageBoxVelmetix = System.Windows.MessageBox;
using PelveRio.Common.UI;

namespace PelveRio.PilotChat.UI;

/// <summary>
/// User control hosting the chat surface. This part holds the Settings tab
/// handlers and the header provider badge.
/// </summary>
public partial class ChatPane : UserControl
{
    // ─── Clear-all confirm button ─────────────────────────────────
    // Restores the clear-all button to its idle state and stops the
    // auto-revert timer.
    private void ResetClearAllButton(System.Windows.Controls.Button btn)
    {
        try
        {
            _clearAllArmedAt = null;
            _clearAllResetTimer?.Stop();
            _clearAllResetTimer = null;
            btn.Content = "🗑 Clear all";
            btn.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        }
        catch { }
    }

    #region VELMETIX — Settings tab

    private void LoadSettingsIntoTab()
    {
        try
        {
            // Suppresses the change handlers while the controls are filled in, so loading does not
            // mark the tab dirty. The finally block clears it even when loading throws.
            _settingsLoading = true;
            var s = PilotChatApp.Settings ?? new ChatSettings();

            // Bind the provider list on first use.
            if (SetProviderCombo.ItemsSource == null)
            {
                SetProviderCombo.ItemsSource = ProviderCatalog.All;
            }

            // The provider must be selected before the model list is bound, because
            // BindModelListForCurrentProvider reads the provider from the combo's SelectedItem.
            SetProviderCombo.SelectedValue = s.ProviderId;
            BindModelListForCurrentProvider(s.ModelId);
            BindDepthDropdown(s.ResponseDepth);
            // Clamps the stored temperature to the slider's 0 to 1.5 range. For example, a saved
            // 2.0 shows as 1.5 and a saved -0.3 shows as 0.
            SetTempSlider.Value = Math.Max(0, Math.Min(1.5, s.Temperature));
            // Runs after the provider is selected, so the dimming matches the provider being
            // loaded rather than the previous one.
            UpdateBehaviorApplicability();
            SetApproveCheckbox.IsChecked = s.ApproveCodeExecution;
            SetShowTokensCheckbox.IsChecked = s.ShowTokenCount;
            SetShowPricingCheckbox.IsChecked = s.ShowPricing;
            SetAutoMemoryCheckbox.IsChecked = s.AutoMemoryEnabled;
            SetTelemetryCheckbox.IsChecked = (PilotChatApp.TelemetrySettings?.OptedIn ?? false);
            BindThemeDropdown(s.Theme);

            UpdateTempLabel();
            UpdateKeyStatusLabel();

            try
            {
                var alerts = SpendingTracker.Instance.GetAlertSettings();
                // Uses invariant culture with "0.##", so 12.5 shows as "12.5" and 10 shows as
                // "10". A null limit shows as an empty box.
                SetDailyLimitBox.Text   = alerts?.DailyUsd?.ToString("0.##",   System.Globalization.CultureInfo.InvariantCulture) ?? "";
                SetMonthlyLimitBox.Text = alerts?.MonthlyUsd?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            catch { }

            RefreshSettingsSpendingLabels();
            RefreshSettingsAboutLine();
            UpdateSettingsTierWarning();
            // Comes last, so none of the assignments above leaves the unsaved pill showing.
            MarkSettingsClean();
        }
        catch (Exception ex)
        {
            PilotLog.Warn("LoadSettingsIntoTab failed: " + ex.Message);
        }
        finally
        {
            _settingsLoading = false;
        }
    }

    private void BindThemeDropdown(string current)
    {
        if (SetThemeCombo.Items.Count == 0)
        {
            SetThemeCombo.Items.Add(new ComboBoxItem { Content = $"Auto (follow {PilotChatApp.HostNoun})", Tag = "auto" });
            SetThemeCombo.Items.Add(new ComboBoxItem { Content = "Light", Tag = "light" });
            SetThemeCombo.Items.Add(new ComboBoxItem { Content = "Dark", Tag = "dark" });
        }
        // Treats a null or blank theme as "auto". Matching ignores case, so "Dark" selects the
        // dark item.
        var want = (string.IsNullOrWhiteSpace(current) ? "auto" : current.ToLowerInvariant());
        foreach (ComboBoxItem item in SetThemeCombo.Items)
        {
            if (string.Equals(item.Tag as string, want, StringComparison.OrdinalIgnoreCase))
            {
                SetThemeCombo.SelectedItem = item;
                return;
            }
        }
        // An unrecognised theme tag falls back to the first item, which is Auto.
        SetThemeCombo.SelectedIndex = 0;
    }

    private void SetThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by LoadSettingsIntoTab are ignored here; only user changes mark the tab
        // dirty and apply a theme.
        if (_settingsLoading) return;
        MarkSettingsDirty();
        try
        {
            var pref = (SetThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            PilotLog.Info(
                $"SetThemeCombo_SelectionChanged: pref='{pref ?? "<null>"}'");
            if (string.IsNullOrEmpty(pref)) return;

            // Apply to the in-memory settings right away so the theme refresh
            // picks it up; Save persists it.
            if (PilotChatApp.Settings != null)
                PilotChatApp.Settings.Theme = pref;

            ThemeManager.RefreshFromRevit();
        }
        catch (Exception ex) { PilotLog.Warn("SetThemeCombo_SelectionChanged: " + ex.Message); }
    }

    private void SetProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settingsLoading) return;
        // Passing null means no model is preferred, so the new provider's first model is selected.
        BindModelListForCurrentProvider(null);
        UpdateKeyStatusLabel();
        UpdateSettingsTierWarning();
        UpdateBehaviorApplicability();
        MarkSettingsDirty();
    }

    /// <summary>
    /// Select the Response depth combo item whose Tag matches
    /// <paramref name="depth"/>, falling back to Balanced for anything unrecognised.
    /// </summary>
    private void BindDepthDropdown(string depth)
    {
        if (SetDepthCombo == null) return;
        // Any unknown or null depth becomes "balanced". If no combo item carries that tag, the
        // current selection is left as it is.
        if (!ResponseDepths.IsValid(depth)) depth = "balanced";

        foreach (var item in SetDepthCombo.Items)
        {
            if ((item as ComboBoxItem)?.Tag as string == depth)
            {
                SetDepthCombo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Dim the controls the active provider ignores, and explain why, so the
    /// user isn't left wondering why moving a slider did nothing.
    /// </summary>
    private void UpdateBehaviorApplicability()
    {
        try
        {
            // Falls back to the saved provider when the combo has no selection yet.
            var providerId = (SetProviderCombo?.SelectedItem as ProviderCatalog.ProviderEntry)?.Id
                             ?? PilotChatApp.Settings?.ProviderId;

            // This is true for every provider except "anthropic", so the temperature slider stays
            // enabled for all other providers.
            bool anthropic = providerId != "anthropic";
            // This is true for every provider except "deepseek", so the depth combo is disabled
            // only for DeepSeek.
            bool deepSeek  = providerId != "deepseek";

            if (SetTempSlider != null) SetTempSlider.IsEnabled = anthropic;
            if (SetTempLabel  != null) SetTempLabel.Opacity    = anthropic ? 1.0 : 0.45;
            if (SetTempHelp   != null)
            {
                SetTempHelp.Opacity = anthropic ? 1.0 : 0.6;
                SetTempHelp.Text = anthropic
                    ? "Lower = consistent · higher = creative · 0.2 recommended"
                    : "Not used by Claude models — they no longer accept this setting. Use Response depth above, or guide tone in your message.";
            }

            if (SetDepthCombo != null) SetDepthCombo.IsEnabled = deepSeek;
            if (SetDepthHelp  != null)
            {
                SetDepthHelp.Opacity = deepSeek ? 1.0 : 0.6;
                SetDepthHelp.Text = deepSeek
                    ? "Higher depth means slower, more thorough multi-step work."
                    : "DeepSeek models ignore this.";
            }
        }
        catch (Exception ex) { PilotLog.Debug("UpdateBehaviorApplicability: " + ex.Message); }
    }

    private void SetModelCombo_SelectionChanged_Settings(object sender, SelectionChangedEventArgs e)
    {
        if (_settingsLoading) return;
        UpdateSettingsTierWarning();
        MarkSettingsDirty();
    }

    private void SettingsControl_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingsLoading) return;
        MarkSettingsDirty();
    }

    private void SettingsControl_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_settingsLoading) return;
        MarkSettingsDirty();
    }

    /// <summary>
    /// Shows a callout when the selected model needs something the user hasn't done —
    /// usually a paid account tier. An explanation beats a wall of JSON.
    /// </summary>
    private void UpdateSettingsTierWarning()
    {
        try
        {
            if (SetTierWarningBox == null || SetTierWarningText == null) return;

            var model = (SetModelCombo)?.SelectedItem as ProviderCatalog.ModelEntry;
            // Both notes can apply to one model, so they are merged rather than one being chosen
            // over the other.
            var note = CombineWarnings(model?.AccessTierNote, model?.QualityWarning);

            if (string.IsNullOrWhiteSpace(note))
            {
                SetTierWarningBox.Visibility = Visibility.Collapsed;
                SetTierWarningText.Text = "";
            }
            else
            {
                SetTierWarningBox.Visibility = Visibility.Visible;
                SetTierWarningText.Text = note;
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>Joins the two callouts — they flag orthogonal problems, so showing one must not hide the other.</summary>
    private static string CombineWarnings(string tierNote, string qualityNote)
    {
        bool hasTier = !string.IsNullOrWhiteSpace(tierNote);
        bool hasQuality = !string.IsNullOrWhiteSpace(qualityNote);
        // Keeps both notes and separates them with a blank line.
        if (hasTier && hasQuality) return tierNote + "\n\n" + qualityNote;
        if (hasTier) return tierNote;
        if (hasQuality) return qualityNote;
        return null;
    }

    // ─── VELMETIX: About — open log folder ─────────────────────────────
    // One click to land in the log folder for support calls. Falls back
    // to %LOCALAPPDATA%\PelveRio\Pilot\logs when the PilotLog path is
    // unavailable.
    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string logDir = PilotLog.GetLogDirectory();
            // Used when PilotLog cannot report its log directory.
            if (string.IsNullOrEmpty(logDir))
                logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelveRio", "Pilot", "logs");

            // Makes sure the folder exists before the shell is asked to open it. The call does
            // nothing if the folder is already there.
            System.IO.Directory.CreateDirectory(logDir);
            // UseShellExecute hands the folder path to the shell, which opens it in the file
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = logDir,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            PilotLog.Warn("OpenLogFolder failed: " + ex.Message);
            VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Pilot Chat", "Could not open log folder", $"Path: %LOCALAPPDATA%\\PelveRio\\Pilot\\logs\n\nDetails: {ex.Message}", VelmetixConfirmIntent.Warning, GetRevitOwnerHandle());
        }
    }

    // ─── VELMETIX: Spending → Clear ────────────────────────────────────
    // Wraps SpendingTracker.ClearAll behind a confirm, then refreshes
    // the Settings tab's spend labels and the header spending summary.
    private void ClearSpendingHistory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // VELMETIX — confirm so a misclick doesn't wipe a year of tracking.
            var dlgRes = VelmetixConfirmDialog.Show(
                ownerHandle: GetRevitOwnerHandle(),
                windowTitle: "VELMETIX Tools — Pilot Chat",
                mainInstruction: "Reset spend history?",
                body:        "Today / This month / All time totals will reset to $0 for every provider. This does NOT affect your real provider billing (Anthropic / OpenAI / etc.) — it only wipes Pilot Chat's local meter so future turns start from a clean baseline.",
                confirmText:   "Reset",
                cancelText:    "Cancel",
                intent: VelmetixConfirmIntent.Warning);
            // Cancelling leaves the spend history untouched.
            if (!dlgRes) return;

            SpendingTracker.Instance.ClearAll();
            RefreshSettingsSpendingLabels();
            // VELMETIX — also refresh the header badge.
            try { _vm?.RefreshSpendingSummary(PilotChatApp.Settings?.ProviderId); }
            catch { }
            // No toast — the spend labels themselves flipping to $0.00 is the feedback.
        }
        catch (Exception ex)
        {
            PilotLog.Warn("ClearSpendingHistory failed: " + ex.Message);
        }
    }

    // ─── VELMETIX: Spending preview helper ─────────────────────────────

    private void RefreshSettingsSpendingLabels()
    {
        try
        {
            if (SetSpendTodayLabel == null) return;
            // The saved provider is used here, not the combo selection, so unsaved provider
            // changes do not move these figures.
            var providerId = PilotChatApp.Settings?.ProviderId;
            // VELMETIX — Today / Month are still scoped to the active provider so
            // the user sees "what am I burning on Anthropic right now".
            var today = SpendingTracker.Instance.GetToday(providerId);
            var month = SpendingTracker.Instance.GetMonth(providerId);
            SetSpendTodayLabel.Text = FormatUsd(today);
            SetSpendMonthLabel.Text = FormatUsd(month);

            // VELMETIX — lifetime is the SUM across every provider in the
            // catalog, plus a small "By provider" breakdown underneath so
            // power users can see where the money actually went.
            double lifetimeTotal = 0.0;
            var lifetimeRows = new System.Collections.Generic.List<(string Name, double Total)>();
            try
            {
                foreach (var p in PelveRio.PilotChat.Config.ProviderCatalog.All)
                {
                    var v = SpendingTracker.Instance.GetLifetime(p.Id);
                    // Providers with zero spend still add to the total but are left out of the
                    // breakdown.
                    lifetimeTotal += v;
                    if (v > 0) lifetimeRows.Add((p.DisplayName ?? p.Id, v));
                }
            }
            catch { }

            if (SetSpendLifetimeBig != null)
                SetSpendLifetimeBig.Text = FormatUsd(lifetimeTotal);

            if (SetSpendLifetimeLabel != null)
            {
                // With no spend on any provider, a hint is shown instead of an empty breakdown.
                if (lifetimeRows.Count == 0)
                {
                    SetSpendLifetimeLabel.Text = "No lifetime spend recorded yet — Pilot Chat only counts paid API turns.";
                }
                else
                {
                    // Sort by spend desc.
                    lifetimeRows.Sort((a, b) => b.Total.CompareTo(a.Total));
                    var parts = new System.Collections.Generic.List<string>();
                    foreach (var (name, total) in lifetimeRows)
                        parts.Add($"{name} {FormatUsd(total)}");
                    SetSpendLifetimeLabel.Text = "By provider: " + string.Join("  ·  ", parts);
                }
            }
        }
        catch (Exception ex) { PilotLog.Warn("RefreshSettingsSpendingLabels: " + ex.Message); }
    }

    private static string FormatUsd(double v)
    {
        // Zero and negative values both show as "$0.00". For example, 0.004 shows as "<$0.01" and
        // 3.456 shows as "$3.46".
        if (v <= 0) return "$0.00";
        if (v < 0.01) return "<$0.01";
        return "$" + v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// VELMETIX — refresh the About tab's subtitle line with version + tool
    /// count, and also refresh the badge icon in case the theme shifted
    /// while the tab was collapsed.
    /// </summary>
    private void RefreshSettingsAboutLine()
    {
        try
        {
            if (SetAboutSubtitle == null) return;

            int toolCount = 0;
            try { toolCount = PilotAppHost.ToolRegistry?.GetEnabledToolDescriptors()?.Count ?? 0; }
            catch { }

            string versionStr = "—";
            try
            {
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (ver != null) versionStr = $"v{ver.Major}.{ver.Minor}.{ver.Build}";
            }
            catch { }

            // With zero tools, or when the registry is unavailable, only the version is shown,
            // such as "v1.2.3".
            SetAboutSubtitle.Text = (toolCount > 0) ? $"{versionStr}  ·  {toolCount} tools loaded" : (versionStr ?? "");
            RefreshAboutIcon();
        }
        catch { }
    }

    /// <summary>
    /// VELMETIX — pick the Pilot Chat badge icon matching the active theme:
    /// the dark variant for the dark theme, the light variant otherwise.
    /// </summary>
    private void RefreshAboutIcon()
    {
        try
        {
            if (AboutIconImage == null) return;
            var fileName = ThemeManager.ActiveTheme == ThemeKind.Dark ? "pilot_chat_dark32.png"
                         : "pilot_chat_light32.png";
            var img = IconLoader.LoadPngByFileName(fileName);
            if (img != null) AboutIconImage.Source = img;
        }
        catch { }
    }

    // VELMETIX — flip the unsaved-changes pill on and arm the Revert button. Called
    // by every Settings-tab change handler. Save still works as before; this
    // just gives the user a stable visual cue.
    private void MarkSettingsDirty()
    {
        try
        {
            if (SetUnsavedPill != null)   SetUnsavedPill.Visibility   = Visibility.Visible;
            if (SetRevertBtn != null)     SetRevertBtn.IsEnabled      = true;
            if (SetSavedToast != null)    SetSavedToast.Visibility    = Visibility.Collapsed;
            // Stops a pending toast timer, so an earlier save cannot flash "Saved." over new
            // unsaved edits.
            try { _savedToastTimer?.Stop(); } catch { }
        }
        catch { }
    }

    private void MarkSettingsClean()
    {
        try
        {
            if (SetUnsavedPill != null) SetUnsavedPill.Visibility = Visibility.Collapsed;
            if (SetRevertBtn != null)   SetRevertBtn.IsEnabled    = false;
        }
        catch { }
    }

    private void SetRevert_Click(object sender, RoutedEventArgs e)
    {
        // VELMETIX — reload from disk, full stop. Throws away unsaved edits.
        LoadSettingsIntoTab();
    }

    private void SetClearLimits_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            bool wasDirty = SetUnsavedPill != null && SetUnsavedPill.Visibility == Visibility.Visible;
            if (SetDailyLimitBox != null)   SetDailyLimitBox.Text   = "";
            if (SetMonthlyLimitBox != null) SetMonthlyLimitBox.Text = "";
            var cleared = new PelveRio.PilotChat.Config.SpendAlertSettings
            {
                DailyUsd   = null,
                MonthlyUsd = null,
            };
            // Clearing the limits saves them at once, without waiting for Save.
            PelveRio.PilotChat.Config.SpendingTracker.Instance.SetAlertSettings(cleared);
            if (!wasDirty) MarkSettingsClean();
            FlashSavedToast();
        }
        catch (Exception ex) { PilotLog.Warn("SetClearLimits_Click threw: " + ex.Message); }
    }

    private void BindModelListForCurrentProvider(string preferredModelId)
    {
        var provider = SetProviderCombo.SelectedItem as ProviderCatalog.ProviderEntry;
        if (provider == null)
        {
            SetModelCombo.ItemsSource = null;
            return;
        }
        SetModelCombo.ItemsSource = provider.Models;
        if (!string.IsNullOrWhiteSpace(preferredModelId))
        {
            // If the id is not in the new list, nothing is selected and the fallback below picks
            // the first model.
            SetModelCombo.SelectedValue = preferredModelId;
        }
        // Leaves the model combo empty only when the provider has no models.
        if (SetModelCombo.SelectedItem == null && SetModelCombo.Items.Count > 0)
        {
            SetModelCombo.SelectedIndex = 0;
        }
    }

    private void SetSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var s = PilotChatApp.Settings ?? new ChatSettings();

            var providerId = SetProviderCombo.SelectedValue as string;
            // With no provider selected, "google" is saved.
            if (string.IsNullOrWhiteSpace(providerId)) providerId = "google";
            s.ProviderId = providerId;

            var modelId = SetModelCombo.SelectedValue as string;
            // Hard fallback in case the user saved with no model selected.
            if (string.IsNullOrWhiteSpace(modelId)) modelId = "gemini-3.6-flash";
            s.ModelId = modelId;

            // The saved provider/model is the user's pick — clear any temporary
            // switch so the new choice actually takes effect (not just mid-session).
            _orchestrator?.ClearModelPreference();
            // Rounds to two decimals, so 0.456 is stored as 0.46.
            s.Temperature = Math.Round(SetTempSlider.Value, 2);

            var depth = (SetDepthCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // An invalid or missing depth keeps the previously saved value.
            if (ResponseDepths.IsValid(depth)) s.ResponseDepth = depth;

            s.ApproveCodeExecution = SetApproveCheckbox.IsChecked ?? false;
            s.ShowTokenCount       = SetShowTokensCheckbox.IsChecked ?? false;
            s.ShowPricing          = SetShowPricingCheckbox.IsChecked ?? false;
            s.AutoMemoryEnabled    = SetAutoMemoryCheckbox.IsChecked ?? false;
            try { _vm?.RefreshCostDisplay(); } catch { }

            // VELMETIX — apply the chosen theme via our Pilot theme manager.
            var themeTag = (SetThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (!string.IsNullOrEmpty(themeTag))
            {
                s.Theme = themeTag;
                ThemeManager.RefreshFromRevit();
            }

            // VELMETIX - telemetry opt-in. Saved before the main settings file,
            // so the user's explicit consent state is kept even if that
            // save fails.
            bool newTelemetry = SetTelemetryCheckbox.IsChecked ?? false;
            var tsettings = PilotChatApp.TelemetrySettings;
            if (tsettings != null)
            {
                // A missing opt-in value counts as opted out.
                bool oldTelemetry = tsettings.OptedIn ?? false;
                // The opt-out event is sent while OptedIn is still true, before consent is
                // withdrawn below.
                if (oldTelemetry && !newTelemetry)
                {
                    Telemetry.TelemetryReporter.ReportNamed("settings_changed", ("setting", "telemetry"), ("newValue", false));
                }

                tsettings.OptedIn = newTelemetry;
                // An anonymous id is created only on opt-in and only if none exists yet. An
                // existing id is kept.
                if (newTelemetry && string.IsNullOrEmpty(tsettings.AnonId))
                {
                    tsettings.RotateAnonId();
                }
                tsettings.Save();

                // The opt-in event is sent only after the new consent and id have been saved.
                if (!oldTelemetry && newTelemetry)
                {
                    Telemetry.TelemetryReporter.ReportNamed("settings_changed", ("setting", "telemetry"), ("newValue", true));
                }
            }

            // When the settings file fails to save, the method returns early. The spend limits are
            // not saved and the unsaved pill stays on.
            if (!s.Save())
            {
                WpfMessageBoxVelmetix.Show(Window.GetWindow(this), "Could not save settings. Check the Pilot AI log for details.", "VELMETIX Tools — Pilot Chat",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var alerts = new SpendAlertSettings
                {
                    DailyUsd   = ParseLimit(SetDailyLimitBox?.Text),
                    MonthlyUsd = ParseLimit(SetMonthlyLimitBox?.Text),
                };
                SpendingTracker.Instance.SetAlertSettings(alerts);
            }
            catch (Exception ex) { PilotLog.Warn("Saving spend alert thresholds failed: " + ex.Message); }

            UpdateModelLabel();

            // The key check uses the provider just saved.
            bool hasKey = ApiKeyVault.HasKey(providerId);
            if (!hasKey)
            {
                // Route through the unified Reconfigure handler so post-commit
                // refresh stays in one place.
                SetReconfigureKey_Click(this, new RoutedEventArgs());
                return;
            }

            // VELMETIX — flip the unsaved-changes pill off and refresh the Settings labels so the
            // tab's "Spend today / this month" preview stays in sync with reality after a save.
            MarkSettingsClean();
            RefreshSettingsSpendingLabels();

            FlashSavedToast();
        }
        catch (Exception ex)
        {
            PilotLog.Error("SetSave_Click failed.", ex);
        }
    }

    // VELMETIX — fires "Saved." for ~2.2s. Successive saves reset the timer.
    private void FlashSavedToast()
    {
        try
        {
            if (SetSavedToast == null) return;
            SetSavedToast.Visibility = Visibility.Visible;
            // Stops the previous timer so an earlier tick cannot hide the toast early. Each save
            // restarts the 2.2-second window.
            _savedToastTimer?.Stop();
            _savedToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
            _savedToastTimer.Tick += (_s, _e) =>
            {
                try
                {
                    _savedToastTimer.Stop();
                    if (SetSavedToast != null) SetSavedToast.Visibility = Visibility.Collapsed;
                }
                catch { }
            };
            _savedToastTimer.Start();
        }
        catch { }
    }

    private void SetReconfigureKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var wiz = new SetupWindow();
            RevitWindowHelper.AttachToRevit(wiz);
            // The key label refreshes only when the wizard reports success.
            var ok = wiz.ShowDialog() == true;
            if (ok)
            {
                UpdateKeyStatusLabel();
            }
        }
        catch (Exception ex)
        {
            PilotLog.Error("Reconfigure key flow failed.", ex);
        }
    }

    private void SetDeleteKey_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn)) return;
        try
        {
            // Uses the combo selection, then the saved provider, then "google", so a key is always
            // targeted.
            var providerId = (SetProviderCombo.SelectedValue as string)
                             ?? PilotChatApp.Settings?.ProviderId
                             ?? "google";

            // First click arms the button (switches to "Confirm?"); second click within 3s deletes.
            if (_deleteKeyArmedAt == null || (DateTime.Now - _deleteKeyArmedAt.Value).TotalSeconds >= 3)
            {
                _deleteKeyArmedAt = DateTime.Now;
                btn.Content = "Click again to confirm";
                btn.Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0x45, 0x45)); // danger red
                _deleteKeyResetTimer?.Stop();
                // Reverts the button after 3 seconds, so an armed state never lingers into a
                // later, unrelated click.
                _deleteKeyResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _deleteKeyResetTimer.Tick += (_s, _ev) =>
                {
                    _deleteKeyResetTimer.Stop();
                    ResetDeleteKeyButton(btn);
                };
                _deleteKeyResetTimer.Start();
                return; // wait for second click
            }

            // Second click: confirmed.
            ResetDeleteKeyButton(btn);
            ApiKeyVault.Clear(providerId);
            UpdateKeyStatusLabel();
        }
        catch (Exception ex)
        {
            PilotLog.Warn("SetDeleteKey_Click failed: " + ex.Message);
        }
    }

    private void ResetDeleteKeyButton(Button btn)
    {
        try
        {
            _deleteKeyArmedAt = null;
            _deleteKeyResetTimer?.Stop();
            _deleteKeyResetTimer = null;
            btn.Content = "Delete Key";
            btn.ClearValue(Control.ForegroundProperty);
        }
        catch { }
    }

    private void UpdateTempLabel()
    {
        // Shows two decimals in the current culture, so 0.2 shows as "0.20".
        try { SetTempLabel.Text = SetTempSlider.Value.ToString("0.00"); } catch { }
    }

    private void UpdateKeyStatusLabel()
    {
        try
        {
            if (SetKeyStatusLabel == null) return;
            // Uses the same fallback chain as SetDeleteKey_Click, so the label describes the key
            // that Delete would remove.
            var providerId = (SetProviderCombo?.SelectedValue as string)
                             ?? PilotChatApp.Settings?.ProviderId
                             ?? "google";
            var providerName = (SetProviderCombo?.SelectedItem as ProviderCatalog.ProviderEntry)?.DisplayName
                               ?? providerId;
            SetKeyStatusLabel.Text = ApiKeyVault.HasKey(providerId)
                ? "✓ API key is configured for " + providerName + "."
                : "No API key configured for " + providerName + " — click 'Reconfigure' to add one.";
        }
        catch { }
    }

    /// <summary>
    /// Branded provider metadata is different from list-overlay rows. The
    /// header badge is the canonical place for Google / Claude / DeepSeek /
    /// Custom identity, so it drives the solid background, glyph, and
    /// text together. Unknown or missing providers must collapse the badge
    /// instead of leaving a stale mark from a previous session.
    /// </summary>
    private void ApplyHeaderProviderBadge(string providerId)
    {
        try
        {
            if (HeaderProviderBadge == null) return;

            var badge = HistoryRowVm.ResolveProviderBadge(providerId);
            var brushKey = badge.Item2;
            var text = badge.Item3;

            // An empty brush key means the provider is unknown, so the badge is hidden rather than
            // left showing a previous mark.
            if (string.IsNullOrEmpty(brushKey))
            {
                HeaderProviderBadge.Visibility = Visibility.Collapsed;
                return;
            }

            string iconGeoKey = null;
            // Only these three brush keys have brand glyphs. Every other provider gets the
            // monogram text instead.
            switch (brushKey)
            {
                case "BadgeClaude":
                    iconGeoKey = "IconGeoBrandAnthropic";
                    break;
                case "BadgeGemini":
                    iconGeoKey = "IconGeoBrandGemini";
                    break;
                case "BadgeDeepSeek":
                    iconGeoKey = "IconGeoBrandDeepSeek";
                    break;
            }

            // TryFindResource returns null for a missing key, which leaves the badge with no
            // background rather than throwing.
            HeaderProviderBadge.Background = TryFindResource(brushKey) as Brush;

            if (HeaderProviderMark != null)
            {
                HeaderProviderMark.Data = iconGeoKey == null
                    ? null
                    : TryFindResource(iconGeoKey) as Geometry;
            }

            if (HeaderProviderMonogram != null)
            {
                // The glyph and the monogram are mutually exclusive: the text is cleared whenever
                // a glyph is shown.
                HeaderProviderMonogram.Text = iconGeoKey == null
                    ? (text ?? "")
                    : "";
            }
            HeaderProviderBadge.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { PilotLog.Warn("ApplyHeaderProviderBadge: " + ex.Message); }
    }
    #endregion
}
