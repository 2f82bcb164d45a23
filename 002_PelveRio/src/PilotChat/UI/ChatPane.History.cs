using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AdWindows = System.Windows;
using PelveRio.AIConnector.Core;
using PelveRio.Common;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using Microsoft.CodeAnalysis;
using ClosedXML.Excel;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace PelveRio.PilotChat.UI
{
    public partial class ChatPane : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // ── Reusable trash icon ─────────────────────────────────────

        /// <summary>
        /// Build a 14×14 Uniform-stretch trash-can icon for Quick
        /// Prompts per-row Delete buttons. Fill binds to the
        /// parent button's Foreground so hover colour
        /// transitions automatically.
        /// </summary>
        private System.Windows.Shapes.Path BuildTrashIconPath()
        {
            // A missing IconGeoTrash resource leaves Data null, which gives an empty icon instead
            // of an exception.
            var p = new System.Windows.Shapes.Path
            {
                Width = 14, Height = 14,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Data = (System.Windows.Media.Geometry)TryFindResource("IconGeoTrash"),
            };
            // Ancestor level 1 binds to the nearest enclosing Button, so the icon takes that
            // button's hover colour.
            var bind = new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(Button), 1),
            };
            p.SetBinding(System.Windows.Shapes.Path.FillProperty, bind);
            return p;
        }

        /// <summary>
        /// Revert the currently-armed Quick Prompt delete button
        /// (if any) to its original "Delete this
        /// prompt" state. Stops the auto-revert timer and clears
        /// the armed-target fields.
        /// </summary>
        private void ResetQpDeleteButton()
        {
            try
            {
                _qpDeleteResetTimer?.Stop();
                _qpDeleteResetTimer = null;
                _qpDeleteArmedAt = null;
                _qpDeleteArmedId = null;
                if (_qpDeleteArmedBtn != null)
                {
                    // Falls back to a fresh icon when no original content was saved, so the button
                    // is never left showing the confirm text.
                    _qpDeleteArmedBtn.Content = _qpDeleteOriginalContent
                        ?? BuildTrashIconPath();
                    _qpDeleteArmedBtn.ToolTip = "Delete this prompt";
                    // Clear the Confirm-look override so the
                    // style's foreground rule resumes driving the button.
                    _qpDeleteArmedBtn.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
                    // Clearing the fields last keeps the reset idempotent. A second call finds
                    // nothing armed.
                    _qpDeleteArmedBtn = null;
                    _qpDeleteOriginalContent = null;
                }
            }
            catch { }
        }

        /// <summary>Save a recent AI prompt as a real QuickPrompt.
        /// Opens the Quick Prompt dialog pre-filled with the recent
        /// prompt's text as the body, so the user can give it a
        /// proper name and save it to the library.</summary>
        private void QpSaveRecent_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                // The Tag carries either a saved prompt id or "recent:" plus the prompt text. This
                // handler only needs the text.
                if (!(sender is System.Windows.Controls.Button btn) ||
                    !(btn.Tag is string tag)) return;
                // Strip the "recent:" routing prefix the row click
                // handler uses to tell recents apart from saved prompts.
                string text = tag.StartsWith("recent:", System.StringComparison.Ordinal)
                    ? tag.Substring("recent:".Length)
                    : tag;
                if (string.IsNullOrWhiteSpace(text)) return;

                // Open the editor with the body pre-filled. The user
                // adds the name they want; on OK we Add() the real
                // QuickPrompt.
                var seed = QuickPrompt.CreateNew("", text, "📝", null);
                var dlg = new PelveRio.PilotChat.UI.QuickPromptEditDialog(seed);
                RevitWindowHelper.AttachToRevit(dlg);
                if (dlg.ShowDialog() == true && dlg.Result != null)
                {
                    PelveRio.PilotChat.Config.QuickPromptStore.Instance.Add(dlg.Result);
                    RefreshQuickPromptsList();
                }
            }
            catch (System.Exception ex)
            {
                PilotLog.Error("QpSaveRecent_Click failed.", ex);
            }
        }

        private void QpPin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (!(sender is System.Windows.Controls.Button btn) ||
                    !(btn.Tag is string tag)) return;
                var qp = PelveRio.PilotChat.Config.QuickPromptStore.Instance.Get(tag);
                if (qp == null) return;
                // Pin is a toggle on the stored object, and it is written back through Update
                // before the list is rebuilt, so the new order shows right away.
                qp.Pinned = !qp.Pinned;
                PelveRio.PilotChat.Config.QuickPromptStore.Instance.Update(qp);
                RefreshQuickPromptsList();
            }
            catch (System.Exception ex)
            {
                // Pin is a low-stakes UI flip — keep the failure visible but
                // don't dialog the user.
                PilotLog.Warn("QpPin_Click: " + ex.Message);
            }
        }

        /// <summary>Run a quick prompt or insert text into the chat input.
        /// Recent prompts ("recent:" prefix) replay their text; saved
        /// prompt IDs are looked up in the store, and unknown IDs are
        /// ignored.</summary>
        private void QpRow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Inner Delete / Pin buttons have their own arming /
            // toggle behaviour — let them handle their own clicks.
            if (IsClickFromInnerButton(sender, e)) return;

            try
            {
                if (!(sender is System.Windows.Controls.Button btn) ||
                    !(btn.Tag is string tag)) return;

                // Recent-prompt routing: replay the user's earlier
                // prompt text into the input (same as if it were the
                // body of a quick prompt with no {{VARS}}).
                if (tag.StartsWith("recent:", System.StringComparison.Ordinal))
                {
                    string replay = tag.Substring("recent:".Length);
                    FillChatInputAndFocus(replay);
                    return;
                }

                // Custom prompt routing.
                var qp = PelveRio.PilotChat.Config.QuickPromptStore.Instance.Get(tag);
                if (qp == null) return;

                // If the prompt has {{VARIABLES}}, show the picker dialog
                // first. Otherwise insert the raw body into the input.
                var vars = qp.ExtractVariables();
                // Prompts without variables skip the dialog. Their use is still recorded, the same
                // as the dialog paths.
                if (vars == null || vars.Count == 0)
                {
                    FillChatInputAndFocus(qp.PromptText);
                    PelveRio.PilotChat.Config.QuickPromptStore.Instance.NoteUse(tag);
                    return;
                }

                var dlg = new PelveRio.PilotChat.UI.QuickPromptVariablesDialog(qp);
                RevitWindowHelper.AttachToRevit(dlg);
                // Cancelling the dialog records no use.
                if (dlg.ShowDialog() != true) return;

                // A null resolved prompt becomes empty text. When auto-send is on, the empty text
                // is then dropped by SubmitPromptAsChat's blank check.
                string final = dlg.ResolvedPrompt ?? "";
                if (dlg.AutoSend)
                {
                    SubmitPromptAsChat(final);
                    PelveRio.PilotChat.Config.QuickPromptStore.Instance.NoteUse(tag);
                }
                else
                {
                    FillChatInputAndFocus(final);
                    PelveRio.PilotChat.Config.QuickPromptStore.Instance.NoteUse(tag);
                }
            }
            catch (System.Exception ex)
            {
                PilotLog.Error("QpRow_Click failed.", ex);
            }
        }

        /// <summary>True if the click was bubbled up through an inner
        /// Button inside the row, so the row's Click handler can skip
        /// its work — those buttons already do their own action.</summary>
        private static bool IsClickFromInnerButton(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var src = e.OriginalSource as System.Windows.DependencyObject;
                if (src == null) return false;
                var stop = sender as System.Windows.DependencyObject;
                // Walks up from the clicked element and stops at the row itself. Any Button found
                // on the way, below the row, means an inner button got the click. Reaching the
                // row, or the top of the tree, returns false.
                while (src != null && src != stop)
                {
                    if (src is System.Windows.Controls.Button) return true;
                    src = System.Windows.Media.VisualTreeHelper.GetParent(src);
                }
            }
            catch { }
            return false;
        }

        /// <summary>Public hook that fills the chat input with the
        /// given text and focuses it, so the user just has to append
        /// a question and press Enter.</summary>
        public void PrefillInput(string text)
        {
            FillChatInputAndFocus(text);
        }

        /// <summary>Switch to the Chat tab, replace the chat input with
        /// the supplied text, focus it, and place the caret at the end.
        /// User presses Enter manually to send — gives them a chance to
        /// edit the text before the LLM sees it.</summary>
        private void FillChatInputAndFocus(string text)
        {
            try
            {
                if (TabBtn_Chat != null)
                    TabBtn_Chat.IsChecked = true;
                _vm.InputText = text ?? "";
                try
                {
                    if (InputBox != null)
                    {
                        InputBox.Focus();
                        // The caret goes to the end of the new text so the user can keep typing
                        // after it. A null text gives caret index 0.
                        InputBox.CaretIndex = (text ?? "").Length;
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>Auto-send variant: switch to Chat tab, set the input,
        /// then programmatically invoke the regular send-message pipeline.
        /// Used when the user opted Send from the variables dialog.</summary>
        private void SubmitPromptAsChat(string text)
        {
            try
            {
                // Blank text is ignored, so the input is never cleared and nothing is sent.
                if (string.IsNullOrWhiteSpace(text)) return;
                if (TabBtn_Chat != null) TabBtn_Chat.IsChecked = true;
                _vm.InputText = text;

                // Reuse the view model's SendCommand.
                if (_vm.SendCommand.CanExecute(null))
                    _vm.SendCommand.Execute(null);
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("SubmitPromptAsChat: " + ex.Message);
            }
        }

        // ── History tab ─────────────────────────────────────────────

        /// <summary>Refresh the History tab. Builds a row per saved
        /// conversation with its metadata (project label, doc-match flag)
        /// and pushes the full row set into <see cref="_allHistoryRows"/>
        /// so the search box and filters can re-filter without hitting
        /// disk again.
        ///
        /// Active-session skip: hides the user's current conversation
        /// while it is still empty. Once it has any content, it shows up
        /// in the list normally.</summary>
        private void RefreshHistoryList()
        {
            try
            {
                var store = PelveRio.PilotChat.PilotChatApp.Conversations;
                if (store == null) return;
                var entries = store.ListAll();

                // Active-project path is best-effort; if the host
                // connector doesn't expose one (e.g. an unsaved new
                // model), every conversation just renders without
                // a project chip.
                FetchActiveProjectPathAsync();
                string activePath = _cachedActiveProjectPath
                    ?? _orchestrator?.CurrentConversation?.DocumentPath;

                string currentId = _orchestrator?.CurrentConversation?.Id;

                // One lookup of project names by id, used to derive
                // each conversation's chip.
                var projectNameById = BuildProjectNameLookup();

                var newRows = new List<HistoryRowVm>();
                foreach (var e in entries)
                {
                    // Skip the live active slot while it's still
                    // empty. ID matching ensures we don't accidentally
                    // hide a different conversation.
                    bool isActiveSlot = string.Equals(
                        e.Id, currentId, System.StringComparison.Ordinal);
                    if (isActiveSlot && !e.HasContent) continue;
                    newRows.Add(HistoryRowVm.FromConversation(e, activePath, projectNameById));
                }
                // The full, unfiltered row set is kept so that search, toggle and combo changes
                // can re-filter without reading the store again.
                _allHistoryRows = newRows;

                // Order matters: the provider chips and the project combo must be rebuilt from the
                // new rows before the filter runs, so a stale provider filter is reset first.
                RebuildHistoryProviderChips();
                RebuildHistoryProjectCombo();
                ApplyHistoryFilter();
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("RefreshHistoryList failed: " + ex.Message);
            }
        }

        /// <summary>Repopulate <see cref="HistoryProviderCombo"/>'s items
        /// from the unique provider ids across the loaded rows, preserving
        /// the user's selection when possible. Hides the dropdown entirely
        /// when at most one provider shows up — the chip is redundant.</summary>
        private void RebuildHistoryProviderChips()
        {
            try
            {
                if (HistoryProviderCombo == null || HistoryProviderChipsBorder == null) return;

                var providers = new List<string>();
                var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var r in _allHistoryRows)
                {
                    string id = ResolveRowProviderId(r);
                    if (string.IsNullOrEmpty(id)) continue;
                    if (seen.Add(id)) providers.Add(id);
                }

                // With zero or one provider the dropdown adds nothing. The stored provider filter
                // is cleared too, otherwise a hidden filter could still narrow the list.
                if (providers.Count <= 1)
                {
                    HistoryProviderFilterRow.Visibility = System.Windows.Visibility.Collapsed;
                    UpdateHistoryFilterBarVisibility();
                    // The suppress flag stops the SelectionChanged handler from treating this
                    // reset, done from code, as a user choice and overwriting the filter.
                    _suppressProviderCombo = true;
                    HistoryProviderCombo.ItemsSource = null;
                    _suppressProviderCombo = false;
                    _activeProviderFilter = null;
                    return;
                }

                var items = new List<QpTagChipVm>
                {
                    new QpTagChipVm { Label = "All providers", TagValue = null },
                };
                foreach (var p in providers)
                    items.Add(new QpTagChipVm { Label = ProviderDisplayLabel(p), TagValue = p });

                // Setting ItemsSource and SelectedItem both raise SelectionChanged. The flag keeps
                // _activeProviderFilter unchanged until the saved choice has been put back.
                _suppressProviderCombo = true;
                HistoryProviderCombo.ItemsSource = items;
                // Restore the current filter; fall back to the first
                // item ("All providers") if the choice no longer
                // matches anything in the loaded library.
                HistoryProviderCombo.SelectedItem =
                    items.FirstOrDefault(c => string.Equals(c.TagValue, _activeProviderFilter,
                        System.StringComparison.OrdinalIgnoreCase))
                    ?? items[0];
                _suppressProviderCombo = false;
                HistoryProviderFilterRow.Visibility = System.Windows.Visibility.Visible;
                UpdateHistoryFilterBarVisibility();
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("RebuildHistoryProviderChips: " + ex.Message);
            }
        }

        /// <summary>Derive a provider id from a row's badge brush key.
        /// For custom (generic) providers the lower-cased badge text is
        /// returned; unknown keys give null.</summary>
        private static string ResolveRowProviderId(HistoryRowVm r)
        {
            if (r == null) return null;
            switch (r.ProviderBadgeBrushKey)
            {
                case "BadgeGemini":    return "google";
                case "BadgeClaude":    return "anthropic";
                case "BadgeOpenAI":    return "openai";
                case "BadgeDeepSeek":  return "deepseek";
                // Custom providers have no fixed key, so the badge text, lower-cased, becomes the
                // id. A row with no badge text returns null and is left out of the chips.
                case "BadgeGeneric":   return r.ProviderBadge?.ToLowerInvariant();
                default:               return null;
            }
        }

        /// <summary>Friendly label rendered for each provider in the
        /// history filter dropdown.</summary>
        private static string ProviderDisplayLabel(string providerId)
        {
            if (string.IsNullOrEmpty(providerId)) return providerId ?? "";
            switch (providerId.ToLowerInvariant())
            {
                case "google":          return "Gemini";
                case "anthropic":       return "Claude";
                case "openai":          return "GPT";
                case "xai":             return "Grok";
                case "deepseek":        return "DeepSeek";
                // Unknown ids are shown with only their first letter upper-cased. For example,
                // "ollama" becomes "Ollama". An empty id never gets here, because of the guard
                // above.
                default:                return char.ToUpperInvariant(providerId[0]) + providerId.Substring(1);
            }
        }

        /// <summary>Provider selection changed -> remember the item's TagValue
        /// (null = "All providers") and re-apply the filter.</summary>
        private void HistoryProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressProviderCombo) return;
            try
            {
                var sel = (HistoryProviderCombo?.SelectedItem as QpTagChipVm);
                _activeProviderFilter = sel?.TagValue;
                ApplyHistoryFilter();
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("HistoryProviderCombo_SelectionChanged: " + ex.Message);
            }
        }

        /// <summary>Re-apply the search box, the "this project only"
        /// toggle, the project and provider filters to
        /// <see cref="_allHistoryRows"/> and rebind the list's ItemsSource.
        /// Called on toggle change, search text change, and after a
        /// refresh.</summary>
        private void ApplyHistoryFilter()
        {
            try
            {
                bool scopeToProject = HistoryProjectFilterToggle?.IsChecked == true;
                string query = (HistorySearchBox?.Text ?? "").Trim();
                string providerFilter = _activeProviderFilter;   // null = All
                IEnumerable<HistoryRowVm> source = _allHistoryRows;

                if (scopeToProject)
                    source = source.Where(r => r.MatchesCurrentDocument);

                // Project combo narrowing: an empty filter means rows
                // without a project, otherwise match the project id.
                if (_activeProjectFilter != null)
                {
                    // An empty-string project filter means "rows without a project", not "no
                    // filter". Only null turns project narrowing off. Rows without a project are
                    // matched by their missing chip text, not by ProjectId.
                    if (_activeProjectFilter.Length == 0)
                        source = source.Where(r => string.IsNullOrEmpty(r.ProjectChipText));
                    else
                        source = source.Where(r => string.Equals(r.ProjectId, _activeProjectFilter, StringComparison.Ordinal));
                }

                // Provider chip narrowing — runs alongside the others.
                if (!string.IsNullOrEmpty(providerFilter))
                    source = source.Where(r => string.Equals(ResolveRowProviderId(r),
                        providerFilter, System.StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(query))
                    source = source.Where(r =>
                        (r.PreviewText  ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (r.DocumentName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (r.ProjectChipText ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

                // Stamp each filtered row's GroupKey: project label when
                // there are real projects, date bucket otherwise.
                var filtered = source.ToList();
                foreach (var r in filtered)
                    r.GroupKey = _hasAnyProject
                        ? (string.IsNullOrEmpty(r.ProjectChipText) ? NoProjectGroupLabel : r.ProjectChipText)
                        : r.DateGroup;

                // Re-sort so grouping picks the right buckets in project
                // mode: project first (alpha), then most-recent.
                if (_hasAnyProject)
                    filtered = filtered
                        .OrderBy(r => string.Equals(r.GroupKey, NoProjectGroupLabel,
                            StringComparison.Ordinal) ? 1 : 0)      // pin "(No project)" last
                        .ThenBy(r => r.GroupKey, StringComparer.CurrentCultureIgnoreCase)
                        .ThenByDescending(r => r.UpdatedAt)
                        .ToList();

                // (Re)build a CollectionView bound to the list, group it by
                // GroupKey, and replace any prior group descriptions.
                var view = CollectionViewSource.GetDefaultView(filtered);
                if (view != null)
                {
                    // DeferRefresh batches the clear and the add into a single regroup instead of
                    // two.
                    using (view.DeferRefresh())
                    {
                        view.GroupDescriptions.Clear();
                        view.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));
                    }
                }
                // Falls back to the plain list if no view could be made, so the list still shows
                // its rows, just without grouping.
                HistoryList.ItemsSource = (System.Collections.IEnumerable)view ?? filtered;

                // Empty state: show whenever the user has nothing to look
                // at. That covers (a) no conversations at all, and (b) the
                // search/project filters removed every row from a non-empty
                // library. The scroller stays collapsed in that case so
                // the empty card has the panel to itself.
                bool showEmpty = filtered.Count == 0;
                HistoryEmptyState.Visibility = showEmpty
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                HistoryScroll.Visibility = showEmpty
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;

                // Swap the empty copy so a "no matches" filter state
                // doesn't claim "No saved conversations yet" when there
                // are some.
                if (HistoryEmptyTitle != null && HistoryEmptyHint != null)
                {
                    // "No matches" only when the library has rows but the filters hid all of them.
                    // An empty library keeps the first-run copy.
                    if (_allHistoryRows.Count > 0 && showEmpty)
                    {
                        HistoryEmptyTitle.Text = "No matches";
                        HistoryEmptyHint.Text  = "Try clearing the search, or widening the provider and project filters.";
                    }
                    else
                    {
                        HistoryEmptyTitle.Text = "No saved conversations yet";
                        HistoryEmptyHint.Text  = "Your past chats will show up here automatically.";
                    }
                }
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("ApplyHistoryFilter failed: " + ex.Message);
            }
        }

        /// <summary>Per-host welcome-card content: the intro line and the
        /// three starter prompts. The view's static text is the Revit
        /// copy; applied whenever the host is anything other than Revit.</summary>
        private void ApplyHostStarters()
        {
            try
            {
                string noun = PilotChatApp.HostNoun;
                // Revit, or an unknown host, keeps the static copy from the view.
                if (string.IsNullOrEmpty(noun) || string.Equals(noun, "Revit", StringComparison.Ordinal))
                    return;

                if (noun.IndexOf("Navisworks", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (WelcomeIntro != null)
                        WelcomeIntro.Text =
                            "Your AI assistant for Navisworks. Ask in plain language — search the federation, " +
                            "review clashes, build 4D sequences, and run custom code.";
                    if (WelcomeCat1 != null) WelcomeCat1.Text = "INSPECT THE MODEL";
                    SetStarter(WelcomeCard1, "🗂\uFE0F", "What's in this model?", "Source files, units, sets and viewpoints",
                        "Summarise this model: which files are appended, the units and extents, and how many saved sets and viewpoints there are.");
                    SetStarter(WelcomeCard2, "✏\uFE0F", "Save a search as a set", "Finds the items, then stores the query so it re-evaluates",
                        "Find every item whose Element category has a Category property containing \"Duct\", and save it as a search set named \"MEP - Ducts\".");
                    SetStarter(WelcomeCard3, "⚙\uFE0F", "Run custom Navisworks code", "Anything no canned tool covers — with your approval",
                        "Write custom Navisworks code: group every item in the model by its source file and show the counts as a table.");
                    return;
                }
                if (noun.IndexOf("Inventor", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (WelcomeIntro != null)
                        WelcomeIntro.Text =
                            "Your AI assistant for Inventor. Ask in plain language — inspect parts and " +
                            "assemblies, drive parameters, check interference, and run custom code.";
                    if (WelcomeCat1 != null) WelcomeCat1.Text = "INSPECT THE MODEL";
                    SetStarter(WelcomeCard1, "🗂\uFE0F", "What's in this document?", "Type, features or components, parameters and health",
                        "Summarise the open document: its type, the main features or components, its parameters, and anything that looks unhealthy or unconstrained.");
                    SetStarter(WelcomeCard2, "✏\uFE0F", "Drive a dimension", "Changes a parameter and reports what rebuilt",
                        "Set the parameter d0 to 25 mm and tell me what changed, including whether any feature became sick.");
                    SetStarter(WelcomeCard3, "⚙\uFE0F", "Run custom Inventor code", "Anything no canned tool covers — with your approval",
                        "Write custom Inventor code: list every user parameter with its expression and value, and show them as a table.");
                    return;
                }

                // Any host that is neither Navisworks nor Inventor gets the drawing copy. A noun
                // containing "Civil" switches to the alignment and surface variants.
                bool civil = noun.IndexOf("Civil", StringComparison.OrdinalIgnoreCase) >= 0;
                if (WelcomeIntro != null)
                    WelcomeIntro.Text =
                        "Your AI assistant for " + noun + ". Ask in plain language — inspect the drawing, " +
                        "edit entities and layers, " + (civil ? "work with alignments and surfaces, " : "manage blocks and xrefs, ") +
                        "run custom code.";
                if (WelcomeCat1 != null) WelcomeCat1.Text = "INSPECT THE DRAWING";
                SetStarter(WelcomeCard1, "📋", "What's in this drawing?",
                    civil ? "Objects by type, layers, plus alignments and surfaces" : "Counts model-space objects by type, with layers and blocks",
                    civil
                        ? "Summarize the current drawing: layer count, what's in model space, and list any alignments and surfaces with their key figures."
                        : "Summarize the current drawing: layer count, block definitions, and what's in model space.");
                SetStarter(WelcomeCard2, "✏\uFE0F", "Move a selection to a layer", "Creates the layer if it is missing, reports what moved",
                    "Move everything currently selected onto layer C-ANNO. Create the layer if it does not exist.");
                SetStarter(WelcomeCard3, "⚙\uFE0F", "Run custom " + noun + " code", "Anything no canned tool covers — with your approval",
                    civil
                        ? "Write custom Civil 3D code: list every alignment with its length and station range, and show the result as a table."
                        : "Write custom AutoCAD code: list every layer that has no objects on it, and show the result as a table.");
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("ApplyHostStarters failed: " + ex.Message);
            }
        }

        /// <summary>Retitles one welcome starter card: its Tag (the prompt
        /// sent) plus the icon badge and the two text lines.</summary>
        private static void SetStarter(System.Windows.Controls.Button card, string icon,
            string title, string subtitle, string prompt)
        {
            if (card == null) return;
            card.Tag = prompt;
            // Only the expected card layout is rewritten: a Border holding a TextBlock for the
            // icon, and a StackPanel whose first two TextBlocks are the title and subtitle. The
            // Tag is set even if the layout doesn't match.
            if (!(card.Content is System.Windows.Controls.Grid g)) return;
            foreach (var child in g.Children.OfType<System.Windows.DependencyObject>())
            {
                if (child is System.Windows.Controls.Border b &&
                    b.Child is System.Windows.Controls.TextBlock tb)
                { tb.Text = icon; continue; }
                if (child is System.Windows.Controls.StackPanel sp)
                {
                    var txts = sp.Children.OfType<System.Windows.Controls.TextBlock>().ToList();
                    if (txts.Count > 0) txts[0].Text = title;
                    if (txts.Count > 1) txts[1].Text = subtitle;
                }
            }
        }

        /// <summary>Host-nouns: localize the static "Revit" text under
        /// <paramref name="root"/> on non-Revit hosts, using the host's
        /// own product and document nouns. No-op on Revit.</summary>
        private static void LocalizeHostNouns(System.Windows.DependencyObject root)
        {
            try
            {
                string hostNoun = PilotChatApp.HostNoun;
                string docNoun  = PilotChatApp.DocumentNoun;
                if (string.IsNullOrEmpty(hostNoun)
                    || string.Equals(hostNoun, "Revit", StringComparison.Ordinal)) return;

                // Walk every TextBlock under root and rewrite text containing
                // the well-known literal "Revit". Phrase-specific overrides
                // (e.g. "Revit project" → document noun) happen BEFORE the bare
                // noun replacement so the host gets natural-language copy.
                foreach (var tb in EnumerateLogical(root).OfType<System.Windows.Controls.TextBlock>())
                {
                    string t = tb.Text;
                    // Phrase swaps come before the bare-word swap. If "Revit" were replaced first,
                    // "Revit project" would become "<host> project" and never match the
                    // document-noun phrase.
                    if (string.IsNullOrEmpty(t)) continue;
                    if (t.IndexOf("Revit", StringComparison.Ordinal) < 0) continue;

                    // Phrase-level swaps first so they don't get a
                    // half-substituted result.
                    t = t.Replace("Revit project", docNoun);
                    t = t.Replace("Revit document", docNoun);
                    // Bare noun last — "Revit" alone becomes the host brand.
                    t = t.Replace("Revit", hostNoun);
                    tb.Text = t;
                }
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("LocalizeHostNouns failed: " + ex.Message);
            }
        }

        /// <summary>Logical-tree walker — yields every DependencyObject
        /// reachable from root through the logical tree.</summary>
        private static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject>
            EnumerateLogical(System.Windows.DependencyObject root)
        {
            // Recursive walk over logical children. Non-DependencyObject children, such as plain
            // strings in content, are skipped.
            if (root == null) yield break;
            yield return root;
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root))
            {
                if (child is System.Windows.DependencyObject d)
                    foreach (var desc in EnumerateLogical(d))
                        yield return desc;
            }
        }

        /// <summary>Cache the active project path so the rows can be
        /// flagged as belonging to the open model. Best-effort; if the
        /// host connector doesn't expose one the path stays unchanged.</summary>
        private async System.Threading.Tasks.Task FetchActiveProjectPathAsync()
        {
            try
            {
                var path = await PelveRio.PilotChat.PilotChatApp.GetActiveDocumentPathAsync()
                    .ConfigureAwait(true);
                // A null path leaves the cached value as it was, so the last known project stays
                // in effect. An empty string is stored and counts as a change.
                if (path == null) return;
                // Paths are compared ignoring case, so a difference only in casing does not
                // trigger a refilter.
                bool changed = !string.Equals(
                    _cachedActiveProjectPath ?? "", path ?? "",
                    StringComparison.OrdinalIgnoreCase);
                _cachedActiveProjectPath = path ?? "";
                if (changed)
                {
                    // The rows are rebuilt so their current-document flags follow the new path.
                    // Both the rows and the banner touch WPF elements, so they must run on the
                    // dispatcher thread. Off that thread they are posted instead of called
                    // directly.
                    if (Dispatcher.CheckAccess())
                    {
                        RefreshHistoryListFromDb();
                        UpdateModelLabel();   // doc-mismatch affordance is derived from the cached path
                    }
                    else
                        Dispatcher.BeginInvoke(new Action(() => { RefreshHistoryListFromDb(); UpdateModelLabel(); }));
                }
            }
            catch { /* host without a doc — fine */ }
        }

        /// <summary>Revit switched documents: re-read the active path and refilter.</summary>
        private void OnRevitActiveDocumentChanged(string path)
        {
            _ = FetchActiveProjectPathAsync();
        }

        /// <summary>Search box: filter the in-memory rows on every
        /// keystroke.</summary>
        private void HistorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyHistoryFilter();
        }

        /// <summary>Toggle handler: persist the new state (so the user's
        /// preference is sticky across panel sessions) and re-apply the
        /// filter against the cached row collection.</summary>
        private void HistoryProjectFilterToggle_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PilotChatApp.Settings != null)
                {
                    PilotChatApp.Settings.HistoryFilterCurrentProjectOnly =
                        HistoryProjectFilterToggle?.IsChecked == true;
                    PilotChatApp.Settings.Save();
                }
            }
            catch { /* persistence is best-effort */ }
            ApplyHistoryFilter();
        }

        /// <summary>"Start a new chat" affordance shown inside the
        /// History tab's empty state. Switches back to the chat tab and
        /// focuses the input so the user can immediately type. Does not
        /// clear any current chat.</summary>
        private void StartNewChatFromEmptyState_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TabBtn_Chat != null) TabBtn_Chat.IsChecked = true;
                try { InputBox?.Focus(); } catch { }
            }
            catch { }
        }

        private void HistoryRow_Click(object sender, RoutedEventArgs e)
        {
            // Inner buttons handle their own clicks. Skipping here
            // avoids the row click fighting their actions.
            if (IsClickFromInnerButton(sender, e)) return;
            // A click while the row is being renamed would load the
            // row out from under the user. Skip it.
            if ((sender as FrameworkElement)?.DataContext is HistoryRowVm drVm && drVm.IsEditing) return;

            try
            {
                if (!(sender is Button btn) || !(btn.Tag is string id)) return;
                var store = PelveRio.PilotChat.PilotChatApp.Conversations;
                if (store == null) return;

                // Save the currently-active conversation first so the
                // user doesn't lose unsaved history before jumping
                // elsewhere.
                TrySaveCurrentConversation();

                var conv = store.Load(id);
                // A missing id is only logged. The current chat stays as it was.
                if (conv == null)
                {
                    PelveRio.AIConnector.Core.PilotLog.Warn(
                        "History row clicked but conversation '" + id + "' not found.");
                    return;
                }

                _vm.LoadConversation(conv);
                // Switch back to the chat tab so the user is
                // immediately looking at the loaded conversation.
                if (TabBtn_Chat != null) TabBtn_Chat.IsChecked = true;
                UpdateModelLabel();
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Error("HistoryRow_Click failed.", ex);
            }
        }

        /// <summary>Switch a History row into rename mode. Pre-fills the
        /// inline TextBox with the row's CURRENT PreviewText and selects
        /// the whole string so the user can immediately start typing a
        /// replacement. Cancels any other rename that's in progress so
        /// only one TextBox is live at a time.</summary>
        private void BeginHistoryRename(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                var row = FindHistoryVm(id);
                if (row == null) return;

                // End any other rename currently active on a different row.
                foreach (var other in _allHistoryRows)
                    if (other != null && other.IsEditing && !ReferenceEquals(other, row))
                        CancelHistoryRename(other.Id);

                row.EditText = row.PreviewText;
                row.IsEditing = true;

                // After the template re-renders into edit mode, focus +
                // select the TextBox.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var tb = FindEditorTextBox(HistoryList, id);
                        if (tb != null) { tb.Focus(); tb.SelectAll(); }
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("BeginHistoryRename failed: " + ex.Message);
            }
        }

        // ────────────────────────────────────────────────────────────
        // History filter bar / grouping / collapse logic
        // ────────────────────────────────────────────────────────────

        /// <summary>Restore the user's last expand/collapse pattern from
        /// settings on first history refresh. _collapsedGroupsLoaded
        /// guards against re-loading on every refresh.</summary>
        private void LoadCollapsedGroups()
        {
            // The flag is set before the read, so a failed load is not retried on later refreshes.
            if (_collapsedGroupsLoaded) return;
            _collapsedGroupsLoaded = true;
            try
            {
                var saved = PilotChatApp.Settings?.CollapsedHistoryGroups;
                if (saved == null) return;
                foreach (var k in saved)
                    if (!string.IsNullOrEmpty(k)) _collapsedGroups.Add(k);
            }
            catch (System.Exception ex) { PelveRio.AIConnector.Core.PilotLog.Warn("LoadCollapsedGroups: " + ex.Message); }
        }

        /// <summary>Loaded for each group-header per-project "+ New
        /// chat" button. Hides the button when the group label doesn't
        /// resolve to a project — there's no project to pin a chat to.</summary>
        private void HistoryGroupNewChat_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn   = sender as System.Windows.Controls.Button;
                string g  = (btn as FrameworkElement)?.Tag as string;
                if (btn == null) return;
                var proj  = ResolveProjectByLabel(g);
                // Only groups whose label resolves to a project get the button. Date groups and
                // "(No project)" hide it.
                btn.Visibility = proj != null
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>Click handler for the per-group "+ New chat" pill.
        /// Resolves the owning project by group-label name and routes
        /// <see cref="BeginNewChat(string)"/> with the project's id so
        /// the next chat is tied to that project.</summary>
        private void HistoryGroupNewChat_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                var btn = sender as System.Windows.Controls.Button;
                string g = (btn as FrameworkElement)?.Tag as string;
                var proj = ResolveProjectByLabel(g);
                // A label that no longer resolves does nothing, so a chat is never started for a
                // project that is gone.
                if (proj == null) return;
                BeginNewChat(proj.Id);
            }
            catch (System.Exception ex)
            {
                PelveRio.AIConnector.Core.PilotLog.Warn("HistoryGroupNewChat_Click: " + ex.Message);
            }
        }
    }
}
