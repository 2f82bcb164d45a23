// Does AutoCAD's part for the plug-in and no more: opens a drawing, loads the plug-in (as NETLOAD
// does), calls its IExtensionApplication.Initialize, runs a command and pumps Idle.
// Usage: acad-host [plugin.dll] [COMMAND] [seconds]
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

var dll = args.Length > 0 && args[0].Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "PelveRio.AcadConnector.dll");
var command = args.Length > 1 ? args[1] : "VELMETIX_CADSTATUS";
var seconds = args.Length > 2 ? int.Parse(args[2]) : 60;

var doc = CadApp.DocumentManager.Add("acad.dwt");
var plugin = Assembly.LoadFrom(dll);
Type[] types;
try { types = plugin.GetTypes(); }
catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }

// Types whose UI assemblies are absent (WPF under Mono) are skipped.
bool IsApp(Type t) { try { return typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract; } catch { return false; } }
var app = types.First(IsApp);
var instance = (IExtensionApplication)Activator.CreateInstance(app)!;
instance.Initialize();

var method = app.GetMethods().FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName == command))
             ?? throw new ArgumentException("No command " + command);
method.Invoke(method.IsStatic ? null : instance, null);
Console.Write(doc.Editor.Text.ToString());

var until = DateTime.UtcNow.AddSeconds(seconds);
while (DateTime.UtcNow < until) { CadApp.RaiseIdle(); Thread.Sleep(20); }
instance.Terminate();
