using System.Collections.Generic;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// User-toggleable bundle behaviour.
    /// </summary>
    public class TransmitOptions
    {
        public bool BundleLinkedRvt { get; set; } = true;
        public bool BundleLinkedCad { get; set; } = true;
        public bool BundleLinkedImages { get; set; } = true;
        public bool BundleLinkedPdfs { get; set; } = true;
        /// <summary>
        /// Off by default, unlike the other asset kinds.
        /// </summary>
        public bool BundlePointClouds { get; set; } = false;
        public bool BundleMaterialTextures { get; set; } = true;
        public bool BundleKeynoteFile { get; set; } = true;
        public bool BundleSharedParameterFile { get; set; } = true;
        public bool BundleLookupTables { get; set; } = true;
        public bool BundleDecals { get; set; } = true;

        /// <summary>
        /// Worksharing treatment for the host model.
        /// </summary>
        public string WorksharingMode { get; set; } = "DetachAndPreserve";

        /// <summary>PurgeUnused before save. Opt-in.</summary>
        public bool PurgeUnused { get; set; } = false;

        public bool AuditOnOpen { get; set; } = false;

        public bool RemoveViewFiltersTemplates { get; set; }

        public bool SetLinkPathsRelative { get; set; } = true;

        /// <summary>
        /// Depth cap for nested link recursion.
        /// </summary>
        public int MaxNestedLinkDepth { get; set; } = 3;

        /// <summary>
        /// Drops every non-primary design option before save. Off by default.
        /// </summary>
        public bool StripNonPrimaryDesignOptions { get; set; } = false;

        public bool CompactCentral { get; set; } = false;

        /// <summary>
        /// How cloud-resident links are handled. Defaults to <c>DownloadToLocal</c>.
        /// </summary>
        public string CloudConvertMode { get; set; } = "DownloadToLocal";

        /// <summary>
        /// Free-text note carried through to the recipient.
        /// </summary>
        public string RecipientNote { get; set; } = "";

        /// <summary>
        /// UniqueIds the user has excluded from the bundle.
        /// </summary>
        public List<string> ExcludedLinkUniqueIds { get; set; } = new List<string>();

        /// <summary>
        /// Copies every property; ExcludedLinkUniqueIds gets a fresh list, and a null list becomes
        /// empty, so changes to the copy never reach the original. Any new property must also be
        /// added here.
        /// </summary>
        public TransmitOptions Clone()
        {
            return new TransmitOptions
            {
                BundleLinkedRvt = BundleLinkedRvt,
                BundleLinkedCad = BundleLinkedCad,
                BundleLinkedImages = BundleLinkedImages,
                BundleLinkedPdfs = BundleLinkedPdfs,
                BundlePointClouds = BundlePointClouds,
                BundleMaterialTextures = BundleMaterialTextures,
                BundleKeynoteFile = BundleKeynoteFile,
                BundleSharedParameterFile = BundleSharedParameterFile,
                BundleLookupTables = BundleLookupTables,
                BundleDecals = BundleDecals,
                WorksharingMode = WorksharingMode,
                PurgeUnused = PurgeUnused,
                AuditOnOpen = AuditOnOpen,
                RemoveViewFiltersTemplates = RemoveViewFiltersTemplates,
                StripNonPrimaryDesignOptions = StripNonPrimaryDesignOptions,
                CompactCentral = CompactCentral,
                SetLinkPathsRelative = SetLinkPathsRelative,
                MaxNestedLinkDepth = MaxNestedLinkDepth,
                CloudConvertMode = CloudConvertMode,
                RecipientNote = RecipientNote,
                ExcludedLinkUniqueIds = new List<string>(ExcludedLinkUniqueIds ?? new List<string>()),
            };
        }
    }

    /// <summary>
    /// IProgress implementation that marshals Report calls onto the WPF UI thread's
    /// Dispatcher. Falls back to inline invocation when no Application Dispatcher is
    /// available or the caller is already on the UI thread.
    /// </summary>
    public class SynchronousProgress<T> : System.IProgress<T>
    {
        private readonly System.Action<T> _callback;

        public SynchronousProgress(System.Action<T> callback)
        {
            // Rejects a null callback up front so Report never has to check for it.
            _callback = callback ?? throw new System.ArgumentNullException("callback");
        }

        /// <summary>
        /// Runs the callback synchronously: inline when there is no WPF application or the caller
        /// is already on the UI thread, otherwise through a blocking Dispatcher.Invoke. The
        /// reporting thread waits until the UI handler finishes.
        /// </summary>
        public void Report(T value)
        {
            try
            {
                var app = System.Windows.Application.Current;
                var dispatcher = app?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    _callback(value);
                }
                else
                {
                    // Invoke blocks, so a UI thread that is itself waiting on this worker would
                    // deadlock here.
                    dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(() => _callback(value)));
                }
            }
            catch
            {
                // Progress reporting is best-effort; the consumer may already be gone.
            }
        }
    }

    /// <summary>
    /// Progress payload. All fields optional.
    /// </summary>
    public class TransmitProgress
    {
        /// <summary>Phase heading (e.g. "Copying links").</summary>
        public string Phase { get; set; } = "";

        /// <summary>Per-item free text.</summary>
        public string Status { get; set; } = "";

        /// <summary>Bytes accumulated so far.</summary>
        public long BytesDone { get; set; }

        /// <summary>
        /// Phase-specific progress percentage (0–100). -1 = phase is indeterminate.
        /// </summary>
        public int PhasePercent { get; set; } = -1;

        /// <summary>Total bytes expected.</summary>
        public long BytesTotal { get; set; }

        /// <summary>True while a Cancel has been requested but the current phase hasn't yielded yet.</summary>
        public bool IsCancelling { get; set; }
    }
}
