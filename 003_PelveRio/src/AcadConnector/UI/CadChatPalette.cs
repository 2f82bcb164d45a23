/*
 * Hosts the chat pane in a dockable AutoCAD palette set that is created on the first Show and then
 * reused. Hide only makes it invisible, so the pane and its contents persist, and Toggle switches
 * between the two using IsVisible.
 */
using System;
using System.Drawing;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using PelveRio.AcadConnector.Core;
using PelveRio.AcadConnector.Licensing;
using PelveRio.PilotChat;

namespace PelveRio.AcadConnector.UI;

/// <summary>
/// Docked palette hosting the Pilot chat pane inside AutoCAD / Civil 3D.
/// Toggled with the VELMETIX_CADCHAT command.
/// </summary>
internal static class CadChatPalette
{
    public const string PaneTitle = "Pilot Chat";
    /// <summary>
    /// Null until the first successful Show; it is never disposed here.
    /// </summary>
    private static PaletteSet? _ps;

    // Stable GUID so AutoCAD restores the palette's dock position between sessions.
    private static readonly Guid PaletteId = new("8C5F1A21-9E3B-4A87-9E11-7D2C4F1B8C66");

    public static void Show()
    {
        try
        {
            // The licence is checked on every Show, and PilotChatApp.Initialize runs each time,
            // even when the palette already exists.
            if (!LicenseGate.EnsureActivated()) return;
            PilotChatApp.Initialize();
            if (_ps == null)
            {
                _ps = new PaletteSet(PaneTitle, PaletteId);
                _ps.Style = PaletteSetStyles.ShowPropertiesMenu
                          | PaletteSetStyles.ShowAutoHideButton
                          | PaletteSetStyles.ShowCloseButton
                          | PaletteSetStyles.Snappable;
                _ps.DockEnabled = DockSides.Left | DockSides.Right;
                _ps.MinimumSize = new System.Drawing.Size(350, 400);

                // Embed the WPF chat pane directly.
                _ps.AddVisual("Pilot AI", new PilotChat.UI.ChatPane());

                // The initial size is set after the visual is added; MinimumSize above limits how
                // far the user can shrink it.
                _ps.Size = new System.Drawing.Size(420, 800);
                PocLog.Info("Chat palette created.");
            }
            _ps.Visible = true;
        }
        catch (Exception ex) { PocLog.Error("Chat palette failed to open.", ex); }
    }

    public static void Hide()
    {
        try { if (_ps != null) _ps.Visible = false; }
        catch (Exception ex) { PocLog.Warn("Chat palette hide failed: " + ex.Message); }
    }

    public static bool IsVisible
    {
        // Any exception while reading Visible counts as hidden, so Toggle then calls Show.
        get { try { return _ps != null && _ps.Visible; } catch { return false; } }
    }

    public static void Toggle()
    {
        if (IsVisible) Hide(); else Show();
    }
}
