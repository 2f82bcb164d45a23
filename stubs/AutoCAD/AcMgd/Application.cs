// Stand-in for AutoCAD's UI-side Application class (AcMgd.dll); it forwards to the core application services.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
        public static void ShowModelessWindow(System.Windows.Window window) => Core.Application.ShowModelessWindow(window);
    }
}
