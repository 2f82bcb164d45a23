using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Protocol;
using Xunit;

namespace PelveRio.Tests.AIConnector
{
    /// <summary>
    /// The rules tools/call rests on, checked on the parts the router calls behind the licence
    /// gate: the registry (-32001 unknown/disabled, -32602 bad arguments), the Revit-thread
    /// bridge (-32005 timeout) and the document guard.
    /// </summary>
    [Collection("Pilot")]
    public class RouterRuleTests
    {
        [Fact]
        public void UnknownAndFlagDisabledToolsAreNotOffered()
        {
            // Only delete_elements is switched off here; sync_with_central is still expected to be
            // absent with no flag set.
            var cfg = new PilotConfiguration { ToolFlags = new Dictionary<string, bool> { ["delete_elements"] = false } };
            var registry = new ToolRegistry(cfg);
            registry.DiscoverTools();

            Assert.True(registry.HasEnabledTool("get_levels"));
            Assert.False(registry.HasEnabledTool("no_such_tool"));
            Assert.False(registry.HasEnabledTool("delete_elements"));
            Assert.False(registry.HasEnabledTool("sync_with_central"));
            Assert.DoesNotContain(registry.GetEnabledToolDescriptors(), d => d.Name == "delete_elements");
        }

        [Fact]
        public async Task MissingRequiredArgumentIsAnArgumentError()
        {
            var registry = new ToolRegistry(new PilotConfiguration());
            registry.DiscoverTools();
            // Empty arguments for a tool with required parameters throw ArgumentException, which
            // the router reports as -32602.
            await Assert.ThrowsAsync<ArgumentException>(() => registry.InvokeAsync("set_element_parameter", new JObject()));
        }

        [Fact]
        public async Task UnpumpedRevitThreadTimesOutAndSaysNothingChanged()
        {
            RevitApiBridge.Initialize();
            // Nothing calls ExternalEvent.RunPending, so the queued work never runs and the 200 ms
            // timeout must fire.
            var ex = await Assert.ThrowsAsync<TimeoutException>(() =>
                RevitApiBridge.InvokeAsync(_ => (object)1, "stuck", TimeSpan.FromMilliseconds(200)));
            Assert.Contains("NOT modified", ex.Message);
        }

        [Fact]
        public async Task GuardRefusesWhenTheActiveProjectSwitchesMidOperation()
        {
            var (ui, a) = ToolFamilyTests.OpenProject();
            var b = ui.Application.Add(new Document { Title = "Annex" });
            // Clears any binding left by an earlier test, so the first check binds to Tower.
            DocumentGuard.Reset();

            Assert.Null(await Check(ui));            // binds to the active project
            ui.ActiveUIDocument = new UIDocument(b);
            string note = await Check(ui);
            Assert.Contains("Tower", note);
            Assert.Contains("retry", note);
        }

        private static async Task<string> Check(UIApplication ui)
        {
            var t = DocumentGuard.CheckAsync();
            // CheckAsync finishes only once the external event runs, so the queue is pumped every
            // 5 ms until it does.
            while (!t.IsCompleted) { ExternalEvent.RunPending(ui); await Task.Delay(5); }
            return await t;
        }
    }
}
