/*
 * Mutable settings bag with no logic, grouped by format. Boolean switches choose the formats, and
 * each format has its own option block; the IFC and NWC blocks pair a setup or profile name with
 * an optional snapshot object.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Export.Dwg;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;
using PelveRio.Deliver.Export.Transmit;
using PelveRio.Deliver.Presets;
namespace PelveRio.Deliver.Export
{
    /// <summary>
    /// One complete Export-tab action. The dialog gathers it on the UI thread; the
    /// external event thread then drives the Revit exports from this object.
    /// </summary>
    public class DeliverRequest
    {
        public List<ElementId> SheetIds { get; set; } = new List<ElementId>();
        public string OutputFolder { get; set; } = "";

        public NamingRule SheetNamingRule { get; set; } = new NamingRule();
        public NamingRule ViewNamingRule { get; set; } = new NamingRule();

        /// <summary>
        /// Defaults turn on PDF and DWG only; IFC, NWC and the RVT package start switched off.
        /// </summary>
        public bool ExportPdf { get; set; } = true;
        public bool ExportDwg { get; set; } = true;
        public bool ExportIfc { get; set; } = false;
        public bool ExportNwc { get; set; } = false;
        public bool ExportRvtPackage { get; set; } = false;

        /// <summary>
        /// PdfCombineFileName and PdfCombineCustomName sit next to PdfCombine; no rule tying them
        /// together is enforced here.
        /// </summary>
        public bool PdfCombine { get; set; } = false;
        public string PdfCombineFileName { get; set; } = "";
        public bool PdfCombineCustomName { get; set; } = false;
        /// <summary>
        /// Several PDF options are free-form strings ("Auto", "Center", "VectorProcessing"), and
        /// two start empty; nothing here checks them against a fixed set.
        /// </summary>
        public string PdfEngine { get; set; } = "Auto";
        public string PdfPaperPlacement { get; set; } = "Center";
        public string PdfHiddenLineViews { get; set; } = "VectorProcessing";
        public string PdfRasterQuality { get; set; } = "";
        public string PdfColors { get; set; } = "";
        public bool ViewLinksInBlue { get; set; } = true;
        public bool HideRefWorkPlanes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool RegionEdgesMaskCoincidentLines { get; set; } = false;
        public bool ReplaceHalftoneWithThinLines { get; set; } = true;
        public string PreferredPdfPrinterName { get; set; } = "PDF24";
        public string Pdf24TempFolder { get; set; } = "";

        /// <summary>
        /// An empty DwgSetupName is the default; DwgAcadVersion starts as "Auto".
        /// </summary>
        public string DwgSetupName { get; set; } = "";
        public bool DwgCleanupPcp { get; set; } = true;
        public string DwgAcadVersion { get; set; } = "Auto";
        public bool DwgBindImagesAsOle { get; set; } = false;
        public bool DwgEmbedPdfsAsImage { get; set; } = false;
        public DwgGeneralOptions DwgGeneral { get; set; } = new DwgGeneralOptions();

        /// <summary>
        /// IfcMode defaults to "Saved" and IfcSetupName to the in-session setup label; IfcOverride
        /// always starts as a fresh object.
        /// </summary>
        public string IfcMode { get; set; } = "Saved";
        public string IfcSetupName { get; set; } = "<In-Session Setup>";
        public DeliverIfcOverride IfcOverride { get; set; } = new DeliverIfcOverride();
        /// <summary>
        /// No initializer, so the snapshot is null unless the dialog sets it.
        /// </summary>
        public IfcSetupModel IfcSetupSnapshot { get; set; }

        public string NwcProfileName { get; set; } = "Coordination";
        /// <summary>
        /// Also null by default, unlike the profile name, which starts as "Coordination".
        /// </summary>
        public NwcProfile NwcProfileSnapshot { get; set; }

        /// <summary>
        /// The RVT package options always start as a default TransmitOptions instance, so this
        /// property is not null unless something assigns null.
        /// </summary>
        public TransmitOptions RvtPackageOptions { get; set; } = new TransmitOptions();
        public bool UseSubfoldersByFormat { get; set; } = true;

        /// <summary>
        /// The QA CSV log is off by default.
        /// </summary>
        public bool WriteQaCsvLog { get; set; } = false;
    }
}
