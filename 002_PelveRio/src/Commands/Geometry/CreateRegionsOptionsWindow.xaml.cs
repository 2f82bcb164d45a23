using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Geometry
{
    /// <summary>
    /// Modeless options for Region Builder: region type, boundary line style, then a pick that
    /// runs the engine through the external event. The choices are kept for the next run.
    /// </summary>
    public partial class CreateRegionsOptionsWindow : Window
    {
        private readonly ExternalEvent _extEvent;
        private readonly CreateRegionsEventHandler _handler;

        public CreateRegionsOptionsWindow(IList<FilledRegionType> regions, IList<GraphicsStyle> lines,
            int regionIndex, int lineIndex, bool drawBoundary, ExternalEvent extEvent, CreateRegionsEventHandler handler)
        {
            InitializeComponent();
            _extEvent = extEvent;
            _handler = handler;

            CmbRegionType.ItemsSource = regions;
            CmbLineStyle.ItemsSource = lines;
            CmbRegionType.SelectedIndex = regionIndex >= 0 && regionIndex < regions.Count ? regionIndex : 0;
            CmbLineStyle.SelectedIndex = lineIndex >= 0 && lineIndex < lines.Count ? lineIndex : 0;
            ChkDrawBoundary.IsChecked = drawBoundary;

            _handler.Completed = r => Dispatcher.BeginInvoke(new Action(() => ShowResult(r)));
        }

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            CreateRegionsFromSelectionCommand.LastRegionIndex = CmbRegionType.SelectedIndex;
            CreateRegionsFromSelectionCommand.LastLineIndex = CmbLineStyle.SelectedIndex;
            CreateRegionsFromSelectionCommand.LastDrawBoundary = ChkDrawBoundary.IsChecked == true;

            _handler.RegionType = CmbRegionType.SelectedItem as FilledRegionType;
            _handler.LineStyle = CmbLineStyle.SelectedItem as GraphicsStyle;
            _handler.DrawBoundary = ChkDrawBoundary.IsChecked == true;
            _extEvent.Raise();
        }

        private void ShowResult(CreateRegionsResult r)
        {
            if (r == null) { TxtResult.Text = "Pick cancelled."; return; }
            TxtResult.Text = $"{r.TotalRegions} region(s) created for {r.SuccessItems.Count} element(s); {r.ErrorItems.Count} failed.";
            LstErrors.ItemsSource = r.ErrorItems;
            LstErrors.Visibility = r.ErrorItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
