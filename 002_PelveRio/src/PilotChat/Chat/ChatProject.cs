using System;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>A named container of conversations.</summary>
    internal sealed class ChatProject
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        public const int MaxNameLength = 80;

        /// <summary>Generates a short unique id (12 hex chars from a new Guid).</summary>
        public static string NewId()
        {
            // "N" formats the Guid as 32 hex digits with no hyphens. The first 12 come before the
            // version digit, so they carry 48 random bits.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }
}
