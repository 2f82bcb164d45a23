// Stand-in for AutoCAD's host application services (AcCoreMgd.dll): documents, editor, system variables, events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentLock : IDisposable
    {
        private readonly Document _doc;
        /// <summary>
        /// Only a counter is kept and no lock is taken, unlike AutoCAD, where LockDocument locks
        /// the document for writing.
        /// </summary>
        internal DocumentLock(Document doc) { _doc = doc; doc.LockCount++; }
        public void Dispose() { if (_doc.LockCount > 0) _doc.LockCount--; }
    }

    public sealed class Document
    {
        internal Document(string name, Database db) { Name = name; Database = db; Editor = new Editor(this); }
        public string Name { get; internal set; }
        public Database Database { get; }
        public Editor Editor { get; }
        internal int LockCount;
        public DocumentLock LockDocument() => new DocumentLock(this);
        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        /// <summary>Strings queued for the command line, in order; the stand-in runs none of them.</summary>
        public List<string> SentStrings { get; } = new List<string>();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => SentStrings.Add(command);
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentDestroyedEventArgs : EventArgs
    {
        /// <summary>
        /// The file name is dropped here, while AutoCAD's class exposes it as FileName.
        /// </summary>
        public DocumentDestroyedEventArgs(string fileName) { }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private Document _active;
        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value == _active) return;
                if (value != null && !_docs.Contains(value)) throw new ArgumentException("eInvalidInput: not an open document");
                if (_active != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(_active));
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        /// <summary>Opens a new empty drawing and makes it current.</summary>
        public Document Add(string templateFileName)
        {
            // templateFileName is ignored, so each new drawing is the same empty default database.
            var doc = new Document("Drawing" + (_docs.Count + 1) + ".dwg", new Database(true, false));
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            if (!_docs.Remove(doc)) return;
            if (_active == doc) MdiActiveDocument = _docs.LastOrDefault();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
        }

        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
    }

    public class BeginQuitEventArgs : EventArgs
    {
        /// <summary>
        /// No Veto method exists here, so IsVetoed stays false, while in AutoCAD a handler calls
        /// Veto to cancel quitting.
        /// </summary>
        public bool IsVetoed { get; private set; }
    }

    public delegate void BeginQuitEventHandler(object sender, BeginQuitEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> _sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = "25.0", ["TILEMODE"] = (short)1, ["INSUNITS"] = (short)0, ["COLORTHEME"] = (short)0,
            ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler Idle;
        public static event BeginQuitEventHandler BeginQuit;
        public static event EventHandler QuitWillStart;
        public static event EventHandler QuitAborted;

        /// <summary>Windows shown through the host, in order (a window is recorded, not run).</summary>
        public static List<object> ShownWindows { get; } = new List<object>();

        /// <summary>
        /// Only these six variables exist, with fixed values, and other names throw
        /// ArgumentException, where AutoCAD throws its own runtime exception.
        /// </summary>
        public static object GetSystemVariable(string name) =>
            _sysvars.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: unknown system variable " + name);

        /// <summary>
        /// The window is recorded but never shown and the result is always null, unlike AutoCAD,
        /// which shows the dialog and returns its result.
        /// </summary>
        public static bool? ShowModalWindow(System.Windows.Window window) { ShownWindows.Add(window); return null; }
        public static void ShowModelessWindow(System.Windows.Window window) => ShownWindows.Add(window);

        /// <summary>The host's message loop is idle: raises Idle once.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, Error = -5001 }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        private readonly ApplicationServices.Document _doc;
        private ObjectId[] _implied = new ObjectId[0];
        internal Editor(ApplicationServices.Document doc) { _doc = doc; }

        /// <summary>Everything written to the command line.</summary>
        public System.Text.StringBuilder Text { get; } = new System.Text.StringBuilder();
        /// <summary>Commands sent through Command, each as its tokens joined by spaces.</summary>
        public List<string> Commands { get; } = new List<string>();

        public void WriteMessage(string message, params object[] parameter) =>
            Text.Append(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);

        /// <summary>The stand-in knows no commands: each is recorded and does nothing.</summary>
        public void Command(params object[] parameter) =>
            Commands.Add(string.Join(" ", parameter.Select(p => Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture))));

        public PromptSelectionResult SelectImplied()
        {
            // _implied is never filled in this stub, so this always gives Error and a null set,
            // while AutoCAD returns the pickfirst selection.
            var live = _implied.Where(i => !i.IsNull && !i.IsErased).ToArray();
            return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>The most recently created entity of the current drawing's layouts.</summary>
        public static ObjectId EntLast()
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (db == null) return ObjectId.Null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var last = ObjectId.Null;
                foreach (ObjectId b in bt)
                {
                    var btr = (BlockTableRecord)tr.GetObject(b, OpenMode.ForRead);
                    if (!btr.IsLayout) continue;
                    foreach (ObjectId e in btr) if (last.IsNull || e.Handle.Value > last.Handle.Value) last = e;
                }
                tr.Commit();
                return last;
            }
        }
    }
}
