using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using PelveRio.AcadConnector.Core;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Llm;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Owns the chat loop: take user text → call LLM (with tool declarations wired) →
    /// if the model emits function calls, dispatch each one through ToolDispatcher and feed
    /// the responses back → iterate until the model produces a natural-language text answer.
    ///
    /// Cap: 25 tool-calls per user message to bound runaway loops. In practice BIM data
    /// questions land in 2–4 round-trips; the cap is a safety net rather than a target.
    /// </summary>
    internal sealed class ChatOrchestrator
    {
        private readonly Func<ILlmClient> _clientFactory;
        private readonly ToolDispatcher _dispatcher;
        private const int MaxIterations = 25;
        private const string ExecuteRevitCodeToolName = "execute_revit_code";

        public ConversationHistory History { get; }

        /// <summary>
        /// The Conversation persisted on disk + optionally indexed in Chroma.
        /// Created lazily on the first SendUserMessageAsync call. Mirrored to
        /// History.Turns by AppendTurn so live turns and saved turns stay consistent.
        /// </summary>
        public Conversation CurrentConversation { get; private set; }

        /// <summary>Fires after a turn lands in the History. UI subscribes to render.</summary>
        public event Action<ChatTurn> TurnAdded;

        /// <summary>Fires whenever the orchestrator's chat status changes.</summary>
        public event Action<ChatStatus> StatusChanged;

        /// <summary>
        /// Fires immediately before a tool is invoked (so the chat UI can live-update a
        /// status row to "Modifying…", "Placing…", etc.) and once more with null after the
        /// tool returns. Subscribers MUST marshal to the UI thread themselves.
        /// </summary>
        public event Action<string> RunningToolChanged;

        /// <summary>
        /// Fires when an in-flight assistant turn's text or functionCalls have grown. The
        /// UI hooks this to update the matching turn card after each streaming chunk without
        /// re-rendering the whole conversation. The orchestrator passes the live ChatTurn
        /// reference so the card can compare identity against the one it's currently tracking.
        /// </summary>
        public event Action<ChatTurn> TurnTextUpdated;

        /// <summary>
        /// Hot scrolling tail of the model's reasoning. Fires from the streaming callback
        /// with just the most recent ~160 chars of concatenated ThinkingDelta fragments —
        /// rendered greyed under the Thinking progress text. Null when no thinking is
        /// active. Lets the user see the model is actively working on a turn.
        /// </summary>
        public event Action<string> ThinkingTextUpdated;

        // Rolling tail of in-flight ThinkingDelta fragments. Cleared at the start of
        // each new turn (via ResetThinkingTail). Held here, off the streaming thread,
        // so we're race-free across iterations of the agent loop.
        private readonly System.Text.StringBuilder _thinkingTail = new System.Text.StringBuilder();
        private long _lastThinkingRaiseTicks;

        private void RaiseThinkingTail(string fragment)
        {
            try
            {
                string snapshot = null;
                lock (_thinkingTail)
                {
                    _thinkingTail.Append(fragment);
                    // Keeps only the last 160 characters: appending 30 chars to a 150-char tail
                    // drops the first 20.
                    if (_thinkingTail.Length > 160) _thinkingTail.Remove(0, _thinkingTail.Length - 160);

                    // Throttle: streaming deltas arrive ~50–200/sec at high verbosity. Each
                    // raise makes the UI re-render the thinking tail; at that rate the UI
                    // thread starves. ~250ms gives a smooth "thinking tail" feel without the storm.
                    long now = DateTime.UtcNow.Ticks;
                    // 2,500,000 ticks of 100 ns = 0.25 s; fragments inside that window are still
                    // appended, just not raised.
                    if (now - _lastThinkingRaiseTicks < 2_500_000) return; // < 0.25s since last raise
                    _lastThinkingRaiseTicks = now;
                    snapshot = _thinkingTail.ToString();
                }
                // Raised outside the lock so a slow subscriber cannot stall the streaming thread
                // on _thinkingTail.
                snapshot = snapshot.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (snapshot.Length == 0) return;
                ThinkingTextUpdated?.Invoke(snapshot);
            }
            catch (Exception ex) { PilotLog.Warn("ThinkingTextUpdated raise failed: " + ex.Message); }
        }

        private void ResetThinkingTail()
        {
            try
            {
                lock (_thinkingTail)
                {
                    // Skips the null raise when nothing was ever shown, so every text delta does
                    // not fire an extra UI event.
                    if (_thinkingTail.Length == 0 && _lastThinkingRaiseTicks == 0) return;
                    _thinkingTail.Length = 0;
                    _lastThinkingRaiseTicks = 0;
                }
                ThinkingTextUpdated?.Invoke(null);
            }
            catch { }
        }

        /// <summary>
        /// Fires after each LLM round-trip with the cumulative token usage of THIS
        /// conversation. The UI uses it to update the chat price display. Cumulative (not
        /// per-call) so the subscriber doesn't need to track sums itself.
        /// </summary>
        public event Action<int, int> UsageUpdated;

        /// <summary>
        /// Fires after each LLM round-trip with the cumulative DOLLAR estimate for THIS
        /// conversation, computed at the model's known per-token rate. The UI surfaces it
        /// near the meter as a second figure ("$0.0123 this conv"). Lags a bit behind the
        /// actual provider invoice when caching / cache-write surcharges differ from the
        /// simple input+output multiplication, but is accurate enough for "is this conv
        /// expensive?" decisions. Resets to 0 on new conversation.
        /// </summary>
        public event Action<double> ConversationDollarsUpdated;

        /// <summary>
        /// Fires after a background title generation has set a conversation's title.
        /// Subscribers should marshal to the UI thread themselves.
        /// </summary>
        public event Action<Conversation> ConversationTitleUpdated;

        /// <summary>
        /// Cumulative prompt tokens this conversation has used: fresh input plus cache
        /// writes and cache reads.
        /// </summary>
        public int TotalPromptTokens { get; private set; }

        /// <summary>Cumulative completion tokens (model output) for this conversation.</summary>
        public int TotalCompletionTokens { get; private set; }

        /// <summary>
        /// Cumulative estimated dollar cost of THIS conversation. Computed after each
        /// LLM round-trip from the model's known per-token rate, cache write/read
        /// applied. Resets to 0 on a new conversation. Useful for "this run costs
        /// $0.0001" feedback in the UI.
        /// </summary>
        public double TotalConversationDollars { get; private set; }

        /// <summary>
        /// Asks the UI to confirm a code-execution call before we run it. Set by the WPF
        /// layer (PilotChatWindow wires this to a XAML dialog). When null, code-execution
        /// tools are denied outright — never auto-approve without a human at the keyboard.
        /// </summary>
        public Func<JObject, Task<bool>> CodeExecutionApprover { get; set; }

        // Set when the user approves an execute_*_code in this user turn. Subsequent code calls
        // within the SAME turn (e.g. a multi-step task where the model naturally splits one
        // request into "list handles" + "move them" + "verify") skip the approval prompt.
        // Reset on new user message — next turn asks again. Caps blast radius of one
        // click to one user intent, never the rest of the session.
        private bool _codeApprovedThisUserTurn;

        // Per-user-turn guards. Reset in SendUserMessageAsync — they bound a single intent,
        // not the whole session.
        private int _continuationsThisUserTurn;
        private const int MaxContinuationsPerUserTurn = 2;
        private string _currentUserText;
        private bool _fallbackNotedThisUserTurn;

        // Three uses of one prompt before suggesting it be saved.
        private const int SuggestSaveAfterUses = 3;
        private readonly HashSet<string> _suggestedSaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private async Task<LlmRequest> BuildRequestOnUiThreadAsync(CancellationToken ct)
        {
            string chatProjectId = CurrentConversation?.ProjectId;

            // The design query needs API access, so it runs on the AutoCAD UI thread and we wait
            // for it. But the actual LLM call does NOT — it has no need to be on the UI thread,
            // and keeping it there is what made AutoCAD freeze whenever a request hung.
            HostSnapshot snap = null;
            try
            {
                // The snapshot runs on the AutoCAD UI thread with a 30000 ms limit; the LLM call
                // itself later runs off that thread.
                object o = await AcadApiBridge.InvokeAsync(doc => Snapshot(doc, chatProjectId), 30000).ConfigureAwait(false);
                snap = o as HostSnapshot;
            }
            catch (Exception ex)
            {
                // The chat still works without the drawing snapshot, so do not abort the whole
                // turn over it.
                PocLog.Warn("Host snapshot unavailable (" + ex.Message + ") — continuing without drawing context.");
            }

            ct.ThrowIfCancellationRequested();
            // A null document yields the rules-only prompt plus "No drawing is currently open.",
            // so the request always has a system prompt.
            if (snap == null) snap = Snapshot(null, chatProjectId);

            // A conversation's documentName is its "folder". Refreshing it now keeps the
            // memory block below labeled with the file the user is actually working in.
            try
            {
                if (CurrentConversation != null)
                {
                    // Empty values never overwrite the stored names, so a failed read keeps the
                    // last known drawing.
                    if (!string.IsNullOrEmpty(snap.DrawingName)) CurrentConversation.DocumentName = snap.DrawingName;
                    if (!string.IsNullOrEmpty(snap.DrawingPath)) CurrentConversation.DocumentPath = snap.DrawingPath;
                    if (!string.IsNullOrEmpty(snap.HostVersion)) CurrentConversation.RevitVersion = snap.HostVersion;
                }
            }
            catch { }

            return new LlmRequest
            {
                SystemPrompt = snap.Prompt,
                SystemPromptStable = snap.Stable,
                SystemPromptVolatile = snap.Volatile,
                Turns = History.GetTurns(),
                Tools = ToolDispatcher.BuildTools(),
                Temperature = PilotChatApp.Settings?.Temperature,
                MaxOutputTokens = 16384,
            };
        }

        private static HostSnapshot Snapshot(Document doc, string chatProjectId)
        {
            var result = new HostSnapshot();
            try
            {
            // Distinguish plain AutoCAD from Civil 3D — the snapshot header and the system
            // prompt must say what host is actually live, not hardcode one product.
            bool civil = false;
            // Civil detection failure falls back to plain AutoCAD wording and the
            // execute_autocad_code tool name.
            try { civil = CivilHost.IsCivilAvailable; } catch { }
            string productName = civil ? "Civil 3D" : "AutoCAD";
            // ACADVER is the AutoCAD release code.
            try { result.HostVersion = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")); } catch { }

            var sb = new System.Text.StringBuilder();
            // Identity + standing instructions + how to WORK — these rarely change, so they form
            // the cacheable 'stable' prefix. (The drawing snapshot below is 'volatile'.)
            sb.AppendLine("You are VELMETIX Pilot AI, an assistant embedded inside " + productName + ".");
            sb.AppendLine("You help the user inspect and edit the OPEN drawing by calling the provided tools.");
            sb.AppendLine();
            sb.AppendLine("Rules:");
            sb.AppendLine("- LANGUAGE (ABSOLUTE, overrides every other rule here): reply in the SAME language as the LAST user message. English in -> English out; Turkish in -> Turkish out; any other language the same way. This covers EVERY word you emit, including the one-line progress sentences before tool calls — a reply whose narration is English and whose answer is Turkish is a bug, not a style. The Turkish words appearing in these rules and in the knowledge base (kolon, kesit, \"Onaylıyor musun?\", etc.) are TRIGGER ALIASES for recognising intent — they do NOT mean the user speaks Turkish and do NOT license a Turkish reply. Never mix languages in one reply. Default to English only when the user's language is genuinely unclear.");
            sb.AppendLine("- Report what you actually did, with counts. Never claim a change you did not make.");
            sb.AppendLine("- Ask before anything irreversible (saving, overwriting a file, purging, erasing objects).");
            sb.AppendLine();
            // Must stay in sync with CodeToolNames; a name missing there would skip the approval
            // gate.
            string execToolName = "execute_" + (civil ? "civil" : "autocad") + "_code";
            sb.AppendLine("How to work — this is an INTERACTIVE session, round-trips are the latency the user feels:");
            sb.AppendLine("- Quick single reads (one object's properties, a layer list, current view) → use the dedicated tool.");
            sb.AppendLine("- ANY multi-object analysis or bulk change → write ONE " + execToolName + " call that does the whole job (collect + measure + decide + act) and prints a compact result table. Do NOT probe with a chain of small calls: one batched call beats five exploratory ones.");
            sb.AppendLine("- Never call a per-object tool in a loop over many objects.");
            sb.AppendLine("- Never re-derive what an earlier call in THIS conversation already told you — reuse it.");
            sb.AppendLine("- Before each tool call, write ONE short sentence saying what you are about to do (the user watches these as progress).");
            sb.AppendLine("- That sentence and the tool call go in the SAME turn. Writing \"I will…\" / \"Let me…\" and then STOPPING is a dead turn — nothing runs and the user waits for a reply that never comes. The stopping is the fault, not the sentence.");
            sb.AppendLine("- ONE sentence means one sentence. Do NOT write a status recap, a bullet summary, a \"what I found so far\" section or a restatement of the plan before a tool call — the reply and the code share one output budget, and long prose in front of a script is what runs a turn out of room mid-script. Save the summary for the FINAL answer, after the work is done.");
            sb.AppendLine("- If code fails to compile, fix it from the error message and retry ONCE with the corrected batch — do not restart the investigation from scratch.");
            sb.AppendLine("- Verify INSIDE the same call that made the change: re-measure in the same script and print the number (\"moved 91, 0 still overlapping\"). A separate verification call costs a whole extra round; folding it in costs nothing. Report measured counts, never assumed ones.");
            sb.AppendLine("- Keep per-step reasoning brief. Plan in your first step, then execute; do not re-plan before every call.");
            sb.AppendLine();
            sb.AppendLine(execToolName + " runs C# with Roslyn. Globals: doc (Document), db (Database), ed (Editor). Standard pattern: using (var tr = db.TransactionManager.StartTransaction()) { ... tr.Commit(); } — open objects with tr.GetObject(id, OpenMode.ForRead), upgrade to ForWrite only for objects you change. Iterate model space via BlockTable/BlockTableRecord and filter with id.ObjectClass.DxfName. Print findings with a StringBuilder; keep output compact (tables, not prose).");
            sb.AppendLine();
            sb.AppendLine("Object identity: every object is referenced by its HANDLE — a hex string like \"1A4\" (from ObjectId.Handle), NOT an integer id and NOT a Revit-style ElementId. Tools take and return handles; pass back exactly the handle a tool gave you.");
            sb.AppendLine();
            sb.AppendLine("Key terms: model space vs paper-space layouts; blocks (reusable symbols, inserted as block references); xrefs (externally referenced drawings); layers carry colour/linetype/on-off-frozen state.");
            if (civil)
            {
                sb.AppendLine("Civil 3D terms: an ALIGNMENT is a horizontal centreline measured in STATIONS (distance along it); a PROFILE is the vertical design along an alignment, its vertices are PVIs; a SURFACE is a TIN/grid terrain; a CORRIDOR is a 3D model built from an alignment + profile + assembly; SAMPLE LINES cut sections. Civil objects are referenced by handle too.");
                sb.AppendLine();
                sb.AppendLine("Civil .NET API notes (verified — trust these over guesses):");
                sb.AppendLine("- Civil doc: Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument. Civil classes live in Autodesk.Civil.DatabaseServices.");
                sb.AppendLine("- Section views: iterate model space, filter id.ObjectClass.DxfName == \"AECC_GRAPH_SECTION_VIEW\", cast to SectionView. A SectionView HAS: Location (Point3d — set it under ForWrite to MOVE the view), Name, OffsetLeft/OffsetRight, ElevationMin/ElevationMax, IsOffsetRangeAutomatic/IsElevationRangeAutomatic, Bands, SectionViewGroupName. It has NO GroupPlotStyle member.");
                sb.AppendLine("- Sample line groups: DxfName \"AECC_SAMPLE_LINE_GROUP\" → SampleLineGroup. It has NO SampleLineIds property.");
                sb.AppendLine("- When an API member is uncertain, dump it in the SAME batched call (obj.GetType().GetProperties()) instead of guessing across separate calls.");
            }
            sb.AppendLine();
            // Inject the curated core knowledge block (always included).
            try
            {
                string core = AIConnector.KnowledgeBase.KnowledgeBaseLoader.BuildCoreBlock(civil ? "civil" : "acad");
                if (!string.IsNullOrEmpty(core)) { sb.AppendLine(core); sb.AppendLine(); }
            }
            catch (Exception kbEx) { PocLog.Warn("Knowledge base core block failed: " + kbEx.Message); }

            string project = chatProjectId;
            try
            {
                string memBlock = Config.MemoryStore.Instance.BuildMemoryBlock(project);
                if (!string.IsNullOrEmpty(memBlock)) sb.Append(memBlock);
            }
            catch (Exception memEx) { PocLog.Warn("Memory block failed: " + memEx.Message); }

            if (doc == null)
            {
                result.Stable = sb.ToString();
                result.Volatile = "No drawing is currently open." + Environment.NewLine;
                result.Prompt = result.Stable + result.Volatile;
                return result;
            }
            try { result.DrawingName = doc.Name; } catch { }
            // The path is filled from doc.Name as well.
            result.DrawingPath = result.DrawingName;

            // Everything below is about the OPEN drawing — it changes whenever the user opens
            // another file, so it goes into the volatile tail the cache deliberately excludes.
            int stableLen = sb.Length;
            sb.AppendLine("Current drawing state:");
            sb.AppendLine("- Drawing: " + (result.DrawingName ?? "(unsaved)"));
            try
            {
                object tilemode = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE");
                string space = Convert.ToString(tilemode) == "1" ? "Model space" : "Paper space / layout";
                sb.AppendLine("- Space: " + space);
            }
            catch { }
            try
            {
                object insUnits = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS");
                sb.AppendLine("- Insertion units (INSUNITS): " + Convert.ToString(insUnits));
            }
            catch { }
            try
            {
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Layer count
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    int layerCount = 0;
                    foreach (ObjectId layerId in lt)
                    {
                        // Null ids are skipped so the count only covers real layer records.
                        if (!layerId.IsNull) layerCount++;
                    }
                    sb.AppendLine("- Layers: " + layerCount);

                    // Block definition count (skip layouts and anonymous).
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    int defCount = 0;
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                        if (btr == null) continue;
                        if (btr.IsLayout) continue;
                        if (btr.IsAnonymous) continue;
                        defCount++;
                    }
                    sb.AppendLine("- Block definitions: " + defCount);

                    // Current layer
                    try
                    {
                        LayerTableRecord clay = (LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead);
                        sb.AppendLine("- Current layer: " + clay.Name);
                    }
                    catch { }
                    // Commit after a read-only transaction ends it normally; nothing was opened
                    // for write.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                PocLog.Warn("Snapshot db read failed: " + ex.Message);
            }

            try
            {
                // Count of the implied (pre-selected) entity. Don't enumerate the whole drawing —
                // that's tool territory.
                var r = doc.Editor.SelectImplied();
                // Anything but an OK status (including no pick-first set) counts as 0.
                int n = r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && r.Value != null ? r.Value.Count : 0;
                sb.AppendLine("- Currently selected objects: " + n);
            }
            catch { }

            result.Prompt = sb.ToString();
            // Stable + Volatile always equals Prompt because both are cut from the same string at
            // stableLen.
            result.Stable = result.Prompt.Substring(0, stableLen);
            result.Volatile = result.Prompt.Substring(stableLen);
            }
            catch (Exception ex)
            {
                // The snapshot runs on the AutoCAD UI thread. Fail soft: send a usable prompt,
                // never throw.
                PocLog.Error("Host snapshot failed.", ex);
                // Keeps any prompt already built; only a total failure falls back to the one-line
                // minimum.
                if (string.IsNullOrEmpty(result.Prompt))
                    result.Prompt = "You are VELMETIX Pilot AI inside AutoCAD. Use the provided tools.";
            }
            return result;
        }

        /// <summary>The non-throwing result of the UI-thread snapshot.</summary>
        private sealed class HostSnapshot
        {
            public string Prompt;
            public string Stable;
            public string Volatile;
            public string DrawingName;
            public string DrawingPath;
            public string HostVersion;
        }

        /// <summary>
        /// IProgress that runs the handler synchronously on the reporting thread, without
        /// posting through a SynchronizationContext.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;
            public InlineProgress(Action<T> handler)
            {
                if (handler == null) throw new ArgumentNullException("handler");
                _handler = handler;
            }
            public void Report(T value) { _handler(value); }
        }

        public ChatOrchestrator(Func<ILlmClient> clientFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException("clientFactory");
            _dispatcher = new ToolDispatcher();
            History = new ConversationHistory();
            // Start a fresh conversation skeleton in memory; no file write until the first
            // turn lands (so opening the chat panel doesn't spam the list with empty entries).
            CurrentConversation = Conversation.CreateNew();
        }

        /// <summary>Starts a fresh, unsaved conversation tagged to a project.</summary>
        public void StartNewConversationInProject(string projectId)
        {
            StartNewConversation();
            if (CurrentConversation != null && !string.IsNullOrEmpty(projectId))
                CurrentConversation.ProjectId = projectId;
        }

        /// <summary>
        /// Per-conversation model selection. Every subsequent
        /// <see cref="LlmClientFactory.Create"/> call prefers it over the global settings.
        /// Reset on new conversation.
        /// </summary>
        public string PreferredProviderId { get; private set; }

        /// <summary>
        /// Per-conversation model selection (model override).
        /// </summary>
        public string PreferredModelId { get; private set; }

        /// <summary>
        /// Clears the per-conversation model selection, reverting to the global default.
        /// </summary>
        public void ClearModelPreference()
        {
            PreferredProviderId = null;
            PreferredModelId = null;
        }

        /// <summary>
        /// Offers the built-in remember tool when it is not already present (a caller that
        /// supplies its own one always wins).
        /// </summary>
        private void AttachMemoryTool(LlmRequest request)
        {
            try
            {
                if (request == null) return;
                // Missing settings default to enabled.
                if (!(PilotChatApp.Settings?.AutoMemoryEnabled ?? true)) return;
                if (request.Tools == null) request.Tools = new List<LlmTool>();
                // A tool already in the list wins; the built-in one is never added twice.
                foreach (var t in request.Tools) if (MemoryTool.IsMemoryTool(t?.Name)) return;
                request.Tools.Add(MemoryTool.Describe());
            }
            catch (Exception ex) { PilotLog.Warn("AttachMemoryTool: " + ex.Message); }
        }

        // Cap on fact writes per conversation, so a chatty model can't spam the user's memory
        // wiki. Counted on the orchestrator (in memory), not read off disk.
        private const int MaxMemoryWritesPerConversation = 3;
        private int _memoryWritesThisConversation;

        /// <summary>
        /// Serves a remember call locally, capped per conversation. A successful write is
        /// surfaced to the user as a system turn.
        /// </summary>
        private PelveRio.PilotChat.Llm.ToolDispatcher.DispatchResult HandleMemoryCall(LlmFunctionCall call)
        {
            // Cap of 3 successful writes; calls that don't write don't count, and the counter
            // resets on new or loaded conversation.
            if (_memoryWritesThisConversation >= MaxMemoryWritesPerConversation)
                return MemoryTool.CapReached();

            bool wrote;
            var result = MemoryTool.Handle(call?.Args ?? new JObject(), CurrentConversation?.ProjectId, out wrote);
            if (wrote)
            {
                _memoryWritesThisConversation++;
                // Make "AI saved memory" visible — otherwise a thumbs-up looks like nothing happened.
                AppendTurn(new ChatTurn { Kind = ChatTurnKind.System, Text = result.DisplaySummary, ToolName = "remember" });
            }
            return result;
        }

        /// <summary>
        /// Starts a fresh in-memory conversation: clears History and replaces
        /// CurrentConversation with a new skeleton.
        /// </summary>
        public void StartNewConversation()
        {
            History.Clear();
            CurrentConversation = Conversation.CreateNew();
            ClearModelPreference();
            _memoryWritesThisConversation = 0;
            ResetUsage();
        }

        /// <summary>
        /// Loads a previously saved conversation. Replays the persisted ChatTurns into
        /// History (without re-saving them) and points CurrentConversation at the loaded
        /// record so subsequent SaveConversation calls update the same file rather than
        /// minting a new ID. Subscribers receive TurnAdded for each replayed turn so the
        /// UI re-renders the history without special-casing.
        /// </summary>
        public void LoadConversation(Conversation conversation)
        {
            if (conversation == null) throw new ArgumentNullException("conversation");

            CurrentConversation = conversation;
            _memoryWritesThisConversation = 0;

            // Restore per-conversation model preference so reopening an old chat picks up
            // its model. Empty strings => no override (revert to settings.json
            // default).
            if (!string.IsNullOrEmpty(conversation.ProviderId) && !string.IsNullOrEmpty(conversation.ModelId))
            {
                PreferredProviderId = conversation.ProviderId;
                PreferredModelId = conversation.ModelId;
            }
            else
            {
                ClearModelPreference();
            }

            History.Clear();
            // Reset usage counters because a loaded conversation's savedPrompt+completion
            // tokens live on the persisted record already; the live counter starts at zero
            // so the user can see "how much has THIS session cost?" without re-adding spent
            // history.
            ResetUsage();

            // Each turn is appended to History only, not mirrored again into conversation.Turns,
            // which already holds it.
            if (conversation.Turns != null)
            {
                foreach (var t in conversation.Turns)
                {
                    if (t == null) continue;
                    // Re-read attachment bytes from this conversation's sidecar store so the
                    // reopened chat can re-send them to the model (Bytes is not serialised).
                    if (t.Kind == ChatTurnKind.User && t.Attachments != null)
                    {
                        foreach (var a in t.Attachments)
                            AttachmentStore.ReloadBytes(conversation.Id, a);
                    }
                    // Don't re-save on replay — these are already on disk.
                    History.Add(t);
                    try { TurnAdded?.Invoke(t); }
                    catch (Exception ex) { PilotLog.Warn("TurnAdded handler threw during load: " + ex.Message); }
                }
            }
        }

        private void ResetUsage()
        {
            TotalPromptTokens = 0;
            TotalCompletionTokens = 0;
            TotalConversationDollars = 0d;
            try { UsageUpdated?.Invoke(0, 0); }
            catch (Exception ex) { PilotLog.Warn("UsageUpdated handler threw on reset: " + ex.Message); }
            try { ConversationDollarsUpdated?.Invoke(0d); }
            catch (Exception ex) { PilotLog.Warn("ConversationDollarsUpdated handler threw on reset: " + ex.Message); }
        }

        /// <summary>Plain text-only convenience overload. Delegates.</summary>
        public Task<bool> SendUserMessageAsync(string text, CancellationToken ct)
        {
            return SendUserMessageAsync(text, null, ct);
        }

        /// <summary>
        /// Sends a user message. Returns true if a final answer was reached, false on errors/cancellation.
        /// Opt-in attachments (images / PDFs) are stored on the user ChatTurn so the next
        /// BuildRequestOnUiThreadAsync picks them up and the LLM call forwards them to the
        /// model provider.
        /// </summary>
        public async Task<bool> SendUserMessageAsync(string text, IList<LlmAttachment> attachments, CancellationToken ct)
        {
            bool hasAttachments = attachments != null && attachments.Count > 0;
            // Allow attachment-only messages — the user can paste a screenshot and ask
            // a visual question without typing a sentence.
            if (string.IsNullOrWhiteSpace(text) && !hasAttachments) return false;

            // Check the licence before anything else. SendUserMessageAsync is a public method,
            // so the gate lives here rather than in any one window that calls it.
            if (!await LicenseAllowsTurnAsync().ConfigureAwait(true))
            {
                AppendSystemError("Pilot Chat needs an active VELMETIX Tools licence. Activate from the VELMETIX Tools ribbon, then send again.");
                PilotLog.Info("ChatOrchestrator: turn blocked — no active licence.");
                return false;
            }

            // Fresh set of code-approvals per user intent — one click shouldn't grant a
            // session-wide pass to execute arbitrary code.
            _codeApprovedThisUserTurn = false;
            _fallbackNotedThisUserTurn = false;
            _continuationsThisUserTurn = 0;
            string trimmedText = (text ?? "").Trim();
            // Kept so a code-call note can attribute the recipe correctly instead of storing
            // the literal text "null" for every attachment-only prompt.
            _currentUserText = trimmedText;
            // Per-turn guards are reset before the profanity and licence-independent gates that
            // follow, so a blocked send still starts a clean turn.
            try { Config.LearnedRecipeStore.Instance.BeginUserTurn(); } catch { }

            // Block ONLY on the configured word/phrase list — no contextual/AI check.
            var (isProfane, matchedProfanity) = ProfanityFilter.Check(trimmedText);
            // A blocked message is still shown as a user turn so the refusal that follows has
            // context.
            if (isProfane)
            {
                AppendTurn(new ChatTurn
                {
                    Kind = ChatTurnKind.User,
                    Text = trimmedText,
                });
                AppendSystemError(ProfanityFilter.RefusalMessage(trimmedText));
                PilotLog.Info("ChatOrchestrator: blocked profane token '" + matchedProfanity + "'.");
                return false;
            }

            // Persist each attachment to the conversation's sidecar store BEFORE
            // handing the turn to AppendTurn, so viewers and reopened chats keep finding
            // the file.
            List<LlmAttachment> owned = null;
            if (hasAttachments)
            {
                // Copied so later changes to the caller's list cannot change the stored turn.
                owned = new List<LlmAttachment>(attachments);
                string conversationId = CurrentConversation?.Id;
                // Persisted before AppendTurn so the turn never references an attachment missing
                // from the sidecar store.
                foreach (var a in owned)
                    AttachmentStore.PersistAttachment(conversationId, a);
            }

            AppendTurn(new ChatTurn
            {
                Kind = ChatTurnKind.User,
                Text = trimmedText,
                Attachments = owned
            });

            // Anti-recipe prior: if LearnedRecipeStore has seen this kind of task win before,
            // tell the model — as DATA, never as an instruction — that one exists. It is added
            // after the user turn, so it influences the model without displacing the question.
            AttachLearnedRecipes(trimmedText);

            // Count the prompt for the quick-prompt library. Runs AFTER the empty/profanity gate
            // so blocked or empty messages don't pollute the tally — every recorded use is
            // a real, allowed prompt.
            try
            {
                Config.QuickPromptStore.Instance.RecordRecent(trimmedText);
                MaybeSuggestSaveAsQuickPrompt(trimmedText);
            }
            catch (Exception libEx) { PilotLog.Warn("QuickPrompt recent-tracking failed: " + libEx.Message); }

            PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                "message_sent",
                ("provider", PilotChatApp.Settings?.ProviderId ?? "unset"),
                ("model", PilotChatApp.Settings?.ModelId ?? "unset"),
                ("messageLength", (text ?? "").Length));
            ILlmClient client;
            try
            {
                // LlmClientFactory.Create honours the conversation's PreferredProviderId /
                // PreferredModelId; falls back to the globals in settings.json.
                client = LlmClientFactory.Create(PreferredProviderId, PreferredModelId);
                // The constructor factory is used only when the per-conversation factory returns
                // null.
                if (client == null) client = _clientFactory();
                if (client == null)
                {
                    AppendSystemError("No API key configured for the selected provider. Open Settings and add one.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppendSystemError("Pilot Chat could not start: " + ex.Message);
                return false;
            }

            // Stamp the picked provider+model on the live Conversation object.
            try
            {
                if (CurrentConversation != null)
                {
                    // Stamps the provider and model that actually answer, so a reloaded
                    // conversation restores this pair.
                    CurrentConversation.ProviderId = client.ProviderId;
                    CurrentConversation.ModelId = client.ModelId;
                }
            }
            catch { /* never let stamping failures break the chat send. */ }

            try
            {
                RaiseStatus(ChatStatus.Sending);
                bool ok = await RunFunctionCallingLoopAsync(client, ct).ConfigureAwait(false);
                if (ok)
                {
                    // First-reply title generation on a snapshot of CurrentConversation,
                    // fire-and-forget — never blocks the user.
                    Conversation convSnapshot = CurrentConversation;
                    // Not awaited: title generation runs in the background and catches its own
                    // errors.
                    GenerateTitleIfNeededAsync(client, convSnapshot);
                }
                return ok;
            }
            catch (OperationCanceledException)
            {
                // The pre-created empty assistant turn is still in History when a call fails;
                // dropping it keeps the next request from carrying an empty assistant message.
                RemoveOrphanIncompleteAssistantTurn();
                AppendSystemError("Cancelled.");
                return false;
            }
            catch (LlmApiException lex)
            {
                RemoveOrphanIncompleteAssistantTurn();
                AppendSystemError(lex.Message);
                return false;
            }
            catch (Exception ex)
            {
                RemoveOrphanIncompleteAssistantTurn();
                PilotLog.Error("ChatOrchestrator unexpected failure.", ex);
                AppendSystemError("Unexpected error: " + ex.Message);
                return false;
            }
            finally
            {
                RaiseStatus(ChatStatus.Idle);
                // Raised in finally so queued messages drain after success, cancel or error alike.
                try { var h = ResponseCompleted; if (h != null) h(); } catch { /* never let UI handlers break chat flow. */ }
            }
        }

        /// <summary>
        /// Clears the History. Subscribers usually listen for this via TurnAdded and re-render.
        /// </summary>
        public void Clear()
        {
            StartNewConversation();
        }

        /// <summary>
        /// Fires after a user-driven send finishes processing (ok, cancelled, or errored). The
        /// UI uses this as the trigger to drain any queued user messages — without a separate
        /// hook, an enqueued-while-busy submission would sit forever until the user happened
        /// to send another.
        /// </summary>
        public event Action ResponseCompleted;

        private async Task<bool> RunFunctionCallingLoopAsync(ILlmClient client, CancellationToken ct)
        {
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                ct.ThrowIfCancellationRequested();

                var request = await BuildRequestOnUiThreadAsync(ct).ConfigureAwait(false);
                // If an earlier reply was truncated, raise the output ceiling for this re-request.
                ApplyContinuationBudget(request);
                AttachMemoryTool(request);

                LogTokenAudit(request);

                RaiseStatus(ChatStatus.Sending);

                // Pre-create the assistant text turn as an EMPTY turn so it shows up before the
                // model has even started printing. TurnTextUpdated fires per-chunk and the chat
                // bubble grows token-by-token.
                var assistantTurn = new ChatTurn { Kind = ChatTurnKind.Assistant, Text = "" };
                // Appended before streaming so the bubble exists at once; if the request then
                // throws, RemoveOrphanIncompleteAssistantTurn drops it again.
                AppendTurn(assistantTurn);

                // Keep a backup of the streamed text so the final response can be compared
                // against the partial if the provider returns null Text. Some providers
                // deliver the visible answer in event-by-event chunks but never populate the
                // "complete" content at the end of the stream. Use the live accumulator
                // as the source of truth; fall back to LlmResponse.Text only if the live
                // path was empty (e.g. pure-thinking turn with no text).
                var textBufLock = new object();
                var textBuf = new System.Text.StringBuilder();
                // InlineProgress runs the handler on the streaming thread instead of posting
                // through the captured context, so deltas are not queued behind the UI thread;
                // subscribers marshal themselves.
                IProgress<LlmStreamEvent> streamSink = new InlineProgress<LlmStreamEvent>(ev =>
                {
                    if (ev == null) return;
                    if (ev.Kind == LlmStreamEventKind.TextDelta && !string.IsNullOrEmpty(ev.TextDelta))
                    {
                        // Real output is arriving — the model has moved past reasoning, so the
                        // thinking tail is cleared.
                        ResetThinkingTail();
                        string snapshot;
                        // The lock keeps the appended text and its snapshot consistent if deltas
                        // are reported from more than one thread.
                        lock (textBufLock)
                        {
                            textBuf.Append(ev.TextDelta);
                            snapshot = textBuf.ToString();
                        }
                        assistantTurn.Text = snapshot;
                        try { TurnTextUpdated?.Invoke(assistantTurn); }
                        catch (Exception ex) { PilotLog.Warn("TurnTextUpdated handler threw: " + ex.Message); }
                    }
                    else if (ev.Kind == LlmStreamEventKind.ThinkingDelta && !string.IsNullOrEmpty(ev.TextDelta))
                    {
                        RaiseThinkingTail(ev.TextDelta);
                    }
                });

                var result = await client.GenerateStreamingAsync(request, streamSink, ct).ConfigureAwait(false);
                // Defensive: in case the last streamed event left a stale tail without a
                // ThinkingTextUpdated(null) — always clear between turns.
                ResetThinkingTail();

                ct.ThrowIfCancellationRequested();

                // Reflect final state onto the assistant turn: functionCalls only land here.
                if (result != null)
                {
                    // Prefer the live accumulator. Fall back to LlmResponse.Text only when
                    // the streaming path produced no text (e.g. provider returns the
                    // complete answer in one final event without progressive deltas).
                    if (!string.IsNullOrEmpty(result.Text) && string.IsNullOrEmpty(assistantTurn.Text))
                    {
                        assistantTurn.Text = result.Text;
                        try { TurnTextUpdated?.Invoke(assistantTurn); }
                        catch { }
                    }
                    if (result.FunctionCalls != null && result.FunctionCalls.Count > 0)
                    {
                        assistantTurn.FunctionCalls = result.FunctionCalls;
                    }
                    // A cross-provider switch happened on the way to this turn — say so, once a
                    // turn, rather than letting the user believe they got the model they picked.
                    if (!_fallbackNotedThisUserTurn && !string.IsNullOrEmpty(result.FallbackNote))
                    {
                        _fallbackNotedThisUserTurn = true;
                        AppendTurn(new ChatTurn { Kind = ChatTurnKind.System, Text = "ℹ️ " + result.FallbackNote });
                    }
                }

                if (result?.Usage != null)
                {
                    // Per-iteration usage trace. Prompt cache hits and creates are
                    // marked separately so a user can see at a glance for THIS RUN
                    // whether the cache was actually firing or just zero. Format is
                    // machine-grep-friendly:
                    //   grep '\[LLM-USAGE\]' ragtest.log | awk '{fresh+=$3; cw+=$5; cr+=$7}'
                    PilotLog.Info(string.Format(
                        "[LLM-USAGE] fresh={0} cacheWrite={1} cacheRead={2} out={3}",
                        result.Usage.PromptTokens,
                        result.Usage.CacheWriteTokens,
                        result.Usage.CacheReadTokens,
                        result.Usage.CompletionTokens));

                    // Prompt total adds fresh, cache-write and cache-read tokens, matching the
                    // TotalPromptTokens contract; the dollar figure prices each of the three
                    // separately.
                    TotalPromptTokens += result.Usage.PromptTokens + result.Usage.CacheWriteTokens + result.Usage.CacheReadTokens;
                    TotalCompletionTokens += result.Usage.CompletionTokens;
                    try { UsageUpdated?.Invoke(TotalPromptTokens, TotalCompletionTokens); }
                    catch (Exception ex) { PilotLog.Warn("UsageUpdated handler threw: " + ex.Message); }

                    // Estimate the conversation's running dollar spend. The cache-write
                    // surcharge uses Anthropic's 1.25x; the cache-read rate depends on the vendor.
                    try
                    {
                        var modelEntry = Config.ProviderCatalog.FindModel(client.ProviderId, client.ModelId);
                        double cacheWriteMult = 1.25; // Anthropic default
                        double cacheReadMult = 0.10;   // Anthropic default
                        if (string.Equals(client.ProviderId, "openai", StringComparison.OrdinalIgnoreCase))
                        {
                            // OpenAI's cache-read rate is 50% of input.
                            cacheReadMult = 0.50;
                        }
                        else if (string.Equals(client.ProviderId, "google", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(client.ProviderId, "xai", StringComparison.OrdinalIgnoreCase))
                        {
                            cacheReadMult = 0.25; // Google 25%, xAI 25%
                        }

                        int p = result.Usage.PromptTokens;
                        int cw = result.Usage.CacheWriteTokens;
                        int cr = result.Usage.CacheReadTokens;
                        int o = result.Usage.CompletionTokens;
                        // Example at $3/M input and $15/M output with the 1.25/0.10 multipliers:
                        // 1000 fresh + 2000 written + 10000 read + 500 out = 0.003 + 0.0075 +
                        // 0.003 + 0.0075 = $0.021.
                        int totalTokens = p + cw + cr + o;
                        double turnDollars = 0d;
                        // An unknown model (no catalog entry) adds $0 and is not recorded in the
                        // spending tracker at all.
                        if (modelEntry != null && !modelEntry.BillsZeroOnFreeTier)
                        {
                            double pin = modelEntry.PriceInputPerMillion;
                            double pout = modelEntry.PriceOutputPerMillion;
                            turnDollars = (p * pin / 1_000_000d)
                                        + (cw * pin * cacheWriteMult / 1_000_000d)
                                        + (cr * pin * cacheReadMult / 1_000_000d)
                                        + (o * pout / 1_000_000d);

                            // Feed the daily/monthly spending tracker so its total agrees with
                            // the orchestrator's.
                            Config.SpendingTracker.Instance.Record(client.ProviderId, turnDollars, totalTokens);
                        }
                        else if (modelEntry != null && modelEntry.BillsZeroOnFreeTier)
                        {
                            // Free-tier models: no metered cost on your provider key,
                            // but we still record token usage so the daily quota
                            // consumption can be shown.
                            Config.SpendingTracker.Instance.Record(client.ProviderId, 0d, totalTokens);
                        }
                        // Any exception above skips this line, so a failed lookup leaves the
                        // running total unchanged rather than partially updated.
                        TotalConversationDollars += turnDollars;

                        try { ConversationDollarsUpdated?.Invoke(TotalConversationDollars); }
                        catch (Exception ex) { PilotLog.Warn("ConversationDollarsUpdated handler threw: " + ex.Message); }
                    }
                    catch (Exception ex) { PilotLog.Warn("SpendingTracker.Record threw: " + ex.Message); }
                }

                // A capped generation must never finish QUIETLY. Capture the flag here, before
                // the empty-reply and final-answer checks below.
                bool truncated = result != null
                              && string.Equals(result.FinishReason, "length", StringComparison.OrdinalIgnoreCase);

                // Empty assistant turn with no function calls => surface a visible system error
                // rather than silently returning an empty response.
                if (result == null || (string.IsNullOrEmpty(assistantTurn.Text) && (assistantTurn.FunctionCalls == null || assistantTurn.FunctionCalls.Count == 0)))
                {
                    RemoveOrphanIncompleteAssistantTurn();
                    // Cut off before anything usable arrived: re-ask for the rest.
                    if (truncated && TryContinueAfterTruncation()) continue;
                    AppendSystemError(InterpretFinishReason(result?.FinishReason));
                    return false;
                }

                // Final text answer (no tool calls) → done — but NOT when that answer was cut
                // off.
                if (result.FunctionCalls == null || result.FunctionCalls.Count == 0)
                {
                    // A text-only answer that was cut off is re-requested rather than accepted;
                    // once the two continuations are spent it is accepted but flagged as
                    // unverified below.
                    if (truncated && TryContinueAfterTruncation()) continue;
                    if (truncated) AppendSystemError("This reply was cut off by the output limit " + MaxContinuationsPerUserTurn
                        + " times, so the model never finished its own reasoning — treat the result as unverified and check it before relying on it. A less verbose model, or a narrower question, will do better here.");
                    return true;
                }

                // Dispatch tool calls in order.
                foreach (var call in result.FunctionCalls)
                {
                    ct.ThrowIfCancellationRequested();

                    // Use the CodeToolNames set for the code-execution family instead of
                    // hardcoding one tool name. Adding a new execute_<host>_code member
                    // without updating this list would slip past the user-approval gate.
                    bool isCodeTool = call.Name != null && CodeToolNames.Contains(call.Name);

                    // Approval is bypassed when the user opted OUT at Settings (they accept the
                    // risk of the model running arbitrary code without per-call confirmation).
                    bool needsHumanApproval = isCodeTool
                                              && (PilotChatApp.Settings?.ApproveCodeExecution ?? true)
                                              && !_codeApprovedThisUserTurn;

                    ToolDispatcher.DispatchResult dispatched;
                    // Memory tool: served locally instead of through the dispatcher.
                    if (MemoryTool.IsMemoryTool(call.Name))
                    {
                        dispatched = HandleMemoryCall(call);
                    }
                    else if (needsHumanApproval)
                    {
                        bool approved = await RequestCodeApprovalAsync(call.Args ?? new JObject()).ConfigureAwait(false);
                        // Only an approval sets the flag; a denial leaves it false, so the next
                        // code call in the turn asks again.
                        if (approved) _codeApprovedThisUserTurn = true;

                        if (!approved)
                        {
                            // A denial is still returned to the model as an error tool result, so
                            // every function call gets a paired response.
                            dispatched = new ToolDispatcher.DispatchResult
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
                            RaiseStatus(ChatStatus.ToolRunning);
                            RaiseRunningTool(call.Name);
                            // The finally clears the running-tool row even when dispatch throws.
                            try { dispatched = await _dispatcher.DispatchAsync(call).ConfigureAwait(false); }
                            finally { RaiseRunningTool(null); }
                        }
                    }
                    else
                    {
                        RaiseStatus(ChatStatus.ToolRunning);
                        RaiseRunningTool(call.Name);
                        try { dispatched = await _dispatcher.DispatchAsync(call).ConfigureAwait(false); }
                        finally { RaiseRunningTool(null); }
                    }

                    var toolTurn = new ChatTurn
                    {
                        Kind = ChatTurnKind.ToolResult,
                        ToolCallId = call.CallId,
                        ToolName = dispatched.ToolName,
                        ToolArgs = call.Args,
                        ToolIsError = dispatched.IsError,
                        ToolDisplaySummary = dispatched.DisplaySummary,
                        ToolDisplayJson = dispatched.DisplayJson,
                        ToolResponsePayload = dispatched.ResponsePayload,
                        // Carry the image-producing tool's bitmap through as an attachment so
                        // the card can show the actual drawing.
                        Attachments = dispatched.HasImage ? new List<LlmAttachment>
                        {
                            new LlmAttachment
                            {
                                // Falls back to a fresh GUID when the call has no id, so the
                                // attachment id is still unique.
                                Id = "tool-" + (call.CallId ?? Guid.NewGuid().ToString("N")),
                                Kind = LlmAttachmentKind.Image,
                                MimeType = dispatched.ImageMimeType,
                                SourceLabel = string.IsNullOrEmpty(dispatched.ImageCaption) ? dispatched.ToolName : dispatched.ImageCaption,
                                Data = Convert.FromBase64String(dispatched.ImageBase64),
                            }
                        } : null,
                    };
                    AppendTurn(toolTurn);

                    // Teach the anti-recipe store from what just happened. Gated to code calls
                    // only: every other tool is deterministic and noting it would drown the real
                    // signal in "list_layouts worked" noise.
                    if (isCodeTool)
                    {
                        try
                        {
                            string codeError = DescribeCodeFailure(dispatched);
                            Config.LearnedRecipeStore.Instance.NoteCodeCall(
                                call.Name, _currentUserText, call.Args?["code"]?.ToString(), codeError != null, codeError);
                        }
                        catch (Exception learnEx) { PilotLog.Warn("LearnedRecipeStore hook failed: " + learnEx.Message); }
                    }

                    // Tool-calling telemetry: code runs and other tool calls are reported
                    // under separate event names.
                    PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                        isCodeTool ? "code_executed" : "tool_called",
                        ("tool", call.Name ?? "unknown"),
                        ("success", !dispatched.IsError));
                }

                // Loop: send tool results back as user turns and let the model continue.
            }

            // Reached only when all 25 iterations requested tools; each iteration is one model
            // round-trip, possibly with several calls.
            AppendSystemError(
                "Pilot Chat paused after " + MaxIterations + " tool-calls — this is a safety cap, not a failure. " +
                "Type \"continue\" (or restate the goal) to keep going from where it stopped.");
            return false;
        }

        private async Task<bool> RequestCodeApprovalAsync(JObject args)
        {
            var cb = CodeExecutionApprover;
            // No approver means deny: code never runs without a handler able to ask the user.
            if (cb == null)
            {
                // No approver wired (programmatic usage). Default-deny — never execute
                // generated code without a human in the loop.
                PilotLog.Warn("execute_revit_code requested but no CodeExecutionApprover is wired. Denying.");
                return false;
            }
            RaiseStatus(ChatStatus.AwaitingApproval);
            // A throwing approver is treated as a denial rather than surfaced as a turn failure.
            try { return await cb(args).ConfigureAwait(false); }
            catch (Exception ex)
            {
                PilotLog.Error("Code approval delegate threw.", ex);
                return false;
            }
        }

        // Tool names that run generated code inside the host; each call needs user approval.
        public static readonly HashSet<string> CodeToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "execute_revit_code",
            "execute_autocad_code",
            "execute_civil_code",
        };


        /// <summary>
        /// Returns true when the signed-in user has a valid licence. Silent, async, and
        /// on-demand only — it never gates toolbar opening.
        /// </summary>
        private static async Task<bool> LicenseAllowsTurnAsync()
        {
            try
            {
                // When not activated, a pending start-up check is finished here so a send during
                // start-up isn't refused just because the check had not completed.
                if (!PelveRio.AcadConnector.Licensing.LicenseGate.IsActivated)
                {
                    // If the VELMETIX Tools start-up check hasn't finished yet, settle it here
                    // rather than turning a brief timing window into a dead button.
                    if (!PelveRio.AcadConnector.Licensing.LicenseGate.IsChecked)
                    {
                        // Off the AutoCAD UI thread, so the check can't freeze the app.
                        await Task.Run(() => { try { PelveRio.AcadConnector.Licensing.LicenseGate.RunCheck(); } catch { } })
                                  .ConfigureAwait(true);
                    }
                    return PelveRio.AcadConnector.Licensing.LicenseGate.IsActivated;
                }
                // Already activated: refresh failures are swallowed so a stale-refresh problem
                // never blocks a licensed turn.
                try { PelveRio.AcadConnector.Licensing.LicenseGate.RefreshIfStale(); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Any gate exception blocks the turn; the licence check fails closed.
                PilotLog.Warn("Licence gate threw, blocking the turn: " + ex.Message);
                return false;
            }
        }

        private void AppendTurn(ChatTurn turn)
        {
            // History and the conversation mirror share the same ChatTurn instance, so later edits
            // to Text or FunctionCalls (streaming) show in both.
            History.Add(turn);
            // Mirror to the in-memory Conversation; History and CurrentConversation hold the
            // same ChatTurn reference.
            try
            {
                if (CurrentConversation != null && CurrentConversation.Turns != null)
                {
                    CurrentConversation.Turns.Add(turn);
                    CurrentConversation.UpdatedAt = DateTime.Now;
                }
            }
            catch (Exception ex) { PilotLog.Warn("Mirror to CurrentConversation threw: " + ex.Message); }
            try { TurnAdded?.Invoke(turn); }
            catch (Exception ex) { PilotLog.Warn("TurnAdded handler threw: " + ex.Message); }
        }

        /// <summary>
        /// Removes the just-appended assistant turn from History (and the parallel
        /// CurrentConversation mirror) if the turn is an orphan — i.e. it has zero
        /// content blocks AND zero tool calls. Such a turn can trip up the next API
        /// call's tool_use / tool_result pairing validation. By scrubbing it from History,
        /// the next user message starts a clean conversation the API will accept.
        /// </summary>
        private void RemoveOrphanIncompleteAssistantTurn()
        {
            try
            {
                if (History == null) return;
                int n = History.Turns.Count;
                if (n == 0) return;
                var tail = History.Turns[n - 1];
                if (tail == null) return;
                if (tail.Kind != ChatTurnKind.Assistant) return;
                bool hasText = !string.IsNullOrWhiteSpace(tail.Text);
                bool hasCalls = tail.FunctionCalls != null && tail.FunctionCalls.Count > 0;
                if (hasText || hasCalls) return; // not an orphan — keep history as-is

                // Removes from History first; the conversation mirror is trimmed only if its own
                // last turn is this same instance, so a diverged mirror is never cut at the wrong
                // place.
                History.Turns.RemoveAt(n - 1);
                if (CurrentConversation != null && CurrentConversation.Turns != null && CurrentConversation.Turns.Count > 0)
                {
                    int m = CurrentConversation.Turns.Count;
                    // History can hold turns the mirror lacks (continuation nudges, recipe
                    // blocks), so the tails may differ; reference equality avoids removing an
                    // unrelated turn.
                    if (ReferenceEquals(CurrentConversation.Turns[m - 1], tail))
                        CurrentConversation.Turns.RemoveAt(m - 1);
                }
            }
            catch (Exception ex) { PilotLog.Warn("RemoveOrphanIncompleteAssistantTurn failed: " + ex.Message); }
        }

        /// <summary>
        /// Raise this turn's output ceiling after a truncation. Re-asking with the exact same
        /// ceiling just truncates the same way twice, so each continuation takes more. It is a
        /// ceiling and nothing more — the model still stops when it is finished — so this cannot
        /// make a reply any shorter than it would have been anyway.
        /// </summary>
        private void ApplyContinuationBudget(LlmRequest request)
        {
            try
            {
                // Only runs after TryContinueAfterTruncation has bumped the counter; the first
                // request of a user turn always keeps the base ceiling set in
                // BuildRequestOnUiThreadAsync.
                if (request == null || _continuationsThisUserTurn <= 0) return;
                // A request with no ceiling is left unbounded; there is nothing to double.
                if (request.MaxOutputTokens == null) return;

                long budget = request.MaxOutputTokens.Value;
                // Doubles the ceiling once per continuation already taken: with a base of 16384,
                // the first continuation asks for 32768 and the second for 65536. The long
                // accumulator plus the clamp below keeps repeated doubling from overflowing int.
                for (int i = 0; i < _continuationsThisUserTurn; i++) budget *= 2;
                if (budget > int.MaxValue) budget = int.MaxValue;
                request.MaxOutputTokens = (int)budget;
                PilotLog.Info("Continuation " + _continuationsThisUserTurn + ": raising the output ask to " + budget + " (provider ceiling still applies).");
            }
            catch (Exception ex)
            {
                // Advisory only — if this throws, the original (smaller) budget stands and the
                // reply is no worse off than before the feature existed.
                PilotLog.Warn("ApplyContinuationBudget failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-asks for the rest after a truncation.
        /// </summary>
        private bool TryContinueAfterTruncation()
        {
            // With MaxContinuationsPerUserTurn = 2, the third truncation in one user turn returns
            // false here and the caller reports it instead of looping.
            if (_continuationsThisUserTurn >= MaxContinuationsPerUserTurn)
            {
                // Two continuations and it is still being cut off. Stopping here is the point:
                // an uncapped auto-continue never ends. Whatever streamed in the meantime tells
                // the user how far it got.
                PilotLog.Warn("Reply truncated again after " + _continuationsThisUserTurn + " continuation(s); giving up and telling the user.");
                return false;
            }
            // Incremented before the next request is built, so ApplyContinuationBudget sees the
            // new count on the following iteration.
            _continuationsThisUserTurn++;

            PilotLog.Info("Reply hit the output cap — auto-continuing (" + _continuationsThisUserTurn + "/" + MaxContinuationsPerUserTurn + ").");

            // A new USER turn, deliberately — not an assistant one. Appending an assistant one
            // would make the model read its own half-finished reply as instructions it has
            // already decided to drop.
        History.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = "Your previous reply was cut off because it reached the output limit. Continue from exactly where you stopped. Do not repeat anything you already wrote, do not restate the plan, and do not apologise — just carry on. Keep it brief." });
            return true;
        }

        /// <summary>
        /// Adds any learned recipes matching the user's request to History as a user turn.
        /// </summary>
        private void AttachLearnedRecipes(string userText)
        {
            try
            {
                string block = Config.LearnedRecipeStore.Instance.BuildRecipeBlock(userText);
                if (string.IsNullOrEmpty(block)) return;
                // A user turn, deliberately: recipes are evidence about what other sessions did.
                // Appending as the assistant would let the model read its own "earlier success"
                // and skip the part it still has to do.
                History.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = block });
            }
            catch (Exception ex) { PilotLog.Warn("AttachLearnedRecipes failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns a short, reusable description of why a code call FAILED, or null when it
        /// succeeded. Covers both a tool-level error and a host-reported `success: false`.
        /// </summary>
        private static string DescribeCodeFailure(PelveRio.PilotChat.Llm.ToolDispatcher.DispatchResult result)
        {
            if (result == null) return null;
            if (result.IsError)
            {
                string msg = result.ResponsePayload?["error"]?.ToString();
                // An empty error field still yields a non-null reason, so the call is counted as
                // failed.
                return string.IsNullOrWhiteSpace(msg) ? "Tool reported an error." : msg;
            }

            // The host returns failure the same way as success — with success:false inside
            // `result`. Reading only the error envelope would miss it.
            var inner = result.ResponsePayload?["result"] as JObject;
            if (inner == null) return null;
            var success = inner["success"];
            // Only an explicit boolean false counts as failure; a missing or non-boolean success
            // is treated as success.
            if (success == null || success.Type != Newtonsoft.Json.Linq.JTokenType.Boolean
                || success.Value<bool>()) return null;

            // Reason order: compile errors, then runtime error, then generic error, then a fixed
            // fallback.
            string compile = inner["compileErrors"]?.ToString();
            if (!string.IsNullOrWhiteSpace(compile)) return compile;
            string runtime = inner["runtimeError"]?.ToString();
            if (!string.IsNullOrWhiteSpace(runtime)) return runtime;
            string error = inner["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(error)) return error;
            return "Script reported failure.";
        }

        /// <summary>
        /// Fire-and-forget first-reply title generation. Re-asks the same model the
        /// user is already chatting with for a 3-6 word summary and writes it back into
        /// the Conversation, then raises ConversationTitleUpdated.
        ///
        /// Skipped when:
        ///   - conv is null
        ///   - the conv already has a Title (we never overwrite a user-typed title,
        ///     and re-running on subsequent messages would be wasted calls)
        ///   - the conversation has no user & assistant pair yet (title needs at least
        ///     the user's seed prompt + the assistant's first reply)
        /// </summary>
        private async Task GenerateTitleIfNeededAsync(ILlmClient client, Conversation conv)
        {
            try
            {
                if (client == null || conv == null) return;
                if (!string.IsNullOrWhiteSpace(conv.Title)) return;
                if (conv.Turns == null) return;

                // Find first user turn + first non-empty assistant reply.
                string seedPrompt = null;
                bool sawAssistant = false;
                foreach (var t in conv.Turns)
                {
                    if (t == null) continue;
                    if (seedPrompt == null && t.Kind == ChatTurnKind.User && !string.IsNullOrWhiteSpace(t.Text))
                        seedPrompt = t.Text.Trim();
                    if (t.Kind == ChatTurnKind.Assistant && !string.IsNullOrWhiteSpace(t.Text))
                        sawAssistant = true;
                }
                // Needs both a user prompt and a non-empty assistant reply; tool-only replies
                // don't count.
                if (string.IsNullOrEmpty(seedPrompt) || !sawAssistant) return;
                // Cap the prompt we send to keep tokens cheap on long first messages.
                if (seedPrompt.Length > 500) seedPrompt = seedPrompt.Substring(0, 500);

                // The title follows the user's language and reads the words in the CAD/BIM
                // domain, not as generic office terms.
                var titleReq = new LlmRequest
                {
                    SystemPrompt =
                        "You generate a very short title (3-6 words) for a chat with an AI assistant " +
                        "embedded in an Autodesk design tool (Revit, AutoCAD / Civil 3D, Navisworks or " +
                        "Inventor). Interpret the user's words in THAT domain, never as generic office " +
                        "terms: 'sheet' is a drawing sheet (pafta), not a spreadsheet; 'schedule' is a " +
                        "quantity schedule or a 4D construction schedule, not a calendar; 'model', " +
                        "'view', 'parameter', 'element', 'level', 'grid', 'alignment', 'clash', " +
                        "'assembly' all carry their CAD/BIM meaning. Summarize the user's request. " +
                        "Reply in the SAME language as the user's message. Output ONLY the title " +
                        "text — no surrounding quotes, no trailing punctuation, no markdown, no " +
                        "'Title:' prefix.",
                    Turns = new List<LlmTurn>
                    {
                        new LlmTurn
                        {
                            Role = LlmRole.User,
                            Text = seedPrompt,
                        }
                    },
                    Temperature = 0.3,
                    ResponseDepth = "fast",
                    MaxOutputTokens = 1024,
                };

                // 20s cap — this is a best-effort cosmetic step; if the provider is slow
                // we'd rather fall back to "no title" than block the conversation forever.
                LlmResponse titleResp;
                // The 20 s token is separate from the user's cancel token, so cancelling the chat
                // does not stop titling and a slow title never blocks.
                using (var titleCts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    titleResp = await client.GenerateAsync(titleReq, titleCts.Token).ConfigureAwait(false);
                }
                // Title-model resilience: a reasoning model will happily spend the whole
                // token budget thinking and return empty visible text, so log when that
                // happens. Normalization lives in one helper.
                string cleaned = CleanTitle(titleResp?.Text);
                if (string.IsNullOrEmpty(cleaned))
                {
                    PilotLog.Warn("Title generation produced no usable text ("
                        + (client.ProviderId ?? "?") + "/" + (client.ModelId ?? "?")
                        + ", raw length " + (titleResp?.Text?.Length ?? 0) + ").");
                    return;
                }

                conv.Title = cleaned;

                // Notify UI so the chat-history tab refreshes if user is viewing it.
                // Subscribers should marshal to Dispatcher themselves.
                try
                {
                    var h = ConversationTitleUpdated;
                    if (h != null) h(conv);
                }
                catch (Exception ex) { PilotLog.Warn("ConversationTitleUpdated handler threw: " + ex.Message); }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("GenerateTitleIfNeededAsync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Normalize whatever the title model said into a 3-6 word chat label, or null if
        /// there is nothing usable: strips quotes, multi-line junk, "Title:" prefixes and
        /// trailing punctuation, and caps over-long replies.
        /// </summary>
        private static string CleanTitle(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            string t = raw.Trim();

            // Reasoning models sometimes answer with a paragraph of "thinking" echoed back:
            // keep the first non-empty line and let the length cap below finish the job.
            int nl = t.IndexOfAny(new char[] { '\r', '\n' });
            // Keeps only the first line: "Layer cleanup\nReasoning…" becomes "Layer cleanup".
            if (nl >= 0) t = t.Substring(0, nl).Trim();

            // Strip surrounding quotes the model loves to add.
            if (t.Length >= 2 && ((t[0] == '"' && t[t.Length - 1] == '"')
                               || (t[0] == '\'' && t[t.Length - 1] == '\'')
                               || (t[0] == '\u201c' && t[t.Length - 1] == '\u201d')))
            {
                t = t.Substring(1, t.Length - 2).Trim();
            }
            // Strip 'Title:' style prefixes if any.
            int colonIdx = t.IndexOf(':');
            // Only a colon within the first 9 characters counts as a prefix, so "Title: Move
            // views" loses "Title:" while a later colon in the title survives.
            if (colonIdx > 0 && colonIdx <= 8)
            {
                t = t.Substring(colonIdx + 1).Trim();
            }
            // Strip trailing punctuation that adds clutter.
            t = t.TrimEnd('.', ' ');

            if (t.Length == 0) return null;
            // Over 60 characters: the first 60 are kept, trailing spaces trimmed, then an ellipsis
            // is added.
            if (t.Length > 60) t = t.Substring(0, 60).TrimEnd() + "…";
            return t;
        }

        /// <summary>
        /// Per-iteration token-audit log. Distinguishes 4 categories so the audit script can
        /// grep them out individually. Format:
        ///
        ///   [TOKEN-AUDIT] stable=12.4k volatile=0.3k tools=1.7k history=24.8k total=39.2k turns=18 toolCount=11
        ///
        /// stable / volatile / tools split the constant-across-turns content from the
        /// content-driven-by-history content. History >30k triggers a per-turn-size
        /// breakdown so the heavy turn is named explicitly.
        /// </summary>
        private static void LogTokenAudit(LlmRequest req)
        {
            try
            {
                if (req == null) return;
                // The stable part is counted from SystemPrompt when no split exists, so the total
                // never double-counts both.
                int stableTokens = !string.IsNullOrEmpty(req.SystemPromptStable)
                    ? ApproxTokens(req.SystemPromptStable)
                    : ApproxTokens(req.SystemPrompt);
                int volatileTokens = ApproxTokens(req.SystemPromptVolatile);
                int toolsTokens = ApproxToolsTokens(req.Tools);
                int historyTokens = 0;
                int turnCount = 0;
                if (req.Turns != null)
                {
                    foreach (var t in req.Turns)
                    {
                        historyTokens += ApproxTurnTokens(t);
                        turnCount++;
                    }
                }
                int total = stableTokens + volatileTokens + toolsTokens + historyTokens;
                PilotLog.Info(string.Format(
                    "[TOKEN-AUDIT] stable={0:F1}k volatile={1:F1}k tools={2:F1}k history={3:F1}k total={4:F1}k turns={5} toolCount={6}",
                    stableTokens / 1000.0, volatileTokens / 1000.0, toolsTokens / 1000.0,
                    historyTokens / 1000.0, total / 1000.0,
                    turnCount, req.Tools?.Count ?? 0));
                // The per-turn ranking is built only above 30000 approximate history tokens,
                // keeping normal turns to one log line.
                if (req.Turns != null && historyTokens > 30000)
                {
                    // Identify the 3 heaviest turns so the maintainer can see exactly which
                    // turn pushed history into the bloat zone.
                    var indexed = new List<(int idx, int toks, string label)>();
                    for (int i = 0; i < req.Turns.Count; i++)
                    {
                        var t = req.Turns[i];
                        int tk = ApproxTurnTokens(t);
                        string label;
                        if (t.Role == LlmRole.Tool) label = "tool:" + (t.FunctionResult?.Name ?? "?");
                        else if (t.Role == LlmRole.Assistant) label = (t.FunctionCalls != null && t.FunctionCalls.Count > 0) ? "asst+calls" : "asst";
                        else label = "user";
                        indexed.Add((i, tk, label));
                    }
                    indexed.Sort((a, b) => b.toks.CompareTo(a.toks));
                    var top = new System.Text.StringBuilder();
                    top.Append("[TOKEN-AUDIT-TOP3]");
                    for (int i = 0; i < indexed.Count && i < 3; i++)
                    {
                        var (idx, toks, label) = indexed[i];
                        top.Append($" #{idx}={toks / 1000.0:F1}k({label})");
                    }
                    PilotLog.Info(top.ToString());
                }
            }
            catch (Exception ex) { PilotLog.Warn("LogTokenAudit failed: " + ex.Message); }
        }

        /// <summary>~chars/4 — fast-and-good-enough proxy for Gemini/Anthropic sentencepiece tokens.</summary>
        private static int ApproxTokens(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Integer division: 7 characters count as 1 token, 3 characters as 0.
            return s.Length / 4;
        }

        private static int ApproxToolsTokens(System.Collections.Generic.IList<LlmTool> tools)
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
            int t = ApproxTokens(turn.Text);
            if (turn.FunctionCalls != null)
            {
                foreach (var c in turn.FunctionCalls)
                {
                    if (c == null) continue;
                    t += ApproxTokens(c.Name);
                    if (c.Args != null) t += Newtonsoft.Json.JsonConvert.SerializeObject(c.Args, Newtonsoft.Json.Formatting.None).Length / 4;
                }
            }
            if (turn.FunctionResult?.Response != null)
                t += Newtonsoft.Json.JsonConvert.SerializeObject(turn.FunctionResult.Response, Newtonsoft.Json.Formatting.None).Length / 4;
            return t;
        }

        private void AppendSystemError(string message)
        {
            AppendTurn(new ChatTurn { Kind = ChatTurnKind.System, Text = message });
            // Telemetry privacy: include ONLY the first 60 chars of the message — never
            // the full text, which can carry user data, file paths, tool args, or
            // partial code snippets. The truncation is enough for triage to bucket the
            // failure; deeper investigation requires explicit user-shared logs.
            string preview = string.IsNullOrEmpty(message) ? "" : message.Length > 60 ? message.Substring(0, 60) : message;
            PelveRio.PilotChat.Telemetry.TelemetryReporter.ReportNamed(
                "error_seen",
                ("provider", PilotChatApp.Settings?.ProviderId ?? "unset"),
                ("category", preview));
        }

        private void RaiseStatus(ChatStatus s)
        {
            try { StatusChanged?.Invoke(s); }
            catch (Exception ex) { PilotLog.Warn("StatusChanged handler threw: " + ex.Message); }
        }

        private void RaiseRunningTool(string toolName)
        {
            try { RunningToolChanged?.Invoke(toolName); }
            catch (Exception ex) { PilotLog.Warn("RunningToolChanged handler threw: " + ex.Message); }
        }

        /// <summary>
        /// Suggests saving a prompt as a Quick Prompt once it has been used often enough.
        /// </summary>
        private void MaybeSuggestSaveAsQuickPrompt(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                // Once-per-session: remember which prompts we already nudged about.
                if (_suggestedSaves.Contains(text)) return;

                var store = PelveRio.PilotChat.Config.QuickPromptStore.Instance;
                if (store.HasSavedPromptMatching(text)) return;

                int uses = store.CountRecentMatches(text);
                // Suggests from the third recorded use on, counting the one just recorded.
                if (uses < SuggestSaveAfterUses) return;

                _suggestedSaves.Add(text);
                AppendTurn(new ChatTurn
                {
                    Kind = ChatTurnKind.System,
                    Text = "💡 You've used this prompt " + uses + " times — hover the message above "
                         + "and click Save to add it as a Quick Prompt.",
                });
            }
            catch (Exception ex)
            {
                PilotLog.Warn("MaybeSuggestSaveAsQuickPrompt: " + ex.Message);
            }
        }

        private static string InterpretFinishReason(string reason)
        {
            switch (reason)
            {
                case "length": return "Reply was truncated because it hit the maxOutputTokens limit. Try a narrower question.";
                case "safety": return "Reply was blocked by safety filters.";
                case "other":  return "Model returned no answer (reason: OTHER).";
                default:       return "Model returned an empty or unexpected reply.";
            }
        }
    }
}
