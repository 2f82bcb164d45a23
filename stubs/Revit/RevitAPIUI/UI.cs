// Stand-in for Revit's API (RevitAPIUI): application, document, commands and external events, written from this add-in's calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalCommandAvailability { bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> _queue = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise()
        {
            lock (_queue)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (_queue.Contains(this)) return ExternalEventRequest.Pending;
                _queue.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }
        public void Dispose() { lock (_queue) { _disposed = true; _queue.Remove(this); } }

        // Runs the handlers raised so far, as Revit does when it is idle; returns how many ran.
        public static int RunPending(UIApplication app)
        {
            int n = 0;
            while (true)
            {
                ExternalEvent e;
                lock (_queue) { if (_queue.Count == 0) return n; e = _queue[0]; _queue.RemoveAt(0); }
                e._handler.Execute(app); n++;
            }
        }
    }

    public class UIApplication
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();
        public UIApplication(ApplicationServices.Application app) { Application = app; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;
        /// <summary>
        /// Does nothing, so no command runs; Revit queues the command and runs it once the API call
        /// returns.
        /// </summary>
        public void PostCommand(RevitCommandId id) { }
        /// <summary>
        /// Always true; Revit answers false when the command cannot be posted at that moment.
        /// </summary>
        public bool CanPostCommand(RevitCommandId id) => true;
        // A model that is already open is activated, not opened a second time.
        public UIDocument OpenAndActivateDocument(string fileName) => Application.Documents.FirstOrDefault(d => string.Equals(d.PathName, fileName, StringComparison.OrdinalIgnoreCase)) is Document open
            ? ActiveUIDocument = new UIDocument(open)
            : OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(fileName), new OpenOptions(), false);
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(path, options));
        public DockablePane GetDockablePane(DockablePaneId id) => Panes.TryGetValue(id.Guid, out var p) ? p : throw new Exceptions.InvalidOperationException("The dockable pane is not registered.");
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(doc); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public View ActiveGraphicalView => Document.ActiveView;
        /// <summary>
        /// These do nothing here; Revit selects and zooms to the elements and redraws the view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        public void RefreshActiveView() { }
        /// <summary>
        /// Only the active view comes back; Revit returns every view open for the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// Does nothing; Revit zooms the view to the rectangle.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { }
    }

    public enum PostableCommand { FamilyTypes, Filters, ProjectParameters, PurgeUnused }

    public class RevitCommandId
    {
        private RevitCommandId() { }
        /// <summary>
        /// Each lookup gives a fresh id whatever is asked for, so ids can't be told apart;
        /// LookupCommandId in Revit gives null for an unknown name.
        /// </summary>
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) => new RevitCommandId();
        public static RevitCommandId LookupCommandId(string name) => new RevitCommandId();
    }

    public enum TaskDialogResult { Ok = 1, Close = 8 }
    [Flags] public enum TaskDialogCommonButtons { Close = 32 }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        // No one answers here: a dialog is closed as it opens.
        public TaskDialogResult Show() => TaskDialogResult.Close;
        public static TaskDialogResult Show(string title, string text) => TaskDialogResult.Close;
    }

    public enum UITheme { Light, Dark }
    public static class UIThemeManager { public static UITheme CurrentTheme { get; set; } = UITheme.Light; }
}
