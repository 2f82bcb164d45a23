using System;

namespace PelveRio.ParaFlow.Persistence
{
    /// <summary>
    /// In-memory only (never written to disk). Stores the external-file link for the
    /// currently loaded profile so UI state can come from the active link and be saved
    /// back into that SAME profile on explicit Save.
    /// </summary>
    public class ProjectLinkBinding
    {
        /// <summary>
        /// These fields are the same as the link fields of ParamSyncProfile, so values can be
        /// copied across one to one.
        /// </summary>
        public string? LinkedFilePath { get; set; }
        public bool IsRelativePath { get; set; }
        public bool AutoSync { get; set; }

        public DateTime? LastSyncUtc { get; set; }
        public DateTime? FileLastModifiedUtc { get; set; }
        public string? LastExportSnapshotHash { get; set; }
    }
}
