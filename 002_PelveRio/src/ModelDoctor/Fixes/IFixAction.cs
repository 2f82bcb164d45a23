using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    public interface IFixAction
    {
        string DiagnosticId { get; }
        string Title { get; }
        string ButtonText { get; }
        bool IsAvailable(Diagnostic d);
        FixPreview BuildPreview(Diagnostic d);
        FixResult Apply(ScanContext ctx);
    }

    /// <summary>A fix whose preview is built from the live model rather than the scan counts.</summary>
    public interface IFixPreviewProbe
    {
        FixPreview BuildLivePreview(Diagnostic d, ScanContext ctx);
    }
}
