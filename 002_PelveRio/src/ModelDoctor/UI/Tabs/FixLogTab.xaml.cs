/*
 * Shows the fix audit log as one text line per entry, newest at the top; the list is built on
 * construction and rebuilt whenever Refresh is clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelveRio.ModelDoctor.Fixes;

namespace PelveRio.ModelDoctor.UI.Tabs;

public partial class FixLogTab : UserControl
{
    public FixLogTab()
    {
        InitializeComponent();
        Load();
    }

    public void Load()
    {
        var entries = FixAuditLog.ReadAll();
        var lines = new List<string>();
        // newest first
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            FixLogEntry e = entries[i];
            string when = e.Ts;
            // An unparsable or missing timestamp leaves the raw Ts text in place rather than
            // dropping the entry.
            try { when = DateTime.Parse(e.Ts).ToString("yyyy-MM-dd HH:mm"); } catch { }
            string proj = string.IsNullOrEmpty(e.Project) ? "" : "   [" + e.Project + "]";
            lines.Add(when + "   " + e.Fix + "   x" + e.Count + proj);
        }
        // A placeholder line keeps the list from looking blank when the log is empty.
        if (lines.Count == 0) lines.Add("No fixes have been applied yet.");
        LinesList.ItemsSource = lines;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) { Load(); }
}
