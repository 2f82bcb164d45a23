using Newtonsoft.Json.Linq;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Llm;
using Xunit;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadChatTests
    {
        [Fact]
        public void Chat_offers_the_drawing_tools_and_dispatch_stays_behind_the_gate()
        {
            _ = AcadHost.Registry;
            var tools = ToolDispatcher.BuildTools();
            Assert.Contains(tools, t => t.Name == "create_linear_dimension");
            Assert.All(tools, t => Assert.True(t.Description.Length <= 401));

            var d = new ToolDispatcher();
            var unknown = d.DispatchAsync(new LlmFunctionCall { Name = "no_such_tool", Args = new JObject() }).Result;
            Assert.Equal("UNKNOWN_TOOL", (string)unknown.ResponsePayload["errorType"]!);
            var gated = d.DispatchAsync(new LlmFunctionCall { Name = "create_circle", Args = JObject.FromObject(new { centerX = 0, centerY = 0, radius = 1 }) }).Result;
            Assert.True(gated.IsError);
            Assert.Equal("NOT_ACTIVATED", (string)gated.ResponsePayload["errorType"]!);
        }

        [Fact]
        public void Chat_turn_is_refused_without_a_licence_and_no_provider_is_asked()
        {
            bool asked = false;
            var orch = new ChatOrchestrator(() => { asked = true; return null!; });
            var turns = new List<ChatTurn>();
            orch.TurnAdded += turns.Add;
            Assert.False(orch.SendUserMessageAsync("draw a circle", CancellationToken.None).Result);
            Assert.False(asked);
            Assert.Contains(turns, t => (t.Text ?? "").Contains("needs an active VELMETIX Tools licence"));
        }
    }
}
