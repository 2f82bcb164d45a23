/*
 * Code-behind for the Deliver window. Its buttons either call DeliverViewModel directly for local
 * work, such as presets, IFC setups and Navisworks profile files, or raise one of four events for
 * work that must reach the model. The view model becomes the DataContext at construction and is
 * kept in _vm for the click handlers. A failed preset save or a failed profile import or export is
 * reported in a warning dialog owned by this window.
 */
using System;
using System.Windows;
using PelveRio.Common.UI;

namespace PelveRio.Deliver.UI
{
    /// <summary>
    /// Modeless Deliver window. It does no Revit work itself: each button raises an event that
    /// DeliverCommand has wired to an external event.
    /// </summary>
    public partial class DeliverWindow : Window
    {
        private readonly DeliverViewModel _vm;

        /// <summary>
        /// Subscribers are attached outside this class; with none attached, each Invoke below is
        /// skipped by the null-conditional and the click does nothing.
        /// </summary>
        public event Action OnExportRequested;
        public event Action<string> OnSaveSheetSetRequested;
        public event Action OnSaveSheetSetOverwriteRequested;
        public event Action OnManageSetsRequested;

        public DeliverWindow(DeliverViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        /// <summary>Asks for a new set name; a cancelled or blank name raises nothing.</summary>
        public void RequestSaveSheetSet()
        {
            // The loaded set's name is offered as the default text. Trimming happens only after
            // the blank check, so "  A  " is sent as "A".
            string name = VelmetixInputDialog.Show("VELMETIX Deliver — Save as Set", "Name of the new view/sheet set:",
                _vm.LoadedSetName, owner: this);
            if (!string.IsNullOrWhiteSpace(name))
                OnSaveSheetSetRequested?.Invoke(name.Trim());
        }

        public void RequestSaveSetOverwrite() => OnSaveSheetSetOverwriteRequested?.Invoke();

        private void ApplyPreset_Click(object sender, RoutedEventArgs e)
        {
            // Only a string selection that the view model reports as applied leads to a rebind.
            if (PresetBox.SelectedItem is string name && _vm.ApplyPreset(name))
            {
                // Clearing DataContext and setting it back makes every binding read the view model
                // again, so the preset's values show even where no change notification was raised.
                DataContext = null;
                DataContext = _vm;
            }
        }

        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            string name = VelmetixInputDialog.Show("VELMETIX Deliver — Save preset", "Preset name:", PresetBox.SelectedItem as string ?? "", owner: this);
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!_vm.SavePreset(name.Trim(), out string error))
                DeliverConfirmDialog.Show("Preset not saved", error, "OK", "VELMETIX Deliver", DeliverDialogIcon.Warning, this);
        }

        private void DeleteIfcSetup_Click(object sender, RoutedEventArgs e)
        {
            if (IfcSetupBox.SelectedItem is string name
                && DeliverConfirmDialog.Confirm("Delete IFC setup", "Delete \"" + name + "\" from this project?", "Delete", "Cancel", "VELMETIX Deliver", DeliverDialogIcon.Warning, this))
                _vm.DeleteIfcSetup(name);
        }

        private void ReprobeIfc_Click(object sender, RoutedEventArgs e) => _vm.ReprobeIfcExporter();

        private void ImportNwc_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Navisworks export settings (*.xml)|*.xml" };
            if (dlg.ShowDialog(this) != true) return;
            // ImportNwcProfile returns null on success and a message otherwise. Cancelling the
            // file dialog returns before the view model is called.
            string error = _vm.ImportNwcProfile(dlg.FileName);
            if (error != null) DeliverConfirmDialog.Show("Import failed", error, "OK", "VELMETIX Deliver", DeliverDialogIcon.Warning, this);
        }

        private void ExportNwc_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Navisworks export settings (*.xml)|*.xml", FileName = "Export Setting.xml" };
            if (dlg.ShowDialog(this) != true) return;
            string error = _vm.ExportNwcProfile(dlg.FileName);
            if (error != null) DeliverConfirmDialog.Show("Export failed", error, "OK", "VELMETIX Deliver", DeliverDialogIcon.Warning, this);
        }

        private void Export_Click(object sender, RoutedEventArgs e) => OnExportRequested?.Invoke();
        /// <summary>
        /// Unlike Export and Manage Sets, these two buttons call the view model rather than raising
        /// an event.
        /// </summary>
        private void SaveSet_Click(object sender, RoutedEventArgs e) => _vm.SaveSetAsNew();
        private void SaveSetOverwrite_Click(object sender, RoutedEventArgs e) => _vm.SaveSetOverwrite();
        private void ManageSets_Click(object sender, RoutedEventArgs e) => OnManageSetsRequested?.Invoke();
    }
}
