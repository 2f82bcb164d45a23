using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PelveRio.Tests.Chat
{
    /// Points the per-user data folders (roaming and local app data) at a fresh temp folder before
    /// any test runs, so stores write there and never into the real profile.
    internal static class TestAppData
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "pelverio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        }
    }
}
