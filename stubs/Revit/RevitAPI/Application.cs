// Stand-in for Revit's API (RevitAPI): application services, attributes and exceptions, written from this add-in's calls.
using System.Collections;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{

    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Revit 2025";
        public string VersionBuild { get; set; } = "";
        public string Username { get; set; } = Environment.UserName;
        public string SharedParametersFilename { get; set; } = "";
        public DocumentSet Documents { get; } = new DocumentSet();
        public Creation.Application Create => new Creation.Application();

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        /// <summary>
        /// Only DocumentOpened is raised in this stub, by OpenDocumentFile; the other events here
        /// are never fired, while Revit raises each one when the matching document or application
        /// event happens.
        /// </summary>
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        public Document Add(Document doc) { doc.Application = this; Documents.Insert(doc); return doc; }
        /// <summary>
        /// Nothing is read from the path and no check is made that the file exists. The result is
        /// an empty document named after the file. Revit loads the model and throws when the file
        /// can't be opened.
        /// </summary>
        public Document OpenDocumentFile(string path)
        {
            var d = Add(new Document { PathName = path, Title = System.IO.Path.GetFileNameWithoutExtension(path) });
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
            return d;
        }
        public Document OpenIFCDocument(string path) => OpenDocumentFile(path);
        public Document OpenDocumentFile(ModelPath path, OpenOptions options, IOpenFromCloudCallback callback) => OpenDocumentFile(path, options);
        public Document OpenDocumentFile(ModelPath path, OpenOptions options) => OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
        public DefinitionFile OpenSharedParameterFile() => System.IO.File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }

    public class DocumentSet : RevitSet<Document> { internal void Remove(Document d) => Items.Remove(d); }

    public class ControlledApplication
    {
        private readonly Application _app;
        public ControlledApplication(Application app) { _app = app; }
        public string VersionNumber => _app.VersionNumber;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _app.DocumentOpened += value; remove => _app.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => _app.DocumentClosing += value; remove => _app.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => _app.DocumentClosed += value; remove => _app.DocumentClosed -= value; }
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized { add => _app.ApplicationInitialized += value; remove => _app.ApplicationInitialized -= value; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException() { } public ApplicationException(string m) : base(m) { } public ApplicationException(string m, System.Exception inner) : base(m, inner) { } }
    public class ArgumentException : ApplicationException { public ArgumentException() { } public ArgumentException(string m) : base(m) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException() { } public ArgumentNullException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException() { } public InvalidOperationException(string m) : base(m) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException() { } public OperationCanceledException(string m) : base(m) { } }
    public class InternalException : ApplicationException { public InternalException() { } public InternalException(string m) : base(m) { } }
}
