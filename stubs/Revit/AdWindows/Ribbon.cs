// Stand-in for AdWindows (the host's WPF ribbon), written from this add-in's calls.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        // Null until a host (or a test) puts a ribbon in place, as before the host's ribbon exists.
        public static RibbonControl Ribbon { get; set; }
    }

    public class RibbonControl : Control
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab ActiveTab { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public string Cookie { get; set; } = "";
        public object ToolTip { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
        public bool ShowText { get; set; }
    }

    public class RibbonRowPanel : RibbonItem { public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }

    public class RibbonListButton : RibbonButton { public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }
}
