using System;
using System.IO;
using PelveRio.Core.Infrastructure;
using Xunit;

namespace PelveRio.Tests.App
{
    [Collection("Pilot")]
    public class AppDataTests
    {
        [Fact]
        public void LegacyFileMovesIntoFeatureFolderOnce()
        {
            string tag = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string legacy = VelmetixAppData.LegacyRoaming(tag + ".json");
            string target = Path.Combine(VelmetixAppData.RoamingDir(tag), "settings.json");
            try
            {
                File.WriteAllText(legacy, "old");
                VelmetixAppData.MigrateFile(legacy, target);
                Assert.False(File.Exists(legacy));
                Assert.Equal("old", File.ReadAllText(target));

                // A later legacy copy never overwrites the migrated file.
                File.WriteAllText(legacy, "stale");
                VelmetixAppData.MigrateFile(legacy, target);
                Assert.Equal("old", File.ReadAllText(target));
            }
            finally
            {
                File.Delete(legacy);
                Directory.Delete(Path.GetDirectoryName(target), true);
            }
        }

        [Fact]
        public void PrefsRoundTrip()
        {
            string name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var prefs = VelmetixPrefs.Load(name);
            Assert.Equal(7, prefs.GetInt("Action", 7));
            prefs.Set("Action", 2);
            prefs.Set("Cat", 123456789012L);
            prefs.Set("Type", "Basic Wall");
            prefs.Set("Preview", true);
            prefs.Save();

            var again = VelmetixPrefs.Load(name);
            try
            {
                Assert.Equal(2, again.GetInt("Action", 0));
                Assert.Equal(123456789012L, again.GetLong("Cat", 0));
                Assert.Equal("Basic Wall", again.GetString("Type", null));
                Assert.True(again.GetBool("Preview", false));
            }
            finally
            {
                File.Delete(Path.Combine(VelmetixAppData.RoamingDir("Prefs"), name + ".json"));
            }
        }
    }
}
