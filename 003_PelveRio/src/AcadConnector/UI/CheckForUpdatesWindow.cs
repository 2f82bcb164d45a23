using System.Windows;
using System.Windows.Controls;
using PelveRio.AcadConnector.Core;
using LicenseChecker = PelveRio.Core.Infrastructure.LicenseChecker;
using LicenseManager = PelveRio.Core.Infrastructure.LicenseManager;

namespace PelveRio.AcadConnector.UI;

/// <summary>
/// Asks the licence server about this build: the server is what tells a too-old build
/// (LicenseChecker.Status.Outdated).
/// </summary>
public sealed class CheckForUpdatesWindow : Window
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

    public CheckForUpdatesWindow()
    {
        Title = "VELMETIX CAD Pilot — Updates";
        Width = 420; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        var close = new Button { Content = "Close", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (s, e) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_text);
        panel.Children.Add(close);
        Content = panel;
        _text.Text = "Checking…";
        Loaded += async (s, e) => _text.Text = Describe(await LicenseChecker.CheckAsync(LicenseManager.GetSavedKey() ?? "", null));
    }

    internal static string Describe(LicenseChecker.Status status) => status switch
    {
        LicenseChecker.Status.Outdated => "An update is required: this version of VELMETIX CAD Pilot (v" + ConnectorHost.Version + ") is older than the server accepts.",
        LicenseChecker.Status.Active or LicenseChecker.Status.Valid => "You are up to date (v" + ConnectorHost.Version + ").",
        LicenseChecker.Status.Unreachable => "Could not reach the update server. Check the connection and try again.",
        _ => "Sign in (VELMETIX_ABOUT) to check for updates.",
    };
}
