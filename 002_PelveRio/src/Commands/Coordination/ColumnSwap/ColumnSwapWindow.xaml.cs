using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Coordination.ColumnSwap;

internal partial class ColumnSwapWindow : Window
{
    // Module-level "last used" memory — preserved across opens.
    private static string _lastFamilyName;
    private static bool _lastAutoCreate = true;
    private static bool _lastUnjoin = true;
    private static bool _lastTransferAnnotations = true;
    private static ColumnSwapScope _lastScope = ColumnSwapScope.ActiveView;

    private readonly UIApplication _uiapp;
    private readonly ColumnSwapHandler _handler;
    private readonly ExternalEvent _extEvent;
    private readonly Dictionary<string, Dictionary<string, FamilySymbol>> _families;
    private ColumnSwapResultWindow _resultWindow;

    public ColumnSwapWindow(
        UIApplication uiapp,
        ColumnSwapHandler handler,
        ExternalEvent extEvent,
        Dictionary<string, Dictionary<string, FamilySymbol>> families)
    {
        InitializeComponent();
        _uiapp = uiapp;
        _handler = handler;
        _extEvent = extEvent;
        _families = families ?? new Dictionary<string, Dictionary<string, FamilySymbol>>();

        if (_handler != null)
        {
            // The handler reports back through these delegates. OnClosed nulls them again so that
            // a swap finishing after this window closes does not call into a closed window.
            _handler.OwnerWindow = this;
            _handler.OnCompleted = OnHandlerCompleted;
            _handler.OnSwapStarting = OnSwapStarting;
            _handler.OnSwapProgress = OnSwapProgress;
        }

        PopulateFamilies();
        ApplyLastUsed();

        // Refresh the "(N structural)" caption on window activation so the
        // user sees current selection state after switching to Revit and back.
        Activated += (_, _) => RefreshSelectionCount();

        // Also refresh on Loaded so the initial caption is current even when
        // the window is constructed with a pre-existing structural selection.
        Loaded += (_, _) => RefreshSelectionCount();
    }

    // ── Population ────────────────────────────────────────────────────────

    private void PopulateFamilies()
    {
        // The sort ignores case, so it agrees with the case-insensitive match used when
        // reselecting the last family.
        var names = _families.Keys
            .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        CbFamily.ItemsSource = names;

        // With no families loaded, Swap stays disabled. The last-used family name is left
        // untouched for the next time the window opens.
        if (names.Count == 0)
        {
            CbFamily.IsEnabled = false;
            NoFamiliesWarning.Visibility = Visibility.Visible;
            BtnRun.IsEnabled = false;
            return;
        }

        // Select last-used family if it's still present; otherwise first.
        int idx = 0;
        if (!string.IsNullOrEmpty(_lastFamilyName))
        {
            // The match ignores case, the same comparison used for sorting. A family whose name
            // differs only in case from the last one used is still reselected.
            int found = names.FindIndex(n =>
                string.Equals(n, _lastFamilyName, System.StringComparison.OrdinalIgnoreCase));
            if (found >= 0) idx = found;
        }
        CbFamily.SelectedIndex = idx;
    }

    /// <summary>
    /// Any scope other than Selection falls back to the Active view radio button.
    /// </summary>
    private void ApplyLastUsed()
    {
        ChkAutoCreate.IsChecked = _lastAutoCreate;
        ChkUnjoin.IsChecked = _lastUnjoin;
        ChkTransferAnnotations.IsChecked = _lastTransferAnnotations;
        if (_lastScope == ColumnSwapScope.Selection)
            RbScopeSelection.IsChecked = true;
        else
            RbScopeView.IsChecked = true;
    }

    /// <summary>
    /// Counts only the picked elements whose category is Structural Columns. Any failure while
    /// reading the document blanks the caption instead of throwing into a window event. Examples: 3
    /// columns plus 2 walls reads "(3 structural)"; 2 walls alone reads "(2 picked, none
    /// structural)"; nothing picked leaves it empty.
    /// </summary>
    private void RefreshSelectionCount()
    {
        try
        {
            var uidoc = _uiapp?.ActiveUIDocument;
            if (uidoc == null) { TxtSelectionCount.Text = string.Empty; return; }
            var ids = uidoc.Selection.GetElementIds();
            int structural = 0;
            var doc = uidoc.Document;
            foreach (var id in ids)
            {
                var e = doc.GetElement(id);
                if (e?.Category != null
                    && IdUtil.EqualsBuiltInCategory(e.Category.Id, BuiltInCategory.OST_StructuralColumns))
                    structural++;
            }
            TxtSelectionCount.Text = structural > 0
                ? $"({structural} structural)"
                : (ids.Count > 0 ? $"({ids.Count} picked, none structural)" : string.Empty);
        }
        catch { TxtSelectionCount.Text = string.Empty; }
    }

    // ── Event handlers ────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    /// <summary>
    /// Swap button. Reads the controls into a ColumnSwapOptions, stores them as the last-used
    /// values and raises the external event. The swap runs later, when Revit calls the handler.
    /// </summary>
    private void Run_Click(object sender, RoutedEventArgs e)
    {
        var fam = CbFamily.SelectedItem as string;
        if (string.IsNullOrEmpty(fam))
        {
            MessageBox.Show(this, "Select a target Architectural Column family first.",
                "VELMETIX Tools — Column Swap", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var opts = new ColumnSwapOptions
        {
            Scope = RbScopeSelection.IsChecked == true
                ? ColumnSwapScope.Selection
                : ColumnSwapScope.ActiveView,
            TargetFamilyName = fam,
            AutoCreateMissingTypes = ChkAutoCreate.IsChecked == true,
            UnjoinAfterPlacement = ChkUnjoin.IsChecked == true,
            TransferAnnotations = ChkTransferAnnotations.IsChecked == true,
        };

        // Persist last-used.
        _lastFamilyName = opts.TargetFamilyName;
        _lastAutoCreate = opts.AutoCreateMissingTypes;
        _lastUnjoin = opts.UnjoinAfterPlacement;
        _lastTransferAnnotations = opts.TransferAnnotations;
        _lastScope = opts.Scope;

        // The options above are remembered even when there is no handler or event. Only the swap
        // itself is skipped.
        if (_handler == null || _extEvent == null) return;
        // Options must be assigned before Raise, because the handler reads them when Revit later
        // runs the event.
        _handler.Options = opts;
        try { _extEvent.Raise(); }
        catch { /* Revit shutting down or handler already running */ }
        // Do NOT close — ExternalEvents are fire-and-forget; the result window
        // handles user feedback. The perpetual dialog means the user can run
        // another swap without re-launching.
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // ── Handler progress callbacks ───────────────────────────────────────

    private void OnSwapStarting(int total)
    {
        OptionsContent.Visibility = Visibility.Collapsed;
        ProgressContent.Visibility = Visibility.Visible;
        BtnRun.IsEnabled = false;
        BtnCancel.IsEnabled = false;   // nothing to cancel mid-transaction
        PbProgress.Value = 0;
        // With zero columns in scope, Maximum becomes 1 so the bar sits empty instead of
        // collapsing to a zero range. The count text still shows the real total, "0 / 0".
        PbProgress.Maximum = total > 0 ? total : 1;
        TxtProgressLabel.Text = "Swapping columns";
        TxtProgressCount.Text = $"0 / {total}";
        TxtProgressCurrent.Text = string.Empty;
    }

    private void OnSwapProgress(int current, int total, string typeName)
    {
        if (total <= 0) total = 1;
        PbProgress.Maximum = total;
        PbProgress.Value = current;
        TxtProgressCount.Text = $"{current} / {total}";
        TxtProgressCurrent.Text = string.IsNullOrEmpty(typeName) ? string.Empty : typeName;
    }

    private void RestoreOptionsView()
    {
        ProgressContent.Visibility = Visibility.Collapsed;
        OptionsContent.Visibility = Visibility.Visible;
        BtnRun.IsEnabled = true;
        BtnCancel.IsEnabled = true;
    }

    private void OnHandlerCompleted(ColumnSwapResult result)
    {
        // Restore Options view first so the window is back to a usable state
        // even if the result popup fails to display.
        RestoreOptionsView();
        if (result == null) return;
        try
        {
            // Only one result window is kept. The previous one is closed before the new one is
            // shown.
            if (_resultWindow != null)
            {
                _resultWindow.Close();
                _resultWindow = null;
            }
        }
        catch { _resultWindow = null; }

        try
        {
            var hwndRevit = System.IntPtr.Zero;
            try
            {
                var ih = new System.Windows.Interop.WindowInteropHelper(this);
                // If this fails, hwndRevit stays Zero and the result window is still created with
                // it.
                hwndRevit = ih.Owner; // Revit is the owner of this modeless window
            }
            catch { /* fall through; center-on-screen default */ }

            _resultWindow = new ColumnSwapResultWindow(_uiapp, result, hwndRevit);
            _resultWindow.Closed += (s, _) =>
            {
                // Clear the reference only if it's still pointing at
                // this window — defends against a stale closure if a second
                // dialog raced the Closed event.
                if (ReferenceEquals(_resultWindow, s as ColumnSwapResultWindow))
                    _resultWindow = null;
            };
            _resultWindow.Show();
        }
        catch
        {
            // Showing the result is best-effort; never let an exception
            // bubble out of the handler callback.
        }
    }

    /// <summary>
    /// Closes any open result window and detaches every handler callback. The static last-used
    /// fields keep their values for the next window.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        try
        {
            if (_resultWindow != null)
            {
                _resultWindow.Close();
                _resultWindow = null;
            }
        }
        catch { _resultWindow = null; }

        if (_handler != null)
        {
            _handler.OwnerWindow = null;
            _handler.OnCompleted = null;
            _handler.OnSwapStarting = null;
            _handler.OnSwapProgress = null;
        }
    }
}
