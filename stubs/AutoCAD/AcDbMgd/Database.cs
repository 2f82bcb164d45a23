// Stand-in for AutoCAD's drawing database (AcDbMgd.dll): an in-memory object store with ids, handles and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AcCoreMgd")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AeccDbMgd")]

namespace Autodesk.AutoCAD.Runtime
{
    public sealed class RXClass
    {
        internal RXClass(string dxf) { DxfName = dxf; }
        public string DxfName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Runtime;

    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum DwgVersion { Current = 0, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032, Newest = AC1032 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Handle Handle => Obj != null ? Obj.Handle : new Handle(0);
        public RXClass ObjectClass => Obj == null ? null : new RXClass(Obj.DxfName);
        public DBObject GetObject(OpenMode mode) => Obj.Database.TransactionManager.GetObject(this, mode);
        public bool Equals(ObjectId o) => ReferenceEquals(Obj, o.Obj);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Obj == null ? "0" : Obj.Handle.ToString()) + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Remove(ObjectId id) => _ids.Remove(id);
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable<DBObject>, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public DBObject this[int i] => _items[i];
        public int Add(DBObject o) { _items.Add(o); return _items.Count - 1; }
        public IEnumerator<DBObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId k, ObjectId v) { Key = k; Value = v; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> _map = new Dictionary<ObjectId, IdPair>();
        public bool Contains(ObjectId id) => _map.ContainsKey(id);
        public IdPair this[ObjectId id] => _map[id];
        internal void Add(IdPair p) => _map[p.Key] = p;
        public IEnumerator<IdPair> GetEnumerator() => _map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Base of every database-resident object.</summary>
    public abstract class DBObject : IDisposable
    {
        internal Database Db;
        internal long HandleValue;
        private TypedValue[] _xdata;

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(HandleValue);
        public Database Database => Db;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>The COM wrapper of the object; the stand-in has no COM layer and hands out the object itself.</summary>
        public object AcadObject => this;

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            // The object need not be open for write here, while AutoCAD throws eNotOpenForWrite
            // when erasing an object opened only for read.
            if (Db == null) throw new InvalidOperationException("eNotInDatabase");
            if (IsErased == erasing) return;
            IsErased = erasing;
            Db.TransactionManager.TopTransaction?.NoteErase(this, !erasing);
        }

        internal void SetErasedRaw(bool v) => IsErased = v;
        /// <summary>
        /// This only sets the flag, while AutoCAD throws eWasOpenForWrite when the object is
        /// already open for write.
        /// </summary>
        public void UpgradeOpen() => IsWriteEnabled = true;

        public ResultBuffer XData
        {
            get => _xdata == null || _xdata.Length == 0 ? null : new ResultBuffer(_xdata);
            set
            {
                // Setting xdata replaces only the groups of the applications named in the new value.
                var incoming = value?.AsArray() ?? new TypedValue[0];
                // Application names are not checked against the RegAppTable here, while AutoCAD
                // throws eRegappIdNotFound for an unregistered name.
                var apps = new HashSet<string>(incoming.Where(t => t.TypeCode == (short)DxfCode.ExtendedDataRegAppName).Select(t => Convert.ToString(t.Value)), StringComparer.OrdinalIgnoreCase);
                var kept = Groups(_xdata).Where(g => !apps.Contains(g.Key)).SelectMany(g => g.Value);
                _xdata = kept.Concat(incoming).ToArray();
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            var g = Groups(_xdata).FirstOrDefault(x => string.Equals(x.Key, appName, StringComparison.OrdinalIgnoreCase));
            return g.Value == null ? null : new ResultBuffer(g.Value.ToArray());
        }

        private static IEnumerable<KeyValuePair<string, List<TypedValue>>> Groups(TypedValue[] data)
        {
            List<TypedValue> cur = null; string app = null;
            foreach (var tv in data ?? new TypedValue[0])
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    if (cur != null) yield return new KeyValuePair<string, List<TypedValue>>(app, cur);
                    app = Convert.ToString(tv.Value); cur = new List<TypedValue>();
                }
                cur?.Add(tv);
            }
            if (cur != null) yield return new KeyValuePair<string, List<TypedValue>>(app, cur);
        }

        /// <summary>A copy that is not in any database.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Db = null; c.HandleValue = 0; c.IsErased = false; c.OwnerId = ObjectId.Null;
            c._xdata = (TypedValue[])_xdata?.Clone();
            c.CopyDeep();
            return c;
        }

        /// <summary>Gives a fresh clone its own copies of list-valued state.</summary>
        protected virtual void CopyDeep() { }

        /// <summary>Ids of the objects this one refers to (layer, block, style...), used by Purge.</summary>
        internal virtual IEnumerable<ObjectId> References() { yield break; }

        public void Dispose() { }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager _tm;
        private readonly List<DBObject> _created = new List<DBObject>();
        private readonly List<KeyValuePair<DBObject, bool>> _erased = new List<KeyValuePair<DBObject, bool>>();
        private bool _done;
        internal Transaction(TransactionManager tm) { _tm = tm; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new InvalidOperationException("eNullObjectId");
            if (id.Obj.Database != _tm.Database) throw new InvalidOperationException("eWrongDatabase");
            if (id.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            // forceOpenOnLockedLayer is ignored and layer locks are never checked, while AutoCAD
            // refuses ForWrite on an entity on a locked layer unless forced.
            id.Obj.IsWriteEnabled = mode == OpenMode.ForWrite;
            return id.Obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Db != _tm.Database) throw new InvalidOperationException("eNotInDatabase");
            if (add) _created.Add(obj);
        }

        internal void NoteErase(DBObject o, bool before) => _erased.Add(new KeyValuePair<DBObject, bool>(o, before));

        public void Commit() { if (_done) throw new InvalidOperationException("eNoActiveTransactions"); _done = true; _tm.End(this, true); }
        public void Abort() { if (_done) return; _done = true; _tm.End(this, false); }

        /// <summary>
        /// Only erasures and added objects are undone and changed properties keep their new values,
        /// whereas an aborted AutoCAD transaction restores every object it modified.
        /// </summary>
        internal void Rollback()
        {
            // Undo in reverse order: erasures first, then the objects this transaction added.
            for (int i = _erased.Count - 1; i >= 0; i--) _erased[i].Key.SetErasedRaw(_erased[i].Value);
            foreach (var o in _created) _tm.Database.Unregister(o);
        }

        internal void MergeInto(Transaction outer) { outer._created.AddRange(_created); outer._erased.AddRange(_erased); }

        public void Dispose() => Abort();
    }

    public sealed class TransactionManager
    {
        private readonly Stack<Transaction> _stack = new Stack<Transaction>();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }
        public Transaction TopTransaction => _stack.Count > 0 ? _stack.Peek() : null;
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Push(t); return t; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => (TopTransaction ?? throw new InvalidOperationException("eNoActiveTransactions")).GetObject(id, mode);

        internal void End(Transaction t, bool commit)
        {
            if (_stack.Count == 0 || _stack.Peek() != t) throw new InvalidOperationException("eNotTopTransaction");
            _stack.Pop();
            if (!commit) t.Rollback();
            else if (_stack.Count > 0) t.MergeInto(_stack.Peek());
        }
    }

    /// <summary>A drawing: the object table, the symbol tables and the named dictionaries.</summary>
    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x10;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Register(new BlockTable(), ObjectId.Null);
            LayerTableId = Register(new LayerTable(), ObjectId.Null);
            TextStyleTableId = Register(new TextStyleTable(), ObjectId.Null);
            RegAppTableId = Register(new RegAppTable(), ObjectId.Null);
            DimStyleTableId = Register(new DimStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Register(new DBDictionary(), ObjectId.Null);
            LayoutDictionaryId = Register(new DBDictionary(), NamedObjectsDictionaryId);
            Dict(NamedObjectsDictionaryId).SetRaw("ACAD_LAYOUT", LayoutDictionaryId);
            TableStyleDictionaryId = Register(new DBDictionary(), NamedObjectsDictionaryId);
            Dict(NamedObjectsDictionaryId).SetRaw("ACAD_TABLESTYLE", TableStyleDictionaryId);
            // noDocument is ignored, and the default drawing is far smaller than AutoCAD's, with
            // no linetype, view or UCS tables.
            if (!buildDefaultDrawing) return;

            LayerZero = Clayer = ((SymbolTable)LayerTableId.Obj).AddRaw(new LayerTableRecord { Name = "0" });
            Textstyle = ((SymbolTable)TextStyleTableId.Obj).AddRaw(new TextStyleTableRecord { Name = "Standard" });
            Dimstyle = ((SymbolTable)DimStyleTableId.Obj).AddRaw(new DimStyleTableRecord { Name = "Standard" });
            ((SymbolTable)RegAppTableId.Obj).AddRaw(new RegAppTableRecord { Name = "ACAD" });
            Tablestyle = Register(new TableStyle { Name = "Standard" }, TableStyleDictionaryId);
            Dict(TableStyleDictionaryId).SetRaw("Standard", Tablestyle);
            var bt = (SymbolTable)BlockTableId.Obj;
            var ms = bt.AddRaw(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var ps = bt.AddRaw(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            AddLayout("Model", 0, ms, true);
            AddLayout("Layout1", 1, ps, false);
        }

        private DBDictionary Dict(ObjectId id) => (DBDictionary)id.Obj;

        internal ObjectId AddLayout(string name, int tab, ObjectId btrId, bool model)
        {
            var lay = new Layout { LayoutName = name, TabOrder = tab, BlockTableRecordId = btrId, ModelTypeRaw = model };
            var id = Register(lay, LayoutDictionaryId);
            Dict(LayoutDictionaryId).SetRaw(name, id);
            ((BlockTableRecord)btrId.Obj).LayoutId = id;
            return id;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId LayerZero { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public string Filename { get; internal set; } = "";

        /// <summary>Puts an object into this database under a fresh handle.</summary>
        internal ObjectId Register(DBObject o, ObjectId owner)
        {
            if (o.Db != null) throw new InvalidOperationException("eAlreadyInDb");
            o.Db = this;
            o.HandleValue = _nextHandle++;
            o.OwnerId = owner;
            o.IsWriteEnabled = true; // a newly added object is open for write
            _objects[o.HandleValue] = o;
            return o.ObjectId;
        }

        internal void Unregister(DBObject o)
        {
            if (o.Db != this) return;
            if (o.OwnerId.Obj is IOwner owner) owner.Forget(o.ObjectId);
            _objects.Remove(o.HandleValue);
            o.Db = null;
        }

        internal IEnumerable<DBObject> Objects => _objects.Values;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            // createIfNotFound and identifier are ignored, so an unknown handle always throws,
            // even where AutoCAD would create an id for it.
            if (_objects.TryGetValue(objHandle.Value, out var o)) return o.ObjectId;
            throw new InvalidOperationException("eUnknownHandle");
        }

        /// <summary>Copies the objects into the owner block; the map pairs each source id with its copy.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            if (!(id.Obj is BlockTableRecord owner)) throw new InvalidOperationException("eInvalidOwnerObject");
            foreach (ObjectId src in identifiers)
            {
                // Non-entities are skipped and deferXlation is ignored, so only the listed
                // entities are copied and mapped, whereas AutoCAD's deep clone also copies the
                // objects they own and adds those to the map.
                if (!(src.Obj is Entity e)) continue;
                var copy = (Entity)e.Clone();
                var newId = owner.AppendRaw(copy);
                TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(copy, true);
                mapping.Add(new IdPair(src, newId));
            }
        }

        /// <summary>Leaves in the collection only the ids nothing else in the drawing refers to.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId>(_objects.Values.Where(o => !o.IsErased).SelectMany(o => o.References()));
            foreach (var id in ids.ToList())
                if (used.Contains(id)) ids.Remove(id);
        }

        /// <summary>The stand-in has no DWG writer: it saves its object listing as text.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            File.WriteAllLines(fileName, new[] { "DWG " + version }.Concat(Listing()));
            Filename = fileName;
        }

        public void DxfOut(string fileName, int precision, DwgVersion dwgVer)
        {
            // Only an ENTITIES section is written, each entity reduced to its type, handle and
            // layer, and precision and dwgVer are ignored, unlike AutoCAD's full DXF export.
            var lines = new List<string> { "0", "SECTION", "2", "ENTITIES" };
            foreach (var o in _objects.Values.OfType<Entity>().Where(x => !x.IsErased))
                lines.AddRange(new[] { "0", o.DxfName, "5", o.Handle.ToString(), "8", o.Layer });
            lines.AddRange(new[] { "0", "ENDSEC", "0", "EOF" });
            File.WriteAllLines(fileName, lines);
        }

        private IEnumerable<string> Listing() =>
            _objects.Values.Where(o => !o.IsErased).Select(o => o.Handle + " " + o.GetType().Name + (o is Entity e ? " " + e.Layer : ""));

        public void Dispose() { }
    }

    /// <summary>An object that holds other objects' ids (tables, dictionaries, block records).</summary>
    internal interface IOwner { void Forget(ObjectId id); }

    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Axis-aligned box.</summary>
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var list = pts.ToList();
            if (list.Count == 0) throw new InvalidOperationException("eInvalidExtents");
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }
    }
}
