/*
 * Holds the DWG export settings in a mutable model that a UI can edit. Enum-backed settings such
 * as file version, colors, solids and units are kept as enum names in strings. DwgOptionsBuilder
 * fills the model from a Revit setup and later parses those names back. The initial values are the
 * defaults used when no setup can be read.
 */
using System.Runtime.CompilerServices;
using PelveRio.Deliver.Core.Util;

namespace PelveRio.Deliver.Export.Dwg
{
    public class DwgGeneralOptions
    {
        public string FileVersion { get; set; } = "Default";
        /// <summary>
        /// True means views are not merged, which is the inverse of the Revit MergedViews flag.
        /// </summary>
        public bool ExportAsExternalRefs { get; set; } = true;
        public bool ExportRoomsAsPolylines { get; set; }
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideReferencePlanes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; } = true;
        public bool PreserveCoincidentLines { get; set; }
        public bool MarkNonplotLayers { get; set; }
        public string NonplotSuffix { get; set; } = "NPLT";
        public string Colors { get; set; } = "IndexColors";
        public string SolidGeometry { get; set; } = "Polymesh";
        public string TargetUnit { get; set; } = "Default";
        public bool SharedCoords { get; set; }

        /// <summary>
        /// Copies every property into a new instance so edits to the copy do not reach the source.
        /// Strings are immutable, so a member-by-member copy shares no mutable state. Any property
        /// added to the class must also be added here or the clone silently keeps its default.
        /// </summary>
        public DwgGeneralOptions Clone()
        {
            return new DwgGeneralOptions
            {
                FileVersion = this.FileVersion,
                ExportAsExternalRefs = this.ExportAsExternalRefs,
                ExportRoomsAsPolylines = this.ExportRoomsAsPolylines,
                HideScopeBoxes = this.HideScopeBoxes,
                HideReferencePlanes = this.HideReferencePlanes,
                HideUnreferencedViewTags = this.HideUnreferencedViewTags,
                PreserveCoincidentLines = this.PreserveCoincidentLines,
                MarkNonplotLayers = this.MarkNonplotLayers,
                NonplotSuffix = this.NonplotSuffix,
                Colors = this.Colors,
                SolidGeometry = this.SolidGeometry,
                TargetUnit = this.TargetUnit,
                SharedCoords = this.SharedCoords,
            };
        }
    }
}
