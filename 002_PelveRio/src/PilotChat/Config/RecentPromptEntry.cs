using System;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// One entry in the recent-prompts history — the prompt text and when it was sent.
    /// </summary>
    internal sealed class RecentPromptEntry
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Sent time, used to order the history.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
}
