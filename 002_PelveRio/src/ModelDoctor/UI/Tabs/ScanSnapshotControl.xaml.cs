using System.Windows.Controls;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    public partial class ScanSnapshotControl : UserControl
    {
        public ScanSnapshotControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The pane binds directly to the snapshot, and passing null clears its bindings.
        /// </summary>
        public void SetData(ScanSnapshot snapshot) => DataContext = snapshot;
    }
}
