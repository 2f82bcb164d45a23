/*
 * Acts as the view for ExportScheduleViewModel: the view model raises BrowseRequested to ask for
 * an .xlsx output path and CloseRequested to end the dialog. The window answers with a save-file
 * picker or by setting DialogResult and closing.
 */
using System;
using System.IO;
using System.Windows;
using PelveRio.SheetBridge.UI.ViewModels;
using Microsoft.Win32;

namespace PelveRio.SheetBridge.UI.Dialogs;

public partial class ExportScheduleDialog : Window
{
    private readonly ExportScheduleViewModel _vm;

    public ExportScheduleDialog(ExportScheduleViewModel vm)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;

        _vm.BrowseRequested += OnBrowseRequested;
        _vm.CloseRequested += OnCloseRequested;
        // Unhooks both handlers on close so the view model no longer holds or calls into this
        // window.
        this.Closed += (s, e) =>
        {
            _vm.BrowseRequested -= OnBrowseRequested;
            _vm.CloseRequested -= OnCloseRequested;
        };
    }

    /// <summary>Drag the window by the title bar.</summary>
    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        PelveRio.Common.UI.VelmetixTitleBarBehavior.HandleMouseDown(this, e);
    }

    /// <summary>Close on the X button.</summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void OnBrowseRequested(object? sender, EventArgs e)
    {
        // Suggests the current output file name, else the selected schedule's name plus .xlsx,
        // e.g. "Doors" gives "Doors.xlsx".
        var dlg = new SaveFileDialog
        {
            Title = "Pick output file",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
            FileName = string.IsNullOrEmpty(_vm.OutputPath)
                ? (_vm.SelectedSchedule?.Name ?? "schedule") + ".xlsx"
                : Path.GetFileName(_vm.OutputPath),
            AddExtension = true,
            DefaultExt = ".xlsx",
        };
        // ShowDialog returns bool?, so only a confirmed pick updates OutputPath; cancel leaves it
        // unchanged.
        if (dlg.ShowDialog(this) == true)
        {
            _vm.OutputPath = dlg.FileName;
        }
    }

    private void OnCloseRequested(object? sender, bool ok)
    {
        // DialogResult carries ok back to the ShowDialog caller.
        DialogResult = ok;
        Close();
    }
}
