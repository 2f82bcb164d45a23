/*
 * Holds the Deliver export options as one mutable object that XmlSerializer writes to and reads
 * from a settings.xml file in a roaming app-data folder. The folder is resolved once, when the
 * class is first used, and MigrateFile is then called with a legacy path and the new settings
 * path. Load returns the deserialized object when the file exists and a fresh instance otherwise.
 * Save writes the whole object back, and both methods swallow every exception.
 */
using System.IO;
using System.Xml.Serialization;
using PelveRio.Deliver.Export.Dwg;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Deliver.UI
{
    public class DeliverSettings
    {
        // Persist sheet+view parameters. Views keep their own lists but reuse the same settings file.
        private static string InitDir() {
            var d = VelmetixAppData.RoamingDir("Deliver");
            VelmetixAppData.MigrateFile(VelmetixAppData.LegacyRoaming("DeliverSettings.xml"), Path.Combine(d, "settings.xml"));
            return d;
        }
        /// <summary>
        /// The static initializer runs InitDir before Load or Save can build SettingsPath, so the
        /// MigrateFile call always precedes the first read or write of the settings file.
        /// </summary>
        private static readonly string SettingsDir = InitDir();
        /// <summary>
        /// Private static members are not written by XmlSerializer, which only handles public
        /// instance read/write properties, so the path never lands in the XML.
        /// </summary>
        private static string SettingsPath => Path.Combine(SettingsDir, "settings.xml");
        public string      LastOutputFolder            { get; set; } = "";

        // Format on/off — global across sheets and views
        public bool   ExportPdf                       { get; set; } = true;
        public bool   PdfVector                       { get; set; } = true;
        public string PdfRasterQuality                { get; set; } = "";
        public bool   PdfRaster                       { get; set; }
        public bool   PdfCombine                      { get; set; }
        public string PdfColors                       { get; set; } = "";
        public string PdfCombineFileName              { get; set; } = "";
        public bool   PdfCombineCustomName            { get; set; }
        public bool   ViewLinksInBlue                 { get; set; } = true;
        public bool   HideRefWorkPlanes               { get; set; } = true;
        public bool   HideUnreferencedViewTags        { get; set; } = true;
        public bool   HideScopeBoxes                  { get; set; } = true;
        public bool   HideCropBoundaries              { get; set; } = true;
        public bool   RvtStripNonPrimaryDesignOptions { get; set; }
        public bool   ReplaceHalftoneWithThinLines    { get; set; }
        public bool   RegionEdgesMaskCoincidentLines  { get; set; }
        public bool   ExportDwg                       { get; set; } = true;
        public string SelectedDwgSetup                { get; set; } = "";
        public string DwgAcadVersion                  { get; set; } = "Auto";
        public bool   DwgBindImagesAsOle              { get; set; }
        public bool   DwgEmbedPdfsAsImage             { get; set; }

        // DWG output layout/viewport toggles.
        public DwgGeneralOptions DwgGeneral           { get; set; }
        public bool   DwgCleanupPcp                   { get; set; } = true;
        public bool   ExportIfc                       { get; set; }
        public string IfcMode                         { get; set; } = "Saved"; // Saved, Named
        public string IfcSetupName                    { get; set; } = "";
        public bool   ExportNwc                       { get; set; }
        public string NwcProfileName                  { get; set; } = "Coordination";
        public bool   ExportRvtPackage                { get; set; }
        public bool   RvtBundleLinkedRvt              { get; set; } = true;
        public bool   RvtBundleLinkedCad              { get; set; } = true;
        public bool   RvtBundleLinkedImages           { get; set; } = true;
        public bool   RvtBundleLinkedPdfs             { get; set; } = true;
        public bool   RvtBundleMaterialTextures       { get; set; } = true;
        public bool   RvtBundleKeynoteFile            { get; set; } = true;
        public bool   RvtBundleSharedParameterFile    { get; set; } = true;
        public bool   RvtBundleLookupTables           { get; set; } = true;
        public bool   RvtBundlePointClouds            { get; set; }
        public bool   RvtBundleDecals                 { get; set; } = true;
        public string RvtWorksharingMode              { get; set; } = "DetachAndPreserve";
        public bool   RvtSetLinkPathsRelative         { get; set; } = true;
        /// <summary>
        /// An int default; a value of 3 survives only when the file lacks this element.
        /// </summary>
        public int    RvtMaxNestedLinkDepth           { get; set; } = 3;
        public string RvtCloudConvertMode             { get; set; } = "DownloadToLocal";
        public bool   RvtPurgeUnused                  { get; set; }
        public bool   RvtAuditOnOpen                  { get; set; }
        public bool   RvtRemoveViewFiltersTemplates   { get; set; }
        public bool   RvtCompactCentral               { get; set; }

        public bool   UseSubfoldersByFormat           { get; set; } = true;
        public string ActiveFormatTab                 { get; set; } = "PDF";

        // Sheet parameters
        public string SheetSeparator                  { get; set; } = "_";
        public string LastPrefix                      { get; set; } = "";
        public string LastSuffix                      { get; set; } = "";
        /// <summary>
        /// This property has no initializer, so it is null on a new instance; ViewParameters below
        /// behaves the same way.
        /// </summary>
        public System.Collections.Generic.List<string> SheetParameters { get; set; }

        // View parameters
        public string ViewSeparator                   { get; set; } = "_";
        public string LastViewPrefix                  { get; set; } = "";
        public string LastViewSuffix                  { get; set; } = "";
        public System.Collections.Generic.List<string> ViewParameters { get; set; }

        // QA log (info-level)
        public bool   WriteQaCsvLog                   { get; set; }

        /// <summary>
        /// Serializes every public read/write property, keeping the initializer defaults for any
        /// that were never changed, so a first Save records the full default set.
        /// </summary>
        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                // This creates the folder in case it was removed after the static initializer ran;
                // otherwise the StreamWriter would throw, and the empty catch would hide it.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var ser = new XmlSerializer(typeof(DeliverSettings));
                // StreamWriter replaces any existing file. Disposal flushes it, so the file is
                // complete only after the using block ends.
                using (var fs = new StreamWriter(SettingsPath)) ser.Serialize(fs, this);
            }
            catch { }
        }

        public static DeliverSettings Load()
        {
            try
            {
                // XmlSerializer builds the object through its parameterless constructor first, so
                // a property missing from an older file keeps its initializer value. For example,
                // a file without ExportPdf loads with ExportPdf true.
                if (File.Exists(SettingsPath))
                {
                    var ser = new XmlSerializer(typeof(DeliverSettings));
                    using (var fs = new StreamReader(SettingsPath))
                    {
                        return (DeliverSettings)ser.Deserialize(fs);
                    }
                }
            }
            catch { }
            // This line is reached when the file is absent and also when reading or deserializing
            // throws, for example on malformed XML, so a damaged file quietly falls back to
            // defaults.
            return new DeliverSettings();
        }
    }
}
