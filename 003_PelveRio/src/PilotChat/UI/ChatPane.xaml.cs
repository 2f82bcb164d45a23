using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Chat;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PelveRio.PilotChat.UI
{
    public partial class ChatPane : UserControl
    {
        private void OnConversationTitleUpdated()
        {
            // A fresh provider-generated title is worth a save, and will
            // also refresh the history list if the user has that panel open.
            try
            {
                // Saving runs before the refresh so the history list reads the conversation with
                // its new title, not the old one.
                TrySaveCurrentConversation();
                // The history list is rebuilt only while the History tab is checked; a null tab
                // button counts as closed.
                if (TabBtn_History?.IsChecked == true) RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("OnConversationTitleUpdated: " + ex.Message); }
        }

        private void OnQpDeleteResetTimerTick(object s, EventArgs _e)
        {
            // The timer is stopped first so the reset runs once per start, not on every later
            // tick.
            _qpDeleteResetTimer.Stop();
            ResetQpDeleteButton();
        }

        /// <summary>Row belongs to the project selected in the project filter.</summary>
        private bool RowMatchesActiveProject(HistoryRowVm r)
            => string.Equals(r.ProjectId, _activeProjectFilter, StringComparison.Ordinal);

        private void RefreshHistoryList()
        {
            try
            {
                var store = PilotChatApp.Conversations;
                // With no conversation store there is nothing to list, and the current rows stay
                // as they are.
                if (store == null) return;

                var convs = store.ListAll();
                var currentId = _orchestrator?.CurrentConversation?.Id;
                var rows = new List<HistoryRowVm>();
                foreach (var c in convs)
                {
                    // Skip the active conversation while it is still empty
                    // (a fresh New Chat with nothing sent yet).
                    bool isActive = string.Equals(c.Id, currentId, StringComparison.Ordinal);
                    // Only the active conversation is skipped when empty; other empty
                    // conversations still get a row.
                    if (isActive && !c.HasContent) continue;
                    // The project name lookup is rebuilt for every conversation, so its cost grows
                    // with the length of the history.
                    rows.Add(HistoryRowVm.FromConversation(c, _cachedActiveProjectPath, BuildProjectNameLookup()));
                }
                // The whole row list is replaced before the filter runs, so the filter always sees
                // the latest set of rows.
                _allHistoryRows = rows;
                ApplyHistoryFilter();
            }
            catch { /* best effort — tab UI may not be open */ }
        }

        private void OnSavedToastTimerTick(object s, EventArgs _e)
        {
            try
            {
                _savedToastTimer.Stop();
                // A null check lets the timer fire safely even when the toast element is not
                // present.
                if (SetSavedToast != null) SetSavedToast.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
    }

    #region HistoryRowVm + model

    /// <summary>
    /// View-model for one row in the History tab. Carries the project chip,
    /// document chip, provider badge and tooltip details so the XAML doesn't
    /// have to know about the Conversation type.
    /// </summary>
    internal sealed class HistoryRowVm : INotifyPropertyChanged
    {
        private bool _isEditing;
        private string _editText;
        private string _previewText;

        /// <summary>
        /// Each setter raises a change event even when the value has not changed.
        /// </summary>
        public bool IsEditing { get => _isEditing; set { _isEditing = value; Raise("IsEditing"); } }
        public string EditText { get => _editText; set { _editText = value; Raise("EditText"); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public string Id { get; set; }
        public string PreviewText { get => _previewText; set { _previewText = value; Raise("PreviewText"); } }
        public string TimeLabel { get; set; }

        /// <summary>Raw last-update timestamp, used for sorting. Distinct
        /// from <see cref="TimeLabel"/>, which is the human-readable
        /// "just now" / "2h ago" string the row renders.</summary>
        public System.DateTime UpdatedAt { get; set; }

        /// <summary>One of: "Today" / "Yesterday" / "Earlier this week" /
        /// "This month" / "Older". Classified from <see cref="UpdatedAt"/>
        /// when the row is built.</summary>
        public string DateGroup { get; set; }

        public string GroupKey { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentName { get; set; }
        public string ProjectId { get; set; }
        public string ProjectChipText { get; set; }
        public string DocumentChipText { get; set; }
        public bool MatchesCurrentDocument { get; set; }
        public string ProviderBadge { get; set; }

        /// <summary>Resource key for the ProviderBadge chip brush
        /// (BadgeOpenAI, BadgeGemini, BadgeClaude, BadgeDeepSeek, or
        /// BadgeGeneric for any other provider).</summary>
        public string ProviderBadgeBrushKey { get; set; }

        /// <summary>Optional single-letter monogram for the badge chip;
        /// null for providers whose badge text stands on its own.</summary>
        public string ProviderMonogram { get; set; }

        public string DetailsTooltip { get; set; }

        /// <summary>Maps the conversation's recorded <paramref name="providerId"/>
        /// to the badge text, brush key and monogram. Returns nulls when the
        /// id is unset; unknown ids get a generic badge.</summary>
        internal static (string Text, string BrushKey, string Monogram) ResolveProviderBadge(string providerId)
        {
            // An unset provider gets no badge at all, so the row shows no chip rather than a blank
            // one.
            if (string.IsNullOrEmpty(providerId)) return (null, null, null);
            // The match ignores case, so "OpenAI" and "openai" give the same badge.
            switch (providerId.ToLowerInvariant())
            {
                case "openai":    return ("GPT", "BadgeOpenAI", "O");
                case "google":    return ("Gemini", "BadgeGemini", null);
                case "anthropic": return ("Claude", "BadgeClaude", null);
                case "deepseek":  return ("DeepSeek", "BadgeDeepSeek", null);
                default:
                    // Generic fallback: bare provider id as the badge text, muted grey brush.
                    return (providerId, "BadgeGeneric", char.ToUpperInvariant(providerId[0]).ToString());
            }
        }

        /// <summary>Snap a DateTime into the row's date bucket.
        /// Used at VM construction time only (FromConversation).</summary>
        private static string ClassifyDateGroup(System.DateTime dt)
        {
            // Buckets are based on local calendar days, not on elapsed hours.
            var today = System.DateTime.Now.Date;
            var rowDay = dt.Date;
            if (rowDay == today) return "Today";
            if (rowDay == today.AddDays(-1)) return "Yesterday";
            // Days 2 to 7 back count as "this week" even across a week boundary, so 7 days before
            // today is still "Earlier this week".
            if (rowDay >= today.AddDays(-7)) return "Earlier this week";
            // For example, a row from 20 days ago falls in "This month" and one from 31 days ago
            // falls in "Older".
            if (rowDay >= today.AddDays(-30)) return "This month";
            return "Older";
        }

        private static string FormatRelativeTime(System.DateTime dt)
        {
            var now = System.DateTime.Now;
            var age = now - dt;
            // A timestamp in the future gives a negative age, so it shows as "just now".
            if (age.TotalSeconds < 60) return "just now";
            if (age.TotalMinutes < 60) return ((int)age.TotalMinutes) + "m ago";
            if (age.TotalHours < 24) return ((int)age.TotalHours) + "h ago";
            // This is reached only when the age is 24 hours or more, so yesterday's date shows
            // here only if the time was at least 24 hours ago.
            if (dt.Date == now.Date.AddDays(-1)) return "Yesterday";
            // "dddd" gives a weekday name in the current culture, for example "Monday".
            if (age.TotalDays < 7) return dt.ToString("dddd");
            if (dt.Year == now.Year) return dt.ToString("MMM d");
            return dt.ToString("MMM d, yyyy");
        }

        public static HistoryRowVm FromConversation(Conversation c, string currentProjectPath,
                                                   IDictionary<string, string> projectNames = null)
        {
            // Project chip: resolved label only (no chip for document-only rows).
            string projectChip = null;
            // A project chip appears only when the id resolves to a non-blank name; an unresolved
            // id gives no chip at all.
            if (!string.IsNullOrEmpty(c.ProjectId) && projectNames != null &&
                projectNames.TryGetValue(c.ProjectId, out var resolved) && !string.IsNullOrWhiteSpace(resolved))
                projectChip = resolved;

            // Document chip — only set when the row's doc differs from the current
            // one AND has a real filename.
            var documentName = c.DocumentName;

            // Detect match with current document (for row highlight + sort).
            bool matches = !string.IsNullOrEmpty(currentProjectPath) &&
                           !string.IsNullOrEmpty(c.DocumentPath) &&
                           string.Equals(c.DocumentPath, currentProjectPath, StringComparison.OrdinalIgnoreCase);

            // A row for the current document gets no file chip, since its highlight already marks
            // it.
            string docChip = null;
            if (!matches && !string.IsNullOrWhiteSpace(documentName))
            {
                var trimmed = documentName;
                // Drop the file extension for a cleaner label.
                foreach (var ext in new[] { ".rvt", ".rfa", ".rte", ".rft" })
                {
                    // Only the first matching extension is removed, so "a.rfa.rvt" becomes
                    // "a.rfa".
                    if (trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    { trimmed = trimmed.Substring(0, trimmed.Length - ext.Length); break; }
                }
                docChip = "📁 " + trimmed;
            }

            var (providerBadge, providerBrushKey, providerMonogram) = ResolveProviderBadge(c.ProviderId);

            string tooltip = "";
            // A missing provider or model shows as "?" as long as the other one is present.
            if (!string.IsNullOrEmpty(c.ProviderId) || !string.IsNullOrEmpty(c.ModelId))
                tooltip += $"Model: {c.ProviderId ?? "?"} · {c.ModelId ?? "?"}\n";
            if (!string.IsNullOrEmpty(c.DocumentName))
                tooltip += "File: " + c.DocumentName + "\n";
            if (!string.IsNullOrEmpty(projectChip))
                tooltip += "Project: " + projectChip + "\n";
            if (!string.IsNullOrEmpty(c.RevitVersion))
                tooltip += "Revit " + c.RevitVersion + "\n";
            // The "Last updated" line is always present, so the tooltip is never empty.
            tooltip += $"Last updated: {c.UpdatedAt:yyyy-MM-dd HH:mm}";

            // Title wins as the row text; the preview then leads the tooltip.
            string preview = !string.IsNullOrWhiteSpace(c.Title)
                ? c.Title
                : (string.IsNullOrWhiteSpace(c.PreviewText) ? "(empty conversation)" : c.PreviewText);
            // The preview goes into the tooltip only when the title took its place as the row
            // text.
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
                ProjectChipText = projectChip,
                DocumentChipText = docChip,
                MatchesCurrentDocument = matches,
                ProviderBadge = providerBadge,
                ProviderBadgeBrushKey = providerBrushKey,
                ProviderMonogram = providerMonogram,
                DetailsTooltip = tooltip
            };
        }

        /// <summary>Overload without a current document path or project names.</summary>
        public static HistoryRowVm FromConversation(Conversation c)
            => FromConversation(c, null, null);
    }
    #endregion
}
