// Stand-in for Revit's API (RevitAPI): CAD imports and links; the file is not read, an import instance records it, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public class BaseImportOptions
    {
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
        public bool ThisViewOnly { get; set; }
    }
    public class DWGImportOptions : BaseImportOptions { }
    public class DGNImportOptions : BaseImportOptions { }
    public class SATImportOptions : BaseImportOptions { }
    public class SKPImportOptions : BaseImportOptions { }
    public class STLImportOptions : BaseImportOptions { }
    public class OBJImportOptions : BaseImportOptions { }
    public class ImportOptions3DM : BaseImportOptions { }

    public partial class Document
    {
        private ElementId Place(string path, BaseImportOptions o, View view, bool linked)
        {
            Calls.Add((linked ? "Link " : "Import ") + path);
            var type = AddElement(new CADLinkType { Name = System.IO.Path.GetFileName(path), Reference = new ExternalFileReference(new ModelPath(path), ExternalFileReferenceType.CADLink) });
            var inst = AddElement(new ImportInstance { TypeId = type.Id, IsLinked = linked, Name = type.Name, OwnerViewId = o.ThisViewOnly && view != null ? view.Id : ElementId.InvalidElementId });
            return inst.Id;
        }
        /// <summary>
        /// Both overloads always report success and never open the file; Revit reads it and fails
        /// when it is missing or cannot be imported.
        /// </summary>
        public bool Import(string path, BaseImportOptions o, View view, out ElementId id) { id = Place(path, o, view, false); return true; }
        public bool Link(string path, BaseImportOptions o, View view, out ElementId id) { id = Place(path, o, view, true); return true; }
        public ElementId Link(string path, BaseImportOptions o, View view) => Place(path, o, view, true);
    }
}
