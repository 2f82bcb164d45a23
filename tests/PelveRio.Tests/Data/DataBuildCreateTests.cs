/*
 * Creates a type project parameter for Doors through the data-build event handler, then reads it
 * back from the project's parameter list. The creation itself goes through a shared parameter file
 * before the parameter is bound.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Xunit;

namespace PelveRio.Tests.Data
{
    public class DataBuildCreateTests
    {
        [Fact]
        public void Project_parameter_is_created_through_a_shared_parameter_file_and_bound()
        {
            // The document carries an application object; the handler's shared-parameter-file and
            // binding work is reached through it.
            var doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
            var request = new DataBuildRequest
            {
                Type = DataBuildRequestType.CreateProjectParameter,
                ParameterToCreate = new ParameterEntry { Name = "Fire Rating", ParameterType = "Text", GroupUnder = "General", IsInstance = false },
                TargetCategoryIds = new List<ElementId> { Category.Of(BuiltInCategory.OST_Doors).Id },
                ReportProgress = (_, _) => { },
            };
            (bool ok, string msg) outcome = (false, null);
            // The finish callback captures success and message, so the assertion can show the
            // handler's message when it fails.
            request.OperationFinished = (ok, msg) => outcome = (ok, msg);

            // Execute is called directly with a UI application whose active document is the one
            // built above.
            new DataBuildExternalEventHandler(request).Execute(
                new Autodesk.Revit.UI.UIApplication(doc.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(doc) });

            Assert.True(outcome.ok, outcome.msg);
            var entry = ProjectParamService.GetAllProjectParameters(doc).Single(p => p.Name == "Fire Rating");
            Assert.False(entry.IsInstance);
            // With IsInstance false the binding comes back as a type binding, limited to the
            // single requested category.
            Assert.Equal("Doors", entry.CategoriesDisplay);
        }
    }
}
