// Stand-in for Revit's API (RevitAPI): links, model paths, worksets and imports, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum PathType { Relative, Absolute, Server }
    public enum LinkedFileStatus { Invalid, NotFound, Loaded, Unloaded, UnloadedLocally, NeedsUpgrade, InClosedWorkset, Imported = 8, Internal }
    public enum ExternalFileReferenceType { CADLink, DWFMarkup, Decal, KeynoteTable, RevitLink = 5, PointCloud, Image }
    public enum AttachmentType { Attachment, Overlay }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets }
    public enum ImportPlacement { Origin, Centered, Shared, Site }
    public enum WorksetKind { UserWorkset }

    public class ModelPath
    {
        public ModelPath(string path) { Path = path ?? ""; }
        internal string Path { get; }
        public bool CloudPath => Path.StartsWith("cloud://", StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Path;
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
        public const string CloudRegionUS = "US";
        public const string CloudRegionEMEA = "EMEA";
        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid project, Guid model) => new ModelPath("cloud://" + region + "/" + project + "/" + model);
        public static bool IsValidUserVisibleFullServerPath(string path) => path != null && path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase);
    }

    public class ExternalFileReference
    {
        public ExternalFileReference(ModelPath path, ExternalFileReferenceType type) { Path = path; ExternalFileReferenceType = type; }
        public ModelPath Path { get; set; }
        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        public PathType PathType { get; set; } = PathType.Absolute;
        public LinkedFileStatus LinkedFileStatus { get; set; } = LinkedFileStatus.Loaded;
        /// <summary>
        /// The stored path comes back unchanged even when PathType is Relative; Revit resolves a
        /// relative path to an absolute one.
        /// </summary>
        public ModelPath GetAbsolutePath() => Path;
        public LinkedFileStatus GetLinkedFileStatus() => LinkedFileStatus;
    }

    public class RevitLinkType : ElementType
    {
        public ExternalFileReference Reference { get; set; }
        public AttachmentType AttachmentType { get; set; }
        public PathType PathType { get; set; } = PathType.Absolute;
        public ExternalFileReference GetExternalFileReference() => Reference;
        public LinkedFileStatus GetLinkedFileStatus() => Reference?.LinkedFileStatus ?? LinkedFileStatus.Invalid;
        public static bool IsLoaded(Document doc, ElementId typeId) => (doc.GetElement(typeId) as RevitLinkType)?.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
        /// <summary>
        /// No file is read and the result is always LinkLoaded, while Revit reports a failed load
        /// in the result when the linked model cannot be loaded.
        /// </summary>
        public LinkLoadResult Load() { if (Reference != null) Reference.LinkedFileStatus = LinkedFileStatus.Loaded; Document.Calls.Add("Link.Load " + Name); return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkLoaded, ElementId = Id }; }
        public void Unload(ISaveSharedCoordinatesCallback cb) { if (Reference != null) Reference.LinkedFileStatus = LinkedFileStatus.Unloaded; Document.Calls.Add("Link.Unload " + Name); }
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config) { Reference = new ExternalFileReference(path, ExternalFileReferenceType.RevitLink); return Load(); }
        public LinkLoadResult Reload() => Load();
        public IDictionary<ExternalResourceType, ExternalResourceReference> GetExternalResourceReferences() =>
            new Dictionary<ExternalResourceType, ExternalResourceReference> { { new ExternalResourceType(Guid.Empty), new ExternalResourceReference(Reference?.Path.ToString() ?? "") } };
        /// <summary>
        /// The cache path and the recreate flag are ignored and no Revit cache file is made, unlike
        /// Revit, which builds one from the IFC file.
        /// </summary>
        public static LinkLoadResult CreateFromIFC(Document doc, string ifcPath, string revitCachePath, bool recreate, RevitLinkOptions options) => Create(doc, new ModelPath(ifcPath), options);
        /// <summary>
        /// The link is always created as loaded with an absolute path, without touching the file,
        /// whereas Revit fails for a model it cannot open.
        /// </summary>
        public static LinkLoadResult Create(Document doc, ModelPath path, RevitLinkOptions options)
        {
            var t = new RevitLinkType { Name = System.IO.Path.GetFileName(path.Path), Category = Category.Of(BuiltInCategory.OST_RvtLinks), Reference = new ExternalFileReference(path, ExternalFileReferenceType.RevitLink) };
            doc.AddElement(t);
            doc.Calls.Add("Link.Create " + path.Path);
            return new LinkLoadResult { ElementId = t.Id, LoadResult = LinkLoadResultType.LinkLoaded };
        }
    }

    public interface ISaveSharedCoordinatesCallback { }

    public enum LinkLoadResultType { LinkLoaded }

    public class LinkLoadResult
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public LinkLoadResultType LoadResult { get; set; }
    }

    public class RevitLinkOptions
    {
        /// <summary>
        /// Both constructors ignore their arguments, so the relative flag and workset configuration
        /// never reach the created link, unlike in Revit.
        /// </summary>
        public RevitLinkOptions(bool relative) { }
        public RevitLinkOptions(bool relative, WorksetConfiguration config) { }
    }

    public class RevitLinkInstance : Instance
    {
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
        public static RevitLinkInstance Create(Document doc, ElementId typeId) => Create(doc, typeId, ImportPlacement.Origin);
        /// <summary>
        /// LinkDocument is left unset, so GetLinkDocument gives null here, while Revit gives the
        /// loaded linked document; the placement is also ignored.
        /// </summary>
        public static RevitLinkInstance Create(Document doc, ElementId typeId, ImportPlacement placement)
        { var i = new RevitLinkInstance { TypeId = typeId, Category = Category.Of(BuiltInCategory.OST_RvtLinks), Name = doc.GetElement(typeId)?.Name ?? "" }; doc.AddElement(i); return i; }
    }

    public class WorksetConfiguration
    {
        public WorksetConfiguration(WorksetConfigurationOption option) { }
    }

    public class OpenOptions
    {
        public bool Audit { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration c) { }
    }

    public class TransactWithCentralOptions { }
    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { }
    }
    public class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; } = "";
        public bool Compact { get; set; }
        public bool SaveLocalBefore { get; set; }
        public bool SaveLocalAfter { get; set; }
        public void SetRelinquishOptions(RelinquishOptions o) { }
    }

    public class Workset
    {
        public Workset(WorksetId id, string name) { Id = id; Name = name; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
        public bool IsOpen { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public bool IsVisibleByDefault { get; set; } = true;
        public string Owner { get; set; } = "";
        /// <summary>
        /// Creation succeeds for any document and any name, including duplicates; Revit requires a
        /// workshared document and a unique workset name.
        /// </summary>
        public static Workset Create(Document doc, string name) { var t = doc.GetWorksetTable(); var w = new Workset(new WorksetId(t.All.Count + 1), name); t.All.Add(w); return w; }
    }

    public class WorksetTable
    {
        internal readonly List<Workset> All = new List<Workset>();
        private WorksetId _active = WorksetId.InvalidWorksetId;
        public Workset GetWorkset(WorksetId id) => All.FirstOrDefault(w => w.Id == id);
        public WorksetId GetActiveWorksetId() => _active;
        public void SetActiveWorksetId(WorksetId id) { _active = id; }
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _src;
        public FilteredWorksetCollector(Document doc) { _src = doc.GetWorksetTable().All.ToList(); }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { var s = _src; _src = s.Where(w => w.Kind == kind); return this; }
        public IList<Workset> ToWorksets() => _src.ToList();
        public IEnumerator<Workset> GetEnumerator() => _src.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CADLinkType : ElementType
    {
        public ExternalFileReference Reference { get; set; }
        public ExternalFileReference GetExternalFileReference() => Reference;
    }

    public class ImportInstance : Instance { public bool IsLinked { get; set; } }

    public class PointCloudType : ElementType
    {
        public static PointCloudType Create(Document doc, string engine, string path) { var t = new PointCloudType { Name = System.IO.Path.GetFileName(path), Reference = new ExternalFileReference(new ModelPath(path), ExternalFileReferenceType.PointCloud) }; doc.AddElement(t); return t; }
        public ExternalFileReference Reference { get; set; }
        public ExternalFileReference GetExternalFileReference() => Reference;
    }
    public class PointCloudInstance : Instance
    {
        public static PointCloudInstance Create(Document doc, ElementId typeId, Transform t) { var i = new PointCloudInstance { TypeId = typeId, Transform = t, Category = Category.Of(BuiltInCategory.OST_PointClouds) }; doc.AddElement(i); return i; }
    }
}
