// Stand-in for Revit's API (RevitAPI): shared parameters and bindings, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet cats) { Categories = cats; }
        public CategorySet Categories { get; set; } = new CategorySet();
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet cats) : base(cats) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet cats) : base(cats) { } }

    // Binding a definition gives the bound categories' elements (instances or types) the parameter; a shared
    // definition also gets its SharedParameterElement in the document.
    public class BindingMap : IEnumerable
    {
        private readonly List<KeyValuePair<Definition, Binding>> _map = new List<KeyValuePair<Definition, Binding>>();
        private readonly Document _doc;
        internal BindingMap(Document doc) { _doc = doc; }
        public bool Contains(Definition d) => _map.Any(k => k.Key == d || k.Key.Name == d.Name);
        public Binding this[Definition d] => _map.FirstOrDefault(k => k.Key == d || k.Key.Name == d.Name).Value;
        public bool Insert(Definition d, Binding b) { if (Contains(d)) return false; Add(d, b); return true; }
        /// <summary>
        /// The group argument is ignored here. Revit uses it to place the parameter under that
        /// group.
        /// </summary>
        public bool Insert(Definition d, Binding b, ForgeTypeId group) => Insert(d, b);
        // Elements that the new binding still binds keep the parameter and its value; the others lose it.
        public bool ReInsert(Definition d, Binding b) { Drop(d, e => Binds(b, e)); Add(d, b); return true; }
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group) => ReInsert(d, b);
        public bool Remove(Definition d) => Drop(d, e => false);
        private bool Drop(Definition d, Func<Element, bool> keep)
        {
            foreach (var e in _doc.All.Where(e => !keep(e))) e._params.RemoveAll(p => p.Definition.Name == d.Name && p.BuiltIn == BuiltInParameter.INVALID);
            return _map.RemoveAll(k => k.Key == d || k.Key.Name == d.Name) > 0;
        }
        private static bool Binds(Binding b, Element e) => b is ElementBinding eb && e.Category != null && eb.Categories.Contains(e.Category) && (e is ElementType) == (b is TypeBinding);
        private void Add(Definition d, Binding b)
        {
            _map.Add(new KeyValuePair<Definition, Binding>(d, b));
            if (d is ExternalDefinition x && SharedParameterElement.Lookup(_doc, x.GUID) == null)
                _doc.AddElement(new SharedParameterElement { Name = d.Name, Definition = d, GuidValue = x.GUID });
            if (!(b is ElementBinding)) return;
            var type = d.GetDataType().TypeId;
            var st = type.Contains("string") || type.Contains("text") ? StorageType.String : type.Contains("int") || type.Contains("bool") || type.Contains("yesno") ? StorageType.Integer
                : type.Contains("reference") ? StorageType.ElementId : StorageType.Double;
            // Only elements already in the document get the parameter. Elements added later never
            // do, whereas in Revit every element of a bound category has it.
            foreach (var e in _doc.All.Where(e => Binds(b, e)).ToList())
                if (e.get_Parameter(d) == null) e._params.Add(new Parameter(e, d, st));
        }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_map);
        public IEnumerator GetEnumerator() => _map.Select(k => k.Value).GetEnumerator();
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _map; private int _i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> map) { _map = map; }
        public bool MoveNext() => ++_i < _map.Count;
        public void Reset() => _i = -1;
        public Definition Key => _map[_i].Key;
        public object Current => _map[_i].Value;
    }

    public class ParameterElement : Element
    {
        public Definition Definition { get; set; }
        public Definition GetDefinition() => Definition;
    }

    public class GlobalParameter : ParameterElement { }

    public class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; set; }
        public static SharedParameterElement Lookup(Document doc, Guid guid) => doc.All.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }

    // Read from the shared-parameter text file: GROUP lines (id, name) and PARAM lines (guid, name, data type, data
    // category, group id, visible, description, user modifiable).
    public class DefinitionFile
    {
        private static readonly Dictionary<string, ForgeTypeId> Types = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase)
        {
            ["TEXT"] = SpecTypeId.String.Text, ["MULTILINETEXT"] = SpecTypeId.String.MultilineText, ["URL"] = SpecTypeId.String.Url,
            ["INTEGER"] = SpecTypeId.Int.Integer, ["YESNO"] = SpecTypeId.Boolean.YesNo, ["NUMBER"] = SpecTypeId.Number, ["LENGTH"] = SpecTypeId.Length,
            ["AREA"] = SpecTypeId.Area, ["VOLUME"] = SpecTypeId.Volume, ["ANGLE"] = SpecTypeId.Angle, ["CURRENCY"] = SpecTypeId.Currency,
            ["MATERIAL"] = SpecTypeId.Reference.Material, ["IMAGE"] = SpecTypeId.Reference.Image,
        };
        internal DefinitionFile(string filename)
        {
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var f in System.IO.File.ReadAllLines(filename).Select(l => l.Split('\t')))
            {
                if (f[0] == "GROUP" && f.Length > 2) groups[f[1]] = Groups.Create(f[2]);
                else if (f[0] == "PARAM" && f.Length > 6 && groups.TryGetValue(f[5], out var g) && Guid.TryParse(f[1], out var guid))
                    g.Definitions.Add(new ExternalDefinition(f[2], guid)
                    {
                        DataType = Types.TryGetValue(f[3], out var t) ? t : new ForgeTypeId(f[3]),
                    });
            }
        }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public int Size => _items.Count;
        internal DefinitionGroup Create(string name) { var g = new DefinitionGroup(name); _items.Add(g); return g; }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        public DefinitionGroup(string name) { Name = name; Definitions = new Definitions(); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<ExternalDefinition> _items = new List<ExternalDefinition>();
        public int Size => _items.Count;
        internal void Add(ExternalDefinition d) => _items.Add(d);
        public IEnumerator<Definition> GetEnumerator() => _items.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
