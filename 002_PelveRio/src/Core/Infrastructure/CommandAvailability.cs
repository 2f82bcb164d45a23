using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>Enabled on every screen, with or without a model open.</summary>
    public class AlwaysAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
    }

    /// <summary>Enabled while any document (project or family) is open.</summary>
    public class AnyDocumentAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => applicationData?.ActiveUIDocument?.Document != null;
    }

    /// <summary>Enabled while a project document is open; family documents disable it.</summary>
    public class ProjectDocumentAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            var doc = applicationData?.ActiveUIDocument?.Document;
            return doc != null && !doc.IsFamilyDocument;
        }
    }
}
