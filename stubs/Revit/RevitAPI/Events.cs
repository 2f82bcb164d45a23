// Stand-in for Revit's API (RevitAPI): database events, written from this add-in's calls.
namespace Autodesk.Revit.DB.Events
{

    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
    }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
    }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public DocumentOpenedEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    /// <summary>
    /// Document is never set on this class or on DocumentSavedEventArgs, so both give null here,
    /// unlike Revit, which gives the document involved.
    /// </summary>
    public class DocumentClosingEventArgs : RevitAPIPreEventArgs { public Document Document { get; } }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { }
    public class DocumentSavedEventArgs : RevitAPIPostEventArgs { public Document Document { get; } }

    public class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
    }

    public class ApplicationInitializedEventArgs : RevitAPIPostEventArgs { }
}
