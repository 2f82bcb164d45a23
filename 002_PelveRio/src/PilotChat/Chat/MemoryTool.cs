using System;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// The model's own write path to the memory layer.
    ///
    /// There is no semantic validation of the text here: what gets remembered
    /// is for the model to judge from the tool description. The model can only
    /// ADD; deleting memory is not a tool call.
    /// </summary>
    internal static class MemoryTool
    {
        public const string ToolName = "remember";

        /// <summary>
        /// The cap itself is not checked here; callers compare their own count to it and call
        /// CapReached.
        /// </summary>
        public const int MaxWritesPerConversation = 3;

        public static bool IsMemoryTool(string toolName)
        {
            // The tool name is matched ignoring case, so "Remember" is dispatched here too.
            return string.Equals(toolName, ToolName, StringComparison.OrdinalIgnoreCase);
        }

        public static LlmTool Describe()
        {
            return new LlmTool
            {
                Name = ToolName,
                Description =
                    "Save ONE durable fact so future conversations begin already knowing it. " +
                    "Call this only when something will still be true and useful next week: " +
                    "a standing preference the user states, a convention on this project, a " +
                    "naming or modelling rule, or a correction the user made that should not " +
                    "have to be made twice. " +
                    "Do NOT call it for anything specific to the task at hand, for state you " +
                    "can read from the model whenever you need it, or to summarise what you " +
                    "just did. Expect to use it a handful of times per project, not once per " +
                    "answer. When in doubt, do not call it. " +
                    "Write the fact as a short standalone sentence that will still make sense " +
                    "on its own months from now, with no reference to 'this conversation'.",
                Parameters = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["fact"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] =
                                "The fact to remember, as one short standalone sentence (at most " +
                                160 + " characters)."
                        }
                    },
                    ["required"] = new JArray("fact")
                }
            };
        }

        /// <summary>
        /// Runs the store. Never throws: a failed write degrades to an error
        /// payload. <paramref name="stored"/> is true only for writes that
        /// actually changed the store.
        /// </summary>
        public static ToolDispatcher.DispatchResult Handle(JObject args, string projectId, out bool stored)
        {
            stored = false;

            string fact = "";
            // A fact argument that cannot be read is treated like an empty one instead of failing
            // the call.
            try { fact = (args?["fact"]?.ToString() ?? "").Trim(); }
            catch { }

            if (string.IsNullOrWhiteSpace(fact))
                return Result(false, "Nothing to remember: 'fact' was empty.", "Nothing to remember");

            try
            {
                MemoryItem item = MemoryStore.Instance.AddAutomatic(fact, projectId);
                // A null item means the store added nothing. Reporting success stops the model
                // from retrying, and stored stays false so the call does not count toward the cap.
                if (item == null)
                {
                    // Nothing added — treated as handled so the model gets a
                    // clear answer instead of retrying the same write.
                    return Result(true, "Already remembered something equivalent; nothing was added.",
                        "Already knew that");
                }

                // Set only after AddAutomatic returned an item, so a write that throws never
                // counts toward the cap.
                stored = true;
                string scopeWord = item.Scope == MemoryScope.Project ? "this project" : "generally";
                return Result(true,
                    "Remembered " + scopeWord + ". It will be available at the start of future chats.",
                    "Remembered: " + item.Text);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("MemoryTool.Handle failed: " + ex.Message);
                return Result(false, "Could not save that memory: " + ex.Message, "Memory failed");
            }
        }

        /// <summary>Returned when the per-conversation cap has already been reached.</summary>
        public static ToolDispatcher.DispatchResult CapReached()
        {
            // Reported as a success so the model stops calling the tool instead of retrying a
            // failed call.
            return Result(true,
                "This conversation has already saved the maximum number of memories. Nothing was added.",
                "Memory limit reached");
        }

        static ToolDispatcher.DispatchResult Result(bool ok, string message, string summary)
        {
            // The same payload is sent to the model and shown in the chat, in compact form.
            var payload = new JObject { ["success"] = ok, ["message"] = message };
            return new ToolDispatcher.DispatchResult
            {
                ToolName = ToolName,
                IsError = !ok,
                ResponsePayload = payload,
                DisplaySummary = summary,
                DisplayJson = payload.ToString(Newtonsoft.Json.Formatting.None)
            };
        }
    }
}
