using System.Collections.Generic;

namespace PelveRio.ModelDoctor.Fixes
{
    // The "say what will change" model shown before anything is modified.
    public sealed class FixPreview
    {
        public string Title;
        public string Summary;                 // one-line headline: "Will purge 1,204 unused elements"
        public int AffectedCount;
        public bool IsDestructive;             // true when the change removes elements
        public string SafetyNote;              // e.g. "Undo with Ctrl+Z"
        public List<string> Lines = new List<string>();   // up to N representative examples
        public string ApplyButtonText = "Apply";
    }

    /// <summary>
    /// Success with AffectedCount 0 means the fix ran and found nothing to change; Success false
    /// carries the reason in Message.
    /// </summary>
    public sealed class FixResult
    {
        public bool Success;
        public int AffectedCount;
        public int SkippedCount;
        public string Message;
    }

    // What a fix hands back to the shell: the result and a fresh scan of the model.
    public sealed class FixOutcome
    {
        public FixResult Result;
        public Core.ScanResult Rescan;
    }
}
