/*
 * Collects the sequencer settings and shows a live preview of the first three generated values. On
 * Apply it sets the request and sort order on the shared handler and raises the external event.
 * The handler numbers the current selection and reports back through Completed, which the
 * constructor wires to the status text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Sequencer.Core;
using PelveRio.Sequencer.Models;

namespace PelveRio.Sequencer.UI
{
    /// <summary>
    /// Modeless Sequencer window: numbers the current selection into the named parameter.
    /// </summary>
    public partial class SequencerWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly SequencerHandler _handler;
        private readonly ExternalEvent _exEvent;

        public SequencerWindow(UIDocument uiDoc, SequencerHandler handler, ExternalEvent exEvent)
        {
            InitializeComponent();
            _uiDoc = uiDoc;
            _handler = handler;
            _exEvent = exEvent;
            // Completed is invoked from the handler's Execute in Revit's context, so the status
            // update is marshalled through the Dispatcher.
            _handler.Completed = (written, skipped, error) => Dispatcher.BeginInvoke(new Action(() =>
                TxtStatus.Text = error ?? $"{written} written, {skipped} skipped."));
            UpdatePreview();
        }

        private SequencerRequest BuildRequest()
        {
            int.TryParse(TxtStart.Text, out int start);
            // An unparsable start or padding gives 0. An unparsable increment falls back to 1, but
            // a typed 0 is kept.
            if (!int.TryParse(TxtIncrement.Text, out int inc)) inc = 1;
            int.TryParse(TxtPadding.Text, out int pad);
            return new SequencerRequest
            {
                ParamName = TxtParam.Text?.Trim(),
                StartNumber = start,
                Increment = inc,
                Padding = pad,
                Prefix = TxtPrefix.Text ?? "",
                Suffix = TxtSuffix.Text ?? "",
            };
        }

        private void Inputs_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();

        private void UpdatePreview()
        {
            // Inputs_Changed can fire while InitializeComponent is still creating controls. This
            // guard skips the preview until TxtPreview and TxtSuffix exist, and the constructor
            // then calls UpdatePreview once.
            if (TxtPreview == null || TxtSuffix == null) return;
            var r = BuildRequest();
            // Indexes 0, 1 and 2 are passed to GenerateValue, giving the values the first three
            // selected elements would receive.
            TxtPreview.Text = "Preview: " + string.Join(", ", Enumerable.Range(0, 3)
                .Select(i => SequencerService.GenerateValue(r.Prefix, r.StartNumber, r.Increment, r.Suffix, i, r.Padding)));
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var request = BuildRequest();
            if (string.IsNullOrEmpty(request.ParamName)) { TxtStatus.Text = "Enter a parameter name."; return; }
            // Index 1 selects ordering by element id; any other index keeps selection order.
            _handler.SortById = CmbOrder.SelectedIndex == 1;
            // Request and SortById must be set before Raise because Execute reads them when the
            // event runs.
            _handler.Request = request;
            _exEvent.Raise();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
