/*
 * Builds the chat sidebar's view model and orchestrator, then wires attachment staging,
 * conversation-save and title events, settings widgets, theme changes, spend alerts and
 * active-document changes in the constructor. NotifyShutdown detaches those same subscriptions.
 * Theme handling copies brushes from resources onto named borders, then walks the visual and
 * logical trees to invalidate brush properties so they re-resolve; each combo box repeats that
 * walk on itself when its dropdown opens. The Loaded handler focuses the input, refreshes the
 * theme and runs the one-time telemetry setup. Tab clicks swap body visibility and reload the data
 * for the tab being shown, and key handling covers image paste, Alt+Enter newlines and
 * Enter-to-send.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;
using PelveRio.PilotChat.Telemetry;
using PelveRio.PilotChat.Theme;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// Code-behind for the PilotChat sidebar pane.
    ///
    /// Tab strip: RadioButtons, exactly one checked at a time. On
    /// Tab_Checked the corresponding body Grid shows and the others hide
    /// via Visibility=Collapsed.
    ///
    /// MVVM wiring is intentionally light because the sidebar pane is
    /// UserControl-based, not ViewModelBase-derived. DataContext is set to
    /// the view model.
    /// </summary>
    public partial class ChatPane : UserControl
    {
        /// <summary>
        /// Created in the constructor and set as DataContext; key handling reads its SendCommand,
        /// and its Messages collection is observed until NotifyShutdown.
        /// </summary>
        private readonly ChatViewModel _vm;
        /// <summary>
        /// Built around a delegate to PilotChatApp.TryCreateClient, so it is handed a way to obtain
        /// a client rather than a client instance; its TurnAdded, ResponseCompleted and
        /// ConversationTitleUpdated events are subscribed here and removed in NotifyShutdown.
        /// </summary>
        private readonly ChatOrchestrator _orchestrator;

        /// <summary>
        /// Pending attachments staged for the next Send. The chip strip
        /// renders this; the view model drains it via _vm.AttachmentsConsumer.
        /// </summary>
        private readonly List<LlmAttachment> _pendingAttachments = new List<LlmAttachment>();

        /// <summary>
        /// View-model collection backing the chip strip.
        /// </summary>
        private readonly ObservableCollection<AttachmentChipVm> _attachChips =
            new ObservableCollection<AttachmentChipVm>();

        /// <summary>
        /// True after the first Loaded event has run the telemetry init.
        /// Re-firing on Re-Show would re-prompt the user — they already
        /// answered.
        /// </summary>
        private bool _telemetryEnsured;

        // Memory tab state.
        private readonly ObservableCollection<MemoryItemVm> _generalMemoryVms =
            new ObservableCollection<MemoryItemVm>();
        private readonly ObservableCollection<MemoryItemVm> _projectMemoryVms =
            new ObservableCollection<MemoryItemVm>();
        private bool _memoryListsBound;

        // -------- Jump-to-bottom fab --------
        private const double ScrollToBottomShowThreshold = 80.0;

        // -------- Status sub-bar row-2 width threshold --------
        private const double StatusRow2MinWidth = 180.0;

        /// <summary>
        /// Quick Prompts tab state. <c>_qpRows</c> mirrors the store's items
        /// as view-model wrappers.
        /// </summary>
        private List<QuickPromptRowVm> _qpRows = new List<QuickPromptRowVm>();

        /// <summary>
        /// Active category-tag filter. null ⇒ "All prompts".
        /// </summary>
        private string _qpActiveTagFilter;

        /// <summary>
        /// Suppress <c>SelectionChanged</c> on <c>QpTagCombo</c> while we
        /// rebuild its items.
        /// </summary>
        private bool _suppressQpTagCombo;

        /// <summary>
        /// Two-tap armed-state for the Delete button. Holds the prompt id
        /// that's currently waiting for the second tap, plus the time the
        /// first tap landed.
        /// </summary>
        private string _qpDeleteArmedId;
        private DateTime? _qpDeleteArmedAt;
        private System.Windows.Threading.DispatcherTimer _qpDeleteResetTimer;
        /// <summary>
        /// The button that took the first tap and the content it showed before arming, held
        /// alongside the armed id and time.
        /// </summary>
        private Button _qpDeleteArmedBtn;
        private object _qpDeleteOriginalContent;

        // -------- History tab state --------

        /// <summary>
        /// Cached current-Revit-project path.
        /// </summary>
        private string _cachedActiveProjectPath;

        /// <summary>
        /// Active provider-tag filter for the history list. Null ⇒ "All".
        /// </summary>
        private string _activeProviderFilter;

        /// <summary>
        /// Suppress <c>SelectionChanged</c> on
        /// <c>HistoryProviderCombo</c> while we rebuild its items.
        /// </summary>
        private bool _suppressProviderCombo;

        /// <summary>
        /// Active per-project filter for the history list. Null ⇒ "All
        /// projects".
        /// </summary>
        private string _activeProjectFilter;

        /// <summary>
        /// Suppress <c>SelectionChanged</c> on
        /// <c>HistoryProjectCombo</c> while we rebuild its items.
        /// </summary>
        private bool _suppressProjectCombo;

        /// <summary>
        /// Sentinel label used as the "no project" group header.
        /// </summary>
        private const string NoProjectGroupLabel = "Not in a project";

        /// <summary>
        /// True iff at least one history row belongs to a project.
        /// </summary>
        private bool _hasAnyProject;

        /// <summary>Snapshot of all conversations as view rows before filter.</summary>
        private List<HistoryRowVm> _allHistoryRows = new List<HistoryRowVm>();

        /// <summary>
        /// Set of ProjectLabel values the user has collapsed via the group-
        /// header chevron.
        /// </summary>
        private readonly HashSet<string> _collapsedGroups =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True after we've hydrated <see cref="_collapsedGroups"/>.</summary>
        private bool _collapsedGroupsLoaded;

        /// <summary>Guard for the group-toggle re-entry path during refresh.</summary>
        private bool _suppressGroupToggle;

        /// <summary>
        /// When the first Clear-all click landed (two-tap confirmation).
        /// </summary>
        private DateTime? _clearAllArmedAt;
        private System.Windows.Threading.DispatcherTimer _clearAllResetTimer;

        // -------- Settings tab state --------

        /// <summary>
        /// True iff we're in the middle of populating Settings widgets from
        /// the underlying ChatSettings object, so programmatic widget changes
        /// don't mark the settings dirty.
        /// </summary>
        private bool _settingsLoading;

        /// <summary>
        /// Timer used to auto-hide the "Saved" toast.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _savedToastTimer;

        /// <summary>
        /// Two-tap delete confirmation state.
        /// </summary>
        private DateTime? _deleteKeyArmedAt;
        private System.Windows.Threading.DispatcherTimer _deleteKeyResetTimer;

        /// <summary>
        /// ThemeManager.EnsureApplied runs before InitializeComponent, while RegisterScope,
        /// LocalizeHostNouns and ApplyHostStarters run after it, once the XAML-defined Resources
        /// and elements exist.
        /// </summary>
        public ChatPane()
        {
            ThemeManager.EnsureApplied();
            InitializeComponent();
            ThemeManager.RegisterScope(Resources);
            LocalizeHostNouns(this);
            ApplyHostStarters();

            _orchestrator = new ChatOrchestrator(new Func<ILlmClient>(PilotChatApp.TryCreateClient));
            _vm = new ChatViewModel(_orchestrator, Dispatcher);
            DataContext = _vm;
            // Approval of code execution is delegated to ShowCodeApprovalDialogAsync, which takes
            // the JObject and answers with a bool through a Task.
            _vm.CodeExecutionApprover = new Func<JObject, Task<bool>>(ShowCodeApprovalDialogAsync);

            UpdateModelLabel();

            AttachChipStrip.ItemsSource = _attachChips;
            RefreshAttachButtonsEnabled();
            // The lambda reads the list count on every call rather than capturing it, so the view
            // model sees attachments added or removed after construction.
            _vm.HasPendingAttachments = () => _pendingAttachments.Count > 0;
            _vm.AttachmentsConsumer = ConsumePendingAttachments;

            // These four subscriptions are exactly the ones NotifyShutdown removes; adding a new
            // one here needs a matching removal there.
            _vm.Messages.CollectionChanged += OnMessagesCollectionChanged;
            _orchestrator.TurnAdded += OnTurnAddedForSave;
            _orchestrator.ResponseCompleted += OnResponseCompletedForSave;
            _orchestrator.ConversationTitleUpdated += OnConversationTitleUpdated;

            // Two handlers on the slider: the label always updates, but the dirty flag is set only
            // outside _settingsLoading, so populating the tab from stored settings doesn't count
            // as an edit.
            SetTempSlider.ValueChanged += (s, e) => UpdateTempLabel();
            SetTempSlider.ValueChanged += (s, e) =>
            {
                if (!_settingsLoading) MarkSettingsDirty();
            };
            SetDepthCombo.SelectionChanged += (s, e) =>
            {
                if (!_settingsLoading) MarkSettingsDirty();
            };
            // A CheckBox raises Checked and Unchecked separately, so both are routed to the same
            // handler to catch changes in either direction.
            SetApproveCheckbox.Checked += SettingsControl_Changed;
            SetApproveCheckbox.Unchecked += SettingsControl_Changed;
            SetShowTokensCheckbox.Checked += SettingsControl_Changed;
            SetShowTokensCheckbox.Unchecked += SettingsControl_Changed;
            SetShowPricingCheckbox.Checked += SettingsControl_Changed;
            SetShowPricingCheckbox.Unchecked += SettingsControl_Changed;
            SetAutoMemoryCheckbox.Checked += SettingsControl_Changed;
            SetAutoMemoryCheckbox.Unchecked += SettingsControl_Changed;

            ThemeManager.ThemeChanged += OnThemeChanged;
            // Applied once immediately, so the initial brushes don't depend on a ThemeChanged
            // event ever firing.
            ApplyThemeBackground();

            // Any exception from obtaining the tracker or subscribing is swallowed so construction
            // continues; the pane then simply receives no spend alerts.
            try
            {
                SpendingTracker.Instance.AlertRaised += OnSpendAlert;
            }
            catch
            {
            }

            try
            {
                PilotChatApp.ActiveDocumentChanged += OnRevitActiveDocumentChanged;
            }
            catch
            {
            }

            // WPF can raise Loaded more than once as the control is re-added to a tree, which is
            // why the Loaded path guards its telemetry setup and de-duplicates dropdown handlers.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Runs the update inline when already on this control's UI thread; otherwise it is queued
        /// with BeginInvoke, so callers on other threads return before the brushes change.
        /// </summary>
        private void OnThemeChanged(ThemeKind kind)
        {
            Action apply = () =>
            {
                ApplyThemeBackground();
                RefreshAboutIcon();
            };
            if (Dispatcher.CheckAccess())
            {
                apply();
                return;
            }
            Dispatcher.BeginInvoke(apply);
        }

        /// <summary>
        /// Each TryFindResource returns null for a missing key, and a brush is assigned only when
        /// found, so an absent key leaves the current background in place; named elements are
        /// null-checked as well. The final tree walk makes the remaining brush properties
        /// re-resolve. Failures are logged and never rethrown.
        /// </summary>
        private void ApplyThemeBackground()
        {
            try
            {
                var paneBg = TryFindResource("ChatPaneBg") as Brush;
                if (paneBg != null)
                    Background = paneBg;

                var toolbarBg = TryFindResource("ToolbarBg") as Brush;
                if (toolbarBg != null)
                {
                    if (TabStripBorder != null) TabStripBorder.Background = toolbarBg;
                    if (StatusSubBarBorder != null) StatusSubBarBorder.Background = toolbarBg;
                    if (InputRowBorder != null) InputRowBorder.Background = toolbarBg;
                    if (HistoryHeaderBorder != null) HistoryHeaderBorder.Background = toolbarBg;
                }

                var inputBg = TryFindResource("InputBg") as Brush;
                if (inputBg != null && InputShellBorder != null)
                    InputShellBorder.Background = inputBg;

                InvalidateThemeProperties(this);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ApplyThemeBackground: " + ex.Message);
            }
        }

        private static void InvalidateThemeProperties(DependencyObject root)
        {
            if (root == null) return;
            // A fresh visited set per call, so repeated theme changes each walk the whole tree
            // again.
            InvalidateThemePropertiesCore(root, new HashSet<DependencyObject>());
        }

        private static void InvalidateThemePropertiesCore(DependencyObject root, HashSet<DependencyObject> seen)
        {
            // The walk follows both visual and logical children, so the same element is often
            // reached twice; Add returning false stops the repeat and any cycle.
            if (root == null || !seen.Add(root)) return;

            // Only the first matching type is invalidated. InvalidateProperty makes WPF recompute
            // the effective value, so brushes coming from styles or dynamic resources pick up the
            // current theme's values.
            if (root is Border border)
            {
                border.InvalidateProperty(Border.BackgroundProperty);
                border.InvalidateProperty(Border.BorderBrushProperty);
            }
            else if (root is Panel panel)
            {
                panel.InvalidateProperty(Panel.BackgroundProperty);
            }
            else if (root is TextBlock textBlock)
            {
                textBlock.InvalidateProperty(TextBlock.BackgroundProperty);
                textBlock.InvalidateProperty(TextBlock.ForegroundProperty);
            }
            else if (root is Control control)
            {
                control.InvalidateProperty(Control.BackgroundProperty);
                control.InvalidateProperty(Control.ForegroundProperty);
                control.InvalidateProperty(Control.BorderBrushProperty);
            }
            else if (root is TextElement textElement)
            {
                textElement.InvalidateProperty(TextElement.BackgroundProperty);
                textElement.InvalidateProperty(TextElement.ForegroundProperty);
            }

            // VisualTreeHelper only accepts Visual or Visual3D and throws for other objects such
            // as a Run, hence the type check.
            if (root is Visual || root is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                    InvalidateThemePropertiesCore(VisualTreeHelper.GetChild(root, i), seen);
            }

            // Logical children reach what the visual walk misses, such as TextElements inside a
            // TextBlock; GetChildren can yield plain strings, which the DependencyObject check
            // skips.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject dep)
                    InvalidateThemePropertiesCore(dep, seen);
            }
        }

        /// <summary>
        /// Removing before adding keeps exactly one handler per combo, even though Loaded can call
        /// this repeatedly; removing a handler that isn't attached does nothing. Only combos
        /// present in the visual tree at call time are wired.
        /// </summary>
        private void WireDropdownThemeRefresh()
        {
            try
            {
                foreach (var combo in FindAllComboBoxes(this))
                {
                    combo.DropDownOpened -= OnAnyDropDownOpened;
                    combo.DropDownOpened += OnAnyDropDownOpened;
                }
            }
            catch
            {
            }
        }

        private static void OnAnyDropDownOpened(object sender, EventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null) return;
            // Queued at Render priority rather than run inline, so the invalidation happens after
            // the opening has been processed, then walks the combo's own subtree.
            cb.Dispatcher.BeginInvoke(new Action(() => InvalidateThemeProperties(cb)), DispatcherPriority.Render);
        }

        /// <summary>
        /// A lazy recursive iterator over the visual tree only; it keeps descending inside each
        /// ComboBox it yields, so nested combos are also returned.
        /// </summary>
        private static IEnumerable<ComboBox> FindAllComboBoxes(DependencyObject root)
        {
            if (root == null) yield break;

            if (root is ComboBox combo)
                yield return combo;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                foreach (var child in FindAllComboBoxes(VisualTreeHelper.GetChild(root, i)))
                    yield return child;
            }
        }

        /// <summary>
        /// Order matters: RefreshFromRevit runs before ApplyThemeBackground so the brushes come
        /// from the refreshed theme, and dropdown wiring waits until Loaded, when the visual tree
        /// has been built.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                InputBox.Focus();
            }
            catch
            {
            }

            ScrollToBottom();
            UpdateModelLabel();

            try
            {
                ThemeManager.RefreshFromRevit();
            }
            catch
            {
            }

            ApplyThemeBackground();
            WireDropdownThemeRefresh();
            EnsureTelemetryInitialized();
        }

        private void EnsureTelemetryInitialized()
        {
            // The flag is set before any work, so a null settings object or a failure is never
            // retried by later Loaded events for this pane.
            if (_telemetryEnsured) return;
            _telemetryEnsured = true;

            try
            {
                var ts = PilotChatApp.TelemetrySettings;
                if (ts == null) return;

                if (!ts.OptedIn.HasValue)
                {
                    // The first-run prompt is deferred at ContextIdle so the pane finishes loading
                    // before a modal dialog appears.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var dialog = new TelemetryOptInDialog();
                            RevitWindowHelper.AttachToRevit(dialog);
                            bool? result = dialog.ShowDialog();
                            // GetValueOrDefault maps a dialog closed without a true result to
                            // opted out. An anonymous id is created only when opting in and none
                            // exists, and the choice is saved before FinishTelemetryInit runs.
                            ts.OptedIn = result.GetValueOrDefault();
                            if (ts.OptedIn.GetValueOrDefault() && string.IsNullOrEmpty(ts.AnonId))
                                ts.RotateAnonId();
                            ts.Save();
                            FinishTelemetryInit();
                        }
                        catch (Exception ex)
                        {
                            PilotLog.Warn("Telemetry first-run dialog failed: " + ex.Message);
                        }
                    }), DispatcherPriority.ContextIdle);
                }
                else
                {
                    FinishTelemetryInit();
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("EnsureTelemetryInitialized: " + ex.Message);
            }
        }

        private void FinishTelemetryInit()
        {
            try
            {
                // Initialization and the app_start report run for both answers, as well as when
                // the choice was already made; provider and model fall back to "unset" when
                // settings or either id is null.
                TelemetryReporter.Initialize(PilotChatApp.TelemetrySettings);
                TelemetryReporter.ReportNamed("app_start",
                    ("provider", (object)(PilotChatApp.Settings?.ProviderId ?? "unset")),
                    ("model", (object)(PilotChatApp.Settings?.ModelId ?? "unset")));
            }
            catch (Exception ex)
            {
                PilotLog.Warn("FinishTelemetryInit: " + ex.Message);
            }
        }

        /// <summary>
        /// No teardown happens here; subscriptions are released only in NotifyShutdown, so a pane
        /// that unloads and loads again keeps its handlers.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Undoes the constructor's subscriptions, including the static ThemeManager,
        /// SpendingTracker and PilotChatApp events that would otherwise keep this pane reachable.
        /// The conversation is saved before the view model is told the window closed. One outer
        /// catch logs any failure, so an exception in an earlier step skips the save.
        /// </summary>
        public void NotifyShutdown()
        {
            try
            {
                _vm.Messages.CollectionChanged -= OnMessagesCollectionChanged;
                _orchestrator.TurnAdded -= OnTurnAddedForSave;
                _orchestrator.ResponseCompleted -= OnResponseCompletedForSave;
                _orchestrator.ConversationTitleUpdated -= OnConversationTitleUpdated;
                ThemeManager.ThemeChanged -= OnThemeChanged;

                try
                {
                    SpendingTracker.Instance.AlertRaised -= OnSpendAlert;
                }
                catch
                {
                }

                try
                {
                    PilotChatApp.ActiveDocumentChanged -= OnRevitActiveDocumentChanged;
                }
                catch
                {
                }

                TrySaveCurrentConversation();
                _vm.OnWindowClosed();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ChatPane shutdown threw: " + ex.Message);
            }
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while the body grids are still null, as they are if a RadioButton's Checked
            // fires during InitializeComponent before the later named elements are assigned.
            if (ChatTabBody == null || HistoryTabBody == null || SettingsTabBody == null) return;

            // Visibility is derived from all five buttons rather than from the sender, so each
            // body ends up matching the current checked state.
            bool chat = TabBtn_Chat?.IsChecked == true;
            bool quickPrompts = TabBtn_QuickPrompts?.IsChecked == true;
            bool history = TabBtn_History?.IsChecked == true;
            bool memory = TabBtn_Memory?.IsChecked == true;
            bool settings = TabBtn_Settings?.IsChecked == true;

            ChatTabBody.Visibility = chat ? Visibility.Visible : Visibility.Collapsed;
            if (QuickPromptsTabBody != null)
                QuickPromptsTabBody.Visibility = quickPrompts ? Visibility.Visible : Visibility.Collapsed;
            HistoryTabBody.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
            if (MemoryTabBody != null)
                MemoryTabBody.Visibility = memory ? Visibility.Visible : Visibility.Collapsed;
            SettingsTabBody.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;

            if (quickPrompts)
                RefreshQuickPromptsList();

            if (memory)
                RefreshMemoryTab();

            if (history)
            {
                // The project-filter toggle is synced from saved settings before
                // RefreshHistoryList, so the refresh starts from the stored filter choice.
                try
                {
                    if (HistoryProjectFilterToggle != null && PilotChatApp.Settings != null)
                        HistoryProjectFilterToggle.IsChecked = PilotChatApp.Settings.HistoryFilterCurrentProjectOnly;
                }
                catch
                {
                }
                RefreshHistoryList();
            }

            if (settings)
                LoadSettingsIntoTab();

            if (chat)
            {
                try
                {
                    InputBox?.Focus();
                }
                catch
                {
                }
            }
        }

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V is marked handled only when an image was taken from the clipboard; otherwise
            // the TextBox performs its normal text paste.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (TryHandleClipboardImagePaste())
                    e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter) return;

            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (alt)
            {
                // The newline is inserted by hand at the caret and the caret moved past it; for
                // caret 3 in "abcdef" the text becomes "abc\ndef" with caret 4.
                var box = (TextBox)sender;
                int caret = box.CaretIndex;
                string text = box.Text ?? "";
                box.Text = text.Insert(caret, "\n");
                box.CaretIndex = caret + 1;
                e.Handled = true;
                return;
            }

            // Shift+Enter is left unhandled so the TextBox applies its own Enter behaviour.
            if (shift) return;

            // Plain Enter is marked handled even when the command can't execute, so a disabled
            // send never leaves a stray newline in the box.
            if (_vm.SendCommand.CanExecute(null))
                _vm.SendCommand.Execute(null);
            e.Handled = true;
        }

        /// <summary>
        /// Returns null when settings are missing, the provider and model pair isn't found, or the
        /// lookup throws; callers read null as supporting neither images nor PDFs.
        /// </summary>
        private ProviderCatalog.ModelEntry GetActiveModelEntry()
        {
            try
            {
                var settings = PilotChatApp.Settings;
                if (settings == null) return null;
                return ProviderCatalog.FindModel(settings.ProviderId, settings.ModelId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The file button stays enabled for every model and only its tooltip varies, with text/CSV
        /// always listed; a model with images but no PDF support gets "Attach a file (image,
        /// text/CSV)". The view button mentions the view only when images are supported.
        /// </summary>
        private void RefreshAttachButtonsEnabled()
        {
            try
            {
                var model = GetActiveModelEntry();
                bool images = model != null && model.SupportsImages;
                bool pdf = model != null && model.SupportsPdf;

                if (AttachFileBtn != null)
                {
                    AttachFileBtn.IsEnabled = true;
                    string kinds = "text/CSV";
                    if (images && pdf)
                        kinds = "image, PDF, text/CSV";
                    else if (images)
                        kinds = "image, text/CSV";
                    else if (pdf)
                        kinds = "PDF, text/CSV";
                    AttachFileBtn.ToolTip = "Attach a file (" + kinds + ")";
                }

                if (AttachViewBtn != null)
                {
                    AttachViewBtn.IsEnabled = true;
                    AttachViewBtn.ToolTip = images
                        ? "Attach a Revit context (view, selection, warnings)"
                        : "Attach a Revit context (selection, warnings)";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty messages are ignored; others are logged and replace the file button's tooltip
        /// until RefreshAttachButtonsEnabled writes it again.
        /// </summary>
        private void ShowAttachStatus(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(message)) return;
                PilotLog.Warn("[Attach] " + message);
                if (AttachFileBtn != null)
                    AttachFileBtn.ToolTip = message;
            }
            catch
            {
            }
        }

    }//EndClass
}//EndNamespace
