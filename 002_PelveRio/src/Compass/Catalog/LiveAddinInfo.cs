using System.Windows.Media;

namespace PelveRio.Compass.Catalog
{
    /// Captured on API thread from Autodesk.Windows ribbon (add-in buttons only).
    internal sealed class LiveAddinInfo
    {
        /// <summary>
        /// Frozen when captured, so the palette's UI thread can use it.
        /// </summary>
        public ImageSource Icon;
        /// <summary>
        /// True when the tab title contains VELMETIX or the id carries the VELMETIX Tools panel path.
        /// </summary>
        public bool IsVelmetix;
        public string TabTitle;
        public string PanelTitle;
        public string Text;
    }
}
