/*
 * Checks rules that the chat features depend on: profanity matching, the shape of tool schemas,
 * how the Anthropic client marks tools for deferred loading, and the round trip of the API key
 * vault. Each test calls the component directly, except the deferral test, which reads the JSON
 * body the client sent.
 */
extern alias revit;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using revit::PelveRio.AIConnector.Protocol;
using revit::PelveRio.PilotChat.Chat;
using revit::PelveRio.PilotChat.Config;
using revit::PelveRio.PilotChat.Llm;
using Xunit;

namespace PelveRio.Tests.Chat
{
    /// Rules the chat jobs rest on: the profanity guard, tool schemas per provider, the key vault.
    [Collection("Pilot chat")]
    public class ChatRuleTests
    {
        /// <summary>
        /// The second and third rows must pass, so a blocked word is only matched as a whole token
        /// and not inside a longer word; the refusal text is only checked for the blocked row.
        /// </summary>
        [Theory]
        [InlineData("Fix this shitty wall", true, "Please keep")]
        [InlineData("Scunthorpe assessment of walls", false, null)]
        [InlineData("I am sure we got the pic of the wall", false, null)]
        public void Profanity_is_matched_by_whole_token(string text, bool blocked, string refusalStart)
        {
            Assert.Equal(blocked, ProfanityFilter.Check(text).Blocked);
            if (blocked) Assert.StartsWith(refusalStart, ProfanityFilter.RefusalMessage(text));
        }

        [Fact]
        public void Tool_descriptions_are_shortened_except_for_the_code_tool()
        {
            // 30 copies of a 30-character sentence joined by spaces give 929 characters, well over
            // the 600-character limit checked below.
            string longText = string.Join(" ", Enumerable.Repeat("Reads the sheets of the model.", 30));
            var tools = ToolSchemaConverter.BuildTools(new List<ToolDescriptor>
            {
                new ToolDescriptor { Name = "get_sheets_list", Description = longText },
                new ToolDescriptor { Name = "execute_revit_code", Description = longText },
            });

            // The shortened description must end on a full stop, so the cut lands on a sentence
            // end, while the code tool keeps the full text.
            Assert.True(tools[0].Description.Length <= 600 && tools[0].Description.EndsWith("."));
            Assert.Equal(longText, tools[1].Description);
            // A tool described without any parameters still gets an object-typed parameter schema.
            Assert.Equal("object", (string)tools[0].Parameters["type"]);
        }

        [Fact]
        public async Task Anthropic_defers_non_core_tools_past_twenty()
        {
            using var srv = new ProviderStandIn((200, ProviderStandIn.Sse("{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"}}")));
            ProviderCatalog.Find("anthropic").BaseUrl = srv.BaseUrl;
            // 22 tools in all: 21 generic ones plus get_views_list, which the assertions treat as
            // a core tool.
            var tools = Enumerable.Range(0, 21).Select(i => new LlmTool { Name = "tool_" + i, Description = "d" }).ToList();
            tools.Add(new LlmTool { Name = "get_views_list", Description = "d" });

            await new AnthropicClient("k", "claude-haiku-4-5").GenerateStreamingAsync(
                new LlmRequest { Turns = { new LlmTurn { Role = LlmRole.User, Text = "hi" } }, Tools = tools }, null, CancellationToken.None);

            // Each recorded request is its path, a newline, then the body; skipping past the first
            // newline leaves the JSON to parse.
            var sent = JObject.Parse(srv.Requests[0].Substring(srv.Requests[0].IndexOf('\n') + 1));
            var wire = (JArray)sent["tools"];
            // The client puts a regex tool-search tool first in the list it sends.
            Assert.Equal("tool_search_tool_regex", (string)wire[0]["name"]);
            // Generic tools get defer_loading set to true, while get_views_list is sent without
            // the flag at all.
            Assert.True((bool)wire.First(t => (string)t["name"] == "tool_3")["defer_loading"]);
            Assert.Null(wire.First(t => (string)t["name"] == "get_views_list")["defer_loading"]);
        }

        [Fact]
        public void Key_vault_round_trips_without_plain_text_on_disk()
        {
            Assert.True(ApiKeyVault.Save("deepseek", "sk-vault-check"));

            Assert.Equal("sk-vault-check", ApiKeyVault.Load("deepseek"));
            // Reading the secret file as UTF-8 must not reveal the saved key; Clear then has to
            // leave HasKey false.
            Assert.DoesNotContain("sk-vault-check", Encoding.UTF8.GetString(File.ReadAllBytes(ApiKeyVault.GetSecretFilePath("deepseek"))));
            Assert.True(ApiKeyVault.Clear("deepseek"));
            Assert.False(ApiKeyVault.HasKey("deepseek"));
        }
    }
}
