/*
 * Keeps the live, observable list of chat turns and turns it into the request form the model
 * receives. Add appends a turn and then trims the oldest turns once a rough token estimate
 * (characters divided by four) exceeds MaxApproxTokens. GetTurns maps the stored turns to LlmTurn
 * objects, drops system turns, and shrinks oversized tool payloads. NormalizeForProvider then
 * repairs the ordering and pairing of that copy without touching the stored turns. The same
 * 4000-character cap is used both for truncating tool payloads and for counting them toward the
 * token budget.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.Chat
{
    internal sealed class ConversationHistory
    {
        /// <summary>
        /// Caps a serialized tool payload, both in what is sent to the model and in what counts
        /// toward the token estimate.
        /// </summary>
        private const int MaxToolResultChars = 4000;

        private readonly ObservableCollection<ChatTurn> _turns = new ObservableCollection<ChatTurn>();

        public ObservableCollection<ChatTurn> Turns => _turns;

        /// <summary>
        /// This budget is in approximate tokens, so the default of 60000 allows about 240000
        /// counted characters.
        /// </summary>
        public int MaxApproxTokens { get; set; } = 60000;

        public int Count => _turns.Count;

        public void Add(ChatTurn turn)
        {
            if (turn == null) throw new ArgumentNullException(nameof(turn));
            _turns.Add(turn);
            // Trimming runs only here, so lowering MaxApproxTokens has no effect until the next
            // turn is added.
            TrimIfNeeded();
        }

        public void Clear() => _turns.Clear();

        /// <summary>
        /// The lists are copied into new lists, so changing the returned turns does not change the
        /// stored turns. System turns are never sent.
        /// </summary>
        public List<LlmTurn> GetTurns()
        {
            var turns = new List<LlmTurn>();

            foreach (ChatTurn src in _turns)
            {
                switch (src.Kind)
                {
                    case ChatTurnKind.User:
                        turns.Add(new LlmTurn
                        {
                            Role = LlmRole.User, Text = src.Text ?? "",
                            Attachments = (src.Attachments != null && src.Attachments.Count > 0)
                                    ? new List<LlmAttachment>(src.Attachments) : null
                        });
                        break;

                    case ChatTurnKind.Assistant:
                        turns.Add(new LlmTurn
                        {
                            Role = LlmRole.Assistant, Text = src.Text,
                            FunctionCalls = (src.FunctionCalls != null && src.FunctionCalls.Count > 0)
                                    ? new List<LlmFunctionCall>(src.FunctionCalls) : null
                        });
                        break;

                    case ChatTurnKind.ToolResult:
                        turns.Add(new LlmTurn
                        {
                            Role = LlmRole.Tool,
                            Attachments = (src.Attachments != null && src.Attachments.Count > 0)
                                    ? new List<LlmAttachment>(src.Attachments) : null,
                            FunctionResult = new LlmFunctionResult
                            {
                                CallId = src.ToolCallId, Name = src.ToolName,
                                Response = TruncateForModel(src.ToolResponsePayload)
                            }
                        });
                        break;

                    case ChatTurnKind.System:
                        break;
                }
            }

            NormalizeForProvider(turns);
            return turns;
        }

        /// <summary>
        /// Projection is sent verbatim to a strict chat API, which requires a user turn to open (no
        /// leading assistant) and every assistant tool-call to be followed by exactly one tool result per
        /// call. A stop or host crash can leave orphans that would make every subsequent send fail,
        /// so repair/drop them here regardless of cause. Synthetic results describe a genuine
        /// interruption for the model; the stored turns keep the original recorded state.
        /// </summary>
        private static void NormalizeForProvider(List<LlmTurn> turns)
        {
            if (turns == null || turns.Count == 0) return;

            // Any turns before the first user turn are dropped. For example, with [Assistant,
            // Tool, User, …], RemoveRange(0, 2) removes the first two turns.
            int firstUser = -1;
            for (int i = 0; i < turns.Count; i++)
                if (turns[i].Role == LlmRole.User) { firstUser = i; break; }

            if (firstUser < 0)
            {
                PilotLog.Error("Outgoing projection has no user turn (" + turns.Count + " turn(s)) — " +
                               "request would be rejected by the provider. Clearing; start a new chat if this persists.", null);
                turns.Clear();
                return;
            }
            if (firstUser > 0) turns.RemoveRange(0, firstUser);

            for (int i = 0; i < turns.Count; i++)
            {
                LlmTurn m = turns[i];
                if (m.Role != LlmRole.Assistant || m.FunctionCalls == null || m.FunctionCalls.Count == 0) continue;

                // Gathers the call ids answered by the unbroken run of tool turns right after this
                // assistant turn. A tool turn that appears after some other turn does not count as
                // an answer.
                int j = i + 1;
                var answered = new HashSet<string>(StringComparer.Ordinal);
                while (j < turns.Count && turns[j].Role == LlmRole.Tool)
                {
                    string cid = turns[j].FunctionResult != null ? turns[j].FunctionResult.CallId : null;
                    if (!string.IsNullOrEmpty(cid)) answered.Add(cid);
                    j++;
                }

                // Missing results are inserted after the existing ones, in the order of the
                // assistant's calls. For calls a, b and c with only a answered, interrupted
                // results for b and c follow a's result. The outer loop then steps over them
                // because they are tool turns.
                int insertAt = j;
                foreach (var call in m.FunctionCalls)
                {
                    if (call == null || string.IsNullOrEmpty(call.CallId) || answered.Contains(call.CallId)) continue;
                    turns.Insert(insertAt++, new LlmTurn
                    {
                        Role = LlmRole.Tool,
                        FunctionResult = new LlmFunctionResult
                        {
                            CallId = call.CallId, Name = call.Name,
                            Response = new JObject
                            {
                                ["error"] = "This tool call was interrupted before it ran (the user stopped the " +
                                            "response). It did not modify the model.",
                                ["errorType"] = "INTERRUPTED"
                            }
                        }
                    });
                }
            }

            // Removes tool turns whose call id was not announced by an earlier assistant turn,
            // such as results left over after their assistant turn was dropped. Tool turns with an
            // empty call id are kept.
            var announced = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < turns.Count; i++)
            {
                LlmTurn m = turns[i];
                if (m.Role == LlmRole.Assistant && m.FunctionCalls != null)
                {
                    foreach (var call in m.FunctionCalls)
                        if (call != null && !string.IsNullOrEmpty(call.CallId)) announced.Add(call.CallId);
                }
                else if (m.Role == LlmRole.Tool)
                {
                    string cid = m.FunctionResult != null ? m.FunctionResult.CallId : null;
                    if (!string.IsNullOrEmpty(cid) && !announced.Contains(cid))
                    {
                        turns.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// A result already over budget collapses to a compact marker instead of a partial blob, so the model
        /// never acts on truncated data as if it were complete.
        /// </summary>
        private static JObject TruncateForModel(JObject original)
        {
            if (original == null) return new JObject();
            string s = original.ToString();
            // Payloads of 4000 characters or fewer are returned as the same object. A null payload
            // becomes an empty object.
            if (s.Length <= MaxToolResultChars) return original;

            // This branch only runs for more than 4000 characters, so the preview is always the
            // first 3500. A 10000-character result becomes a marker with originalSizeChars 10000
            // and a 3500-character preview.
            string head = s.Substring(0, Math.Min(3500, s.Length));

            return new JObject
            {
                ["truncated"] = true,
                ["originalSizeChars"] = s.Length,
                ["note"] = "The tool result exceeded the model-context budget and was truncated. If you need full data, ask the user for a narrower query (e.g. by category, level, or smaller view).",
                ["preview"] = head
            };
        }

        private void TrimIfNeeded()
        {
            int tokens = ApproximateTokenCount();
            if (tokens <= MaxApproxTokens) return;

            int bail = 0;
            // The loop stops once the estimate is within budget, when four or fewer turns remain,
            // when no turn can be removed, or after 1000 removals. The estimate is recomputed
            // after every removal.
            while (tokens > MaxApproxTokens && _turns.Count > 4 && bail++ < 1000)
            {
                int idx = FindOldestRemovable();
                if (idx < 0) break;

                ChatTurn removed = _turns[idx];
                _turns.RemoveAt(idx);

                if (removed.Kind == ChatTurnKind.Assistant
                        && removed.FunctionCalls != null
                        && removed.FunctionCalls.Count > 0)
                {
                    // Removing an assistant turn with calls also removes up to one following
                    // tool-result turn per call, so the results are not left without their calls.
                    for (int k = removed.FunctionCalls.Count; k > 0
                            && idx < _turns.Count
                            && _turns[idx].Kind == ChatTurnKind.ToolResult; k--)
                    {
                        _turns.RemoveAt(idx);
                    }
                }

                tokens = ApproximateTokenCount();
            }
        }

        private int FindOldestRemovable()
        {
            // The search runs from the end, so this finds the most recent user turn, and that turn
            // is protected from removal.
            int firstUser = -1;
            for (int i = _turns.Count - 1; i >= 0; i--)
            {
                if (_turns[i].Kind == ChatTurnKind.User)
                {
                    firstUser = i;
                    break;
                }
            }

            // Returns the earliest turn that is neither the protected user turn nor a system turn.
            // It returns -1 only when no other turn exists.
            for (int i = 0; i < _turns.Count; i++)
            {
                if (i == firstUser) continue;
                if (_turns[i].Kind == ChatTurnKind.System) continue;
                return i;
            }

            return -1;
        }

        private int ApproximateTokenCount()
        {
            long chars = 0;
            foreach (ChatTurn t in _turns)
            {
                // System turns are left out of the estimate, which matches GetTurns not sending
                // them.
                if (t.Kind == ChatTurnKind.System) continue;
                if (!string.IsNullOrEmpty(t.Text)) chars += t.Text.Length;

                if (t.ToolResponsePayload != null)
                {
                    int sum = t.ToolResponsePayload.ToString().Length;
                    // Tool payloads count at most 4000 characters, matching what TruncateForModel
                    // sends. A 6000-character payload plus 10000 characters of text gives 14000
                    // characters, which is 3500 tokens.
                    chars += Math.Min(sum, MaxToolResultChars);
                }

                if (t.FunctionCalls != null)
                {
                    foreach (LlmFunctionCall c in t.FunctionCalls)
                    {
                        if (c?.Args != null) chars += c.Args.ToString().Length;
                        if (c?.Name != null) chars += c.Name.Length;
                    }
                }
            }
            return (int)(chars / 4);
        }
    }
}
