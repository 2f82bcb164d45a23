using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using PelveRio.Common.Theme;

namespace PelveRio.FilterStudio.Core;

/// <summary>
/// Custom themed popup replacing MessageBox for Filter Studio messages.
/// </summary>
public static class StudioDialog
{
    /// <summary>
    /// Each call builds a fresh window, so no state is shared between calls. A null or empty detail
    /// adds no detail line.
    /// </summary>
    public static void Show(string title, string message, string? detail = null, DialogKind kind = DialogKind.Success)
    {
        string icon;
        Color accent;
        switch (kind)
        {
            case DialogKind.Info:    icon = "ℹ";  accent = VelmetixColors.Navy;    break;
            case DialogKind.Warning: icon = "⚠";  accent = VelmetixColors.Warning; break;
            case DialogKind.Error:   icon = "✕";  accent = VelmetixColors.Danger;  break;
            // The default label shares the Success branch, so a value outside the enum, such as
            // (DialogKind)9, gets the check mark and the success colour.
            case DialogKind.Success: default: icon = "✓"; accent = VelmetixColors.Success; break;
        }

        // WPF only accepts AllowsTransparency when WindowStyle is None, and the transparent
        // background lets the rounded corners and shadow of the outer border show. The width is
        // fixed at 440, and the height follows the content but never drops below 200.
        var win = new Window
        {
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        // Ties the window to the native handle from RevitWindowOwner. Any exception is swallowed,
        // so the dialog still opens, unowned and centred on screen.
        try { new System.Windows.Interop.WindowInteropHelper(win).Owner = Common.UI.RevitWindowOwner.Handle; } catch { }

        // The 10-pixel margin leaves transparent room inside the window for the 28-pixel blurred
        // shadow to draw.
        var outerBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(VelmetixColors.SurfaceBg),
            BorderBrush = new SolidColorBrush(VelmetixColors.Border),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Direction = 270, ShadowDepth = 3, Opacity = 0.14, BlurRadius = 28
            }
        };

        var grid = new Grid();
        // Row heights are 44 for the title, star for the body and 62 for the footer. Because the
        // window sizes its height to content, the star row takes the body's natural height.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });

        // Title bar
        var titleBar = new Border
        {
            Background = new SolidColorBrush(VelmetixColors.Navy),
            CornerRadius = new CornerRadius(10, 10, 0, 0)
        };
        // DragMove stands in for the missing system frame. It throws if the left button is no
        // longer pressed, hence the empty catch.
        titleBar.MouseLeftButtonDown += (_, __) => { try { win.DragMove(); } catch { } };

        var titleGrid = new Grid();
        // Header logo in the popup title bar.
        var titlePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        // If the packed image resource cannot be loaded, the error is dropped and the title text
        // still appears without it.
        try
        {
            var logo = new Image { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/PelveRio;component/Icons/velmetix_logo_dark32.png", UriKind.Absolute)) };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
            titlePanel.Children.Add(logo);
        }
        catch { }
        titlePanel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(VelmetixColors.OnBrand),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleGrid.Children.Add(titlePanel);

        // The 46 by 44 size fills the title row's height, and the top-right radius of 10 matches
        // the title bar's corner, so the hover fill stays inside the rounded shape.
        var closeBtn = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(0, 10, 0, 0),
            Width = 46, Height = 44,
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Child = new TextBlock
            {
                Text = "✕", Foreground = new SolidColorBrush(VelmetixColors.OnBrand),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        closeBtn.MouseEnter += (_, __) => { closeBtn.Background = new SolidColorBrush(Color.FromRgb(232, 17, 35)); };
        closeBtn.MouseLeave += (_, __) => { closeBtn.Background = System.Windows.Media.Brushes.Transparent; };
        // Marking the press as handled stops it from bubbling to the title bar. Otherwise DragMove
        // would start and swallow the button release that closes the window.
        closeBtn.MouseLeftButtonDown += (_, e) => e.Handled = true;
        closeBtn.MouseLeftButtonUp += (_, __) => win.Close();
        titleGrid.Children.Add(closeBtn);
        titleBar.Child = titleGrid;
        Grid.SetRow(titleBar, 0);
        grid.Children.Add(titleBar);

        // Body
        var bodyPanel = new Border
        {
            Background = new SolidColorBrush(VelmetixColors.Surface),
            Padding = new Thickness(22, 22, 22, 22)
        };
        var bodyContent = new StackPanel();

        // The glyph and the message sit side by side, and the message wraps at 340 pixels.
        var iconRow = new StackPanel { Orientation = Orientation.Horizontal };
        iconRow.Children.Add(new TextBlock
        {
            Text = icon, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(accent),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
        });
        iconRow.Children.Add(new TextBlock
        {
            Text = message,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(VelmetixColors.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340
        });
        bodyContent.Children.Add(iconRow);

        // The left margin of 34 indents the detail past the icon column, which is about the glyph
        // plus its 12-pixel gap, so it lines up under the message.
        if (!string.IsNullOrEmpty(detail))
        {
            bodyContent.Children.Add(new TextBlock
            {
                Text = detail,
                FontFamily = new FontFamily("Segoe UI"), FontSize = 12,
                Foreground = new SolidColorBrush(VelmetixColors.TextSecondary),
                Margin = new Thickness(34, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360
            });
        }
        bodyPanel.Child = bodyContent;
        Grid.SetRow(bodyPanel, 1);
        grid.Children.Add(bodyPanel);

        // Footer
        var footer = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xF0, 0xF2, 0xF5)),
            CornerRadius = new CornerRadius(0, 0, 10, 10)
        };

        // The 18-pixel side margins keep the right-aligned OK button off the footer's rounded
        // edge.
        var footerGrid = new Grid { Margin = new Thickness(18, 0, 18, 0) };

        var okBtn = new Border
        {
            Background = new SolidColorBrush(VelmetixColors.Navy),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(20, 0, 20, 0),
            MinWidth = 92, Height = 34,
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "OK",
                Foreground = new SolidColorBrush(VelmetixColors.OnBrand),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Hover, leave and press swap the button's brush between the navy, hover and pressed theme
        // shades. Leaving always restores plain navy, even after a press.
        okBtn.MouseEnter += (_, __) => okBtn.Background = new SolidColorBrush(VelmetixColors.NavyHover);
        okBtn.MouseLeave += (_, __) => okBtn.Background = new SolidColorBrush(VelmetixColors.Navy);
        okBtn.PreviewMouseLeftButtonDown += (_, __) => okBtn.Background = new SolidColorBrush(VelmetixColors.NavyPressed);
        // The window closes on button release rather than press, mirroring the close glyph.
        okBtn.MouseLeftButtonUp += (_, __) => win.Close();
        footerGrid.Children.Add(okBtn);
        footer.Child = footerGrid;
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);

        // The only choice is to dismiss the dialog, so both Enter and Escape close it. Key events
        // from inside the window bubble up to this handler.
        win.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Escape) win.Close(); };

        outerBorder.Child = grid;
        win.Content = outerBorder;
        // The call blocks the caller until the window closes. Its nullable result is ignored
        // because there is only one outcome.
        win.ShowDialog();
    }
}

/// <summary>
/// Success comes first, so default(DialogKind) is Success, which matches the default of Show's kind
/// parameter.
/// </summary>
public enum DialogKind { Success, Info, Warning, Error }
