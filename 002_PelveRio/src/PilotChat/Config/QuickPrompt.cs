/*
 * Holds one saved prompt template, which Json.NET reads and writes under the names given by
 * JsonProperty, and fills in its {{name}} placeholders. CreateNew gives a prompt a fresh id,
 * normalized tags and matching timestamps. ExtractVariables lists the placeholder names, and
 * Resolve replaces them from a dictionary. Both use VarPattern, so any name ExtractVariables
 * reports is one Resolve can fill.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// A saved quick prompt: a stored template (title + icon + prompt text, with optional
    /// {{variables}}).
    /// </summary>
    internal sealed class QuickPrompt
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("promptText")]
        public string PromptText { get; set; }

        [JsonProperty("useCount")]
        public int UseCount { get; set; }

        [JsonProperty("pinned")]
        public bool Pinned { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = new List<string>();

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>True for the factory-seeded prompts.</summary>
        [JsonProperty("isStarter")]
        public bool IsStarter { get; set; }

        /// <summary>
        /// A name starts with a letter or underscore, continues with letters, digits or
        /// underscores, and may be padded with spaces inside the braces. "{{ room_name }}" captures
        /// room_name, while "{{1st}}" or "{{a-b}}" are not variables and stay as literal text.
        /// </summary>
        private static readonly Regex VarPattern =
            new Regex(@"\{\{\s*([A-Za-z_][A-Za-z0-9_]*)\s*\}\}", RegexOptions.Compiled);

        public static QuickPrompt CreateNew(string title, string promptText,
            string icon = null, IEnumerable<string> tags = null)
        {
            // One timestamp feeds both CreatedAt and UpdatedAt, so a new prompt starts with them
            // equal. It is local time, not UTC.
            var now = DateTime.Now;
            // Blank tags are dropped and the rest are trimmed and lower-cased before Distinct, so
            // [" MEP ", "mep", ""] becomes ["mep"]. A null or whitespace icon gets the default
            // icon.
            return new QuickPrompt
            {
                Id         = Guid.NewGuid().ToString("N"),
                Title      = title ?? "",
                Icon       = string.IsNullOrWhiteSpace(icon) ? "📝" : icon,
                PromptText = promptText ?? "",
                Tags       = tags == null
                    ? new List<string>()
                    : new List<string>(System.Linq.Enumerable.Distinct(
                          System.Linq.Enumerable.Select(
                              System.Linq.Enumerable.Where(tags, t => !string.IsNullOrWhiteSpace(t)),
                              t => t.Trim().ToLowerInvariant()))),
                CreatedAt  = now,
                UpdatedAt  = now
            };
        }

        /// <summary>
        /// Distinct {{name}} tokens in order of first appearance (case-insensitive dedupe).
        /// </summary>
        public List<string> ExtractVariables()
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(PromptText)) return result;
            // The set ignores case but the list keeps the first spelling seen, so "{{Room}} and
            // {{room}}" yields ["Room"].
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in VarPattern.Matches(PromptText))
            {
                string name = m.Groups[1].Value;
                if (seen.Add(name)) result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Substitutes {{name}} tokens case-insensitively. Unmatched tokens are left as-is.
        /// No nested substitution: a value replaces the token once.
        /// </summary>
        public string Resolve(IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(PromptText) || values == null || values.Count == 0)
                return PromptText ?? "";

            return VarPattern.Replace(PromptText, m =>
            {
                string name = m.Groups[1].Value;
                // A linear scan compares keys ignoring case, whatever comparer the dictionary
                // itself uses. The first key enumerated wins, and a null value becomes an empty
                // string.
                foreach (var kv in values)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                        return kv.Value ?? "";
                }
                return m.Value;
            });
        }
    }
}
