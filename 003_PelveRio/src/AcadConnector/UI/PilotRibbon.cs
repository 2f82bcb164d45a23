using System;
using System.Linq;
using System.Windows.Input;
using Autodesk.Windows;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.UI;

/// <summary>
/// The plug-in's ribbon tab: one button per command; the connector button shows whether the
/// listener runs.
/// </summary>
internal static class PilotRibbon
{
    private const string TabId = "VELMETIX_CAD_PILOT";
    private static RibbonButton? _connect;

    private static readonly (string text, string command)[] Buttons =
    {
        ("Start Connector", "VELMETIX_CADCONNECT"),
        ("Pilot Chat", "VELMETIX_CADCHAT"),
        ("Settings", "VELMETIX_CADSETTINGS"),
        ("Status", "VELMETIX_CADSTATUS"),
        ("About", "VELMETIX_ABOUT"),
        ("Updates", "VELMETIX_UPDATES"),
        ("Support", "VELMETIX_SUPPORT"),
        ("Sign Out", "VELMETIX_CADSIGNOUT"),
    };

    /// <summary>Adds the tab once; a second call finds it and does nothing.</summary>
    public static void Build()
    {
        var ribbon = ComponentManager.Ribbon;
        if (ribbon == null || ribbon.Tabs.Any(t => t.Id == TabId)) return;
        var source = new RibbonPanelSource { Id = TabId + "_PANEL", Title = "CAD Pilot" };
        foreach (var (text, command) in Buttons)
        {
            var b = new RibbonButton { Id = command, Text = text, ShowText = true, CommandParameter = command + " ", CommandHandler = new SendCommand() };
            if (command == "VELMETIX_CADCONNECT") _connect = b;
            source.Items.Add(b);
        }
        var tab = new RibbonTab { Id = TabId, Title = "VELMETIX" };
        tab.Panels.Add(new RibbonPanel { Source = source });
        ribbon.Tabs.Add(tab);
    }

    public static void UpdateStatus(bool running, int port)
    {
        if (_connect == null) return;
        _connect.Text = running ? "Stop Connector" : "Start Connector";
        _connect.ToolTip = running ? "Listening on http://localhost:" + port + "/" : "Connector stopped";
    }

    /// <summary>Runs the button's command in the active drawing.</summary>
    private sealed class SendCommand : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null && parameter is string cmd) doc.SendStringToExecute(cmd, true, false, false);
            else PocLog.Warn("Ribbon: no drawing open to run " + parameter);
        }
    }
}
