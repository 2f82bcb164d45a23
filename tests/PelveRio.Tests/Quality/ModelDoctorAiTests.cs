/*
 * Checks that ModelDoctorAiService explains a diagnostic through the chat provider and reuses the
 * first answer. A ProviderStandIn serves one streamed reply, and the chat settings, the provider
 * base URL and the API key are set process-wide to reach it. The count of recorded requests shows
 * that the second call was answered without contacting the provider.
 */
using System.Threading;
using System.Threading.Tasks;
using PelveRio.ModelDoctor.AI;
using PelveRio.ModelDoctor.Core;
using PelveRio.PilotChat;
using PelveRio.PilotChat.Config;
using PelveRio.Tests.Chat;
using Xunit;

namespace PelveRio.Tests.Quality
{
    // The chat's provider catalogue and key vault are process-wide; other tests point them elsewhere.
    [CollectionDefinition("ChatProviderAlone", DisableParallelization = true)]
    public class ChatProviderAlone { }

    [Collection("ChatProviderAlone")]
    public class ModelDoctorAiTests
    {
        [Fact]
        public async Task Explanation_comes_from_the_chat_provider_and_is_cached()
        {
            // The three events stream a single text block, "Purge them.", and then end the turn;
            // that text is what the service returns.
            using var srv = new ProviderStandIn((200, ProviderStandIn.Sse(
                "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"text\"}}",
                "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Purge them.\"}}",
                "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}")));
            // The chat's Initialize also loads its WPF theme, which Mono can't; its settings are set as it would load them.
            typeof(PilotChatApp).GetProperty(nameof(PilotChatApp.Settings))
                .SetValue(null, new ChatSettings { ProviderId = "anthropic", ModelId = "claude-haiku-4-5" });
            // Points the shared provider entry at the local server; this process-wide change is
            // why the class sits in the non-parallel collection.
            ProviderCatalog.Find("anthropic").BaseUrl = srv.BaseUrl;
            Assert.True(ApiKeyVault.Save("anthropic", "test-key"));
            var d = new Diagnostic { Id = "unused_ai_test", Title = "Unused families", Count = 12 };

            string first = await ModelDoctorAiService.ExplainAsync(d, CancellationToken.None);
            string again = await ModelDoctorAiService.ExplainAsync(d, CancellationToken.None);

            Assert.Equal("Purge them.", first);
            Assert.Equal(first, again);
            // A single recorded request shows that the second ExplainAsync reused the cached
            // answer, and the request body carries the diagnostic's title.
            Assert.Single(srv.Requests);
            Assert.Contains("Unused families", srv.Requests[0]);
        }
    }
}
