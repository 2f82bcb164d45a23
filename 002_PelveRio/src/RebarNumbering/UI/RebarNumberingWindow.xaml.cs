/*
 * Runs rebar mark numbering from a modeless WPF window. Each button reads the form and posts a
 * closure to the handler, then raises the external event, so model work runs in Revit's API
 * context. Results come back to the window through the dispatcher. A scan keeps its result
 * together with the options it used. Apply and Quantities reuse that pair instead of re-reading
 * the form, so they act on what the grid shows and do nothing until a scan has finished. Sides
 * scans and writes in one job of its own.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.RebarNumbering.Core;
using PelveRio.RebarNumbering.Models;

namespace PelveRio.RebarNumbering.UI
{
    /// <summary>
    /// Modeless Rebar Numbering window. Every read and write of the model is posted to the
    /// handler as a Job; results come back through the dispatcher.
    /// </summary>
    public partial class RebarNumberingWindow : Window
    {
        private readonly UIDocument _uidoc;
        private readonly RebarNumberingHandler _handler;
        private readonly ExternalEvent _exEvent;
        /// <summary>
        /// _scan and _scanOptions are set together on the UI thread when a scan completes. Both are
        /// null until then, and the null checks in the apply and quantity handlers depend on that.
        /// </summary>
        private RebarMarkEngine.ScanResult _scan;
        private RebarNumberingOptions _scanOptions;

        public RebarNumberingWindow(UIDocument uidoc, RebarNumberingHandler handler, ExternalEvent exEvent)
        {
            InitializeComponent();
            _uidoc = uidoc;
            _handler = handler;
            _exEvent = exEvent;
        }

        private RebarNumberingOptions ReadOptions()
        {
            // int.TryParse leaves 0 on text it cannot parse, so an empty start or digits box gives
            // StartNumber 0 or MinDigits 0 rather than an error.
            int.TryParse(TxtStart.Text, out int start);
            int.TryParse(TxtDigits.Text, out int digits);
            // Each combo's SelectedIndex is cast straight to its enum, so the item order in the
            // XAML must follow the enum declaration order; for example, scope index 2 is
            // WholeModel.
            return new RebarNumberingOptions
            {
                Scope = (RebarScope)CmbScope.SelectedIndex,
                Mode = (NumberingMode)CmbMode.SelectedIndex,
                Storage = (MarkStorage)CmbStorage.SelectedIndex,
                Basis = ChkByAssignment.IsChecked == true ? AssignmentBasis.Assignment : AssignmentBasis.None,
                StartNumber = start,
                MinDigits = digits,
                Prefix = TxtPrefix.Text ?? "",
                Suffix = TxtSuffix.Text ?? "",
            };
        }

        private void Post(Action job)
        {
            _handler.Job = job;
            _exEvent.Raise();
        }

        /// <summary>
        /// BeginInvoke queues the UI update without waiting, so the posted job returns to Revit
        /// before the window changes.
        /// </summary>
        private void Ui(Action a) => Dispatcher.BeginInvoke(a);

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The options are read on the UI thread at click time and captured, so the job never
            // touches WPF controls from Revit's context.
            var opt = ReadOptions();
            Post(() =>
            {
                var scan = RebarMarkEngine.Scan(_uidoc, opt);
                Ui(() =>
                {
                    _scan = scan;
                    _scanOptions = opt;
                    GridRows.ItemsSource = scan.Rows;
                    TxtStatus.Text = $"{scan.TotalRebarElements} rebars, {scan.GroupCount} marks, {scan.SkippedCount} skipped.";
                    // Apply and Quantities are enabled only when the scan produced at least one
                    // row.
                    BtnApply.IsEnabled = scan.Rows.Count > 0;
                    BtnQuantities.IsEnabled = scan.Rows.Count > 0;
                });
            });
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // The fields are copied to locals so the job uses the scan that existed at click time,
            // even if a later scan replaces _scan before the event runs.
            var scan = _scan;
            var opt = _scanOptions;
            if (scan == null) return;
            Post(() =>
            {
                var r = RebarMarkWriter.Apply(_uidoc.Document, scan.Rows, opt, scan.SkippedIds);
                Ui(() => TxtStatus.Text = r.Ok ? $"{r.Written} marks written, {r.Skipped} skipped, {r.Cleared} cleared." : r.Error);
            });
        }

        private void BtnQuantities_Click(object sender, RoutedEventArgs e)
        {
            var scan = _scan;
            var opt = _scanOptions;
            if (scan == null) return;
            Post(() =>
            {
                var doc = _uidoc.Document;
                string err = null;
                // err stays null when the parameters are already bound. When it is set, q is never
                // computed and stays null, and the status shows err, so q.Ok is never reached.
                if (!RebarMarkWriter.AreQuantityParamsBound(doc)) RebarMarkWriter.EnsureQuantityParams(doc, out _, out err);
                // The ids of every row are flattened into one list.
                var ids = scan.Rows.SelectMany(r => r.ElementIds).ToList();
                var q = err == null ? RebarMarkWriter.ComputeQuantities(doc, ids, opt.Storage) : null;
                Ui(() => TxtStatus.Text = err ?? (q.Ok ? $"Quantities written for {q.Elements} rebars in {q.Marks} marks." : q.Error));
            });
        }

        private void BtnSides_Click(object sender, RoutedEventArgs e)
        {
            // Sides takes only the scope from the form.
            var opt = new RebarSideOptions { Scope = (RebarScope)CmbScope.SelectedIndex };
            Post(() =>
            {
                var scan = RebarSideEngine.Scan(_uidoc, opt);
                var r = RebarSideEngine.Apply(_uidoc.Document, scan, opt);
                Ui(() => TxtStatus.Text = r.Ok ? $"Sides: {r.Written} written, {r.Cleared} cleared, {r.Skipped} skipped of {scan.Total}." : r.Error);
            });
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
