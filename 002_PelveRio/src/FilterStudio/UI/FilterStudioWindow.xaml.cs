using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Core;
using PelveRio.FilterStudio.ViewModels;

namespace PelveRio.FilterStudio.UI
{
    /// <summary>
    /// Modeless Filter Studio window over <see cref="StudioMainVM"/>. It hands the external event
    /// to the handler, so each request a view model records is raised at once.
    /// </summary>
    public partial class FilterStudioWindow : Window
    {
        public FilterStudioWindow(StudioHandler handler, ExternalEvent externalEvent, Document doc, UIDocument uiDoc)
        {
            InitializeComponent();
            handler.Event = externalEvent;
            var vm = new StudioMainVM(doc, uiDoc, handler);
            vm.SetOwnerHwndProvider(() => new WindowInteropHelper(this).Handle);
            DataContext = vm;
            Closed += (s, e) => { handler.Event = null; externalEvent.Dispose(); };
        }
    }
}
