/*
 * Code-behind for the LinkHub window. The Link tab edits the model list and presets in
 * LinkHubViewModel and then hands a built request to the shared handler. The Manage tab sends the
 * selected rows with a reload, unload, remove, reload-from or auto-repair operation. Each action
 * first stores its inputs and callbacks on the handler, then Raise sets the operation and raises
 * the external event, so Revit runs it later in its API context. Results come back through
 * Dispatcher.Invoke, and each finished Link or Manage action refreshes the inventory. Settings are
 * saved on closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Deliver.Batch;
using PelveRio.LinkHub.Core;
using PelveRio.LinkHub.Events;

namespace PelveRio.LinkHub.UI
{
    /// <summary>
    /// Modeless LinkHub window: a Link tab over <see cref="LinkHubViewModel"/> and a Manage tab
    /// over <see cref="LinkManageViewModel"/>. Every Revit change goes through the one request
    /// handler and its external event; results come back through the handler's callbacks.
    /// </summary>
    public partial class LinkHubWindow : Window
    {
        private readonly LinkHubViewModel _vm;
        private readonly UIApplication _ui;
        private readonly LinkHubRequestHandler _handler;
        private readonly ExternalEvent _ev;
        /// <summary>
        /// Created here and bound only to ManageTab, apart from the Link tab's DataContext.
        /// </summary>
        private readonly LinkManageViewModel _manage = new LinkManageViewModel();

        public LinkHubWindow(LinkHubViewModel vm, UIApplication ui, LinkHubRequestHandler handler, ExternalEvent ev)
        {
            InitializeComponent();
            _vm = vm; _ui = ui; _handler = handler; _ev = ev;
            // Computed once when the window opens; a null document counts as not workshared.
            vm.HostIsWorkshared = handler.Doc != null && handler.Doc.IsWorkshared;
            DataContext = vm;
            ManageTab.DataContext = _manage;
            Closing += (s, e) => _vm.SaveSettings();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the error dialog on the window's thread, whichever thread the
        /// handler calls back from.
        /// </summary>
        private void Fail(Exception ex) => Dispatcher.Invoke(() =>
            LinkHubDialog.Show("LinkHub", ex.Message, "OK", "VELMETIX LinkHub", Deliver.UI.DeliverDialogIcon.Error, this));

        /// <summary>
        /// OnFailed is set on every raise, so any operation's failure shows the same dialog. The
        /// handler holds one Operation and one set of callbacks, so raising again before Revit runs
        /// the first request replaces its settings.
        /// </summary>
        private void Raise(LinkHubRequestHandler.Op op)
        {
            _handler.Operation = op;
            _handler.OnFailed = Fail;
            _ev.Raise();
        }

        // ---------- Link tab ----------

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = LinkHubViewModel.FileDialogFilter, Multiselect = true };
            if (dlg.ShowDialog(this) == true) _vm.AddPaths(dlg.FileNames);
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) _vm.AddFolder(dlg.SelectedPath, true);
        }

        private void RemoveModels_Click(object sender, RoutedEventArgs e)
            => _vm.RemoveModels(ModelsList.SelectedItems.Cast<BatchModelInfo>().ToList());

        private void ClearModels_Click(object sender, RoutedEventArgs e) => _vm.ClearModels();

        private void LoadPreset_Click(object sender, RoutedEventArgs e)
        {
            // A false return from LoadPreset ends the click silently; missing files are reported
            // only when at least one was not found.
            if (!_vm.LoadPreset(_vm.SelectedPresetName, out int restored, out int missing))
                return;
            if (missing > 0)
                LinkHubDialog.Show("Preset loaded", restored + " models restored, " + missing + " files not found.", "OK",
                    "VELMETIX LinkHub", Deliver.UI.DeliverDialogIcon.Warning, this);
        }

        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            string name = VelmetixInputDialog.Show("VELMETIX LinkHub — Save preset", "Preset name:", _vm.SelectedPresetName ?? "", owner: this);
            if (!string.IsNullOrWhiteSpace(name)) _vm.SavePreset(name.Trim());
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            // Validate returns null when a request can be built; any other text is shown and
            // nothing is linked.
            string error = _vm.Validate();
            if (error != null)
            {
                LinkHubDialog.Show("Can't link yet", error, "OK", "VELMETIX LinkHub", Deliver.UI.DeliverDialogIcon.Warning, this);
                return;
            }
            // Settings are saved before the request is built, so they persist even if linking
            // later fails.
            _vm.SaveSettings();
            LinkRequest req = _vm.BuildRequest();
            var cts = new CancellationTokenSource();
            // The progress window runs on its own thread, so it can keep updating while Revit is
            // busy. It gets the same token source whose token the handler receives.
            LinkProgressWindow progress = LinkProgressWindow.ShowOnSeparateThread(req.IncludedModels.Select(m => m.FileName).ToList(), cts);
            _handler.Request = req;
            _handler.Progress = p => progress?.Report(p);
            _handler.Cancel = cts.Token;
            _handler.OnLinked = r => Dispatcher.Invoke(() =>
            {
                progress?.RequestClose();
                LinkResultWindow.Show(r, _handler.Doc?.Title ?? "", this);
                // Passing nulls reuses the Manage tab's refresh, so the inventory reloads after
                // each link run.
                Refresh_Click(null, null);
            });
            Raise(LinkHubRequestHandler.Op.Link);
        }

        // ---------- Manage tab ----------

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // OnInventory is set again on every refresh, and the rows are handed to the Manage
            // view model on the window's thread.
            _handler.OnInventory = rows => Dispatcher.Invoke(() => _manage.Accept(rows));
            Raise(LinkHubRequestHandler.Op.Inventory);
        }

        private void Manage(LinkHubRequestHandler.Op op, string pathArg = null)
        {
            // The selection is copied into a new list, so later selection changes don't alter the
            // targets. Progress and cancellation are reset because an earlier Link run leaves its
            // reporter and token on the shared handler.
            _handler.Targets = _manage.Selected.ToList();
            _handler.PathArg = pathArg;
            _handler.Progress = null;
            _handler.Cancel = CancellationToken.None;
            _handler.OnManaged = r => Dispatcher.Invoke(() =>
            {
                // A dialog appears only when an item failed or a message came back. It uses a
                // warning icon when any item failed and a success icon otherwise, for example "3
                // done, 0 failed" with one message.
                if (r.Failed > 0 || r.Messages.Count > 0)
                    LinkHubDialog.Show(r.Ok + " done, " + r.Failed + " failed", string.Join("\n", r.Messages), "OK",
                        "VELMETIX LinkHub", r.Failed > 0 ? Deliver.UI.DeliverDialogIcon.Warning : Deliver.UI.DeliverDialogIcon.Success, this);
                Refresh_Click(null, null);
            });
            Raise(op);
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => Manage(LinkHubRequestHandler.Op.Reload);
        private void Unload_Click(object sender, RoutedEventArgs e) => Manage(LinkHubRequestHandler.Op.Unload);

        private void RemoveLinks_Click(object sender, RoutedEventArgs e)
        {
            // Only removal asks for confirmation; reload and unload run at once.
            if (LinkHubDialog.Confirm("Remove links", "Remove " + _manage.SelectedCount + " link(s) from the model?", "Remove", "Cancel",
                    "VELMETIX LinkHub", Deliver.UI.DeliverDialogIcon.Warning, this))
                Manage(LinkHubRequestHandler.Op.Remove);
        }

        private void ReloadFrom_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = LinkHubViewModel.FileDialogFilter };
            if (dlg.ShowDialog(this) == true) Manage(LinkHubRequestHandler.Op.ReloadFrom, dlg.FileName);
        }

        private void AutoRepair_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) Manage(LinkHubRequestHandler.Op.AutoRepair, dlg.SelectedPath);
        }
    }
}
