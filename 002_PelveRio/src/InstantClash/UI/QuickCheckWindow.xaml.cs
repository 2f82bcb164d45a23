using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using PelveRio.InstantClash.Events;
using PelveRio.InstantClash.UI.ViewModels;

namespace PelveRio.InstantClash.UI
{
    /// <summary>
    /// Modeless Instant Clash window. It owns the request handler and its external event; markers
    /// left by an earlier session are swept when it opens and its own are cleared when it closes.
    /// </summary>
    public partial class QuickCheckWindow : Window
    {
        private readonly QuickCheckViewModel _vm;

        public QuickCheckWindow(UIApplication uiApp)
        {
            InitializeComponent();
            var handler = new ClashRequestHandler();
            handler.SetExternalEvent(ExternalEvent.Create(handler));
            _vm = new QuickCheckViewModel(uiApp, handler);
            DataContext = _vm;
            ScopeBox.ItemsSource = System.Enum.GetValues(typeof(OneToManyScope));
            Loaded += (s, e) => handler.EnqueueSweepOnOpen();
            Closing += (s, e) => handler.EnqueueClearOnClose();
        }

        private void Hits_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_vm.ZoomHitCommand.CanExecute(_vm.SelectedHit)) _vm.ZoomHitCommand.Execute(_vm.SelectedHit);
        }
    }
}
