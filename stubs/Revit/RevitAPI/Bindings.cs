// Stand-in for Revit's API (RevitAPI): shared parameters and bindings, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding() { }
        protected ElementBinding(CategorySet cats) { Categories = cats; }
        public CategorySet Categories { get; set; } = new CategorySet();
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding() { } public InstanceBinding(CategorySet cats) : base(cats) { } }
    public class TypeBinding : ElementBinding { public TypeBinding() { } public TypeBinding(CategorySet cats) : base(cats) { } }

    public class BindingMap : IEnumerable
    {
        private readonly List<KeyValuePair<Definition, Binding>> _map = new List<KeyValuePair<Definition, Binding>>();
        public int Size => _map.Count;
        public bool IsEmpty => _map.Count == 0;
        public bool Contains(Definition d) => _map.Any(k => k.Key == d || k.Key.Name == d.Name);
        public Binding this[Definition d] => _map.FirstOrDefault(k => k.Key == d || k.Key.Name == d.Name).Value;
        public bool Insert(Definition d, Binding b) { if (Contains(d)) return false; _map.Add(new KeyValuePair<Definition, Binding>(d, b)); return true; }
        public bool Insert(Definition d, Binding b, ForgeTypeId group) => Insert(d, b);
        public bool ReInsert(Definition d, Binding b) { Remove(d); _map.Add(new KeyValuePair<Definition, Binding>(d, b)); return true; }
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group) => ReInsert(d, b);
        public bool Remove(Definition d) => _map.RemoveAll(k => k.Key == d || k.Key.Name == d.Name) > 0;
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

    public class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; set; }
        public static SharedParameterElement Lookup(Document doc, Guid guid) => doc.All.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }

    public class DefinitionFile
    {
        public DefinitionFile(string filename)
        {
            Filename = filename;
            if (!System.IO.File.Exists(filename)) return;
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in System.IO.File.ReadAllLines(filename))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3) groups[f[1]] = Groups.get_Item(f[2]) ?? Groups.Create(f[2]);
                else if (f[0] == "PARAM" && f.Length >= 6 && groups.TryGetValue(f[5], out var g) && Guid.TryParse(f[1], out var guid))
                    g.Definitions.Create(new ExternalDefinitionCreationOptions(f[2], new ForgeTypeId(f[3]))
                    { GUID = guid, Visible = f.Length <= 6 || f[6] != "0", Description = f.Length > 7 ? f[7] : "", UserModifiable = f.Length <= 8 || f[8] != "0" });
            }
        }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public int Size => _items.Count;
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup(name); _items.Add(g); return g; }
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
        public bool Contains(Definition d) => _items.Contains(d);
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            var d = new ExternalDefinition(o.Name, o.GUID ?? Guid.NewGuid()) { DataType = o.Type, Description = o.Description, Visible = o.Visible, UserModifiable = o.UserModifiable };
            _items.Add(d); return d;
        }
        public IEnumerator<Definition> GetEnumerator() => _items.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid? GUID { get; set; }
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }
}
