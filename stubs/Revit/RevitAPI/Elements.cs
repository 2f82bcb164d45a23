// Stand-in for Revit's API (RevitAPI): element ids, elements, categories, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory bic) { Value = (long)bic; }
        public ElementId(BuiltInParameter bip) { Value = (long)bip; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool EqualsBuiltInCategory(BuiltInCategory bic) => Value == (long)bic;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element : IDisposable
    {
        internal readonly List<Parameter> _params = new List<Parameter>();
        internal readonly Dictionary<Guid, ExtensibleStorage.Entity> _entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        private string _name = "";
        public Element() { }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This is a plain random GUID. Revit's UniqueId has a different, id-based form.
        /// </summary>
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public bool Pinned { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ BoundingBox { get; set; }
        public GeometryElement Geometry { get; set; }
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();
        public ParameterSet Parameters => new ParameterSet(_params);
        public ExternalFileReference ExternalReference { get; set; }
        public ExternalFileReference GetExternalFileReference() => ExternalReference;
        public Dictionary<Reference, GeometryObject> ReferencedGeometry { get; } = new Dictionary<Reference, GeometryObject>();
        public GeometryObject GetGeometryObjectFromReference(Reference r) => ReferencedGeometry.TryGetValue(r, out var g) ? g : null;
        public virtual ElementId GetTypeId() => TypeId;
        public virtual ElementId ChangeTypeId(ElementId typeId) { var old = TypeId; TypeId = typeId; Document?.Log(() => TypeId = old); return typeId; }
        public Parameter LookupParameter(string name) => _params.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter bip) => _params.FirstOrDefault(p => p.BuiltIn == bip && bip != BuiltInParameter.INVALID);
        public Parameter get_Parameter(Guid guid) => _params.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition def) => _params.FirstOrDefault(p => p.Definition == def || (def != null && p.Definition.Name == def.Name));
        /// <summary>
        /// The view is ignored. Revit can return a box specific to that view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        /// <summary>
        /// The options are ignored, so detail level and view settings don't change the geometry as
        /// they do in Revit.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>
        /// The paint flag is ignored. Revit returns paint materials instead when it is true.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
        // Each solid of the geometry is of one material: the material at its place in MaterialIds, the last one
        // taking the solids past the list's end. No paint is kept, so painted areas are 0.
        private IEnumerable<Solid> SolidsOf(ElementId materialId)
        {
            var solids = (Geometry ?? new GeometryElement()).SelectMany(g => g is GeometryInstance gi ? gi.GetInstanceGeometry() : new GeometryElement(new[] { g })).OfType<Solid>();
            int i = MaterialIds.IndexOf(materialId);
            return i < 0 ? Enumerable.Empty<Solid>() : solids.Where((s, k) => Math.Min(k, MaterialIds.Count - 1) == i);
        }
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => usePaintMaterial ? 0 : SolidsOf(materialId).Sum(s => s.Faces.Sum(f => f.Area));
        public double GetMaterialVolume(ElementId materialId) => SolidsOf(materialId).Sum(s => s.Volume);
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document == null ? new List<ElementId>() : Document.All.Where(e => e.OwnerId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
        // The element this one hangs on (host of an instance or opening, element of a tag): deleting that deletes this.
        internal ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) { _entities[entity.Schema.GUID] = entity; }
        public void Dispose() { }

        // A new element with this one's state: own collections, parameters bound to the copy, no id until added.
        internal Element Copy()
        {
            var c = (Element)MemberwiseClone();
            c.Id = ElementId.InvalidElementId; c.UniqueId = Guid.NewGuid().ToString();
            for (var t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                    if (f.FieldType.IsGenericType && f.GetValue(this) is ICollection col) f.SetValue(c, Activator.CreateInstance(f.FieldType, col));
            c._params.Clear();
            foreach (var p in _params) { var n = new Parameter(c, p.Definition, p.StorageType) { BuiltIn = p.BuiltIn, IsReadOnly = p.IsReadOnly, UserModifiable = p.UserModifiable }; n.SetRaw(p.Raw); c._params.Add(n); }
            c.Location = Location is LocationPoint lp ? new LocationPoint(lp.Point) { Rotation = lp.Rotation } : Location is LocationCurve lc ? new LocationCurve(lc.Curve) : Location;
            return c;
        }

        public Parameter AddParameter(string name, StorageType type, object value = null, BuiltInParameter bip = BuiltInParameter.INVALID, bool readOnly = false)
        {
            var p = new Parameter(this, new InternalDefinition(name, bip), type) { BuiltIn = bip, IsReadOnly = readOnly };
            p.SetRaw(value);
            _params.Add(p);
            return p;
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
        /// <summary>
        /// No check is made that the name is free. Revit throws when another type of the same kind
        /// already has it.
        /// </summary>
        public virtual ElementType Duplicate(string name)
        {
            var t = (ElementType)Copy();
            t.Name = name;
            return Document.AddElement(t);
        }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> _builtIn = new Dictionary<BuiltInCategory, Category>();
        public Category() { }
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = "";
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        /// <summary>
        /// Nothing ever fills this map, so every category has no subcategories, unlike Revit.
        /// </summary>
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public bool AllowsBoundParameters { get; set; } = true;
        public bool IsVisibleInUI { get; set; } = true;
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => _styles.TryGetValue(type, out var s) ? s : _styles[type] = new GraphicsStyle { Name = Name, Category = this };

        public static Category GetCategory(Document doc, BuiltInCategory bic) => Of(bic);
        public static bool IsBuiltInCategory(ForgeTypeId typeId) => typeId != null && typeId.TypeId.StartsWith("autodesk.revit.category.");
        public static Category GetCategory(Document doc, ElementId id) => Of((BuiltInCategory)(int)id.Value);

        public static Category Of(BuiltInCategory bic)
        {
            lock (_builtIn)
            {
                if (_builtIn.TryGetValue(bic, out var c)) return c;
                string n = bic.ToString();
                if (n.StartsWith("OST_")) n = n.Substring(4);
                n = System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
                // Names come from the enum name split at case changes, e.g. OST_GenericModel gives
                // "Generic Model". The type is Annotation only for names ending in " Tags" or
                // "Lines". Revit uses its own display names and category types.
                c = new Category { Id = new ElementId(bic), Name = n, CategoryType = n.EndsWith(" Tags") || n.EndsWith("Lines") ? CategoryType.Annotation : CategoryType.Model };
                _builtIn[bic] = c;
                return c;
            }
        }
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> _map = new Dictionary<string, Category>();
        public IEnumerator<Category> GetEnumerator() => _map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Categories : IEnumerable<Category>
    {
        public IEnumerable<Category> All => Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(Category.Of);
        public Category get_Item(BuiltInCategory bic) => Category.Of(bic);
        public IEnumerator<Category> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : RevitSet<Category> { }

    public class ElementSet : RevitSet<Element> { }

    public class Level : Element
    {
        public double Elevation { get; set; }
        public static Level Create(Document doc, double elevation) { var l = new Level { Elevation = elevation, Category = Category.Of(BuiltInCategory.OST_Levels), Name = "Level " + (doc.All.OfType<Level>().Count() + 1) }; doc.AddElement(l); return l; }
    }

    public class Material : Element
    {
        public string MaterialClass { get; set; } = "";
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class GraphicsStyle : Element
    {
    }

    public enum GraphicsStyleType { Projection, Cut }

    public class ProjectInfo : Element
    {
        private string P(BuiltInParameter b) => get_Parameter(b)?.AsString() ?? "";
        private void S(BuiltInParameter b, string v) { (get_Parameter(b) ?? AddParameter(b.ToString(), StorageType.String, null, b)).Set(v); }
        public string Name { get => P(BuiltInParameter.PROJECT_NAME); set => S(BuiltInParameter.PROJECT_NAME, value); }
        public string Number { get => P(BuiltInParameter.PROJECT_NUMBER); set => S(BuiltInParameter.PROJECT_NUMBER, value); }
        public string ClientName { get => P(BuiltInParameter.CLIENT_NAME); set => S(BuiltInParameter.CLIENT_NAME, value); }
        public string Address { get => P(BuiltInParameter.PROJECT_ADDRESS); set => S(BuiltInParameter.PROJECT_ADDRESS, value); }
        public string Author { get => P(BuiltInParameter.PROJECT_AUTHOR); set => S(BuiltInParameter.PROJECT_AUTHOR, value); }
        public string BuildingName { get => P(BuiltInParameter.PROJECT_BUILDING_NAME); set => S(BuiltInParameter.PROJECT_BUILDING_NAME, value); }
        public string IssueDate { get => P(BuiltInParameter.PROJECT_ISSUE_DATE); set => S(BuiltInParameter.PROJECT_ISSUE_DATE, value); }
        public string Status { get => P(BuiltInParameter.PROJECT_STATUS); set => S(BuiltInParameter.PROJECT_STATUS, value); }
        public string OrganizationName { get => P(BuiltInParameter.PROJECT_ORGANIZATION_NAME); set => S(BuiltInParameter.PROJECT_ORGANIZATION_NAME, value); }
        public string OrganizationDescription { get => P(BuiltInParameter.PROJECT_ORGANIZATION_DESCRIPTION); set => S(BuiltInParameter.PROJECT_ORGANIZATION_DESCRIPTION, value); }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is WorksetId o && Equals(o);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
}
