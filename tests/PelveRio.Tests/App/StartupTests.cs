using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace PelveRio.Tests.App
{
    /// <summary>
    /// App.OnStartup on a stand-in Revit: the ribbon it builds, the class names its buttons give
    /// Revit, and a second copy standing down.
    /// </summary>
    [Collection("Pilot")]
    public class StartupTests
    {
        private static IEnumerable<PushButton> Buttons(UIControlledApplication app) =>
            app.GetRibbonPanels("VELMETIX Tools").SelectMany(p => p.GetItems())
               .SelectMany(i => i is PulldownButton pd ? pd.GetItems().Cast<RibbonItem>() : new[] { i })
               .OfType<PushButton>();

        [Fact]
        public void OnStartupBuildsTheRibbonAndASecondCopyStandsDown()
        {
            var app = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application());
            Assert.Equal(Result.Succeeded, new PelveRio.App().OnStartup(app));

            Assert.Contains("VELMETIX Tools", app.Tabs);
            var panels = app.GetRibbonPanels("VELMETIX Tools").Select(p => p.Name).ToList();
            Assert.Equal(new[] { "pelverio.example", "Data", "Modeling", "Structural", "Reinforcement", "Workspace", "Quality", "Publish", "Pilot AI" }, panels);

            // Revit finds each button's command and availability class by name in this assembly.
            var asm = typeof(PelveRio.App).Assembly;
            var buttons = Buttons(app).ToList();
            Assert.Equal(34, buttons.Count);
            foreach (var b in buttons)
            {
                var cmd = asm.GetType(b.ClassName);
                Assert.True(cmd != null && typeof(IExternalCommand).IsAssignableFrom(cmd), b.ClassName);
                if (!string.IsNullOrEmpty(b.AvailabilityClassName))
                    Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(asm.GetType(b.AvailabilityClassName)), b.AvailabilityClassName);
            }

            // A second loaded copy finds the brand panel filled and adds nothing.
            Assert.Equal(Result.Succeeded, new PelveRio.App().OnStartup(app));
            Assert.Equal(34, Buttons(app).Count());
        }
    }
}
