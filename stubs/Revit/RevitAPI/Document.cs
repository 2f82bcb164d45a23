// Stand-in for Revit's API (RevitAPI): the in-memory document, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 100000;
        internal readonly Stack<List<Action>> _undo = new Stack<List<Action>>();

        public Document() { ProjectInformation = new ProjectInfo { Category = Category.Of(BuiltInCategory.OST_ProjectInformation) }; AddElement(ProjectInformation); }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject { get; set; } = true;
        public bool IsModifiable => _undo.Count > 0;
        public ApplicationServices.Application Application { get; set; }
        public View ActiveView { get; set; }
        public ProjectInfo ProjectInformation { get; }
        public Settings Settings { get; } = new Settings();
        public Family OwnerFamily { get; set; }
        public FamilyManager FamilyManager { get; } = new FamilyManager();
        public Creation.Document Create => new Creation.Document(this);
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;
        public List<string> Calls { get; } = new List<string>();
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();

        internal readonly List<FailureMessage> _pendingFailures = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        public List<FailureMessage> Warnings { get; } = new List<FailureMessage>();
        internal IEnumerable<Element> All => _elements.Values;
        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);

        public T AddElement<T>(T e) where T : Element
        {
            if (e.Id == ElementId.InvalidElementId || _elements.ContainsKey(e.Id.Value)) e.Id = new ElementId(_nextId++);
            else _nextId = Math.Max(_nextId, e.Id.Value + 1);
            e.Document = this;
            _elements[e.Id.Value] = e;
            IsModified = true;
            Log(() => _elements.Remove(e.Id.Value));
            return e;
        }

        internal void Log(Action undo) { if (_undo.Count > 0) _undo.Peek().Add(undo); }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = new List<ElementId>();
            if (id == null || !_elements.TryGetValue(id.Value, out var e)) return gone;
            foreach (var dep in _elements.Values.Where(x => x.OwnerId == id || x.TypeId == id && !(x is ElementType)).ToList()) gone.AddRange(Delete(dep.Id));
            _elements.Remove(id.Value);
            gone.Add(id);
            IsModified = true;
            Log(() => _elements[e.Id.Value] = e);
            return gone;
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().SelectMany(Delete).ToList();

        /// <summary>
        /// Does nothing here. In Revit it updates geometry and other derived data after changes.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Nothing is saved even when saveModified is true. Revit saves the modified document first
        /// in that case.
        /// </summary>
        public bool Close(bool saveModified) { Calls.Add("Close"); IsValidObject = false; Application?.Documents.Remove(this); return true; }
        /// <summary>
        /// No file is written by Save or SaveAs, and SaveAs ignores OverwriteExistingFile. Revit
        /// writes the model and throws when the target file exists and overwriting isn't allowed.
        /// </summary>
        public void Save() { Calls.Add("Save"); IsModified = false; }
        public void Save(SaveOptions options) => Save();
        public void SaveAs(string path) { Calls.Add("SaveAs " + path); PathName = path; Title = System.IO.Path.GetFileNameWithoutExtension(path); IsModified = false; }
        public void SaveAs(string path, SaveAsOptions options) => SaveAs(path);
        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(path.Path);
        /// <summary>
        /// The loaded family gets no types here. Revit also loads the family's types from the file.
        /// </summary>
        public bool LoadFamily(string path, out Family family)
        {
            Calls.Add("LoadFamily " + path);
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            family = All.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null || !System.IO.File.Exists(path)) return false;
            family = AddElement(new Family { Name = name });
            return true;
        }
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        private BindingMap _bindings;
        public PhaseArray Phases => new PhaseArray().With(All.OfType<Phase>());
        public ProjectLocationSet ProjectLocations => new ProjectLocationSet().With(All.OfType<ProjectLocation>());
        public PrintManager PrintManager => _print ??= new PrintManager(this);
        private PrintManager _print;
        private Units _units = new Units(UnitSystem.Metric);
        public Units GetUnits() => _units;
        // The default type of a group is the first type of that kind in the document.
        public ElementId GetDefaultElementTypeId(ElementTypeGroup g) => All.OfType<ElementType>().FirstOrDefault(t => t.GetType().Name == g.ToString())?.Id ?? ElementId.InvalidElementId;
        /// <summary>
        /// There is no central model: the call is only recorded and the document marked unmodified.
        /// Revit pushes and pulls changes with the central file.
        /// </summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions t, SynchronizeWithCentralOptions s) { Calls.Add("SynchronizeWithCentral " + s?.Comment); IsModified = false; }
        // Exports can't render here: each records the call and writes a small text file where the real one would land.
        private bool WriteExport(string kind, string folder, string name, string ext, IEnumerable<ElementId> views)
        {
            var path = System.IO.Path.Combine(folder, System.IO.Path.HasExtension(name) ? name : name + ext);
            Calls.Add("Export " + kind + " " + path);
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(path, kind + " export of " + Title + (views == null ? "" : ", views " + string.Join(",", views)));
            return true;
        }
        public bool Export(string folder, string name, IFCExportOptions o) => WriteExport("IFC", folder, name, ".ifc", null);
        public void Export(string folder, string name, NavisworksExportOptions o) => WriteExport("NWC", folder, name, ".nwc", null);
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions o) => WriteExport("DWG", folder, name, ".dwg", views);
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions o) =>
            o.Combine || views.Count == 1 ? WriteExport("PDF", folder, o.FileName.Length > 0 ? o.FileName : Title, ".pdf", views)
            : views.All(v => WriteExport("PDF", folder, Title + " - " + GetElement(v)?.Name, ".pdf", new[] { v }));
        public void ExportImage(ImageExportOptions o) => WriteExport("Image", System.IO.Path.GetDirectoryName(o.FilePath), System.IO.Path.GetFileName(o.FilePath), "." + (o.HLRandWFViewsFileType == ImageFileType.PNG ? "png" : "jpg"), o.ViewIds);
        public WorksetTable GetWorksetTable() => _worksets;
        private readonly WorksetTable _worksets = new WorksetTable();
        public ModelPath GetWorksharingCentralModelPath() => new ModelPath(PathName);
        public void Dispose() { }
        public override string ToString() => Title;
    }

    public enum DisplayUnit { METRIC = 1 }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class SaveOptions { public bool Compact { get; set; } }
    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) { }
    }
    public class WorksharingSaveAsOptions { public bool SaveAsCentral { get; set; } }
}
