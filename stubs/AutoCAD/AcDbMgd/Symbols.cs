// Stand-in for AutoCAD's symbol tables, dictionaries and layouts (AcDbMgd.dll).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("eInvalidInput");
                if (OwnerId.Obj is SymbolTable t && !string.Equals(_name, value, StringComparison.OrdinalIgnoreCase) && t.Has(value))
                    throw new ArgumentException("eDuplicateRecordName");
                _name = value;
            }
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>, IOwner
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        private IEnumerable<ObjectId> Live => _records.Where(r => !r.IsErased);
        public bool Has(string name) => Live.Any(r => string.Equals(((SymbolTableRecord)r.Obj).Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A missing name throws KeyNotFoundException in this stub, unlike AutoCAD, which throws
        /// its own runtime exception with eKeyNotFound.
        /// </summary>
        public ObjectId this[string name] =>
            Live.FirstOrDefault(r => string.Equals(((SymbolTableRecord)r.Obj).Name, name, StringComparison.OrdinalIgnoreCase)) is var id && !id.IsNull
                ? id : throw new KeyNotFoundException("eKeyNotFound: " + name);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase");
            if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite");
            return AddRaw(value);
        }

        internal ObjectId AddRaw(SymbolTableRecord value)
        {
            if (string.IsNullOrEmpty(value.Name)) throw new ArgumentException("eInvalidInput: a record needs a name");
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            var id = Database.Register(value, ObjectId);
            _records.Add(id);
            return id;
        }

        void IOwner.Forget(ObjectId id) => _records.Remove(id);
        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { internal override string DxfName => "BLOCK_TABLE"; }
    public sealed class LayerTable : SymbolTable { internal override string DxfName => "LAYER_TABLE"; }
    public sealed class TextStyleTable : SymbolTable { internal override string DxfName => "STYLE_TABLE"; }
    public sealed class RegAppTable : SymbolTable { internal override string DxfName => "APPID_TABLE"; }
    public sealed class DimStyleTable : SymbolTable { internal override string DxfName => "DIMSTYLE_TABLE"; }

    public sealed class RegAppTableRecord : SymbolTableRecord { internal override string DxfName => "APPID"; }
    public sealed class DimStyleTableRecord : SymbolTableRecord { internal override string DxfName => "DIMSTYLE"; }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        internal override string DxfName => "LAYER";
    }

    public sealed class FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeFace ?? ""; }
        public string TypeFace { get; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        internal override string DxfName => "STYLE";
        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>, IOwner
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        internal override string DxfName => "BLOCK_RECORD";
        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        public bool HasAttributeDefinitions => _entities.Any(e => !e.IsErased && e.Obj is AttributeDefinition);

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase");
            if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite");
            return AppendRaw(entity);
        }

        internal ObjectId AppendRaw(Entity entity)
        {
            var id = Database.Register(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        void IOwner.Forget(ObjectId id) => _entities.Remove(id);
        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(e => !e.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>, IOwner
    {
        private readonly List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();
        internal override string DxfName => "DICTIONARY";
        private IEnumerable<DBDictionaryEntry> Live => _entries.Where(e => !e.Value.IsErased);
        public int Count => Live.Count();
        public bool Contains(string key) => Live.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        public ObjectId GetAt(string key) =>
            Live.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) is var e && !e.Value.IsNull
                ? e.Value : throw new KeyNotFoundException("eKeyNotFound: " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite");
            var id = value.Database == null ? Database.Register(value, ObjectId) : value.ObjectId;
            SetRaw(key, id);
            return id;
        }

        internal void SetRaw(string key, ObjectId id)
        {
            _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            _entries.Add(new DBDictionaryEntry(key, id));
        }

        void IOwner.Forget(ObjectId id) => _entries.RemoveAll(e => e.Value == id);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TableStyle : DBObject
    {
        internal override string DxfName => "TABLESTYLE";
        public string Name { get; set; }
    }

    public enum PlotType { Extents = 1, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public class PlotSettings : DBObject
    {
        internal bool ModelTypeRaw;
        public PlotSettings(bool modelType) { ModelTypeRaw = modelType; }
        internal override string DxfName => "PLOTSETTINGS";
        public bool ModelType => ModelTypeRaw;
        public string PlotConfigurationName { get; internal set; } = "None";
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public bool PlotCentered { get; internal set; }

        public void CopyFrom(DBObject other)
        {
            if (!(other is PlotSettings p)) throw new ArgumentException("eWrongObjectType");
            PlotConfigurationName = p.PlotConfigurationName; PlotType = p.PlotType;
            UseStandardScale = p.UseStandardScale; StdScaleType = p.StdScaleType; PlotCentered = p.PlotCentered;
        }
    }

    public sealed class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        internal override string DxfName => "LAYOUT";
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    /// <summary>Plotter configurations known to this machine. The stand-in has no plotter devices installed.</summary>
    public sealed class PlotSettingsValidator
    {
        internal static readonly List<string> Devices = new List<string> { "None" };
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>
        /// The media name is ignored in this stub, unlike AutoCAD, which also sets the paper size.
        /// A rejected device throws InvalidOperationException here rather than AutoCAD's runtime
        /// exception.
        /// </summary>
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            if (!Devices.Contains(plotDeviceName, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("eInvalidInput: no plot device named '" + plotDeviceName + "' is configured");
            ps.PlotConfigurationName = plotDeviceName;
        }
        public void SetPlotType(PlotSettings ps, PlotType t) => ps.PlotType = t;
        public void SetUseStandardScale(PlotSettings ps, bool use) => ps.UseStandardScale = use;
        public void SetStdScaleType(PlotSettings ps, StdScaleType t) => ps.StdScaleType = t;
        public void SetPlotCentered(PlotSettings ps, bool c) => ps.PlotCentered = c;
    }

    /// <summary>The host services: the database commands work on.</summary>
    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public sealed class LayoutManager
    {
        private LayoutManager() { }
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new InvalidOperationException("eNoDatabase");
        private static DBDictionary Dict => (DBDictionary)Db.LayoutDictionaryId.Obj;

        public bool LayoutExists(string name) => Dict.Contains(name);

        public ObjectId CreateLayout(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || LayoutExists(newName)) throw new ArgumentException("eInvalidInput");
            var bt = (BlockTable)Db.BlockTableId.Obj;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = bt.AddRaw(new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n });
            return Db.AddLayout(newName, Dict.Count, btr, false);
        }
    }
}
