#nullable disable
using System.Collections.Generic;

namespace PelveRio.Deliver.Export.Nwc
{
    /// <summary>
    /// C# representation of a Navisworks NWC export profile.
    ///
    /// Holds the options the exporter sets directly; when a profile was imported
    /// from a Navisworks Export Setting.xml, the original XML is kept in
    /// <see cref="SourceXmlTemplate"/> so the remaining options survive a round-trip.
    /// </summary>
    public class NwcProfile
    {
        /// <summary>
        /// Written into saved JSON so stored profiles carry the shape they were saved with.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Name { get; set; } = "";
        public bool IsBuiltIn { get; set; }

        // Coordinates: Shared = surveyor ground + elevation (typical federation default);
        // Internal = origin at Revit's internal origin.
        public string Coordinates { get; set; } = "Shared";

        public bool ConvertConstructionParts { get; set; }
        public bool ConvertElementIds { get; set; } = true;
        /// <summary>
        /// Free text; consumers compare it case-insensitively and treat any value other than None
        /// or Elements as All.
        /// </summary>
        public string ConvertElementParameters { get; set; } = "All"; // All | None | Elements
        public bool ConvertElementProperties { get; set; }
        public bool ConvertLinkedCADFormats { get; set; } = true;
        public bool ConvertLinkedFiles { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertRoomAsAttribute { get; set; } = true;
        public bool ConvertUrls { get; set; } = true;
        public bool DivideFileIntoLevels { get; set; } = true;
        public bool ExportRoomGeometry { get; set; } = true;
        public bool TryAndFindMissingMaterials { get; set; } = true;
        /// <summary>
        /// Stored unclamped. The exporter clamps it to 0.1..15.0, but the XML export writes the raw
        /// value.
        /// </summary>
        public double FacetingFactor { get; set; } = 1.0;

        /// <summary>
        /// When this profile was imported from a .xml, holds the original XML text. On export we
        /// start from this template and patch in the values this object carries — so UI-only
        /// switches Navisworks needs (anything the C# model doesn't currently expose) survive
        /// the round-trip instead of getting stripped.
        /// </summary>
        public string SourceXmlTemplate { get; set; }

        /// <summary>Free-text notes describing the profile.</summary>
        public List<string> Notes { get; set; } = new List<string>();
    }
}
