// Stand-in for AutoCAD's UI-side Application class (AcMgd.dll); it forwards to the core application services.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }
}
