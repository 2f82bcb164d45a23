using System;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// A single personal memory. The id is the only reliable way to update or
    /// delete the item the model is thinking of -- never trust text matching.
    /// </summary>
    internal sealed class MemoryItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("scope")]
        public MemoryScope Scope { get; set; }

        [JsonProperty("chatProjectId", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectId { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Local time, unlike the UTC used by the recipe store.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Who put the memory here. Null/empty for hand-written memories, "auto" for ones
        /// the pilot extracted from a user message on its own. Nullable so every memories.json
        /// written before this field existed still deserialises -- the absence means manual,
        /// which is what those were.
        /// </summary>
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        [JsonIgnore]
        public bool IsAutomatic
        {
            // Case-sensitive: only exactly "auto" counts as automatic; "Auto" reads as manual.
            get { return string.Equals(Source, "auto", StringComparison.Ordinal); }
        }
    }

    internal enum MemoryScope
    {
        General,
        Project,
    }
}
