namespace PelveRio.ParaFlow.Core
{
    /// <summary>Which elements an export or live edit collects.</summary>
    public enum ScopeMode { Selection, ActiveView, WholeModel }

    /// <summary>State of a linked Excel file against the model.</summary>
    public enum LinkStatus { Unknown, Synced, Outdated, Broken, Conflict }

    /// <summary>How one conflicting cell is settled.</summary>
    public enum ConflictResolution { TakeExcel, TakeRevit, Skip }

    /// <summary>Reads a workbook as UniqueId → (parameter key → value text).</summary>
    public interface IExcelValueReader
    {
        Dictionary<string, Dictionary<string, string>> ReadValues();
    }
}
