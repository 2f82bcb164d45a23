using System.Windows.Media;

namespace PelveRio.TabTinter.Core
{
    /// The built-in tab palette and the hash fallback that maps a document key to one of its slots.
    internal static class TabPaletteEngine
    {
        public static readonly Color[] DefaultPalette =
        {
            Color.FromRgb(45, 108, 223),  Color.FromRgb(16, 134, 110),  Color.FromRgb(232, 130, 38),
            Color.FromRgb(192, 76, 51),   Color.FromRgb(124, 77, 197),  Color.FromRgb(0, 150, 199),
            Color.FromRgb(199, 56, 122),  Color.FromRgb(110, 140, 30),  Color.FromRgb(214, 170, 20),
            Color.FromRgb(90, 105, 125),
        };

        /// <summary>
        /// Slot for a key when no stored slot can be had: FNV-1a of the key (the same in every
        /// process, unlike string.GetHashCode), shifted by seed, over the palette length.
        /// </summary>
        public static int PickSlotByHash(string key, int seed)
        {
            uint h = 2166136261;
            foreach (char c in key ?? "")
            {
                h ^= c;
                h *= 16777619;
            }
            int n = DefaultPalette.Length;
            return (int)((h % (uint)n + (uint)(seed % n + n)) % (uint)n);
        }
    }
}
