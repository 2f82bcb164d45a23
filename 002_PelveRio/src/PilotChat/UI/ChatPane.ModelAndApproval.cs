/*
 * Keeps the chat pane's header model label in sync, asks the user to approve generated code in a
 * modal preview, keeps the message list scrolled to the bottom, prompts for setup when no API key
 * is stored, and saves the conversation when its title changes. UpdateModelLabel takes the
 * orchestrator's preferred provider and model, falling back to app settings, and
 * EnsureApiKeyConfigured calls it again after setup closes. Each handler swallows or logs its
 * exceptions, except the approval dialog, which passes failures to the task it returns.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ClosedXML.Excel;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Tools;
using PelveRio.PilotChat.Config;
using JObject = Newtonsoft.Json.Linq.JObject;

namespace PelveRio.PilotChat.UI
{
    public partial class ChatPane : UserControl
    {
        #region Model indicator

        private void UpdateModelLabel()
        {
            try
            {
                var pid = _orchestrator?.PreferredProviderId;
                var mid = _orchestrator?.PreferredModelId;

                string providerId;
                string modelId;
                // Both IDs must be non-empty to be used, so a provider and a model are never mixed
                // from the orchestrator and the settings.
                if (!string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(mid))
                {
                    providerId = pid;
                    modelId = mid;
                }
                else
                {
                    var s = PilotChatApp.Settings;
                    // Without settings the label and badge keep their previous values.
                    if (s == null) return;
                    providerId = s.ProviderId;
                    modelId = s.ModelId;
                }

                ApplyHeaderProviderBadge(providerId);

                var pretty = ProviderCatalog.ResolveModelDisplay(providerId, modelId);
                // A display string such as "Name (detail)" is cut to "Name"; the check is > 0, so
                // a string starting with " (" stays whole.
                var firstParen = pretty.IndexOf(" (", StringComparison.Ordinal);
                if (firstParen > 0) pretty = pretty.Substring(0, firstParen);
                ModelLabel.Text = pretty;

                RefreshAttachButtonsEnabled();
            }
            catch { }
        }

        #endregion

        #region Code approval UI

        /// <summary>
        /// Output folder shown in the approval preview; while it is null, the preview shows
        /// placeholder text instead.
        /// </summary>
        private string _lastOutputDir;

        private Task<bool> ShowCodeApprovalDialogAsync(JObject args)
        {
            // The completion source lets callers await the modal result even when the dialog is
            // queued to the dispatcher and shown later.
            var tcs = new TaskCompletionSource<bool>();

            void Show()
            {
                try
                {
                    var inner = args["args"] as JObject ?? new JObject();
                    // Missing fields get defaults, so the preview still renders for sparse
                    // arguments.
                    var preview = new JObject
                    {
                        ["title"] = args["title"]?.Value<string>() ?? "review",
                        ["description"] = args["description"]?.Value<string>(),
                        ["outputDir"] = _lastOutputDir ?? "(new auto-named folder under Documents\\pyRevit\\PelveRio\\Outputs)",
                        ["engine"] = args["engine"]?.Value<string>() ?? "revitapi",
                        ["uses_revit"] = args["uses_revit"]?.Value<bool>() ?? false,
                        ["code"] = args["code"]?.Value<string>() ?? ""
                    };

                    var dialog = new CodePreviewDialog(
                        JsonConvert.SerializeObject(preview, Formatting.Indented));
                    RevitWindowHelper.AttachToRevit(dialog);

                    var result = dialog.ShowDialog();
                    // ShowDialog returns a nullable bool, so only an explicit true approves;
                    // closing the window counts as a rejection.
                    tcs.TrySetResult(result == true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }

            // On the UI thread the dialog runs at once, so the task is already finished when it is
            // returned; from any other thread, Show is queued.
            if (Dispatcher.CheckAccess()) Show();
            else Dispatcher.BeginInvoke((Action)Show);

            return tcs.Task;
        }

        #endregion

        #region Scroll helpers

        private void OnMessagesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (MessagesScroll == null) return;

                // Near bottom means within ScrollToBottomShowThreshold of the maximum offset.
                var nearBottom = MessagesScroll.VerticalOffset
                                 >= MessagesScroll.ScrollableHeight - ScrollToBottomShowThreshold;

                // Added items always scroll, even if the user scrolled up. Background priority
                // lets layout update ScrollableHeight before ScrollToEnd runs.
                if (nearBottom || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    Dispatcher.BeginInvoke((Action)(() => ScrollToBottom()),
                        System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        private void ScrollToBottom()
        {
            try { MessagesScroll?.ScrollToEnd(); } catch { }
        }

        /// <summary>First launch nudge until any provider key is saved.</summary>
        public void EnsureApiKeyConfigured()
        {
            try
            {
                if (ApiKeyVault.HasAnyKey()) return;

                var dlg = new SetupWindow();
                RevitWindowHelper.AttachToRevit(dlg);
                dlg.ShowDialog();
                // The label is refreshed because the setup window may have changed the provider or
                // model settings.
                UpdateModelLabel();
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"EnsureApiKeyConfigured failed: {ex.Message}");
            }
        }

        #endregion

        #region Helpers

        private void OnConversationTitleUpdated()
        {
            try
            {
                TrySaveCurrentConversation();
                // The history list is rebuilt only while its tab is checked.
                if (TabBtn_History?.IsChecked == true) RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn($"OnConversationTitleUpdated: {ex.Message}"); }
        }

        #endregion
    }
}
