// Stand-in for Revit's API (RevitAPI): database events, written from this add-in's calls.
namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        public bool Cancellable { get; set; } = true;
        public bool IsCancelled() => _cancelled;
        private bool _cancelled;
        public void Cancel() { _cancelled = true; }
    }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        public RevitAPIEventStatus Status { get; set; }
    }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public DocumentOpenedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    public class DocumentCreatedEventArgs : RevitAPIPostEventArgs { public DocumentCreatedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    public class DocumentClosingEventArgs : RevitAPIPreEventArgs { public DocumentClosingEventArgs(Document doc) { Document = doc; } public Document Document { get; } public int DocumentId => Document?.GetHashCode() ?? 0; }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { public DocumentClosedEventArgs(int documentId) { DocumentId = documentId; } public int DocumentId { get; } }
    public class DocumentSavedEventArgs : RevitAPIPostEventArgs { public DocumentSavedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    public class DocumentSavingEventArgs : RevitAPIPreEventArgs { public DocumentSavingEventArgs(Document doc) { Document = doc; } public Document Document { get; } }

    public class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        public DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> names = null)
        { _doc = doc; _added = added; _modified = modified; _deleted = deleted; _names = names ?? new List<string>(); }
        private readonly Document _doc; private readonly IList<string> _names;
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter f) => _added.Where(i => f.PassesFilter(_doc, i)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter f) => _modified.Where(i => f.PassesFilter(_doc, i)).ToList();
        public IList<string> GetTransactionNames() => _names.ToList();
    }

    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private FailureProcessingResult _r = FailureProcessingResult.Continue;
        public FailuresProcessingEventArgs(FailuresAccessor a) { _a = a; }
        private readonly FailuresAccessor _a;
        public FailuresAccessor GetFailuresAccessor() => _a;
        public void SetProcessingResult(FailureProcessingResult r) { _r = r; }
        public FailureProcessingResult GetProcessingResult() => _r;
    }

    public class ApplicationInitializedEventArgs : RevitAPIPostEventArgs { }
}
