using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// View-model adapter that flattens a <see cref="QuickPrompt"/> (a dry
    /// data record) into the display fields a library row needs and
    /// folds in the "click this and we'll ask you for the values" badge
    /// when the prompt carries unresolved {{VariableTokens}}.
    /// </summary>
    internal sealed class QuickPromptRowVm
    {
        public string Id { get; set; }
        public string Icon { get; set; }

        /// <summary>Resolved geometry for the row icon, falling back to the
        /// registry default so the row never renders blank.</summary>
        public Geometry IconGeometry => VelmetixIconRegistry.GetGeometryOrDefault(Icon);
        public string Title { get; set; }
        public string PreviewLine { get; set; }

        public string Tooltip { get; set; }
        public bool HasVariables { get; set; }
        public string VariableBadge { get; set; }
        public string VariableTooltip { get; set; }
        public bool IsRecentRow { get; set; }
        public string UseCountText { get; set; }
        public int UseCount { get; set; }
        public System.DateTime UpdatedAt { get; set; }
        public int SortBucket { get; set; }
        public string GroupLabel { get; set; }
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// The active chip filter; an empty string disables the filter so
        /// the view can call this unconditionally without branching.
        /// </summary>
        public bool MatchesTag(string tag)
        {
            // A null tag also disables the filter.
            if (string.IsNullOrEmpty(tag)) return true;
            // When a tag filter is active, a row with no tags never matches.
            if (Tags == null) return false;
            foreach (var t in Tags)
                if (string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static QuickPromptRowVm FromPrompt(QuickPrompt p)
        {
            var vars = p.ExtractVariables();
            // A null variable list is treated the same as having no variables.
            bool hasVars = vars != null && vars.Count > 0;

            // Space after the sparkle so it doesn't sit flush against the count.
            string badge = hasVars
                ? "✨ " + (vars.Count == 1 ? "1 fill-in" : vars.Count + " fill-ins")
                : null;

            string tooltip = null;
            if (hasVars)
            {
                // Tell the user which values clicking the prompt will ask for.
                tooltip = "Click this prompt and Pilot Chat will ask you for: " +
                          string.Join(", ", vars.Select(v => "{{" + v + "}}"));
            }

            // Preview line: first 400 chars of the raw prompt, single line.
            string preview = (p.PromptText ?? "").Replace("\n", " ").Trim();
            // For example, 450 characters become the first 400 plus "…", 401 characters in all.
            // Only "\n" is replaced, so a "\r" from CRLF text stays in the line.
            if (preview.Length > 400) preview = preview.Substring(0, 400) + "…";

            // A zero or negative use count shows no text.
            string usesText = p.UseCount > 0
                ? (p.UseCount == 1 ? "1 use" : p.UseCount + " uses")
                : "";

            // Pinned prompts sort before saved prompts (bucket 0 before 1), and FromRecent uses
            // bucket 2 so recent prompts come last.
            return new QuickPromptRowVm
            {
                Id = p.Id,
                Icon = string.IsNullOrWhiteSpace(p.Icon) ? "📝" : p.Icon,
                Title = p.Title ?? "",
                PreviewLine = preview,
                HasVariables = hasVars,
                VariableBadge = badge,
                VariableTooltip = hasVars ? tooltip : null,
                UseCount = p.UseCount,
                UseCountText = usesText,
                UpdatedAt = p.UpdatedAt,
                Tags = p.Tags ?? new List<string>(),
                SortBucket = p.Pinned ? 0 : 1,
                GroupLabel = p.Pinned ? "⭐ PINNED" : "SAVED",
                Tooltip = p.Tags != null && p.Tags.Count > 0 ? "Tags: " + string.Join(", ", p.Tags) : null
            };
        }

        /// <summary>
        /// Recent-prompt rows get a lightweight VM so the library
        /// can render them as distinct rows alongside pinned prompts. Recent
        /// rows have no tags, no variables, no icon variety.
        /// </summary>
        public static QuickPromptRowVm FromRecent(RecentPromptEntry r)
        {
            string preview = (r.Text ?? "").Replace("\n", " ").Trim();
            // Recent titles are cut at 80 characters, shorter than the 400 used for prompt
            // previews.
            if (preview.Length > 80) preview = preview.Substring(0, 80) + "…";
            return new QuickPromptRowVm
            {
                Id = "recent:" + r.Text,
                Icon = "🕒",
                Title = preview,
                PreviewLine = "Click to fill into chat",
                HasVariables = false,
                UseCount = 0,
                UpdatedAt = r.Timestamp,
                Tags = new List<string>(),
                SortBucket = 2,
                GroupLabel = "RECENT",
                IsRecentRow = true
            };
        }
    }

    /// <summary>
    /// View-model for one chip in the quick-prompt tag-filter toolbar.
    /// </summary>
    internal sealed class QpTagChipVm
    {
        public string Label { get; set; }
        public string TagValue { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Never shown directly; present so an un-templated badge that
        /// falls back to the CLR type name still reads as a sensible tag
        /// string rather than "QpTagChipVm".
        /// </summary>
        public override string ToString() => Label ?? "";
    }

}
