using Autodesk.Revit.DB;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Renderers
{
    /// <summary>Draws a link's preview grid into a view; runs inside the caller's transaction.</summary>
    public interface IViewRenderer
    {
        void Render(Document doc, View view, BridgeLink link, PreviewData data);
    }
}
