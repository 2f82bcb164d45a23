/*
 * Converts source paths between absolute form and a form relative to the Revit model's folder,
 * which ModelDirectory supplies; a stored relative path then resolves against wherever that folder
 * currently is.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;

namespace PelveRio.SheetBridge.Persistence
{
    internal static class RelativePathUtil
    {
        /// <summary>
        /// Returns null whenever no relative form is possible: blank input, a different URI scheme
        /// or host, or a result that is empty or still rooted; an already relative input comes back
        /// as given. Example: base C:\Proj with file C:\Proj\Data\a.xlsx gives Data\a.xlsx.
        /// </summary>
        public static string MakeRelative(string baseDir, string fullPath)
        {
            if (string.IsNullOrWhiteSpace(baseDir) || string.IsNullOrWhiteSpace(fullPath)) return null;
            try
            {
                if (!Path.IsPathRooted(fullPath)) return fullPath;

                // The trailing separator makes the base URI a folder; without it, MakeRelativeUri
                // would treat the last folder name as a file and produce paths one level off.
                var appended = AppendSeparator(Path.GetFullPath(baseDir));
                var baseUri = new Uri(appended);
                var targetUri = new Uri(Path.GetFullPath(fullPath));

                if (!string.Equals(baseUri.Scheme, targetUri.Scheme, StringComparison.OrdinalIgnoreCase))
                    return null;

                if (!string.Equals(baseUri.Host, targetUri.Host, StringComparison.OrdinalIgnoreCase))
                    return null;

                // Unescaping turns sequences such as %20 back into real characters before the URI
                // slashes become platform separators.
                var rel = Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString());
                rel = rel.Replace('/', Path.DirectorySeparatorChar);

                if (string.IsNullOrEmpty(rel)) return null;
                if (Path.IsPathRooted(rel)) return null;
                return rel;
            }
            catch { return null; }
        }

        public static string Resolve(string baseDir, string storedPath)
        {
            // Blank, rooted or unresolvable paths come back unchanged, never as null.
            if (string.IsNullOrWhiteSpace(storedPath)) return storedPath;
            try
            {
                if (Path.IsPathRooted(storedPath)) return storedPath;
                if (string.IsNullOrWhiteSpace(baseDir)) return storedPath;
                return Path.GetFullPath(Path.Combine(baseDir, storedPath));
            }
            catch { return storedPath; }
        }

        public static string ModelDirectory(Document doc)
        {
            try
            {
                var path = doc?.PathName;
                if (string.IsNullOrWhiteSpace(path)) return null;
                if (!Path.IsPathRooted(path)) return null; // workspace/cloud-relative — no stable dir
                return Path.GetDirectoryName(path);
            }
            catch { return null; }
        }

        private static string AppendSeparator(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return dir;
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? dir
                : dir + Path.DirectorySeparatorChar;
        }
    }
}
