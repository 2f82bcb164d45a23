using System;
using System.Collections.Generic;
using PelveRio.AcadConnector.Core;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;
using PelveRio.PilotChat.Telemetry;
using PelveRio.PilotChat.Theme;

namespace PelveRio.PilotChat;

/// <summary>
/// Process-lifetime services the chat runs on, and the one place the shared chat UI
/// is given AutoCAD-shaped answers. Here "the path" is the active drawing and asking
/// for it is a plain read.
/// </summary>
internal static class PilotChatApp
{
    private static readonly object _lock = new object();
    private static bool _initialized;
    // The path we last reported via ActiveDocumentChanged. Used to filter repeated
    // activations of the same drawing, so only genuine document switches propagate.
    private static string _lastReportedDocPath;

    public static ChatSettings Settings { get; private set; }
    public static TelemetrySettings TelemetrySettings { get; private set; }
    public static ConversationStore Conversations { get; private set; }

    /// <summary>
    /// Raised when the <b>active document</b> changes — tabs switched, drawing opened
    /// or closed. Re-activations of the same drawing are filtered.
    /// </summary>
    public static event Action<string> ActiveDocumentChanged;

    /// <summary>
    /// Read under the same lock so a caller never sees the flag mid-initialization.
    /// </summary>
    public static bool IsInitialized { get { lock (_lock) { return _initialized; } } }

    public static void Initialize()
    {
        lock (_lock)
        {
            // A second call is a no-op, so Initialize may be called from several load paths.
            if (_initialized) return;
            try
            {
                Settings = ChatSettings.LoadOrCreate();
                TelemetrySettings = TelemetrySettings.LoadOrCreate();

                // The host's own day-one prompts, delivered into the shared store's
                // first-run seed.
                QuickPromptStore.StarterProvider = BuildCadStarters;

                Conversations = new ConversationStore();
                TelemetryReporter.Initialize(TelemetrySettings);

                // The host's dark test: AutoCAD's COLORTHEME sysvar
                // (0 = dark, 1 = light) is the product's light/dark flag.
                ThemeManager.HostThemeProbe = () =>
                {
                    try
                    {
                        // The sysvar can briefly be unreadable; null leaves the theme alone.
                        object v = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .GetSystemVariable("COLORTHEME");
                        if (v == null) return null;
                        // Any non-zero value counts as light.
                        return System.Convert.ToInt32(v) == 0 ? ThemeKind.Dark : ThemeKind.Light;
                    }
                    catch
                    {
                        return null;
                    }
                };
                ThemeManager.Initialize();

                // This host's code-running tools, so the tool-call UI treats their
                // rows as code.
                ChatOrchestrator.CodeToolNames.Add("execute_autocad_code");
                // Added once per process, since the initialized flag stops this block from running
                // again.
                ChatOrchestrator.CodeToolNames.Add("execute_civil_code");

                // Dialogs this host opens stay light in every theme.
                ThemeManager.DialogsUseFixedLight = true;

                HookDocumentEvents();
                // Set only after every step succeeded; a thrown step leaves the flag false so a
                // later call tries again.
                _initialized = true;
                PocLog.Info("Pilot Chat initialized (CAD host).");
            }
            catch (Exception ex)
            {
                PocLog.Error("Pilot Chat initialization failed.", ex);
            }
        }
    }

    public static void Shutdown()
    {
        lock (_lock)
        {
            if (!_initialized) return;
            // Unhooking failures are swallowed so shutdown always clears the flag.
            try { UnhookDocumentEvents(); } catch { }
            _initialized = false;
        }
    }

    // ---- document activation -----------------------------------------------

    private static void HookDocumentEvents()
    {
        try
        {
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if (dm == null) return;
            dm.DocumentActivated += OnDocumentActivated;
            dm.DocumentToBeDeactivated += OnDocumentToBeDeactivated;
            // Seeded with the drawing open at hook time, so the first activation of that drawing
            // does not fire a change.
            _lastReportedDocPath = CurrentDocPath();
        }
        catch (Exception ex)
        {
            PocLog.Warn("Document event hook failed: " + ex.Message);
        }
    }

    private static void UnhookDocumentEvents()
    {
        try
        {
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if (dm == null) return;
            dm.DocumentActivated -= OnDocumentActivated;
            dm.DocumentToBeDeactivated -= OnDocumentToBeDeactivated;
        }
        catch { }
    }

    private static void OnDocumentActivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        // Only relay when the path actually changed (a real tab switch or open/close).
        RaiseIfDocChanged();
    }

    private static void OnDocumentToBeDeactivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        // Intentionally a no-op — the activation event is enough.
    }

    /// <summary>
    /// Raises <see cref="ActiveDocumentChanged"/> only when the active doc actually changed.
    /// </summary>
    private static void RaiseIfDocChanged()
    {
        try
        {
            string now = CurrentDocPath();
            // Paths are compared ignoring case, matching Windows file names; "" stands for no
            // drawing open.
            if (string.Equals(now, _lastReportedDocPath, StringComparison.OrdinalIgnoreCase)) return;
            _lastReportedDocPath = now;
            // A failing subscriber is logged and does not stop the recorded path from being
            // updated.
            try { ActiveDocumentChanged?.Invoke(now); }
            catch (Exception ex) { PocLog.Warn("ActiveDocumentChanged handler threw: " + ex.Message); }
        }
        catch (Exception ex) { PocLog.Warn("RaiseIfDocChanged failed: " + ex.Message); }
    }

    /// <summary>
    /// Full path of the active drawing, "" when none is open. Never throws.
    /// </summary>
    public static string CurrentDocPath()
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";
            return doc.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Day-one AutoCAD starter prompts for the shared store: (icon, title, prompt,
    /// topics). Placeholders such as {{layer}}, {{find}}, {{replace}} and {{block}}
    /// are filled in by the user when the prompt is run.
    /// </summary>
    private static IEnumerable<(string icon, string title, string prompt, string[] topics)> BuildCadStarters()
    {
        var starters = new List<(string icon, string title, string prompt, string[] topics)>
        {
            ("📋", "What's in this drawing?", "Summarize the current drawing: layer count, block definitions, and what's in model space.", new[] {"inspect"}),
            ("🔍", "Drawing health check", "Check this drawing for problems: unresolved xrefs, proxy objects, and missing fonts. Report what you find.", new[] {"qa"}),
            ("📐", "List all layers", "List every layer with its colour, linetype and whether it is frozen or off.", new[] {"inspect"}),
            ("🧱", "Count objects by type", "Count the objects in model space grouped by object type, and show the result as a table.", new[] {"report"}),
            ("🔗", "List external references", "List all xrefs in this drawing with their paths and whether each one resolves.", new[] {"inspect"}),
            ("🎯", "Move objects to a layer", "Move everything currently selected onto layer {{layer}}. Create the layer if it does not exist.", new[] {"edit"}),
            ("🧹", "Purge unused", "Report which layers, blocks and linetypes are unused. Do not delete anything yet — just show me.", new[] {"cleanup"}),
            ("🔤", "Find and replace text", "Find every text and mtext object containing {{find}} and replace it with {{replace}}. Report how many changed.", new[] {"edit"}),
            ("📦", "Where is this block used?", "Find every insertion of block {{block}} and report how many there are and on which layers.", new[] {"inspect", "filter"}),
        };

        // Civil 3D prompts, only when Civil 3D is available in this session.
        try
        {
            // A failed Civil 3D check just leaves out the Civil prompts; the AutoCAD starters are
            // still offered.
            if (CivilHost.IsCivilAvailable)
            {
                // The U+FE0F selector asks for the emoji rather than the text form of the symbol.
                starters.Add(("🛣\uFE0F", "List alignments and profiles", "List every alignment with its length and station range, and say which ones have profiles.", new[] {"civil", "inspect"}));
                starters.Add(("⛰\uFE0F", "Surface summary", "Summarize each surface: point count, and its minimum and maximum elevation.", new[] {"civil", "inspect"}));
            }
        }
        catch { }

        // The list is built in full before any item is yielded, so a consumer never sees a partial
        // list.
        foreach (var s in starters) yield return s;
    }

    /// <summary>
    /// Which host noun the chat should use for "the open document".
    /// </summary>
    public static string HostNoun
    {
        get
        {
            // Falls back to "AutoCAD" when the Civil 3D check throws.
            try { return CivilHost.IsCivilAvailable ? "Civil 3D" : "AutoCAD"; }
            catch { return "AutoCAD"; }
        }
    }

    /// <summary>Always "drawing" — this host has exactly one document kind.</summary>
    public static string DocumentNoun => "drawing";

    /// <summary>Full path of the active drawing, "" when none is open, as a completed task.</summary>
    public static System.Threading.Tasks.Task<string> GetActiveDocumentPathAsync()
    {
        // The read is synchronous, so the task is already complete when returned.
        return System.Threading.Tasks.Task.FromResult(CurrentDocPath());
    }

    /// <summary>
    /// Creates an <see cref="ILlmClient"/> for the user's selected provider + model,
    /// or null when none is configured / the key is missing.
    /// </summary>
    public static ILlmClient TryCreateClient()
    {
        try
        {
            var settings = Settings;
            if (settings == null) return null;
            string providerId = settings.ProviderId;
            string modelId = settings.ModelId;
            // Without both a provider and a model there is nothing to create, so no key lookup is
            // tried.
            if (string.IsNullOrEmpty(providerId) || string.IsNullOrEmpty(modelId)) return null;
            string apiKey = ApiKeyVault.Load(providerId);
            if (string.IsNullOrEmpty(apiKey)) return null;

            var entry = ProviderCatalog.Find(providerId);
            // A provider missing from the catalog falls back to the gemini protocol with an empty
            // base URL.
            string protocol = entry?.Protocol ?? "gemini";
            string baseUrl = entry?.BaseUrl ?? "";
            if (string.Equals(protocol, "anthropic", StringComparison.OrdinalIgnoreCase))
                return new AnthropicClient(apiKey, modelId);
            if (string.Equals(protocol, "openai-compat", StringComparison.OrdinalIgnoreCase))
                return new OpenAiClient(providerId, baseUrl, apiKey, modelId);
            // Any protocol other than anthropic or openai-compat gets the Gemini client.
            return new GeminiClient(apiKey, modelId);
        }
        catch (Exception ex)
        {
            PocLog.Error("TryCreateClient failed.", ex);
            return null;
        }
    }
}
