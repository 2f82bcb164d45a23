/*
 * Supplies a fixed, in-memory list of chat providers and their models, built once by BuildCatalog
 * into All when the class is first touched. Callers look up a provider with Find. They look up a
 * model with FindModel, which runs Find first and then scans that provider's Models.
 * ResolveModelDisplay turns a stored model id into a label and falls back to the id itself. Every
 * lookup compares ids ignoring case and returns the first match in list order. ProviderEntry and
 * ModelEntry are plain settable holders, and every caller shares the same instances held in All.
 */
using System.Collections.Generic;

namespace PelveRio.PilotChat.Config
{
    /// <summary>
    /// Built-in provider catalog. Users pick from this static list of providers and models
    /// rather than typing arbitrary URLs and model IDs into a grid.
    ///
    /// Google Gemini surfaces its explicit free tier so a new user without a credit card can
    /// start out of the box. The other vendors are listed as paid options for users who
    /// already have an account.
    ///
    /// Each model carries an optional <c>QualityWarning</c> for the Settings UI to surface when
    /// the model is selected.
    ///
    /// Two optional pricing fields (<c>PriceInputPerMillion</c> / <c>PriceOutputPerMillion</c>,
    /// USD per 1M tokens) back the cost estimate. Models without a confirmed public list price
    /// leave them at 0.
    ///
    /// Default provider: <c>google</c> / <c>gemini-3.6-flash</c>.
    /// </summary>
    internal static class ProviderCatalog
    {
        /// <summary>Single source of truth for "what gets selected when nothing is saved yet."
        /// Both the UI on first launch and any background code that needs a fallback should
        /// reference these constants — change here only.</summary>
        public const string DefaultProviderId = "google";
        /// <summary>
        /// The Gemini provider entry and one of its models take their Id from these two constants,
        /// so the default pair always names a real catalog entry, and renaming a constant renames
        /// that entry with it. The default is chosen by these ids, not by list position: that
        /// provider sits third in All.
        /// </summary>
        public const string DefaultModelId = "gemini-3.6-flash";

        /// <summary>
        /// Linear scan of All. A null, empty or whitespace id returns null without scanning, and an
        /// id matching nothing also returns null, so callers must handle null rather than expect an
        /// exception. Matching ignores case, so "Google" finds the "google" entry.
        /// </summary>
        public static ProviderEntry Find(string providerId)
        {
            if (string.IsNullOrWhiteSpace(providerId)) return null;
            // Returns the first match, so if two entries ever shared an id differing only in case,
            // the later one could never be found.
            foreach (var p in All)
                if (string.Equals(p.Id, providerId, System.StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// Resolves the provider first, so an unknown or blank providerId yields null before any
        /// model is examined, and a provider whose Models is null also yields null. A null modelId
        /// matches only a model whose own Id is null, and no model in the catalog has one.
        /// </summary>
        public static ModelEntry FindModel(string providerId, string modelId)
        {
            var p = Find(providerId);
            if (p == null || p.Models == null) return null;
            // Model ids are compared ignoring case, like provider ids, and the first match in the
            // provider's list wins.
            foreach (var m in p.Models)
                if (string.Equals(m.Id, modelId, System.StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        /// <summary>
        /// Gives a display label that is never worse than the raw id. For the default pair it
        /// returns that model's DisplayName. For ("google", "my-model") or any unknown provider it
        /// returns "my-model" unchanged, and if the lookup fails and modelId is null the result is
        /// null.
        /// </summary>
        public static string ResolveModelDisplay(string providerId, string modelId)
        {
            var m = FindModel(providerId, modelId);
            return m?.DisplayName ?? modelId;
        }

        /// <summary>
        /// Called only from the initializer of All, so it runs once, during type initialization.
        /// Each provider carries its own key, billing and hint text, and each model its pricing and
        /// capability flags, all as literals.
        /// </summary>
        private static List<ProviderEntry> BuildCatalog()
        {
            return new List<ProviderEntry>
            {
                //  ===== Anthropic Claude =====
                //  Protocol: native Anthropic Messages API.
                new ProviderEntry
                {
                    // Provider ids are the keys Find matches against (ignoring case), so they must
                    // stay unique across the list. After a rename, any stored id that still holds
                    // the old value will no longer be found by Find.
                    Id = "anthropic",
                    DisplayName = "Anthropic (Claude)",
                    Protocol = "anthropic",
                    BaseUrl = "https://api.anthropic.com",
                    KeyUrl = "https://console.anthropic.com/settings/keys",
                    BillingUrl = "https://console.anthropic.com/settings/billing",
                    KeyHint = "Paid — load at least $5 of credit. Best-in-class reasoning and multilingual quality. Top pick for Turkish / non-English work.",
                    Models = new List<ModelEntry>
                    {
                        new ModelEntry { Id = "claude-sonnet-5",       DisplayName = "Claude Sonnet 5",
                                         FreeTier = false, FreeTierNote = "Newest Sonnet (Jun 2026) — close to Opus-level on agentic/tool work at a fraction of the cost. $2/1M in · $10/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 2.0,  PriceOutputPerMillion = 10.0 },
                        new ModelEntry { Id = "claude-haiku-4-5",      DisplayName = "Claude Haiku 4.5",
                                         FreeTier = false, FreeTierNote = "Snappy, still strong at tool calling — good default for high-volume use. $1/1M in · $5/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 1.0,  PriceOutputPerMillion = 5.0 },
                        new ModelEntry { Id = "claude-opus-5",         DisplayName = "Claude Opus 5",
                                         FreeTier = false, FreeTierNote = "Premium — Anthropic's newest Opus (Jul 2026). Reach for it on the hardest multi-step problems where Sonnet stumbles. $5/1M in · $25/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 5.0,  PriceOutputPerMillion = 25.0 },
                        new ModelEntry { Id = "claude-fable-5",        DisplayName = "Claude Fable 5",
                                         FreeTier = false, FreeTierNote = "Anthropic's most capable model — long-horizon agentic work. Costs twice Opus 5, so reach for it only when Opus 5 has actually fallen short. $10/1M in · $50/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 10.0, PriceOutputPerMillion = 50.0 }
                    }
                },

                //  ===== OpenAI (ChatGPT) =====
                //  API prices per 1M tokens (USD).
                new ProviderEntry
                {
                    Id = "openai",
                    DisplayName = "OpenAI (ChatGPT)",
                    Protocol = "openai-compat",
                    BaseUrl = "https://api.openai.com/v1",
                    KeyUrl = "https://platform.openai.com/api-keys",
                    BillingUrl = "https://platform.openai.com/usage",
                    KeyHint = "Paid — an API key is separate from a ChatGPT subscription and is billed by usage. If your company already has an OpenAI account, this is usually the quickest key to get approved.",
                    Models = new List<ModelEntry>
                    {
                        new ModelEntry { Id = "gpt-5.6-luna",      DisplayName = "GPT-5.6 Luna",
                                         FreeTier = false, FreeTierNote = "Cheapest tier — good for quick questions and light tool use. 1M context. $0.20/1M in · $1.20/1M out (short context).",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 0.20, PriceOutputPerMillion = 1.20 },
                        new ModelEntry { Id = "gpt-5.6-terra",     DisplayName = "GPT-5.6 Terra",
                                         FreeTier = false, FreeTierNote = "Balanced tier — the everyday choice for model work and multi-step tool use. 1M context. $2/1M in · $12/1M out (short context).",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 2.00, PriceOutputPerMillion = 12.00 },
                        new ModelEntry { Id = "gpt-5.6-sol",       DisplayName = "GPT-5.6 Sol",
                                         FreeTier = false, FreeTierNote = "Most capable OpenAI tier — reach for it on the hardest multi-step work. 1M context. $4/1M in · $20/1M out (short context).",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 4.00, PriceOutputPerMillion = 20.00 },
                    }
                },

                //  ===== Google Gemini =====
                //  Protocol: native Gemini.
                new ProviderEntry
                {
                    Id = DefaultProviderId,
                    DisplayName = "Google (Gemini)",
                    Protocol = "gemini",
                    BaseUrl = "",
                    KeyUrl = "https://aistudio.google.com/app/apikey",
                    BillingUrl = "https://aistudio.google.com/usage",
                    KeyHint = "Free key from Google AI Studio — no credit card needed. The same key unlocks paid tier (and Gemini 3 Pro) once you enable billing on its Google Cloud project. Strong multilingual.",
                    Models = new List<ModelEntry>
                    {
                        new ModelEntry { Id = "gemini-3.7-flash", DisplayName = "Gemini 3.7 Flash",
                                         FreeTier = true,  FreeTierNote = "Newest Flash, 1M context. WARNING: the free tier allows only 20 requests per day on this model (each tool round counts), so it suits billed projects. For free-tier use pick 3.6 Flash. Paid: $0.75/1M in · $3.75/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 0.75, PriceOutputPerMillion = 3.75 },
                        new ModelEntry { Id = DefaultModelId,  DisplayName = "Gemini 3.6 Flash",
                                         FreeTier = true,  FreeTierNote = "Free tier, no credit card. 1M context, strong multilingual. Paid overflow: $0.75/1M in · $3.75/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 0.75, PriceOutputPerMillion = 3.75 },
                        new ModelEntry { Id = "gemini-3.5-flash", DisplayName = "Gemini 3.5 Flash",
                                         FreeTier = true,  FreeTierNote = "Free tier, no credit card. Still strong for Revit tool calling; 3.6 Flash is better and cheaper at the same free tier. Paid overflow: $1.50/1M in · $9/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 1.50, PriceOutputPerMillion = 9.0 },
                        new ModelEntry { Id = "gemini-3.5-flash-lite", DisplayName = "Gemini 3.5 Flash-Lite",
                                         FreeTier = true,  FreeTierNote = "Free tier, no credit card. Quickest replies and the cheapest paid overflow; lighter reasoning, so prefer 3.6 Flash for multi-step tool work. Paid overflow: $0.30/1M in · $2.50/1M out.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 0.30, PriceOutputPerMillion = 2.50 },
                        new ModelEntry { Id = "gemini-3.1-pro-preview", DisplayName = "Gemini 3.1 Pro",
                                         FreeTier = false, FreeTierNote = "Premium Gemini Pro. Largest context, top reasoning. Needs Cloud billing. For most work Gemini 3.5 Flash gives ~90% of the quality at lower cost. $2/1M in · $12/1M out.",
                                         AccessTierNote = "Needs a Google Cloud project with billing enabled. Free AI Studio keys get 404.",
                                         SupportsImages = true, SupportsPdf = true,
                                         PriceInputPerMillion = 2.0, PriceOutputPerMillion = 12.0 }
                    }
                },

                //  ===== DeepSeek =====
                //  Protocol: openai-compat.
                new ProviderEntry
                {
                    Id = "deepseek",
                    DisplayName = "DeepSeek",
                    Protocol = "openai-compat",
                    BaseUrl = "https://api.deepseek.com/v1",
                    KeyUrl = "https://platform.deepseek.com/api_keys",
                    BillingUrl = "https://platform.deepseek.com/usage",
                    KeyHint = "Paid — load $5+ (gives ~5,000 chat requests, ~10× cheaper than GPT-4o). Strong tool calling, good multilingual. NOTE: API hosted in China — review your data sovereignty needs before sharing client/NDA project data.",
                    Models = new List<ModelEntry>
                    {
                        new ModelEntry { Id = "deepseek-v4-flash", DisplayName = "DeepSeek V4 Flash",
                                         FreeTier = false, FreeTierNote = "1M context window. Excellent price/quality, strong tool calling, multilingual. $0.44/1M in · $1.32/1M out at peak; roughly half that off-peak.",
                                         PriceInputPerMillion = 0.44,  PriceOutputPerMillion = 1.32 },
                        new ModelEntry { Id = "deepseek-v4-pro",   DisplayName = "DeepSeek V4 Pro",
                                         FreeTier = false, FreeTierNote = "Top reasoning across DeepSeek lineup, agentic-tuned. 1M context. $1.32/1M in · $3.96/1M out at peak; roughly half that off-peak.",
                                         PriceInputPerMillion = 1.32,  PriceOutputPerMillion = 3.96 }
                    }
                }
            };
        }

        /// <summary>
        /// Initialized from BuildCatalog once, when the type is initialized. The getter returns the
        /// same list every time, so all callers share the entry objects and nothing rebuilds them.
        /// </summary>
        public static IReadOnlyList<ProviderEntry> All { get; } = BuildCatalog();

        /// <summary>
        /// Describes one provider: how to reach it (Protocol, BaseUrl), which pages and hint text
        /// go with keys and billing, and the models it offers.
        /// </summary>
        public sealed class ProviderEntry
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// The catalog uses three values: "anthropic", "gemini", and "openai-compat". The last
            /// is shared by two providers that have different BaseUrl values.
            /// </summary>
            public string Protocol { get; set; }
            /// <summary>Empty = the provider's default endpoint.</summary>
            public string BaseUrl { get; set; }
            public string KeyUrl { get; set; }
            public string BillingUrl { get; set; }
            public string KeyHint { get; set; }
            /// <summary>
            /// Starts as an empty list, so an entry built without Models still enumerates safely. A
            /// null can still be assigned, which is why HasAnyFreeTier checks for it.
            /// </summary>
            public List<ModelEntry> Models { get; set; } = new List<ModelEntry>();
            /// <summary>
            /// True as soon as one non-null model has FreeTier set, and false for a null or empty
            /// Models list. Of the four catalog providers only the Gemini entry has free-tier
            /// models, so it is the only one for which this is true.
            /// </summary>
            public bool HasAnyFreeTier
            {
                get
                {
                    if (Models == null) return false;
                    foreach (var m in Models) if (m != null && m.FreeTier) return true;
                    return false;
                }
            }
            /// <summary>
            /// Text rendering falls back from DisplayName to Id and then to the type name from
            /// object.ToString, so an entry with neither set still shows something.
            /// </summary>
            public override string ToString() { return DisplayName ?? Id ?? base.ToString(); }
        }

        /// <summary>
        /// Describes one model of a provider: its label, free-tier status and notes, the inputs it
        /// accepts and its per-million-token prices. At that unit, a request of 200,000 input and
        /// 10,000 output tokens on a model priced 2.0 / 10.0 costs 0.2 × 2.0 + 0.01 × 10.0 = 0.50
        /// USD.
        /// </summary>
        public sealed class ModelEntry
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// Four of the Gemini models set this. The Gemini Pro model and every model of the
            /// other providers leave it false.
            /// </summary>
            public bool FreeTier { get; set; }
            public string FreeTierNote { get; set; }
            /// <summary>
            /// Both flags are set on every model except the two in the DeepSeek entry, which leave
            /// them at the default false.
            /// </summary>
            public bool SupportsImages { get; set; }
            public bool SupportsPdf { get; set; }
            /// <summary>
            /// Set only on the Gemini Pro model, whose note says access needs billing enabled
            /// rather than just a key.
            /// </summary>
            public string AccessTierNote { get; set; }
            public string QualityWarning { get; set; }

            /// <summary>
            /// Whether the model can drive Pilot's tool list. Defaults to true; every shipped model can.
            /// </summary>
            public bool SupportsTools { get; set; } = true;

            /// <summary>USD per 1M input tokens. 0 = no public list price confirmed.</summary>
            public double PriceInputPerMillion { get; set; }
            /// <summary>USD per 1M output tokens. 0 = no public list price confirmed.</summary>
            public double PriceOutputPerMillion { get; set; }

            /// <summary>
            /// True when the user pays $0 for API tokens. Kept as a distinct
            /// property so a future widget can style real-money and $0 spend differently.
            /// </summary>
            public bool BillsZeroOnFreeTier => FreeTier;

            /// <summary>
            /// Same fallback chain as ProviderEntry.ToString: DisplayName, then Id, then the type
            /// name.
            /// </summary>
            public override string ToString() { return DisplayName ?? Id ?? base.ToString(); }
        }
    }
}
