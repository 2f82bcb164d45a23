/*
 * Keeps the chat add-in's process-wide state behind one lock. Initialize hooks global exception
 * logging, loads chat and telemetry settings, creates the conversation store and starts theming,
 * and does nothing once it has succeeded. RegisterDockablePane creates the pane provider once,
 * registers it with Revit and subscribes to view activation, which forwards changes of the active
 * document path to ActiveDocumentChanged subscribers. TryCreateClient builds an LLM client from
 * Settings and a stored key, so it returns null until Initialize has loaded Settings. Shutdown
 * notifies the pane, disposes the shared clients and clears the state.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Theme;
using PelveRio.PilotChat.UI;

namespace PelveRio.PilotChat
{
    internal static class PilotChatApp
    {
        /// <summary>
        /// Guards _initialized and the static properties across threads; Initialize,
        /// RegisterDockablePane and Shutdown each hold it for their whole body.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _initialized;

        #region 狀態

        public static ChatSettings      Settings     { get; private set; }
        public static TelemetrySettings TelemetrySettings { get; private set; }
        public static ConversationStore Conversations { get; private set; }
        public static ChatPaneProvider  PaneProvider { get; private set; }

        public static bool IsInitialized
        {
            // Read under the lock so a caller on another thread sees the value last written by
            // Initialize or Shutdown.
            get { lock (_lock) { return _initialized; } }
        }
        #endregion

        #region Public API

        public static void Initialize()
        {
            lock (_lock)
            {
                // Calls after a successful start return here, so handlers are attached and
                // settings loaded only once while initialized.
                if (_initialized) return;
                try
                {
                    // Exception logging is hooked first, so it is already in place if a later step
                    // below throws and leaves _initialized false.
                    AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
                    System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                    Settings             = ChatSettings.LoadOrCreate();
                    TelemetrySettings    = TelemetrySettings.LoadOrCreate();
                    Conversations        = new ConversationStore();
                    ThemeManager.Initialize();
                    // Set only after every step above succeeds, so IsInitialized never reports
                    // true for a partial start.
                    _initialized = true;
                    PilotLog.Info($"PilotChatApp initialized. model={Settings.ModelId} telemetry={TelemetrySettings.OptedIn?.ToString() ?? "unset"} theme={ThemeManager.ActiveTheme}");
                }
                catch (Exception ex)
                {
                    PilotLog.Error("PilotChatApp initialization failed.", ex);
                    // A failed start leaves _initialized false, so the next Initialize call runs
                    // again from the top; properties already assigned above keep their values.
                    _initialized = false;
                }
            }
        }

        /// <summary>任一執行緒的 unhandled exception（只記到 log）。</summary>
        private static void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // The empty catch keeps a logging failure from raising a second exception inside the
            // handler.
            try
            {
                // ExceptionObject need not be an Exception, in which case ex is null here and only
                // the message text carries information.
                Exception ex = e.ExceptionObject as Exception;
                PilotLog.Error($"[FATAL] AppDomain.UnhandledException — terminating={e.IsTerminating} thread={(System.Threading.Thread.CurrentThread.ManagedThreadId)}", ex);
            }
            catch { }
        }

        /// <summary>背景 Task 的例外若沒被 await 過，記到 log 並標為已觀察。</summary>
        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                PilotLog.Error("[FATAL] TaskScheduler.UnobservedTaskException", e.Exception);
                // SetObserved tells the task scheduler the exception was handled, so the runtime's
                // unobserved-exception policy does not escalate it.
                e.SetObserved();
            }
            catch { }
        }

        /// <summary>
        /// 從 <see cref="Autodesk.Revit.UI.UIControlledApplication.ViewActivated"/>
        /// 拿到的事件參數中解析出目前活動文檔路徑，轉發給 <see cref="ActiveDocumentChanged"/> 訂閱者。
        /// </summary>
        private static string _lastReportedDocPath = null;

        private static void OnRevitViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            try
            {
                // Reading PathName can throw, so it is isolated; any failure leaves path as the
                // empty string, which is also what an unsaved document gives.
                string path = "";
                try
                {
                    // 嘗試從 event 取得 Document.PathName
                    path = e?.Document?.PathName ?? "";
                }
                catch { }
                // Switching views inside the same document repeats the same path, so only a
                // changed path reaches subscribers; comparison ignores case, so A.rvt then a.rvt
                // fires once, and because null counts as empty, a first event with an empty path
                // is suppressed too.
                if (string.Equals(_lastReportedDocPath ?? "", path, StringComparison.OrdinalIgnoreCase)) return;
                // Remembered before invoking, so a throwing subscriber does not cause the same
                // path to be sent again on the next view activation.
                _lastReportedDocPath = path;
                try { ActiveDocumentChanged?.Invoke(path); }
                catch (Exception cbEx) { PilotLog.Warn("ActiveDocumentChanged subscriber threw: " + cbEx.Message); }
            }
            catch (Exception ex) { PilotLog.Warn("OnRevitViewActivated failed: " + ex.Message); }
        }

        /// <summary>
        /// 在 <see cref="Autodesk.Revit.UI.UIControlledApplication"/> 註冊 Pilot Chat pane。
        /// </summary>
        public static void RegisterDockablePane(UIControlledApplication app)
        {
            if (app == null) return;
            lock (_lock)
            {
                // Registration happens once; after a success later calls return here, while a
                // failure below resets PaneProvider to null so another call can try again.
                if (PaneProvider != null) return;
                try
                {
                    PaneProvider = new ChatPaneProvider();
                    app.RegisterDockablePane(ChatPaneIds.PaneId, "Pilot Chat", PaneProvider);
                    PilotLog.Info($"Pilot Chat dockable pane registered: Pilot Chat");
                    // 訂閱 View activated，讓側欄 prompt 跟著當下開啟的 Revit 項目而改變
                    try { app.ViewActivated += OnRevitViewActivated; }
                    catch (Exception subEx) { PilotLog.Warn("Failed to subscribe ViewActivated: " + subEx.Message); }
                }
                catch (Exception ex)
                {
                    // Reached when creating or registering the provider fails; a failure to
                    // subscribe to ViewActivated is caught separately and leaves the pane
                    // registered.
                    PilotLog.Error("RegisterDockablePane failed.", ex);
                    PaneProvider = null;
                }
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (!_initialized) return;
                // Each teardown step has its own empty catch, so one failing step stops neither
                // the others nor the state reset below.
                try { PaneProvider?.Pane?.NotifyShutdown(); } catch { }
                try { Llm.GeminiClient.DisposeShared(); } catch { }
                try { Llm.OpenAiClient.DisposeShared(); } catch { }
                try { Llm.AnthropicClient.DisposeShared(); } catch { }
                // Clearing Settings makes TryCreateClient return null from now on.
                PaneProvider = null;
                Settings     = null;
                Conversations = null;
                _initialized = false;
                PilotLog.Info("PilotChatApp shut down.");
            }
        }

        /// <summary>
        /// Raised only when the active document path differs from the last one reported; the
        /// argument may be empty.
        /// </summary>
        public static event Action<string> ActiveDocumentChanged;
        #endregion

        #region Phase B0: Selection of LLM client + active document

        /// <summary>
        /// 宿主名稱（給 UI footer 顯示用），固定為 "Revit"。
        /// </summary>
        public static string HostNoun => "Revit";

        /// <summary>
        /// 文件名稱（給 welcome 文字「我能幫你 {DocumentNoun} 做事」挖空用），固定為 "project"。
        /// </summary>
        public static string DocumentNoun => "project";

        /// <summary>取得目前 Revit 活動文檔完整路徑（沒開啟則回傳空字串）。</summary>
        public static async Task<string> GetActiveDocumentPathAsync()
        {
            try
            {
                // The Revit API is reached through RevitApiBridge; a failure inside the delegate
                // gives an empty string, while an exception from the bridge call itself makes this
                // method return null.
                return await RevitApiBridge.InvokeAsync(uiApp =>
                {
                    try { return uiApp?.ActiveUIDocument?.Document?.PathName ?? ""; }
                    catch { return ""; }
                }, "PilotChat:GetActiveDocPath").ConfigureAwait(false);
            }
            catch { return null; }
        }

        /// <summary>
        /// 依目前設定 + Vault 內有無該 provider 的 Key 決定建立哪個 ILlmClient。
        /// 沒有對應 Key 時回傳 null。
        /// </summary>
        public static Llm.ILlmClient TryCreateClient()
        {
            // Settings is copied to a local once, so a concurrent Shutdown that nulls the property
            // cannot change it partway through this method.
            ChatSettings s = Settings;
            if (s == null) return null;

            // Blank provider or model ids fall back to fixed defaults, so an empty settings file
            // still yields a usable pair.
            string providerId = string.IsNullOrWhiteSpace(s.ProviderId) ? "google" : s.ProviderId;
            string modelId    = string.IsNullOrWhiteSpace(s.ModelId) ? "gemini-3.6-flash" : s.ModelId;

            string apiKey = ApiKeyVault.Load(providerId);
            // No stored key for the provider means no client; the caller gets null rather than an
            // exception.
            if (string.IsNullOrWhiteSpace(apiKey)) return null;

            ProviderCatalog.ProviderEntry entry = ProviderCatalog.Find(providerId);
            // An id missing from the catalog still produces a client, using the Gemini protocol
            // with the loaded key and model.
            if (entry == null)
            {
                PilotLog.Warn("Unknown provider id '" + providerId + "' — falling back to Gemini.");
                return new Llm.GeminiClient(apiKey, modelId);
            }

            switch (entry.Protocol)
            {
                case "gemini":
                    return new Llm.GeminiClient(apiKey, modelId);
                case "openai-compat":
                    // Only the openai-compat protocol uses the catalog entry's id, base URL and
                    // display name; the other two protocols take just key and model.
                    return new Llm.OpenAiClient(entry.Id, entry.BaseUrl, apiKey, modelId, entry.DisplayName);
                case "anthropic":
                    return new Llm.AnthropicClient(apiKey, modelId);
                default:
                    PilotLog.Warn("Unknown protocol '" + entry.Protocol + "' — falling back to Gemini.");
                    return new Llm.GeminiClient(apiKey, modelId);
            }
        }
        #endregion
    }
}
