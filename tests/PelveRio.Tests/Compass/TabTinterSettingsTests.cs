using System;
using System.IO;
using Newtonsoft.Json;
using PelveRio.TabTinter.Persistence;
using Xunit;

namespace PelveRio.Tests.Compass
{
    /// <summary>
    /// Tab Tinter's saved settings. (Colours, palette slots and the tab painting use WPF types,
    /// which do not run under Mono.)
    /// </summary>
    public class TabTinterSettingsTests
    {
        [Fact]
        public void Settings_save_modes_and_pins_and_read_old_names()
        {
            var s = TabTinterSettingsStore.Current;
            s.ProjectMode = TintMode.Underline;
            s.ManualColors["c:\\jobs\\a.rvt"] = "#112233";
            TabTinterSettingsStore.Save();

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelveRio", "TabTinter", "settings.json");
            var back = JsonConvert.DeserializeObject<TabTinterSettings>(File.ReadAllText(file));
            Assert.Equal(TintMode.Underline, back.ProjectMode);
            Assert.Equal("#112233", back.ManualColors["c:\\jobs\\a.rvt"]);
            Assert.Equal(TintMode.Border, JsonConvert.DeserializeObject<TabTinterSettings>("{\"Mode\":1}").ProjectMode);
        }
    }
}
