/*
 * Writes data through each of the chat's local stores and reads it back from the test app-data
 * folder: conversations with attachments, settings, project memory, quick prompts, spending,
 * learned code recipes, telemetry and Office file conversion. Stores that are singletons are
 * checked with a second instance built by Fresh, so the assertion sees what a new instance loads
 * rather than the shared instance's memory. The two broken-file tests delete their files in
 * finally blocks so later tests start without them.
 */
extern alias revit;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using revit::PelveRio.PilotChat.Chat;
using revit::PelveRio.PilotChat.Config;
using revit::PelveRio.PilotChat.Llm;
using revit::PelveRio.PilotChat.Telemetry;
using Xunit;

namespace PelveRio.Tests.Chat
{
    /// The chat's local stores writing to and reading back from the test's app-data folder.
    [Collection("Pilot chat")]
    public class ChatStoreTests
    {
        /// <summary>
        /// Builds a new instance through a non-public constructor, bypassing shared Instance
        /// properties so each check reads the store afresh.
        /// </summary>
        private static T Fresh<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true);

        [Fact]
        public void Conversation_with_attachment_saves_and_reloads()
        {
            var conv = Conversation.CreateNew();
            var att = AttachmentStore.BuildImage(new byte[] { 1, 2, 3 }, "view.png", "image/png");
            // The image bytes are written under the conversation's id before the conversation is
            // saved; ReloadBytes later reads them back from there.
            AttachmentStore.PersistAttachment(conv.Id, att);
            conv.Turns.Add(new ChatTurn { Kind = ChatTurnKind.User, Text = "What is this?", Attachments = new System.Collections.Generic.List<LlmAttachment> { att } });
            conv.Turns.Add(new ChatTurn { Kind = ChatTurnKind.Assistant, Text = "A floor plan." });
            Assert.True(new ConversationStore().Save(conv));

            var loaded = new ConversationStore().Load(conv.Id);

            Assert.Equal("User Assistant", string.Join(" ", loaded.Turns.Select(t => t.Kind)));
            var back = loaded.Turns[0].Attachments.Single();
            // A reloaded attachment keeps only its reference; its bytes stay empty until
            // ReloadBytes fills them from the cache.
            Assert.Null(back.Data);
            AttachmentStore.ReloadBytes(conv.Id, back);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Data);
            Assert.Contains(new ConversationStore().ListAll(), c => c.Id == conv.Id);

            Assert.True(new ConversationStore().Delete(conv.Id));
            // Deleting the conversation also removes its cached attachment file.
            Assert.False(File.Exists(back.CachePath));
        }

        [Fact]
        public void An_unreadable_chat_json_is_left_on_disk_as_it_was()
        {
            string path = ChatSettings.GetFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A JSON object cut off after its first property, so it cannot be parsed.
            File.WriteAllText(path, "{ \"providerId\": \"anthropic\", ");
            try
            {
                // Loading must not replace the unreadable file with defaults; the assertion
                // compares its text byte for byte.
                ChatSettings.LoadOrCreate();

                Assert.Equal("{ \"providerId\": \"anthropic\", ", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Remember_stores_a_project_fact_that_a_fresh_store_reads()
        {
            // The fact is stored under project "proj-a"; the out flag reports whether a new entry
            // was added.
            var result = MemoryTool.Handle(new JObject { ["fact"] = "Walls on level 2 use type W-200." }, "proj-a", out bool stored);

            Assert.True(stored);
            Assert.False(result.IsError);
            var reread = Fresh<MemoryStore>();
            Assert.Contains(reread.GetForProject("proj-a"), m => m.Text == "Walls on level 2 use type W-200." && m.Scope == MemoryScope.Project);
            // The same fact in lower case and without its full stop counts as a duplicate, so
            // nothing new is stored.
            MemoryTool.Handle(new JObject { ["fact"] = "walls on level 2 use type w-200" }, "proj-a", out bool again);
            Assert.False(again);
        }

        [Fact]
        public void An_unreadable_prompt_library_is_left_on_disk_as_it_was()
        {
            string path = QuickPromptStore.GetFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            const string broken = "{\"prompts\": [ { \"id\": \"p1\", \"title\": \"Sheets\"";
            File.WriteAllText(path, broken);
            try
            {
                // Only the constructor runs; building the store must leave the broken prompt file
                // untouched.
                Fresh<QuickPromptStore>();

                Assert.Equal(broken, File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Spending_is_recorded_and_the_daily_alert_fires_once()
        {
            var tracker = SpendingTracker.Instance;
            // Sets a daily limit of 1.0 USD; the finally block resets the settings so later tests
            // start without this limit.
            tracker.SetAlertSettings(new SpendAlertSettings { DailyUsd = 1.0 });
            int alerts = 0;
            Action<SpendAlert> onAlert = a => { if (a.Kind == SpendAlertKind.Daily) alerts++; };
            tracker.AlertRaised += onAlert;
            try
            {
                // 0.6 stays under the 1.0 limit, so no alert yet.
                tracker.Record("spend-test", 0.6, 1000);
                Assert.Equal(0, alerts);
                // The total reaches 1.2, crossing the limit and raising one daily alert; the next
                // 0.1 brings it to 1.3 without raising a second.
                tracker.Record("spend-test", 0.6, 1000);
                tracker.Record("spend-test", 0.1, 100);
                Assert.Equal(1, alerts);
            }
            finally { tracker.AlertRaised -= onAlert; tracker.SetAlertSettings(new SpendAlertSettings()); }

            // A new tracker still reports 0.6 + 0.6 + 0.1 = 1.3 for this key, compared to 6
            // decimal places.
            Assert.Equal(1.3, Fresh<SpendingTracker>().GetLifetime("spend-test"), 6);
        }

        [Fact]
        public void A_code_fix_after_a_failure_becomes_a_recipe_for_similar_questions()
        {
            var recipes = LearnedRecipeStore.Instance;
            recipes.BeginUserTurn();
            // A failed code call with its compiler error, followed by a successful call for the
            // same question, is the pattern that becomes a recipe.
            recipes.NoteCodeCall("execute_revit_code", "renumber sheets on level two", "bad()", true, "CS0103: bad does not exist");
            recipes.NoteCodeCall("execute_revit_code", "renumber sheets on level two", "SheetRenumber.Run(doc);", false, null);

            string block = recipes.BuildRecipeBlock("please renumber the sheets");

            Assert.Contains("SheetRenumber.Run(doc);", block);
            Assert.Contains("CS0103", block);
            // A question that does not resemble the recorded one gets an empty recipe block.
            Assert.Equal("", recipes.BuildRecipeBlock("export a schedule to excel"));
        }

        [Fact]
        public void Telemetry_is_kept_locally_only_after_opting_in()
        {
            // The log file is named from today's UTC date, which is how the test finds the file
            // the reporter writes.
            string file = Path.Combine(revit::PelveRio.AIConnector.Core.PilotConfiguration.GetConfigDirectory(), "telemetry",
                "events-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
            TelemetryReporter.Initialize(new TelemetrySettings { OptedIn = false, AnonId = "anon-1" });
            // Reported while opted out, so it must never show up in the log.
            TelemetryReporter.ReportNamed("opted_out_event");
            TelemetryReporter.Initialize(new TelemetrySettings { OptedIn = true, AnonId = "anon-1" });
            TelemetryReporter.ReportNamed("tool_called", ("tool", "get_project_info"), ("success", true));

            // The write finishes in the background, so this polls up to 100 times at 20 ms (about
            // two seconds) until the event appears.
            for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains("tool_called")); i++)
                System.Threading.Thread.Sleep(20);
            string log = File.ReadAllText(file);
            Assert.Contains("get_project_info", log);
            Assert.Contains("anon-1", log);
            Assert.DoesNotContain("opted_out_event", log);
        }

        [Fact]
        public void Word_and_Excel_files_become_markdown_attachments()
        {
            string dir = Path.Combine(TestAppData.Root, "docs");
            Directory.CreateDirectory(dir);
            string docx = Path.Combine(dir, "brief.docx"), xlsx = Path.Combine(dir, "rooms.xlsx");
            // A minimal .docx: one document part holding one paragraph with one run of text.
            Zip(docx, ("word/document.xml",
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                "<w:p><w:r><w:t>Fire rating 60 min</w:t></w:r></w:p></w:body></w:document>"));
            // A minimal .xlsx: the workbook names sheet "Rooms" with relation rId1, the relations
            // part maps rId1 to worksheets/sheet1.xml, and that sheet holds an inline-string
            // header row and a row with the numeric cell value 42.
            Zip(xlsx,
                ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " +
                    "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>" +
                    "<sheet name=\"Rooms\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
                ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                    "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Room</t></is></c><c r=\"B1\" t=\"inlineStr\"><is><t>Area</t></is></c></row>" +
                    "<row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>Lobby</t></is></c><c r=\"B2\"><v>42</v></c></row></sheetData></worksheet>"));

            var word = AttachmentStore.BuildWord(docx);
            var excel = AttachmentStore.BuildExcel(xlsx);

            Assert.Equal(LlmAttachmentKind.Text, AttachmentStore.GuessKindForFile(docx));
            Assert.Equal(LlmAttachmentKind.Text, word.Kind);
            Assert.Contains("Fire rating 60 min", word.TextContent);
            Assert.Contains("Lobby", excel.TextContent);
            Assert.Contains("42", excel.TextContent);
            // When the converted sheet is attached to a user turn, the text sent to the model is
            // labelled with the file name.
            Assert.Contains("[Attached file: rooms.xlsx]", LlmTurnText.BuildUserText(new LlmTurn { Text = "Check", Attachments = new System.Collections.Generic.List<LlmAttachment> { excel } }));
        }

        private static void Zip(string path, params (string name, string xml)[] parts)
        {
            // Writes each part as a zip entry in UTF-8 without a byte order mark.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, xml) in parts)
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        w.Write(xml);
        }
    }
}
