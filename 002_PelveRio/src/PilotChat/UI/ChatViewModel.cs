/*
 * Turns chat orchestrator events into bindable state for a WPF chat window: an observable list of
 * message bubbles, a status line, a cost pill and a daily-spend pill, plus Send, Stop and Clear
 * commands. Each orchestrator handler checks the dispatcher and, when called off the UI thread,
 * queues its work with BeginInvoke, so all state changes run on the UI thread. Turns map to
 * bubbles through a dictionary keyed by turn, so streamed text edits the existing bubble instead
 * of adding another. RecomputeCost rebuilds the cost text from the last token totals, the settings
 * and the catalog entry, then refreshes the per-provider daily total. OnWindowClosed must run at
 * shutdown to unsubscribe every handler and cancel any send in flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// Drives the chat window: binds the ChatOrchestrator output into an observable
    /// list of messages and exposes commands for Send / Stop / Clear.
    /// </summary>
    internal sealed class ChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Event source subscribed in the constructor and unsubscribed in OnWindowClosed; every
        /// turn, status, usage, thinking and tool update arrives through it.
        /// </summary>
        private readonly ChatOrchestrator _orchestrator;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Cancellation source for the current send. Send replaces it each time, Stop cancels it,
        /// and OnWindowClosed cancels, disposes and nulls it.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _inputText;
        private bool _isBusy;
        private string _statusText = "Ready";
        private string _spendingSummaryText = "";  // "$X.XX today"
        private string _costText = "";             // "$X.XX · N tokens" or "1.2k tokens" — bottom-right.
        /// <summary>
        /// Last token totals seen, cached so dollar updates and settings toggles can reprice
        /// without waiting for a new usage event.
        /// </summary>
        private int _lastPromptTotal;
        private int _lastCompletionTotal;
        /// <summary>
        /// -1 means the orchestrator has not reported a dollar figure yet, so RecomputeCost prices
        /// from the catalog; any value of 0 or more is used as is.
        /// </summary>
        private double _lastConversationDollars = -1;
        /// <summary>
        /// Maps each rendered turn to its bubble so UpsertMessage can update text in place; hidden
        /// turns never get an entry. It is cleared together with Messages on every reset path.
        /// </summary>
        private readonly Dictionary<ChatTurn, ChatMessageViewModel> _turnToVm = new Dictionary<ChatTurn, ChatMessageViewModel>();
        /// <summary>
        /// Last status applied on the UI thread. Thinking and tool header updates check it so a
        /// late queued update can't overwrite the status of a newer state.
        /// </summary>
        private ChatStatus _lastStatus;
        /// <summary>
        /// Created on the first tool run and reused afterwards; StopToolTicker only stops it.
        /// </summary>
        private DispatcherTimer _toolTicker;
        /// <summary>
        /// Tool name shown in the status line; null means no tool is running, and RenderToolStatus
        /// then writes nothing.
        /// </summary>
        private string _runningTool;
        private DateTime _toolStartedUtc;

        public ChatOrchestrator Orchestrator { get { return _orchestrator; } }

        public ChatViewModel(ChatOrchestrator orchestrator, Dispatcher dispatcher)
        {
            _orchestrator = orchestrator ?? throw new ArgumentNullException("orchestrator");
            _dispatcher   = dispatcher   ?? throw new ArgumentNullException("dispatcher");

            Messages = new ObservableCollection<ChatMessageViewModel>();
            // Any add, remove or clear changes HasMessages and whether Clear may run, so both the
            // property and command state are refreshed.
            Messages.CollectionChanged += delegate {
                Raise("HasMessages");
                CommandManager.InvalidateRequerySuggested();
            };

            // Each subscription here has a matching unsubscribe in OnWindowClosed; a new event
            // handler must be added in both places.
            _orchestrator.TurnAdded += OnTurnAdded;
            _orchestrator.StatusChanged += OnStatusChanged;
            _orchestrator.UsageUpdated += OnUsageUpdated;
            _orchestrator.ConversationDollarsUpdated += OnConversationDollarsUpdated;
            _orchestrator.TurnTextUpdated += OnTurnTextUpdated;
            _orchestrator.ThinkingTextUpdated += OnThinkingTextUpdated;
            _orchestrator.RunningToolChanged += OnRunningToolChanged;

            // The predicates are re-read whenever CommandManager requeries, which the InputText
            // and IsBusy setters and the Messages handler trigger explicitly.
            SendCommand  = new RelayCommand(_ => Send(),  _ => CanSend);
            StopCommand  = new RelayCommand(_ => Stop(),  _ => IsBusy);
            ClearCommand = new RelayCommand(_ => Clear(), _ => !IsBusy && Messages.Count > 0);

            // Sets "Ready", clears IsBusy and records Idle as the last status, so thinking headers
            // stay suppressed until a send begins.
            UpdateStatusText(ChatStatus.Idle);

            // Prime the "$X.XX today" label from persisted history. RecomputeCost
            // only fires on usage events, so without an explicit refresh the pill
            // stays empty until the first response lands.
            try { RefreshSpendingSummary(PilotChatApp.Settings?.ProviderId); }
            catch { /* non-fatal */ }
        }

        // Bottom-left text ("Thinking…", "Ready").
        public string StatusText
        {
            get { return _statusText; }
            // The property setters here return early on an equal value, so bindings are only
            // notified of real changes.
            private set { if (_statusText == value) return; _statusText = value; Raise("StatusText"); }
        }

        public ObservableCollection<ChatMessageViewModel> Messages { get; }

        public string InputText
        {
            get { return _inputText; }
            set
            {
                if (_inputText == value) return;
                _inputText = value;
                // CanSend depends on the draft, so it is raised too; InvalidateRequerySuggested
                // makes the Send button re-evaluate at once.
                Raise("InputText"); Raise("CanSend");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            // IsBusy gates all three commands, so each change also raises CanSend and forces a
            // requery.
            private set { if (_isBusy == value) return; _isBusy = value; Raise("IsBusy"); Raise("CanSend"); CommandManager.InvalidateRequerySuggested(); }
        }

        // "$X.XX today"
        public string SpendingSummaryText
        {
            get { return _spendingSummaryText; }
            // The separator depends on both pills, so it is re-raised whenever either pill text
            // changes.
            private set { if (_spendingSummaryText == value) return; _spendingSummaryText = value; Raise("SpendingSummaryText"); Raise("CostSpendingSeparator"); }
        }

        // "$X.XX · N tokens" or "1.2k tokens"
        public string CostText
        {
            get { return _costText; }
            private set { if (_costText == value) return; _costText = value; Raise("CostText"); Raise("CostSpendingSeparator"); }
        }

        /// <summary>
        /// "  ·  " when both pills are visible, otherwise empty. The dot
        /// separator must hide along with its pill — otherwise an empty
        /// CostText would leave a dangling dot.
        /// </summary>
        public string CostSpendingSeparator
        {
            get
            {
                // For example, "$0.12 · 1.5k tokens" and "$3.40 today" together give the
                // separator; if either text is empty it returns "".
                bool both = !string.IsNullOrEmpty(_costText) && !string.IsNullOrEmpty(_spendingSummaryText);
                return both ? "  ·  " : "";
            }
        }

        public bool CanSend
        {
            get
            {
                // Busy always blocks. A non-blank draft is enough; otherwise, e.g. with a draft of
                // "   ", sending depends on the view's attachment callback, and a missing callback
                // means false.
                if (IsBusy) return false;
                if (!string.IsNullOrWhiteSpace(InputText)) return true;
                return HasPendingAttachments != null && HasPendingAttachments();
            }
        }

        // Supplied by the view so Send can enable when files are attached even with an empty draft.
        public Func<bool> HasPendingAttachments { get; set; }

        // Supplied by the view; drained into the user turn at send time.
        public Func<List<LlmAttachment>> AttachmentsConsumer { get; set; }

        public bool HasMessages { get { return Messages != null && Messages.Count > 0; } }

        public ICommand SendCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand ClearCommand { get; }

        // Approval callback for code-execution previews, forwarded to the orchestrator.
        public System.Func<Newtonsoft.Json.Linq.JObject, System.Threading.Tasks.Task<bool>> CodeExecutionApprover
        {
            // No backing field: reads and writes go straight to the orchestrator.
            get { return _orchestrator.CodeExecutionApprover; }
            set { _orchestrator.CodeExecutionApprover = value; }
        }

        public void OnWindowClosed()
        {
            // Without this the orchestrator keeps firing into a dispatcher that's gone.
            _orchestrator.TurnAdded -= OnTurnAdded;
            _orchestrator.StatusChanged -= OnStatusChanged;
            _orchestrator.UsageUpdated -= OnUsageUpdated;
            _orchestrator.ConversationDollarsUpdated -= OnConversationDollarsUpdated;
            _orchestrator.TurnTextUpdated -= OnTurnTextUpdated;
            _orchestrator.ThinkingTextUpdated -= OnThinkingTextUpdated;
            _orchestrator.RunningToolChanged -= OnRunningToolChanged;
            // Clears the running tool name and stops the timer so it no longer ticks after close.
            StopToolTicker();
            try { _cts?.Cancel(); } catch { }
            _cts?.Dispose();
            _cts = null;
        }

        // Called by PilotChatWindow after switching models so the "$X.XX"
        // reads against the new model without waiting for the next usage update.
        public void RefreshCostText()
        {
            // Reads the totals from the orchestrator rather than the cached _lastPromptTotal and
            // _lastCompletionTotal.
            RecomputeCost(_orchestrator.TotalPromptTokens, _orchestrator.TotalCompletionTokens);
        }

        // ---------------------------------------------------------------
        // Orchestrator events -> UI state
        // ---------------------------------------------------------------

        private void OnTurnAdded(ChatTurn turn)
        {
            // Null turns are dropped. Off the UI thread the add is queued, so it runs later in
            // dispatcher order rather than at once.
            if (turn == null) return;
            if (_dispatcher.CheckAccess()) AddTurnVm(turn);
            else _dispatcher.BeginInvoke(new Action(() => AddTurnVm(turn)));
        }

        private void OnTurnTextUpdated(ChatTurn turn)
        {
            // Adds a bubble if the turn has none yet, otherwise updates its text, so streamed text
            // works whether or not TurnAdded came first.
            if (turn == null) return;
            if (_dispatcher.CheckAccess()) UpsertMessage(turn);
            else _dispatcher.BeginInvoke(new Action(() => UpsertMessage(turn)));
        }

        private void OnStatusChanged(ChatStatus status)
        {
            // The orchestrator may fire off the UI thread, so marshal.
            if (_dispatcher.CheckAccess()) UpdateStatusText(status);
            else _dispatcher.BeginInvoke(new Action(() => UpdateStatusText(status)));
        }

        private void OnUsageUpdated(int promptTotal, int completionTotal)
        {
            // Revit's API thread isn't guaranteed to be the WPF dispatcher, so marshal.
            if (_dispatcher.CheckAccess()) RecomputeCost(promptTotal, completionTotal);
            else _dispatcher.BeginInvoke(new Action(() => RecomputeCost(promptTotal, completionTotal)));
        }

        /// <summary>
        /// The dollar figure is stored before repricing, inside the same UI-thread call, so
        /// RecomputeCost prefers it over catalog prices.
        /// </summary>
        private void OnConversationDollarsUpdated(double dollars)
        {
            if (_dispatcher.CheckAccess())
            {
                _lastConversationDollars = dollars;
                RecomputeCost(_lastPromptTotal, _lastCompletionTotal);
            }
            else
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    _lastConversationDollars = dollars;
                    RecomputeCost(_lastPromptTotal, _lastCompletionTotal);
                }));
            }
        }

        /// <summary>
        /// Recompute the cost pill from current orchestrator state. Used by the
        /// ShowPricing / ShowTokenCount setting toggles so the label appears or
        /// disappears without waiting for the next provider response.
        /// </summary>
        public void RefreshCostDisplay()
        {
            if (_dispatcher.CheckAccess())
            {
                Apply();
            }
            else
            {
                _dispatcher.BeginInvoke(new Action(Apply));
            }
            // Local function shared by both branches; it reprices from the cached totals instead
            // of reading new ones.
            void Apply() => RecomputeCost(_lastPromptTotal, _lastCompletionTotal);
        }

        // Cost label reprices live against the active model; PilotChatWindow calls RefreshCostText on switch.
        private void RecomputeCost(int promptTotal, int completionTotal)
        {
            // Cached first, so even the early returns below leave current totals for later
            // reprices.
            _lastPromptTotal = promptTotal;
            _lastCompletionTotal = completionTotal;

            int totalTokens = promptTotal + completionTotal;
            // No tokens means no cost pill, whatever the settings; this is the state after Clear
            // or a new conversation until usage arrives.
            if (totalTokens == 0)
            {
                CostText = "";
                return;
            }

            var settings = PilotChatApp.Settings;
            // Stays null when settings are missing or the catalog has no matching model; a null
            // entry is treated as free tier below.
            ProviderCatalog.ModelEntry entry = null;
            if (settings != null)
            {
                entry = ProviderCatalog.FindModel(settings.ProviderId, settings.ModelId);
            }

            // Empty string hides the pill.
            bool showTokens  = settings?.ShowTokenCount ?? true;
            // Missing settings default both flags to true, so the pill shows tokens and pricing.
            bool showPricing = settings?.ShowPricing    ?? true;

            // With both flags off, both pills are cleared and the daily total is not read.
            if (!showTokens && !showPricing)
            {
                CostText = "";
                SpendingSummaryText = "";
                return;
            }

            // For example, 1500 tokens gives "1.5k tokens" and 850 gives "850 tokens".
            string tokensPart = FormatTokens(totalTokens);

            // Free-tier models bill at $0 — otherwise the pill shows fake dollars on a free key.
            if (entry == null || entry.BillsZeroOnFreeTier)
            {
                CostText = showPricing
                    ? (showTokens ? "Free tier · " + tokensPart : "Free tier")
                    : (showTokens ? tokensPart : "");
                RefreshSpendingSummary(settings?.ProviderId);
                return;
            }

            // Prefer the orchestrator's dollar figure once it has reported one; otherwise price from the catalog.
            double dollars = _lastConversationDollars >= 0
                ? _lastConversationDollars
                : promptTotal     * entry.PriceInputPerMillion  / 1000000.0
                + completionTotal * entry.PriceOutputPerMillion / 1000000.0;

            string costLabel;
            // Zero or below reads "Free tier", e.g. 0.004 reads "<$0.01", and larger amounts use
            // two decimals in the invariant culture, so 0.756 reads "$0.76" with a period on any
            // locale.
            if (dollars <= 0)
            {
                // A zero total reads better as "Free tier" than as "$0.00".
                costLabel = "Free tier";
            }
            else if (dollars < 0.01)
            {
                costLabel = "<$0.01";
            }
            else if (dollars < 1.0)
            {
                costLabel = "$" + dollars.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                costLabel = "$" + dollars.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Same visibility matrix as the free-tier branch, with the dollar label in place of
            // "Free tier".
            CostText = showPricing
                ? (showTokens ? costLabel + " · " + tokensPart : costLabel)
                : (showTokens ? tokensPart : "");
            // The daily total is re-read on every reprice, so it follows each usage update.
            RefreshSpendingSummary(settings?.ProviderId);
        }

        /// <summary>
        /// Refresh the "$X.XX today" label from the persisted SpendingTracker.
        /// Called by RecomputeCost on every usage update and by PilotChatWindow
        /// after switching providers so the label corresponds to the new one.
        /// Leaving the label empty is fine — better than displaying a stale or
        /// wrong provider total.
        /// </summary>
        public void RefreshSpendingSummary(string providerId)
        {
            // A blank provider or hidden pricing clears the label; the token-count flag plays no
            // part here.
            if (string.IsNullOrWhiteSpace(providerId)) { SpendingSummaryText = ""; return; }
            if (!(PilotChatApp.Settings?.ShowPricing ?? true)) { SpendingSummaryText = ""; return; }
            try
            {
                // Any exception from the tracker falls to the catch and clears the label.
                double today = SpendingTracker.Instance.GetToday(providerId);
                if (today <= 0) { SpendingSummaryText = ""; return; }
                // sub-cent amounts collapse so the label doesn't read "$0.00 today" while real charges accumulate invisibly.
                string todayPart = FormatUsd(today) + " today";
                SpendingSummaryText = todayPart;
            }
            catch { SpendingSummaryText = ""; }

            string FormatUsd(double v)
            {
                // For example, 0.004 gives "<$0.01 today" and 2.5 gives "$2.50 today".
                if (v < 0.01) return "<$0.01";
                return "$" + v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static string FormatTokens(int total)
        {
            // For example, 999 gives "999 tokens", 1000 gives "1.0k tokens", and 12345 gives
            // "12.3k tokens".
            if (total < 1000) return total.ToString() + " tokens";
            double k = total / 1000.0;
            return k.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "k tokens";
        }

        private void UpdateStatusText(ChatStatus status)
        {
            _lastStatus = status;
            // Any status without a case here still updates _lastStatus but leaves StatusText and
            // IsBusy unchanged.
            switch (status)
            {
                case ChatStatus.Idle:             StatusText = "Ready";               IsBusy = false; break;
                case ChatStatus.Sending:          StatusText = "Thinking…";           IsBusy = true;  break;
                case ChatStatus.AwaitingApproval: StatusText = "Waiting for approval…"; IsBusy = true;  break;
                case ChatStatus.ToolRunning:      StatusText = "Running tool…";       IsBusy = true;  break;
            }
        }

        private void OnThinkingTextUpdated(string tail)
        {
            if (_dispatcher.CheckAccess()) ApplyThinkingHeader(tail);
            else _dispatcher.BeginInvoke(new Action(() => ApplyThinkingHeader(tail)));
        }

        private void ApplyThinkingHeader(string tail)
        {
            // Re-check lastStatus — a queued update can outlive status transitions.
            if (_lastStatus != ChatStatus.Sending) return;
            // For example, a tail of "planning" gives "Thinking… planning", and an empty tail
            // gives "Thinking…".
            StatusText = string.IsNullOrEmpty(tail) ? "Thinking…" : "Thinking… " + tail;
        }

        private void OnRunningToolChanged(string toolName)
        {
            if (_dispatcher.CheckAccess()) ApplyToolHeader(toolName);
            else _dispatcher.BeginInvoke(new Action(() => ApplyToolHeader(toolName)));
        }

        private void ApplyToolHeader(string toolName)
        {
            // An empty name means no tool is running: the name is cleared and the timer stopped,
            // and StatusText changes only on the next status update.
            if (string.IsNullOrEmpty(toolName))
            {
                StopToolTicker();
                return;
            }
            _runningTool = toolName;
            // The start time resets on every call, so a new tool restarts the elapsed count.
            _toolStartedUtc = DateTime.UtcNow;
            RenderToolStatus();

            if (_toolTicker == null)
            {
                // Bound to the view model's dispatcher, so Tick runs on the UI thread.
                _toolTicker = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _toolTicker.Tick += delegate { RenderToolStatus(); };
            }
            _toolTicker.Start();
        }

        private void RenderToolStatus()
        {
            // The timer keeps ticking after the status moves on, but nothing is written until the
            // status returns to ToolRunning or StopToolTicker runs.
            if (_lastStatus != ChatStatus.ToolRunning) return;
            if (string.IsNullOrEmpty(_runningTool)) return;
            int seconds = (int)(DateTime.UtcNow - _toolStartedUtc).TotalSeconds;
            // The cast truncates, so 1.9 s still shows "Running search…", while 5 s shows "Running
            // search… 5s".
            StatusText = seconds < 2
                ? "Running " + _runningTool + "…"
                : "Running " + _runningTool + "… " + seconds.ToString() + "s";
        }

        private void StopToolTicker()
        {
            _runningTool = null;
            try { _toolTicker?.Stop(); } catch { }
        }

        // ---------------------------------------------------------------
        // Commands
        // ---------------------------------------------------------------

        private async void Send()
        {
            // Guards Execute calls made without a fresh CanExecute check.
            if (!CanSend) return;

            // The draft is trimmed and cleared before the await, so the box empties at once; the
            // text may be empty when only attachments are sent.
            string text = (InputText ?? "").Trim();
            InputText = "";

            // Drain pending attachments on the UI thread before sending.
            List<LlmAttachment> attachments = null;
            // A throwing consumer is ignored, and the send goes ahead with null attachments.
            try { attachments = AttachmentsConsumer?.Invoke(); } catch { }

            // New CTS per send so a stale cancel from an earlier turn doesn't pre-cancel this one.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the catch can add to Messages
                // directly.
                await _orchestrator.SendUserMessageAsync(text, attachments, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The error bubble is not in _turnToVm, so later turn updates never touch it.
                Messages.Add(ChatMessageViewModel.System("Error: " + ex.Message));
            }
        }

        private void Stop()
        {
            // Only signals the token; IsBusy stays true until an Idle status arrives or a reset
            // path runs.
            try { _cts?.Cancel(); } catch { }
        }

        private void Clear()
        {
            // The orchestrator is cleared before the view state; SpendingSummaryText is left as
            // is.
            _orchestrator.Clear();
            Messages.Clear();
            _turnToVm.Clear();
            UpdateStatusText(ChatStatus.Idle);
            CostText = "";
        }

        /// <summary>
        /// Replace the current conversation with one loaded from disk.
        /// </summary>
        public void LoadConversation(Conversation conversation)
        {
            // A null conversation is ignored and the current one stays.
            if (conversation == null) return;
            // This method adds no bubbles itself, so the loaded turns can only appear through
            // TurnAdded or TurnTextUpdated events.
            Messages.Clear();
            _turnToVm.Clear();
            _orchestrator.LoadConversation(conversation);
            UpdateStatusText(ChatStatus.Idle);
            CostText = "";
        }

        /// <summary>
        /// Start a fresh conversation that remembers which project it belongs to.
        /// Called by the window when a project's "Start with project" button fires.
        /// </summary>
        public void StartNewConversationInProject(string projectId)
        {
            // Same reset as Clear, but the orchestrator starts a conversation tied to the given
            // project.
            _orchestrator.StartNewConversationInProject(projectId);
            Messages.Clear();
            _turnToVm.Clear();
            UpdateStatusText(ChatStatus.Idle);
            CostText = "";
        }

        public void StartNewConversation()
        {
            _orchestrator.StartNewConversation();
            Messages.Clear();
            _turnToVm.Clear();
            UpdateStatusText(ChatStatus.Idle);
            CostText = "";
        }

        // ---------------------------------------------------------------
        // Internals
        // ---------------------------------------------------------------

        private void UpsertMessage(ChatTurn turn)
        {
            ChatMessageViewModel existing;
            if (_turnToVm.TryGetValue(turn, out existing))
            {
                // Only Text changes on an existing bubble; kind, tool fields, timestamp and
                // attachments keep their values from creation.
                existing.Text = turn.Text;
                return;
            }
            var vm = ChatMessageViewModel.From(turn);
            // Hidden turns get no map entry, so each later update retries From; an assistant turn
            // that starts blank gets its bubble once text arrives.
            if (vm == null) return; // hidden turn
            _turnToVm[turn] = vm;
            Messages.Add(vm);
        }

        private void AddTurnVm(ChatTurn turn)
        {
            // Creates the bubble for a newly added turn; hidden turns are skipped as in
            // UpsertMessage.
            var vm = ChatMessageViewModel.From(turn);
            if (vm == null) return; // hidden turn
            _turnToVm[turn] = vm;
            Messages.Add(vm);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers in this class pass the property name explicitly, so the CallerMemberName default
        /// is not used here.
        /// </summary>
        private void Raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One bubble per visible turn, or one local system notice. Every field except Text is set once
    /// in an initializer, and only Text raises change notification.
    /// </summary>
    internal sealed class ChatMessageViewModel : INotifyPropertyChanged
    {
        public ChatTurnKind Kind { get; private set; }
        private string _text;

        public string Text
        {
            get { return _text; }
            set
            {
                if (_text == value) return;
                _text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            }
        }

        public string ToolName { get; private set; }
        public string ToolSummary { get; private set; }
        public string ToolJson { get; private set; }
        public bool ToolIsError { get; private set; }
        public string Timestamp { get; private set; }
        public ChatTurn UnderlyingTurn { get; private set; }

        // User turns can carry image/file attachments.
        public List<AttachmentChipVm> Attachments { get; private set; }

        public System.Windows.Visibility AttachmentsVisibility
        {
            get
            {
                // Collapsed when there is no attachment list or it is empty.
                return Attachments == null || Attachments.Count <= 0
                    ? global::System.Windows.Visibility.Collapsed
                    : global::System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility TextVisibility
        {
            get
            {
                return !string.IsNullOrEmpty(Text)
                    ? global::System.Windows.Visibility.Visible
                    : global::System.Windows.Visibility.Collapsed;
            }
        }

        public bool IsUser { get { return Kind == ChatTurnKind.User; } }
        public bool IsAssistant { get { return Kind == ChatTurnKind.Assistant; } }
        public bool IsToolResult { get { return Kind == ChatTurnKind.ToolResult; } }

        public bool IsMemoryNotice
        {
            get
            {
                // Only system bubbles built from a turn can qualify, since the System factory sets
                // no ToolName.
                return Kind == ChatTurnKind.System &&
                       string.Equals(ToolName, "remember", StringComparison.Ordinal);
            }
        }
        public bool IsSystem { get { return Kind == ChatTurnKind.System; } }

        /// <summary>
        /// True when the turn is an execute_revit_code tool result.
        /// </summary>
        public bool IsCodeExecution
        {
            get
            {
                return IsToolResult &&
                       !string.IsNullOrEmpty(ToolName) &&
                       string.Equals(ToolName, "execute_revit_code", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Alignment: user right, assistant/system left.
        public System.Windows.HorizontalAlignment BubbleAlignment { get { return IsUser ? global::System.Windows.HorizontalAlignment.Right : global::System.Windows.HorizontalAlignment.Left; } }

        public System.Windows.Media.Brush BubbleBackground
        {
            get
            {
                // Each read returns a new brush. The kind picks the colour, tool results split
                // further on the error flag, and everything else, including assistant bubbles,
                // gets the last colour.
                if (IsUser)        return new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0x00, 0x7A, 0xCC));
                if (IsSystem)      return new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0xFE, 0xF3, 0xC7));
                if (IsToolResult)  return ToolIsError
                    ? new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2))
                    : new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0xEE, 0xF5, 0xFF));
                return new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0xF3, 0xF4, 0xF6));
            }
        }

        public System.Windows.Media.Brush BubbleForeground
        {
            get
            {
                if (IsUser) return global::System.Windows.Media.Brushes.White;
                return new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0x11, 0x18, 0x27));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static ChatMessageViewModel From(ChatTurn turn)
        {
            // Rules in order: null and tool-result turns give no bubble, blank assistant turns
            // give none, and any other turn gets one.
            if (turn == null) return null;

            // Tool-result turns are not rendered.
            if (turn.Kind == ChatTurnKind.ToolResult)
            {
                return null;
            }

            // Hide empty assistant turns the model emits when answering purely via tool calls.
            if (turn.Kind == ChatTurnKind.Assistant && string.IsNullOrWhiteSpace(turn.Text))
            {
                return null;
            }

            // Only user turns with a non-empty attachment list get one; chips that
            // AttachmentChipVm.From rejects are dropped, so the list can end up empty and then
            // collapses.
            var attachments = turn.Kind == ChatTurnKind.User && turn.Attachments != null && turn.Attachments.Count > 0
                ? new List<AttachmentChipVm>(turn.Attachments.Count)
                : null;
            if (attachments != null)
            {
                foreach (var att in turn.Attachments)
                {
                    var chip = AttachmentChipVm.From(att);
                    if (chip != null) attachments.Add(chip);
                }
            }

            // Text passes through InsertSoftBreaks, and the timestamp is formatted as 24-hour
            // "HH:mm".
            return new ChatMessageViewModel
            {
                Kind = turn.Kind,
                Text = InsertSoftBreaks(turn.Text),
                ToolName = turn.ToolName,
                ToolSummary = turn.ToolDisplaySummary,
                ToolJson = turn.ToolDisplayJson,
                ToolIsError = turn.ToolIsError,
                Timestamp = turn.Timestamp.ToString("HH:mm"),
                UnderlyingTurn = turn,
                Attachments = attachments,
            };
        }

        /// <summary>
        /// Insert U+200B (zero-width space) after path / identifier separators so
        /// WPF TextBlock (TextTrimming=None) can break inside long tokens like
        /// "port-scan-53107.log" instead of overflowing the bubble. No-op for
        /// short text.
        /// </summary>
        private static string InsertSoftBreaks(string text)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            const char ZeroWidthSpace = (char)0x200B;
            var sb = new System.Text.StringBuilder(text.Length + 16);
            foreach (char c in text)
            {
                sb.Append(c);
                // For example, "a-b.log" becomes "a-", a zero-width space, "b.", another
                // zero-width space, then "log"; the visible text is unchanged.
                if (c == '-' || c == '_' || c == '.' || c == '/' || c == '\\' || c == ':')
                {
                    sb.Append(ZeroWidthSpace);
                }
            }
            return sb.ToString();
        }

        public static ChatMessageViewModel System(string message)
        {
            // The message gets no soft breaks, tool fields or UnderlyingTurn, and its timestamp
            // uses local time at creation.
            return new ChatMessageViewModel
            {
                Kind = ChatTurnKind.System,
                Text = message,
                Timestamp = DateTime.Now.ToString("HH:mm"),
            };
        }
    }
}
