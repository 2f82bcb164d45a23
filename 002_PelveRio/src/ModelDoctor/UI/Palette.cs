using System.Windows.Media;

namespace PelveRio.ModelDoctor.UI
{
    // Shared brushes for Model Doctor's UI (status colors; keep this set small).
    internal static class Palette
    {
        /// <summary>
        /// Every palette brush is built once and frozen, so the shared static instances may be used
        /// from any thread and cannot be changed by a binding.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze(); // immutable + thread-safe, shareable across all UI
            return brush;
        }

        public static readonly Brush Brand = Frozen(0x02, 0x1E, 0x45);         // Cleanup rows (navy)
        public static readonly Brush BrandSoft = Frozen(0xE6, 0xEB, 0xF3);     // Cleanup badge bg
        /// <summary>
        /// Also the score colour below 50 and the error-row colour, so changing it changes all
        /// three.
        /// </summary>
        public static readonly Brush Danger = Frozen(220, 38, 38);     // Critical / score <50
        public static readonly Brush DangerTint = Frozen(254, 226, 226);
        public static readonly Brush Warning = Frozen(232, 160, 0);    // Warning (dot color)
        /// <summary>
        /// Darker than Warning so the badge text stays readable on WarningTint.
        /// </summary>
        public static readonly Brush WarningText = Frozen(180, 122, 0); // Warning badge text — readable on the pale tint
        public static readonly Brush WarningTint = Frozen(252, 243, 218);
        public static readonly Brush Success = Frozen(22, 163, 74);    // clean / score >=80
        public static readonly Brush SuccessTint = Frozen(220, 252, 231);
        /// <summary>
        /// Shared by unsupported rows, Info rows, the idle score and an unchanged delta.
        /// </summary>
        public static readonly Brush Muted = Frozen(107, 114, 128);    // n/a + Info rows
        public static readonly Brush SurfaceMuted = Frozen(242, 244, 247); // neutral "Info" badge bg
    }
}
