using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector.Core;
using PelveRio.AcadConnector.Protocol;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PelveRio.Tests.Acad
{
    /// <summary>Does AutoCAD's part for the tests: a current drawing and an Idle pump.</summary>
    internal static class AcadHost
    {
        public static readonly ToolRegistry Registry;

        static AcadHost()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Path.GetTempPath(), "acad-tests-" + Process.GetCurrentProcess().Id));
            AcadApiBridge.Initialize();
            Registry = new ToolRegistry();
            Registry.DiscoverTools();
        }

        public static Document NewDrawing() => CadApp.DocumentManager.Add("acad.dwt");

        /// <summary>Calls a tool the way the listener does and pumps Idle until it answers.</summary>
        public static JObject Call(string tool, object args)
        {
            AcadApiBridge.Initialize(); // idempotent; a plug-in Terminate unhooks it
            var task = Registry.InvokeAsync(tool, JObject.FromObject(args));
            var sw = Stopwatch.StartNew();
            while (!task.IsCompleted && sw.ElapsedMilliseconds < 10000) { CadApp.RaiseIdle(); Thread.Sleep(1); }
            return JObject.FromObject(task.GetAwaiter().GetResult()!);
        }
    }
}
