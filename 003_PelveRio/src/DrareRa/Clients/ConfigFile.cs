using System.IO;
using System.Text;

namespace DrareRa.Clients;

/// <summary>Reads and replaces client config files.</summary>
public static class ConfigFile
{
    /// <summary>The file's text; a missing file reads as "".</summary>
    public static string Read(string path)
    {
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// Writes to a temporary file beside the target, then moves it into place, so a crash never
    /// leaves half a config. An existing file is kept as "&lt;path&gt;.bak", whose path is returned;
    /// null when there was no file before.
    /// </summary>
    public static string WriteAtomic(string path, string text)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (!File.Exists(path))
        {
            File.Move(tmp, path);
            return null;
        }
        string backup = path + ".bak";
        File.Replace(tmp, path, backup);
        return backup;
    }
}
