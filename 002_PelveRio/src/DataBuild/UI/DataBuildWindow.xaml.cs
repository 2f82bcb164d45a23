using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.UI.ViewModels;

namespace PelveRio.DataBuild.UI
{
    /// <summary>Host window of the four DataBuild tabs (0 Data, 1 Assignment, 2 Audit, 3 SP Library).</summary>
    public partial class DataBuildWindow : Window
    {
        public DataBuildViewModel Vm { get; }

        public DataBuildWindow(UIApplication uiapp)
        {
            InitializeComponent();
            Vm = new DataBuildViewModel(uiapp);
            DataContext = Vm;
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Grids and combos inside the tabs bubble their own SelectionChanged up to here.
            if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
            if (Tabs.SelectedIndex == 2) Vm.AuditTab.OnActivated();
        }
    }
}
