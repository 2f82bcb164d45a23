namespace PelveRio.RebarNumbering.Models
{
    public enum RebarScope { ActiveView, CurrentSelection, WholeModel }

    /// <summary>None numbers the whole project as one bucket; Assignment buckets by RN_RebarAssignment.</summary>
    public enum AssignmentBasis { None, Assignment }

    public enum NumberingOrder { ElementId, DiameterLength }

    public enum RebarSideMode { KeepExisting, Overwrite }

    public enum RebarFace { Top, Bottom, Exterior, Interior }

    /// <summary>Mark writes the built-in Mark; SharedParameter writes RN_RebarMark.</summary>
    public enum MarkStorage { Mark, SharedParameter }

    /// <summary>RenumberAll reallocates every mark; KeepExisting keeps marks and fills the gaps.</summary>
    public enum NumberingMode { RenumberAll, KeepExisting }
}
