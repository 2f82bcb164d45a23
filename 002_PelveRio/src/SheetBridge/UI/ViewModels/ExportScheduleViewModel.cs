/*
 * Fills a list with the non-null schedule references it is given, lets the user pick one and an
 * output path, and on OK builds an export link for that schedule into Result. The view subscribes
 * to BrowseRequested to show a file picker and to CloseRequested to close the dialog, with true
 * after a commit and false on cancel. Picking a schedule while the path is still empty fills in a
 * suggested file under the Documents folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using RelayCommand = PelveRio.DataBuild.UI.ViewModels.RelayCommand;

namespace PelveRio.SheetBridge.UI.ViewModels;

/// <summary>
/// View-model for the small "Export Schedule to Excel" dialog. Lightweight
/// because the user is just picking a schedule + an output path — there's
/// no view scale, render mode, or group crop to configure on this side.
/// </summary>
public sealed class ExportScheduleViewModel : ViewModelBase
{
    public ObservableCollection<ScheduleRef> Schedules { get; } = new();

    private ScheduleRef _selectedSchedule;
    private string _outputPath = string.Empty;
    private string _statusText = string.Empty;

    public ExportScheduleViewModel(IEnumerable<ScheduleRef> schedules)
    {
        // A null sequence leaves the list empty, and null entries are skipped, so every listed
        // item has a usable Name and ScheduleId.
        if (schedules != null)
        {
            foreach (var s in schedules)
            {
                if (s != null) Schedules.Add(s);
            }
        }

        BrowseCommand = new RelayCommand(_ => RaiseBrowseRequested());
        OkCommand     = new RelayCommand(_ => Commit(), _ => CanCommit());
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
    }

    public ScheduleRef SelectedSchedule
    {
        get => _selectedSchedule;
        set
        {
            // The suggestion runs only when SetProperty reports a change, so re-selecting the same
            // schedule does nothing, and a path the user already typed is never overwritten.
            if (SetProperty(ref _selectedSchedule, value))
            {
                // Auto-suggest a default path if the user hasn't typed one yet.
                if (string.IsNullOrEmpty(OutputPath) && value != null)
                    OutputPath = SuggestPath(value.Name);
            }
        }
    }

    public string OutputPath
    {
        get => _outputPath;
        set => SetProperty(ref _outputPath, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ICommand BrowseCommand { get; }
    public ICommand OkCommand     { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler BrowseRequested;
    public event EventHandler<bool> CloseRequested;

    /// <summary>
    /// Stays null on cancel; only Commit assigns it.
    /// </summary>
    public BridgeLink Result { get; private set; }

    private bool CanCommit()
        => SelectedSchedule != null && !string.IsNullOrEmpty(OutputPath);

    private void Commit()
    {
        // Repeats the CanCommit checks so a direct Execute call still cannot build a link from
        // missing input.
        if (SelectedSchedule == null) return;
        var path = OutputPath;
        if (string.IsNullOrEmpty(path))
        {
            StatusText = "Pick an output path first.";
            return;
        }
        // A bare "report" becomes "report.xlsx"; a path that already has an extension, such as
        // "report.csv", is kept as is.
        if (string.IsNullOrEmpty(Path.GetExtension(path))) path += ".xlsx";

        Result = new BridgeLink
        {
            Source       = SourceType.Excel,
            Mode         = BridgeMode.Export,
            ViewKind     = ViewKind.Schedule,
            RenderMode   = RenderMode.Mirror,
            ViewScale    = 1,
            ViewId       = SelectedSchedule.ScheduleId,
            ViewName     = SelectedSchedule.Name,
            SourcePath   = path,
            IsRelativePath = false,
            Status       = LinkStatus.Unknown,
        };
        // Result is assigned first so a CloseRequested handler can read it.
        CloseRequested?.Invoke(this, true);
    }

    private void RaiseBrowseRequested() => BrowseRequested?.Invoke(this, EventArgs.Empty);

    private static string SuggestPath(string scheduleName)
    {
        // Any failure returns an empty path, which keeps OutputPath empty so the next selection
        // tries again; for example, a name of "A/B" becomes "A_B.xlsx".
        try
        {
            var safe = scheduleName ?? "schedule";
            foreach (var ch in Path.GetInvalidFileNameChars()) safe = safe.Replace(ch, '_');
            var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(home, safe + ".xlsx");
        }
        catch { return string.Empty; }
    }
}
