/*
 * Describes one saved conversation: its id, timestamps, list preview, optional title, model and
 * document tags, project grouping, and the full list of turns. CreateNew gives a fresh empty
 * instance. ConversationStore reads HasContent to decide whether a conversation is worth saving,
 * and calls RefreshPreview just before writing so the stored preview matches the turns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Chat
{
    internal sealed class Conversation
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        [JsonProperty("preview")]
        public string PreviewText { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        [JsonProperty("providerId", NullValueHandling = NullValueHandling.Ignore)]
        public string ProviderId { get; set; }

        [JsonProperty("modelId", NullValueHandling = NullValueHandling.Ignore)]
        public string ModelId { get; set; }

        /// <summary>
        /// The JSON keys "projectName" and "projectPath" differ from the property names, and saved
        /// files already use these keys, so renaming a key would stop existing files from filling
        /// these properties.
        /// </summary>
        [JsonProperty("projectName", NullValueHandling = NullValueHandling.Ignore)]
        public string DocumentName { get; set; }

        /// <summary>File path of the Revit project this conversation was tagged with.</summary>
        [JsonProperty("projectPath", NullValueHandling = NullValueHandling.Ignore)]
        public string DocumentPath { get; set; }

        /// <summary>Id of the ChatProject this conversation belongs to. Null = ungrouped.</summary>
        [JsonProperty("chatProjectId", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectId { get; set; }

        [JsonProperty("revitVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string RevitVersion { get; set; }

        [JsonProperty("turns")]
        public List<ChatTurn> Turns { get; set; } = new List<ChatTurn>();

        /// <summary>
        /// The id is a full 32-character hex Guid with no dashes, and CreatedAt equals UpdatedAt
        /// until something changes the conversation.
        /// </summary>
        public static Conversation CreateNew()
        {
            DateTime now = DateTime.Now;
            return new Conversation
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedAt = now,
                UpdatedAt = now,
                Turns = new List<ChatTurn>(),
                PreviewText = null
            };
        }

        /// <summary>
        /// System turns alone do not count, so a conversation holding only system turns reports
        /// false and is not saved by ConversationStore.
        /// </summary>
        public bool HasContent
        {
            get
            {
                if (Turns == null || Turns.Count == 0) return false;
                return Turns.Any(t => t != null && (t.Kind == ChatTurnKind.User || t.Kind == ChatTurnKind.Assistant || t.Kind == ChatTurnKind.ToolResult));
            }
        }

        public void RefreshPreview()
        {
            string preview = null;
            if (Turns != null)
            {
                foreach (ChatTurn turn in Turns)
                {
                    if (turn == null) continue;
                    // The first user turn with non-blank text wins, and later turns are never
                    // examined.
                    if (turn.Kind == ChatTurnKind.User && !string.IsNullOrWhiteSpace(turn.Text))
                    {
                        preview = turn.Text.Trim();
                        break;
                    }
                }
            }
            // The trimmed text is cut to 80 characters plus an ellipsis, so a 100-character
            // message becomes 81 characters. With no user text, PreviewText becomes null.
            if (!string.IsNullOrEmpty(preview) && preview.Length > 80)
                preview = preview.Substring(0, 80) + "…";

            PreviewText = preview;
        }
    }
}
