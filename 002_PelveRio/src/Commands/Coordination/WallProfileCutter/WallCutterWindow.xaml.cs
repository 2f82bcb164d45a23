using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Coordination.WallProfileCutter
{
    /// <summary>
    /// Modeless Wall Cutter window: picks the cutting elements and runs the cut through the
    /// handler's external event.
    /// </summary>
    public partial class WallCutterWindow : Window
    {
        private readonly WallCutterHandler _handler;
        private readonly ExternalEvent _extEvent;
        private List<Element> _sources = new List<Element>();

        internal WallCutterWindow(UIApplication uiApp, WallCutterHandler handler, ExternalEvent extEvent)
        {
            InitializeComponent();
            _handler = handler;
            _extEvent = extEvent;
            _handler.OwnerWindow = this;
            _handler.OnPickComplete = OnPickComplete;
            _handler.OnRunComplete = OnRunComplete;
        }

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            _handler.CurrentMode = WallCutterHandler.HandlerMode.Pick;
            _extEvent.Raise();
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            _handler.RunSources = _sources;
            _handler.RestrictToActiveView = ChkActiveView.IsChecked == true;
            _handler.CurrentMode = WallCutterHandler.HandlerMode.Run;
            BtnRun.IsEnabled = false;
            _extEvent.Raise();
        }

        // Null means the pick was cancelled; the earlier picks are kept.
        private void OnPickComplete(List<Element>? picked)
        {
            if (picked != null) _sources = picked;
            TxtPicked.Text = _sources.Count == 0 ? "No elements picked" : _sources.Count + " element(s) picked";
            BtnRun.IsEnabled = _sources.Count > 0;
        }

        private void OnRunComplete(WallProfileCutterRunner.Summary? s, bool restricted, string? error)
        {
            BtnRun.IsEnabled = _sources.Count > 0;
            if (s == null) { TxtResult.Text = error ?? string.Empty; return; }
            TxtResult.Text =
                $"Openings created: {s.OpeningsCreated}\nWalls affected: {s.WallsAffected} of {s.WallsAnalyzed} analyzed" +
                $"\nSkipped: {s.SkippedNonRect} not rectangular, {s.SkippedTooSmall} too small, {s.SkippedNoIntersect} no intersection, " +
                $"{s.SkippedCurvedWall} curved, {s.SkippedOther} other" +
                (restricted ? "\n(active view only)" : "") +
                (error != null ? "\n" + error : "");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
