// Stand-in for Revit's API (RevitAPI): extensible storage held in memory, written from this add-in's calls.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Application = 2 }

    public class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public Type ValueType { get; }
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
        private string _name = ""; private AccessLevel _write;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string n) { _name = n; return this; }
        public SchemaBuilder SetVendorId(string v) => this;
        /// <summary>
        /// The read access level is dropped here, while Revit keeps it on the finished schema and
        /// enforces it when entities are read.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) { _write = a; return this; }
        public SchemaBuilder SetDocumentation(string d) => this;
        public FieldBuilder AddSimpleField(string name, Type t) { var f = new FieldBuilder(name, t); _fields.Add(f); return f; }
        public Schema Finish()
        {
            var s = new Schema(_guid, _name) { WriteAccessLevel = _write };
            foreach (var f in _fields) s.Fields.Add(new Field(f.Name, f.Type));
            lock (Schema.All) Schema.All[_guid] = s;
            return s;
        }
    }

    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid g, string name) { GUID = g; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public AccessLevel WriteAccessLevel { get; internal set; }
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
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// A field name with no stored value, or a value of another type, gives default here; Revit
        /// throws for a field the schema does not define.
        /// </summary>
        public T Get<T>(string field) => _values.TryGetValue(field, out var v) && v is T t ? t : default;
        public T Get<T>(Field field) => Get<T>(field.FieldName);
        public void Set<T>(Field field, T value) { _values[field.FieldName] = value; }
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document doc) { var d = new DataStorage(); doc.AddElement(d); return d; }
    }
}
