/*
 * Builds three Revit UI application states: no active document, a family document and a project
 * document. It checks each availability class against them. AlwaysAvailability returns true with
 * no document. AnyDocumentAvailability needs some open document. ProjectDocumentAvailability
 * refuses a family document but accepts a project one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;
using Xunit;

namespace PelveRio.Tests.App
{
    /// <summary>The availability classes the ribbon buttons name: when Revit enables each button.</summary>
    [Collection("Pilot")]
    public class AvailabilityTests
    {
        [Fact]
        public void ButtonsFollowTheOpenDocumentKind()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var none = new UIApplication(app);
            var family = new UIApplication(app) { ActiveUIDocument = new UIDocument(new Document { IsFamilyDocument = true }) };
            var project = new UIApplication(app) { ActiveUIDocument = new UIDocument(new Document()) };
            var cats = new CategorySet();

            Assert.True(new AlwaysAvailability().IsCommandAvailable(none, cats));
            Assert.False(new AnyDocumentAvailability().IsCommandAvailable(none, cats));
            Assert.True(new AnyDocumentAvailability().IsCommandAvailable(family, cats));
            Assert.False(new ProjectDocumentAvailability().IsCommandAvailable(family, cats));
            Assert.True(new ProjectDocumentAvailability().IsCommandAvailable(project, cats));
        }
    }
}
