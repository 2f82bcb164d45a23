/*
 * Copies a script embedded in this assembly into the directory given by PilotConfiguration and
 * returns its path, rewriting the file only when it is missing or its bytes differ from the
 * embedded copy. EnsureInstalled drives the flow: it reads the resource through ReadEmbeddedBytes,
 * compares it with the disk copy through SafeReadAllBytes and BytesEqual, and then replaces the
 * file by way of a temporary file. Each failure is logged and returned as null, so callers must
 * check for null.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace PelveRio.AIConnector.Core
{
    internal static class BridgeInstaller
    {
        private const string EmbeddedResourceName = "PelveRio.AIConnector.Bridge.bridge.js";
        private const string BridgeFileName = "bridge.js";

        /// <summary>
        /// This only builds the path; the file exists once EnsureInstalled has succeeded.
        /// </summary>
        public static string GetBridgePath()
        {
            return Path.Combine(PilotConfiguration.GetConfigDirectory(), BridgeFileName);
        }

        public static string EnsureInstalled()
        {
            try
            {
                string target = GetBridgePath();
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                byte[] embedded = ReadEmbeddedBytes();
                // A missing or empty resource returns null without touching any file on disk.
                if (embedded == null || embedded.Length == 0)
                {
                    PilotLog.Warn("Embedded bridge.js resource not found. Auto-add Claude config will fall back to mcp-remote.");
                    return null;
                }

                if (File.Exists(target))
                {
                    byte[] existing = SafeReadAllBytes(target);
                    // Identical content returns early, so repeated calls leave the file and its
                    // timestamp alone. An existing file that cannot be read counts as different
                    // and is rewritten.
                    if (existing != null && BytesEqual(embedded, existing))
                    {
                        return target;
                    }
                }

                // The content is written to a side file first. The old file is deleted before the
                // move because the two-argument File.Move throws when the target already exists.
                string tmp = target + ".tmp";
                File.WriteAllBytes(tmp, embedded);
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
                PilotLog.Info($"Bridge script extracted to {target}");
                return target;
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"BridgeInstaller.EnsureInstalled failed: {ex.Message}");
                return null;
            }
        }

        private static byte[] ReadEmbeddedBytes()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The exact resource name is tried first; otherwise the first resource whose name ends
            // in .bridge.js, ignoring case, is used.
            string resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => string.Equals(n, EmbeddedResourceName, StringComparison.Ordinal))
                ?? asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(".bridge.js", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null) return null;

            using (Stream s = asm.GetManifestResourceStream(resourceName))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static byte[] SafeReadAllBytes(string path)
        {
            try { return File.ReadAllBytes(path); } catch { return null; }
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
