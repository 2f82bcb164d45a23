// Stand-in for Revit's API (RevitAPI): material appearance assets, written from this add-in's calls.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public List<Asset> Connected { get; } = new List<Asset>();
        public Asset GetSingleConnectedAsset() => Connected.FirstOrDefault();
    }

    /// <summary>
    /// Value can be set here at any time; Revit throws unless the asset is being edited in an
    /// AppearanceAssetEditScope.
    /// </summary>
    public class AssetPropertyString : AssetProperty { public string Value { get; set; } }

    public class Asset : AssetProperty
    {
        public List<AssetProperty> Properties { get; } = new List<AssetProperty>();
        public int Size => Properties.Count;
        public AssetProperty this[int i] => Properties[i];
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
