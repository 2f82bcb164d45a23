/*
 * Builds the row view models that the chat pane binds to: history rows from stored conversations,
 * quick-prompt and recent-prompt rows, tag chips, memory items and attachment chips.
 * RefreshHistoryListFromDb reads every conversation from PilotChatApp.Conversations and turns each
 * one into a HistoryRowVm through FromConversation, using the active project path and a
 * project-name lookup. It stores the result in _allHistoryRows and then calls ApplyHistoryFilter.
 * HistoryRowVm and MemoryItemVm raise PropertyChanged from some setters so bound views update
 * while editing. The other rows are snapshots filled once by their factory methods, which replace
 * missing values with defaults or placeholder text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;


namespace PelveRio.PilotChat.UI
{
    public partial class ChatPane : UserControl
    {
        /// <summary>
        /// The match is an exact ordinal comparison, so a row whose ProjectId is null matches only
        /// when _activeProjectFilter is also null.
        /// </summary>
        private bool HistoryRowMatchesProjectFilter(HistoryRowVm r)
        {
            return string.Equals(r.ProjectId, _activeProjectFilter, StringComparison.Ordinal);
        }

        /* Rebuilds the History rows straight from the conversation store and re-applies the History filter. */
        private void RefreshHistoryListFromDb()
        {

            // Any exception is swallowed, so a failing store read leaves _allHistoryRows and the
            // shown list as they were.
            try
            {
                var conv = PilotChatApp.Conversations;
                // With no conversation store available the method returns before touching the
                // current rows.
                if (conv == null) return;

                // liveId is null when there is no orchestrator or no current conversation; then
                // every conversation with a non-null Id passes the check below.
                var liveId = _orchestrator?.CurrentConversation?.Id;
                var rows = new List<HistoryRowVm>();
                /* The live conversation only shows up once it has content; every other stored conversation is listed. */
                foreach (var c in conv.ListAll())
                {
                    // BuildProjectNameLookup is called once for each listed conversation, not once
                    // per refresh.
                    if (!string.Equals(c.Id, liveId, StringComparison.Ordinal) || c.HasContent)
                        rows.Add(HistoryRowVm.FromConversation(c, _cachedActiveProjectPath, BuildProjectNameLookup()));
                }
                // The list is replaced before ApplyHistoryFilter runs, so the filter works on the
                // fresh rows.
                _allHistoryRows = rows;
                ApplyHistoryFilter();
            }
            catch { }
        }
    }

    /// <summary>
    /// A single History list row. Only IsEditing, EditText and PreviewText notify bindings, so an
    /// in-place rename can update the row; all other properties stay fixed after FromConversation
    /// sets them.
    /// </summary>
    internal sealed class HistoryRowVm : INotifyPropertyChanged
    {
        private bool _isEditing;
        private string? _editText;
        private string? _previewText;

        public bool IsEditing
        {
            get => _isEditing;
            // The event is raised on every set, even when the value has not changed.
            set { _isEditing = value; Raise("IsEditing"); }
        }

        public string? EditText
        {
            get => _editText;
            set { _editText = value; Raise("EditText"); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string? Id { get; set; }

        public string? PreviewText
        {
            get => _previewText;
            set { _previewText = value; Raise("PreviewText"); }
        }

        public string? TimeLabel { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? DateGroup { get; set; }
        public string? GroupKey { get; set; }
        public string? DocumentPath { get; set; }
        public string? DocumentName { get; set; }
        public string? ProjectId { get; set; }
        public string? ProjectChipText { get; set; }
        public string? DocumentChipText { get; set; }
        public bool MatchesCurrentDocument { get; set; }
        public string? ProviderBadge { get; set; }
        public string? ProviderBadgeBrushKey { get; set; }
        public string? ProviderMonogram { get; set; }
        public string? DetailsTooltip { get; set; }

        /// <summary>
        /// Derives every display field of a row from one conversation. currentProjectPath is
        /// compared with the conversation's DocumentPath to decide MatchesCurrentDocument and
        /// whether a document chip appears.
        /// </summary>
        public static HistoryRowVm FromConversation(Conversation c, string? currentProjectPath, IDictionary<string, string>? projectNames = null)
        {
            string? projectName = null;
            // A project name is used only when the id is present, a lookup is given and it holds a
            // non-blank name; otherwise ProjectChipText stays null and the tooltip has no Project
            // line.
            if (!string.IsNullOrEmpty(c.ProjectId) && projectNames != null
                && projectNames.TryGetValue(c.ProjectId, out var name) && !string.IsNullOrWhiteSpace(name))
            {
                projectName = name;
            }

            var docName = c.DocumentName;
            // Both paths must be non-empty and the comparison ignores case, so a conversation with
            // no DocumentPath never counts as the current document.
            var matchesCurrent = !string.IsNullOrEmpty(currentProjectPath)
                && !string.IsNullOrEmpty(c.DocumentPath)
                && string.Equals(c.DocumentPath, currentProjectPath, StringComparison.OrdinalIgnoreCase);

            /* The document chip only appears on rows that belong to another document than the active one. */
            string? docChip = null;
            if (!matchesCurrent && !string.IsNullOrWhiteSpace(docName))
            {
                var stem = docName;
                // Only the first matching extension is removed, case-insensitively: "Tower.RVT"
                // gives the chip "📁 Tower", while "Notes.txt" keeps its full name.
                foreach (var ext in new[] { ".rvt", ".rfa", ".rte", ".rft" })
                {
                    if (stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        stem = stem.Substring(0, stem.Length - ext.Length);
                        break;
                    }
                }
                docChip = "📁 " + stem;
            }

            var (badge, brushKey, monogram) = ResolveProviderBadge(c.ProviderId);

            // Tooltip lines are added in a fixed order, and each one only when its value is
            // present; ProviderId "openai" with no ModelId gives "Model: openai · ?". The
            // last-updated line is always added last.
            var tooltip = "";
            if (!string.IsNullOrEmpty(c.ProviderId) || !string.IsNullOrEmpty(c.ModelId))
                tooltip += $"Model: {c.ProviderId ?? "?"} · {c.ModelId ?? "?"}\n";
            if (!string.IsNullOrEmpty(c.DocumentName))
                tooltip += "File: " + c.DocumentName + "\n";
            if (!string.IsNullOrEmpty(projectName))
                tooltip += "Project: " + projectName + "\n";
            if (!string.IsNullOrEmpty(c.RevitVersion))
                tooltip += "Revit " + c.RevitVersion + "\n";
            tooltip += $"Last updated: {c.UpdatedAt:yyyy-MM-dd HH:mm}";

            // The row text is the title when it is not blank, otherwise the stored preview text,
            // otherwise "(empty conversation)".
            var preview = !string.IsNullOrWhiteSpace(c.Title)
                ? c.Title
                : string.IsNullOrWhiteSpace(c.PreviewText) ? "(empty conversation)" : c.PreviewText;
            // When the title takes the row text, the preview text is moved to the top of the
            // tooltip, followed by a blank line, so it stays reachable.
            if (!string.IsNullOrWhiteSpace(c.Title) && !string.IsNullOrWhiteSpace(c.PreviewText))
                tooltip = c.PreviewText + "\n\n" + tooltip;

            return new HistoryRowVm
            {
                Id = c.Id,
                PreviewText = preview,
                TimeLabel = FormatRelativeTime(c.UpdatedAt),
                UpdatedAt = c.UpdatedAt,
                DateGroup = ClassifyDateGroup(c.UpdatedAt),
                DocumentPath = c.DocumentPath,
                DocumentName = c.DocumentName,
                ProjectId = c.ProjectId,
                ProjectChipText = projectName,
                DocumentChipText = docChip,
                MatchesCurrentDocument = matchesCurrent,
                ProviderBadge = badge,
                ProviderBadgeBrushKey = brushKey,
                ProviderMonogram = monogram,
                DetailsTooltip = tooltip
            };
        }

        public static HistoryRowVm FromConversation(Conversation c)
        {
            return FromConversation(c, null, null);
        }

        /// <summary>
        /// The provider id is matched case-insensitively. Known ids get a fixed label and brush
        /// key, and only "openai" gets a monogram. An unknown id is shown as its own label with the
        /// generic brush and its first letter uppercased, so "mistral" gives ("mistral",
        /// "BadgeGeneric", "M"). A null or empty id gives three nulls.
        /// </summary>
        internal static (string? Badge, string? BrushKey, string? Monogram) ResolveProviderBadge(string? providerId)
        {
            if (string.IsNullOrEmpty(providerId)) return (null, null, null);
            switch (providerId.ToLowerInvariant())
            {
                case "google": return ("Gemini", "BadgeGemini", null);
                case "anthropic": return ("Claude", "BadgeClaude", null);
                case "deepseek": return ("DeepSeek", "BadgeDeepSeek", null);
                case "openai": return ("GPT", "BadgeOpenAI", "O");
                default: return (providerId, "BadgeGeneric", char.ToUpperInvariant(providerId[0]).ToString());
            }
        }

        /// <summary>
        /// Compares calendar dates against local today. For example, a date 3 days back falls in
        /// "Earlier this week" and one 20 days back in "This month". A date later than today also
        /// satisfies the 7-day check and lands in "Earlier this week".
        /// </summary>
        private static string ClassifyDateGroup(DateTime dt)
        {
            var now = DateTime.Now.Date;
            var d = dt.Date;
            if (d == now) return "Today";
            if (d == now.AddDays(-1)) return "Yesterday";
            if (d >= now.AddDays(-7)) return "Earlier this week";
            if (d >= now.AddDays(-30)) return "This month";
            return "Older";
        }

        /// <summary>
        /// Whole units are truncated: 90 minutes ago gives "1h ago". A timestamp in the future has
        /// a negative difference and shows "just now". Something 30 hours ago on yesterday's date
        /// shows "Yesterday", while 3 days ago shows the weekday name in the current culture.
        /// </summary>
        private static string FormatRelativeTime(DateTime dt)
        {
            var now = DateTime.Now;
            var diff = now - dt;
            if (diff.TotalSeconds < 60) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (dt.Date == now.Date.AddDays(-1)) return "Yesterday";
            if (diff.TotalDays < 7) return dt.ToString("dddd");
            if (dt.Year == now.Year) return dt.ToString("MMM d");
            return dt.ToString("MMM d, yyyy");
        }
    }

    /// <summary>
    /// A row in the quick-prompt list. SortBucket orders the groups: 0 for pinned prompts, 1 for
    /// other saved prompts and 2 for recent entries. IconGeometry is looked up from Icon each time
    /// it is read.
    /// </summary>
    internal sealed class QuickPromptRowVm
    {
        public string? Id { get; set; }
        public string? Icon { get; set; }
        public Geometry IconGeometry => VelmetixIconRegistry.GetGeometryOrDefault(Icon);
        public string? Title { get; set; }
        public string? PreviewLine { get; set; }
        public string? Tooltip { get; set; }
        public bool HasVariables { get; set; }
        public string? VariableBadge { get; set; }
        public string? VariableTooltip { get; set; }
        public bool IsRecentRow { get; set; }
        public string? UseCountText { get; set; }
        public int UseCount { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int SortBucket { get; set; }
        public string? GroupLabel { get; set; }
        public List<string> Tags { get; set; } = new List<string>();

        public bool MatchesTag(string? tag)
        {
            // A null or empty tag means no tag filter is active, so every row matches; other tags
            // are compared case-insensitively.
            if (string.IsNullOrEmpty(tag)) return true;
            if (Tags == null) return false;
            foreach (var t in Tags)
            {
                if (string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static QuickPromptRowVm FromPrompt(QuickPrompt p)
        {
            // The badge counts the fill-in variables: one gives "✨ 1 fill-in" and three give "✨ 3
            // fill-ins". The variable tooltip lists each one wrapped in double braces.
            var vars = p.ExtractVariables();
            var hasVars = vars != null && vars.Count > 0;
            string? badge = hasVars
                ? "✨ " + (vars!.Count == 1 ? "1 fill-in" : vars.Count + " fill-ins")
                : null;
            string? varTooltip = null;
            if (hasVars)
                varTooltip = "Click this prompt and Pilot Chat will ask you for: "
                    + string.Join(", ", vars!.Select(v => "{{" + v + "}}"));

            // Line feeds become spaces and the text is trimmed. Anything longer than 400
            // characters is cut to 400 with an ellipsis added.
            var preview = (p.PromptText ?? "").Replace("\n", " ").Trim();
            if (preview.Length > 400) preview = preview.Substring(0, 400) + "…";

            // A prompt with zero uses gets empty text rather than "0 uses".
            var useText = p.UseCount > 0
                ? (p.UseCount == 1 ? "1 use" : p.UseCount + " uses")
                : "";

            return new QuickPromptRowVm
            {
                Id = p.Id,
                Icon = string.IsNullOrWhiteSpace(p.Icon) ? "📝" : p.Icon,
                Title = p.Title ?? "",
                PreviewLine = preview,
                HasVariables = hasVars,
                VariableBadge = badge,
                VariableTooltip = varTooltip,
                UseCount = p.UseCount,
                UseCountText = useText,
                UpdatedAt = p.UpdatedAt,
                Tags = p.Tags ?? new List<string>(),
                SortBucket = p.Pinned ? 0 : 1,
                GroupLabel = p.Pinned ? "⭐ PINNED" : "SAVED",
                Tooltip = p.Tags != null && p.Tags.Count > 0 ? "Tags: " + string.Join(", ", p.Tags) : null
            };
        }

        /// <summary>
        /// Id is "recent:" followed by the full untruncated text, so two recent entries with
        /// identical text get the same Id.
        /// </summary>
        public static QuickPromptRowVm FromRecent(RecentPromptEntry r)
        {
            var title = (r.Text ?? "").Replace("\n", " ").Trim();
            // The title is the text flattened to one line and cut at 80 characters plus an
            // ellipsis; the recent row has no separate preview of the prompt.
            if (title.Length > 80) title = title.Substring(0, 80) + "…";

            return new QuickPromptRowVm
            {
                Id = "recent:" + r.Text,
                Icon = "🕒",
                Title = title,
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

    internal sealed class QpTagChipVm
    {
        public string? Label { get; set; }
        public string? TagValue { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Returns Label so that controls showing the object as plain text display the chip's
        /// label; a null label gives an empty string.
        /// </summary>
        public override string ToString() => Label ?? "";
    }

    internal sealed class MemoryItemVm : INotifyPropertyChanged
    {
        private string? _text;
        private bool _enabled;
        private bool _isEditing;
        private string? _editText;

        public string? Id { get; set; }
        public MemoryScope Scope { get; set; }

        public string? Text
        {
            get => _text;
            set { _text = value; Raise("Text"); }
        }

        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; Raise("Enabled"); }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set { _isEditing = value; Raise("IsEditing"); }
        }

        public string? EditText
        {
            get => _editText;
            set { _editText = value; Raise("EditText"); }
        }

        /// <summary>
        /// A null item gives null. EditText is seeded with the current text so an edit box opens
        /// already filled.
        /// </summary>
        public static MemoryItemVm? From(MemoryItem? item)
        {
            if (item == null) return null;
            return new MemoryItemVm
            {
                Id = item.Id,
                Scope = item.Scope,
                Text = item.Text,
                Enabled = item.Enabled,
                EditText = item.Text
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    internal sealed class AttachmentChipVm
    {
        public string? Id { get; set; }
        public string? Label { get; set; }
        public string? SizeLabel { get; set; }
        public string? TypeGlyph { get; set; }
        public ImageSource? PreviewSource { get; set; }
        public Visibility ImagePreviewVisibility { get; set; }
        public Visibility TypeGlyphVisibility { get; set; }
        public byte[]? Data { get; set; }
        public string? TextContent { get; set; }
        public LlmAttachmentKind Kind { get; set; }
        public string? Extension { get; set; }

        /// <summary>
        /// Builds a chip for one attachment. An image with bytes is decoded into a thumbnail; every
        /// other case gets an emoji glyph. Exactly one of the preview and the glyph is made
        /// visible.
        /// </summary>
        public static AttachmentChipVm? From(LlmAttachment? att)
        {
            if (att == null) return null;

            var vm = new AttachmentChipVm
            {
                Id = att.Id,
                Label = att.SourceLabel ?? "attachment",
                SizeLabel = FormatSize(att.SizeBytes),
                Data = att.Data,
                TextContent = att.TextContent,
                Kind = att.Kind,
                Extension = ExtensionFromMime(att.MimeType, att.Kind)
            };

            // An image attachment with null or empty data skips decoding and falls into the else
            // branch, where it gets the generic "📎" glyph.
            if (att.Kind == LlmAttachmentKind.Image && att.Data != null && att.Data.Length != 0)
            {
                try
                {
                    var bmp = new BitmapImage();
                    // The stream is opened read-only over the attachment bytes.
                    using (var ms = new MemoryStream(att.Data, false))
                    {
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        // OnLoad makes the decoder read the whole stream during EndInit, so the
                        // stream can be disposed when the using block ends. DecodePixelWidth 36
                        // decodes straight to thumbnail size.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelWidth = 36;
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only, which lets it be used from threads
                        // other than the one that created it.
                        bmp.Freeze();
                    }
                    vm.PreviewSource = bmp;
                    vm.ImagePreviewVisibility = Visibility.Visible;
                    vm.TypeGlyphVisibility = Visibility.Collapsed;
                }
                catch
                {
                    // If the bytes cannot be decoded, the chip falls back to a picture glyph
                    // instead of failing.
                    vm.TypeGlyph = "🖼";
                    vm.ImagePreviewVisibility = Visibility.Collapsed;
                    vm.TypeGlyphVisibility = Visibility.Visible;
                }
            }
            else
            {
                if (att.Kind == LlmAttachmentKind.Pdf) vm.TypeGlyph = "📄";
                else if (att.Kind == LlmAttachmentKind.Text) vm.TypeGlyph = "📝";
                else vm.TypeGlyph = "📎";
                vm.ImagePreviewVisibility = Visibility.Collapsed;
                vm.TypeGlyphVisibility = Visibility.Visible;
            }
            return vm;
        }

        /// <summary>
        /// Integer division truncates the value: 1,536 bytes gives "1 KB" and 5,000,000 gives "4
        /// MB". A size of zero or less gives an empty label.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "";
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024) + " KB";
            return (bytes / 1024 / 1024) + " MB";
        }

        /// <summary>
        /// The Pdf kind always gives ".pdf" whatever the MIME type says. With no MIME type the kind
        /// picks the extension. An unrecognised MIME type gives ".txt" for text and ".bin"
        /// otherwise, so "image/gif" on an image becomes ".bin".
        /// </summary>
        private static string ExtensionFromMime(string? mime, LlmAttachmentKind kind)
        {
            if (kind == LlmAttachmentKind.Pdf) return ".pdf";
            if (string.IsNullOrEmpty(mime))
            {
                if (kind == LlmAttachmentKind.Text) return ".txt";
                if (kind == LlmAttachmentKind.Image) return ".png";
                return ".bin";
            }
            switch (mime.ToLowerInvariant())
            {
                case "image/png": return ".png";
                case "image/jpeg": return ".jpg";
                case "image/webp": return ".webp";
                case "application/pdf": return ".pdf";
                case "text/plain": return ".txt";
                case "text/csv": return ".csv";
                case "text/markdown": return ".md";
                case "application/json": return ".json";
                default: return kind == LlmAttachmentKind.Text ? ".txt" : ".bin";
            }
        }
    }
}
