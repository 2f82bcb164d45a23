/*
 * Holds one link of the document as a bindable row: the raw Revit values (kind, status, path type,
 * attachment, instance count) plus display text and health flags derived from them on each read.
 * Only IsSelected raises PropertyChanged; the other properties are plain setters, so changing them
 * after binding does not refresh bound text. ManageResult carries success and failure counts, a
 * cancel flag and messages for a run.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PelveRio.LinkHub.Core;

public class ManagedLink : INotifyPropertyChanged
{
    public ElementId Id { get; set; }
    public ManagedLinkKind Kind { get; set; } = ManagedLinkKind.Other;
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Invalid;
    /// <summary>
    /// When false, Status is not meaningful: StatusText shows a dash and IsBroken, IsWarn and
    /// IsHealthy are all false.
    /// </summary>
    public bool HasStatus { get; set; }
    public PathType PathType { get; set; } = PathType.Relative;
    public bool HasPathType { get; set; }
    public bool IsCloud { get; set; }
    public AttachmentType Attachment { get; set; } = AttachmentType.Overlay;

    /// <summary>How many view instances are placed.</summary>
    public int InstanceCount { get; set; }

    /// <summary>
    /// Only Revit and IFC links count here, so AttachmentText is blank for CAD, point cloud and
    /// other kinds.
    /// </summary>
    public bool SupportsReload => Kind == ManagedLinkKind.RevitLink || Kind == ManagedLinkKind.IfcLink;

    bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public string KindText => Kind switch
    {
        ManagedLinkKind.RevitLink => "Revit",
        ManagedLinkKind.IfcLink => "IFC",
        ManagedLinkKind.CadLink => "CAD",
        ManagedLinkKind.PointCloud => "Point cloud",
        _ => "Other",
    };

    public string StatusText => !HasStatus ? "—" : Status switch
    {
        LinkedFileStatus.Loaded => "Loaded",
        LinkedFileStatus.Unloaded => "Unloaded",
        LinkedFileStatus.NotFound => "Not found",
        LinkedFileStatus.UnloadedLocally => "Unloaded locally",
        LinkedFileStatus.NeedsUpgrade => "Can be upgraded",
        LinkedFileStatus.InClosedWorkset => "In closed workset",
        LinkedFileStatus.Imported => "Imported",
        _ => "Invalid",
    };

    public string AttachmentText => SupportsReload ? Attachment.ToString() : "";

    /// <summary>
    /// Cloud takes precedence: IsCloud with HasPathType and Relative still shows "Cloud".
    /// </summary>
    public string PathTypeText => IsCloud ? "Cloud" : (HasPathType ? PathType.ToString() : "");

    public string InstanceText => InstanceCount <= 0 ? "" : InstanceCount.ToString();

    /// <summary>
    /// With HasStatus set, exactly one flag is true: NotFound or Invalid gives broken, Loaded gives
    /// healthy, anything else (e.g. Unloaded or Imported) gives warn.
    /// </summary>
    public bool IsBroken => HasStatus && (Status == LinkedFileStatus.NotFound || Status == LinkedFileStatus.Invalid);
    public bool IsWarn => HasStatus && !IsBroken && Status != LinkedFileStatus.Loaded;
    public bool IsHealthy => HasStatus && Status == LinkedFileStatus.Loaded;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises no event when the value is unchanged; the caller's property name is
    /// filled in automatically.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

public class ManageResult
{
    public int Ok;
    public int Failed;
    public bool Cancelled;
    public List<string> Messages = new();
}
