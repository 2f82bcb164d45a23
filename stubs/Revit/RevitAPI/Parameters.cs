// Stand-in for Revit's API (RevitAPI): parameters and definitions, written from this add-in's calls.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId o && Equals(o);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId();
        public ForgeTypeId ParameterGroup { get; set; } = new ForgeTypeId();
        public virtual ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => ParameterGroup;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter bip = BuiltInParameter.INVALID) : base(name) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public ForgeTypeId GetParameterTypeId() => new ForgeTypeId(BuiltInParameter == BuiltInParameter.INVALID ? "" : "autodesk.revit.parameter:" + BuiltInParameter);
        public void SetGroupTypeId(ForgeTypeId group) { ParameterGroup = group; }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
    }

    public class Parameter
    {
        private object _value;
        public Parameter(Element element, Definition definition, StorageType storageType) { Element = element; Definition = definition; StorageType = storageType; }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public BuiltInParameter BuiltIn { get; set; } = BuiltInParameter.INVALID;
        public bool IsReadOnly { get; set; }
        public bool UserModifiable { get; set; } = true;
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId(BuiltIn) : (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        public bool HasValue => _value != null;
        internal object Raw => _value;
        internal void SetRaw(object v) { _value = v; }

        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0.0;
        public ForgeTypeId GetUnitTypeId() => UnitUtils.IsMeasurableSpec(Definition.GetDataType()) ? Element.Document.GetUnits().GetFormatOptions(Definition.GetDataType()).GetUnitTypeId() : throw new InvalidOperationException("The parameter has no unit.");
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Doubles are shown with up to three decimals, with no unit conversion or symbol, unlike
        /// Revit, which formats them by the document's units.
        /// </summary>
        public string AsValueString() => _value switch
        {
            null => null,
            double d => d.ToString("0.###", CultureInfo.CurrentCulture),
            ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => Convert.ToString(_value, CultureInfo.CurrentCulture),
        };

        private bool Put(object v, StorageType st)
        {
            if (IsReadOnly || StorageType != st) return false;
            var old = _value; _value = v;
            Element?.Document?.Log(() => _value = old);
            return true;
        }
        public bool Set(string value) => Put(value, StorageType.String);
        public bool Set(int value) => Put(value, StorageType.Integer);
        public bool Set(double value) => Put(value, StorageType.Double);
        public bool Set(ElementId value) => Put(value, StorageType.ElementId);
        public bool SetValueString(string text)
        {
            switch (StorageType)
            {
                // Only a bare number in the current culture parses here, unlike Revit, which reads
                // the text in display units and accepts a unit symbol.
                case StorageType.Double: return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) && Set(d);
                case StorageType.Integer: return int.TryParse(text, out var i) && Set(i);
                case StorageType.String: return Set(text);
                default: return false;
            }
        }
    }

    public class ParameterSet : RevitSet<Parameter> { internal ParameterSet(IEnumerable<Parameter> items) : base(items) { } }

    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; set; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
        public ForgeTypeId SymbolTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetSymbolTypeId() => SymbolTypeId;
    }
}
