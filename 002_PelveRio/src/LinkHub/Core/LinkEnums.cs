/*
 * Option sets for LinkHub: source file kinds, positioning, attachment, path type, worksets to
 * open, shared site handling, workset assignment and managed link kinds.
 */
namespace PelveRio.LinkHub.Core
{
    public enum SourceKind { Rvt, Ifc, Cad, PointCloud }

    public enum LinkPositioning { OriginToOrigin, CenterToCenter, SharedCoordinates, Site }

    public enum LinkAttachment { Overlay, Attachment }

    public enum LinkPathType { Absolute, Relative }

    public enum LinkWorksets { AllOpen, LastViewed }

    public enum SharedSitePolicy { CurrentSite, MatchHostSiteName, Ask }

    public enum WorksetMode { None, OnePerLink, SharedWorkset }

    public enum ManagedLinkKind { Other, RevitLink, IfcLink, CadLink, PointCloud }
}
