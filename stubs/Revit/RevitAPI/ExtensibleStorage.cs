// Stand-in for Revit's API (RevitAPI): extensible storage held in memory, written from this add-in's calls.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(Schema s, string name, Type valueType, Type containerKey) { Schema = s; FieldName = name; ValueType = valueType; KeyType = containerKey; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
    }

    public class FieldBuilder
    {
        internal readonly string Name; internal readonly Type Type;
        internal FieldBuilder(string name, Type t) { Name = name; Type = t; }
        public FieldBuilder SetDocumentation(string doc) => this;
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid; private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _name = ""; private string _vendor = ""; private AccessLevel _read, _write;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string n) { _name = n; return this; }
        public SchemaBuilder SetVendorId(string v) { _vendor = v; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) { _read = a; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) { _write = a; return this; }
        public SchemaBuilder SetDocumentation(string d) => this;
        public FieldBuilder AddSimpleField(string name, Type t) { var f = new FieldBuilder(name, t); _fields.Add(f); return f; }
        public Schema Finish()
        {
            var s = new Schema(_guid, _name, _vendor) { ReadAccessLevel = _read, WriteAccessLevel = _write };
            foreach (var f in _fields) s.Fields.Add(new Field(s, f.Name, f.Type, null));
            lock (Schema.All) Schema.All[_guid] = s;
            return s;
        }
    }

    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid g, string name, string vendor) { GUID = g; SchemaName = name; VendorId = vendor; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        public bool IsValidObject => true;
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => Fields.ToList();
        public static Schema Lookup(Guid g) { lock (All) return All.TryGetValue(g, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (All) return All.Values.ToList(); }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema s) { Schema = s; }
        public Entity(Guid g) { Schema = Schema.Lookup(g); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;
        public T Get<T>(string field) => _values.TryGetValue(field, out var v) && v is T t ? t : default;
        public T Get<T>(Field field) => Get<T>(field.FieldName);
        public T Get<T>(string field, ForgeTypeId unit) => Get<T>(field);
        public T Get<T>(Field field, ForgeTypeId unit) => Get<T>(field.FieldName);
        public void Set<T>(string field, T value) { _values[field] = value; }
        public void Set<T>(Field field, T value) { _values[field.FieldName] = value; }
        public void Set<T>(string field, T value, ForgeTypeId unit) { _values[field] = value; }
        public void Set<T>(Field field, T value, ForgeTypeId unit) { _values[field.FieldName] = value; }
        public void Clear(string field) => _values.Remove(field);
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document doc) { var d = new DataStorage(); doc.AddElement(d); return d; }
    }
}
