extern alias acad;
using Newtonsoft.Json.Linq;
using Xunit;
using ChatOrchestrator = acad::PelveRio.PilotChat.Chat.ChatOrchestrator;
using ChatTurn = acad::PelveRio.PilotChat.Chat.ChatTurn;
using LlmFunctionCall = acad::PelveRio.PilotChat.Llm.LlmFunctionCall;
using ToolDispatcher = acad::PelveRio.PilotChat.Llm.ToolDispatcher;
using AnthropicClient = acad::PelveRio.PilotChat.Llm.AnthropicClient;
using ChatTurnKind = acad::PelveRio.PilotChat.Chat.ChatTurnKind;
using ProviderCatalog = acad::PelveRio.PilotChat.Config.ProviderCatalog;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadChatTests
    {
        [Fact]
        public void Chat_offers_the_drawing_tools_and_dispatch_stays_behind_the_gate()
        {
            // Read only for its side effect: the registry must exist before BuildTools collects
            // the tool list.
            _ = AcadHost.Registry;
            var tools = ToolDispatcher.BuildTools();
            Assert.Contains(tools, t => t.Name == "create_linear_dimension");
            Assert.All(tools, t => Assert.True(t.Description.Length <= 401));

            var d = new ToolDispatcher();
            var unknown = d.DispatchAsync(new LlmFunctionCall { Name = "no_such_tool", Args = new JObject() }).Result;
            Assert.Equal("UNKNOWN_TOOL", (string)unknown.ResponsePayload["errorType"]!);
            // A known tool with valid arguments is still refused as NOT_ACTIVATED, while an
            // unknown name fails as UNKNOWN_TOOL.
            var gated = d.DispatchAsync(new LlmFunctionCall { Name = "create_circle", Args = JObject.FromObject(new { centerX = 0, centerY = 0, radius = 1 }) }).Result;
            Assert.True(gated.IsError);
            Assert.Equal("NOT_ACTIVATED", (string)gated.ResponsePayload["errorType"]!);
        }

        [Fact]
        public void Chat_turn_is_refused_without_a_licence_and_no_provider_is_asked()
        {
            bool asked = false;
            // The factory only records that it was called; returning null is harmless because the
            // licence refusal comes first.
            var orch = new ChatOrchestrator(() => { asked = true; return null!; });
            var turns = new List<ChatTurn>();
            orch.TurnAdded += turns.Add;
            Assert.False(orch.SendUserMessageAsync("draw a circle", CancellationToken.None).Result);
            Assert.False(asked);
            Assert.Contains(turns, t => (t.Text ?? "").Contains("needs an active VELMETIX Tools licence"));
        }

        /// <summary>
        /// Frames each event as a server-sent event, e.g. "data: {...}" then a blank line.
        /// </summary>
        private static string Sse(params string[] events) => string.Concat(events.Select(e => "data: " + e + "\n\n"));

        [Fact]
        public void Chat_loop_sends_the_tool_call_to_the_dispatcher_and_its_refusal_back_to_the_provider()
        {
            _ = AcadHost.Registry;
            // The first reply asks for list_layouts; the second is the provider's text after it
            // has seen the refusal.
            var replies = new Queue<string>(new[]
            {
                Sse("{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"tool_use\",\"id\":\"toolu_1\",\"name\":\"list_layouts\"}}",
                    "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"{}\"}}",
                    "{\"type\":\"content_block_stop\",\"index\":0}",
                    "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"tool_use\"}}"),
                Sse("{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Please activate first.\"}}",
                    "{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}"),
            });
            var requests = new List<string>();
            int port = AcadHost.FreePort();
            var http = new System.Net.HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            _ = Task.Run(() =>
            {
                while (http.IsListening)
                {
                    System.Net.HttpListenerContext ctx;
                    // Stop makes GetContext throw, which ends this loop.
                    try { ctx = http.GetContext(); } catch { return; }
                    using (var r = new StreamReader(ctx.Request.InputStream)) requests.Add(r.ReadToEnd());
                    // Requests beyond the two scripted replies get "{}".
                    var bytes = System.Text.Encoding.UTF8.GetBytes(replies.Count > 0 ? replies.Dequeue() : "{}");
                    ctx.Response.ContentType = "text/event-stream";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            // AutoCAD's idle loop: the orchestrator reads the drawing for its prompt through the Idle pump.
            AcadHost.NewDrawing();
            var stop = new CancellationTokenSource();
            // Raises Idle every 5 ms until cancelled, because reads of the drawing only run from
            // the Idle pump.
            _ = Task.Run(() => { while (!stop.IsCancellationRequested) { Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle(); Thread.Sleep(5); } });
            try
            {
                // Sends the provider's requests to the local listener instead of the real service.
                ProviderCatalog.Find("anthropic").BaseUrl = $"http://127.0.0.1:{port}";
                var client = new AnthropicClient("k", "claude-haiku-4-5");
                var orch = new ChatOrchestrator(() => client);
                orch.History.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = "Which layouts are there?" });
                // The loop is called by reflection because SendUserMessageAsync refuses without a
                // licence before any provider is asked.
                var loop = typeof(ChatOrchestrator).GetMethod("RunFunctionCallingLoopAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                Assert.True(((Task<bool>)loop.Invoke(orch, new object[] { client, CancellationToken.None })!).Result);
                var result = orch.History.Turns.Single(t => t.Kind == ChatTurnKind.ToolResult);
                Assert.True(result.ToolIsError);
                // requests[1] is the second call to the provider, which must carry the
                // dispatcher's refusal as the tool result.
                Assert.Contains("NOT_ACTIVATED", requests[1]);
                Assert.Equal("Please activate first.", orch.History.Turns.Last().Text);
            }
            finally { stop.Cancel(); http.Stop(); }
        }
    }
}
