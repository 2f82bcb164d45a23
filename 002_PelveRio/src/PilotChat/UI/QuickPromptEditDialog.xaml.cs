using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelveRio.PilotChat.Theme;
namespace PelveRio.PilotChat.UI {
    public partial class QuickPromptEditDialog : Window {
        private readonly Config.QuickPrompt _original;
        private readonly bool _isNew;
        private string _icon = "📝";
        internal Config.QuickPrompt Result { get; private set; }
        // Forces the dialog into Light variant resources at construction.
        internal QuickPromptEditDialog(Config.QuickPrompt existing = null) {
            InitializeComponent();
            ThemeManager.TryHoldDialogLight(this.Resources);
            _original = existing;
            _isNew = (existing == null);
            HeaderTitleText.Text = _isNew ? "New Quick Prompt" : "Edit Quick Prompt";
            // Initial icon visual via the icon path registry. SyncIconDisplay()
            // swaps the Path.Data each time the icon changes.
            SyncIconDisplay();
            if (existing != null) {
                // A blank stored icon falls back to the same default as _icon, so the display and
                // the saved value agree.
                _icon = string.IsNullOrWhiteSpace(existing.Icon) ? "📝" : existing.Icon;
                SyncIconDisplay();
                TitleBox.Text = existing.Title ?? "";
                TagsBox.Text = existing.Tags != null ? string.Join(", ", existing.Tags) : "";
                PromptBox.Text = existing.PromptText ?? "";
            }
            // Intro card visibility — driven by the persisted settings flag so the user
            // only sees the explainer until it is dismissed with the Got-it button.
            try {
                // Missing settings count as not dismissed, so the card shows.
                bool dismissed = PilotChatApp.Settings?.QuickPromptIntroDismissed ?? false;
                IntroCard.Visibility = dismissed ? Visibility.Collapsed : Visibility.Visible;
            } catch { }
            // Run once by hand because setting PromptBox.Text above fires TextChanged before the
            // validation handler is attached.
            UpdateVariablePreview();
            ValidateForm();
            // Attached after the fields are filled, so ValidateForm runs only once during
            // construction and then on each edit.
            TitleBox.TextChanged += (s, e) => ValidateForm();
            PromptBox.TextChanged += (s, e) => ValidateForm();
            // Briefly lift to TopMost, restore, then transfer keyboard focus so the
            // dialog comes to the front without staying pinned above other apps.
            this.Loaded += (s, e) => {
                try {
                    // Topmost is set and cleared at once; the window is raised and activated but
                    // not left topmost.
                    this.Topmost = true;
                    this.Activate();
                    this.Topmost = false;
                    // New prompts start at the title; edits start in the prompt text, the field
                    // most likely to change.
                    if (_isNew) TitleBox.Focus();
                    else PromptBox.Focus();
                } catch { }
            };
        }

        /// <summary>
        ///  Applies the current icon key to IconDisplay via the icon path registry.
        ///  Called on init and after the picker dialog returns.
        /// </summary>
        private void SyncIconDisplay() {
            try {
                if (IconDisplay == null) return;
                IconDisplay.Data = VelmetixIconRegistry.GetGeometryOrDefault(_icon);
            } catch { /* icon is cosmetic — never block the dialog */ }
        }
        // Opens the picker. The result is held in _icon and shown in IconDisplay.
        // If the picker is cancelled the prior icon stays in place.
        private void IconPickerBtn_Click(object sender, RoutedEventArgs e) {
            try {
                var picker = new IconPickerDialog { Owner = this };
                // A cancelled picker, or a pick with no icon key, leaves _icon as it was.
                if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedIcon)) {
                    _icon = picker.SelectedIcon;
                    SyncIconDisplay();
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not open icon picker: " + ex.Message,
                    "VELMETIX Tools — Pilot Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // The Got-it button on the intro card sets the dismissed flag in the settings
        // (so the user only sees the explainer once) and collapses the card.
        private void DismissIntro_Click(object sender, RoutedEventArgs e) {
            try {
                IntroCard.Visibility = Visibility.Collapsed;
                if (PilotChatApp.Settings != null) {
                    PilotChatApp.Settings.QuickPromptIntroDismissed = true;
                    // Save is only reached when settings exist; a failure is swallowed so
                    // dismissing the card never fails the dialog.
                    PilotChatApp.Settings.Save();
                }
            } catch { }
        }

        // Shows or collapses the explainer card.
        private void TipsBtn_Click(object sender, RoutedEventArgs e) {
            try {
                if (IntroCard == null) return;
                // Tips toggles the card regardless of the dismissed flag and never changes the
                // stored setting.
                bool willShow = IntroCard.Visibility != Visibility.Visible;
                IntroCard.Visibility = willShow ? Visibility.Visible : Visibility.Collapsed;
            } catch { }
        }
        private void PromptBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            UpdateVariablePreview();
        }
        private void UpdateVariablePreview() {
            try {
                // A throwaway QuickPrompt is built only to reuse its variable extraction on the
                // current text.
                var qp = new Config.QuickPrompt { PromptText = PromptBox?.Text ?? "" };
                var vars = qp.ExtractVariables();
                if (vars == null || vars.Count == 0) {
                    VarPreviewBox.Visibility = Visibility.Collapsed;
                    return;
                }
                VarPreviewBox.Visibility = Visibility.Visible;
                // Each name is shown back in its {{name}} form, e.g. names "room" and "level" give
                // "{{room}}, {{level}}".
                VarPreviewText.Text = string.Join(", ", vars.Select(v => "{{" + v + "}}"));
            } catch {
                VarPreviewBox.Visibility = Visibility.Collapsed;
            }
        }
        private void ValidateForm() {
            try {
                // Title and prompt must both hold non-whitespace; tags and icon are optional.
                bool ok = !string.IsNullOrWhiteSpace(TitleBox.Text)
                          && !string.IsNullOrWhiteSpace(PromptBox.Text);
                SaveBtn.IsEnabled = ok;
            } catch { }
        }
        // ---- Chrome (title bar drag + cancel) -------------------------------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                try { DragMove(); } catch { }
            }
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }
        private void SaveBtn_Click(object sender, RoutedEventArgs e) {
            try {
                var title = (TitleBox.Text ?? "").Trim();
                var prompt = (PromptBox.Text ?? "").Trim();
                var icon = string.IsNullOrWhiteSpace(_icon) ? "📝" : _icon;
                // Tags are split on commas, trimmed, lower-cased and de-duplicated, so "Walls,
                // walls ,,Doors" gives ["walls", "doors"].
                var tags = (TagsBox.Text ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim().ToLowerInvariant())
                    .Where(t => t.Length > 0)
                    .Distinct()
                    .ToList();
                if (_isNew) {
                    var qp = Config.QuickPrompt.CreateNew(title, prompt, icon, tags);
                    Result = qp;
                } else {
                    _original.Title = title;
                    _original.PromptText = prompt;
                    _original.Icon = icon;
                    _original.Tags = tags;
                    Result = _original;
                }
                // Setting DialogResult already closes a modal dialog; Result is set before it so
                // the caller sees it on return.
                DialogResult = true;
                Close();
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not save: " + ex.Message,
                    "VELMETIX Tools — Pilot Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
