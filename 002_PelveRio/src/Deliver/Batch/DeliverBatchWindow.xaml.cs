using System.Linq;
using System.Windows;
using PelveRio.Deliver.UI;

namespace PelveRio.Deliver.Batch
{
    /// <summary>
    /// Multi-Model Export queue and settings over <see cref="DeliverBatchViewModel"/>. Closes with
    /// true once the request validates and the settings are saved.
    /// </summary>
    public partial class DeliverBatchWindow : Window
    {
        private readonly DeliverBatchViewModel _vm;

        public DeliverBatchWindow(DeliverBatchViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Revit models (*.rvt)|*.rvt", Multiselect = true };
            if (dlg.ShowDialog(this) == true) _vm.AddPaths(dlg.FileNames);
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) _vm.AddFolder(dlg.SelectedPath, true);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
            => _vm.RemoveModels(ModelsList.SelectedItems.Cast<BatchModelInfo>());

        private void Clear_Click(object sender, RoutedEventArgs e) => _vm.ClearModels();

        private void AddCloud_Click(object sender, RoutedEventArgs e)
        {
            string model = CloudModelGuid.Text.Trim();
            _vm.AddCloudModels(new[]
            {
                new BatchModelInfo
                {
                    IsCloud = true, Region = (CloudRegion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string,
                    ProjectGuid = CloudProjectGuid.Text.Trim(), ModelGuid = model, Path = "Cloud model " + model + ".rvt",
                    Readiness = BatchModelReadiness.Ready
                }
            });
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            string error = _vm.Validate();
            if (error != null)
            {
                DeliverConfirmDialog.Show("Can't export yet", error, "OK", "VELMETIX Multi-Model Export", DeliverDialogIcon.Warning, this);
                return;
            }
            _vm.SaveSettings();
            DialogResult = true;
        }
    }
}
