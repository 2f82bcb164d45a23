/*
 * Writes the tool array as indented JSON to a temporary file beside the cache path, then swaps it
 * in for the cache; any failure is logged as a warning, not thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>Writes the tool catalogue where the bridge reads it while AutoCAD is closed.</summary>
    internal static class CadToolsCacheWriter
    {
        public static void WriteCache(JArray tools)
        {
            try
            {
                var path = DrareRa.Profiles.ConnectorProfile.Cad.ToolsCachePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The old cache is deleted only after the new text is fully written to the .tmp
                // file.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, tools.ToString(Formatting.Indented));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { PocLog.Warn("Tools cache not written: " + ex.Message); }
        }
    }
}
