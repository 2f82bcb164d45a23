using System.Windows.Media;

namespace PelveRio.Compass.Catalog
{
    /// One palette row: a command, a view/sheet/schedule to open, or the "Ask Pilot" fallback.
    internal sealed class CompassAction
    {
        public CompassActionKind Kind { get; set; }
        /// Stable row id ("cmd:ID_...", "velmetix:Button", "View:123"); keys recents and pins.
        public string Id { get; set; }
        public string Title { get; set; }
        /// Set by CompassIndex when the row enters the corpus.
        public string TitleLower { get; set; }
        public string Breadcrumb { get; set; }
        public string Shortcut { get; set; }
        public string KindBadge { get; set; }
        public string IconKey { get; set; }
        public ImageSource IconImage { get; set; }
        /// Revit command id to post; for PilotFallback the question itself.
        public string CommandId { get; set; }
        /// Element id of the view, sheet or schedule to open.
        public long NavTargetId { get; set; }
        public string AvailabilityClassName { get; set; }
        /// Lower-case text searched when the title does not match.
        public string SearchBlob { get; set; }
    }

    internal enum CompassActionKind
    {
        RevitCommand,
        AddinCommand,
        PelveRio,
        OtherPlugin,
        VelmetixCommand,
        View,
        Sheet,
        Schedule,
        PilotFallback,
    }
}
