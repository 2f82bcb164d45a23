using System.Collections.Generic;
using System.Linq;
using PelveRio.Deliver.Batch;

namespace PelveRio.LinkHub.Core
{
    /// <summary>
    /// LinkHub's own per-run settings — how the linked models should sit, how they're
    /// attached, their path type, where their worksets go and the shared-site policy.
    /// </summary>
    public class LinkOptions
    {
        public LinkPositioning Positioning { get; set; }
        /// <summary>
        /// New links are pinned by default, unless the caller turns this off.
        /// </summary>
        public bool Pin { get; set; } = true;
        public LinkAttachment Attachment { get; set; }
        public LinkPathType PathType { get; set; }
        public WorksetMode WorksetMode { get; set; } = WorksetMode.OnePerLink;
        /// <summary>
        /// The prefix is only used when a separate workset is made for each link, which is the
        /// default mode.
        /// </summary>
        public string WorksetPrefix { get; set; } = "LINK_";
        public string SharedWorksetName { get; set; } = "Linked Models";
        public LinkWorksets Worksets { get; set; }
        public SharedSitePolicy SharedSite { get; set; }

        /// <summary>CAD links only: display in the current view only.</summary>
        public bool CadThisViewOnly { get; set; }
    }

    /// <summary>
    /// Everything LinkHub needs to run: the models chosen on the shared Select Models screen
    /// plus the Link Options.
    ///
    /// LinkHub does NOT own a model list of its own — it reads Include off the
    /// BatchModelInfo rows, the same ones Deliver reads, so the two tools can't disagree about
    /// what was selected.
    /// </summary>
    public class LinkRequest
    {
        public List<BatchModelInfo> Models = new List<BatchModelInfo>();
        public LinkOptions Options = new LinkOptions();

        /// <summary>The models that will actually be linked.</summary>
        public IEnumerable<BatchModelInfo> IncludedModels
        {
            get
            {
                // A null Models list counts as an empty selection rather than an error.
                if (Models == null) return Enumerable.Empty<BatchModelInfo>();
                // Include alone isn't enough; a row must also report CanInclude, and null rows are
                // skipped.
                return Models.Where(m => m != null && m.Include && m.CanInclude);
            }
        }
    }
}
