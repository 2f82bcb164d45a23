// Stand-in for Revit's API (RevitAPI): material appearance assets, written from this add-in's calls.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public AssetProperty(string name) { Name = name; }
        public string Name { get; }
        public List<Asset> Connected { get; } = new List<Asset>();
        public Asset GetSingleConnectedAsset() => Connected.FirstOrDefault();
    }

    public class AssetPropertyString : AssetProperty { public AssetPropertyString(string name, string value) : base(name) { Value = value; } public string Value { get; set; } }

    public class Asset : AssetProperty
    {
        public Asset(string name) : base(name) { }
        public List<AssetProperty> Properties { get; } = new List<AssetProperty>();
        public int Size => Properties.Count;
        public AssetProperty this[int i] => Properties[i];
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }
}

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        public Visual.Asset RenderingAsset { get; set; }
        public Visual.Asset GetRenderingAsset() => RenderingAsset;
    }
}
