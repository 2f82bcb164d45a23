namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// EndStep draws Done as ✓, Skipped as –, Warning as ! and anything else, including Failed, as
    /// ✕.
    /// </summary>
    public enum MdStepState { Done, Warning, Failed, Skipped }

    public enum MdRequestKind
    {
        None, Rescan, Select, Isolate, ResetIsolate, Fix, PreviewFix, OpenAudit, OpenDuplicateManager,
        AnalyzeWarnings, ApplyWarningFixes, AnalyzeFixAll, ApplyFixAll
    }

    public enum DtRequestKind { None, Load, Action, Select, Isolate, ResetIsolate, Zoom, NativePurge }

    public enum DmRequestKind { None, Analyze, Merge, Select, Isolate, ResetIsolate }

    public enum WeRequestKind { None, Analyze, ApplyFixes, Select, Isolate, ResetIsolate }
}
