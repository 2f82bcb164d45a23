/*
 * Drives the chat orchestrator's provider loop against a Revit document titled "Tower", with
 * scripted provider replies, and then checks the history turns and the requests it sent. The
 * constructor builds the document and starts a background task that keeps running pending external
 * events until Dispose cancels it, so tool calls that wait on an external event can finish. Most
 * tests reach the private loop through RunLoop, which points the shared "anthropic" catalog entry
 * at the scripted server. The title test reaches its private method the same way, and the licence
 * test uses the public send method.
 */
extern alias revit;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using revit::PelveRio.AIConnector.Core;
using revit::PelveRio.PilotChat.Chat;
using revit::PelveRio.PilotChat.Config;
using revit::PelveRio.PilotChat.Llm;
using Xunit;
using static PelveRio.Tests.Chat.ProviderStandIn;

namespace PelveRio.Tests.Chat
{
    /// <summary>
    /// The orchestrator's send → stream → tool call → reply loop, below the licence gate: a
    /// provider stand-in asks for a tool, the dispatcher runs it through the tool registry on a
    /// Revit stand-in document (its external events pumped as Revit's idle loop would), and the
    /// result goes back to the provider.
    /// </summary>
    [Collection("Pilot chat")]
    public class ChatLoopTests : IDisposable
    {
        /// <summary>
        /// Holds the Revit application and its active document; the background pump passes it to
        /// each ExternalEvent.RunPending call.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public ChatLoopTests()
        {
            var app = new Application();
            var doc = app.Add(new Document { Title = "Tower", PathName = @"C:\projects\Tower.rvt" });
            _uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            RevitApiBridge.Initialize();
            PilotAppHost.Initialize();
            // Checks every 5 ms until _stop is cancelled, so external events raised by tool calls
            // are drained while a test waits on the loop.
            Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested) { ExternalEvent.RunPending(_uiApp); await Task.Delay(5); }
            });
        }

        /// <summary>
        /// Cancelling ends the pump task started in the constructor; without it each test instance
        /// would leave a polling task behind.
        /// </summary>
        public void Dispose() => _stop.Cancel();

        /// <summary>
        /// Builds one streamed reply that asks for tool `name` with call `id`, with "{}" as its
        /// whole argument JSON, and ends on stop_reason tool_use so the loop must run the tool and
        /// ask again.
        /// </summary>
        private static string ToolUse(string id, string name) => Sse(
            "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"tool_use\",\"id\":\"" + id + "\",\"name\":\"" + name + "\"}}",
            "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"{}\"}}",
            "{\"type\":\"content_block_stop\",\"index\":0}",
            "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"tool_use\"}}");

        /// <summary>
        /// Returns the bool from the private loop along with the orchestrator, so callers can
        /// inspect the history it built.
        /// </summary>
        private static async Task<(bool ok, ChatOrchestrator orch)> RunLoop(string userText, string baseUrl)
        {
            // Catalog entries are shared static state, so each test resets the base URL to its own
            // server before the client is built.
            ProviderCatalog.Find("anthropic").BaseUrl = baseUrl;
            var client = new AnthropicClient("k", "claude-haiku-4-5");
            var orch = new ChatOrchestrator(() => client);
            orch.History.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = userText });
            // The loop is private, so it is looked up by name; renaming it or changing its
            // parameters (client, token) breaks this call at run time.
            var loop = typeof(ChatOrchestrator).GetMethod("RunFunctionCallingLoopAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            return (await (Task<bool>)loop.Invoke(orch, new object[] { client, CancellationToken.None }), orch);
        }

        [Fact]
        public async Task Tool_call_runs_on_the_document_and_the_reply_follows()
        {
            // Two scripted replies: the first calls get_project_info, and the second, which the
            // loop only sends after it has returned the tool result, ends with the final text.
            using var srv = new ProviderStandIn(
                (200, ToolUse("toolu_1", "get_project_info")),
                (200, Sse("{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"This is Tower.\"}}",
                          "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}")));
            var (ok, orch) = await RunLoop("Which project is open?", srv.BaseUrl);

            Assert.True(ok);
            var turns = orch.History.Turns;
            var result = turns.Single(t => t.Kind == ChatTurnKind.ToolResult);
            Assert.False(result.ToolIsError);
            Assert.Equal("toolu_1", result.ToolCallId);
            // Searches the tool payload at any depth for a "title" property, which must carry the
            // document's title set in the constructor.
            Assert.Equal("Tower", (string)result.ToolResponsePayload.SelectToken("$..title"));
            Assert.Equal("This is Tower.", turns.Last().Text);
            // The second request must answer call toolu_1 and contain the document title, showing
            // the tool result went back to the provider.
            Assert.Contains("\"tool_use_id\":\"toolu_1\"", srv.Requests[1]);
            Assert.Contains("Tower", srv.Requests[1]);
        }

        [Fact]
        public async Task An_empty_reply_cut_off_by_length_leaves_no_empty_assistant_turn()
        {
            // The first reply stops on max_tokens with no text; the loop still ends with the
            // second reply's text, and no empty assistant turn may be left behind.
            using var srv = new ProviderStandIn(
                (200, Sse("{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"max_tokens\"}}")),
                (200, Sse("{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Three walls.\"}}",
                          "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}")));
            var (ok, orch) = await RunLoop("How many walls?", srv.BaseUrl);

            Assert.True(ok);
            Assert.Equal("Three walls.", orch.History.Turns.Last().Text);
            Assert.DoesNotContain(orch.History.Turns, t => t.Kind == ChatTurnKind.Assistant && string.IsNullOrEmpty(t.Text));
        }

        [Fact]
        public async Task History_title_comes_from_the_first_exchange_cleaned()
        {
            // A plain JSON body rather than a stream. The reply text is wrapped in quotes, starts
            // with "Title:" and runs onto a second line, so the expected title shows all three
            // being stripped.
            using var srv = new ProviderStandIn((200,
                "{\"content\":[{\"type\":\"text\",\"text\":\"\\\"Title: Walls on level 2\\\"\\nand more\"}],\"stop_reason\":\"end_turn\"}"));
            ProviderCatalog.Find("anthropic").BaseUrl = srv.BaseUrl;
            var client = new AnthropicClient("k", "claude-haiku-4-5");
            var orch = new ChatOrchestrator(() => client);
            var conv = Conversation.CreateNew();
            conv.Turns.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = "Which walls are on level 2?" });
            conv.Turns.Add(new ChatTurn { Kind = ChatTurnKind.Assistant, Text = "Twelve walls." });
            Conversation titled = null;
            orch.ConversationTitleUpdated += c => titled = c;

            // Calls the private title step directly, with a conversation that already holds one
            // user turn and one assistant turn.
            await (Task)typeof(ChatOrchestrator).GetMethod("GenerateTitleIfNeededAsync", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(orch, new object[] { client, conv });

            Assert.Equal("Walls on level 2", conv.Title);
            Assert.Same(conv, titled);
            // The title request must not be a streaming one.
            Assert.DoesNotContain("\"stream\"", srv.Requests[0]);
        }

        [Fact]
        public async Task A_turn_without_an_active_licence_never_reaches_the_provider()
        {
            // A reply is queued but must stay unused: with the licence not activated, the public
            // send path stops before any request is made.
            using var srv = new ProviderStandIn((200, Sse("{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}")));
            ProviderCatalog.Find("anthropic").BaseUrl = srv.BaseUrl;
            var orch = new ChatOrchestrator(() => new AnthropicClient("k", "claude-haiku-4-5"));

            Assert.False(await orch.SendUserMessageAsync("Which project is open?", CancellationToken.None));

            Assert.False(revit::PelveRio.Core.Infrastructure.LicenseGate.IsActivated);
            Assert.Contains("licence", orch.History.Turns.Last().Text);
            Assert.Empty(srv.Requests);
        }

        [Fact]
        public async Task Loop_stops_at_its_cap_of_25_rounds()
        {
            // Queues 26 tool-call replies so the server could answer past the cap; the loop must
            // stop after 25 requests and return false.
            using var srv = new ProviderStandIn(Enumerable.Range(0, 26).Select(i => (200, ToolUse("toolu_" + i, "get_project_info"))).ToArray());
            var (ok, orch) = await RunLoop("Keep going", srv.BaseUrl);

            Assert.False(ok);
            Assert.Equal(25, srv.Requests.Count);
            // The last history turn tells the user the loop paused after 25 rounds.
            Assert.Contains("paused after 25", orch.History.Turns.Last().Text);
        }
    }
}
