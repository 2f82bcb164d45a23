namespace PelveRio.PilotChat.Chat
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using PelveRio.AIConnector.Core;
    using PelveRio.PilotChat.Llm;
    using Newtonsoft.Json.Linq;

    /// <summary>
    ///   State machine that drives a chat turn end-to-end:
    ///   <list type="number">
    ///     <item>Append the user's message to history.</item>
    ///     <item>Enter the function-calling loop:
    ///       (a) build an LLM request via RevitApiBridge,
    ///       (b) send it to the LLM,
    ///       (c) if the LLM emits functionCalls, dispatch them,
    ///           feed results back, repeat from (a);
    ///       (d) if the LLM returns text, keep it as the Assistant turn,
    ///           exit.</item>
    ///   </list>
    ///   The display layer subscribes to events and re-renders as
    ///   each turn comes in.
    ///
    ///   Safety rails:
    ///   <list type="bullet">
    ///     <item>Iteration cap (MaxIterations) bounds runaway tool
    ///           loops.</item>
    ///     <item>Cancellation propagates from the caller so the
    ///           user can interrupt a slow chain.</item>
    ///   </list>
    /// </summary>
    internal sealed class ChatOrchestrator
    {
        /// <summary>Fallback client source used when the provider-aware factory yields nothing.</summary>
        private readonly Func<ILlmClient> _clientFactory;
        private readonly ToolDispatcher _dispatcher;

        /// <summary>
        ///   Iteration cap. Each iteration is one round-trip to the
        ///   LLM. Words-only answers exit immediately. 25 lets a
        ///   handful of tools chain comfortably; the cap exists to
        ///   stop a runaway loop that keeps requesting tools without
        ///   converging.
        /// </summary>
        private const int MaxIterations = 25;

        private const string ExecuteRevitCodeToolName = "execute_revit_code";

        private const int MaxContinuationsPerUserTurn = 2;

        private const int SuggestSaveAfterUses = 3;

        private int _continuationsThisUserTurn;

        private string _currentUserText;

        public ConversationHistory History { get; }

        public Conversation CurrentConversation { get; private set; }

        /// <summary>Raised on the calling thread (could be background — UI handlers must marshal).</summary>
        public event Action<ChatTurn> TurnAdded;

        public event Action<ChatStatus> StatusChanged;

        /// <summary>
        ///   Fires with the tool name when a tool starts dispatching
        ///   and with <c>null</c> when it stops (regardless of
        ///   success).
        /// </summary>
        public event Action<string> RunningToolChanged;

        /// <summary>
        ///   Raised as the assistant's streamed text accumulates, with the
        ///   live turn. Lets the chat view paint the answer as it arrives
        ///   instead of waiting for the whole reply.
        /// </summary>
        public event Action<ChatTurn> TurnTextUpdated;

        /// <summary>
        ///   Raised as a thinking model streams its internal reasoning
        ///   (fires only for thinking parts — the final answer text
        ///   appears on <see cref="TurnTextUpdated"/>).
        ///   Payload is the latest trailing fragment, already squashed
        ///   to a single line so a status strip can show it as a
        ///   scrolling ticker; null clears it when an answer starts.
        /// </summary>
        public event Action<string> ThinkingTextUpdated;

        private readonly System.Text.StringBuilder _thinkingTail = new System.Text.StringBuilder();
        private long _lastThinkingRaiseTicks;

        /// <summary>
        ///   Appends a thinking fragment to the ~160-char trailing window
        ///   and raises <see cref="ThinkingTextUpdated"/>, throttled to
        ///   one raise per 250 ms.
        /// </summary>
        private void RaiseThinkingTail(string fragment)
        {
            try
            {
                string tailSnapshot = null;
                // Stream callbacks can come from several threads, so the buffer and the timestamp
                // change under one lock. The event is raised outside the lock on a snapshot, so a
                // slow subscriber never holds it.
                lock (_thinkingTail)
                {
                    _thinkingTail.Append(fragment);
                    // Only the last 160 characters are kept. After 500 characters of reasoning,
                    // the first 340 are dropped.
                    if (_thinkingTail.Length > 160)
                        _thinkingTail.Remove(0, _thinkingTail.Length - 160);

                    // DateTime ticks are 100 ns, so 2,500,000 ticks is 250 ms. A fragment that
                    // arrives inside that window is still appended to the tail, just not raised
                    // yet.
                    long now = System.DateTime.UtcNow.Ticks;
                    if (now - _lastThinkingRaiseTicks < 2_500_000) // 250ms
                        return;
                    _lastThinkingRaiseTicks = now;
                    tailSnapshot = _thinkingTail.ToString();
                }

                // Line breaks become spaces so the ticker stays on one line. A fragment that is
                // only whitespace raises nothing.
                tailSnapshot = tailSnapshot
                    .Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (tailSnapshot.Length == 0) return;
                ThinkingTextUpdated?.Invoke(tailSnapshot);
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"ThinkingTextUpdated raise failed: {ex.Message}");
            }
        }

        private void ResetThinkingTail()
        {
            try
            {
                lock (_thinkingTail)
                {
                    // When there is nothing to clear, no null is raised, so every text chunk does
                    // not spam subscribers with clears.
                    if (_thinkingTail.Length == 0 && _lastThinkingRaiseTicks == 0)
                        return;
                    _thinkingTail.Length = 0;
                    // Zeroing the timestamp lets the first fragment of the next thinking burst
                    // show at once instead of waiting for the throttle.
                    _lastThinkingRaiseTicks = 0;
                }
                ThinkingTextUpdated?.Invoke(null);
            }
            catch { }
        }

        /// <summary>
        ///   Fires after each LLM round-trip with the updated
        ///   conversation totals (prompt + completion). The chat window
        ///   subscribes to populate the token chip.
        /// </summary>
        public event Action<int, int> UsageUpdated;

        /// <summary>
        ///   Fires after each LLM round-trip with the conversation's
        ///   running dollar cost. Lets the chat window update the
        ///   cost chip without polling.
        /// </summary>
        public event Action<double> ConversationDollarsUpdated;

        /// <summary>
        ///   Fires once after we generate an auto-summary title for the
        ///   conversation from the first user message and the first
        ///   assistant reply. The window subscribes so it can refresh
        ///   its title bar without tight coupling.
        /// </summary>
        public event Action<Conversation> ConversationTitleUpdated;

        /// <summary>
        ///   Fires at the end of every SendUserMessageAsync that reached
        ///   the model call, regardless of outcome. The window subscribes
        ///   as a belt-and-braces way to re-enable the Send button if the
        ///   normal StatusChanged → Idle path doesn't reach it.
        ///   Idempotent — re-enabling an already-enabled button is a no-op.
        /// </summary>
        public event Action ResponseCompleted;

        public int TotalPromptTokens { get; private set; }

        public int TotalCompletionTokens { get; private set; }

        public double TotalConversationDollars { get; private set; }

        /// <summary>
        ///   Code-execution approval gate. Set by the window host —
        ///   the orchestrator stays UI-free and just calls this
        ///   delegate when a code tool is dispatched. Returns the
        ///   user's verdict.
        /// </summary>
        public Func<JObject, Task<bool>> CodeExecutionApprover { get; set; }

        /// <summary>
        ///   Set once the user approved a code call in the current user
        ///   turn; later code calls in the same turn then run without
        ///   asking again. Reset on every new user message.
        /// </summary>
        private bool _codeApprovedThisUserTurn;

        /// <summary>
        ///   True after we've already surfaced "primary model failed, the
        ///   fallback is carrying this turn" for the current user question.
        ///   The client falls back per-HTTP-call, so a multi-iteration tool
        ///   chain could otherwise repeat the same note on every iteration.
        ///   One note per user turn.
        /// </summary>
        private bool _fallbackNotedThisUserTurn;

        private readonly HashSet<string> _suggestedSaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ChatOrchestrator(Func<ILlmClient> clientFactory)
        {
            this._clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            this._dispatcher = new ToolDispatcher();
            this.History = new ConversationHistory();
            this.CurrentConversation = Conversation.CreateNew();
        }

        /// <summary>Provider override, restored from a loaded conversation. Null = ship package defaults.</summary>
        public string PreferredProviderId { get; private set; }

        /// <summary>Model override, restored from a loaded conversation. Null = ship package defaults.</summary>
        public string PreferredModelId { get; private set; }

        /// <summary>Clears overrides; next send uses ship defaults.</summary>
        public void ClearModelPreference()
        {
            this.PreferredProviderId = null;
            this.PreferredModelId = null;
        }

        /// <summary>
        ///   Offers the memory tool to the model for this request.
        ///   Memories are saved against the conversation's project.
        ///   Only exposed when auto-memory is on; offering it to a model
        ///   with the feature off would only ever produce refusals.
        /// </summary>
        private void AttachMemoryTool(LlmRequest request)
        {
            try
            {
                if (request == null) return;
                // When settings are absent the tool is still offered, because the default is true.
                if (!(PilotChatApp.Settings?.AutoMemoryEnabled ?? true)) return;
                if (request.Tools == null) request.Tools = new List<LlmTool>();

                // Don't offer it twice if an earlier branch already did.
                foreach (var t in request.Tools)
                    if (MemoryTool.IsMemoryTool(t?.Name)) return;

                // This runs after every request build, and the request is fresh each iteration, so
                // the descriptor is added once per round-trip.
                request.Tools.Add(MemoryTool.Describe());
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachMemoryTool: {ex.Message}");
            }
        }

        private int _memoryWritesThisConversation;

        /// <summary>
        ///   Runs the model's memory call and shapes it for the
        ///   dispatcher. The write cap is per conversation (three
        ///   memories), so the store grows at a bounded rate.
        /// </summary>
        private PelveRio.PilotChat.Llm.ToolDispatcher.DispatchResult HandleMemoryCall(
            PelveRio.PilotChat.Llm.LlmFunctionCall call)
        {
            // The cap is three successful memory writes per conversation. It is reset by
            // StartNewConversation and LoadConversation, not by each user message.
            if (_memoryWritesThisConversation >= 3)
                return MemoryTool.CapReached();

            // Missing arguments are passed as an empty object, so the memory tool decides what to
            // do with an empty call.
            var result = MemoryTool.Handle(
                call?.Args ?? new Newtonsoft.Json.Linq.JObject(),
                this.CurrentConversation?.ProjectId,
                out bool remembered);

            if (remembered)
            {
                // Only a write the tool reports as remembered uses up the cap and shows a system
                // line. Rejected calls cost nothing.
                _memoryWritesThisConversation++;

                // Surface the "Remembered …" line so the user sees what
                // was stored.
                var turn = new ChatTurn
                {
                    Kind = ChatTurnKind.System,
                    Text = result.DisplaySummary,
                    ToolName = "remember",
                };
                AppendTurn(turn);
            }

            return result;
        }

        /// <summary>
        ///   Starts a new conversation. Clears the LLM and UI history
        ///   and resets the auto-save target so the next first-message
        ///   creates a fresh file instead of overwriting the previous
        ///   one.
        /// </summary>
        public void StartNewConversation()
        {
            this.History.Clear();
            this.CurrentConversation = Conversation.CreateNew();
            this.ClearModelPreference();
            // The memory cap is per conversation, so it restarts here. Code approval and
            // continuation counters reset per message instead.
            _memoryWritesThisConversation = 0;
            this.ResetUsage();
        }

        /// <summary>
        ///   New conversation filed inside a project. Sets the project at
        ///   creation instead of patching the conversation up afterwards.
        /// </summary>
        public void StartNewConversationInProject(string projectId)
        {
            this.StartNewConversation();
            // The project is set after StartNewConversation has created the fresh conversation. A
            // null or empty id leaves it unfiled.
            if (this.CurrentConversation != null
                && !string.IsNullOrEmpty(projectId))
                this.CurrentConversation.ProjectId = projectId;
        }

        /// <summary>
        ///   Replaces the in-flight conversation with the given one and
        ///   re-pumps its turns through the TurnAdded event so any
        ///   subscriber rebuilds the visual list. The conversation
        ///   object is assumed complete (loaded from disk).
        /// </summary>
        public void LoadConversation(Conversation conversation)
        {
            if (conversation == null) throw new ArgumentNullException(nameof(conversation));
            this.CurrentConversation = conversation;
            _memoryWritesThisConversation = 0;

            // Restore the model the conversation was started with so it
            // resumes on its own model. Older conversations predate this
            // and reopen on the ship default.
            if (!string.IsNullOrEmpty(conversation.ProviderId)
                && !string.IsNullOrEmpty(conversation.ModelId))
            {
                this.PreferredProviderId = conversation.ProviderId;
                this.PreferredModelId = conversation.ModelId;
            }
            else
            {
                this.ClearModelPreference();
            }
            this.History.Clear();
            this.ResetUsage();
            if (conversation.Turns == null) return;
            foreach (var turn in conversation.Turns)
            {
                if (turn == null) continue;
                // Re-adopt each user-attached file into the attachment store
                // so the reloaded conversation can still reach it.
                if (turn.Kind == ChatTurnKind.User && turn.Attachments != null)
                {
                    // Only User turns have their attachments re-adopted. Image attachments on tool
                    // result turns are not reloaded here.
                    foreach (var att in turn.Attachments)
                        AttachmentStore.ReloadBytes(conversation.Id, att);
                }
                // Turns go straight to History, not through AppendTurn, so they are not added to
                // CurrentConversation a second time. That conversation already holds them.
                this.History.Add(turn);
                // Subscriber (chat view) listens for this to rebuild
                // its message column. Wrap in try/catch so a misbehaving
                // subscriber can't stop the rest of the turns from
                // loading.
                try { this.TurnAdded?.Invoke(turn); }
                catch (Exception ex)
                {
                    PilotLog.Warn($"TurnAdded handler threw during load: {ex.Message}");
                }
            }
        }

        /// <summary>
        ///   Zero out token + cost counters and notify subscribers so
        ///   the chips reset to their idle placeholders. Called from
        ///   StartNewConversation and LoadConversation.
        /// </summary>
        private void ResetUsage()
        {
            this.TotalPromptTokens = 0;
            this.TotalCompletionTokens = 0;
            this.TotalConversationDollars = 0;
            try { this.UsageUpdated?.Invoke(0, 0); }
            catch (Exception ex) { PilotLog.Warn($"UsageUpdated handler threw on reset: {ex.Message}"); }
            try { this.ConversationDollarsUpdated?.Invoke(0); }
            catch (Exception ex) { PilotLog.Warn($"ConversationDollarsUpdated handler threw on reset: {ex.Message}"); }
        }

        /// <summary>
        ///   Sends a plain-text user message and runs the function-calling
        ///   loop to completion.
        /// </summary>
        /// <param name="text">User's raw message. Trimmed before send.</param>
        /// <param name="ct">Cancels in-flight LLM/tool calls.</param>
        public Task<bool> SendUserMessageAsync(string text, CancellationToken ct)
        {
            return this.SendUserMessageAsync(text, attachments: null, ct);
        }

        /// <summary>
        ///   Sends a user message plus optional multimodal attachments
        ///   (images or PDFs) and runs the function-calling loop to
        ///   completion. Plain-text turns use the no-attachments overload.
        ///   An empty-text message is allowed when attachments are present —
        ///   "describe this image" tasks are a common case.
        /// </summary>
        public async Task<bool> SendUserMessageAsync(
            string text, IList<LlmAttachment> attachments, CancellationToken ct)
        {
            bool hasAttachments = attachments != null && attachments.Count > 0;
            if (string.IsNullOrWhiteSpace(text) && !hasAttachments) return false;

            // The product is licence-gated: with no active licence a turn
            // would spin a useless "AI is thinking" until it timed out. Fail
            // immediately with a clear, actionable message instead.
            if (!await LicenseAllowsTurnAsync().ConfigureAwait(true))
            {
                this.AppendSystemError(
                    "Pilot Chat needs an active VELMETIX Tools licence. Activate from the VELMETIX Tools ribbon, then send again.");
                PilotLog.Info("ChatOrchestrator: turn blocked — no active licence.");
                return false;
            }

            // Fresh user turn → approval gate fires on the first
            // execute_revit_code call so the user approves with eyes
            // open. Subsequent code calls in the same user-initiated
            // chain run automatically until SendUserMessageAsync is
            // called again.
            this._codeApprovedThisUserTurn = false;
            _fallbackNotedThisUserTurn = false;
            _continuationsThisUserTurn = 0;

            var userText = (text ?? "").Trim();
            _currentUserText = userText;

            // Tell the learned-recipe store a new user turn began, so any
            // execute_revit_code call below is attributed to it.
            try { PelveRio.PilotChat.Config.LearnedRecipeStore.Instance.BeginUserTurn(); } catch { }

            // Profanity guard: short-circuit before the LLM ever sees
            // the message. The user's message is shown together with a
            // refusal system turn; re-typing a clean version of the
            // request continues naturally.
            var (willRefuse, matchedToken) = ProfanityFilter.Check(userText);
            // A refused message is shown but never sent. Recipes, quick-prompt tracking and
            // telemetry for message_sent are all skipped.
            if (willRefuse)
            {
                this.AppendTurn(new ChatTurn { Kind = ChatTurnKind.User, Text = userText });
                this.AppendSystemError(ProfanityFilter.RefusalMessage(userText));
                PilotLog.Info($"ChatOrchestrator: blocked profane token '{matchedToken}'.");
                return false;
            }

            // Persist each attachment before appending the turn, so the
            // saved conversation refers to stored files.
            List<LlmAttachment> persisted = null;
            if (hasAttachments)
            {
                // COPY before persisting: the chat view keeps rendering
                // from its own list.
                persisted = new List<LlmAttachment>(attachments);
                string chatId = this.CurrentConversation?.Id;
                // A null conversation id is passed through as it stands when there is no current
                // conversation.
                foreach (var att in persisted) AttachmentStore.PersistAttachment(chatId, att);
            }
            this.AppendTurn(new ChatTurn
            {
                Kind        = ChatTurnKind.User,
                Text        = userText,
                Attachments = persisted,
            });

            // Retrieved recipes ride as ANOTHER user turn, placed after the
            // real user turn so the model reads the actual question first
            // and the prior work second.
            AttachLearnedRecipes(userText);

            // Quick-prompt match surfacing. If this exact message has been
            // sent before, raise a nudge so the user knows a one-click
            // shortcut exists. NEVER auto-pick — the user may have
            // repeated the phrase deliberately. Failures here are
            // logged; the send proceeds either way.
            try
            {
                PelveRio.PilotChat.Config.QuickPromptStore.Instance.RecordRecent(userText);
                this.MaybeSuggestSaveAsQuickPrompt(userText);
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"QuickPrompt recent-tracking failed: {ex.Message}");
            }

            // Telemetry: message-sent. Length only — the message content
            // never appears in the payload.
            PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                "message_sent",
                ("provider", PilotChatApp.Settings?.ProviderId ?? "unset"),
                ("model", PilotChatApp.Settings?.ModelId ?? "unset"),
                ("messageLength", (text ?? "").Length));

            ILlmClient client;
            try
            {
                // Provider-aware factory: builds a client from the
                // preferred provider + model.
                client = PelveRio.PilotChat.Llm.LlmClientFactory.Create(this.PreferredProviderId, this.PreferredModelId);
                // The provider-aware factory is tried first and the constructor's factory only
                // when it returns null. A throw from either ends the send with a start-up error.
                if (client == null)
                {
                    // Fall back to the window's own factory.
                    client = _clientFactory();
                }
                if (client == null)
                {
                    this.AppendSystemError("No API key configured for the selected provider. Open Settings and add one.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.AppendSystemError("Pilot Chat could not start: " + ex.Message);
                return false;
            }

            // Stamp the current conversation with the model we're
            // actually using.
            try
            {
                // The conversation is stamped with the client actually built, which can differ
                // from the stored preference when the fallback factory was used.
                if (this.CurrentConversation != null)
                {
                    this.CurrentConversation.ProviderId = client.ProviderId;
                    this.CurrentConversation.ModelId = client.ModelId;
                }
            }
            catch { }

            try
            {
                this.RaiseStatus(ChatStatus.Sending);
                // From here on the thread-pool continuation applies, so later events, including
                // the finally block's Idle, can fire off the caller's thread.
                bool ok = await this.RunFunctionCallingLoopAsync(client, ct).ConfigureAwait(false);

                // Summary title from the first user message once an
                // assistant reply exists. Fire-and-forget; the UI swap
                // happens via ConversationTitleUpdated when the title
                // lands. Safe to call every turn — the method bails early
                // once a title is set.
                if (ok)
                {
                    // The client and conversation are captured before the fire-and-forget call, so
                    // a conversation switched or cleared afterwards does not receive the title.
                    var captureClient = client;
                    var captureConv = this.CurrentConversation;
                    // The title task is deliberately not awaited. It catches its own exceptions,
                    // and its 20-second timeout is separate from the user's cancellation token.
                    _ = this.GenerateTitleIfNeededAsync(captureClient, captureConv);
                }

                return ok;
            }
            catch (OperationCanceledException)
            {
                // Remove the pre-placed empty Assistant placeholder so a
                // stale empty turn doesn't sit at the tail.
                RemoveOrphanIncompleteAssistantTurn();
                this.AppendSystemError("Cancelled.");
                return false;
            }
            catch (LlmApiException ex)
            {
                // Surface the API message directly — it's already user-safe.
                RemoveOrphanIncompleteAssistantTurn();
                this.AppendSystemError(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Anything else is a bug worth logging with context. Show
                // a condensed message to the user; the full stack lands
                // in Pilot's log file.
                RemoveOrphanIncompleteAssistantTurn();
                PilotLog.Error("ChatOrchestrator unexpected failure.", ex);
                this.AppendSystemError("Unexpected error: " + ex.Message);
                return false;
            }
            finally
            {
                // Idle and ResponseCompleted fire here on every exit that reached the model call.
                // The early returns above, before the try, do not raise them.
                this.RaiseStatus(ChatStatus.Idle);
                // Unconditional belt-and-braces fire — see ResponseCompleted's
                // declaration. Subscriber is idempotent.
                try { this.ResponseCompleted?.Invoke(); } catch { }
            }
        }

        /// <summary>
        ///   Wipes history and starts a fresh conversation.
        /// </summary>
        public void Clear()
        {
            this.StartNewConversation();
        }

        /// <summary>
        ///   The core loop. Each iteration:
        ///   1. Build a request with the current History contents + the
        ///      Revit-side system prompt parts.
        ///   2. Send to the LLM.
        ///   3. Branch on response shape.
        ///
        ///   Safety caps:
        ///   - MaxIterations bounds runaway tool loops.
        ///   - Each iteration's token usage is added to the totals.
        ///   - Cancellation token propagates from the UI.
        /// </summary>
        private async Task<bool> RunFunctionCallingLoopAsync(ILlmClient client, CancellationToken ct)
        {
            int iteration = 0;
            while (iteration < MaxIterations)
            {
                // Cancellation is checked at the top of every iteration, after each streamed call
                // and before each tool call. A cancel is therefore noticed between tool dispatches
                // as well as during the model call.
                ct.ThrowIfCancellationRequested();

                var request = await this.BuildRequestOnUiThreadAsync(ct).ConfigureAwait(false);

                // Continuation budget: if this iteration is a continuation of a
                // truncated reply, give it more output headroom so it can
                // actually finish. The provider's ceiling still applies.
                this.ApplyContinuationBudget(request);
                this.AttachMemoryTool(request);

                // Token-budget diagnostics, tagged [TOKEN-AUDIT] so the log
                // is greppable.
                LogTokenAudit(request);

                this.RaiseStatus(ChatStatus.Sending);

                ILlmClient evClient = client;
                // Pre-place a single empty Assistant turn. Streaming chunks
                // fill it as tokens arrive; if the call completes with
                // function calls, the same turn carries them and a separate
                // tool-result turn is appended after each dispatch.
                var assistantTurn = new ChatTurn
                {
                    Kind = ChatTurnKind.Assistant,
                    Text = "",
                };
                // The empty turn is added before the call so streaming has a bubble to fill. Any
                // exception from here up to the reply is cleaned up by
                // RemoveOrphanIncompleteAssistantTurn in the caller.
                this.AppendTurn(assistantTurn);

                // Per-iteration streaming buffer, locked in case chunks
                // arrive on concurrent threads.
                var textBuf = new StringBuilder();
                var textBufLock = new object();
                // InlineProgress runs this handler on whatever thread the client reports from.
                // Because the buffer and the turn text are touched from there, the append and the
                // snapshot share one lock.
                var progress = new InlineProgress<LlmStreamEvent>(ev =>
                {
                    if (ev == null) return;
                    if (ev.Kind == LlmStreamEventKind.TextDelta
                        && !string.IsNullOrEmpty(ev.TextDelta))
                    {
                        // The first answer chunk clears the thinking ticker, so reasoning text
                        // never sits beside the visible answer.
                        ResetThinkingTail();
                        string snapshot;
                        lock (textBufLock)
                        {
                            textBuf.Append(ev.TextDelta);
                            snapshot = textBuf.ToString();
                        }
                        // A full snapshot is assigned rather than appended to the turn, so
                        // subscribers always see the whole text so far, even when chunks arrive on
                        // different threads.
                        assistantTurn.Text = snapshot;
                        try { this.TurnTextUpdated?.Invoke(assistantTurn); }
                        catch (Exception handlerEx) { PilotLog.Warn($"TurnTextUpdated handler threw: {handlerEx.Message}"); }
                    }
                    else if (ev.Kind == LlmStreamEventKind.ThinkingDelta
                        && !string.IsNullOrEmpty(ev.TextDelta))
                    {
                        RaiseThinkingTail(ev.TextDelta);
                    }
                });

                LlmResponse response = await evClient.GenerateStreamingAsync(
                    request, progress, ct).ConfigureAwait(false);
                // A thinking fragment can still be in flight when the
                // stream closes — clear the ticker unconditionally so
                // "Thinking…" never sticks on the strip.
                ResetThinkingTail();
                ct.ThrowIfCancellationRequested();

                // If no text was streamed into the bubble, take the final
                // response text so the answer still lands on it.
                if (response != null)
                {
                    // Final response text is copied only when nothing streamed. When text did
                    // stream, the streamed copy wins, so a response that carries the same text
                    // again is not shown twice.
                    if (!string.IsNullOrEmpty(response.Text)
                        && string.IsNullOrEmpty(assistantTurn.Text))
                    {
                        assistantTurn.Text = response.Text;
                        try { this.TurnTextUpdated?.Invoke(assistantTurn); }
                        catch { }
                    }
                    // The function calls ride on the same Assistant turn as any text, so History
                    // keeps call and text together for the next request.
                    if (response.FunctionCalls != null && response.FunctionCalls.Count > 0)
                        assistantTurn.FunctionCalls = response.FunctionCalls;

                    // One line per user turn when the fallback carried the
                    // reply.
                    if (!_fallbackNotedThisUserTurn && !string.IsNullOrEmpty(response.FallbackNote))
                    {
                        _fallbackNotedThisUserTurn = true;
                        this.AppendTurn(new ChatTurn
                        {
                            Kind = ChatTurnKind.System,
                            Text = "ℹ️ " + response.FallbackNote,
                        });
                    }
                }

                // Accumulate token usage. The usage fields are disjoint:
                // fresh input, cache writes and cache reads are reported
                // separately, so each bucket is counted and billed on its own.
                if (response?.Usage != null)
                {
                    PilotLog.Info($"[LLM-USAGE] fresh={response.Usage.PromptTokens} cacheWrite={response.Usage.CacheWriteTokens} cacheRead={response.Usage.CacheReadTokens} out={response.Usage.CompletionTokens}");

                    // Prompt-chip count = fresh input + cache writes + cache reads.
                    this.TotalPromptTokens += response.Usage.PromptTokens
                                            + response.Usage.CacheWriteTokens
                                            + response.Usage.CacheReadTokens;
                    this.TotalCompletionTokens += response.Usage.CompletionTokens;
                    try { this.UsageUpdated?.Invoke(this.TotalPromptTokens, this.TotalCompletionTokens); }
                    catch (Exception ex) { PilotLog.Warn($"UsageUpdated handler threw: {ex.Message}"); }

                    // Per-conversation $ accounting. Uses the catalog's
                    // input/output rates for the active model; cache writes
                    // cost 1.25× input, cache reads 0.1× (OpenAI 0.5×,
                    // Google / xAI 0.25×).
                    try
                    {
                        var catalogEntry = PelveRio.PilotChat.Config.ProviderCatalog.FindModel(client.ProviderId, client.ModelId);
                        // Each cache multiplier scales the input price. Writes always cost 1.25×
                        // input. Reads default to 0.10×, with the openai and google/xai exceptions
                        // below; the provider ids are compared case-insensitively.
                        double cacheWriteMult = 1.25;
                        double cacheReadMult = 0.10;
                        if (string.Equals(client.ProviderId, "openai", StringComparison.OrdinalIgnoreCase))
                        {
                            cacheReadMult = 0.5;
                        }
                        else if (string.Equals(client.ProviderId, "google", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(client.ProviderId, "xai", StringComparison.OrdinalIgnoreCase))
                        {
                            cacheReadMult = 0.25;
                        }
                        int freshIn    = response.Usage.PromptTokens;
                        int cacheWrite = response.Usage.CacheWriteTokens;
                        int cacheHit   = response.Usage.CacheReadTokens;
                        int outTok     = response.Usage.CompletionTokens;
                        // The tracker gets input and output tokens together, while the prompt chip
                        // above leaves output out.
                        int totalForChip = freshIn + cacheWrite + cacheHit + outTok;

                        double turnDollars = 0;
                        // A model missing from the catalog records nothing to the spending tracker
                        // and adds $0. Its tokens still reach the chips above.
                        if (catalogEntry != null && !catalogEntry.BillsZeroOnFreeTier)
                        {
                            double inPrice = catalogEntry.PriceInputPerMillion;
                            double outPrice = catalogEntry.PriceOutputPerMillion;
                            // Worked example at $3 input and $15 output per million: 10000 fresh
                            // tokens cost $0.03, 100000 cache-read tokens at 0.10× cost $0.03, and
                            // 2000 output tokens cost $0.03, for $0.09 in all.
                            turnDollars =
                                  (freshIn   * inPrice)                    / 1_000_000.0
                                + (cacheWrite * inPrice * cacheWriteMult)  / 1_000_000.0
                                + (cacheHit   * inPrice * cacheReadMult)   / 1_000_000.0
                                + (outTok     * outPrice)                  / 1_000_000.0;
                            // Daily-cap accumulator. Only paid calls add dollars.
                            PelveRio.PilotChat.Config.SpendingTracker.Instance.Record(
                                client.ProviderId, turnDollars, totalForChip);
                        }
                        else if (catalogEntry != null && catalogEntry.BillsZeroOnFreeTier)
                        {
                            // Free-tier model — track tokens only, no $.
                            PelveRio.PilotChat.Config.SpendingTracker.Instance.Record(
                                client.ProviderId, 0.0, totalForChip);
                        }

                        // This is still inside the try, so if the catalog lookup or the tracker
                        // throws, the conversation's dollar total and its event are skipped for
                        // this round-trip.
                        TotalConversationDollars += turnDollars;
                        try { this.ConversationDollarsUpdated?.Invoke(TotalConversationDollars); }
                        catch (Exception ex) { PilotLog.Warn($"ConversationDollarsUpdated handler threw: {ex.Message}"); }
                    }
                    catch (Exception ex)
                    {
                        PilotLog.Warn($"SpendingTracker.Record threw: {ex.Message}");
                    }
                }

                bool truncated = response != null
                    && string.Equals(response.FinishReason, "length",
                                     StringComparison.OrdinalIgnoreCase);

                // Empty / safety / unknown — surface to the user with a hint about
                // the likely cause rather than dumping "(no response)".
                if (response == null
                    || (string.IsNullOrEmpty(assistantTurn.Text)
                        && (assistantTurn.FunctionCalls == null
                            || assistantTurn.FunctionCalls.Count == 0)))
                {
                    // Drop the empty placeholder so it is neither shown again nor sent or saved.
                    this.History.Turns.Remove(assistantTurn);
                    this.CurrentConversation?.Turns?.Remove(assistantTurn);
                    // An empty reply cut off by length gets a continuation instead of an error.
                    // The continuation uses up one loop iteration, so it also counts toward
                    // MaxIterations.
                    if (truncated && TryContinueAfterTruncation()) { iteration++; continue; }
                    this.AppendSystemError(InterpretFinishReason(response?.FinishReason));
                    return false;
                }

                // No tool call — assistant gave a words-only answer. Done.
                // The text is already present on the pre-placed Assistant
                // turn.
                if (response.FunctionCalls == null || response.FunctionCalls.Count == 0)
                {
                    // A text reply that was cut off is kept on its bubble, and the nudge asks the
                    // model to resume. The next iteration pre-places a new Assistant turn for the
                    // rest of the text.
                    if (truncated && TryContinueAfterTruncation()) { iteration++; continue; }
                    // Reaching this point with truncated still true means the continuation budget
                    // is spent. The partial text stays and the warning follows it, and the turn
                    // still returns true so the title can be generated.
                    if (truncated)
                    {
                        this.AppendSystemError(
                            $"This reply was cut off by the output limit {MaxContinuationsPerUserTurn} times, so the model never finished its own reasoning — treat the result as unverified and check it before relying on it. A less verbose model, or a narrower question, will do better here.");
                    }
                    return true;
                }

                // Dispatch each tool call through the ToolDispatcher.
                foreach (var call in response.FunctionCalls)
                {
                    ct.ThrowIfCancellationRequested();

                    // Approval gate for code-executing tools. The user's
                    // ApproveCodeExecution setting controls whether we
                    // pause here; if false, every tool runs without
                    // asking. If true, the FIRST approved code call in each
                    // user turn surfaces the prompt.
                    bool isCodeTool = call.Name != null && CodeToolNames.Contains(call.Name);
                    // Approval depends on the setting (true when settings are absent), on the call
                    // being a code tool, and on no earlier yes in this user turn. Memory calls are
                    // checked first below, so they never prompt.
                    bool needsApproval = isCodeTool
                        && (PilotChatApp.Settings?.ApproveCodeExecution ?? true)
                        && !_codeApprovedThisUserTurn;

                    // A memory call never reaches a tool — it runs in the
                    // orchestrator and never surfaces the code-approval
                    // prompt.
                    PelveRio.PilotChat.Llm.ToolDispatcher.DispatchResult result;
                    if (MemoryTool.IsMemoryTool(call.Name))
                    {
                        result = HandleMemoryCall(call);
                    }
                    else if (needsApproval)
                    {
                        bool approved = await this.RequestCodeApprovalAsync(call.Args ?? new JObject())
                            .ConfigureAwait(false);
                        // Mark approved only when the user said yes. If
                        // they cancelled, subsequent code calls in the
                        // same turn will also surface the prompt.
                        if (approved) this._codeApprovedThisUserTurn = true;

                        if (!approved)
                        {
                            // A denial is returned to the model as an ordinary error result with
                            // errorType USER_DENIED, so the loop goes on and the model can respond
                            // to the refusal.
                            result = new ToolDispatcher.DispatchResult
                            {
                                ToolName = call.Name,
                                IsError = true,
                                ResponsePayload = new JObject { ["error"] = "User denied code execution.", ["errorType"] = "USER_DENIED" },
                                DisplaySummary = "User denied",
                                DisplayJson = "{ \"error\": \"USER_DENIED\" }",
                            };
                        }
                        else
                        {
                            // The status moves to ToolRunning only after approval. While the
                            // prompt is open it stays at AwaitingApproval, which
                            // RequestCodeApprovalAsync sets.
                            this.RaiseStatus(ChatStatus.ToolRunning);
                            this.RaiseRunningTool(call.Name);
                            try
                            {
                                result = await _dispatcher.DispatchAsync(call).ConfigureAwait(false);
                            }
                            finally { this.RaiseRunningTool(null); }
                        }
                    }
                    else
                    {
                        this.RaiseStatus(ChatStatus.ToolRunning);
                        this.RaiseRunningTool(call.Name);
                        try
                        {
                            result = await _dispatcher.DispatchAsync(call).ConfigureAwait(false);
                        }
                        finally { this.RaiseRunningTool(null); }
                    }

                    var resultTurn = new ChatTurn
                    {
                        Kind = ChatTurnKind.ToolResult,
                        ToolCallId = call.CallId,
                        ToolName = result.ToolName,
                        ToolArgs = call.Args,       // keep the call's inputs so the UI can show what the AI tried to do
                        ToolIsError = result.IsError,
                        ToolDisplaySummary = result.DisplaySummary,
                        ToolDisplayJson = result.DisplayJson,
                        ToolResponsePayload = result.ResponsePayload,
                        Attachments = result.HasImage
                            ? new List<LlmAttachment>
                            {
                                new LlmAttachment
                                {
                                    // When the call has no id, a random suffix still gives the
                                    // image attachment a unique id.
                                    Id = "tool-" + (call.CallId ?? Guid.NewGuid().ToString("N")),
                                    Kind = LlmAttachmentKind.Image,
                                    MimeType = result.ImageMimeType,
                                    SourceLabel = string.IsNullOrEmpty(result.ImageCaption)
                                        ? result.ToolName
                                        : result.ImageCaption,
                                    Data = Convert.FromBase64String(result.ImageBase64),
                                }
                            }
                            : null,
                    };
                    this.AppendTurn(resultTurn);

                    // Learned-recipe record: only code calls carry reusable
                    // knowledge. Both a tool error and a script-reported
                    // failure in the payload count as failures.
                    if (isCodeTool)
                    {
                        try
                        {
                            string failure = DescribeCodeFailure(result);
                            // The stored code is the call's "code" argument. The question recorded
                            // with it is the user text captured when this turn started, not the
                            // nudge or recipe turns added later.
                            PelveRio.PilotChat.Config.LearnedRecipeStore.Instance.NoteCodeCall(
                                call.Name,
                                _currentUserText,
                                call.Args?["code"]?.ToString(),
                                failure != null,
                                failure);
                        }
                        catch (Exception ex)
                        {
                            PilotLog.Warn($"LearnedRecipeStore hook failed: {ex.Message}");
                        }
                    }

                    // Telemetry: one event per tool dispatch. Fires on
                    // both success and failure; unknown-name calls are
                    // reported as "unknown".
                    PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                        isCodeTool ? "code_executed" : "tool_called",
                        ("tool", call.Name ?? "unknown"),
                        ("success", !result.IsError));
                }

                // Loop continues — the tool results are now in History,
                // so the next request will include them and the LLM will
                // either call more tools or compose an answer.
                iteration++;
            }

            // Reached only after MaxIterations round-trips with no final text. It returns false,
            // so no title is generated.
            this.AppendSystemError("Pilot Chat paused after " + MaxIterations + " tool-calls — this is a safety cap, not a failure. Type \"continue\" (or restate the goal) to keep going from where it stopped.");
            return false;
        }

        /// <summary>
        ///   Invokes the code-approval delegate. The window assigns
        ///   CodeExecutionApprover so the orchestrator can stay
        ///   UI-free; if the delegate is missing we treat it as a
        ///   denial — there's no safe default for a code call that
        ///   has nobody to ask.
        /// </summary>
        private async Task<bool> RequestCodeApprovalAsync(JObject args)
        {
            var approver = this.CodeExecutionApprover;
            if (approver == null)
            {
                PilotLog.Warn("execute_revit_code requested but no CodeExecutionApprover is wired. Denying.");
                return false;
            }
            this.RaiseStatus(ChatStatus.AwaitingApproval);
            try
            {
                return await approver(args).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PilotLog.Error("Code approval delegate threw.", ex);
                return false;
            }
        }

        /// <summary>
        ///   The product is licence-gated. If the licence is not active,
        ///   the gate gets one chance to run its check before the turn is
        ///   blocked. If it is active, a stale licence is re-checked in
        ///   the background (RefreshIfStale is a no-op while the last
        ///   check is fresh).
        /// </summary>
        private static async Task<bool> LicenseAllowsTurnAsync()
        {
            try
            {
                // When the licence is not activated and the gate has never checked, one check runs
                // on the thread pool and the result is read once. A gate that has already checked
                // and said no blocks at once, with no new check.
                if (!PelveRio.Core.Infrastructure.LicenseGate.IsActivated)
                {
                    // Give the gate one off-UI-thread chance to decide
                    // before blocking, if it has not checked yet.
                    if (!PelveRio.Core.Infrastructure.LicenseGate.IsChecked)
                    {
                        await Task.Run(() =>
                        {
                            try { PelveRio.Core.Infrastructure.LicenseGate.RunCheck(); }
                            catch { }
                        }).ConfigureAwait(true);
                    }
                    return PelveRio.Core.Infrastructure.LicenseGate.IsActivated;
                }
                // A licence that is already active is never blocked by the background recheck. Its
                // exceptions are swallowed and the turn goes ahead.
                try { PelveRio.Core.Infrastructure.LicenseGate.RefreshIfStale(); }
                catch { /* never block a paying user on the background recheck */ }
                return true;
            }
            catch (Exception ex)
            {
                // Never let a broken gate silently unlock the feature.
                PilotLog.Warn($"Licence gate threw, blocking the turn: {ex.Message}");
                // Any exception from the gate itself blocks the turn rather than allowing it.
                return false;
            }
        }

        /// <summary>Adds a turn to History and notifies subscribers on the current thread.</summary>
        private void AppendTurn(ChatTurn turn)
        {
            // History is always updated first. The mirror into CurrentConversation and the event
            // are each guarded, so a failure in either never undoes the History add.
            this.History.Add(turn);
            // Keep the live conversation in sync so any consumer reading
            // this.CurrentConversation sees up-to-date data even when
            // auto-save isn't on.
            try
            {
                if (this.CurrentConversation?.Turns != null)
                {
                    this.CurrentConversation.Turns.Add(turn);
                    // UpdatedAt uses local time, not UTC.
                    this.CurrentConversation.UpdatedAt = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"Mirror to CurrentConversation threw: {ex.Message}");
            }
            try { this.TurnAdded?.Invoke(turn); }
            catch (Exception ex) { PilotLog.Warn($"TurnAdded handler threw: {ex.Message}"); }
        }

        /// <summary>
        ///   Each loop iteration appends an empty Assistant turn before
        ///   awaiting the LLM call. When that call throws (cancellation,
        ///   LlmApiException or any other exception), the empty turn
        ///   would stay in History as a ghost bubble.
        ///
        ///   Cleanup: remove the last turn only if it is an Assistant turn
        ///   with no text and no function calls, and mirror the removal
        ///   into CurrentConversation so the on-disk save reflects the
        ///   cleaned-up shape.
        /// </summary>
        private void RemoveOrphanIncompleteAssistantTurn()
        {
            try
            {
                if (this.History == null) return;
                int count = this.History.Turns.Count;
                if (count == 0) return;

                var lastAssistant = this.History.Turns[count - 1];
                if (lastAssistant == null) return;
                if (lastAssistant.Kind != ChatTurnKind.Assistant) return;

                // Whitespace-only text counts as empty here. The empty-reply check in the loop
                // uses IsNullOrEmpty instead.
                bool isEmpty = string.IsNullOrWhiteSpace(lastAssistant.Text);
                bool noFuncCalls = lastAssistant.FunctionCalls == null
                    || lastAssistant.FunctionCalls.Count == 0;
                if (!isEmpty || !noFuncCalls) return;

                // History.Turns is changed directly here and not through a History method; this
                // relies on Turns being a mutable list.
                this.History.Turns.RemoveAt(count - 1);

                // Mirror to CurrentConversation so the on-disk save
                // doesn't resurrect the orphan. CurrentConversation.Turns
                // is a separate List<ChatTurn> that AppendTurn keeps
                // in sync.
                if (CurrentConversation?.Turns != null && CurrentConversation.Turns.Count > 0)
                {
                    int convCount = CurrentConversation.Turns.Count;
                    // Defensive: only remove if the last turn in
                    // CurrentConversation is the same Assistant
                    // reference we just removed from History.
                    if (object.ReferenceEquals(CurrentConversation.Turns[convCount - 1], lastAssistant))
                    {
                        CurrentConversation.Turns.RemoveAt(convCount - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"RemoveOrphanIncompleteAssistantTurn failed: {ex.Message}");
            }
        }

        /// <summary>
        ///   On a continuation pass, doubles the requested output budget
        ///   once per continuation so far, clamped to int.MaxValue; the
        ///   provider's ceiling still applies. No-op when the request
        ///   declares no maximum.
        /// </summary>
        private void ApplyContinuationBudget(LlmRequest request)
        {
            try
            {
                // A first pass, with the counter at zero, keeps the request's own maximum. Only
                // passes that follow a truncation are boosted.
                if (request == null || _continuationsThisUserTurn <= 0) return;
                if (!request.MaxOutputTokens.HasValue) return;

                // The request is rebuilt each iteration at its default ceiling, so the doubling
                // does not compound across iterations. With 16384 tokens, one continuation asks
                // for 32768 and two ask for 65536. The long arithmetic and the clamp keep a large
                // base from overflowing int.
                long boosted = request.MaxOutputTokens.Value;
                for (int i = 0; i < _continuationsThisUserTurn; i++)
                    boosted *= 2;
                if (boosted > int.MaxValue) boosted = int.MaxValue;
                request.MaxOutputTokens = (int)boosted;

                PilotLog.Info(
                    $"Continuation {_continuationsThisUserTurn}: raising the output ask to {boosted} (provider ceiling still applies).");
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"ApplyContinuationBudget failed: {ex.Message}");
            }
        }

        /// <summary>
        ///   When a reply runs out of output tokens mid-thought (finish reason
        ///   "length"), this adds a continuation pass: a hidden user nudge
        ///   asks the model to keep going from where it stopped.
        ///   Bounded by MaxContinuationsPerUserTurn so a model that can't
        ///   finish can't spin forever; if it's still cut off after that, the
        ///   truncation notice is the honest fallback.
        /// </summary>
        private bool TryContinueAfterTruncation()
        {
            if (_continuationsThisUserTurn >= MaxContinuationsPerUserTurn)
            {
                PilotLog.Warn($"Reply truncated again after {_continuationsThisUserTurn} continuation(s); giving up and telling the user.");
                return false;
            }
            // The counter is bumped before the next request is built, and ApplyContinuationBudget
            // reads it to scale the output ask. It is reset only when a new user message starts.
            _continuationsThisUserTurn++;
            PilotLog.Info($"Reply hit the output cap — auto-continuing ({_continuationsThisUserTurn}/{MaxContinuationsPerUserTurn}).");
            // The nudge goes into History only, as a fresh User turn.
            this.History.Add(new ChatTurn
            {
                Kind = ChatTurnKind.User,
                Text = "Your previous reply was cut off because it reached the output limit. Continue from exactly where you stopped. Do not repeat anything you already wrote, do not restate the plan, and do not apologise — just carry on. Keep it brief.",
            });
            return true;
        }

        /// <summary>
        ///   Adds recipes learned from earlier code runs that match the
        ///   user's question as an extra user turn in History.
        /// </summary>
        private void AttachLearnedRecipes(string userText)
        {
            try
            {
                string block = PelveRio.PilotChat.Config.LearnedRecipeStore.Instance.BuildRecipeBlock(userText);
                if (string.IsNullOrEmpty(block)) return;
                this.History.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = block });
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachLearnedRecipes failed: {ex.Message}");
            }
        }

        /// <summary>
        ///   Returns a short failure description for a code call, or null
        ///   when it succeeded. A tool error uses its "error" text; otherwise
        ///   a script result whose "success" is false reports its compile
        ///   errors, runtime error or error text.
        /// </summary>
        private static string DescribeCodeFailure(PelveRio.PilotChat.Llm.ToolDispatcher.DispatchResult result)
        {
            if (result == null) return null;

            // A tool-level error is checked before the script result. A dispatch with IsError set
            // is a failure whatever its "result" object says.
            if (result.IsError)
            {
                string error = result.ResponsePayload?["error"]?.ToString();
                if (!string.IsNullOrWhiteSpace(error)) return error;
                return "Tool reported an error.";
            }

            // A non-error payload with no "result" object, or one that is not a JSON object, is
            // treated as success. Only code tools reach this method.
            var scriptResult = result.ResponsePayload?["result"] as JObject;
            if (scriptResult == null) return null;

            var success = scriptResult["success"];
            // A missing "success" field, a non-boolean "success", or "success": true all count as
            // success. Only an explicit boolean false goes on to look for a failure reason.
            if (success == null || success.Type != JTokenType.Boolean || success.Value<bool>())
                return null;

            // The failure reason is taken from the first non-blank field in this order:
            // compileErrors, then runtimeError, then error, and finally a generic line. A script
            // that sets success false with no detail still records a failure, just without a
            // reason.
            string compileErrors = scriptResult["compileErrors"]?.ToString();
            if (!string.IsNullOrWhiteSpace(compileErrors)) return compileErrors;

            string runtimeError = scriptResult["runtimeError"]?.ToString();
            if (!string.IsNullOrWhiteSpace(runtimeError)) return runtimeError;

            string scriptError = scriptResult["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(scriptError)) return scriptError;

            return "Script reported failure.";
        }

        /// <summary>
        ///   Asks the model for a short title once the conversation has a
        ///   user message and an assistant reply, and no title yet. Bounded
        ///   by a 20-second timeout; failures are logged only.
        /// </summary>
        private async Task GenerateTitleIfNeededAsync(ILlmClient client, Conversation conv)
        {
            try
            {
                if (client == null || conv == null) return;
                // A conversation that already has a title is never retitled. This makes the call
                // cheap to repeat after every successful turn.
                if (!string.IsNullOrWhiteSpace(conv.Title)) return;
                if (conv.Turns == null) return;

                string firstUserText = null;
                bool hasAssistantReply = false;
                foreach (var turn in conv.Turns)
                {
                    if (turn == null) continue;
                    // The first non-blank user text is used. Attachment-only first messages are
                    // skipped, so the title comes from the next user turn that has text.
                    if (firstUserText == null && turn.Kind == ChatTurnKind.User && !string.IsNullOrWhiteSpace(turn.Text))
                        firstUserText = turn.Text.Trim();
                    if (turn.Kind == ChatTurnKind.Assistant && !string.IsNullOrWhiteSpace(turn.Text))
                        hasAssistantReply = true;
                }
                if (string.IsNullOrEmpty(firstUserText) || !hasAssistantReply) return;
                // Input is capped at 500 characters so a long first message does not inflate the
                // title request.
                if (firstUserText.Length > 500) firstUserText = firstUserText.Substring(0, 500);

                var request = new LlmRequest
                {
                    SystemPrompt = "You generate a very short title (3-6 words) for a chat with an AI assistant embedded in an Autodesk design tool (Revit, AutoCAD / Civil 3D, Navisworks or Inventor). Interpret the user's words in THAT domain, never as generic office terms: 'sheet' is a drawing sheet (pafta), not a spreadsheet; 'schedule' is a quantity schedule or a 4D construction schedule, not a calendar; 'model', 'view', 'parameter', 'element', 'level', 'grid', 'alignment', 'clash', 'assembly' all carry their CAD/BIM meaning. Summarize the user's request. Reply in the SAME language as the user's message. Output ONLY the title text — no surrounding quotes, no trailing punctuation, no markdown, no 'Title:' prefix.",
                    Turns = new List<LlmTurn>
                    {
                        new LlmTurn { Role = LlmRole.User, Text = firstUserText },
                    },
                    Temperature = 0.3,
                    ResponseDepth = "fast",
                    MaxOutputTokens = 1024,
                };

                LlmResponse response;
                // The 20-second token covers only this call and disposes when the call ends. The
                // user's cancel does not stop title generation.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    response = await client.GenerateAsync(request, cts.Token).ConfigureAwait(false);
                }

                // A blank or unusable reply leaves the title empty, so the next successful turn
                // tries again.
                string title = CleanTitle(response?.Text);
                if (string.IsNullOrEmpty(title))
                {
                    PilotLog.Warn($"Title generation produced no usable text ({client.ProviderId ?? "?"}/{client.ModelId ?? "?"}, raw length {(response?.Text == null ? 0 : response.Text.Length)}).");
                    return;
                }

                conv.Title = title;
                try { this.ConversationTitleUpdated?.Invoke(conv); }
                catch (Exception ex) { PilotLog.Warn($"ConversationTitleUpdated handler threw: {ex.Message}"); }
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"GenerateTitleIfNeededAsync failed: {ex.Message}");
            }
        }

        /// <summary>
        ///   Reduces a model's title reply to one clean line: first line
        ///   only, surrounding quotes and a short "Label:" prefix removed,
        ///   trailing dots dropped, capped at 60 characters.
        /// </summary>
        private static string CleanTitle(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            string title = raw.Trim();
            int lineBreak = title.IndexOfAny(new[] { '\r', '\n' });
            // Only the first line is kept. A reply of "Wall tags\nExplanation…" becomes "Wall
            // tags".
            if (lineBreak >= 0) title = title.Substring(0, lineBreak).Trim();

            // Quotes are stripped only when both ends match: straight double, straight single, or
            // a curly left-and-right pair. A lone quote stays.
            if (title.Length >= 2)
            {
                char first = title[0];
                char last = title[title.Length - 1];
                if ((first == '"' && last == '"')
                    || (first == '\'' && last == '\'')
                    || (first == '\u201C' && last == '\u201D'))
                {
                    title = title.Substring(1, title.Length - 2).Trim();
                }
            }

            int colon = title.IndexOf(':');
            // A prefix is dropped only when its colon sits at index 1 to 8. "Title: Door schedule"
            // becomes "Door schedule", while "Level 2 grids: rename" keeps its colon at index 13.
            if (colon > 0 && colon <= 8) title = title.Substring(colon + 1).Trim();

            // Trailing dots and spaces are trimmed after the prefix is cut. A reply of only dots
            // becomes empty and returns null.
            title = title.TrimEnd('.', ' ');
            if (title.Length == 0) return null;
            // Longer titles keep 60 characters plus an ellipsis, so the result can be 61
            // characters long.
            if (title.Length > 60) title = title.Substring(0, 60).TrimEnd() + "…";
            return title;
        }

        /// <summary>
        ///   Diagnostic breakdown of the request size — system prompt
        ///   (stable + volatile split), tools serialisation, and the
        ///   conversation history.
        ///
        ///   Log shape:
        ///     [TOKEN-AUDIT] stable=6.1k volatile=0.4k tools=2.6k
        ///                   history=4.5k total=13.6k turns=8
        /// </summary>
        private static void LogTokenAudit(LlmRequest req)
        {
            try
            {
                if (req == null) return;

                // Prefer the split fields; fall back to the combined single
                // string.
                int stableTokens = !string.IsNullOrEmpty(req.SystemPromptStable)
                    ? ApproxTokens(req.SystemPromptStable)
                    : ApproxTokens(req.SystemPrompt);
                int volatileTokens = ApproxTokens(req.SystemPromptVolatile);

                int toolsTokens = ApproxToolsTokens(req.Tools);
                int historyTokens = 0;
                int historyTurnCount = 0;
                if (req.Turns != null)
                    foreach (var t in req.Turns) { historyTokens += ApproxTurnTokens(t); historyTurnCount++; }

                int total = stableTokens + volatileTokens + toolsTokens + historyTokens;

                PilotLog.Info(
                    $"[TOKEN-AUDIT] stable={stableTokens/1000.0:F1}k volatile={volatileTokens/1000.0:F1}k tools={toolsTokens/1000.0:F1}k history={historyTokens/1000.0:F1}k total={total/1000.0:F1}k turns={historyTurnCount} toolCount={req.Tools?.Count ?? 0}");

                // When history is large, also break it down by turn so we
                // can see which one is the elephant.
                if (req.Turns != null && historyTokens > 30000)
                {
                    // Find the top 3 largest turns by approx tokens.
                    var ranked = new List<(int idx, int tokens, string role)>();
                    for (int i = 0; i < req.Turns.Count; i++)
                    {
                        var t = req.Turns[i];
                        int n = ApproxTurnTokens(t);
                        // In the ranking, tool turns are labelled with their function name,
                        // Assistant turns are marked when they carry calls, and every other role
                        // is labelled user.
                        string role = t.Role == LlmRole.Tool ? "tool:" + (t.FunctionResult?.Name ?? "?")
                                    : t.Role == LlmRole.Assistant ? (t.FunctionCalls != null && t.FunctionCalls.Count > 0 ? "asst+calls" : "asst")
                                    : "user";
                        ranked.Add((i, n, role));
                    }
                    ranked.Sort((a, b) => b.tokens.CompareTo(a.tokens));
                    var sb = new System.Text.StringBuilder();
                    sb.Append("[TOKEN-AUDIT-TOP3]");
                    for (int i = 0; i < ranked.Count && i < 3; i++)
                    {
                        var r = ranked[i];
                        sb.Append($" #{r.idx}={r.tokens/1000.0:F1}k({r.role})");
                    }
                    PilotLog.Info(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"LogTokenAudit failed: {ex.Message}");
            }
        }
        private static int ApproxTokens(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Rough estimate: 1 token ≈ 4 chars — fine for a diagnostic.
            return s.Length / 4;
        }
        private static int ApproxToolsTokens(IList<LlmTool> tools)
        {
            if (tools == null) return 0;
            int total = 0;
            foreach (var t in tools)
            {
                if (t == null) continue;
                total += ApproxTokens(t.Name);
                total += ApproxTokens(t.Description);
                if (t.Parameters != null)
                    total += Newtonsoft.Json.JsonConvert.SerializeObject(t.Parameters, Newtonsoft.Json.Formatting.None).Length / 4;
            }
            return total;
        }
        private static int ApproxTurnTokens(LlmTurn turn)
        {
            if (turn == null) return 0;
            int total = ApproxTokens(turn.Text);
            if (turn.FunctionCalls != null)
                foreach (var c in turn.FunctionCalls)
                {
                    if (c == null) continue;
                    total += ApproxTokens(c.Name);
                    if (c.Args != null) total += Newtonsoft.Json.JsonConvert.SerializeObject(c.Args, Newtonsoft.Json.Formatting.None).Length / 4;
                }
            var r = turn.FunctionResult;
            if (r?.Response != null) total += Newtonsoft.Json.JsonConvert.SerializeObject(r.Response, Newtonsoft.Json.Formatting.None).Length / 4;
            return total;
        }

        /// <summary>
        ///   Adds a system-turn error message to History so the chat
        ///   shows it, and reports it to telemetry.
        /// </summary>
        private void AppendSystemError(string message)
        {
            this.AppendTurn(new ChatTurn
            {
                Kind = ChatTurnKind.System,
                Text = message,
            });
            // Telemetry: count + short category (first 60 chars of the
            // local error string, never the full body which may include
            // partial response data).
            string category = string.IsNullOrEmpty(message)
                ? ""
                : (message.Length > 60 ? message.Substring(0, 60) : message);
            PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                "error_seen",
                ("provider", PilotChatApp.Settings?.ProviderId ?? "unset"),
                ("category", category));
        }

        private void RaiseStatus(ChatStatus s)
        {
            try { this.StatusChanged?.Invoke(s); }
            catch (Exception ex) { PilotLog.Warn($"StatusChanged handler threw: {ex.Message}"); }
        }

        private void RaiseRunningTool(string toolName)
        {
            try { this.RunningToolChanged?.Invoke(toolName); }
            catch (Exception ex) { PilotLog.Warn($"RunningToolChanged handler threw: {ex.Message}"); }
        }

        // -------------------------------------------------------------
        //  Quick-prompt suggestion.
        //
        //  After every user send, RecordRecent caches the text. When the
        //  same text has been sent at least SuggestSaveAfterUses times and
        //  no saved quick prompt matches it, a one-time per-text 💡 system
        //  nudge appears so the user knows a saved shortcut exists.
        //
        //  We NEVER auto-pick — repeating a phrase may be deliberate.
        // -------------------------------------------------------------

        /// <summary>
        ///   Fires after each send; at >= 3 recent sends with no saved
        ///   match, surfaces a one-time per-session system nudge.
        ///   Won't re-fire for the same text within a session.
        /// </summary>
        private void MaybeSuggestSaveAsQuickPrompt(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                // The set ignores case and lives for the orchestrator's lifetime, so a given text
                // is suggested at most once per session, in any letter case.
                if (this._suggestedSaves.Contains(text)) return;

                var store = PelveRio.PilotChat.Config.QuickPromptStore.Instance;
                if (store.HasSavedPromptMatching(text)) return;

                // The nudge needs at least SuggestSaveAfterUses (3) recent matches. RecordRecent
                // runs just before this, so the current send is already counted.
                int count = store.CountRecentMatches(text);
                if (count < SuggestSaveAfterUses) return;

                this._suggestedSaves.Add(text);
                this.AppendTurn(new ChatTurn
                {
                    Kind = ChatTurnKind.System,
                    Text = $"💡 You've used this prompt {count} times — hover the message above and click Save to add it as a Quick Prompt.",
                });
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"MaybeSuggestSaveAsQuickPrompt: {ex.Message}");
            }
        }

        /// <summary>
        ///   Convert a model's finishReason into a human-readable
        ///   explanation.
        /// </summary>
        private static string InterpretFinishReason(string reason)
        {
            // The match is case-sensitive. A provider that reports "LENGTH" or "SAFETY" gets the
            // generic message.
            switch (reason)
            {
                case "length":
                    return "Reply was truncated because it hit the maxOutputTokens limit. Try a narrower question.";
                case "safety":
                    return "Reply was blocked by safety filters.";
                case "other":
                    return "Model returned no answer (reason: OTHER).";
                default:
                    return "Model returned an empty or unexpected reply.";
            }
        }

        /// <summary>
        ///   Builds the LLM request: the system prompt parts and enabled
        ///   tool descriptors are collected on the Revit thread together
        ///   with the active document's identity, which is stamped on the
        ///   current conversation.
        /// </summary>
        private async Task<LlmRequest> BuildRequestOnUiThreadAsync(CancellationToken ct)
        {
            // The project id is read before hopping threads, so the lambda runs on the Revit
            // thread without touching orchestrator state.
            string chatProjectId = this.CurrentConversation?.ProjectId;
            // Hop to the Revit thread for the active-document snapshot,
            // then back to the thread pool.
            var built = await RevitApiBridge.InvokeAsync(uiApp =>
            {
                SystemPromptParts parts = SystemPromptBuilder.BuildParts(uiApp, chatProjectId);
                IReadOnlyList<AIConnector.Protocol.ToolDescriptor> toolDescriptors = PilotAppHost.ToolRegistry?.GetEnabledToolDescriptors();

                // Document identity for the conversation.
                string docName = null, docPath = null, revitVer = null;
                try
                {
                    var doc = uiApp?.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        // Each document property is read in its own try, so one failing property
                        // does not drop the others.
                        try { docName = doc.Title; } catch { }
                        try { docPath = doc.PathName; } catch { }
                    }
                    try { revitVer = uiApp?.Application?.VersionNumber; } catch { }
                }
                catch { /* best-effort provenance only */ }

                return (parts, toolDescriptors, docName, docPath, revitVer);
            }, "PilotChat:BuildRequest").ConfigureAwait(false);
            // Cancellation is checked after the Revit-thread hop, so a cancel during a slow hop
            // never sends a request.
            ct.ThrowIfCancellationRequested();

            // Stamp the current document's identity on the live
            // conversation before the LLM call.
            try
            {
                if (this.CurrentConversation != null)
                {
                    // Only non-empty values overwrite the conversation, so switching to a view
                    // with no document keeps the last known identity.
                    if (!string.IsNullOrEmpty(built.docName))
                        this.CurrentConversation.DocumentName = built.docName;
                    if (!string.IsNullOrEmpty(built.docPath))
                        this.CurrentConversation.DocumentPath = built.docPath;
                    if (!string.IsNullOrEmpty(built.revitVer))
                        this.CurrentConversation.RevitVersion = built.revitVer;
                }
            }
            catch { /* best-effort */ }

            return new LlmRequest
            {
                // Combined is the rejoined stable + volatile prompt, for
                // providers that take a single string.
                SystemPrompt = built.parts.Combined,
                // Both parts forwarded so a client can cache the stable
                // prefix separately.
                SystemPromptStable = built.parts.Stable,
                SystemPromptVolatile = built.parts.Volatile,
                Turns = this.History.GetTurns(),
                Tools = ToolSchemaConverter.BuildTools(built.toolDescriptors),
                Temperature = PilotChatApp.Settings?.Temperature,
                ResponseDepth = PelveRio.PilotChat.Config.ResponseDepths.Current,
                MaxOutputTokens = 16384,
            };
        }

        /// <summary>
        ///   Code-dispatching tools that need user approval when
        ///   AppSettings.ApproveCodeExecution is true (default).
        ///   Matched case-insensitively against call.Name.
        /// </summary>
        public static readonly HashSet<string> CodeToolNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ExecuteRevitCodeToolName,
            };

        /// <summary>
        ///   Synchronous-invoker Progress adapter. The standard
        ///   Progress&lt;T&gt; posts to SynchronizationContext.Current — from
        ///   a Revit ExternalEvent handler there is no captured
        ///   SynchronizationContext, so Progress.Report marshals to the
        ///   ThreadPool and the handler actually fires off-thread.
        ///   InlineProgress invokes the handler synchronously on the
        ///   caller's thread.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;
            public InlineProgress(Action<T> handler)
            {
                this._handler = handler ?? throw new ArgumentNullException(nameof(handler));
            }
            public void Report(T value)
            {
                // The handler runs synchronously on the reporting thread. Anything it does blocks
                // the stream until it returns.
                this._handler(value);
            }
        }
    }
}
