/*
 * Plain data types passed between the batch dialog, the export engine and the caller. A request
 * says which models to open and what to export, and a progress snapshot is sent for each phase.
 * Per-model and per-run results carry the outcome, and the run counters are computed from the
 * model list each time they are read.
 */
using System.Collections.Generic;
using System.Linq;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;

namespace PelveRio.Deliver.Batch
{
    /// <summary>What the user asked for when the dialog OK'd — what the engine acts on.</summary>
    public class MultiModelExportRequest
    {
        /// <summary>
        /// Holds every listed model; the engine reads only IncludedModels.
        /// </summary>
        public List<BatchModelInfo> Models = new List<BatchModelInfo>();
        public string OutputFolder;
        public bool   SubfolderPerModel = true;
        /// <summary>One whole-model export vs every 3D view matching TitleFilter.</summary>
        public BatchViewScope Scope = BatchViewScope.EntireModel;
        /// <summary>Ignored in EntireModel mode.</summary>
        public string TitleFilter = "";

        public bool   ExportIfc = true;
        public bool   ExportNwc;
        /// <summary>Resolved IFC setup.</summary>
        public IfcSetupModel IfcSetup;
        /// <summary>Resolved NWC profile.</summary>
        public NwcProfile NwcProfile;
        public NamingRule NamingRule;
        public bool WriteReport = true;
        /// <summary>Workset configuration used when opening each model.</summary>
        public Autodesk.Revit.DB.WorksetConfigurationOption Worksets;
        /// <summary>
        /// Drops null entries and any model not both ticked (Include) and allowed (CanInclude); a
        /// null Models list yields an empty sequence rather than throwing.
        /// </summary>
        public System.Collections.Generic.IEnumerable<BatchModelInfo> IncludedModels
            => Models?.Where(m => m != null && m.Include && m.CanInclude) ?? System.Linq.Enumerable.Empty<BatchModelInfo>();
    }

    /// <summary>
    /// Snapshot sent to the progress callback, rebuilt for each report; e.g. ModelIndex 2 with
    /// ModelTotal 5 is the third model of five.
    /// </summary>
    public class BatchProgress
    {
        public int         ModelIndex;   // 0-based
        public int         ModelTotal;
        public string      ModelName = "";
        public BatchPhase  Phase;
        public string      Detail = "";  // e.g. "Opening…"
        public int         FilesProduced;
    }

    public class BatchModelResult
    {
        public string ModelName;
        public string Path;
        public bool Opened;
        /// <summary>
        /// Derived from Errors, so adding one error is enough to flag the model.
        /// </summary>
        public bool HasError { get { return Errors.Count > 0; } }
        public bool Skipped;
        public string SkipReason;
        public int ViewsMatched;
        public System.Collections.Generic.List<string> Files = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Defaults to Done, so a result whose phase is never set reads as successful.
        /// </summary>
        public BatchPhase FinalPhase = BatchPhase.Done;
    }

    public class MultiModelRunResult
    {
        public System.Collections.Generic.List<BatchModelResult> Models = new System.Collections.Generic.List<BatchModelResult>();
        public bool Cancelled;
        /// <summary>Run-level notes (e.g. "NWC skipped — exporter not installed").</summary>
        public System.Collections.Generic.List<string> Diagnostics = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Sums files across all models, e.g. models with 3 and 2 files give 5.
        /// </summary>
        public int TotalFiles
            => Models.Sum(m => m.Files.Count);
        /// <summary>
        /// A model counts if it has any error or ended Failed, so a Failed phase without messages
        /// still counts.
        /// </summary>
        public int ModelsWithErrors
            => Models.Count(m => (m.HasError || m.FinalPhase == BatchPhase.Failed));
        public int ModelsSkipped
            => Models.Count(m => m.Skipped);
        /// <summary>
        /// Models finishing with warnings count as OK; skipped models are left out here and counted
        /// by ModelsSkipped instead.
        /// </summary>
        public int ModelsOk
            => Models.Count(m => !m.Skipped && !m.HasError && !(m.FinalPhase == BatchPhase.Failed));
    }
}
