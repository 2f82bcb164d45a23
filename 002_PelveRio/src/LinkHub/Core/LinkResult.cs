using System.Collections.Generic;
using System.Linq;

namespace PelveRio.LinkHub.Core
{
    /// <summary>What is happening right now — drives the progress line.</summary>
    public enum LinkPhase
    {
        /// <summary>Waiting for something.</summary>
        Queued,
        /// <summary>Finding the source file or cloud model.</summary>
        Resolving,
        /// <summary>Working on the link.</summary>
        Creating,
        /// <summary>Placing the new instance.</summary>
        Placing,
        /// <summary>Applying positioning, pinning, attachment and path type.</summary>
        Configuring,
        /// <summary>Settling the shared project location.</summary>
        SharedSite,
        /// <summary>Finished for this item (may still hold non-fatal notes).</summary>
        Done,
        /// <summary>The action failed for this item.</summary>
        Failed,
        /// <summary>Skipped or ambiguous — something wants looking at.</summary>
        Warning,
        /// <summary>Not linked on purpose (e.g. already linked).</summary>
        Skipped
    }

    /// <summary>Progress callback payload.</summary>
    public class LinkProgress
    {
        /// <summary>
        /// Index starts at 0, so the progress line shows Index + 1 of Total.
        /// </summary>
        public int Index;           // 0-based
        public int Total;
        public LinkPhase Phase;
        public string Name = "";    // which model this row is about
        public string Detail = "";  // free text for the progress line
    }

    /// <summary>One model's outcome.</summary>
    public class LinkItemResult
    {
        public string Name;         // deliverable name it was linked as
        public string Path;         // where the file lives
        public bool IsCloud;
        public SourceKind Kind;

        /// <summary>
        /// Linked can be true while Errors still holds entries; LinkedCount only counts items that
        /// are linked and have no errors.
        /// </summary>
        public bool Linked;         // the link was actually created
        public bool Skipped;        // a normal, expected skip
        public string SkipReason;

        public string WorksetName;  // the workset it was placed in, if any
        public string SharedSiteName = "";

        /// <summary>Non-fatal notes. The link still exists.</summary>
        public List<string> Warnings = new List<string>();

        /// <summary>Fatal: the link could not be created.</summary>
        public List<string> Errors = new List<string>();

        /// <summary>Last phase reported for this item.</summary>
        public LinkPhase FinalPhase = LinkPhase.Done;

        /// <summary>True when the item has at least one fatal error.</summary>
        public bool HasError => Errors.Count > 0;
    }

    /// <summary>The whole run's outcome.</summary>
    public class LinkRunResult
    {
        public List<LinkItemResult> Items = new List<LinkItemResult>();
        public List<string> Diagnostics = new List<string>();
        public bool Cancelled;

        /// <summary>
        /// An item with errors is never counted as linked, even when Linked is set.
        /// </summary>
        public int LinkedCount => Items.Count(i => i.Linked && !i.HasError);
        /// <summary>
        /// An item counts as failed when it has errors or ended in the Failed phase, so one item
        /// can be counted as both skipped and failed.
        /// </summary>
        public int FailedCount => Items.Count(i => i.HasError || i.FinalPhase == LinkPhase.Failed);
        public int SkippedCount => Items.Count(i => i.Skipped);
    }
}
