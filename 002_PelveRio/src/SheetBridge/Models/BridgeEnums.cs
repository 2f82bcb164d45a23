namespace PelveRio.SheetBridge.Models
{
    /// <summary>Kind of outside file a link reads.</summary>
    public enum SourceType { Excel, CSV, Image, Word, PDF, Model }

    /// <summary>Kind of Revit view a link renders into.</summary>
    public enum ViewKind { Drafting, Legend, Schedule }

    /// <summary>Which part of a worksheet a link reads.</summary>
    public enum RegionType { UsedRange, PrintArea, NamedRange }

    /// <summary>Table: cells as notes and lines; Image: a raster of the source; Export: schedule out to a file.</summary>
    public enum BridgeMode { Table, Image, Export }

    public enum RenderMode { Mirror, Native, Hybrid }

    /// <summary>State of a link's source file against the last render.</summary>
    public enum LinkStatus { Unknown, Synced, Outdated, Broken, Pending }
}
