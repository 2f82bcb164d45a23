/*
 * Reads metadata about the active Revit document and returns it as an anonymous object for the
 * tool caller. Execute builds a delegate and hands it to RevitApiBridge.InvokeAsync along with the
 * tool name; all document access happens inside that delegate. The delegate reads the document
 * flags, the project-information fields through TryGet and the display unit system, then adds
 * version data from RevitVersionHelper. Each project-information field and the unit system is
 * guarded on its own, so a property that throws blanks only that one value.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// Pilot read tool: returns metadata about the currently active Revit document
/// including project name, number, address, client info, unit system, and
/// where the file lives. Lets the model verify which project it's
/// operating on and pull project-level context before running other tools.
///
/// Example prompts that should land here:
///   - "Hangi proje açık?"
///   - "Project name nedir?"
///   - "Address ne?"
///   - "In which file..."
/// </summary>
internal static class GetProjectInfoTool
{
    [PilotTool(
        name: "get_project_info",
        description:
            "Returns metadata about the currently active Revit project, " +
            "including project name, file path, Revit version, unit system, " +
            "and project info fields (Project Name, Number, Address, Client, " +
            "etc.). Use this as a first step to understand what model is " +
            "loaded before running other tools.",
        ReadOnly = true,
        Category = "Project",
        Summary = "Active project metadata: name, file path, Revit version, " +
                  "units, project info fields.")]
    public static async System.Threading.Tasks.Task<object> Execute()
    {
        // All Revit API access sits in this delegate, which receives the UIApplication when
        // RevitApiBridge runs it.
        System.Func<Autodesk.Revit.UI.UIApplication, object> work = app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            // Even with no open document, the error result carries the Revit product and build
            // version, so the caller can still tell which Revit is running.
            if (doc is null)
            {
                return new
                {
                    success      = false,
                    errorMessage = "No active Revit document. Open a project first.",
                    revitVersion = RevitVersionHelper.GetRevitProductName(app),
                    buildVersion = RevitVersionHelper.GetRevitBuildVersion(app)
                };
            }

            // ProjectInformation may be null; the accessors below use pi?., so a null pi makes
            // each field come back as "" from TryGet rather than throwing.
            ProjectInfo? pi = doc.ProjectInformation;

            // Each field is read through its own TryGet call, so if one property throws, only that
            // field becomes null and the rest are still returned.
            string? number    = TryGet(() => pi?.Number);
            string? name      = TryGet(() => pi?.Name);
            string? address   = TryGet(() => pi?.Address);
            string? client    = TryGet(() => pi?.ClientName);
            string? building  = TryGet(() => pi?.BuildingName);
            string? orgName   = TryGet(() => pi?.OrganizationName);
            string? orgDesc   = TryGet(() => pi?.OrganizationDescription);
            string? author    = TryGet(() => pi?.Author);
            string? status    = TryGet(() => pi?.Status);
            string? issueDate = TryGet(() => pi?.IssueDate);

            // "Unknown" is kept when reading DisplayUnitSystem throws.
            string unitSystem = "Unknown";
            try { unitSystem = doc.DisplayUnitSystem.ToString(); } catch { /* ignore */ }

            return new
            {
                success      = true,
                title        = doc.Title,
                filePath     = doc.PathName,
                isWorkshared = doc.IsWorkshared,
                isFamily     = doc.IsFamilyDocument,
                isReadOnly   = doc.IsReadOnly,
                isModified   = doc.IsModified,
                projectInfo  = new
                {
                    number              = number,
                    name                = name,
                    address             = address,
                    clientName          = client,
                    buildingName        = building,
                    organizationName    = orgName,
                    organizationDesc    = orgDesc,
                    author              = author,
                    status              = status,
                    issueDate           = issueDate
                },
                unitSystem   = unitSystem,
                revitVersion = RevitVersionHelper.GetRevitProductName(app),
                revitYear    = RevitVersionHelper.GetRevitVersionNumber(app),
                buildVersion = RevitVersionHelper.GetRevitBuildVersion(app)
            };
        };

        // Official .NET API - use async dispatcher
        return await RevitApiBridge.InvokeAsync(work, "get_project_info");
    }

    /// <summary>
    /// Returns "" when the accessor yields null and null when it throws, so callers can tell a
    /// blank field from an unreadable one.
    /// </summary>
    private static string? TryGet(System.Func<string?> accessor)
    {
        try { return accessor() ?? ""; }
        catch { return null; }
    }
}
