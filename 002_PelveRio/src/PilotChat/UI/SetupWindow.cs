using System.Windows;
using System.Windows.Controls;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// API key entry: pick a provider, paste its key. Saving stores the key in the vault and makes
    /// that provider (with its first model) the chat's selection; DialogResult is true then.
    /// </summary>
    internal sealed class SetupWindow : Window
    {
        private readonly ComboBox _provider = new ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly PasswordBox _key = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public SetupWindow()
        {
            Title = "Pilot Chat — API key";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            _provider.ItemsSource = ProviderCatalog.All;
            // Falls back to the default provider when Settings is null or its saved provider id is
            // not in the catalog.
            _provider.SelectedItem = ProviderCatalog.Find(PilotChatApp.Settings?.ProviderId) ?? ProviderCatalog.Find(ProviderCatalog.DefaultProviderId);
            var save = new Button { Content = "Save", IsDefault = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
            save.Click += (s, e) => Save();
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Provider" });
            panel.Children.Add(_provider);
            panel.Children.Add(new TextBlock { Text = "API key" });
            panel.Children.Add(_key);
            panel.Children.Add(_status);
            panel.Children.Add(save);
            Content = panel;
        }

        private void Save()
        {
            var entry = _provider.SelectedItem as ProviderCatalog.ProviderEntry;
            // A key of only whitespace counts as missing; the vault gets the trimmed key.
            if (entry == null || string.IsNullOrWhiteSpace(_key.Password))
            {
                _status.Text = "Pick a provider and paste its API key.";
                return;
            }
            // On a failed save the window stays open and the settings are left untouched.
            if (!ApiKeyVault.Save(entry.Id, _key.Password.Trim()))
            {
                _status.Text = "The key could not be saved.";
                return;
            }
            var settings = PilotChatApp.Settings;
            // The settings change only when the provider changes (case-insensitive), so re-saving
            // a key for the current provider keeps its chosen model.
            if (settings != null && !string.Equals(settings.ProviderId, entry.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                settings.ProviderId = entry.Id;
                // A provider without models keeps the previous model id.
                settings.ModelId = entry.Models.Count > 0 ? entry.Models[0].Id : settings.ModelId;
                settings.Save();
            }
            DialogResult = true;
        }
    }
}
