using System;
using System.IO;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// <summary>
    /// The tool list the host sees: the last live list from upstream (or, before one arrives, the
    /// connector's tools-cache.json), plus the bridge's own instances tool.
    /// </summary>
    public sealed class ToolCatalog
    {
        private readonly ConnectorProfile _profile;
        private readonly BridgeLog _log;
        private volatile JsonValue _cached;
        private bool? _licensed;
        private readonly object _gate = new object();

        public ToolCatalog(ConnectorProfile profile, BridgeLog log)
        {
            _profile = profile;
            _log = log;
            _cached = LoadCache(profile.ToolsCachePath, log);
        }

        /// <summary>The tool answered by the bridge itself, never forwarded.</summary>
        public string BridgeToolName { get { return _profile.InstancesToolName; } }

        /// <summary>
        /// Null until a live list arrives. An unlicensed connector lists no tools, so an empty live
        /// list means false.
        /// </summary>
        public bool? UpstreamLicensed { get { lock (_gate) return _licensed; } }

        /// <summary>Always an array, possibly empty.</summary>
        public JsonValue Cached { get { return _cached; } }

        public void NoteLiveList(JsonValue arr)
        {
            if (arr == null || !arr.IsArray) return;
            lock (_gate) _licensed = arr.Count > 0;
            if (arr.Count > 0) _cached = arr;
        }

        /// <summary>A new array: the given tools, then the bridge's own. The given array is not changed.</summary>
        public JsonValue WithBridgeTools(JsonValue arr)
        {
            JsonValue list = JsonValue.NewArray();
            if (arr != null)
                foreach (JsonValue tool in arr.Items) list.Add(tool);
            JsonValue schema = JsonValue.NewObject();
            schema["type"] = JsonValue.Str("object");
            schema["properties"] = JsonValue.NewObject();
            JsonValue own = JsonValue.NewObject();
            own["name"] = JsonValue.Str(_profile.InstancesToolName);
            own["description"] = JsonValue.Str(_profile.InstancesToolDescription);
            own["inputSchema"] = schema;
            list.Add(own);
            return list;
        }

        /// <summary>The connector writes either a bare array or a tools/list result ({"tools":[...]}).</summary>
        private static JsonValue LoadCache(string path, BridgeLog log)
        {
            try
            {
                JsonValue v;
                if (File.Exists(path) && JsonValue.TryParse(File.ReadAllText(path), out v))
                {
                    if (v.IsArray) return v;
                    if (v["tools"].IsArray) return v["tools"];
                }
            }
            catch (Exception ex)
            {
                log.Debug("tools cache unreadable: " + ex.Message);
            }
            return JsonValue.NewArray();
        }
    }
}
