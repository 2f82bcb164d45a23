/*
 * Describes one grid column: ColumnKey matches a row's dirty keys, and the optional descriptor
 * supplies its name and flags.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.LiveEdit;

public class LiveGridColumn
{
    public string ColumnKey { get; set; }
    public ParamDescriptor? Descriptor { get; set; }
    public string DisplayName => Descriptor?.Name ?? ColumnKey;
    public bool IsInstance => Descriptor?.IsInstance ?? true;
    /// <summary>
    /// Without a descriptor the column counts as writable, so Apply does not skip it.
    /// </summary>
    public bool IsReadOnly => Descriptor?.IsReadOnly ?? false;
}
