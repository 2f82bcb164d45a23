using System.Windows.Media;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// Vector icons of the quick prompts, keyed by their emoji. The icon art is not in the
    /// repository, so every key gets the same blank placeholder square.
    /// </summary>
    internal static class VelmetixIconRegistry
    {
        private static readonly Geometry Placeholder = CreatePlaceholder();

        public static Geometry GetGeometryOrDefault(string key) => Placeholder;

        private static Geometry CreatePlaceholder()
        {
            var g = new RectangleGeometry(new System.Windows.Rect(0, 0, 16, 16), 3, 3);
            g.Freeze();
            return g;
        }
    }
}
