using System.Windows;
using System.Windows.Media;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    // Theme card + list view-model for one check in the Details tab.
    public sealed class DetailCheckVm
    {
        public string CheckId { get; set; }
        public string Title { get; set; }
        public string CountText { get; set; }
        public Brush DotBrush { get; set; }
        public Brush BadgeBackground { get; set; }
        public Brush BadgeForeground { get; set; }
    }
}
