/*
 * Plain settings classes describe one delivery preset: which output formats to produce (PDF, DWG,
 * IFC, NWC, RVT package), the options for each, view visibility toggles, file naming rules and
 * output folder choices. None of the types has behaviour; every member is an auto-property with a
 * default, so a newly constructed preset is already complete. Nested option objects for DWG, IFC,
 * NWC and the package stay null until something assigns them.
 */
using System;
using System.Collections.Generic;
using PelveRio.Deliver.Export.Dwg;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;
using PelveRio.Deliver.Export.Transmit;

namespace PelveRio.Deliver.Presets
{
    public class DeliverPreset
    {
        /// <summary>
        /// Starts at 1 on every new instance.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Name { get; set; } = "";
        /// <summary>
        /// Each new preset stamps its construction time; CreatedUtc and LastUsedUtc read the clock
        /// separately, so they can differ by a few ticks.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;

        // Outputs
        public bool ExportPdf { get; set; } = true;
        public bool ExportDwg { get; set; } = true;
        public bool ExportIfc { get; set; } = false;
        public bool ExportNwc { get; set; } = false;
        public bool ExportRvtPackage { get; set; } = false;

        // PDF options
        public bool PdfVector { get; set; } = true;
        public bool PdfRaster { get; set; } = false;
        public string PdfRasterQuality { get; set; } = "High";
        public string PdfColors { get; set; } = "Color";
        public bool PdfCombine { get; set; } = false;
        public string PdfCombineFileName { get; set; } = "";
        public bool PdfCombineCustomName { get; set; } = false;
        public bool ReplaceHalftoneWithThinLines { get; set; } = false;
        public bool RegionEdgesMaskCoincidentLines { get; set; } = false;

        // Common visibility toggles
        public bool ViewLinksInBlue { get; set; } = true;
        public bool HideRefWorkPlanes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;

        // DWG options
        public string DwgSetupName { get; set; } = "(Default)"; // Saved setup name or default
        public bool DwgCleanupPcp { get; set; } = true;
        public string DwgAcadVersion { get; set; } = "Auto";
        public bool DwgBindImagesAsOle { get; set; } = false;
        public bool DwgEmbedPdfsAsImage { get; set; } = false;
        public DwgGeneralOptions? DwgGeneral { get; set; } = null;

        // IFC options
        public string IfcMode { get; set; } = "Saved";
        public string IfcSetupName { get; set; } = "<In-Session Setup>";
        public DeliverIfcOverride IfcOverride { get; set; } = new DeliverIfcOverride();
        public IfcSetupModel? IfcSetup { get; set; } = null;

        // NWC options
        public string NwcProfileName { get; set; } = "Coordination";
        public NwcProfile? NwcProfile { get; set; } = null;

        // RVT package options
        public TransmitOptions? RvtPackage { get; set; } = null;

        // Association
        public List<DeliverSelectionRef>? Selection { get; set; }

        // Shared naming and paths (rules, not final names)
        public DeliverNamingRule SheetNaming { get; set; } = new DeliverNamingRule
        {
            Parameters = { "Sheet Number", "Sheet Name" },
            Separator = " - ",
            Prefix = "",
            Suffix = ""
        };
        /// <summary>
        /// The braces add to the list DeliverNamingRule already creates rather than replacing it.
        /// Because that list starts empty, ViewNaming ends with exactly the three tokens in this
        /// order, and it uses "_" between them. SheetNaming works the same way but sets " - " as
        /// its separator.
        /// </summary>
        public DeliverNamingRule ViewNaming { get; set; } = new DeliverNamingRule
        {
            Parameters = { "{ProjectName}", "{ViewType}", "{ViewName}" },
            Separator = "_",
            Prefix = "",
            Suffix = ""
        };
        public string OutputFolderTemplate { get; set; } = "";
        public bool UseSubfoldersByFormat { get; set; } = true;
        public bool WriteQaCsvLog { get; set; } = true;
    }

    /// <summary>
    /// Its three strings have no defaults, so any value that is never assigned stays null.
    /// </summary>
    public class DeliverSelectionRef
    {
        public string Type { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
    }

    public class DeliverNamingRule
    {
        /// <summary>
        /// This must stay a non-null list. The `Parameters = { ... }` initializers in DeliverPreset
        /// call Add on the existing list, and would throw a NullReferenceException if it were null.
        /// </summary>
        public List<string> Parameters { get; set; } = new List<string>();
        public string Separator { get; set; } = "_";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
    }

    /// <summary>
    /// A fresh instance holds no values: the strings are null and the flags are null. The nullable
    /// bools can therefore record a third state, unset, that is distinct from false.
    /// </summary>
    public class DeliverIfcOverride
    {
        public string IfcVersion { get; set; }
        public string SpaceBoundaries { get; set; }
        public string DetailLevel { get; set; }
        public string Phase { get; set; }
        public bool? ExportBaseQuantities { get; set; }
        public bool? SplitWallsByLevel { get; set; }
        public bool? IncludeSteelElements { get; set; }
        public bool? ExportLinkedFiles { get; set; }
        public bool? OnlyVisibleInView { get; set; }
    }
}
