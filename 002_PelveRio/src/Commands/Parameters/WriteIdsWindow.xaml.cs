/*
 * Dialog that sends a target parameter, write mode, separator and scope to a WriteIdsHandler and
 * raises its external event to do the writing. Parameter names for the editable combo box come
 * from a capped, per-category sample of the elements in the chosen scope, and the scan is deferred
 * to idle time. Typing filters the list through the default collection view. The `_syncing` and
 * `_committing` flags keep the code's own text writes from being treated as user typing. When the
 * handler's Completed callback fires, it is marshalled back to this window, which re-enables Run
 * and shows a success or failure panel.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PelveRio.Commands.Parameters
{
    public partial class WriteIdsWindow : Window
    {
        private readonly WriteIdsHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly bool _loaded;
        /// <summary>
        /// True while code itself writes combo box text or items, so EditableTextBox_TextChanged
        /// ignores those changes.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// True from a drop-down pick until the idle callback in CmbParams_DropDownClosed finishes,
        /// which keeps the typing path from refiltering or reopening the list.
        /// </summary>
        private bool _committing;

        // Tiered sampling caps — see SampleByCategory below.
        private const int SELECTED_PER_CATEGORY = 2;
        /// <summary>
        /// Elements per category and total elements taken for each scope when gathering parameter
        /// names; the broader scopes allow larger totals.
        /// </summary>
        private const int SELECTED_TOTAL_CAP = 200;
        private const int VIEW_PER_CATEGORY = 2;
        private const int VIEW_TOTAL_CAP = 300;
        private const int MODEL_PER_CATEGORY = 2;
        private const int MODEL_TOTAL_CAP = 400;

        public WriteIdsWindow(Document doc, WriteIdsHandler handler, ExternalEvent exEvent)
        {
            InitializeComponent();
            _doc = doc;
            // A UIDocument built from the document gives access to the current selection for the
            // Selected scope.
            _uidoc = new UIDocument(doc);
            _handler = handler;
            _exEvent = exEvent;

            // BeginInvoke queues OnRunCompleted on this window's dispatcher, so the handler's
            // callback never updates controls directly from its own context.
            _handler.Completed = () => Dispatcher.BeginInvoke(new Action(OnRunCompleted));
            // Detaching on close stops a later completion from updating a window that is gone.
            this.Closed += (s, e) => _handler.Completed = null;

            // Keyboard typing filters via TextChanged.
            CmbParams.AddHandler(
                TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(EditableTextBox_TextChanged));

            RefreshParameterList();
            HideResultPanel();
            UpdatePreview();
            // Set last, so Scope_Changed events raised while the XAML initialises do not start a
            // second scan.
            _loaded = true;
        }

        private void RefreshParameterList()
        {
            if (CmbParams == null) return;
            if (TxtParamHint != null)
                TxtParamHint.Text = "Scanning parameters…";
            // Running the scan at ApplicationIdle lets the "Scanning" hint and the window render
            // before the element walk starts.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(DoRefreshParameterList));
        }

        private void DoRefreshParameterList()
        {
            if (CmbParams == null) return;
            // Names are deduplicated case-sensitively here but sorted case-insensitively below.
            var paramNames = new HashSet<string>(StringComparer.Ordinal);
            ICollectionView filteredView;

            try
            {
                foreach (var elem in GetScopeElements())
                {
                    if (elem == null) continue;
                    foreach (Parameter p in elem.Parameters)
                    {
                        if (!IsWritableIdTarget(p)) continue;
                        string pName = p.Definition?.Name;
                        if (!string.IsNullOrWhiteSpace(pName))
                            paramNames.Add(pName);
                    }
                }
                // Comments and Mark are offered whatever the sample contains, and the catch path
                // adds them too, so the list is never empty.
                paramNames.Add("Comments");
                paramNames.Add("Mark");
            }
            catch
            {
                // Revit API can throw if the document is mid-switch.
                paramNames.Add("Comments");
                paramNames.Add("Mark");
            }

            var sorted = paramNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            string previousText = CmbParams.Text; // preserved so rescope doesn't wipe the user's typed text

            // Swapping ItemsSource inside Silently keeps the resulting text change from being read
            // as typing.
            Silently(() => CmbParams.ItemsSource = sorted);

            filteredView = CollectionViewSource.GetDefaultView(CmbParams.ItemsSource);
            if (filteredView != null)
            {
                // The filter goes on the default view, which is the same view the typing and click
                // handlers refresh.
                filteredView.Filter = FilterParamItem;
            }

            if (string.IsNullOrWhiteSpace(previousText))
            {
                // Comments is added on both the try and catch paths, so an empty box starts on
                // Comments.
                string initialText = sorted.Contains("Comments")
                    ? "Comments"
                    : (sorted.Count > 0 ? sorted[0] : string.Empty);
                Silently(() => CmbParams.Text = initialText);
            }
            else
            {
                Silently(() => CmbParams.Text = previousText);
            }

            if (TxtParamHint != null)
            {
                string scopeLabel = GetScopeLabel();
                TxtParamHint.Text = $"{sorted.Count} writable parameter(s) in {scopeLabel}. Type to filter or pick from the list.";
            }
        }

        private IEnumerable<Element> GetScopeElements()
        {
            // SampleByCategory is a lazy iterator, so this try only covers building the query.
            // Errors raised while elements are read surface in the caller's foreach and are
            // handled by its catch.
            try
            {
                switch (GetScope())
                {
                    case WriteIdsScope.Selected:
                        // Selected ids are resolved to elements, and ids that no longer resolve
                        // are dropped before sampling.
                        return SampleByCategory(
                            _uidoc.Selection.GetElementIds()
                                .Select(id => _doc.GetElement(id))
                                .Where(e => e != null),
                            SELECTED_PER_CATEGORY,
                            SELECTED_TOTAL_CAP);
                    case WriteIdsScope.ActiveView:
                        var view = _doc.ActiveView;
                        if (view == null) return Enumerable.Empty<Element>();
                        // With no active view, the Active View scope contributes no elements, so
                        // the list falls back to Comments and Mark.
                        return SampleByCategory(
                            new FilteredElementCollector(_doc, view.Id)
                                .WhereElementIsNotElementType(),
                            VIEW_PER_CATEGORY,
                            VIEW_TOTAL_CAP);
                    case WriteIdsScope.EntireModel:
                    default:
                        return SampleByCategory(
                            new FilteredElementCollector(_doc)
                                .WhereElementIsNotElementType(),
                            MODEL_PER_CATEGORY,
                            MODEL_TOTAL_CAP);
                }
            }
            catch { return Enumerable.Empty<Element>(); }
        }

        // Take at most `perCategoryMax` elements from each Category until
        // either the per-tier total cap is hit or the source is exhausted.
        // This bounds the parameter unioning while still surfacing
        // category-specific params.
        private static IEnumerable<Element> SampleByCategory(
            IEnumerable<Element> source, int perCategoryMax, int totalCap)
        {
            // Keyed by category id text, so every element without a category shares the single
            // "none" bucket.
            var perCatCount = new Dictionary<string, int>();
            int total = 0;
            foreach (var e in source)
            {
                if (e == null) continue;
                // Example with caps 2 and 200: five walls then three doors yield wall, wall, door,
                // door. The other walls and the third door are skipped without counting toward the
                // total.
                if (total >= totalCap) break;
                string catKey = e.Category?.Id?.ToString() ?? "none";
                int have;
                if (!perCatCount.TryGetValue(catKey, out have)) have = 0;
                // Skipped elements still get iterated, so only the number yielded is bounded, not
                // the length of the walk.
                if (have >= perCategoryMax) continue;
                perCatCount[catKey] = have + 1;
                total++;
                yield return e;
            }
        }

        /// <summary>
        /// Accepts only parameters that are not read-only and store text or integers. If reading
        /// UserModifiable throws, the parameter is still treated as writable.
        /// </summary>
        private static bool IsWritableIdTarget(Parameter p)
        {
            if (p == null) return false;
            if (p.IsReadOnly) return false;
            if (p.StorageType != StorageType.String && p.StorageType != StorageType.Integer)
                return false;
            try
            {
                if (!p.UserModifiable) return false;
            }
            catch { }
            return true;
        }

        private void Silently(Action write)
        {
            // The previous flag value is restored rather than cleared, so nested Silently calls,
            // as in CmbParams_DropDownClosed, keep suppression until the outermost call ends.
            bool prev = _syncing;
            _syncing = true;
            try { write(); }
            finally { _syncing = prev; }
        }

        private string _filterText = string.Empty;
        private bool _showAll = true;

        /// <summary>
        /// Non-strings are hidden. When _showAll is set or the filter is empty, every name is
        /// shown; otherwise the match is a case-insensitive substring, so "mar" keeps "Mark".
        /// </summary>
        private bool FilterParamItem(object item)
        {
            if (!(item is string s)) return false;
            if (_showAll || string.IsNullOrEmpty(_filterText)) return true;
            return s.IndexOf(_filterText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing || CmbParams == null) return;
            // The handler is attached to the combo box for the bubbling TextChanged event, so
            // OriginalSource is the template's inner text box.
            if (!(e.OriginalSource is TextBox tb)) return;

            // The filter text is recorded even during a commit, so it matches the committed name
            // afterwards.
            _filterText = tb.Text ?? string.Empty;
            if (_committing) return; // selection-commit path clears the filter itself

            _showAll = false;
            CollectionViewSource.GetDefaultView(CmbParams.ItemsSource)?.Refresh();

            // After refiltering, the drop-down opens only if at least one name still matches and
            // closes when none do.
            bool hasItems = CmbParams.Items.Count > 0;
            if (CmbParams.IsDropDownOpen != hasItems)
                CmbParams.IsDropDownOpen = hasItems;
        }

        private void CmbParams_DropDownClosed(object sender, EventArgs e)
        {
            string committed = CmbParams?.SelectedItem as string;
            // Closing without a selected item, such as dismissing the list, leaves the typed text
            // untouched.
            if (committed == null) return;

            _committing = true;

            // Write the chosen name into Text directly.
            Silently(() =>
            {
                // Clearing SelectedItem and writing Text in one silenced step leaves the chosen
                // name as plain editable text without running the filter logic.
                CmbParams.SelectedItem = null;
                CmbParams.Text = committed;
            });

            _filterText = committed;

            // The idle callback runs after the combo box finishes its own close processing. It
            // rewrites the text only if it differs, moves the caret to the end, then releases
            // _committing.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    var tb = GetEditableTextBox();
                    if (tb != null)
                    {
                        Silently(() =>
                        {
                            if (tb.Text != committed)
                                tb.Text = committed;
                            tb.CaretIndex = tb.Text.Length;
                        });
                    }
                    _committing = false;
                }));
        }

        private void CmbParams_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CmbParams == null) return;

            if (CmbParams.IsDropDownOpen) return;

            // Checked before the filter reset, so a click on the arrow still clears the filter but
            // then leaves opening the list to the toggle button itself.
            bool fromToggle = IsInsideToggleButton(e.OriginalSource as DependencyObject);

            // Any click on the closed box clears the filter, so the list opens with every name
            // even if text was typed earlier.
            if (!_showAll)
            {
                _showAll = true;
                CollectionViewSource.GetDefaultView(CmbParams.ItemsSource)?.Refresh();
            }

            if (fromToggle) return;

            var tb = GetEditableTextBox();
            // Clicking the text area focuses it and selects all text, so typing replaces the
            // current name, and then opens the list.
            if (tb != null && !tb.IsKeyboardFocused)
            {
                tb.Focus();
                tb.SelectAll();
            }
            CmbParams.IsDropDownOpen = true;
        }

        private static bool IsInsideToggleButton(DependencyObject source)
        {
            while (source != null)
            {
                if (source is ToggleButton) return true;
                // The walk falls back to the logical parent for elements with no visual parent,
                // such as text content inside the button.
                source = System.Windows.Media.VisualTreeHelper.GetParent(source)
                         ?? System.Windows.LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        private TextBox GetEditableTextBox()
        {
            // PART_EditableTextBox is the named text box in the ComboBox template; this returns
            // null until the template is applied.
            return CmbParams?.Template?.FindName("PART_EditableTextBox", CmbParams) as TextBox;
        }

        // ── Result panel ────────────────────────────────────────

        private void HideResultPanel()
        {
            if (ResultPanel != null) ResultPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowValidationMessage(string message)
        {
            if (ResultPanel == null) return;
            ResultPanel.Visibility = Visibility.Visible;
            var warnBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
            if (ResultIcon != null)
            {
                ResultIcon.Text = "!";
                ResultIcon.Foreground = warnBrush;
            }
            if (ResultTitle != null)
            {
                ResultTitle.Text = "Required";
                ResultTitle.Foreground = warnBrush;
            }
            if (ResultDetails != null)
                ResultDetails.Text = message;
        }

        private void ShowResult(bool success, string scopeLabel, string paramName, int updated, int failed, string errorMsg)
        {
            if (ResultPanel != null) ResultPanel.Visibility = Visibility.Visible;

            // A non-null error message shows the failure layout even if success was passed as
            // true.
            if (!success || errorMsg != null)
            {
                var errBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0x45, 0x45));
                if (ResultIcon != null) { ResultIcon.Text = "✕"; ResultIcon.Foreground = errBrush; }
                if (ResultTitle != null)
                {
                    ResultTitle.Text = "Failed";
                    ResultTitle.Foreground = errBrush;
                }
                if (ResultDetails != null)
                    ResultDetails.Text = errorMsg ?? "An unknown error occurred.";
            }
            else
            {
                var ok = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                if (ResultIcon != null) { ResultIcon.Text = "✓"; ResultIcon.Foreground = ok; }
                if (ResultTitle != null) { ResultTitle.Text = "Success"; ResultTitle.Foreground = ok; }
                string details = $"Scope:     {scopeLabel}\nTarget:    {paramName}\nUpdated:  {updated} elements";
                // The skipped line appears only when at least one element failed.
                if (failed > 0) details += $"\nSkipped:   {failed} (read-only or wrong type)";
                if (ResultDetails != null) ResultDetails.Text = details;
            }
        }

        // ── Event handlers ──────────────────────────────────────

        private void Scope_Changed(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;
            // Changing scope rescans, and the rescan keeps the typed parameter name.
            RefreshParameterList();
        }

        private void WriteMode_Changed(object sender, RoutedEventArgs e)
        {
            if (AppendPanel == null) return;
            bool isAppend = RbAppend != null && RbAppend.IsChecked == true;
            AppendPanel.Visibility = isAppend ? Visibility.Visible : Visibility.Collapsed;
            UpdatePreview();
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            // Each chip's Tag holds its separator; a chip without a string Tag clears the
            // separator.
            string sep = btn.Tag as string ?? "";
            if (TxtSeparator != null)
            {
                TxtSeparator.Text = sep;
                TxtSeparator.CaretIndex = sep.Length;
                TxtSeparator.Focus();
            }
        }

        private void TxtSeparator_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

        private void UpdatePreview()
        {
            // TxtSeparator_TextChanged fires during InitializeComponent, before TxtPreview exists.
            if (TxtPreview == null) return;
            string sep = TxtSeparator?.Text ?? "";
            // The preview shows the separator between a placeholder old value and a sample number,
            // as append mode would join them.
            TxtPreview.Text = $"OldValue{sep}123456";
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // Any trimmed name is accepted, even one not in the list; only a blank name is
            // rejected.
            string paramName = (CmbParams.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(paramName))
            {
                ShowValidationMessage("Please select or type a parameter name.");
                return;
            }

            HideResultPanel();

            _handler.TargetParamName = paramName;
            _handler.OverwriteMode = RbOverwrite.IsChecked == true;
            // "_" is used only when the separator box is missing; an empty box sends an empty
            // separator.
            _handler.Separator = TxtSeparator?.Text ?? "_";
            _handler.Scope = GetScope();

            var request = _exEvent.Raise();
            // When Revit refuses the request, Run stays enabled and the handler's settings are
            // left as set, to be overwritten on the next click.
            if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
            {
                ShowValidationMessage("Revit is busy and refused the request. Try again in a moment.");
                return;
            }

            // The button stays disabled until OnRunCompleted runs on the UI thread.
            BtnRun.IsEnabled = false;
            BtnRun.Content = "Working…";
        }

        private void OnRunCompleted()
        {
            BtnRun.IsEnabled = true;
            BtnRun.Content = "▶  Run";

            // Success depends only on the handler's ErrorMessage being null; skipped elements
            // alone do not count as failure.
            bool success = _handler.ErrorMessage == null;
            ShowResult(success,
                _handler.ScopeLabel ?? GetScopeLabel(),
                _handler.TargetParamName,
                _handler.UpdatedCount,
                _handler.FailedCount,
                _handler.ErrorMessage);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private WriteIdsScope GetScope()
        {
            if (RbScopeView != null && RbScopeView.IsChecked == true) return WriteIdsScope.ActiveView;
            if (RbScopeModel != null && RbScopeModel.IsChecked == true) return WriteIdsScope.EntireModel;
            // Selected Elements is the default when neither other radio button is checked;
            // GetScopeLabel checks in the same order so label and scope agree.
            return WriteIdsScope.Selected;
        }

        private string GetScopeLabel()
        {
            if (RbScopeView != null && RbScopeView.IsChecked == true) return "Active View";
            if (RbScopeModel != null && RbScopeModel.IsChecked == true) return "Entire Model";
            return "Selected Elements";
        }
    }
}
