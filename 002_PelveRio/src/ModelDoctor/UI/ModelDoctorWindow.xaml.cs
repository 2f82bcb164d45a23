using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.Fixes;
using PelveRio.ModelDoctor.History;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Modeless Model Doctor window. Every Revit action is queued on the event handler and run by
    /// raising the external event; results come back on this window's dispatcher.
    /// </summary>
    public partial class ModelDoctorWindow : Window
    {
        private ModelDoctorViewModel _vm;
        private readonly ExternalEvent _event;
        private readonly ModelDoctorEventHandler _handler;
        private Autodesk.Revit.ApplicationServices.Application _watched;
        private ScanResult _last;

        public ModelDoctorWindow(ModelDoctorViewModel vm, ExternalEvent exEvent, ModelDoctorEventHandler handler)
        {
            InitializeComponent();
            _event = exEvent;
            _handler = handler;
            // This is the private Show(vm) overload that rebinds the view model; it does not
            // display the window.
            Show(vm);
            // SourceInitialized fires once the native window exists, which includes the
            // EnsureHandle call in InitTabs.
            SourceInitialized += (s, e) => _handler.OwnerHwnd = new WindowInteropHelper(this).Handle;
            // The change watch and callbacks are released before the external event is disposed; a
            // disposal error is ignored so closing always completes.
            Closed += (s, e) =>
            {
                if (_watched != null) _watched.DocumentChanged -= OnDocumentChanged;
                _handler.ReleaseCallbacks();
                DetailsTab.ReleaseRevitResources();
                WarningsTab.ReleaseRevitResources();
                try { _event.Dispose(); } catch { }
            };
        }

        private void Show(ModelDoctorViewModel vm)
        {
            _vm = vm;
            DataContext = vm;
            ReportsTab.Load(vm);
        }

        /// <summary>Marks the shown scan as stale whenever the model changes.</summary>
        public void AttachChangeWatch(Autodesk.Revit.ApplicationServices.Application app)
        {
            _watched = app;
            app.DocumentChanged += OnDocumentChanged;
        }

        /// <summary>
        /// The badge update is posted to the dispatcher, and the badge appears only after a scan
        /// result has been shown.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
            => Dispatcher.BeginInvoke(new Action(() => TxtStale.Visibility = _last != null ? Visibility.Visible : Visibility.Collapsed));

        public void InitTabs(UIApplication app)
        {
            // EnsureHandle creates the native window if it does not exist yet, so the tabs get a
            // real owner handle before the window is displayed.
            IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
            DetailsTab.Init(app);
            DetailsTab.SetOwnerHwnd(hwnd);
            DetailsTab.ModelChanged += Rescan;
            DetailsTab.NavigationRequested += Navigate;
            WarningsTab.Init(app);
            WarningsTab.SetOwnerHwnd(hwnd);
            WarningsTab.FixesApplied += Rescan;
            SettingsTab.SettingsSaved += Rescan;
            ReportsTab.SetMeta(new ReportMeta { RevitVersion = app.Application.VersionNumber, UserName = Environment.UserName });
            string key = ModelDoctorHistory.ProjectKeyFor(app.ActiveUIDocument.Document);
            _handler.ExpectedProjectKey = key;
            HistoryTab.Load(key);
            CompareTab.Load(key);
            FixLogTab.Load();
        }

        private void Rescan()
        {
            // The request is queued before the event is raised, and the result callback runs on
            // this window's dispatcher.
            _handler.RequestRescan(Dispatcher, OnScanned);
            _event.Raise();
        }

        private void OnScanned(ScanResult r)
        {
            // A null or cancelled scan keeps the current results and the stale badge as they are.
            if (r == null || r.Cancelled) return;
            _last = r;
            TxtStale.Visibility = Visibility.Collapsed;
            // A new view model replaces the old one, and Show(vm) reloads the Reports tab from it.
            Show(ModelDoctorViewModel.From(r));
            DetailsTab.SetScan(r);
            WarningsTab.EnsureLoaded();
            HistoryTab.Load(r.ProjectKey);
            CompareTab.Load(r.ProjectKey);
        }

        private void Navigate(string key)
        {
            switch (key)
            {
                // The indexes 2 here and 1 in Details_Click must match the tab order.
                case "open_warnings_tab": MainTabs.SelectedIndex = 2; break;
                // The click handlers ignore their sender and args, so null is passed for both.
                case "open_duplicate_manager": Duplicates_Click(null, null); break;
                case "open_databuild_audit": Audit_Click(null, null); break;
            }
        }

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            if (Selected?.Raw == null || !Selected.CanShowDetails) return;
            MainTabs.SelectedIndex = 1;
            DetailsTab.ShowCheck(Selected.Raw.Id);
        }

        private DiagnosticVm Selected => DiagList.SelectedItem as DiagnosticVm;

        private void Scan_Click(object sender, RoutedEventArgs e) => Rescan();

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            if (Selected?.SelectableIds == null) return;
            _handler.RequestSelect(Selected.SelectableIds);
            _event.Raise();
        }

        private void Isolate_Click(object sender, RoutedEventArgs e)
        {
            if (Selected?.SelectableIds == null) return;
            _handler.RequestIsolate(Selected.SelectableIds);
            _event.Raise();
        }

        private void ResetIsolate_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestResetIsolate();
            _event.Raise();
        }

        private void Explain_Click(object sender, RoutedEventArgs e)
        {
            if (Selected?.Raw != null) ExplainDialog.ShowFor(Selected.Raw, this);
        }

        private void Fix_Click(object sender, RoutedEventArgs e)
        {
            Diagnostic d = Selected?.Raw;
            // Two round trips are needed. The preview is built first, and only a confirmed preview
            // queues the apply, which raises the event a second time.
            IFixAction fix = d == null ? null : FixRegistry.For(d.Id);
            if (fix == null || !fix.IsAvailable(d)) return;
            _handler.RequestPreviewFix(fix, d, Dispatcher, preview =>
            {
                if (preview == null || !FixPreviewDialog.Confirm(preview, this)) return;
                _handler.RequestFix(fix, Dispatcher, OnFixed);
                _event.Raise();
            });
            _event.Raise();
        }

        private void OnFixed(FixOutcome o)
        {
            // A message is shown only for an explicit failure; a null result counts as no error.
            if (o?.Result != null && !o.Result.Success)
                MessageBox.Show(this, o.Result.Message, "Model Doctor");
            // A rescan carried in the outcome refreshes every tab as a normal scan would.
            if (o?.Rescan != null) OnScanned(o.Rescan);
            FixLogTab.Load();
        }

        private void FixWarnings_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestAnalyzeWarnings(Dispatcher, a =>
            {
                // If nothing is fixable, or the dialog closes with no keys chosen, the flow ends
                // without raising the event again.
                if (a == null || !a.HasFixable) return;
                List<string> keys = WarningFixDialog.Show(a, this);
                if (keys == null || keys.Count == 0) return;
                _handler.RequestApplyWarningFixes(keys, Dispatcher, OnFixed);
                _event.Raise();
            });
            _event.Raise();
        }

        private void FixAll_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestAnalyzeFixAll(Dispatcher, a =>
            {
                // This follows the same two-step flow as FixWarnings_Click, with its own analysis
                // and apply requests.
                if (a == null || !a.HasFixable) return;
                List<string> keys = WarningFixDialog.Show(a, this, "Fix All Safe");
                if (keys == null || keys.Count == 0) return;
                _handler.RequestApplyFixAll(keys, Dispatcher, OnFixed);
                _event.Raise();
            });
            _event.Raise();
        }

        private void Duplicates_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestOpenDuplicateManager();
            _event.Raise();
        }

        private void Audit_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestOpenAudit();
            _event.Raise();
        }
    }
}
