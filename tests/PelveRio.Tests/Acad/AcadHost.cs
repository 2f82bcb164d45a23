extern alias acad;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using acad::PelveRio.AcadConnector.Core;
using acad::PelveRio.AcadConnector.Protocol;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PelveRio.Tests.Acad
{
    /// <summary>The AutoCAD tests share one host (documents, Idle, the licence files): none runs beside another test.</summary>
    [Xunit.CollectionDefinition("acad", DisableParallelization = true)]
    public class AcadCollection { }

    /// <summary>Does AutoCAD's part for the tests: a current drawing and an Idle pump.</summary>
    internal static class AcadHost
    {
        public static readonly ToolRegistry Registry;

        static AcadHost()
        {
            var root = Path.Combine(Path.GetTempPath(), "acad-tests-" + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", root);
            // The shared chat and licence stores use the user's data folders: keep them out of the real profile.
            if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null) Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
            if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null) Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            AcadApiBridge.Initialize();
            Registry = new ToolRegistry();
            Registry.DiscoverTools();
        }

        /// <summary>A port nothing listens on right now, so parallel runs on one machine don't collide.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Document NewDrawing()
        {
            AcadApiBridge.Initialize(); // idempotent; a plug-in Terminate unhooks it
            return CadApp.DocumentManager.Add("acad.dwt");
        }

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
