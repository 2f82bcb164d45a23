/*
 * Holds one chat log entry, where Kind decides which fields are used: text and attachments for
 * user turns, text and function calls for assistant turns, and call id, name, arguments and
 * response payload for tool results. It also declares the turn kinds and the chat status values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.Chat
{
    internal sealed class ChatTurn
    {
        public ChatTurnKind Kind { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        public string Text { get; set; }

        public List<LlmFunctionCall> FunctionCalls { get; set; }

        public string ToolCallId { get; set; }
        public string ToolName { get; set; }
        public JObject ToolArgs { get; set; }
        public bool ToolIsError { get; set; }
        public string ToolDisplaySummary { get; set; }
        public string ToolDisplayJson { get; set; }

        /// <summary>
        /// ConversationHistory sends this payload to the model, truncated over its character
        /// budget, while the ToolDisplay fields above are not part of that projection.
        /// </summary>
        public JObject ToolResponsePayload { get; set; }

        public List<LlmAttachment> Attachments { get; set; }
    }

    internal enum ChatTurnKind
    {
        User,
        Assistant,
        System,
        ToolResult,
    }

    internal enum ChatStatus
    {
        Idle,
        Sending,
        ToolRunning,
        AwaitingApproval,
    }
}
