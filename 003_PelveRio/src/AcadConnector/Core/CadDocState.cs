namespace PelveRio.AcadConnector.Core
{
    /// <summary>Name of the drawing this window has active, read by the listener's health answer from any thread.</summary>
    internal static class CadDocState
    {
        private static volatile string? _title;
        public static bool HasDocument => !string.IsNullOrEmpty(_title);
        public static string? Title => _title;
        public static void SetActive(string name) => _title = name;
        public static void Clear() => _title = null;
    }
}
