/*
 * Builds each provider's client through LlmClientFactory, using a key saved in the vault and a
 * base URL set in the catalog. Each client then talks to a scripted server that answers in that
 * provider's wire format. The tests check the streamed text, thinking and tool-call events, the
 * request paths, the mapping of finish reasons and usage, how provider errors become
 * LlmApiException, and the Gemini model fallback on a daily quota.
 */
extern alias revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using revit::PelveRio.PilotChat.Config;
using revit::PelveRio.PilotChat.Llm;
using Xunit;
using static PelveRio.Tests.Chat.ProviderStandIn;

namespace PelveRio.Tests.Chat
{
    /// Each provider client, built by the factory from the vault's key and the catalog's address,
    /// streaming from a stand-in that speaks that provider's wire format.
    [Collection("Pilot chat")]
    public class ProviderClientTests
    {
        /// <summary>
        /// Records streamed events in the order they are reported so a test can compare their
        /// kinds.
        /// </summary>
        private sealed class Collect : IProgress<LlmStreamEvent>
        {
            public readonly List<LlmStreamEvent> Events = new List<LlmStreamEvent>();
            /// <summary>
            /// Locks around Add so concurrent reports cannot corrupt the list.
            /// </summary>
            public void Report(LlmStreamEvent e) { lock (Events) Events.Add(e); }
        }

        private static LlmRequest Ask(string text) => new LlmRequest
        {
            SystemPrompt = "You help in Revit.",
            Turns = { new LlmTurn { Role = LlmRole.User, Text = text } },
        };

        /// <summary>
        /// Sets the catalog address first and saves the key to the vault, so the factory builds the
        /// client from both; each provider's key reads "test-key-" plus its id.
        /// </summary>
        private static ILlmClient ClientFor(string provider, string model, string baseUrl)
        {
            ProviderCatalog.Find(provider).BaseUrl = baseUrl;
            Assert.True(ApiKeyVault.Save(provider, "test-key-" + provider));
            return LlmClientFactory.Create(provider, model);
        }

        [Fact]
        public async Task Anthropic_streams_thinking_then_text()
        {
            // Scripted stream: a thinking block, then a text block split into two deltas, with
            // input usage in message_start and output usage in message_delta.
            using var srv = new ProviderStandIn((200, Sse(
                "{\"type\":\"message_start\",\"message\":{\"usage\":{\"input_tokens\":12}}}",
                "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"thinking\"}}",
                "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"thinking_delta\",\"thinking\":\"Counting walls\"}}",
                "{\"type\":\"content_block_start\",\"index\":1,\"content_block\":{\"type\":\"text\"}}",
                "{\"type\":\"content_block_delta\",\"index\":1,\"delta\":{\"type\":\"text_delta\",\"text\":\"Three \"}}",
                "{\"type\":\"content_block_delta\",\"index\":1,\"delta\":{\"type\":\"text_delta\",\"text\":\"walls.\"}}",
                "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"},\"usage\":{\"output_tokens\":5}}")));
            var client = ClientFor("anthropic", "claude-haiku-4-5", srv.BaseUrl);
            var progress = new Collect();

            var resp = await client.GenerateStreamingAsync(Ask("How many walls?"), progress, CancellationToken.None);

            Assert.Equal("Three walls.", resp.Text);
            // Anthropic's end_turn is reported as "stop", and total tokens come from 12 input plus
            // 5 output, which is 17.
            Assert.Equal("stop", resp.FinishReason);
            Assert.Equal(17, resp.Usage.TotalTokens);
            // Only the delta events are checked, in order: one thinking delta, then two text
            // deltas.
            Assert.Equal("ThinkingDelta TextDelta TextDelta", string.Join(" ", progress.Events.Select(e => e.Kind)));
            // The request records the path /v1/messages and asks for a streamed reply.
            Assert.StartsWith("/v1/messages\n", srv.Requests[0]);
            Assert.Contains("\"stream\":true", srv.Requests[0]);
        }

        [Fact]
        public async Task OpenAi_streams_a_tool_call_in_pieces()
        {
            // The tool call's argument JSON arrives in two chunks under the same index, and the
            // second chunk also carries finish_reason tool_calls.
            using var srv = new ProviderStandIn((200, Sse(
                "{\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"id\":\"call_1\",\"function\":{\"name\":\"get_views_list\",\"arguments\":\"{\\\"limit\\\"\"}}]}}]}",
                "{\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\":5}\"}}]},\"finish_reason\":\"tool_calls\"}]}",
                "[DONE]")));
            // The catalog address includes "/v1", and the client adds the chat/completions path
            // after it.
            var client = ClientFor("openai", "gpt-5.6-luna", srv.BaseUrl + "/v1");

            var resp = await client.GenerateStreamingAsync(Ask("List views"), new Collect(), CancellationToken.None);

            var call = Assert.Single(resp.FunctionCalls);
            Assert.Equal("call_1", call.CallId);
            Assert.Equal("get_views_list", call.Name);
            // Once both chunks are joined, the arguments parse into an object whose limit is 5.
            Assert.Equal(5, (int)call.Args["limit"]);
            Assert.StartsWith("/v1/chat/completions\n", srv.Requests[0]);
        }

        [Fact]
        public async Task Gemini_streams_thought_and_text_parts()
        {
            // A part flagged thought:true is reported as thinking; the plain text part becomes the
            // reply.
            using var srv = new ProviderStandIn((200, Sse(
                "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Reading levels\",\"thought\":true}]}}]}",
                "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Two levels.\"}]},\"finishReason\":\"STOP\"}]}")));
            var client = ClientFor("google", "gemini-3.6-flash", srv.BaseUrl);
            var progress = new Collect();

            var resp = await client.GenerateStreamingAsync(Ask("Levels?"), progress, CancellationToken.None);

            Assert.Equal("Two levels.", resp.Text);
            Assert.Equal("ThinkingDelta TextDelta", string.Join(" ", progress.Events.Select(e => e.Kind)));
            // The model name goes into the path and the vault key into the query string, along
            // with alt=sse for streaming.
            Assert.StartsWith("/v1beta/models/gemini-3.6-flash:streamGenerateContent?key=test-key-google&alt=sse\n", srv.Requests[0]);
        }

        [Theory]
        [InlineData(429, "rate_limit_error", "Too many requests", "rate limit")]
        [InlineData(400, "invalid_request_error", "Your credit balance is too low", "needs credit")]
        public async Task Anthropic_errors_become_friendly_messages(int status, string type, string message, string expected)
        {
            // An HTTP error with Anthropic's error body; the exception must keep the provider's
            // error type as its code and carry a friendlier message.
            using var srv = new ProviderStandIn((status, "{\"type\":\"error\",\"error\":{\"type\":\"" + type + "\",\"message\":\"" + message + "\"}}"));
            var client = ClientFor("anthropic", "claude-haiku-4-5", srv.BaseUrl);

            var ex = await Assert.ThrowsAsync<LlmApiException>(() => client.GenerateStreamingAsync(Ask("hi"), null, CancellationToken.None));

            Assert.Contains(expected, ex.Message);
            Assert.Equal(type, ex.ProviderErrorCode);
        }

        [Fact]
        public async Task Anthropic_error_event_in_the_stream_is_not_a_normal_stop()
        {
            // Text has already started streaming when an error event arrives, and the client must
            // throw instead of returning the partial "Three ".
            using var srv = new ProviderStandIn((200, Sse(
                "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"text\"}}",
                "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Three \"}}",
                "{\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\",\"message\":\"Overloaded\"}}")));
            var client = ClientFor("anthropic", "claude-haiku-4-5", srv.BaseUrl);

            var ex = await Assert.ThrowsAsync<LlmApiException>(() => client.GenerateStreamingAsync(Ask("How many walls?"), null, CancellationToken.None));

            Assert.Equal("overloaded_error", ex.ProviderErrorCode);
        }

        [Fact]
        public async Task Gemini_daily_quota_fails_over_to_the_sibling_model_once()
        {
            // The first request gets a per-day quota 429 and the second succeeds; only these two
            // replies are queued.
            using var srv = new ProviderStandIn(
                (429, "{\"error\":{\"code\":429,\"message\":\"Quota exceeded: requests per day\",\"status\":\"RESOURCE_EXHAUSTED\"}}"),
                (200, Sse("{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"ok\"}]},\"finishReason\":\"STOP\"}]}")));
            var client = ClientFor("google", "gemini-3.7-flash", srv.BaseUrl);

            var resp = await client.GenerateStreamingAsync(Ask("hi"), null, CancellationToken.None);

            Assert.Equal("ok", resp.Text);
            // The reply carries a note naming the fallback model, and the second request went to
            // gemini-3.6-flash in place of gemini-3.7-flash.
            Assert.Contains("gemini-3.6-flash", resp.FallbackNote);
            Assert.Contains("/models/gemini-3.6-flash:", srv.Requests[1]);
        }

        [Fact]
        public async Task Gemini_depleted_credits_do_not_fail_over()
        {
            // The same 429 status, but the message is about depleted prepaid credits, so no second
            // request may be made.
            using var srv = new ProviderStandIn(
                (429, "{\"error\":{\"code\":429,\"message\":\"Your prepayment credits are depleted\",\"status\":\"RESOURCE_EXHAUSTED\"}}"));
            var client = ClientFor("google", "gemini-3.7-flash", srv.BaseUrl);

            var ex = await Assert.ThrowsAsync<LlmApiException>(() => client.GenerateStreamingAsync(Ask("hi"), null, CancellationToken.None));

            Assert.Contains("DEPLETED", ex.Message);
            // Exactly one request reached the server, so no fallback was tried.
            Assert.Single(srv.Requests);
        }
    }
}
