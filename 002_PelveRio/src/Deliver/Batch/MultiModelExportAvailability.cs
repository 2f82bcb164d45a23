using Autodesk.Revit.UI;

namespace PelveRio.Deliver.Batch;

/// <summary>
/// Lets the command run even with no model open.
/// </summary>
public class MultiModelExportAvailability : IExternalCommandAvailability
{
    /// <summary>
    /// Returns true unconditionally, so the command stays enabled on any screen, including with no
    /// document open.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        => true;
}
