using System;
using System.Collections.Generic;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// What flavour of model is the active document?
    /// Drives which host-save strategy HostSaver uses.
    /// </summary>
    public enum ModelKind
    {
        /// <summary>
        /// HostSaver copies the file on disk as is, with no reopen.
        /// </summary>
        Standalone,    // not worksharing — host is a plain file copy
        Workshared,    // workshared model — host needs detach-on-open
        RevitServer,   // Revit Server model — saved like a workshared model
        /// <summary>
        /// HostSaver only adds a warning for this kind and saves nothing.
        /// </summary>
        Cloud          // cloud model — not saved into the bundle
    }

    /// <summary>
    /// Classification of the active Revit document, used to decide which host-save strategy applies.
    /// </summary>
    public class ModelTypeInfo
    {
        public ModelKind Kind { get; set; }
        public string HostPath { get; set; } = "";          // user-visible .rvt path (local or server URI)
        public string HostFileName { get; set; } = "";      // just the filename
        public bool IsCentral { get; set; }
        public bool IsDetached { get; set; }
        public string RevitVersion { get; set; } = "";
        public bool HasUnsavedChanges { get; set; }
        /// <summary>
        /// Start at -1 so that "unknown" is kept apart from a real count of zero.
        /// </summary>
        public int UserWorksetCount { get; set; } = -1;     // -1 = unknown
        public Guid CloudProjectGuid { get; set; } = Guid.Empty;
        public Guid CloudModelGuid { get; set; } = Guid.Empty;
        public string CloudRegion { get; set; } = "";
        public List<string> Notes { get; } = new List<string>();
    }
}
