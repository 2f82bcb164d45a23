using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Commands.Cut;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// Batch Join results card; in preview the select button becomes "Run Now".
    /// </summary>
    public partial class JoinResultWindow : Window
    {
        private readonly List<ElementId> _processedIds;
        private readonly List<ElementId> _failedIds;
        private readonly bool _preview;
        private readonly CutSelectElementsEventHandler _selectHandler;
        private readonly ExternalEvent _selectEvent;
        private readonly Action _runForReal;

        public JoinResultWindow(
            CategoryPickerWindow.BulkJoinAction action,
            int successCount, int skippedCount, int failedCount,
            int overlapCount, int wouldProcess,
            TimeSpan elapsed,
            List<ElementId>? processedIds,
            List<ElementId>? failedIds,
            bool cancelled,
            bool preview,
            CutSelectElementsEventHandler? selectHandler,
            ExternalEvent? selectEvent,
            Action? runForReal)
        {
            InitializeComponent();
            _processedIds = processedIds ?? new List<ElementId>();
            _failedIds = failedIds ?? new List<ElementId>();
            _preview = preview;
            _selectHandler = selectHandler;
            _selectEvent = selectEvent;
            _runForReal = runForReal;

            string verb = action == CategoryPickerWindow.BulkJoinAction.Unjoin ? "unjoined"
                : action == CategoryPickerWindow.BulkJoinAction.SwitchOrder ? "switched" : "joined";

            TxtOverlapCount.Text = overlapCount.ToString("N0");
            TxtElapsed.Text = elapsed.TotalSeconds < 1.0
                ? elapsed.TotalMilliseconds.ToString("F0") + " ms"
                : elapsed.TotalSeconds.ToString("F2") + " s";
            TxtSkippedCount.Text = skippedCount.ToString("N0");

            if (preview)
            {
                TxtTitle.Text = "Batch Join — Preview";
                TxtMainMessage.Text = "Preview completed. No modifications were applied to the model.";
                TxtSuccessLabel.Text = "Pairs that would be " + verb + ":";
                TxtSuccessCount.Text = wouldProcess.ToString("N0");
                if (_runForReal != null) BtnSelect.Content = "Run Now";
                else BtnSelect.IsEnabled = false;
                return;
            }

            TxtTitle.Text = cancelled ? "Batch Join — Cancelled" : "Batch Join — Completed";
            TxtMainMessage.Text = cancelled
                ? "Cancelled. Showing what finished before you stopped — a single Undo reverses all of it."
                : "Pairs " + verb + ".";
            TxtSuccessLabel.Text = "Pairs " + verb + ":";
            TxtSuccessCount.Text = successCount.ToString("N0");
            if (failedCount > 0)
            {
                FailedRow.Visibility = Visibility.Visible;
                TxtFailedCount.Text = failedCount.ToString("N0");
            }
            if (_failedIds.Count > 0) BtnSelectFailed.Visibility = Visibility.Visible;
            if (_processedIds.Count == 0) BtnSelect.IsEnabled = false;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_preview)
            {
                _runForReal?.Invoke();
                Close();
                return;
            }
            SelectIds(_processedIds);
        }

        private void BtnSelectFailed_Click(object sender, RoutedEventArgs e) => SelectIds(_failedIds);

        private void SelectIds(List<ElementId> ids)
        {
            if (ids.Count == 0 || _selectHandler == null || _selectEvent == null) return;
            _selectHandler.IdsToSelect = ids;
            _selectEvent.Raise();
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
