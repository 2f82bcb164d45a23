// Stand-in for Revit's API (RevitAPIUI): ribbon, add-in start-up and dockable panes; records what the add-in creates, written from this add-in's calls.
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        public UIControlledApplication(ApplicationServices.Application app) { ControlledApplication = new ApplicationServices.ControlledApplication(app); UIApplication = new UIApplication(app); }
        public ApplicationServices.ControlledApplication ControlledApplication { get; }
        // The session behind the start-up object: its UI events and dockable panes are the session's.
        private UIApplication UIApplication { get; }
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling { add => UIApplication.Idling += value; remove => UIApplication.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => UIApplication.ViewActivated += value; remove => UIApplication.ViewActivated -= value; }

        public void CreateRibbonTab(string name)
        {
            if (Tabs.Contains(name)) throw new Exceptions.ArgumentException("A tab with this name already exists.");
            Tabs.Add(name);
        }
        /// <summary>
        /// Panel names are not checked for repeats; Revit throws ArgumentException when the tab
        /// already holds a panel of that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (tab.Length > 0 && !Tabs.Contains(tab)) throw new Exceptions.ArgumentException("The tab does not exist.");
            var p = new RibbonPanel(tab, name); Panels.Add(p); return p;
        }
        public List<RibbonPanel> GetRibbonPanels(string tab) => Panels.Where(p => p.Tab == tab).ToList();
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (UIApplication.Panes.ContainsKey(id.Guid)) throw new Exceptions.InvalidOperationException("The dockable pane is already registered.");
            // The provider's data and the title are thrown away, so the pane gets no content;
            // Revit builds the pane from them.
            provider.SetupDockablePane(new DockablePaneProviderData());
            UIApplication.Panes[id.Guid] = new DockablePane();
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public IList<RibbonItem> GetItems() => Items.ToList();
        public RibbonItem AddItem(RibbonItemData data) { var i = data.Make(); Items.Add(i); return i; }
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new[] { a, b }.Select(AddItem).ToList();
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new[] { a, b, c }.Select(AddItem).ToList();
        /// <summary>
        /// Adds nothing; Revit puts a separator between the panel's items.
        /// </summary>
        public void AddSeparator() { }
    }

    public enum ContextualHelpType { Url }
    public class ContextualHelp { public ContextualHelp(ContextualHelpType t, string path) { } }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; } = "";
        public string LongDescription { get; set; } = "";
        /// <summary>
        /// The help is discarded; Revit opens it when the user presses F1 over the item.
        /// </summary>
        public void SetContextualHelp(ContextualHelp h) { }
        internal abstract RibbonItem Make();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        // WPF values are held as object, so the ribbon types load where WPF is absent (Mono) until an image is set.
        internal object _image, _large;
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_large; set => _large = value; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; } = "";
        internal override RibbonItem Make() => new PushButton(this);
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Make() => new PulldownButton(this);
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Make() => new SplitButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData d) { Name = d.Name; ItemText = d.Text; ToolTip = d.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData d) : base(d) { _image = d._image; _large = d._large; }
        // WPF values are held as object, so the ribbon types load where WPF is absent (Mono) until an image is set.
        internal object _image, _large;
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_large; set => _large = value; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData d) : base(d) { }
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData d) : base(d) { }
        public List<PushButton> Items { get; } = new List<PushButton>();
        public PushButton AddPushButton(PushButtonData d) { var b = new PushButton(d); Items.Add(b); return b; }
        /// <summary>
        /// Adds nothing; Revit puts a separator in the drop-down list.
        /// </summary>
        public void AddSeparator() { }
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData d) : base(d) { }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class DockablePaneId { public DockablePaneId(Guid g) { Guid = g; } public Guid Guid { get; } }
    public enum DockPosition { Left, Tabbed }
    public class DockablePaneState { public DockPosition DockPosition { get; set; } = DockPosition.Tabbed; }

    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }

    public class DockablePaneProviderData
    {
        private object _element;
        public FrameworkElement FrameworkElement { get => (FrameworkElement)_element; set => _element = value; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public class DockablePane
    {
        /// <summary>
        /// Does nothing; Revit shows the pane.
        /// </summary>
        public void Show() { }
    }
}
