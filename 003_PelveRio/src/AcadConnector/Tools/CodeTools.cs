using System.Threading.Tasks;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools;

/// <summary>
/// The code-running tools the chat names (ChatOrchestrator.CodeToolNames): C# run by
/// AcadCodeRunner on AutoCAD's main thread, after its security check, when the connector's
/// settings allow code.
/// </summary>
internal static class CodeTools
{
    [PilotTool("execute_autocad_code",
        "Run C# (Roslyn script) inside AutoCAD against the current drawing. Globals: doc (Document), db (Database), " +
        "ed (Editor). Use a transaction: using (var tr = db.TransactionManager.StartTransaction()) { ... tr.Commit(); }. " +
        "The value of the last expression (or a return statement) is returned as text. Code that touches files, " +
        "processes or the network is refused.",
        ReadOnly = false, Category = "Code", Summary = "Run C# against the drawing")]
    public static Task<object> ExecuteAutocadCode(
        [PilotParam("C# script body.")] string code)
        => Run(code, false);

    [PilotTool("execute_civil_code",
        "Run C# (Roslyn script) inside Civil 3D against the current drawing, with the Civil 3D namespaces imported " +
        "(CivilApplication.ActiveDocument, Autodesk.Civil.DatabaseServices). Globals: doc, db, ed. Same rules as " +
        "execute_autocad_code.",
        ReadOnly = false, Category = "Code", Summary = "Run C# against the Civil 3D drawing")]
    public static Task<object> ExecuteCivilCode(
        [PilotParam("C# script body.")] string code)
        => Run(code, true);

    private static Task<object> Run(string code, bool civil)
    {
        if (ConnectorHost.Config != null && !ConnectorHost.Config.ExecuteCodeEnabled)
            return Task.FromResult<object>(new { ok = false, error = "Running code is turned off in the connector settings (executeCodeEnabled)." });
        return AcadApiBridge.InvokeAsync(doc => AcadCodeRunner.Run(code, doc, civil));
    }
}
