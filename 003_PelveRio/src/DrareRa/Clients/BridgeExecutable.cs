using System;
using System.Collections.Generic;
using System.IO;

namespace DrareRa.Clients;

/// <summary>Finds the installed drarera-bridge.exe that client configs point at.</summary>
public static class BridgeExecutable
{
    public const string FileName = "drarera-bridge.exe";

    /// <summary>The first candidate folder holding the bridge, as a full path; null when none does.</summary>
    public static string ResolveForConfig()
    {
        foreach (var dir in Candidates())
        {
            var path = Path.Combine(dir, FileName);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// The folders searched, in order: beside this library (the add-in's folder), then the
    /// VELMETIX Tools folders under Program Files.
    /// </summary>
    public static IEnumerable<string> Candidates()
    {
        var dirs = new List<string>();
        var here = Path.GetDirectoryName(typeof(BridgeExecutable).Assembly.Location);
        if (!string.IsNullOrEmpty(here)) dirs.Add(here);
        foreach (var variable in new[] { "ProgramFiles", "ProgramW6432", "ProgramFiles(x86)" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(root)) continue;
            var dir = Path.Combine(root, "VELMETIX Tools");
            if (!dirs.Contains(dir)) dirs.Add(dir);
        }
        return dirs;
    }
}
