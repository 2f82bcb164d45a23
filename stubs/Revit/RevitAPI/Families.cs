// Stand-in for Revit's API (RevitAPI): families, types and instances, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;
        public bool IsInPlace { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.All.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
    }

    public enum FamilyInstanceReferenceType { Left = 3, Right, Back = 6, Bottom, Top, WeakReference = 10 }

    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get => Document?.GetElement(TypeId) as FamilySymbol; set => TypeId = value?.Id ?? ElementId.InvalidElementId; }
        public Element Host { get => _host; set { _host = value; OwnerId = value?.Id ?? ElementId.InvalidElementId; } }
        private Element _host;
        public Element SuperComponent { get; set; }
        public MEPModel MEPModel { get; set; }
        public FamilyInstance() { }
        public bool Mirrored { get; set; }
        public ICollection<ElementId> GetSubComponentIds() => Document.All.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();
        /// <summary>
        /// This stub always returns an empty list, whereas Revit returns the instance's references
        /// of the requested type.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType t) => new List<Reference>();
    }

    public class MEPModel { public ConnectorManager ConnectorManager { get; set; } = new ConnectorManager(); }

    public class FamilyParameter
    {
        public FamilyParameter(Definition def, StorageType st, bool isInstance) { Definition = def; StorageType = st; IsInstance = isInstance; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsInstance { get; set; }
        public bool IsShared => Definition is ExternalDefinition;
        public bool IsReadOnly { get; set; }
        public string Formula { get; set; }
        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    }

    public class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();
        public FamilyType(string name) { Name = name; }
        public string Name { get; internal set; }
        public bool HasValue(FamilyParameter p) => Values.ContainsKey(p) && Values[p] != null;
        public string AsString(FamilyParameter p) => Values.TryGetValue(p, out var v) ? v as string : null;
        public int? AsInteger(FamilyParameter p) => Values.TryGetValue(p, out var v) && v is int i ? i : (int?)null;
        public double? AsDouble(FamilyParameter p) => Values.TryGetValue(p, out var v) && v is double d ? d : (double?)null;
        public ElementId AsElementId(FamilyParameter p) => Values.TryGetValue(p, out var v) ? v as ElementId : null;
        public string AsValueString(FamilyParameter p) => Values.TryGetValue(p, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) : null;
    }

    public class FamilyTypeSet : RevitSet<FamilyType> { internal FamilyTypeSet(IEnumerable<FamilyType> items) : base(items) { } }

    public class FamilyParameterSet : RevitSet<FamilyParameter> { internal FamilyParameterSet(IEnumerable<FamilyParameter> items) : base(items) { } }

    public class FamilyManager
    {
        private readonly List<FamilyParameter> _params = new List<FamilyParameter>();
        private readonly List<FamilyType> _types = new List<FamilyType>();
        public FamilyType CurrentType { get; set; }
        public FamilyTypeSet Types => new FamilyTypeSet(_types);
        public FamilyParameterSet Parameters => new FamilyParameterSet(_params);
        public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool isInstance)
        {
            // Every new parameter gets string storage here whatever spec is passed; Revit derives
            // the storage type from the spec.
            var p = new FamilyParameter(new InternalDefinition(name) { DataType = spec, ParameterGroup = group }, StorageType.String, isInstance);
            _params.Add(p); return p;
        }
        public void RemoveParameter(FamilyParameter p) => _params.Remove(p);
        /// <summary>
        /// The old parameter object is swapped for a new one that keeps only storage type and
        /// instance flag, so group, spec, formula and type values keyed by the old object are lost;
        /// in Revit the same parameter is simply renamed.
        /// </summary>
        public void RenameParameter(FamilyParameter p, string name) { var d = new InternalDefinition(name); var n = new FamilyParameter(d, p.StorageType, p.IsInstance); _params[_params.IndexOf(p)] = n; }
        public FamilyType NewType(string name) { var t = new FamilyType(name); _types.Add(t); CurrentType = t; return t; }
        public void RenameCurrentType(string name) { if (CurrentType != null) CurrentType.Name = name; }
        public void DeleteCurrentType() { _types.Remove(CurrentType); CurrentType = _types.FirstOrDefault(); }
        /// <summary>
        /// With no current type the value is silently dropped, and any value type is stored for any
        /// parameter; Revit throws in both cases.
        /// </summary>
        private void Put(FamilyParameter p, object v) { if (CurrentType != null) CurrentType.Values[p] = v; }
        public void Set(FamilyParameter p, string v) => Put(p, v);
        public void Set(FamilyParameter p, int v) => Put(p, v);
        public void Set(FamilyParameter p, double v) => Put(p, v);
        public void Set(FamilyParameter p, ElementId v) => Put(p, v);
        /// <summary>
        /// Any formula text is accepted here, while Revit rejects formulas it cannot parse.
        /// </summary>
        public void SetFormula(FamilyParameter p, string formula) { p.Formula = formula; }
        public void SetValueString(FamilyParameter p, string v) => Put(p, v);
        public void MakeInstance(FamilyParameter p) { p.IsInstance = true; }
        public void MakeType(FamilyParameter p) { p.IsInstance = false; }
    }
}
