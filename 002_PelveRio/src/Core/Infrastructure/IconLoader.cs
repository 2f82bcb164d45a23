using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Loads the ribbon and window icons embedded in this assembly as "PelveRio.Icons.&lt;file&gt;".
    /// The icon art is not in the repository: a missing icon is the blank placeholder Icons/blank.png.
    /// </summary>
    internal static class IconLoader
    {
        private const string Placeholder = "PelveRio.Icons.blank.png";

        public static ImageSource LoadPngFromResource(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream(resourceName) ?? asm.GetManifestResourceStream(Placeholder))
            {
                if (stream == null) return null;
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = stream;
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }

        /// <summary>Finds the embedded icon whose resource name ends with the file name.</summary>
        public static ImageSource LoadPngByFileName(string fileName)
        {
            var name = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            return LoadPngFromResource(name ?? Placeholder);
        }
    }
}
