/*
 * Holds one clash between element A and element B for display in a list: their ids and names,
 * whether each side is linked, the penetration depth and the intersection geometry. Display
 * properties are computed on each read from the stored values. Severity colors come from
 * PenetrationMm through fixed thresholds. A side counts as linked when its link UniqueId is
 * non-empty, and ClashRequestHandler uses the same rule to decide which ids it selects or passes
 * to markers.
 */
using Autodesk.Revit.DB;
using PelveRio.InstantClash.Core;

namespace PelveRio.InstantClash.Models
{
    public class ClashHit : System.ComponentModel.INotifyPropertyChanged
    {
        public Autodesk.Revit.DB.ElementId ElementAId { get; set; }
        public Autodesk.Revit.DB.ElementId ElementBId { get; set; }
        public string ElementALinkUniqueId { get; set; } = "";
        public string ElementACategory { get; set; } = "";
        public string ElementAFamily { get; set; } = "";
        public string ElementAType { get; set; } = "";
        public string ElementBLinkUniqueId { get; set; } = "";
        public string ElementBCategory { get; set; } = "";
        public string ElementBFamily { get; set; } = "";
        public string ElementBType { get; set; } = "";
        /// <summary>
        /// The family appears only when it is set and differs from the type. Category Ducts, family
        /// Round and type Taps give "Ducts · Round · Taps", while a family equal to the type gives
        /// "Ducts · Taps".
        /// </summary>
        public string ElementBDisplay => !string.IsNullOrEmpty(ElementBFamily) && ElementBFamily != ElementBType
            ? $"{ElementBCategory} · {ElementBFamily} · {ElementBType}"
            : ElementBCategory + " · " + ElementBType;
        /// <summary>
        /// An empty link UniqueId means B is in the host model.
        /// </summary>
        public string ElementBSourceDisplay => !string.IsNullOrEmpty(ElementBLinkUniqueId) ? "Link" : "Host";
        public double PenetrationMm { get; set; }
        /// <summary>
        /// Rounded to whole millimetres, so 12.6 shows as "13 mm".
        /// </summary>
        public string DepthDisplay => $"{PenetrationMm:F0} mm";
        public string ElementAIdDisplay
        {
            get
            {
                // Any failure while formatting becomes "-", so reading this property never throws.
                try { return ElementIdAccessor.AsDisplay(ElementAId); } catch { return "-"; }
            }
        }
        public string ElementBIdDisplay
        {
            get
            {
                try { return ElementIdAccessor.AsDisplay(ElementBId); } catch { return "-"; }
            }
        }
        /// <summary>
        /// Three tiers: 100 mm or more, 20 up to 100, and below 20. A value of exactly 20 lands in
        /// the middle tier.
        /// </summary>
        public string SeverityBrushHex => PenetrationMm >= 100.0 ? "#D32F2F"
            : PenetrationMm >= 20.0 ? "#E65100"
            : "#9F8200";
        public string SeverityPillBgHex => PenetrationMm >= 100.0 ? "#FCEBEB"
            : PenetrationMm >= 20.0 ? "#FAEEDA"
            : "#FFF8DC";
        public double IntersectionVolumeMm3 { get; set; }

        /// <summary>
        /// Used as the marker position when ClashRequestHandler draws visual feedback.
        /// </summary>
        public XYZ IntersectionCentroid { get; set; }

        /// <summary>
        /// ZoomToHit uses this as its zoom rectangle. A null box makes that request report "No
        /// target.".
        /// </summary>
        public BoundingBoxXYZ IntersectionBoundingBox { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
    }
}
