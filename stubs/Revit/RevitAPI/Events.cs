// Stand-in for Revit's API (RevitAPI): database events, written from this add-in's calls.
namespace Autodesk.Revit.DB.Events
{

    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        public bool Cancellable { get; set; } = true;
        private bool _cancelled;
        public void Cancel() { _cancelled = true; }
    }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
    }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public DocumentOpenedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    public class DocumentClosingEventArgs : RevitAPIPreEventArgs { public DocumentClosingEventArgs(Document doc) { Document = doc; } public Document Document { get; } public int DocumentId => Document?.GetHashCode() ?? 0; }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { public DocumentClosedEventArgs(int documentId) { DocumentId = documentId; } public int DocumentId { get; } }
    public class DocumentSavedEventArgs : RevitAPIPostEventArgs { public DocumentSavedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }

    public class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        public DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> names = null)
        { _doc = doc; _added = added; _modified = modified; _deleted = deleted; _names = names ?? new List<string>(); }
        private readonly Document _doc; private readonly IList<string> _names;
        public Document GetDocument() => _doc;
    }

    public class ApplicationInitializedEventArgs : RevitAPIPostEventArgs { }
}
