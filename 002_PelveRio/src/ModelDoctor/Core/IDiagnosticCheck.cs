/*
 * Declares the contract each check implements, plus the severity, fix-kind and scope enums used in
 * results.
 */
namespace PelveRio.ModelDoctor.Core
{
    public interface IDiagnosticCheck
    {
        string Id { get; }
        string Title { get; }
        Diagnostic Run(ScanContext ctx);
    }

    public enum DiagnosticSeverity { Critical, Error, Warning, Cleanup, Info }

    public enum FixKind { SafeAuto, ReviewRequired, ManualOnly }

    public enum ScanScope { WholeModel }
}
