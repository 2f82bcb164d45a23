// Stand-in for AutoCAD's dockable palette window (AcMgd.dll): records its settings and the visuals added to it.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 32 }

    [Flags]
    public enum DockSides { Left = 0x1000, Right = 0x2000 }

    public class PaletteSet
    {
        public PaletteSet(string name, Guid toolId) { Name = name; }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public bool Visible { get; set; }
        public List<KeyValuePair<string, System.Windows.Media.Visual>> Palettes { get; } = new List<KeyValuePair<string, System.Windows.Media.Visual>>();
        public void AddVisual(string name, System.Windows.Media.Visual control) => Palettes.Add(new KeyValuePair<string, System.Windows.Media.Visual>(name, control));
    }
}
