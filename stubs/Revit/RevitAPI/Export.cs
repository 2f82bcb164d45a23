// Stand-in for Revit's API (RevitAPI): export and print settings; exports and prints to file record the call and write a placeholder file, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds the option objects that the add-in fills for IFC, Navisworks, DWG, PDF and image
    /// export, and a print manager. The print manager's calls are only logged on the document, and
    /// printing to file writes a text file instead of real printed output.
    /// </summary>
    public enum IFCVersion { Default, IFC2x2, IFC2x3, IFCBCA, IFCCOBIE, IFC2x3CV2, IFC4, IFC2x3FM, IFC4RV, IFC4DTV, IFC4x3 = 11 }
    public enum NavisworksCoordinates { Internal, Shared }
    public enum NavisworksExportScope { Model, View }
    public enum ACADVersion { Default, R2000, R2004, R2007, R2010, R2013, R2018 }

    public class IFCExportOptions
    {
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        public IFCVersion FileVersion { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportBaseQuantities { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public void AddOption(string name, string value) { Options[name] = value; }
    }

    public class NavisworksExportOptions
    {
        public NavisworksCoordinates Coordinates { get; set; }
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportLinks { get; set; }
        public bool ExportParts { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ExportUrls { get; set; }
        public bool ExportElementIds { get; set; }
        public bool ConvertElementProperties { get; set; }
        public bool DivideFileIntoLevels { get; set; }
        public bool FindMissingMaterials { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCADFormats { get; set; }
        public double FacetingFactor { get; set; } = 1;
    }

    public class BaseExportOptions
    {
        public ACADVersion FileVersion { get; set; }
        public bool MergedViews { get; set; }
        public bool SharedCoords { get; set; }
        public bool HideScopeBox { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferenceViewTags { get; set; }
    }

    public class DWGExportOptions : BaseExportOptions
    {
        public ExportColorMode Colors { get; set; }
        public SolidGeometry ExportOfSolids { get; set; }
        public bool ExportingAreas { get; set; }
        public bool MarkNonplotLayers { get; set; }
        public string NonplotSuffix { get; set; } = "NPLT";
        public bool PreserveCoincidentLines { get; set; }
        public ExportUnit TargetUnit { get; set; }
        public static DWGExportOptions GetPredefinedOptions(Document doc, string name) => doc.All.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == name)?.Options;
    }

    public class ExportDWGSettings : Element
    {
        public DWGExportOptions Options { get; set; } = new DWGExportOptions();
    }

    public enum PaperPlacementType { Center, LowerLeft }
    public enum HiddenLineViewsType { VectorProcessing, RasterProcessing }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ColorDepthType { Color, GrayScale, BlackLine }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public bool StopOnError { get; set; } = true;
        public PaperPlacementType PaperPlacement { get; set; }
        public HiddenLineViewsType HiddenLineViews { get; set; }
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ColorDepthType ColorDepth { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBox { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
    }

    public class ImageExportOptions
    {
        public string FilePath { get; set; } = "";
        public int PixelSize { get; set; } = 512;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) { ViewIds = ids.ToList(); }
        public IList<ElementId> ViewIds { get; private set; } = new List<ElementId>();
    }
    public enum ImageFileType { PNG = 4 }
    public enum ExportRange { CurrentView, SetOfViews = 2 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImageResolution { DPI_72, DPI_150 }
    public enum FitDirectionType { Horizontal, Vertical }

    public enum PrintRange { Current, Visible, Select }

    public class PrintManager
    {
        private readonly Document _doc;
        internal PrintManager(Document doc) { _doc = doc; ViewSheetSetting = new ViewSheetSetting(doc); }
        public PrintRange PrintRange { get; set; }
        public bool PrintToFile { get; set; }
        public string PrintToFileName { get; set; } = "";
        public bool CombinedFile { get; set; }
        public ViewSheetSetting ViewSheetSetting { get; }
        /// <summary>
        /// Only records the driver name in the document's call log, whereas Revit actually switches
        /// the printer driver.
        /// </summary>
        public void SelectNewPrintDriver(string name) { _doc.Calls.Add("Print.Driver " + name); }
        /// <summary>
        /// Only records the call; Revit's Apply commits the current print settings.
        /// </summary>
        public void Apply() { _doc.Calls.Add("Print.Apply"); }
        public bool SubmitPrint()
        {
            // Always returns true. With PrintToFile set, it writes one plain-text line giving the
            // document title and the view ids of the current set, where Revit would render the
            // views.
            _doc.Calls.Add("Print.Submit " + PrintToFileName);
            if (PrintToFile) System.IO.File.WriteAllText(PrintToFileName, "print of " + _doc.Title + ", views " + string.Join(",", ViewSheetSetting.CurrentViewSheetSet.Views.Select(v => v.Id)));
            return true;
        }
    }

    // Named sets are ViewSheetSet elements of the document. The current set is an in-session copy of the set made
    // current (or of none): its views reach a named set through SaveAs.
    public class ViewSheetSetting
    {
        private readonly Document _doc;
        private ViewSheetSet _current = new ViewSheetSet(), _named;
        internal ViewSheetSetting(Document doc) { _doc = doc; }
        public ViewSheetSet CurrentViewSheetSet
        {
            get => _current;
            set { _named = value?.Document == _doc ? value : null; _current = new ViewSheetSet { Name = value?.Name ?? "", Views = Copy(value?.Views) }; }
        }
        private static ViewSet Copy(ViewSet views) { var s = new ViewSet(); foreach (var v in views ?? new ViewSet()) s.Insert(v); return s; }
        private bool Taken(string name) => _doc.All.OfType<ViewSheetSet>().Any(s => s.Name == name);
        private bool Saved => _named != null && _named.IsValidObject;
        public bool SaveAs(string name)
        {
            if (string.IsNullOrEmpty(name) || Taken(name)) return false;
            CurrentViewSheetSet = _doc.AddElement(new ViewSheetSet { Name = name, Views = Copy(_current.Views) });
            return true;
        }
        public bool Rename(string name)
        {
            if (!Saved || string.IsNullOrEmpty(name) || Taken(name)) return false;
            var (set, old) = (_named, _named.Name); set.Name = _current.Name = name; _doc.Log(() => set.Name = old);
            return true;
        }
    }

}
