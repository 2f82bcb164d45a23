using System;
using System.IO;
using Newtonsoft.Json;
using PelveRio.AIConnector.Protocol;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Writes tools-cache.json beside config.json: the JSON array of tool descriptors that
    /// tools/list answers, so the bridge can show the tool list while Revit's server is not up yet.
    /// </summary>
    internal static class ToolsCacheWriter
    {
        public const string FileName = "tools-cache.json";

        public static string CachePath => Path.Combine(PilotConfiguration.GetConfigDirectory(), FileName);

        public static void WriteCache(ToolRegistry registry)
        {
            try
            {
                var json = JsonConvert.SerializeObject(registry.GetEnabledToolDescriptors(), Formatting.Indented);
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                var tmp = CachePath + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(tmp, CachePath);
                PilotLog.Debug("Tools cache written: " + CachePath);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("Tools cache not written: " + ex.Message);
            }
        }
    }
}
