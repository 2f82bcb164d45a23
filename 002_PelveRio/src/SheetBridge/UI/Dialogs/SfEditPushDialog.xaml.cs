using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using PelveRio.Common.UI;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.XlsIO;

namespace PelveRio.SheetBridge.UI.Dialogs;

/// <summary>
/// Live Excel-in-the-app editor for a single bridge. Loads the workbook with
/// XlsIO, renders it in a Syncfusion <see cref="SfSpreadsheet"/>, and
/// "Push" saves the workbook in place so the next Resync pulls the new
/// values. The user edits in a standard Excel UI.
/// </summary>
public partial class SfEditPushDialog : Window
{
    private readonly BridgeLink _link;

    private ExcelEngine? _engine;
    private IWorkbook? _workbook;
    private DateTime _loadedMtimeUtc;

    public event EventHandler? PushedToSource;

    public SfEditPushDialog(BridgeLink link)
    {
        InitializeComponent();
        _link = link;

        // Registration failures are ignored so the dialog still opens; whether Syncfusion shows a
        // licence notice is left to that library.
        try { SyncfusionLicenseRegistrar.EnsureRegistered(); } catch { }

        TxtInfo.Text = $"Editing “{link?.ViewName}” in a live Excel grid. Make changes, then Push to " +
                       $"save them back to {Path.GetFileName(link?.SourcePath)}. " +
                       $"A .bak backup is created first.";

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_link is null || string.IsNullOrEmpty(_link.SourcePath) || !File.Exists(_link.SourcePath))
            {
                TxtStatus.Text = "Source file not found.";
                BtnPush.IsEnabled = false;
                return;
            }

            // The write time is recorded before opening, so any change after this moment counts as
            // external when Push compares times.
            _loadedMtimeUtc = File.GetLastWriteTimeUtc(_link.SourcePath);
            _engine = new ExcelEngine();
            _engine.Excel.DefaultVersion = ExcelVersion.Excel2016;
            // Open via a FileStream with FileShare.ReadWrite so a file that is open
            // elsewhere can still be read.
            using (var fs = new FileStream(_link.SourcePath, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite))
            {
                // The workbook is fully read while the stream is open, so the stream can be
                // disposed right away and the file is not held.
                _workbook = _engine.Excel.Workbooks.Open(fs);
            }

            // Render, then make the configured sheet active.
            Sheet.Open(_workbook);
            if (!string.IsNullOrEmpty(_link.WorksheetName))
            {
                try
                {
                    var match = _workbook.Worksheets
                        .FirstOrDefault(w => string.Equals(w.Name, _link.WorksheetName, StringComparison.OrdinalIgnoreCase));
                    if (match is not null && Sheet.Workbook is not null)
                    {
                        // The match uses the workbook's own casing of the name, because the lookup
                        // above is case-insensitive.
                        Sheet.SetActiveSheet(match.Name);
                    }
                }
                catch { /* sheet switching is best-effort; the active sheet is the fallback */ }
            }
        }
        catch (Exception ex)
        {
            SheetBridgeLog.Exception("SfEditPushDialog.Load", ex);
            TxtStatus.Text = "Could not open the workbook: " + ex.Message;
            BtnPush.IsEnabled = false;
        }
    }

    private void Push_Click(object sender, RoutedEventArgs e)
    {
        // With no workbook loaded (missing file or load failure), Push just closes the dialog.
        if (_workbook is null) { Close(); return; }

        // Moving focus off the spreadsheet ends any in-cell edit, so the typed value is in the
        // workbook before it is saved.
        try { BtnPush.Focus(); } catch { }

        // Warn before overwriting changes made to the file since it was opened here.
        try
        {
            // A one-second tolerance keeps coarse file-system timestamp precision from raising a
            // false warning. MinValue means the load never recorded a time.
            if (File.Exists(_link.SourcePath) && _loadedMtimeUtc != DateTime.MinValue
                && File.GetLastWriteTimeUtc(_link.SourcePath) > _loadedMtimeUtc.AddSeconds(1))
            {
                IntPtr owner;
                try { owner = new WindowInteropHelper(this).Handle; } catch { owner = IntPtr.Zero; }
                if (!VelmetixConfirmDialog.Show("SheetBridge — File changed on disk",
                        "This file was modified since you opened it here.",
                        "Pushing will overwrite those external changes with your edits. Continue?",
                        "Overwrite", "Cancel", VelmetixConfirmIntent.Warning, owner))
                    return;
            }
        }
        catch { }

        // The backup is made before any write; if it cannot be made, nothing is written.
        string backupPath = _link.SourcePath + ".sheetbridge.bak";
        string tempPath = _link.SourcePath + ".sheetbridge.tmp";
        try
        {
            File.Copy(_link.SourcePath, backupPath, overwrite: true);
        }
        catch (Exception ex)
        {
            ShowResult("Push Failed", "Couldn't create a backup — aborting.", ex.Message, VelmetixConfirmIntent.Danger);
            return;
        }

        try
        {
            // A leftover temp file from an earlier failed push is removed first so SaveAs starts
            // clean.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

            // Save to a temp path, then swap the temp into place (move when the source is gone).
            _workbook.SaveAs(tempPath);
            // Saving to a temp file and then swapping it in means a failed save never leaves the
            // source half-written. File.Replace needs the target to exist, so a source deleted
            // meanwhile falls back to Move.
            if (File.Exists(_link.SourcePath))
                File.Replace(tempPath, _link.SourcePath, null);
            else
                File.Move(tempPath, _link.SourcePath);
        }
        catch (IOException ex)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            ShowResult("Push Failed", "Couldn't write — the file may be open in Excel. Close it and retry.", ex.Message,
                       VelmetixConfirmIntent.Danger);
            return;
        }
        catch (Exception ex)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            ShowResult("Push Failed", "Write failed.", ex.Message, VelmetixConfirmIntent.Danger);
            return;
        }

        // The baseline time is refreshed after the file is written, so this push itself is not
        // later reported as an external change.
        try { _loadedMtimeUtc = File.GetLastWriteTimeUtc(_link.SourcePath); } catch { }

        ShowResult("Source updated", "Your edits were saved back to the source workbook.",
                   "Backup saved next to it as .bak.\nResync the view to refresh Revit.", VelmetixConfirmIntent.Info);

        PushedToSource?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void ShowResult(string title, string headline, string body, VelmetixConfirmIntent intent)
    {
        IntPtr owner;
        try { owner = new WindowInteropHelper(this).Handle; } catch { owner = IntPtr.Zero; }
        VelmetixConfirmDialog.ShowInfo("SheetBridge — " + title, headline, body, intent, owner);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Release the workbook and dispose XlsIO.
        try { _workbook = null; } catch { }
        // Disposing the engine releases XlsIO resources; the workbook reference is dropped first
        // so nothing uses it after disposal.
        try { _engine?.Dispose(); } catch { }
        _engine = null;
    }

    // ── Title bar window controls (drag / minimise / maximise / close / resize) ───────────

    /// <summary>Drag the window by the title bar (double-click toggles maximise).</summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        VelmetixTitleBarBehavior.HandleMouseDown(this, e);
    }

    /// <summary>Minimise to the taskbar.</summary>
    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>Maximise / restore.</summary>
    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        VelmetixTitleBarBehavior.ToggleMaximize(this);
    }

    /// <summary>Swap the maximise / restore glyphs to match the current state.</summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (FindName("BtnMaximize") is not Button btn || btn.Template is null) return;
        if (btn.Template.FindName("MaximizeGlyph", btn) is not System.Windows.Shapes.Path max
            || btn.Template.FindName("RestoreGlyph", btn) is not System.Windows.Shapes.Path rest) return;

        bool maximized = WindowState == WindowState.Maximized;
        max.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        rest.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        btn.ToolTip = maximized ? "Restore" : "Maximize";
    }

    /// <summary>Close the dialog (X button / Escape).</summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Resize the window from the bottom-right grip.</summary>
    private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (WindowState == WindowState.Maximized) return;
        double newWidth = Width + e.HorizontalChange;
        double newHeight = Height + e.VerticalChange;
        if (newWidth >= MinWidth) Width = newWidth;
        if (newHeight >= MinHeight) Height = newHeight;
    }
}
