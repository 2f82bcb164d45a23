/*
 * An echo-only chat control for checking a WPF pane inside a palette set. The constructor reads
 * the host theme once, colours the fixed elements, fills the host and status labels and adds a
 * greeting row. Each send appends the user's text and an echo to _rows, and Refresh rebinds the
 * list. Colours follow the theme read at construction and are not updated if the theme changes
 * later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;

namespace PelveRio.AcadConnector.UI;

/// <summary>
/// Spike chat pane: a plain WPF bubble chat with no model behind it, used to check that
/// layout and theming work inside a PaletteSet. Messages are echoed back locally.
/// </summary>
public partial class CadChatPane : System.Windows.Controls.UserControl
{
    /// <summary>
    /// One chat line: its sender, its text and the brushes chosen for the theme when it was added.
    /// </summary>
    private sealed class Row
    {
        public string Who { get; set; } = "";
        public string Body { get; set; } = "";
        public Brush Bubble { get; set; } = Brushes.Transparent;
        public Brush Ink { get; set; } = Brushes.Black;
    }

    private readonly List<Row> _rows = new();
    /// <summary>
    /// Set once in the constructor; ApplyTheme and Add both choose their colours from it.
    /// </summary>
    private bool _dark;

    public CadChatPane()
    {
        InitializeComponent();
        _dark = IsDarkTheme();
        ApplyTheme();
        HostLabel.Text = DescribeHost();
        StatusText.Text = "spike · theme=" + (_dark ? "dark" : "light") + " · dock/resize this palette to validate";
        Add("Pilot AI", "Spike panel is alive inside a PaletteSet. Dock me left/right, resize below 320 px, and switch AutoCAD's theme to verify.");
        Refresh();
    }

    /// <summary>Read AutoCAD's theme flag (SysVar COLORTHEME, 0=dark, 1=light).</summary>
    private static bool IsDarkTheme()
    {
        try
        {
            // A null value or any read or conversion failure falls back to dark; any value other
            // than 0 is treated as light.
            var v = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("COLORTHEME");
            if (v == null) return true;
            return System.Convert.ToInt32(v) == 0;
        }
        catch
        {
            return true;   // if the SysVar can't be read, a dark (host) baseline is the safer guess
        }
    }

    private static string DescribeHost()
    {
        string productKeys;
        // The ACADVER value is shown as it is read, or as "?" if reading it throws.
        try { productKeys = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("ACADVER")); }
        catch { productKeys = "?"; }
        bool civil = false;
        // Civil 3D is reported only when CivilHost says it is available; a check that throws
        // counts as plain AutoCAD.
        try { civil = Core.CivilHost.IsCivilAvailable; } catch { }
        return (civil ? "Civil 3D" : "AutoCAD") + " · " + productKeys;
    }

    /// <summary>
    /// Chooses one of two fixed colour sets and gives every element a new brush.
    /// </summary>
    private void ApplyTheme()
    {
        var bg = _dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xFF, 0xFF, 0xFF);
        var surface = _dark ? Color.FromRgb(0x33, 0x33, 0x33) : Color.FromRgb(0xF5, 0xF6, 0xF8);
        var border = _dark ? Color.FromRgb(0x3F, 0x3F, 0x3F) : Color.FromRgb(0xE1, 0xE4, 0xEA);
        var ink = _dark ? Color.FromRgb(0xEC, 0xEC, 0xEC) : Color.FromRgb(0x1B, 0x1F, 0x27);

        Root.Background = new SolidColorBrush(bg);
        HeaderBar.Background = new SolidColorBrush(surface);
        HeaderBar.BorderBrush = new SolidColorBrush(border);
        InputBar.Background = new SolidColorBrush(surface);
        InputBar.BorderBrush = new SolidColorBrush(border);
        StatusBar.Background = new SolidColorBrush(surface);
        StatusBar.BorderBrush = new SolidColorBrush(border);
        TitleText.Foreground = new SolidColorBrush(ink);
        HostLabel.Foreground = new SolidColorBrush(ink);
        StatusText.Foreground = new SolidColorBrush(ink);
        InputBox.Background = new SolidColorBrush(bg);
        InputBox.Foreground = new SolidColorBrush(ink);
        InputBox.BorderBrush = new SolidColorBrush(border);
    }

    private void Add(string who, string body)
    {
        // Each row stores its own brushes, so rows added earlier keep the colours they were
        // created with.
        var bubble = _dark ? Color.FromRgb(0x3A, 0x3A, 0x3A) : Color.FromRgb(0xF0, 0xF2, 0xF6);
        var ink = _dark ? Color.FromRgb(0xEC, 0xEC, 0xEC) : Color.FromRgb(0x1B, 0x1F, 0x27);
        _rows.Add(new Row { Who = who, Body = body, Bubble = new SolidColorBrush(bubble), Ink = new SolidColorBrush(ink) });
    }

    private void Refresh()
    {
        // Clearing ItemsSource first forces the list to rebuild, because a plain List raises no
        // change notifications and reassigning the same reference would not show new rows.
        MessageList.ItemsSource = null;
        MessageList.ItemsSource = _rows;
    }

    private void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        // Text is trimmed and blank input is ignored; for example, "  hi " adds "hi" followed by
        // an echo of the same text.
        var text = (InputBox.Text ?? "").Trim();
        if (text.Length == 0) return;
        Add("You", text);
        Add("Pilot AI", "(spike echo — no model call yet) " + text);
        InputBox.Clear();
        Refresh();
    }
}
