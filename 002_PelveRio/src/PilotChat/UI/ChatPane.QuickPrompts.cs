using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.UI;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// The Pilot Chat panel — dedicated window style with custom title bar,
    /// pill navigation tabs, Revit-toolbar bottom strip with anchored pill group.
    /// </summary>
    public partial class ChatPane : UserControl
    {
        // ------------------------------------------------------------------
        // Memory cards.
        //
        // Every memory is its own card, so all of these handlers receive
        // the item's id (carried in Tag).

        /// <summary>
        /// Revert an in-progress edit on a memory card back to the saved text,
        /// or delete the card outright if it was never given any text.
        /// </summary>
        private void CancelMemoryEdit(string id)
        {
            var vm = FindMemoryVm(id);
            if (vm == null) return;
            // A card whose saved text is blank has never been stored with content, so cancelling
            // its edit deletes it from the store instead of reverting.
            if (string.IsNullOrWhiteSpace(vm.Text))
            {
                // A "+ Add" placeholder with nothing typed — discard it.
                MemoryStore.Instance.Delete(id);
                RemoveVmFromCollections(id);
                ApplyMemoryEmptyStates(CurrentMemoryProjectId());
                return;
            }
            // Discards the typed edit by copying the saved text back into the editor buffer.
            vm.EditText = vm.Text;
            vm.IsEditing = false;
        }

        private void MemoryEnabledToggle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is CheckBox cb) || !(cb.Tag is string id)) return;

                var vm = FindMemoryVm(id);
                if (vm == null) return;

                // The checkbox already flipped visually; sync the store.
                var store = MemoryStore.Instance;
                var item = store.GetAll().FirstOrDefault(i => i?.Id == id);
                // The store exposes only a toggle, not a setter, so it is flipped only when it
                // disagrees with the view model. This keeps a repeated event from flipping it
                // back.
                if (item != null && item.Enabled != vm.Enabled)
                    store.ToggleEnabled(id);

                UpdateMemoryCountBadge();
            }
            catch (Exception ex) { PilotLog.Error("MemoryEnabledToggle_Click failed.", ex); }
        }

        private void MemoryDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Button btn) || !(btn.Tag is string id)) return;

                MemoryStore.Instance.Delete(id);
                RemoveVmFromCollections(id);
                ApplyMemoryEmptyStates(CurrentMemoryProjectId());
                UpdateMemoryCountBadge();
            }
            catch (Exception ex) { PilotLog.Error("MemoryDelete_Click failed.", ex); }
        }

        /// <summary>
        /// An id is looked up in the general list first, then in the project list. A null or empty
        /// id never matches.
        /// </summary>
        private MemoryItemVm FindMemoryVm(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var vm in _generalMemoryVms) if (vm?.Id == id) return vm;
            foreach (var vm in _projectMemoryVms)  if (vm?.Id == id) return vm;
            return null;
        }

        private void RemoveVmFromCollections(string id)
        {
            // The loops walk backwards so RemoveAt does not shift items that are still to be
            // checked; every entry with the id is removed, not only the first one.
            for (int i = _generalMemoryVms.Count - 1; i >= 0; i--)
                if (_generalMemoryVms[i]?.Id == id) _generalMemoryVms.RemoveAt(i);
            for (int i = _projectMemoryVms.Count - 1; i >= 0; i--)
                if (_projectMemoryVms[i]?.Id == id) _projectMemoryVms.RemoveAt(i);
        }

        /// <summary>
        /// Best-effort: once a freshly-toggled card has generated its editor
        /// TextBox, move focus into it so the user can start typing
        /// immediately without an extra click.
        /// </summary>
        private void FocusEditorForId(string id)
        {
            try
            {
                TextBox tb = FindEditorTextBox(GeneralMemoryList, id)
                          ?? FindEditorTextBox(ProjectMemoryList, id);
                if (tb != null)
                {
                    tb.Focus();
                    // Puts the caret after the existing text so typing appends rather than inserts
                    // at the start.
                    tb.CaretIndex = (tb.Text ?? "").Length;
                }
            }
            catch { /* purely cosmetic */ }
        }

        /// <summary>
        /// Finds the editor TextBox rendered for the card with the given id
        /// by walking the ContentPresenter generated for each item.
        /// </summary>
        private static TextBox FindEditorTextBox(ItemsControl list, string id)
        {
            if (list == null || string.IsNullOrEmpty(id)) return null;

            for (int i = 0; i < list.Items.Count; i++)
            {
                // Containers that have not been generated, for example items virtualized off
                // screen, return null and are skipped.
                var presenter = list.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (presenter == null) continue;
                // Forces the item template to build its visual tree so the editor TextBox can be
                // found right after the card switches into edit mode.
                presenter.ApplyTemplate();

                foreach (var tb in WalkChildren<TextBox>(presenter))
                {
                    // The editor TextBox is told apart by its Tag carrying the memory id.
                    if (tb.Tag is string s && s == id) return tb;
                }
            }
            return null;
        }

        private static IEnumerable<T> WalkChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // Depth-first and lazy. A match is still descended into, so nested TextBoxes are
                // yielded too.
                if (child is T t) yield return t;
                foreach (var inner in WalkChildren<T>(child)) yield return inner;
            }
        }

        /// <summary>
        /// An example prompt was clicked in the empty chat: put it in the input
        /// box. Nothing is sent; focus goes to the box and the cursor lands at
        /// the end, ready for the user to add detail (or just hit Send).
        /// </summary>
        private void ExamplePrompt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is string text)
                {
                    _vm.InputText = text;
                    InputBox.Focus();
                    // The caret goes to the end so the user can keep typing after the example
                    // text.
                    InputBox.CaretIndex = text.Length;
                }
            }
            catch { /* purely cosmetic */ }
        }

        // ------------------------------------------------------------------
        // Per-message copy button. The button's Tag carries the raw message
        // text, so no extra lookups or binding plumbing are needed. After a
        // successful copy we briefly swap the glyph for a checkmark as
        // feedback, then restore. The feedback timer is throwaway — no state
        // to track across clicks.

        private void CopyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (!(btn.Tag is string text)) return;
            // An empty message is not copied, and its glyph is not swapped.
            if (string.IsNullOrEmpty(text)) return;

            try
            {
                // SetText can throw if another process is holding the
                // clipboard open; we accept silent failure — the user can
                // re-click.
                Clipboard.SetText(text);

                // Visual confirmation, restored after a short delay.
                btn.Content = "✓";
                // Each click gets its own timer. Rapid clicks start overlapping timers, and each
                // of them puts the clipboard glyph back after 1.5 seconds.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5),
                };
                timer.Tick += (s, _) =>
                {
                    // Stopping inside Tick makes the timer fire once.
                    timer.Stop();
                    try { btn.Content = "📋"; } catch { }
                };
                timer.Start();
            }
            catch (Exception cbEx)
            {
                PilotLog.Warn("Clipboard copy failed: " + cbEx.Message);
            }
        }

        // ------------------------------------------------------------------
        // Auto-save on turn completion

        private void OnTurnAddedForSave(ChatTurn turn)
        {
            // Dispatch to the UI thread when raised from elsewhere.
            if (!Dispatcher.CheckAccess())
            {
                // The event may come from a non-UI thread, and the history list is a UI element,
                // so the refresh is queued onto the dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RefreshHistoryList(); } catch { }
                }));
            }
            else
            {
                try { RefreshHistoryList(); } catch { }
            }
        }

        private void OnResponseCompletedForSave()
        {
            // Save on the UI thread.
            void Run()
            {
                TrySaveCurrentConversation();
            }

            // The save runs on the UI thread. From elsewhere it is queued asynchronously, so it
            // happens after this handler returns.
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(Run));
            else
                Run();
        }

        /// <summary>
        /// Writes the current conversation to the conversation store. No-op
        /// when there's no store or no current Conversation. Errors are logged
        /// but never rethrown — the chat must keep working even if a single
        /// save fails.
        /// </summary>
        private void TrySaveCurrentConversation()
        {
            try
            {
                var store = PilotChatApp.Conversations;
                var conv  = _orchestrator?.CurrentConversation;
                if (store == null || conv == null) return;
                store.Save(conv);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Auto-save failed: " + ex.Message);
            }
        }

        private void OnConversationTitleUpdated(Conversation conv)
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RefreshHistoryList(); } catch { }
                }));
            else
                try { RefreshHistoryList(); } catch { }
        }

        // ------------------------------------------------------------------
        // Scroll-to-bottom FAB

        private void MessagesScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (MessagesScroll == null || ScrollToBottomBtn == null) return;
                // The button is hidden while the view is within ScrollToBottomShowThreshold of the
                // bottom. For example, with a threshold of 40, a ScrollableHeight of 1000 and an
                // offset of 970, the gap is 30, so the button stays collapsed.
                bool atBottom = MessagesScroll.ScrollableHeight - MessagesScroll.VerticalOffset
                                <= ScrollToBottomShowThreshold;
                ScrollToBottomBtn.Visibility = atBottom
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }
            catch { /* purely cosmetic */ }
        }

        private void ScrollToBottomBtn_Click(object sender, RoutedEventArgs e)
        {
            try { MessagesScroll?.ScrollToEnd(); }
            catch { }
        }

        // When the panel gets narrow enough that the model name + separator +
        // cost meter would overflow, just hide the cost meter outright rather
        // than relying on text trimming. Hiding is the simpler, deterministic
        // fallback.
        private void StatusBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (CostMeterLine == null) return;
                // ClearValue, rather than setting Visible, hands visibility back to whatever style
                // or binding sets it, instead of pinning it on.
                if (e.NewSize.Width < StatusRow2MinWidth)
                    CostMeterLine.Visibility = System.Windows.Visibility.Collapsed;
                else
                    CostMeterLine.ClearValue(UIElement.VisibilityProperty);
            }
            catch { /* purely cosmetic */ }
        }

        // ------------------------------------------------------------------
        // Spend alert banner.

        /// <summary>
        /// Handler for orchestrator.SpendAlert. Fires when a turn pushes the
        /// today / this-month total across the configured limit. Surfaces a
        /// dismissable banner above the input box and adds a system message.
        ///
        /// Dispatcher-safe: the orchestrator may fire this from a background
        /// turn worker, so any UI mutation must round-trip back to the UI
        /// thread.
        /// </summary>
        private void OnSpendAlert(SpendAlert alert)
        {
            try
            {
                if (alert == null) return;
                // The show action runs inline on the UI thread and is queued otherwise. Banner and
                // system-message failures are logged inside it so one cannot break the other's
                // logging path.
                if (Dispatcher == null) return;
                Action show = () =>
                {
                    try
                    {
                        ShowSpendAlertBanner(alert);
                        AddSpendAlertSystemMessage(alert);
                    }
                    catch (Exception ex)
                    {
                        try { PilotLog.Warn("OnSpendAlert.Show threw: " + ex.Message); }
                        catch { }
                    }
                };
                if (Dispatcher.CheckAccess())
                    show();
                else
                    Dispatcher.BeginInvoke(show);
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("OnSpendAlert outer threw: " + ex.Message); }
                catch { }
            }
        }

        private void ShowSpendAlertBanner(SpendAlert alert)
        {
            try
            {
                if (SpendAlertBanner == null) return;
                // Any kind other than Daily is worded as monthly.
                string periodLabel = alert.Kind == SpendAlertKind.Daily ? "today" : "this month";
                // Invariant culture keeps a dot as the decimal separator whatever the Revit
                // locale, so 12.5 shows as "$12.50".
                string currentStr = "$" + alert.CurrentUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                string limitStr   = "$" + alert.ThresholdUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                if (SpendAlertTitle != null)
                {
                    SpendAlertTitle.Text = alert.Kind == SpendAlertKind.Daily
                        ? "Daily spending limit reached"
                        : "Monthly spending limit reached";
                }
                if (SpendAlertSubtitle != null)
                {
                    SpendAlertSubtitle.Text =
                        $"You've spent {currentStr} {periodLabel} (limit {limitStr}). " +
                        "Switch to a free-tier model or raise the limit in Settings.";
                }
                // Hide the "switch to free" button if user is already on a free-tier provider
                // (Google) — no point offering it.
                if (SpendAlertSwitchBtn != null)
                {
                    // The switch button is hidden when the provider id equals "google" in any
                    // casing, and also stays visible when settings are null.
                    bool isGoogle = string.Equals(PilotChatApp.Settings?.ProviderId, "google",
                        StringComparison.OrdinalIgnoreCase);
                    SpendAlertSwitchBtn.Visibility = isGoogle
                        ? System.Windows.Visibility.Collapsed
                        : System.Windows.Visibility.Visible;
                }
                SpendAlertBanner.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("ShowSpendAlertBanner threw: " + ex.Message); }
                catch { }
            }
        }

        private void AddSpendAlertSystemMessage(SpendAlert alert)
        {
            try
            {
                var vm = _vm;
                if (vm == null || vm.Messages == null) return;
                string periodLabel = alert.Kind == SpendAlertKind.Daily ? "today" : "this month";
                string currentStr = "$" + alert.CurrentUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                string limitStr   = "$" + alert.ThresholdUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                var msg = ChatMessageViewModel.System(
                    $"⚠ Spending limit reached: {currentStr} {periodLabel} (limit {limitStr}).");
                if (msg != null) vm.Messages.Add(msg);
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("AddSpendAlertSystemMessage threw: " + ex.Message); }
                catch { }
            }
        }

        private void SpendAlertDismiss_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpendAlertBanner != null) SpendAlertBanner.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { }
        }

        private void SpendAlertSwitchToFree_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = PilotChatApp.Settings;
                if (settings == null) return;
                // The provider and model are saved before the orchestrator's model preference is
                // cleared, so the next turn picks up the new settings.
                settings.ProviderId = "google";
                settings.ModelId = "gemini-3.6-flash";
                settings.Save();
                _orchestrator?.ClearModelPreference();
                UpdateModelLabel();
                _vm?.RefreshCostText();

                if (SpendAlertBanner != null)
                    SpendAlertBanner.Visibility = System.Windows.Visibility.Collapsed;
                _vm?.Messages.Add(ChatMessageViewModel.System(
                    "Switched to Gemini 2.5 Flash (free tier)."));
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("SpendAlertSwitchToFree_Click threw: " + ex.Message); }
                catch { }
            }
        }

        private void SpendAlertOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TabBtn_Settings != null) TabBtn_Settings.IsChecked = true;
                if (SpendAlertBanner != null) SpendAlertBanner.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Parses a text box into a non-negative double. Empty / whitespace →
        /// null. Tolerates a leading "$" so users who type the amount the way
        /// they'd write a price (e.g. "$100") still get the right number.
        /// Returns null on parse failure or negative input.
        /// </summary>
        private static double? ParseLimit(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only a leading "$" is stripped, after trimming, so " $100 " parses to 100.
            // NumberStyles.Float allows exponent notation and surrounding whitespace but not
            // thousands separators, so "1,000" returns null.
            if (!double.TryParse(text.Trim().TrimStart('$'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double parsed)) return null;
            // A negative amount is treated the same as unparsable input.
            if (parsed < 0) return null;
            return parsed;
        }

        private void CheckBalanceBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The link itself lives on the provider's ProviderInfo so the
                // button always matches the active provider.
                var provider = ProviderCatalog.Find(PilotChatApp.Settings?.ProviderId);
                string url   = provider?.BillingUrl;

                // A provider with no billing URL, or an unknown provider id, shows an information
                // box instead of trying to launch.
                if (string.IsNullOrWhiteSpace(url))
                {
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "No billing page is configured for this provider.",
                        "VELMETIX Tools — Pilot Chat",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // UseShellExecute is needed for a URL to open in the default browser on .NET Core
                // and later.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                PilotLog.Warn("CheckBalanceBtn_Click failed: " + ex.Message);
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Could not open the browser. Check the URL manually on the " +
                    "provider's site.",
                    "VELMETIX Tools — Pilot Chat",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ------------------------------------------------------------------
        // Chat toolbar icon handlers.

        /// <summary>
        /// Save the current conversation (if any) and start a fresh one.
        /// </summary>
        private void NewChatBtn_Click(object sender, RoutedEventArgs e)
        {
            BeginNewChat(null);
        }

        /// <summary>
        /// Starts a fresh conversation, optionally inside a project. When
        /// <paramref name="projectId"/> is non-null the new conversation is
        /// started in that project. Persists the previous conversation before
        /// clearing.
        /// </summary>
        private void BeginNewChat(string projectId)
        {
            try
            {
                // The previous conversation is saved before the view model replaces it; otherwise
                // its last turns would be lost.
                TrySaveCurrentConversation();
                // A null or empty project id both start a conversation outside any project.
                if (string.IsNullOrEmpty(projectId))
                    _vm.StartNewConversation();
                else
                    _vm.StartNewConversationInProject(projectId);
                UpdateModelLabel();
                // Hop back to the Chat tab so the new empty conversation is
                // what the user sees.
                if (TabBtn_Chat != null) TabBtn_Chat.IsChecked = true;
                try { InputBox?.Focus(); } catch { }
            }
            catch (Exception ex)
            {
                PilotLog.Error("BeginNewChat failed.", ex);
            }
        }

        // ------------------------------------------------------------------
        // Quick Prompts tab — UI logic helpers
        //
        // Rows come from QuickPromptStore, with recent prompts derived from
        // saved conversations appended below. Filtering combines a text
        // search box and the Tag combo.

        /// <summary>
        /// Re-pulls from QuickPromptStore plus recent conversation prompts and
        /// rebuilds the Tag combo before applying the current filter.
        /// </summary>
        private void RefreshQuickPromptsList()
        {
            try
            {
                var pinned = QuickPromptStore.Instance.ListAll();
                var rows   = new List<QuickPromptRowVm>();
                foreach (var p in pinned) rows.Add(QuickPromptRowVm.FromPrompt(p));
                // Auto-derived "Recent" rows: scan conversations for the
                // user's distinct typed prompts. No persistence layer —
                // derived from the saved conversation history.
                foreach (var r in DeriveRecentRowsFromConversations(maxRows: 10))
                    rows.Add(r);

                _qpRows = rows;
                RebuildTagChips();
                ApplyQpFilter();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("RefreshQuickPromptsList failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans existing conversations for the user's most recent distinct
        /// typed prompts and turns them into Quick Prompts rows. Walks turns
        /// newest-first and dedups case-insensitively by trimmed text.
        /// Bounded so a user with hundreds of conversations doesn't pay an
        /// unbounded scan cost on every refresh.
        /// </summary>
        private IEnumerable<QuickPromptRowVm> DeriveRecentRowsFromConversations(int maxRows)
        {
            var result = new List<QuickPromptRowVm>();
            try
            {
                var store = PilotChatApp.Conversations;
                if (store == null) return result;

                var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                int scannedConvs = 0;
                foreach (var conv in store.ListAll())
                {
                    if (result.Count >= maxRows) break;
                    // Conversations past the 20th are never read, even if fewer than maxRows
                    // prompts were found. With 30 saved conversations and only 4 distinct prompts
                    // in the first 20, the result stays at 4.
                    if (++scannedConvs > 20) break;          // hard cap on conversation scan
                    if (conv.Turns == null) continue;
                    // Walk turns newest-first; user turns are the prompts
                    // we want. Pilot responses are skipped.
                    for (int i = conv.Turns.Count - 1; i >= 0; i--)
                    {
                        var t = conv.Turns[i];
                        if (t == null) continue;
                        if (t.Kind != ChatTurnKind.User) continue;
                        string text = (t.Text ?? "").Trim();
                        if (string.IsNullOrEmpty(text)) continue;
                        // Prompts over 200 characters after trimming are skipped and do not take
                        // up one of the maxRows slots.
                        if (text.Length > 200) continue;   // long ones are usually pasted dumps
                        // HashSet.Add returns false for a duplicate, so a prompt typed as "Hello"
                        // and later as "hello " is kept once, in its newest form, since turns are
                        // walked newest-first.
                        if (!seen.Add(text)) continue;
                        result.Add(QuickPromptRowVm.FromRecent(new RecentPromptEntry
                        {
                            Text      = text,
                            Timestamp = t.Timestamp,
                        }));
                        // This break leaves only the inner loop; the check at the top of the outer
                        // loop then stops the conversation scan.
                        if (result.Count >= maxRows) break;
                    }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("DeriveRecentRowsFromConversations: " + ex.Message);
            }
            return result;
        }

        /// <summary>Builds the chip list from the tags in QuickPromptStore.</summary>
        private void RebuildTagChips()
        {
            try
            {
                if (QpTagCombo == null) return;
                var chips = new List<QpTagChipVm>
                {
                    new QpTagChipVm { Label = "All", TagValue = null },
                };
                foreach (var t in QuickPromptStore.Instance.ListAllTags())
                {
                    chips.Add(new QpTagChipVm
                    {
                        Label    = "#" + t,
                        TagValue = t,
                    });
                }

                // Assigning ItemsSource and SelectedItem raises SelectionChanged. The flag keeps
                // that handler from overwriting _qpActiveTagFilter or re-filtering while the list
                // is being rebuilt.
                _suppressQpTagCombo = true;
                QpTagCombo.ItemsSource = chips;
                // Preserve current selection if that tag is still present;
                // otherwise fall back to All.
                QpTagCombo.SelectedItem = chips.FirstOrDefault(c =>
                    string.Equals(c.TagValue, _qpActiveTagFilter, System.StringComparison.OrdinalIgnoreCase))
                    ?? chips[0];
                _suppressQpTagCombo = false;
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Applies the active filter (text + tag chip) to the row set and
        /// rebinds the ItemsControl. Sorted by bucket, then by use count
        /// desc, then most-recent.
        /// </summary>
        private void ApplyQpFilter()
        {
            try
            {
                if (QpList == null) return;

                string query = (QpSearchBox?.Text ?? "").Trim();
                string activeTag = _qpActiveTagFilter;

                IEnumerable<QuickPromptRowVm> filtered = _qpRows;
                if (!string.IsNullOrEmpty(activeTag))
                {
                    filtered = filtered.Where(r => r.MatchesTag(activeTag));
                }
                if (!string.IsNullOrEmpty(query))
                {
                    filtered = filtered.Where(r =>
                        (r.Title ?? "").IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
                        || (r.PreviewLine ?? "").IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Rows are sorted by bucket, then by the highest use count, then by the newest
                // update, so within a bucket the most-used prompts come first.
                var sorted = filtered
                    .OrderBy(r => r.SortBucket)
                    .ThenByDescending(r => r.UseCount)
                    .ThenByDescending(r => r.UpdatedAt)
                    .ToList();

                // GroupLabel drives the section headers in the rendered
                // ItemsControl.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(sorted);
                if (view != null)
                {
                    using (view.DeferRefresh())
                    {
                        view.GroupDescriptions.Clear();
                        view.GroupDescriptions.Add(
                            new System.Windows.Data.PropertyGroupDescription("GroupLabel"));
                    }
                }
                // Falls back to the plain sorted list if no view could be made, in which case
                // section headers are lost.
                QpList.ItemsSource = (object)view as System.Collections.IEnumerable ?? sorted;

                bool any = sorted.Count > 0;
                if (QpScroll != null)     QpScroll.Visibility     = any ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (QpEmptyState != null) QpEmptyState.Visibility = any ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                if (QpEmptyTitle != null && QpEmptyHint != null)
                {
                    // The message changes with the cause: rows that exist but are filtered out
                    // show "No matches", while an empty store, or one with only recent rows
                    // filtered away, shows the "No saved prompts" hint.
                    bool hasAny = _qpRows.Count > 0;
                    if (hasAny && !any)
                    {
                        QpEmptyTitle.Text = "No matches";
                        QpEmptyHint.Text  = "Try clearing the search or picking the 'All' tag.";
                    }
                    else
                    {
                        QpEmptyTitle.Text = "No saved prompts";
                        QpEmptyHint.Text  = "Save your common asks here so you don't have to retype them every day.";
                    }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Warn("ApplyQpFilter: " + ex.Message);
            }
        }

        private void QpSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyQpFilter();
        }

        private void QpTagCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressQpTagCombo) return;
            try
            {
                var sel = QpTagCombo?.SelectedItem as QpTagChipVm;
                _qpActiveTagFilter = sel?.TagValue;
                ApplyQpFilter();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("QpTagCombo_SelectionChanged: " + ex.Message);
            }
        }

        private void SaveAsPrompt_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stop the click from bubbling into the parent card button.
            e.Handled = true;
            try
            {
                if (!(sender is Button btn)) return;
                string body = btn.Tag as string;
                if (string.IsNullOrWhiteSpace(body)) return;

                // Pre-fill a new prompt with this user-turn's text. Open
                // the standard edit dialog so the user can name + tag.
                var seed = QuickPrompt.CreateNew("", body, "📝", null);
                var dlg = new QuickPromptEditDialog(seed);
                RevitWindowHelper.AttachToRevit(dlg);
                if (dlg.ShowDialog() == true && dlg.Result != null)
                {
                    // The list is not refreshed here; this relies on switching to the Quick
                    // Prompts tab to show the new row.
                    QuickPromptStore.Instance.Add(dlg.Result);
                    // Switch to the QP tab so the user sees the new row.
                    if (TabBtn_QuickPrompts != null) TabBtn_QuickPrompts.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                PilotLog.Error("SaveAsPrompt_Click failed.", ex);
            }
        }

        private void QpNewPrompt_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dlg = new QuickPromptEditDialog(null);
                RevitWindowHelper.AttachToRevit(dlg);
                if (dlg.ShowDialog() == true && dlg.Result != null)
                {
                    QuickPromptStore.Instance.Add(dlg.Result);
                    RefreshQuickPromptsList();
                }
            }
            catch (Exception ex)
            {
                PilotLog.Error("QpNewPrompt_Click failed.", ex);
            }
        }

        private void QpEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Marked handled so the click doesn't also activate the enclosing row.
            e.Handled = true;
            // Resolve the id up front so the catch handler can log it even
            // if the failure happens deep inside dialog construction or
            // ShowDialog.
            string id = null;
            try
            {
                if (!(sender is Button btn)) return;
                if (!(btn.Tag is string btnId)) return;
                id = btnId;

                var existing = QuickPromptStore.Instance.Get(id);
                if (existing == null)
                {
                    PilotLog.Info($"QpEdit_Click: store has no prompt for id='{id}'.");
                    return;
                }

                PilotLog.Info($"QpEdit_Click: constructing edit dialog for '{existing.Title}' (id={id}).");
                var dlg = new QuickPromptEditDialog(existing);
                RevitWindowHelper.AttachToRevit(dlg);
                PilotLog.Info("QpEdit_Click: ShowDialog about to run.");
                bool? res = dlg.ShowDialog();
                PilotLog.Info($"QpEdit_Click: ShowDialog returned {res}.");
                if (res == true && dlg.Result != null)
                {
                    QuickPromptStore.Instance.Update(dlg.Result);
                    RefreshQuickPromptsList();
                }
            }
            catch (Exception ex)
            {
                // Log the full exception so inner errors aren't lost.
                PilotLog.Error(
                    "QpEdit_Click failed (id=" + (id ?? "<null>") + ").", ex);
            }
        }

        private void QpDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (!(sender is Button btn)) return;
                if (!(btn.Tag is string id)) return;
                var existing = QuickPromptStore.Instance.Get(id);
                // A prompt id not found in the store, such as a derived recent row, is ignored.
                if (existing == null) return;
                // Two-step confirmation: first click arms the button (swaps the
                // trash glyph for a red "?"); a second click within 3 seconds
                // actually deletes. Disarms automatically after the timeout so
                // an accidental half-click can't leave the button in a
                // delete-on-next-click state.
                bool armed = _qpDeleteArmedAt.HasValue
                             && string.Equals(_qpDeleteArmedId, id, System.StringComparison.Ordinal)
                             && (System.DateTime.Now - _qpDeleteArmedAt.Value).TotalSeconds < 3.0;
                if (!armed)
                {
                    // Restores whichever button was armed before, possibly a different row, before
                    // this one takes over the armed state.
                    ResetQpDeleteButton();
                    _qpDeleteArmedId       = id;
                    _qpDeleteArmedAt       = System.DateTime.Now;
                    _qpDeleteArmedBtn      = btn;
                    // The original glyph is kept so ResetQpDeleteButton can put it back once the
                    // arm expires or the delete goes through.
                    _qpDeleteOriginalContent = btn.Content;
                    btn.Content = new System.Windows.Controls.TextBlock
                    {
                        Text              = "?",
                        FontSize          = 15.0,
                        FontWeight        = System.Windows.FontWeights.Bold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                    };
                    btn.ToolTip = $"Click again to delete \"{existing.Title}\"";
                    // Red foreground so the user understands the next click commits.
                    btn.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xD6, 0x45, 0x45));
                    // Auto-disarm after 3 seconds if user doesn't follow through.
                    _qpDeleteResetTimer?.Stop();
                    _qpDeleteResetTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = System.TimeSpan.FromSeconds(3),
                    };
                    _qpDeleteResetTimer.Tick += (s, _e) =>
                    {
                        _qpDeleteResetTimer.Stop();
                        ResetQpDeleteButton();
                    };
                    _qpDeleteResetTimer.Start();
                    return;
                }
                // Second click within window — actually delete.
                ResetQpDeleteButton();
                QuickPromptStore.Instance.Delete(id);
                RefreshQuickPromptsList();
            }
            catch (Exception ex)
            {
                PilotLog.Error("QpDelete_Click failed.", ex);
            }
        }
    }
}
