using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Reflection helpers over the Dynamo assemblies loaded in this Revit session (DynamoCore,
    /// DynamoRevitDS, RevitServices). Nothing here compiles against Dynamo: a missing type or
    /// member gives null/false, never an exception.
    /// </summary>
    internal static class DynamoReflect
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
        private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;

#if ACAD
        // Dynamo for Civil 3D: DynamoCore and the host's Dynamo application, loaded by Civil 3D.
        private const string HostAsm = "DynamoCivil3D", HostApp = "Dynamo.Applications.DynamoCivil3D", HostModel = "Civil3DDynamoModel", HostViewModel = "Civil3DDynamoViewModel";
#else
        private const string HostAsm = "DynamoRevitDS", HostApp = "Dynamo.Applications.DynamoRevit", HostModel = "RevitDynamoModel", HostViewModel = "RevitDynamoViewModel";
#endif
        private static Assembly? _core;
        private static Assembly? _revit;

        public static Type? DynamoRevitType => _revit?.GetType(HostApp, false);
        public static Type? CommandDataType => _revit?.GetType("Dynamo.Applications.DynamoRevitCommandData", false);
        public static string? DynamoRevitVersion => _revit?.GetName().Version?.ToString();
        public static string? DynamoCoreVersion => _core?.GetName().Version?.ToString();
        public static string? InstallLocation
        {
            get { try { return _core == null ? null : Path.GetDirectoryName(_core.Location); } catch { return null; } }
        }

        /// <summary>True when Dynamo for Revit is loaded in this process.</summary>
        public static bool Ensure()
        {
            if (_core != null && _revit != null) return true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (string.Equals(name, "DynamoCore", StringComparison.OrdinalIgnoreCase)) _core = asm;
                else if (string.Equals(name, HostAsm, StringComparison.OrdinalIgnoreCase)) _revit = asm;
            }
            return _core != null && _revit != null && DynamoRevitType != null;
        }

        /// <summary>The live RevitDynamoModel, or null when Dynamo was never opened.</summary>
        public static object? GetModel() => Ensure() ? GetStatic(DynamoRevitType, HostModel) : null;

        /// <summary>The live view model, or null when Dynamo runs without its window.</summary>
        public static object? GetViewModel() => Ensure() ? GetStatic(DynamoRevitType, HostViewModel) : null;

        public static object? Get(object? target, string member)
        {
            if (target == null || string.IsNullOrEmpty(member)) return null;
            try
            {
                var t = target.GetType();
                var p = t.GetProperty(member, Inst);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target, null);
                return t.GetField(member, Inst)?.GetValue(target);
            }
            catch { return null; }
        }

        public static string? Str(object? target, string member)
        {
            var v = Get(target, member);
            return v?.ToString();
        }

        public static bool? Bool(object? target, string member) => Get(target, member) is bool b ? b : (bool?)null;

        /// <summary>The first max items of an enumerable (an empty list for null or a non-enumerable).</summary>
        public static List<object> Items(object? source, int max = 10000)
        {
            var list = new List<object>();
            if (source is string || !(source is IEnumerable e)) return list;
            try
            {
                foreach (var item in e)
                {
                    if (list.Count >= max) break;
                    if (item != null) list.Add(item);
                }
            }
            catch { /* collection changed while Dynamo was evaluating */ }
            return list;
        }

        /// <summary>Calls the instance method with that name whose parameter count matches.</summary>
        public static object? Call(object? target, string method, params object[] args)
        {
            if (target == null) return null;
            try
            {
                var m = target.GetType().GetMethods(Inst)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == (args?.Length ?? 0));
                return m?.Invoke(target, args);
            }
            catch { return null; }
        }

        public static bool HasStatic(Type? type, string member)
            => type != null && (type.GetProperty(member, Stat) != null || type.GetField(member, Stat) != null);

        public static object? GetStatic(Type? type, string member)
        {
            if (type == null) return null;
            try
            {
                var p = type.GetProperty(member, Stat);
                if (p != null) return p.GetValue(null, null);
                return type.GetField(member, Stat)?.GetValue(null);
            }
            catch { return null; }
        }

        /// <summary>A DynamoModel recordable command type (nested in Dynamo.Models.DynamoModel).</summary>
        public static Type? CommandType(string name)
        {
            if (!Ensure()) return null;
            return _core!.GetType("Dynamo.Models.DynamoModel+" + name, false);
        }

        /// <summary>Builds a command through the constructor with exactly these parameter types.</summary>
        public static object? NewCommand(string name, Type[] signature, object[] args, out string? error)
        {
            error = null;
            var t = CommandType(name);
            if (t == null) { error = "This Dynamo build has no " + name + "."; return null; }
            var ctor = t.GetConstructor(signature);
            if (ctor == null) { error = name + " has no constructor (" + string.Join(", ", signature.Select(s => s.Name)) + ") in this Dynamo build."; return null; }
            try { return ctor.Invoke(args); }
            catch (Exception ex) { error = name + ": " + (ex.InnerException ?? ex).Message; return null; }
        }

        /// <summary>Runs a command through DynamoModel.ExecuteCommand.</summary>
        public static bool ExecuteCommand(object? model, object? command, out string? error)
        {
            error = null;
            if (model == null || command == null) { error = "No Dynamo model or command."; return false; }
            try
            {
                var m = model.GetType().GetMethods(Inst)
                    .FirstOrDefault(x => x.Name == "ExecuteCommand" && x.GetParameters().Length == 1);
                if (m == null) { error = "DynamoModel.ExecuteCommand not found in this Dynamo build."; return false; }
                m.Invoke(model, new[] { command });
                return true;
            }
            catch (Exception ex) { error = (ex.InnerException ?? ex).Message; return false; }
        }

        /// <summary>Title of the Revit document Dynamo is bound to (RevitServices DocumentManager).</summary>
        public static string? GetDynamoDocumentTitle()
        {
            var t = Type.GetType("RevitServices.Persistence.DocumentManager, RevitServices", false);
            return Str(Get(GetStatic(t, "Instance"), "CurrentDBDocument"), "Title");
        }

        /// <summary>Readable text of a Dynamo MirrorData value, collections flattened to [a, b, …].</summary>
        public static string? MirrorText(object? mirrorData)
        {
            if (mirrorData == null) return null;
            if (Bool(mirrorData, "IsNull") == true) return "null";
            if (Bool(mirrorData, "IsCollection") == true)
            {
                var items = Items(Call(mirrorData, "GetElements"), 50);
                return "[" + string.Join(", ", items.Select(MirrorText)) + "]";
            }
            var data = Get(mirrorData, "Data");
            if (data != null) return data.ToString();
            return Get(mirrorData, "StringData")?.ToString() ?? mirrorData.ToString();
        }

        public static string? Truncate(string? text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, max) + "…";
        }
    }
}
