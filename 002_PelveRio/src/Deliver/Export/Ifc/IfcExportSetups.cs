/*
 * Defines three types for IFC export setups. IfcSetupModel is an editable setup whose properties
 * raise change notifications for data binding. IfcSetupSummary is a flat set of display strings
 * and flags, plus a list of warnings. IfcSetupPersistHandler runs a save or delete of a named
 * setup through Revit's external event mechanism and reports the outcome through a callback.
 * Callers set the handler's properties before raising the event, because Execute reads them only
 * when Revit runs it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Deliver.Export.Ifc
{
    /// <summary>
    /// Only the properties with backing fields notify, and they do so through Set. Name,
    /// IsInSession and IsBuiltIn are auto-properties that raise no PropertyChanged, so a bound view
    /// does not refresh when they change.
    /// </summary>
    public class IfcSetupModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The default name matches the SetupName default in IfcExportService.Request.
        /// </summary>
        public string Name { get; set; } = "<In-Session Setup>";
        public bool IsInSession { get; set; }
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// Enum-like settings are stored as plain strings. No validation happens on assignment, so
        /// any text is accepted and raises PropertyChanged.
        /// </summary>
        private string _ifcVersion = "IFC2x3CV2";
        public string IfcVersion
        {
            get => _ifcVersion;
            set => Set(ref _ifcVersion, value);
        }

        private string _fileType = "Ifc";
        public string FileType
        {
            get => _fileType;
            set => Set(ref _fileType, value);
        }

        private string _activePhaseName = "Default phase to export";
        public string ActivePhaseName
        {
            get => _activePhaseName;
            set => Set(ref _activePhaseName, value);
        }

        /// <summary>
        /// A plain integer that starts at 0. The model applies no range check to it.
        /// </summary>
        private int _spaceBoundaries = 0;
        public int SpaceBoundaries
        {
            get => _spaceBoundaries;
            set => Set(ref _spaceBoundaries, value);
        }

        private string _sitePlacement = "Shared";
        public string SitePlacement
        {
            get => _sitePlacement;
            set => Set(ref _sitePlacement, value);
        }

        private bool _splitWallsAndColumns = false;
        public bool SplitWallsAndColumns
        {
            get => _splitWallsAndColumns;
            set => Set(ref _splitWallsAndColumns, value);
        }

        private bool _includeSteelElements = true;
        public bool IncludeSteelElements
        {
            get => _includeSteelElements;
            set => Set(ref _includeSteelElements, value);
        }

        private string _exchangeRequirement = "NotDefined";
        public string ExchangeRequirement
        {
            get => _exchangeRequirement;
            set => Set(ref _exchangeRequirement, value);
        }

        /// <summary>
        /// A double that starts at 0.5 and is not clamped. Because equality uses Double.Equals,
        /// setting NaN twice notifies only once, since NaN equals NaN under that comparison.
        /// </summary>
        private double _tessellationLevelOfDetail = 0.5;
        public double TessellationLevelOfDetail
        {
            get => _tessellationLevelOfDetail;
            set => Set(ref _tessellationLevelOfDetail, value);
        }

        private bool _exportInternalRevitPropertySets = false;
        public bool ExportInternalRevitPropertySets
        {
            get => _exportInternalRevitPropertySets;
            set => Set(ref _exportInternalRevitPropertySets, value);
        }

        private bool _exportIFCCommonPropertySets = true;
        public bool ExportIFCCommonPropertySets
        {
            get => _exportIFCCommonPropertySets;
            set => Set(ref _exportIFCCommonPropertySets, value);
        }

        private bool _exportBaseQuantities = false;
        public bool ExportBaseQuantities
        {
            get => _exportBaseQuantities;
            set => Set(ref _exportBaseQuantities, value);
        }

        private bool _exportSchedulesAsPsets = false;
        public bool ExportSchedulesAsPsets
        {
            get => _exportSchedulesAsPsets;
            set => Set(ref _exportSchedulesAsPsets, value);
        }

        private bool _exportSpecificSchedules = false;
        public bool ExportSpecificSchedules
        {
            get => _exportSpecificSchedules;
            set => Set(ref _exportSpecificSchedules, value);
        }

        private bool _exportUserDefinedPsets = false;
        public bool ExportUserDefinedPsets
        {
            get => _exportUserDefinedPsets;
            set => Set(ref _exportUserDefinedPsets, value);
        }

        /// <summary>
        /// The file name and the ExportUserDefinedPsets flag are kept independently. Setting one
        /// does not change or check the other, and the same applies to the parameter-mapping pair.
        /// </summary>
        private string _exportUserDefinedPsetsFileName = "";
        public string ExportUserDefinedPsetsFileName
        {
            get => _exportUserDefinedPsetsFileName;
            set => Set(ref _exportUserDefinedPsetsFileName, value);
        }

        private bool _exportUserDefinedParameterMapping = false;
        public bool ExportUserDefinedParameterMapping
        {
            get => _exportUserDefinedParameterMapping;
            set => Set(ref _exportUserDefinedParameterMapping, value);
        }

        private string _exportUserDefinedParameterMappingFileName = "";
        public string ExportUserDefinedParameterMappingFileName
        {
            get => _exportUserDefinedParameterMappingFileName;
            set => Set(ref _exportUserDefinedParameterMappingFileName, value);
        }

        private bool _exportMaterialPsets = false;
        public bool ExportMaterialPsets
        {
            get => _exportMaterialPsets;
            set => Set(ref _exportMaterialPsets, value);
        }

        private bool _useTypePropertiesInInstancePSets = false;
        public bool UseTypePropertiesInInstancePSets
        {
            get => _useTypePropertiesInInstancePSets;
            set => Set(ref _useTypePropertiesInInstancePSets, value);
        }

        /// <summary>
        /// Linked-file handling is stored as a value name, with "DontExport" as the default.
        /// </summary>
        private string _exportLinkedFiles = "DontExport";
        public string ExportLinkedFiles
        {
            get => _exportLinkedFiles;
            set => Set(ref _exportLinkedFiles, value);
        }

        private bool _export2DElements = false;
        public bool Export2DElements
        {
            get => _export2DElements;
            set => Set(ref _export2DElements, value);
        }

        /// <summary>
        /// This is one of the few flags that starts true, together with IncludeSteelElements and
        /// ExportIFCCommonPropertySets.
        /// </summary>
        private bool _visibleElementsOfCurrentView = true;
        public bool VisibleElementsOfCurrentView
        {
            get => _visibleElementsOfCurrentView;
            set => Set(ref _visibleElementsOfCurrentView, value);
        }

        private bool _exportRoomsInView = false;
        public bool ExportRoomsInView
        {
            get => _exportRoomsInView;
            set => Set(ref _exportRoomsInView, value);
        }

        private bool _exportPartsAsBuildingElements = false;
        public bool ExportPartsAsBuildingElements
        {
            get => _exportPartsAsBuildingElements;
            set => Set(ref _exportPartsAsBuildingElements, value);
        }

        private bool _exportSolidModelRep = false;
        public bool ExportSolidModelRep
        {
            get => _exportSolidModelRep;
            set => Set(ref _exportSolidModelRep, value);
        }

        private bool _useActiveViewGeometry = false;
        public bool UseActiveViewGeometry
        {
            get => _useActiveViewGeometry;
            set => Set(ref _useActiveViewGeometry, value);
        }

        private bool _useFamilyAndTypeNameForReference = false;
        public bool UseFamilyAndTypeNameForReference
        {
            get => _useFamilyAndTypeNameForReference;
            set => Set(ref _useFamilyAndTypeNameForReference, value);
        }

        private bool _use2DRoomBoundaryForVolume = false;
        public bool Use2DRoomBoundaryForVolume
        {
            get => _use2DRoomBoundaryForVolume;
            set => Set(ref _use2DRoomBoundaryForVolume, value);
        }

        private bool _includeSiteElevation = false;
        public bool IncludeSiteElevation
        {
            get => _includeSiteElevation;
            set => Set(ref _includeSiteElevation, value);
        }

        private bool _storeIFCGUID = false;
        public bool StoreIFCGUID
        {
            get => _storeIFCGUID;
            set => Set(ref _storeIFCGUID, value);
        }

        private bool _exportBoundingBox = false;
        public bool ExportBoundingBox
        {
            get => _exportBoundingBox;
            set => Set(ref _exportBoundingBox, value);
        }

        private bool _useOnlyTriangulation = false;
        public bool UseOnlyTriangulation
        {
            get => _useOnlyTriangulation;
            set => Set(ref _useOnlyTriangulation, value);
        }

        private bool _useTypeNameOnlyForIfcType = false;
        public bool UseTypeNameOnlyForIfcType
        {
            get => _useTypeNameOnlyForIfcType;
            set => Set(ref _useTypeNameOnlyForIfcType, value);
        }

        private bool _useVisibleRevitNameAsEntityName = false;
        public bool UseVisibleRevitNameAsEntityName
        {
            get => _useVisibleRevitNameAsEntityName;
            set => Set(ref _useVisibleRevitNameAsEntityName, value);
        }

        private bool _exportHostAsSingleEntity = false;
        public bool ExportHostAsSingleEntity
        {
            get => _exportHostAsSingleEntity;
            set => Set(ref _exportHostAsSingleEntity, value);
        }

        private bool _ownerHistoryLastModified = false;
        public bool OwnerHistoryLastModified
        {
            get => _ownerHistoryLastModified;
            set => Set(ref _ownerHistoryLastModified, value);
        }

        /// <summary>
        /// Raised with the name of the changed property, and only when its value actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares the new value with EqualityComparer&lt;T&gt;.Default and returns false without
        /// notifying when they are equal. Otherwise it stores the value before raising the event,
        /// so handlers read the new value. CallerMemberName fills in the calling property's name,
        /// for example "IfcVersion". None of the setters use the return value.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }

    /// <summary>
    /// Has plain properties with no change notification. Its names and texts differ from
    /// IfcSetupModel: for example, SplitWallsByLevel versus SplitWallsAndColumns, and "Do not
    /// export" versus "DontExport". Mapping between the two types is not done here.
    /// </summary>
    public class IfcSetupSummary
    {
        public string Name { get; set; } = "";
        public bool IsInSession { get; set; }
        public bool IsBuiltIn { get; set; }
        public string IfcVersion { get; set; } = "";
        public string FileType { get; set; } = "";
        public string Phase { get; set; } = "";
        public string SpaceBoundaries { get; set; } = "";
        public string ProjectOrigin { get; set; } = "";
        public string DetailLevel { get; set; } = "";
        public bool SplitWallsByLevel { get; set; }
        public bool IncludeSteelElements { get; set; }
        public bool ExportRevitPropertySets { get; set; }
        public bool ExportIfcCommonPropertySets { get; set; } = true;
        public bool ExportBaseQuantities { get; set; }
        public bool ExportSchedulesAsPropertySets { get; set; }
        public bool ExportUserDefinedPropertySets { get; set; }
        public string LinkedFilesPolicy { get; set; } = "Do not export";
        public bool Export2DPlanViewElements { get; set; }
        public bool ExportRoomsIn3DView { get; set; }
        public bool VisibleElementsOfCurrentViewOnly { get; set; } = true;
        /// <summary>
        /// This is a get-only list created once per instance, so callers add entries rather than
        /// replace the list.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Does its work inside Execute, which Revit calls once the external event is raised. Document,
    /// SetupName, Op and OnComplete are read at that moment, so changing them between raising the
    /// event and its execution changes what runs.
    /// </summary>
    public class IfcSetupPersistHandler : IExternalEventHandler
    {
        public enum IfcSetupOp { DeleteAndPersist, SaveAndPersist }

        public Document Document { get; set; }
        public string SetupName { get; set; } = "";
        public IfcSetupOp Op { get; set; }
        public Action<string> OnComplete { get; set; }

        public string GetName() { return "VELMETIX Deliver — IFC Setup Persist Handler"; }

        /// <summary>
        /// Collects a single error message that stays null on success. The message is passed to
        /// OnComplete in every case, so callers treat null as success and any text as the reason
        /// for failure.
        /// </summary>
        public void Execute(UIApplication app)
        {
            string error = null;
            try
            {
                // A return inside the try still runs the finally block, so the callback receives
                // this message.
                if (Document == null) { error = "No document supplied."; return; }
                if (string.IsNullOrWhiteSpace(SetupName)) { error = "No setup name supplied."; return; }

                switch (Op)
                {
                    case IfcSetupOp.DeleteAndPersist:
                        if (!IfcExporterBridge.PersistDeleteToProject(Document, SetupName))
                            error = "Project-side delete failed — see diagnostic log.";
                        break;
                    case IfcSetupOp.SaveAndPersist:
                        if (!IfcExporterBridge.PersistSaveToProject(Document, SetupName))
                            error = "Project-side save failed — see diagnostic log.";
                        break;
                    // Reached only when Op holds a value outside the two named members, for
                    // example one produced by an integer cast.
                    default:
                        error = "Unsupported op: " + Op.ToString();
                        break;
                }
            }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                // Exceptions thrown by the callback are swallowed so they do not escape into
                // Revit's event loop.
                try { OnComplete?.Invoke(error); } catch { }
            }
        }
    }
}
