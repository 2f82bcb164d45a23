using System;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// Construction seam for the backend clients, keyed off the provider id
    /// and model id alone.
    /// </summary>
    internal static class LlmClientFactory
    {
        /// <summary>
        /// Reads the key for <paramref name="providerId"/> from ApiKeyVault
        /// and constructs the right backend client type. Returns null when
        /// the provider is unknown, its key is missing, or anything fails
        /// along the way.
        /// </summary>
        public static ILlmClient Create(string providerId, string modelId)
        {
            // Both ids are needed to build any client, so a blank one fails fast with no vault
            // lookup and no log.
            if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(modelId))
            {
                return null;
            }

            // The whole build is wrapped so a vault, catalog or constructor failure turns into
            // null instead of an exception.
            try
            {
                string apiKey = ApiKeyVault.Load(providerId);
                // A missing key returns null quietly with no warning, unlike an unknown provider
                // or protocol.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return null;
                }

                var entry = ProviderCatalog.Find(providerId);
                if (entry == null)
                {
                    PilotLog.Warn($"LlmClientFactory: unknown provider id '{providerId}'.");
                    return null;
                }

                // The client type follows the catalog's Protocol string, not the provider id, so
                // many providers can share one client type.
                switch (entry.Protocol)
                {
                    case "gemini":
                        return new GeminiClient(apiKey, modelId);
                    case "openai-compat":
                        // Only the OpenAI-compatible client takes the catalog's id, base URL and
                        // display name, since one type serves several endpoints.
                        return new OpenAiClient(entry.Id, entry.BaseUrl, apiKey, modelId, entry.DisplayName);
                    case "anthropic":
                        return new AnthropicClient(apiKey, modelId);
                    default:
                        PilotLog.Warn($"LlmClientFactory: unknown protocol '{entry.Protocol}'.");
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception and stack trace are dropped.
                PilotLog.Warn($"LlmClientFactory.Create failed: {ex.Message}");
                return null;
            }
        }
    }
}
