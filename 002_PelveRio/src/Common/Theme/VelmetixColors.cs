using System.Windows.Media;

namespace PelveRio.Common.Theme
{
    /// <summary>VELMETIX palette for windows built in code; the same values as VelmetixTheme.xaml.</summary>
    public static class VelmetixColors
    {
        public static readonly Color Navy = Color.FromRgb(0x02, 0x1E, 0x45);
        public static readonly Color NavyHover = Color.FromRgb(0x0B, 0x2E, 0x5E);
        public static readonly Color NavyPressed = Color.FromRgb(0x01, 0x14, 0x30);
        public static readonly Color OnBrand = Colors.White;
        public static readonly Color Surface = Colors.White;
        public static readonly Color SurfaceBg = Color.FromRgb(0xF5, 0xF7, 0xFA);
        public static readonly Color Border = Color.FromRgb(0xD0, 0xD5, 0xDD);
        public static readonly Color TextPrimary = Color.FromRgb(0x1F, 0x29, 0x37);
        public static readonly Color TextSecondary = Color.FromRgb(0x6B, 0x72, 0x80);
        public static readonly Color Success = Color.FromRgb(0x16, 0xA3, 0x4A);
        public static readonly Color Warning = Color.FromRgb(0xD9, 0x8A, 0x00);
        public static readonly Color Danger = Color.FromRgb(0xDC, 0x26, 0x26);

        public static SolidColorBrush BrandBrush => Frozen(Navy);
        public static SolidColorBrush SuccessBrush => Frozen(Success);
        public static SolidColorBrush DangerBrush => Frozen(Danger);

        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
